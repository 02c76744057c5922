/*
 * Stores events in one growable one-dimensional dataset, one element per event, and reads them
 * back grouped by event ID. The element size and type come from the first entry of the Meta
 * dictionary, so every event shares that layout. Writing either serializes a DataEvent with
 * ToArray or packs an ID, ticks, duration and payload by hand, appending one element per call.
 * Reading prepares chunked reading, then decodes chunk after chunk until the dataset returns no
 * more.
 */
using HDF.PInvoke;
using Branelor.DataStream;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.Hdf5.FileIO
{
    public class DataIOEvent : DataIOBase
    {
        /// <summary>
        /// Raw payload byte size taken from the first Meta entry and passed to ToArray/ToEvent for
        /// every event, whatever its EventID.
        /// </summary>
        private int eventSize;
        private enRawDataType eventType;

        public Dictionary<int, InfoEvent> Meta { get; private set; }

        /// <summary>
        /// Serves as both the initial length and the chunk length of the event dataset, counted in
        /// elements.
        /// </summary>
        private ulong chunkSizeInBytes = 100;

        public DataIOEvent(Dictionary<int, InfoEvent> meta)
        {
            this.Version = 1;
            this.Meta = meta;
            // Meta must hold at least one entry; keys[0] throws ArgumentOutOfRangeException on an
            // empty dictionary.
            List<int> keys = new List<int>(this.Meta.Keys);
            this.eventSize = this.Meta[keys[0]].RawDataBytes;
            this.eventType = this.Meta[keys[0]].RawDataType;
        }

        internal override void Create(Hdf5Group DestinationGroup, string DatasetName, Dictionary<Filter.TypeId, Filter> Filters)
        {
            ulong[] dims = new ulong[] { this.chunkSizeInBytes };
            ulong[] maxDims = new ulong[] { ulong.MaxValue };
            ulong[] chunk = new ulong[] { this.chunkSizeInBytes };
            this.identifier = new Identifier()
            {
                Instance = DatasetName,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeEventEntityData,
                TypeID = BaseH5IO.TypeIDEventEntityData
            };
            List<int> idList = new List<int>(this.Meta.Keys);
            dataset = DestinationGroup.Datasets.Add(identifier.Instance);
            // Only the first Meta entry defines the element datatype.
            this.dataset.Initialize(Filters, this.Meta[idList[0]].GetEventDataType(), dims, maxDims, chunk);
            this.identifier.Write(this.dataset);
            this.dataset.Attributes.Add(an.tb(16220), this.Version);
        }

        internal void WriteData<T>(DataEvent<T> evt) where T : struct
        {
            // The count of 1 appends exactly one element per call.
            this.dataset.WriteToBuffer(evt.ToArray(this.eventSize), 1);
        }

        internal void WriteData<T>(int EventID, long DateTimeTicks, long Duration, T[] Data = default(T[])) where T : struct
        {
            byte[] data = EventPacketToBytes(EventID, DateTimeTicks, Duration, Data);
            this.dataset.WriteToBuffer(data, 1);
        }

        internal void Write<T>(DataEvent<T> evt) where T : struct
        {
            this.WriteData(evt);
        }

        internal void Write<T>(int EventID, long DateTimeTicks, long Duration, T[] Data = default(T[])) where T : struct
        {
            this.WriteData(EventID, DateTimeTicks, Duration, Data);
        }

        internal Dictionary<int, List<DataEvent<T>>> GetData<T>() where T : struct
        {
            return this.ReadEvents<T>();
        }

        /// <summary>
        /// Prepares chunked reading, then pulls chunks until ReadNextEvent returns null; events
        /// keep their read order within each EventID list.
        /// </summary>
        internal Dictionary<int, List<DataEvent<T>>> ReadEvents<T>() where T : struct
        {
            Dictionary<int, List<DataEvent<T>>> dataEvents = new Dictionary<int, List<DataEvent<T>>>();
            this.InitReadNextChunk();
            do
            {
                List<DataEvent<T>> eventList = this.ReadNextEvent<T>();
                if (eventList == null)
                {
                    break;
                }
                else
                {
                    foreach (DataEvent<T> evt in eventList)
                    {
                        if (!dataEvents.ContainsKey(evt.EventID))
                        {
                            dataEvents.Add(evt.EventID, new List<DataEvent<T>>());
                        }
                        dataEvents[evt.EventID].Add(evt);
                    }
                }
            }
            while (true);
            return dataEvents;
        }

        internal List<DataEvent<T>> ReadNextEvent<T>() where T : struct
        {
            DatasetPacket<byte> packet = this.dataset.ReadNextChunk();
            if (packet == null)
            {
                return null;
            }
            // Element size comes from the stored datatype, not from eventSize; each of the Dims[0]
            // elements is copied into the one reused buffer and decoded.
            int packetSize = this.dataset.DataType.Size;
            byte[] data = new byte[packetSize];
            int pos = 0;
            List<DataEvent<T>> datas = new List<DataEvent<T>>();
            for (ulong i = 0; i < packet.Dims[0]; i++)
            {
                Buffer.BlockCopy(packet.Data, pos, data, 0, packetSize);
                DataEvent<T> evt = data.ToEvent<T>(this.eventSize);
                datas.Add(evt);
                pos += packetSize;
            }
            return datas;
        }

        /// <summary>
        /// Layout is a 4-byte EventID, 8-byte ticks, 8-byte duration, then the payload; e.g. three
        /// samples with RawDataBytes 4 give 20 + 12 = 32 bytes.
        /// </summary>
        private byte[] EventPacketToBytes<T>(int EventID, long DateTimeTicks, long Duration, T[] Data = default(T[])) where T : struct
        {
            List<byte> list = new List<byte>();
            list.AddRange(BitConverter.GetBytes(EventID));
            list.AddRange(BitConverter.GetBytes(DateTimeTicks));
            list.AddRange(BitConverter.GetBytes(Duration));
            if (Data != null)
            {
                // An EventID missing from Meta throws here; Buffer.BlockCopy also throws unless T
                // is a primitive type.
                byte[] buffer = new byte[Data.Length * this.Meta[EventID].RawDataBytes];
                Buffer.BlockCopy(Data, 0, buffer, 0, buffer.Length);
                list.AddRange(buffer);
            }
            return list.ToArray();
        }
    }
}
