/*
 * Adds nothing to DataInPort; the constructor forwards ID and multiplicity unchanged.
 */
namespace NorneMex.Core.Ports
{
    internal class TriggeredDataInPort : DataInPort
    {
        public TriggeredDataInPort(PortID portID, EnPortMultiplicity multiplicity)
            : base(portID, multiplicity)
        {
        }
    }
}
