using System.Collections.Generic;
using System.Diagnostics;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.TriggerHandling
{
    /// <summary>
    /// One trigger of a trigger setup: its type, times and the event stream (and event) that fires it.
    /// </summary>
    public class TriggerConfiguration
    {
        public EnTriggerType TriggerType { get; set; }

        /// <summary>
        /// Delay of the start after the start of data acquisition [ns]
        /// </summary>
        public long StartTime { get; set; }

        /// <summary>
        /// Duration until the stop [ns]
        /// </summary>
        public long StopTime { get; set; }

        public StreamID EventStreamIDStart { get; set; }

        public StreamID EventStreamIDStop { get; set; }

        /// <summary>
        /// The event (entity) of the event stream that fires the trigger
        /// </summary>
        public int EventID { get; set; }

        /// <summary>
        /// Only Timer maps to Timer; any other trigger type, including one added later, maps to
        /// Event.
        /// </summary>
        public EnTriggerMode GetTriggerMode()
        {
            return TriggerType == EnTriggerType.Timer ? EnTriggerMode.Timer : EnTriggerMode.Event;
        }

        /// <summary>
        /// True only in event mode, with a non-null eventStreamID equal to streamID and a matching
        /// EventID; a null stream ID never matches.
        /// </summary>
        internal bool IsEvent(StreamID eventStreamID, StreamID streamID, int eventID)
        {
            return GetTriggerMode() == EnTriggerMode.Event && eventStreamID != null && eventStreamID.Equals(streamID) && EventID == eventID;
        }
    }

    /// <summary>
    /// The trigger setup of a triggered instrument: the recorder's start and stop triggers, two triggers for triggered
    /// data streams, and which in streams are processed only within trigger intervals.
    /// </summary>
    public class TriggerSetup
    {
        /// <summary>
        /// A new configuration has TriggerType Timer, the enum default, so it never matches an
        /// event until it is set to Event.
        /// </summary>
        public TriggerConfiguration StartTriggerConfiguration { get; set; } = new TriggerConfiguration();
        public TriggerConfiguration StopTriggerConfiguration { get; set; } = new TriggerConfiguration();
        public TriggerConfiguration TriggerConfig1 { get; set; } = new TriggerConfiguration();
        public TriggerConfiguration TriggerConfig2 { get; set; } = new TriggerConfiguration();

        /// <summary>
        /// Streams whose data are kept for the trigger intervals instead of being processed continuously
        /// </summary>
        public List<StreamID> TriggeredStreamIDs { get; set; } = new List<StreamID>();

        /// <summary>
        /// A stream is queued only if it is listed as triggered and that trigger is in event mode;
        /// with both triggers on Timer this returns false.
        /// </summary>
        public bool IsTriggeredStreamID(StreamID streamID, out bool addToQueue1, out bool addToQueue2)
        {
            bool triggered = TriggeredStreamIDs.Contains(streamID);
            addToQueue1 = triggered && TriggerConfig1.GetTriggerMode() == EnTriggerMode.Event;
            addToQueue2 = triggered && TriggerConfig2.GetTriggerMode() == EnTriggerMode.Event;
            return addToQueue1 || addToQueue2;
        }

        /// <summary>
        /// An empty TriggeredStreamIDs list makes every stream continuous; membership uses StreamID
        /// equality.
        /// </summary>
        public bool IsContinuousStream(StreamID streamID)
        {
            return !TriggeredStreamIDs.Contains(streamID);
        }

        /// <summary>
        /// Both triggers are matched against their EventStreamIDStart, and one event can set both
        /// out flags.
        /// </summary>
        public bool IsTrigger(StreamID streamID, int eventID, out bool isTrigger1, out bool isTrigger2)
        {
            isTrigger1 = TriggerConfig1.IsEvent(TriggerConfig1.EventStreamIDStart, streamID, eventID);
            isTrigger2 = TriggerConfig2.IsEvent(TriggerConfig2.EventStreamIDStart, streamID, eventID);
            return isTrigger1 || isTrigger2;
        }

        public bool IsStartTriggerStreamID(StreamID streamID, int eventID)
        {
            return StartTriggerConfiguration.IsEvent(StartTriggerConfiguration.EventStreamIDStart, streamID, eventID);
        }

        /// <summary>
        /// Unlike the start and data triggers, the stop trigger matches against EventStreamIDStop.
        /// </summary>
        public bool IsStopTriggerStreamID(StreamID streamID, int eventID)
        {
            return StopTriggerConfiguration.IsEvent(StopTriggerConfiguration.EventStreamIDStop, streamID, eventID);
        }

        public void DebugPrint()
        {
            Trace.WriteLine($"TriggerSetup: start {StartTriggerConfiguration.TriggerType}, stop {StopTriggerConfiguration.TriggerType}, " +
                            $"trigger 1 {TriggerConfig1.TriggerType}, trigger 2 {TriggerConfig2.TriggerType}, {TriggeredStreamIDs.Count} triggered streams");
        }
    }
}
