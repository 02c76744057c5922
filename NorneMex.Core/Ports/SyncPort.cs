using Branelor.Tools;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Streams;
using System;
using System.Linq;

namespace NorneMex.Core.Ports
{
    /// <summary>
    /// A port for synchronization messages between instruments; it counts its connections and
    /// checks them against its multiplicity.
    /// </summary>
    public class SyncPort
    {
        public enum EnSyncChannelType
        {
            VideoCommand,        // Port for transmitting synchronization messages to video manager
            Stg2100Channel,      // Port for transmitting synchronization messages to Stg 2100 
            OfflineSweepAnalyzer // Port for transmitting synchronization messages to the OfflineSweepAnalyzer 
        }

        public enum EnSyncPortType
        {
            Unknown, // Undefined type
            Input, // Port for receiving synchronization messages from an instrument associated with the given outgoing sync channel
            Output // Port for transmitting synchronization messages to an instrument associated with the given incoming sync channel
        }

        public SyncPortID SyncPortID { get; set; }
        public EnPortMultiplicity PortMultiplicity { get; protected set; }
        public SyncChannelSettings SyncChannelSettings { get; set; }
        private int numberOfConnections = 0;

        public event Action<SyncMessageEventArgs> EvtOutPortMessage;

        public virtual void OnEvtOutPortMessage(SyncMessageEventArgs obj)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot cause a call on null.
            Action<SyncMessageEventArgs> evt = EvtOutPortMessage;
            evt?.Invoke(obj);
        }

        public event Action<SyncMessageEventArgs> EvtInPortMessage;

        public virtual void OnEvtInPortMessage(SyncMessageEventArgs obj)
        {
            Action<SyncMessageEventArgs> evt = EvtInPortMessage;
            evt?.Invoke(obj);
        }

        #region Constructor

        public SyncPort(SyncPortID portID,
            EnPortMultiplicity multiplicity,
            SyncChannelSettings syncChannelSettings)
        {
            numberOfConnections = 0;
            SyncPortID = portID;
            PortMultiplicity = multiplicity;
            SyncChannelSettings = syncChannelSettings;
        }

        #endregion

        #region Connection handling

        // Checks if this InPort can be connected to the given OutPort.
        // It checks the number of possible connections and the sync channel type, which needs to be the same.
        public ResultTuple CanConnectToSyncOutPort(SyncPort outPort)
        {
            // The channel types are compared only if the multiplicity allows another connection.
            ResultTuple result = CheckIfConnectionsArePossible();
            if (result.IsOK())
            {
                if (SyncPortID.SyncChannelType == outPort.SyncPortID.SyncChannelType)
                    result = ResultTuple.CreateOkTuple();
                else
                    result = ResultTuple.CreateFailTuple("Cannot connect: Port SyncChannelType do not match");
            }
            return result;
        }


        /// <summary>
        /// Single allows a connection only while none exists, Multiple always allows one; Unknown,
        /// Dual and any other value refuse.
        /// </summary>
        private ResultTuple CheckIfConnectionsArePossible()
        {
            ResultTuple result;
            switch (PortMultiplicity)
            {
                case EnPortMultiplicity.Single:
                    result = numberOfConnections == 0 ? ResultTuple.CreateOkTuple() : ResultTuple.CreateFailTuple("Only one connection is allowed");
                    break;

                case EnPortMultiplicity.Unknown:
                    result = ResultTuple.CreateFailTuple("Connection not allowed. Port is not initialized");
                    break;

#pragma warning disable S2301 // "switch" statements should not have too many "case" clauses
                case EnPortMultiplicity.Multiple:
#pragma warning restore S2301 // "switch" statements should not have too many "case" clauses
                    result = ResultTuple.CreateOkTuple();
                    break;

                default:
                    result = ResultTuple.CreateFailTuple("Connection not allowed.");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Wiring runs both ways: this port handles the out port's out-messages, and the out port
        /// handles this port's in-messages. The count rises without a multiplicity check.
        /// </summary>
        public void HandleConnectToOutPort(IMultichannelSuiteInstrument inInstrument, SyncPort outPort, bool isFromDeserialize)
        {
            ++numberOfConnections;
            outPort.EvtOutPortMessage += OnEvtOutPortMessageHandler;
            outPort.AddEvtInPortMessageHandlers(this);
        }


        public void HandleDisconnectFromOutPort(SyncPortID outPortID)
        {
            // The out port is found by SyncPortID equality; its out-message subscription is
            // removed only if it is still found.
            var outPort = outPortID.ParentInstrument.SyncPorts.GetSyncOutPorts().ToList().Find(outPort1 => outPort1.SyncPortID.Equals(outPortID));
            if (outPort != null)
            {
                outPort.EvtOutPortMessage -= OnEvtOutPortMessageHandler;
            }

            --numberOfConnections;
            var syncOutPort = outPortID.ParentInstrument.SyncPorts.GetSyncOutPort();
            // Removes the out port's handler from this port's in-messages, using the port from
            // GetSyncOutPort when the ID was not found.
            EvtInPortMessage -= (outPort ?? syncOutPort).OnEvtInPortMessageHandler;
        }


        /// <summary>
        /// Subscribes this port's handler to the in-port messages that the given port broadcasts.
        /// </summary>
        /// <param name="port"></param>
        private void AddEvtInPortMessageHandlers(SyncPort port)
        {
            port.EvtInPortMessage += OnEvtInPortMessageHandler;
        }

        private void OnEvtInPortMessageHandler(SyncMessageEventArgs evt)
        {
            HandleTriggerInPortMessage(evt);
        }

        private void OnEvtOutPortMessageHandler(SyncMessageEventArgs evt)
        {
            HandleTriggerInOutPortMessage(evt);
        }

        /// <summary>
        /// The parent must be an InstrumentBase; any other type throws InvalidCastException when a
        /// message arrives.
        /// </summary>
        private void HandleTriggerInOutPortMessage(SyncMessageEventArgs args)
        {
            ((InstrumentBase) SyncPortID.ParentInstrument).HandleSyncOutportMessage(args);
        }

        private void HandleTriggerInPortMessage(SyncMessageEventArgs args)
        {
            ((InstrumentBase) SyncPortID.ParentInstrument).HandleSyncInportMessage(args);
        }

        /// <summary>
        /// Invoked when a controller client disconnects port explicitly.
        /// </summary>
        public void RemoveOutgoingConnection()
        {
            // Changes only the count; event subscriptions are left as they are.
            --numberOfConnections;
        }

        #endregion
    }
}
