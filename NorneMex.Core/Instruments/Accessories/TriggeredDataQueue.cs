using System.Collections.Generic;
using System.Linq;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.Accessories
{
    /// <summary>
    /// Keeps the data of triggered streams, per stream, until the trigger intervals that need them have been processed.
    /// </summary>
    public class TriggeredDataQueue
    {
        /// <summary>
        /// Each stream keeps its data in arrival order. Timestamps come from
        /// DataEventArgs.GetTimestamp.
        /// </summary>
        private readonly Dictionary<StreamID, List<DataEventArgs>> dataPerStream = new Dictionary<StreamID, List<DataEventArgs>>();
        private readonly object syncLock = new object();

        public void ClearAllData()
        {
            lock (syncLock)
            {
                dataPerStream.Clear();
            }
        }

        public void AddData(StreamID streamID, DataEventArgs data)
        {
            lock (syncLock)
            {
                // The first data of a stream creates its list.
                if (!dataPerStream.TryGetValue(streamID, out List<DataEventArgs> list))
                {
                    list = new List<DataEventArgs>();
                    dataPerStream.Add(streamID, list);
                }
                list.Add(data);
            }
        }

        /// <summary>
        /// True if no stream has given data since the queue was cleared.
        /// </summary>
        public bool IsEmpty()
        {
            lock (syncLock)
            {
                // Counts streams, not data. After CatchUp has emptied every list this is still
                // false, while HasData is false.
                return dataPerStream.Count == 0;
            }
        }

        /// <summary>
        /// True if data are kept.
        /// </summary>
        public bool HasData()
        {
            lock (syncLock)
            {
                return dataPerStream.Values.Any(list => list.Count > 0);
            }
        }

        /// <summary>
        /// Returns the kept data whose timestamps lie in [from, to), stream by stream.
        /// </summary>
        public List<DataEventArgs> GetDataPacketsFromTo(long from, long to)
        {
            lock (syncLock)
            {
                // The result is grouped stream by stream in dictionary order, not merged by time.
                // With from 100 and to 200, a timestamp of 100 is included and 200 is not.
                return dataPerStream.Values.SelectMany(list => list.Where(d => d.GetTimestamp() >= from && d.GetTimestamp() < to)).ToList();
            }
        }

        /// <summary>
        /// Drops the data with timestamps before the given time.
        /// </summary>
        public void CatchUp(long to)
        {
            lock (syncLock)
            {
                foreach (List<DataEventArgs> list in dataPerStream.Values)
                {
                    // Emptied lists are kept, so the stream stays known and IsEmpty does not
                    // change.
                    list.RemoveAll(d => d.GetTimestamp() < to);
                }
            }
        }
    }
}
