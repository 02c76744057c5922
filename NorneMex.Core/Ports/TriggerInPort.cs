/*
 * Input port that links its parent instrument to upstream data out ports. On connect it stores a
 * copy of the out port's stream settings, subscribes to that port's trigger, stop, explorer,
 * progress and settings events, and passes each event on to the parent. On disconnect it drops the
 * copy and unsubscribes. Connects, disconnects and upstream settings changes all run through
 * HandleTriggerInPortStreamSettings. That method refreshes the stored copy, stamps the device ID
 * onto the parent's data out ports, lets the parent decide, and may re-announce the settings
 * downstream.
 */
using System;
using System.Collections.Generic;
using Branelor.DeviceTools;
using Branelor.Tools;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Ports
{
    public class TriggerInPort : InputPort, IDataInPort
    {
        #region Properties

        /// <summary>
        /// List of given stream settings on this port. These settings define the properties of the data stream
        /// coming to this port.
        /// </summary>
        public List<StreamSettings> InPortStreamSettings { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor that creates an instance of TriggerInPort. Port multiplicity is defined here.
        /// </summary>
        /// <param name="portID">The ID of the port</param>
        /// <param name="multiplicity">Multiplicity is an enum containing definitions of the properties of this port
        /// when connection instruments together.</param>
        public TriggerInPort(PortID portID,
            EnPortMultiplicity multiplicity)
        {
            // Starts empty, and one entry is added for each connected out port that has stream
            // settings.
            InPortStreamSettings = new List<StreamSettings>();
            ID = portID;
            PortMultiplicity = multiplicity;
        }

        #endregion

        public override void HandleConnectToOutPort(
            IMultichannelSuiteInstrument inInstrument,
            DataOutPort outPort,
            bool isFromDeserialize,
            DeviceID deviceID)
        {
            // The connection is counted even when the out port has no stream settings to copy.
            ++NumberOfConnections;
            if (outPort.OutPortStreamSettings != null)
            {
                AddStreamSettings(outPort, inInstrument);
            }

            // Each handler added here is removed again in HandleDisconnectFromOutPort, and the two
            // lists must stay matched or a disconnected out port would keep calling into this
            // port.
            outPort.EvtTriggerTimestamps += OnEvtTriggerEventTimestampsHandler;
            outPort.EvtStopPacket += OnEvtStopPacketHandler;
            outPort.EvtExplorerDataPacket += OnEvtExplorerDataHandler;
            outPort.EvtExplorerStarted += OnEvtExplorerStartedHandler;
            outPort.EvtExplorerFinished += OnEvtExplorerFinishedHandler;
            outPort.EvtProgress += OnEvtProgressHandler;
            outPort.EvtStreamSettingsChanged += OnEvtStreamSettingsChangedHandler;
            outPort.EvtExplorerEventBundlesFromFile += OnEvtExplorerEventBundlesFromFileHandler;

            // Settings processing runs after the subscriptions, using the out port's own settings
            // and ConnectionAdded as the action.
            var args = new StreamSettingsChangedEventArgs(outPort.OutPortStreamSettings, outPort,
                EnStreamSettingsChangedAction.ConnectionAdded);
            HandleTriggerInPortStreamSettings(args, EnStreamSettingsChangedAction.ConnectionAdded, isFromDeserialize,
                deviceID);
        }

        private void OnEvtExplorerDataHandler(DataEventArgs obj)
        {
            // Like the other forwarding handlers, this casts the parent to
            // DataProcessingInstrument, so the parent must be of that type.
            var outInstrument = (DataProcessingInstrument) ID.ParentInstrument;
            outInstrument.OnEvtExplorerData(obj);
        }

        private void OnEvtExplorerStartedHandler(long obj)
        {
            var outInstrument = (DataProcessingInstrument) ID.ParentInstrument;
            outInstrument.OnEvtExplorerStarted(obj);
        }

        private void OnEvtExplorerFinishedHandler()
        {
            var outInstrument = (DataProcessingInstrument) ID.ParentInstrument;
            outInstrument.OnEvtExplorerFinished();
        }

        private void OnEvtStopPacketHandler(StopPacketEventsArgs obj)
        {
            var outInstrument = (DataProcessingInstrument) ID.ParentInstrument;
            outInstrument.OnEvtStopPacket(obj);
        }

        /// <summary>
        /// Invoked when a controller client disconnects port explicitly.
        /// </summary>
        /// <param name="outPortID"></param>
        public override void HandleDisconnectFromOutPort(PortID outPortID)
        {
            // The stored copy is removed and the ConnectionRemoved notification is processed
            // before the event handlers are detached.
            --NumberOfConnections;
            RemoveStreamSettings(outPortID);
            // The out port is found among its own parent instrument's data out ports by matching
            // ID.
            var outPort = outPortID.ParentInstrument.Ports.GetDataOutPorts().Find(outPort1 => outPort1.ID.Equals(outPortID));
            var args = new StreamSettingsChangedEventArgs(outPort.OutPortStreamSettings, outPort,
                EnStreamSettingsChangedAction.ConnectionRemoved);
            // A disconnect passes a null device ID, which the next step writes onto each of the
            // parent's data out ports.
            HandleTriggerInPortStreamSettings(args, EnStreamSettingsChangedAction.ConnectionRemoved, false,
                null);

            outPort.EvtTriggerTimestamps -= OnEvtTriggerEventTimestampsHandler;
            outPort.EvtExplorerDataPacket -= OnEvtExplorerDataHandler;
            outPort.EvtStopPacket -= OnEvtStopPacketHandler;
            outPort.EvtExplorerStarted -= OnEvtExplorerStartedHandler;
            outPort.EvtExplorerFinished -= OnEvtExplorerFinishedHandler;
            outPort.EvtProgress -= OnEvtProgressHandler;
            outPort.EvtStreamSettingsChanged -= OnEvtStreamSettingsChangedHandler;
            outPort.EvtExplorerEventBundlesFromFile -= OnEvtExplorerEventBundlesFromFileHandler;
        }

        /// <summary>
        /// Shared by connect, disconnect and upstream settings-changed events.
        /// </summary>
        private void HandleTriggerInPortStreamSettings(
            StreamSettingsChangedEventArgs args,
            EnStreamSettingsChangedAction enStreamSettingsChangedAction,
            bool isFromDeserialize,
            DeviceID deviceID)
        {
            switch (enStreamSettingsChangedAction)
            {
                // For these five actions, the stored entry whose stream Guid matches the incoming
                // settings is replaced with the result of CopyForNewPort for this port.
                case EnStreamSettingsChangedAction.SettingsChanged:
                case EnStreamSettingsChangedAction.MeaLayoutChanged:
                case EnStreamSettingsChangedAction.EventChannelChanged:
                case EnStreamSettingsChangedAction.GainsChanged:
                case EnStreamSettingsChangedAction.OffsetCorrectionChanged:
                {
                    //replace streamSetting in TriggerInPort
                    var index = InPortStreamSettings.FindIndex(settings1 => settings1.StreamID.Guid.Equals(args.StreamSettings.StreamID.Guid));
                    InPortStreamSettings[index] = args.StreamSettings.CopyForNewPort(this, args.SourcePort, ID.ParentInstrument, args.SourcePort.OutPortStreamSettings);
                }
                    break;
            }

            // Every data out port of the parent gets the caller's device ID before the parent
            // instrument sees the change.
            foreach (var port in ID.ParentInstrument.Ports.GetDataOutPorts())
            {
                port.OutPortStreamSettings.DeviceID = deviceID;
            }

            ((DataProcessingInstrument) ID.ParentInstrument).HandleTriggerInPortStreamSettingsChanged(args,
                enStreamSettingsChangedAction, out var forwardState, isFromDeserialize, deviceID);
            // The parent instrument reports through forwardState whether the change should be
            // passed downstream.
            if (forwardState)
            {
                foreach (var port in ID.ParentInstrument.Ports.GetDataOutPorts())
                {
                    // These five actions are passed on unchanged, and any other action, such as
                    // ConnectionAdded or MeaLayoutChanged, is announced downstream as
                    // SettingsChanged.
                    switch (enStreamSettingsChangedAction)
                    {
                        case EnStreamSettingsChangedAction.ArrayIndexChanged:
                        case EnStreamSettingsChangedAction.MeaLayoutChangedStart:
                        case EnStreamSettingsChangedAction.MeaLayoutChangedFinished:
                        case EnStreamSettingsChangedAction.GainsChanged:
                        case EnStreamSettingsChangedAction.OffsetCorrectionChanged:
                        {
                            port.SendEvtStreamSettingsChanged(new StreamSettingsChangedEventArgs(port.OutPortStreamSettings, port, enStreamSettingsChangedAction));
                            break;
                        }
                        default:
                        {
                            port.SendEvtStreamSettingsChanged(new StreamSettingsChangedEventArgs(port.OutPortStreamSettings, port, EnStreamSettingsChangedAction.SettingsChanged));
                            break;
                        }
                    }
                }
            }
        }

        private void OnEvtTriggerEventTimestampsHandler(TriggerTimestampsEventArgs triggerEventArgs)
        {
            var outInstrument = (DataProcessingInstrument) ID.ParentInstrument;
            // Reduces the timestamps event to a single trigger event that carries the event's
            // timestamp, stream ID and event ID.
            var eventArgs = new TriggerEventArgs(triggerEventArgs.Event.TimeStamp, triggerEventArgs.StreamID,
                triggerEventArgs.Event.EventID );
            outInstrument.OnEvtTriggerEvent(eventArgs);
        }

        private void OnEvtProgressHandler(ProgressEventArgs progressEventArgs)
        {
            var outInstrument = (DataProcessingInstrument) ID.ParentInstrument;
            outInstrument.OnEvtProgress(progressEventArgs);
        }

        private void OnEvtStreamSettingsChangedHandler(StreamSettingsChangedEventArgs args)
        {
            // Upstream changes are never treated as deserialization and take the device ID from
            // the source port's current settings.
            HandleTriggerInPortStreamSettings(args, args.ChangedAction, false,
                args.SourcePort.OutPortStreamSettings.DeviceID);
        }

        private void OnEvtExplorerEventBundlesFromFileHandler(EventBundlesFromFileEventArgs args)
        {
            // For this event only, the parent is cast to DataAndEventProcessingInstrument.
            var outInstrument = (DataAndEventProcessingInstrument) ID.ParentInstrument;
            outInstrument?.OnEvtExplorerEventDataFromFile(args);
        }

        private void RemoveStreamSettings(PortID outPort)
        {
            // Removes the first entry whose origin port equals the given port. If none matches,
            // Find yields null and Remove changes nothing.
            var settings = InPortStreamSettings.Find(stream => stream.OriginPortID.Equals(outPort));
            InPortStreamSettings.Remove(settings);
        }

        private void AddStreamSettings(DataOutPort outPort, IMultichannelSuiteInstrument inInstrument)
        {
            // Stores the result of CopyForNewPort for this port and instrument, one entry for each
            // connection.
            var outPortStreamSetting = outPort.OutPortStreamSettings.CopyForNewPort(this, outPort, inInstrument,
                outPort.OutPortStreamSettings);
            InPortStreamSettings.Add(outPortStreamSetting);
        }
    }
}
