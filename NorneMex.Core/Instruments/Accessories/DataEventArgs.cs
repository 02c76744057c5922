/*
 * Event-argument types that carry stream data, trigger events and processing requests between
 * instruments. Most of them derive from DataEventArgs, which ties a payload to a StreamID and
 * reports one timestamp through GetTimestamp. Each subclass picks which time of its payload
 * counts. The dictionary-of-events and stop variants have no single time and keep the default of
 * -1. EventBundle, EventBundlesFromFileEventArgs and StartDataProcessingEventArgs stand apart from
 * that hierarchy and only hold the values passed to their constructors.
 */
using Branelor.DataStream;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.Accessories
{
    /// <summary>
    /// StreamID has a protected setter, so each subclass fills it in its constructor.
    /// </summary>
    public class DataEventArgs
    {
        public StreamID StreamID { get; protected set; }
        /// <summary>
        /// Returns -1 when a subclass has no single time to report, and callers can test for that
        /// value.
        /// </summary>
        public virtual long GetTimestamp() { return -1; }
    }

    public class DataPacketEventArgs : DataEventArgs
    {
        public RawDataPacket<int> DataPacket { get; private set; }

        public DataPacketEventArgs(StreamID streamID, RawDataPacket<int> dataPacket)
        {
            StreamID = streamID;
            DataPacket = dataPacket;
        }

        /// <summary>
        /// Uses the time of the first entry in the packet's Data dictionary, in the order its keys
        /// enumerate. If Data is empty, First throws InvalidOperationException.
        /// </summary>
        public override long GetTimestamp()
        {
            var c = System.Linq.Enumerable.First(DataPacket.Data.Keys);
            return DataPacket.Data[c].TimeStamp;
        }
    }

    public class DataSegmentEventArgs : DataEventArgs
    {
        public DataSegment<int> Segment { get; private set; }

        public DataSegmentEventArgs(StreamID streamID, DataSegment<int> segment)
        {
            StreamID = streamID;
            Segment = segment;
        }

        public override long GetTimestamp()
        {
            return Segment.TimeStamp;
        }

    }

    public class DataAverageEventArgs : DataEventArgs
    {
        public DataAverage<int> Average { get; private set; }

        public DataAverageEventArgs(StreamID streamID, DataAverage<int> average)
        {
            StreamID = streamID;
            Average = average;
        }

        /// <summary>
        /// An average is reported at the end of the span it covers (To), not at its start.
        /// </summary>
        public override long GetTimestamp()
        {
            return Average.To;
        }
    }

    public class DataSweepsEventArgs : DataEventArgs
    {
        /// <summary>
        /// Sweeps are grouped by an int key, and each key holds a list of segments. From and To
        /// give the span the sweeps belong to.
        /// </summary>
        public DataSweepsEventArgs(StreamID streamID, long from, long to, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DataSegment<int>>> sweeps)
        {
            this.StreamID = streamID;
            
            this.From = from;
            this.To = to;            
            this.Sweeps = sweeps;
        }

        public long From { get; }

        public long To { get; }

        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DataSegment<int>>> Sweeps { get; }

        /// <summary>
        /// Like an average, a sweep set is reported at the end of its span.
        /// </summary>
        public override long GetTimestamp()
        {
            return To;
        }
    }

    public class SpikeTimestampsEventArgs : DataEventArgs
    {
        public DataTimeStamp Timestamp { get; private set; }

        public SpikeTimestampsEventArgs(StreamID streamID, DataTimeStamp timestamp)
        {
            StreamID = streamID;
            Timestamp = timestamp;
        }

        /// <summary>
        /// A spike is reported at its From time.
        /// </summary>
        public override long GetTimestamp()
        {
            return Timestamp.From;
        }
    }

    public class EventTimestampsEventArgs : DataEventArgs
    {
        public DataEvent<int> Event { get; private set; }

        public EventTimestampsEventArgs(StreamID streamID, DataEvent<int> evt)
        {
            StreamID = streamID;
            Event = evt;
        }

        public override long GetTimestamp()
        {
            return Event.TimeStamp;
        }
    }

    /// <summary>
    /// Has no GetTimestamp override, so the base value -1 applies.
    /// </summary>
    public class DictionaryEventTimestampsEventArgs : DataEventArgs
    {
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DataEvent<int>>> Events { get; private set; }

        public DictionaryEventTimestampsEventArgs(StreamID streamID, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DataEvent<int>>> events)
        {
            StreamID = streamID;
            Events = events;
        }
    }

    /// <summary>
    /// Groups one stream's events by int key, together with the stream info and the recording
    /// number they came from.
    /// </summary>
    public class EventBundle
    {
        public InfoStreamEvent StreamInfo { get; }
        public int RecordingID { get; }
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DataEvent<int>>> Events { get; }

        public EventBundle(InfoStreamEvent streamInfo, int recordingID, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DataEvent<int>>> events)
        {
            StreamInfo = streamInfo;
            RecordingID = recordingID;
            Events = events;
        }
    }

    /// <summary>
    /// Lists the event bundles read from one file, which is identified by both its path and its
    /// Guid.
    /// </summary>
    public class EventBundlesFromFileEventArgs
    {
        public string FilePath { get; }
        public System.Guid FileGuid { get; }
        public System.Collections.Generic.List<EventBundle> Events { get; }
        public EventBundlesFromFileEventArgs(string filePath, System.Guid fileGuid, System.Collections.Generic.List<EventBundle> events)
        {
            FilePath = filePath;
            FileGuid = fileGuid;
            Events = events;
        }
    }

    /// <summary>
    /// Only names the stream that stopped, and its timestamp stays -1.
    /// </summary>
    public class StopPacketEventsArgs : DataEventArgs
    {
        public StopPacketEventsArgs(StreamID streamID)
        {
            StreamID = streamID;
        }
    }

    /// <summary>
    /// Carries an explorer start and stop time and two flags to the code that starts data
    /// processing. The values are stored exactly as given.
    /// </summary>
    public class StartDataProcessingEventArgs
    {
        public long ExplorerStartTime { get; }
        public long ExplorerStopTime { get; }
        public bool FromExplorer { get; }
        public bool IsExplorerTimeWindowUsed { get; }

        public StartDataProcessingEventArgs(long startTime, long stopTime, bool fromExplorer, bool isExplorerTimeWindowUsed)
        {
            this.ExplorerStartTime = startTime;
            this.ExplorerStopTime = stopTime;
            this.FromExplorer = fromExplorer;
            this.IsExplorerTimeWindowUsed = isExplorerTimeWindowUsed;
        }
    }
}
