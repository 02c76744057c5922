namespace Branelor.DataStream
{
    /// <summary>
    /// Provides access to a single event, e.g. a trigger.
    /// </summary>
    /// <typeparam name="T">Data type of the event information.</typeparam>
    public class DataEvent<T>
        where T : struct
    {
        /// <summary>
        /// Constructor creating a new event.
        /// </summary>
        /// <param name="eventID">Identifier of the event entity.</param>
        /// <param name="timeStamp">Time stamp of the event in microseconds.</param>
        /// <param name="duration">Duration of the event in microseconds (0 for a trigger event).</param>
        /// <param name="last">true, if this is the last event of the entity.</param>
        /// <param name="info">Additional event information (may be null).</param>
        public DataEvent(int eventID, long timeStamp, long duration, bool last, T[] info)
        {
            EventID = eventID;
            TimeStamp = timeStamp;
            // 0 marks a trigger event. A non-zero value spans from TimeStamp onwards, e.g.
            // TimeStamp 1000 and Duration 500 end at 1500 µs.
            Duration = duration;
            Last = last;
            // Stored as given and may be null, so readers of Info must check for null. The array
            // is not copied.
            Info = info;
        }

        /// <summary>
        /// Identifier of the event entity.
        /// </summary>
        public int EventID { get; }

        /// <summary>
        /// Time stamp of the event in microseconds.
        /// </summary>
        public long TimeStamp { get; }

        /// <summary>
        /// Duration of the event in microseconds.
        /// </summary>
        public long Duration { get; }

        /// <summary>
        /// Returns true, if this is the last event of the entity.
        /// </summary>
        public bool Last { get; }

        /// <summary>
        /// Additional event information.
        /// </summary>
        public T[] Info { get; }
    }
}
