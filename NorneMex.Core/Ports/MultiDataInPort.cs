using Branelor.Tools;

namespace NorneMex.Core.Ports
{
    internal class MultiDataInPort : DataInPort
    {
        public MultiDataInPort(PortID portID, EnPortMultiplicity multiplicity) : base(portID, multiplicity) { }

        /// <summary>
        /// Accepts several out ports but rejects a second connection from one that already has an
        /// entry here. With no entries it always succeeds.
        /// </summary>
        public override ResultTuple CanConnectToOutPort(Port outPort)
        {
            foreach (var portStreamSettings in InPortStreamSettings)
            {
                //If the connection is being made from the same port to the inPort, it is not allowed
                if (portStreamSettings.OriginPortID.Equals(outPort.ID))
                {
                    return ResultTuple.CreateFailTuple("Cannot connect to the same port twice");
                }
            }
            return ResultTuple.CreateOkTuple();
        }
    }
}
