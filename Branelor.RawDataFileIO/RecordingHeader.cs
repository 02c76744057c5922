using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.DataStream;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// Header of one recording in a raw data file: its streams and their entities, keyed by stream GUID.
    /// </summary>
    public class RecordingHeader
    {
        public int RecordingID { get; set; }

        public string RecordingType { get; set; }

        /// <summary>
        /// Start of the recording in µs.
        /// </summary>
        public long TimeStamp { get; set; }

        /// <summary>
        /// Duration of the recording in µs.
        /// </summary>
        public long Duration { get; set; }

        public string Label { get; set; }

        public string Comment { get; set; }

        public Dictionary<Guid, InfoStreamAnalog> AnalogStreams { get; } = new Dictionary<Guid, InfoStreamAnalog>();

        public Dictionary<Guid, InfoStreamFrame> FrameStreams { get; } = new Dictionary<Guid, InfoStreamFrame>();

        public Dictionary<Guid, InfoStreamSegment> SegmentStreams { get; } = new Dictionary<Guid, InfoStreamSegment>();

        public Dictionary<Guid, InfoStreamEvent> EventStreams { get; } = new Dictionary<Guid, InfoStreamEvent>();

        public Dictionary<Guid, InfoStreamTimeStamp> TimeStampStreams { get; } = new Dictionary<Guid, InfoStreamTimeStamp>();

        /// <summary>
        /// All streams, in the order of Writer.StreamKinds.
        /// </summary>
        public IEnumerable<InfoStreamBase> Streams =>
            AnalogStreams.Values.Cast<InfoStreamBase>().Concat(FrameStreams.Values).Concat(SegmentStreams.Values)
                .Concat(EventStreams.Values).Concat(TimeStampStreams.Values);

        internal void Add(InfoStreamBase info)
        {
            switch (info)
            {
                case InfoStreamAnalog analog: AnalogStreams[analog.Stream] = analog; break;
                case InfoStreamFrame frame: FrameStreams[frame.Stream] = frame; break;
                case InfoStreamSegment segment: SegmentStreams[segment.Stream] = segment; break;
                case InfoStreamEvent evt: EventStreams[evt.Stream] = evt; break;
                case InfoStreamTimeStamp timeStamp: TimeStampStreams[timeStamp.Stream] = timeStamp; break;
            }
        }

        public void AddAnalogStream(Guid stream, Guid sourceStream, enAnalogSubType subType, string label)
        {
            Add(new InfoStreamAnalog { Stream = stream, SourceStream = sourceStream, StreamType = enStreamType.Analog, DataSubType = subType, Label = label });
        }

        public void AddAnalogStreamChannel(Guid stream, InfoChannel channel)
        {
            AnalogStreams[stream].Entities.Add(channel);
        }

        public void AddEventStream(Guid stream, Guid sourceStream, enEventSubType subType, string label)
        {
            Add(new InfoStreamEvent { Stream = stream, SourceStream = sourceStream, StreamType = enStreamType.Event, DataSubType = subType, Label = label });
        }

        public void AddEventStreamEntity(Guid stream, InfoEvent info)
        {
            EventStreams[stream].Entities.Add(info);
        }

        public void AddSegmentStream(Guid stream, Guid sourceStream, enSegmentSubType subType, string label)
        {
            Add(new InfoStreamSegment { Stream = stream, SourceStream = sourceStream, StreamType = enStreamType.Segment, DataSubType = subType, Label = label });
        }

        public void AddSegmentStreamEntity(Guid stream, InfoSegment info)
        {
            SegmentStreams[stream].Entities.Add(info);
        }

        public void AddTimeStampStream(Guid stream, Guid sourceStream, enTimeStampSubType subType, string label)
        {
            Add(new InfoStreamTimeStamp { Stream = stream, SourceStream = sourceStream, StreamType = enStreamType.TimeStamp, DataSubType = subType, Label = label });
        }

        public void AddTimeStampStreamEntity(Guid stream, InfoTimeStamp info)
        {
            TimeStampStreams[stream].Entities.Add(info);
        }

        /// <summary>
        /// Sets the data size (samples or entries) of an entity of a stream. The file layout (Writer.cs) keeps no sizes:
        /// the Reader counts them from the data blocks, so nothing is stored.
        /// </summary>
        public void SetSize(Guid stream, int id, long size)
        {
        }

        /// <summary>
        /// Returns true if the stream has an entity (channel, frame, event, segment, time stamp) with this ID.
        /// </summary>
        public bool ContainsEntity(Guid stream, int id)
        {
            return AnalogStreams.TryGetValue(stream, out InfoStreamAnalog analog) && analog.Entities.Contains(id)
                || FrameStreams.TryGetValue(stream, out InfoStreamFrame frame) && frame.Entities.Contains(id)
                || SegmentStreams.TryGetValue(stream, out InfoStreamSegment segment) && segment.Entities.Contains(id)
                || EventStreams.TryGetValue(stream, out InfoStreamEvent evt) && evt.Entities.Contains(id)
                || TimeStampStreams.TryGetValue(stream, out InfoStreamTimeStamp timeStamp) && timeStamp.Entities.Contains(id);
        }
    }
}
