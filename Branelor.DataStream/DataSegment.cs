using System.Collections.Generic;

namespace Branelor.DataStream
{
    /// <summary>
    /// Provides access to on minimal time-bin (data portion) provided by the DataSource.
    /// Each time-bin consists of several segments and each segment data providing
    /// one value per data channel.
    /// </summary>
    /// <typeparam name="T">Sample value data type.</typeparam>
    public class DataSegment<T>
        where T : struct
    {
        /// <summary>
        /// Constructor creating a new Segment-Data object.
        /// Segment data belongs to a specific segment id, but contains all channels belonging
        /// to that segment.
        /// 
        /// This instance is being created from internal code only and should not be instantiated
        /// by classes elsewhere.
        /// </summary>
        /// <param name="segmentID">Index of the owning data segment.</param>
        /// <param name="timeStamp">Start microsecond of the owning data segment.</param>
        /// <param name="last">true, if this is the last segment-entry released for this 
        /// activation, especially if switched to unactive.</param>
        /// <param name="segments">Segement-data dictionary (key = channel index, value sample data of time bin)</param>
        /// <param name="tag">User free storage variable</param>
        public DataSegment(int segmentID, long timeStamp, bool last, Dictionary<int, T[]> segments, int tag = -1)
        {
            // The dictionary and its sample arrays are stored as given, so this segment shares
            // them with the caller.
            SegmentID = segmentID;
            TimeStamp = timeStamp;
            Last = last;
            Segments = segments;
            // -1 is the default when no tag is passed.
            Tag = tag;
        }

        /// <summary>
        /// Set that this is the last end.
        /// </summary>
        public void SetLast()
        {
            // One-way switch: nothing in this class clears Last again.
            Last = true;
        }

        /// <summary>
        /// Index of the owning data segment.
        /// </summary>
        public int SegmentID { get; }

        /// <summary>
        /// Start-timepoint of the time bin.
        /// </summary>
        public long TimeStamp { get; }

        /// <summary>
        /// Returns true, if this is the last segment-entry released for this activation, especially if can be switched to unactive.
        /// As a result, the owning segment is not available anymore.
        /// </summary>
        public bool Last { get; private set; }

        /// <summary>
        /// Segment data objects containing a key (channel id) value (sampled data time portion values) pair
        /// </summary>
        public Dictionary<int, T[]> Segments { get; }

        /// <summary>
        /// Optional tag value (to identify different event types)
        /// </summary>
        public int Tag { get; }
    }
}
