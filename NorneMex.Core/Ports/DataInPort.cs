using System;
using System.Collections.Generic;
using Branelor.DeviceTools;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Streams;
using NorneMex.Utilities;


namespace NorneMex.Core.Ports
{
    /// <summary>
    /// Input end of connections. It keeps one StreamSettings copy per connected out port and relays
    /// every out port event to the parent instrument. The parent must be a
    /// DataProcessingInstrument, or the casts in the handlers throw.
    /// </summary>
    public class DataInPort : InputPort, IDataInPort
    {
        //creates refernece to corresponding streamSettings, hence - for example
        //changes in analog stream settings, are reflected in the in port.
        public List<StreamSettings> InPortStreamSettings { get; set; }

        public DataInPort(PortID portID, EnPortMultiplicity multiplicity) 
        {
            InPortStreamSettings = new List<StreamSettings>();
            ID = portID;
            PortMultiplicity = multiplicity;
        }

        public override void HandleConnectToOutPort(IMultichannelSuiteInstrument inInstrument, DataOutPort outPort, 
            bool isFromDeserialize, DeviceID deviceID)
        {
            // The count rises even when the out port has no settings. In that case no entry is
            // added, and a later disconnect finds nothing to remove.
            NumberOfConnections++;
           
            // The entry is added before forwarding ConnectionAdded, so the parent already sees the
            // new settings while handling it.
            if (outPort.OutPortStreamSettings !=null)
                AddStreamSettingsAssociatedWithTheInPort(outPort, inInstrument);
            // Every subscription here has a matching unsubscribe in HandleDisconnectFromOutPort.
            // Keep both lists in step, or events keep arriving after a disconnect.
            outPort.EvtData += OnEvtData;
            outPort.EvtStopPacket += OnEvtStopPacket;
            outPort.EvtExplorerDataPacket += OnEvtExplorerData;
            outPort.EvtExplorerStarted += OnEvtExplorerStarted;
            outPort.EvtExplorerFinished += OnEvtExplorerFinished;
            outPort.EvtSpikeTimestamps += OnEvtSpikeTimestamps;
            outPort.EvtEventTimestamps += OnEvtTimestamps;
            outPort.EvtDataSegments += OnEvtDataSegment;
            outPort.EvtDataSweeps += OnEvtDataSweeps;
            outPort.EvtDataAverage += OnEvtDataAverage;
            outPort.EvtStreamSettingsChanged += OnEvtStreamSettingsChanged;
            outPort.EvtDataAcquisitionCanceled += OutPortOnEvtDataAcquisitionCanceled;
            outPort.EvtFirstData += OutPortOnEvtFirstData;
            outPort.EvtProgress += OutPortOnEvtProgress;
            outPort.EvtExplorerXAxisPosition += OutPortOnEvtExplorerXAxisPosition;
            outPort.EvtTriggerTimestamps += OutPortOnEvtTriggerTimestamps;
            var args = new StreamSettingsChangedEventArgs(outPort.OutPortStreamSettings,
                                                           outPort, EnStreamSettingsChangedAction.ConnectionAdded);
            // ConnectionAdded is not among the actions that refresh InPortStreamSettings, so the
            // copy just added stays as is.
            ForwardOutPortStreamSettingsChange(args, EnStreamSettingsChangedAction.ConnectionAdded,isFromDeserialize, deviceID);
        }

        private void OnEvtExplorerData(DataEventArgs dataEventArgs)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtExplorerData(dataEventArgs);
        }
        private void OnEvtExplorerStarted(long reserved)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtExplorerStarted(reserved);
        }

        private void OnEvtExplorerFinished()
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtExplorerFinished();
        }

        /// <summary>
        /// Cancellation cascades: the parent handles it first, then each of its out ports re-raises
        /// it to the next instruments downstream.
        /// </summary>
        private void OutPortOnEvtDataAcquisitionCanceled(DataOutPort.EnCancelReason reason)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).HandleDataAcquisitionCanceled(reason);
            var outports = ID.ParentInstrument.Ports.GetDataOutPorts();
            foreach (var outport in outports)
            {
                outport.SendEvtDataAcquisitionCanceled(reason);
            }
        }

        /// <summary>
        /// Refreshes this port's copy for settings-type actions, stamps deviceID on the parent's
        /// out ports, and lets the parent react. Only if the parent reports it handled are
        /// downstream out ports notified.
        /// </summary>
        private void ForwardOutPortStreamSettingsChange(StreamSettingsChangedEventArgs e, EnStreamSettingsChangedAction changedAction, 
            bool isFromDeserialize, DeviceID deviceID)
        {
            StreamSettingsChangedEventArgs newChangedEventArgs = e;
            // Do not need to process OnEvtStreamSettings Action for anything other than settings changed & Mealayout Changed
            // and DACQ is the only action that needs processing.
            // Can be extended in the future as needed.
            if (changedAction == EnStreamSettingsChangedAction.SettingsChanged ||
                changedAction == EnStreamSettingsChangedAction.MeaLayoutChanged || changedAction==EnStreamSettingsChangedAction.DacqSettingsChanged ||
                changedAction==EnStreamSettingsChangedAction.ChannelChanged || changedAction==EnStreamSettingsChangedAction.GainsChanged || changedAction == EnStreamSettingsChangedAction.OffsetCorrectionChanged)
            {
                // The stream must already have an entry from connecting. Otherwise the index is -1
                // and the indexer throws.
                var indexOfInPort = InPortStreamSettings.FindIndex(streamSettings =>
                    streamSettings.StreamID.Guid.Equals(e.StreamSettings.StreamID.Guid));

                // The compare must run before the entry is replaced below, because the stored
                // entry still holds the previous selection.
                if (changedAction == EnStreamSettingsChangedAction.ChannelChanged)
                {
                    // Culprit is: e is a shared object and since the sender updates the selected hwids through it, the inport also knows
                    // how to update now showing the same as the sender even before completing this event
                    var selectHwIDsCompare =
                        InPortStreamSettings[indexOfInPort].ChannelStateMap
                            .CompareSelectedHwIDs(newChangedEventArgs.StreamSettings.ChannelStateMap);
                    // Item1 is taken as the added hwids and Item2 as the removed ones.
                    var changedInfo = new ChannelChangedActionInfo(selectHwIDsCompare.Item1, selectHwIDsCompare.Item2);

                    //Note: It is important that we set the ChannelChangedActionInfo AFTER the CompareSelectedHwIDs() call,
                    //as the ChannelChangedActionInfo is a shared object in the first place
                    newChangedEventArgs.ChannelChangedActionInfo = changedInfo;
                }

                //convert the outPort specific stream settings to the inPort specific stream settings
                InPortStreamSettings[indexOfInPort] = newChangedEventArgs.StreamSettings.CopyForNewPort(this, newChangedEventArgs.SourcePort, 
                                                                                                ID.ParentInstrument,
                                                                                                newChangedEventArgs.SourcePort.OutPortStreamSettings);
            }

            // Update the device ID in all the OutPort Streamsettings:
            var dataOutPorts = ID.ParentInstrument.Ports.GetDataOutPorts();
            // Runs for every action. On disconnect deviceID is null, so the out ports' DeviceID is
            // set to null.
            foreach (var dataOutPort in dataOutPorts)
            {
                dataOutPort.OutPortStreamSettings.DeviceID = deviceID;
            }

            // Forward this event to the downstream instrument (Not to the downstream out ports yet)
            // do this to take action according to the new stream settings
            ((DataProcessingInstrument)ID.ParentInstrument).HandleInPortStreamSettingsChanged(newChangedEventArgs, changedAction, out var eventHandled, isFromDeserialize, deviceID);

            // When the parent leaves the event unhandled, propagation stops at this instrument.
            if (eventHandled)
            {
                foreach (var dataOutPort in ID.ParentInstrument.Ports.GetDataOutPorts())
                {
                    // These actions keep their identity downstream. All others go out as
                    // SettingsChanged. The new args are built from the out port's own settings, so
                    // ChannelChangedActionInfo is not passed on.
                    if (changedAction == EnStreamSettingsChangedAction.ArrayIndexChanged ||
                        changedAction == EnStreamSettingsChangedAction.MeaLayoutChangedStart ||
                        changedAction == EnStreamSettingsChangedAction.MeaLayoutChangedFinished ||
                        changedAction == EnStreamSettingsChangedAction.GainsChanged ||
                        changedAction == EnStreamSettingsChangedAction.ConnectionRemoved ||
                        changedAction == EnStreamSettingsChangedAction.ConnectionAdded ||
                        changedAction == EnStreamSettingsChangedAction.OffsetCorrectionChanged)
                    {
                        // just forward the changedAction
                        dataOutPort.SendEvtStreamSettingsChanged(new StreamSettingsChangedEventArgs(
                                                                    dataOutPort.OutPortStreamSettings,
                                                                    dataOutPort, changedAction));
                    }
                    else
                    {
                        // unify all other actions to EnStreamSettingChangedAction.SettingsChanged
                        dataOutPort.SendEvtStreamSettingsChanged(new StreamSettingsChangedEventArgs(
                                                                    dataOutPort.OutPortStreamSettings,
                                                                    dataOutPort,
                                                                    EnStreamSettingsChangedAction.SettingsChanged));
                    }
                }
            }
        }

        /// <summary>
        /// We need to forward event TriggerTimestamps from acquisition sources to the TriggerEvent used by external acquisition listeners
        /// </summary>
        /// <param name="ts"></param>
        private void OutPortOnEvtTriggerTimestamps(Instruments.Accessories.TriggerTimestampsEventArgs ts)
        {
            // This is a workaround - our server does not allow for sending null arrays. However, an info value (non-null array) of 0 length is converted
            // to a null array again on the client. Therefore we have to make sure that we handle possibly null arrays gracefully.
            // Should we have Info content of all zeros, we still have to send a 0 length Info array, so that a guid can still be unpacked client-side.
            // Description of info value vs guid: EventEntry.Info vs TriggerEventEntry.GUID
            Guid? triggerID = null;
            // With a null anywhere in the chain the comparison is false, so a null or empty Info
            // leaves triggerID null.
            if (ts?.Event?.Info?.Length > 0)
            {
                triggerID = GuidConverter.GuidFromIntArray(ts.Event.Info);
            }

            // ts and ts.Event are dereferenced without checks here; only Info may be null.
            var e = new Instruments.Accessories.TriggerEventArgs(ts.Event.TimeStamp, ts.StreamID, ts.Event.EventID, triggerID);
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtTriggerEvent(e);
        }

        /// <summary>
        /// The device ID is taken from the source out port's current settings.
        /// </summary>
        private void OnEvtStreamSettingsChanged(StreamSettingsChangedEventArgs e)
        {
            //We have to verify the source outport stream settings into the inport stream settings
            ForwardOutPortStreamSettingsChange(e, e.ChangedAction, false, e.SourcePort.OutPortStreamSettings.DeviceID);
        }

        private void OnEvtData(DataPacketEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtData(e);
        }

        private void OnEvtStopPacket(StopPacketEventsArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtStopPacket(e);
        }

        private void OnEvtSpikeTimestamps(SpikeTimestampsEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtSpikeTimestamps(e);
        }

        private void OnEvtTimestamps(EventTimestampsEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtTimestamps(e);
        }

        private void OnEvtDataSegment(DataSegmentEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtDataSegment(e);
        }

        private void OnEvtDataSweeps(DataSweepsEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtDataSweeps(e);
        }

        private void OnEvtDataAverage(DataAverageEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtDataAverage(e);
        }

        private void OutPortOnEvtFirstData(ProgressEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtFirstData(e);
        }

        private void OutPortOnEvtProgress(ProgressEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtProgress(e);
        }

        private void OutPortOnEvtExplorerXAxisPosition(ExplorerXAxisPositionEventArgs e)
        {
            ((DataProcessingInstrument)ID.ParentInstrument).OnEvtExplorerXAxisPosition(e);
        }

        /// <summary>
        /// A port with no settings entry from this out port is ignored: no count change and no
        /// unsubscribe. ConnectionRemoved is forwarded after the entry is gone but before the
        /// handlers are detached.
        /// </summary>
        public override void HandleDisconnectFromOutPort(PortID outPort)
        {
            if (DisconnectFromOutPort(outPort))
            {
                NumberOfConnections--;
                // Find returns null when the ID is not among the parent's data out ports, and the
                // next line then throws.
                var outputPort = outPort.ParentInstrument.Ports.GetDataOutPorts().Find(p => p.ID.Equals(outPort));
                var changedArgs = new StreamSettingsChangedEventArgs(outputPort.OutPortStreamSettings, outputPort, EnStreamSettingsChangedAction.ConnectionRemoved);
                ForwardOutPortStreamSettingsChange(changedArgs, EnStreamSettingsChangedAction.ConnectionRemoved, false, null);
                outputPort.EvtData -= OnEvtData;
                outputPort.EvtStopPacket -= OnEvtStopPacket;
                outputPort.EvtExplorerDataPacket -= OnEvtExplorerData;
                outputPort.EvtExplorerStarted -= OnEvtExplorerStarted;
                outputPort.EvtExplorerFinished -= OnEvtExplorerFinished;
                outputPort.EvtSpikeTimestamps -= OnEvtSpikeTimestamps;
                outputPort.EvtEventTimestamps -= OnEvtTimestamps;
                outputPort.EvtDataSegments -= OnEvtDataSegment;
                outputPort.EvtDataSweeps -= OnEvtDataSweeps;
                outputPort.EvtDataAverage -= OnEvtDataAverage;
                outputPort.EvtStreamSettingsChanged -= OnEvtStreamSettingsChanged;
                outputPort.EvtDataAcquisitionCanceled -= OutPortOnEvtDataAcquisitionCanceled;
                outputPort.EvtFirstData -= OutPortOnEvtFirstData;
                outputPort.EvtProgress -= OutPortOnEvtProgress;
                outputPort.EvtExplorerXAxisPosition -= OutPortOnEvtExplorerXAxisPosition;
                outputPort.EvtTriggerTimestamps -= OutPortOnEvtTriggerTimestamps;
            }
        }

        /// <summary>
        /// Matches on OriginPortID and removes only the first match. The parent is told after the
        /// entry is gone.
        /// </summary>
        private bool DisconnectFromOutPort(PortID outPort)
        {
            var streamSettings = InPortStreamSettings.Find(s => s.OriginPortID.Equals(outPort));
            if (streamSettings == null)
            {
                return false;
            }

            InPortStreamSettings.Remove(streamSettings);
            ((DataProcessingInstrument)ID.ParentInstrument).HandleRemovedDataInPortConnection(streamSettings);
            return true;
        }

        private void AddStreamSettingsAssociatedWithTheInPort(DataOutPort outPort, IMultichannelSuiteInstrument inInstrument)
        {
            // The new copy belongs to this port, and the out port's settings serve as both source
            // and origin.
            var newStreamSettings = outPort.OutPortStreamSettings.CopyForNewPort(this, outPort, inInstrument,
                                                    outPort.OutPortStreamSettings);
            InPortStreamSettings.Add(newStreamSettings);
            ((DataProcessingInstrument)ID.ParentInstrument).HandleAddedDataInPortConnection(newStreamSettings);
        }

    }
}
