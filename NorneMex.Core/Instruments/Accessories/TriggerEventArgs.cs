using System;
using Branelor.DataStream;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.Accessories
{
    /// <summary>
    /// A trigger event sent by an out port; its info may carry the trigger ID.
    /// </summary>
    public class TriggerTimestampsEventArgs : EventTimestampsEventArgs
    {
        public TriggerTimestampsEventArgs(StreamID streamID, DataEvent<int> evt) : base(streamID, evt)
        {
        }
    }

    /// <summary>
    /// A trigger event as an instrument receives it.
    /// </summary>
    public class TriggerEventArgs
    {
        public long Timestamp { get; private set; }
        public StreamID StreamID { get; private set; }
        public int EventID { get; private set; }
        /// <summary>
        /// Null when the event info carries no trigger ID.
        /// </summary>
        public Guid? GuidFromEventInfo { get; private set; }

        /// <summary>
        /// The trigger ID is optional and defaults to null.
        /// </summary>
        public TriggerEventArgs(long timestamp, StreamID streamID, int eventID, Guid? guidFromEventInfo = null)
        {
            Timestamp = timestamp;
            StreamID = streamID;
            EventID = eventID;
            GuidFromEventInfo = guidFromEventInfo;
        }
    }
}
