using NorneMex.Core.Instruments.Contracts;
using YAXLib;
using Branelor.DeviceTools;

namespace NorneMex.Core.Ports
{
    /// <summary>
    /// This class identifies sync port uniquely. Normally the port description is instantiated by the Measurement System
    /// </summary>
    public class SyncPortID
    {
        public string Name { get; set; }

        /// <summary>
        /// Not serialized, so after deserialization this stays null; only the constructor below
        /// sets it.
        /// </summary>
        [YAXDontSerialize]
        public IMultichannelSuiteInstrument ParentInstrument { get; private set; }

        public SyncPort.EnSyncPortType SyncPortType { get; set; }
        public SyncPort.EnSyncChannelType SyncChannelType { get; set; }

        public SyncPortID()
        {
        }

        /// <summary>
        /// Name is not set here and stays null until assigned.
        /// </summary>
        public SyncPortID(IMultichannelSuiteInstrument instr,
            SyncPort.EnSyncChannelType syncChannelType,
            SyncPort.EnSyncPortType syncPortType)
        {
            ParentInstrument = instr;
            SyncChannelType = syncChannelType;
            SyncPortType = syncPortType;
        }
    }
}
