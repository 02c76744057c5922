/*
 * Collects the ports of one instrument. Data in and out ports live in a DataPorts instance, and
 * every data method passes its call on to it. A single trigger input port is kept directly in a
 * field. Adding a trigger input port replaces any earlier one, and removing it only clears the
 * field. Reading it before any add returns null. Lookups by stream type have overloads that also
 * match the stream's specific type.
 */
using System.Collections.Generic;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Ports
{
    public class ConnectionPorts
    {
        /// <summary>
        /// Created in the constructor and never reassigned, so the data-port methods can call it
        /// without a null check.
        /// </summary>
        private readonly DataPorts dataPorts;
        /// <summary>
        /// Null until AddTriggerInPort runs, and null again after RemoveTriggerInPort.
        /// </summary>
        private TriggerInPort triggerInPort;

        public ConnectionPorts()
        {
            dataPorts = new DataPorts();
        }

        public void AddDataOutPort(IMultichannelSuiteInstrument dataProcessingInstrument, EnPortMultiplicity multiplicity,
                                StreamSettings streamSettings)
        {
            dataPorts.AddOutPort(dataProcessingInstrument,multiplicity,streamSettings);
        }
        public void RemoveDataOutPort(Port outPort)
        {
            dataPorts.RemoveOutPort(outPort);
        }

        public void AddDataInPort(IMultichannelSuiteInstrument dataProcessingInstrument, EnPortMultiplicity multiplicity,
            StreamSettings streamSettings)
        {
            dataPorts.AddInPort(dataProcessingInstrument, multiplicity,streamSettings);
        }
        public void AddContinuousDataInPort(IMultichannelSuiteInstrument dataProcessingInstrument, EnPortMultiplicity multiplicity,
            List<StreamSettings> allStreamSettings)
        {
            dataPorts.AddContinuousDataInPort(dataProcessingInstrument, multiplicity, allStreamSettings);
        }

       public void AddTriggeredDataInPort(IMultichannelSuiteInstrument dataProcessingInstrument, EnPortMultiplicity multiplicity,
            List<StreamSettings> allStreamSettings)
        {
            dataPorts.AddTriggeredDataInPort(dataProcessingInstrument, multiplicity, allStreamSettings);
        }

        public DataOutPort GetDataOutPort(EnStreamType portStreamType)
        {
            return dataPorts.FindOutPort(portStreamType);
        }

        public DataOutPort GetDataOutPort(EnStreamType portStreamType,EnStreamSpecificType portStreamSpecificType)
        {
            return dataPorts.FindOutPort(portStreamType,portStreamSpecificType);
        }

        public DataInPort GetDataInPort(EnStreamType portStreamType)
        {
            return dataPorts.FindInPort(portStreamType);
        }

        public DataInPort GetDataInPort(EnStreamType portStreamType, EnStreamSpecificType portStreamSpecificType)
        {
            return dataPorts.FindInPort(portStreamType, portStreamSpecificType);
        }

        /// <summary>
        /// Returns a data in port from the DataPorts collection, which is not the trigger input
        /// port held in triggerInPort.
        /// </summary>
        public DataInPort GetTriggeredDataInPort()
        {
            return dataPorts.FindTriggeredDataInPort();
        }

        public List<DataInPort> GetDataInPorts()
        {
            return dataPorts.GetDataInPorts();   
        }
        public List<DataOutPort> GetDataOutPorts()
        {
            return dataPorts.GetDataOutPorts();
        }

        public TriggerInPort GetTriggerInPort()
        {
            return triggerInPort;
        }

        /// <summary>
        /// Only drops the reference; nothing is unsubscribed or disconnected here.
        /// </summary>
        public void RemoveTriggerInPort()
        {
            triggerInPort = null;
        }

        /// <summary>
        /// Mind the argument order: streamSettings comes before multiplicity, unlike in the
        /// data-port add methods.
        /// </summary>
        public void AddTriggerInPort(IMultichannelSuiteInstrument parentInstrument, StreamSettings streamSettings,
            EnPortMultiplicity multiplicity)
        {
            // The port ID takes its stream type and specific type from streamSettings.StreamID and
            // is typed as a trigger input. A second call overwrites the previous port.
            PortID portID = new PortID(parentInstrument, streamSettings.StreamID.StreamType,streamSettings.StreamID.SpecificType, Port.EnPortType.TriggerInput);
            portID.Name = "Trigger Input Port";
            triggerInPort = new TriggerInPort(portID, multiplicity);
        }
    }
}
