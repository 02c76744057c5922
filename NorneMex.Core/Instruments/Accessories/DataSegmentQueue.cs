/*
 * Holds data packets in arrival order under one lock and finds the packet whose time span contains
 * a given timestamp. Enqueue records the From of the first packet and the To of the latest one.
 * Lookups use that range to reject a timestamp before scanning the list.
 */
using System.Collections.Generic;

namespace NorneMex.Core.Instruments.Accessories
{
    public class DataSegmentQueue
    {
        private List<DataEventArgs> dataList;
        private readonly object syncLock;

        private long lastToTimestamp;
        private long firstFromTimestamp;
        private const int Tick = 200;

        public DataSegmentQueue()
        {
            dataList = new List<DataEventArgs>();
            syncLock = new object();
        }

        public bool IsEmpty()
        {
            bool result;
            lock (syncLock)
            {
                result = dataList.Count == 0;
            }

            return result;
        }
        
        /// <summary>
        /// The argument must be a DataPacketEventArgs. Any other subtype makes the cast yield null,
        /// and the next line then throws. Packets are expected in time order, because the range
        /// bounds come from the first and the latest enqueued packet.
        /// </summary>
        public void Enqueue(DataEventArgs data)
        {
            lock (syncLock)
            {
                var packetData = data as DataPacketEventArgs;
                lastToTimestamp = packetData.DataPacket.To;
                dataList.Add(data);
                if (dataList.Count == 1)
                {
                    firstFromTimestamp = packetData.DataPacket.From;
                }
            }
        }

        /// <summary>
        /// Spans are half-open: From is included and To is excluded. Example: with packets [0,100)
        /// and [100,200), ts 100 returns the second packet. ts 200 passes the range check but
        /// matches no packet, so the result is null.
        /// </summary>
        public DataEventArgs GetPacketWithTimestamp(long ts)
        {
            lock (syncLock)
            {
                if (ts > lastToTimestamp)
                {
                    return null;
                }

                if (ts < firstFromTimestamp)
                {
                    return null;
                }

                foreach (var dataArg in dataList)
                {
                    var packetData = dataArg as DataPacketEventArgs;
                    if (packetData.DataPacket.From <= ts && packetData.DataPacket.To > ts)
                    {
                        return dataArg;
                    }
                }

                return null;
            }
        }
    }
}
