using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Ports;

namespace NorneMex.Core.Instruments.Contracts
{
    /// <summary>
    /// An instrument that owns ports and can be joined with other instruments through them.
    /// </summary>
    public interface IMultichannelSuiteInstrument
    {
        InstrumentIdentifier ID { get; }

        /// <summary>
        /// Data ports of this instrument; TriggerInPort looks up out ports of a connected
        /// instrument through this property.
        /// </summary>
        ConnectionPorts Ports { get; }

        SynchronizationPorts SyncPorts { get; }
    }

    /// <summary>
    /// Marks an instrument that processes the data arriving at its in ports.
    /// </summary>
    public interface IDataProcessingInstrument
    {
    }
}
