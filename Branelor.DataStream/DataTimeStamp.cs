using System;
using System.Linq;

namespace Branelor.DataStream
{
    /// <summary>
    /// A timestamp which might have a tag
    /// </summary>
    public class TimeStamp
    {
        /// <summary>
        /// Timestamp, encoded as Microseconds since start
        /// </summary>
        public long Timestamp { get; }

        /// <summary>
        /// Tag associated with timestamp. 2018-07-26 obsolete.
        /// </summary>
        public int Tag { get; }

        /// <summary>
        /// Constructor for timestamp and its tag
        /// </summary>
        /// <param name="timestamp">Timestamp in us</param>
        /// <param name="tag">Associated tag</param>
        public TimeStamp(long timestamp, int tag)
        {
            // Both values are get-only, so a TimeStamp cannot change after construction.
            Timestamp = timestamp;
            Tag = tag;
        }
    }

    /// <summary>
    /// Provides access to a single time stamp index range, e.g. threshold crossing timestamps.
    /// </summary>
    public class DataTimeStamp
    {
        /// <summary>
        /// Constructor with tags
        /// </summary>
        /// <param name="timeStampID">Index of the owning event source.</param>
        /// <param name="from">From time in µs, where this time-stamp portion starts.</param>
        /// <param name="to">Time in µs, where this time-stamp portion ends.</param>
        /// <param name="last">Returns true, if this is the last segement-entry released for this 
        /// segment id, especially if the owning segment was switched to unactive.</param>
        /// <param name="timeStamps">Timestamps and tags</param>
        public DataTimeStamp(int timeStampID, long from, long to, bool last, TimeStamp[] timeStamps)
        {
            // The array is stored as given, so the caller and this instance share its entries.
            TimeStampID = timeStampID;
            From = from;
            To = to;
            Last = last;
            TimeStamps = timeStamps;
        }

        /// <summary>
        /// Constructor with timestamps where tag is set to -1 for each entry
        /// </summary>
        /// <param name="timeStampID">Index of the owning event source.</param>
        /// <param name="from">From time in µs, where this time-stamp portion starts.</param>
        /// <param name="to">Time in µs, where this time-stamp portion ends.</param>
        /// <param name="last">Returns true, if this is the last segement-entry released for this 
        /// segment id, especially if the owning segment was switched to unactive.</param>
        /// <param name="timeStamps">Timestamps</param>
        public DataTimeStamp(int timeStampID, long from, long to, bool last, long[] timeStamps)
        {
            TimeStampID = timeStampID;
            From = from;
            To = to;
            Last = last;
            // Builds a new array with tag -1 on every entry, so later changes to the input array
            // do not show here.
            TimeStamps = timeStamps.Select(t => new TimeStamp(t, -1)).ToArray();
        }

        /// <summary>
        /// Index of the owning data segment.
        /// </summary>
        public int TimeStampID { get; }

        /// <summary>
        /// Time in µs since MD+ runtime start, where this time stamp portion starts.
        /// </summary>
        public long From { get; }

        /// <summary>
        /// Time in µs since MD+ runtime start, where this time stamp portion ends.
        /// </summary>
        public long To { get; }

        /// <summary>
        /// Returns true, if this is the last time-stamp entry released for this timestamp id,
        /// especially if the owning event source was switched to unactive. As a result, this
        /// entity of timestamps is not updated anymore.
        /// </summary>
        public bool Last { get; private set; }

        /// <summary>
        /// Time stamp entries of this portion. These might have tags. Read out the information from each entry.
        /// </summary>
        public TimeStamp[] TimeStamps { get; }

        /// <summary>
        /// Returns the timestamps of all entries, regardless of their tags.
        /// </summary>
        /// <returns>Timestamps in µs</returns>
        public long[] GetTimeStampsForAllTags()
        {
            // Returns a new array in the same order as TimeStamps on each call; the tags are
            // dropped.
            return TimeStamps.Select(u => u.Timestamp).ToArray();
        }

        /// <summary>
        /// One-way switch: nothing in this class clears Last again.
        /// </summary>
        public void SetLast()
        {
            Last = true;
        }
    }
}
