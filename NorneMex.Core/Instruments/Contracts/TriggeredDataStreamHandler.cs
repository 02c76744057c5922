/*
 * Tracks how far each input stream has progressed and combines that with the latest start and stop
 * trigger progress. The result is one lower bound: the timestamp up to which all inputs are known.
 * Streams are registered with AddStream and then updated through SetProgress as progress events
 * arrive.
 */
using System.Collections.Generic;
using System.Linq;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.Contracts
{
    public class TriggeredDataStreamHandler
    {
        private readonly Dictionary<StreamID, long> progressDictionary;
        private readonly object syncLock;

        public long LastStartTriggerProgressTimestamp { get; set; }
        public long LastStopTriggerProgressTimestamp { get; set; }

        public TriggeredDataStreamHandler()
        {
            this.progressDictionary = new Dictionary<StreamID, long>();
            this.LastStartTriggerProgressTimestamp = -1;
            this.LastStopTriggerProgressTimestamp = -1;
            this.syncLock = new object();
        }

        public bool ContainsStreamID(StreamID streamID)
        {
            return this.progressDictionary.ContainsKey(streamID);
        }

        /// <summary>
        /// Overwrites the stored value, and adds the stream if it was not registered yet.
        /// </summary>
        public void SetProgress(ProgressEventArgs progressEventArgs)
        {
            lock (this.syncLock)
            {
                this.progressDictionary[progressEventArgs.StreamID] = progressEventArgs.TimestampTo;
            }
        }

        /// <summary>
        /// Progress starts at -1. Dictionary.Add throws ArgumentException if the stream is already
        /// registered.
        /// </summary>
        public void AddStream(StreamID streamID)
        {
            this.progressDictionary.Add(streamID, -1);
        }

        /// <summary>
        /// Returns the minimum over all streams and over any trigger value at or above 0. Any
        /// stream still at -1 makes the result -1. Example: streams at 500 and 800 with start
        /// trigger 300 and stop trigger -1 give 300.
        /// </summary>
        public long GetMinimalProgress()
        {
            long retval = long.MaxValue;

            lock (this.syncLock)
            {
                if (this.progressDictionary.Count > 0)
                {
                    var min = this.progressDictionary.Values.Min();
                    if (min < retval)
                    {
                        retval = min;
                    }
                }
            }

            // check for start trigger
            if (this.LastStartTriggerProgressTimestamp >= 0 && this.LastStartTriggerProgressTimestamp < retval)
            {
                retval = this.LastStartTriggerProgressTimestamp;
            }

            // check for stop trigger
            if (this.LastStopTriggerProgressTimestamp >= 0 && this.LastStopTriggerProgressTimestamp < retval)
            {
                retval = this.LastStopTriggerProgressTimestamp;
            }

            // No streams and no trigger progress leave the sentinel in place, and that case is
            // reported as 0.
            if (retval == long.MaxValue)
            {
                retval = 0;
            }

            return retval;
        }
    }
}
