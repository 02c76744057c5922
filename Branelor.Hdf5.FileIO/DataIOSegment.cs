/*
 * Stores segments of channel samples as rows of a chunked dataset, paired with a separate Int64
 * dataset holding one timestamp per row. The sample width, tick and raw type come from the source
 * frame if present, otherwise from the first source channel. Create builds both datasets and
 * cross-links them through attributes, along with the ordered channel ID list that fixes the
 * column order. Each write appends one row to each dataset. Reading first loads every timestamp,
 * then decodes data chunks row by row, matching row n to timestamp n and splitting each row back
 * into per-channel arrays.
 */
using HDF.PInvoke;
using Branelor.DataStream;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.Hdf5.FileIO
{
    public class DataIOSegment : DataIOBase
    {
        /// <summary>
        /// Bytes per sample; used to turn sample counts into byte lengths on both write and read.
        /// </summary>
        private int cahnnelSampleSize;
        private InfoSegment infoSegment;
        private List<int> channelIDs;
        private Hdf5Dataset timestampDataset;
        private enRawDataType rawDataType;

        /// <summary>
        /// Ticks per sample; divides the segment duration to get samples per channel.
        /// </summary>
        private long segmentedChannelTick;

        public DataIOSegment(InfoSegment infoSegment)
        {
            this.Version = 1;
            this.infoSegment = infoSegment;
            if (this.infoSegment.SourceFrame != null)
            {
                this.cahnnelSampleSize = this.infoSegment.SourceFrame.RawDataBytes;
                this.segmentedChannelTick = this.infoSegment.SourceFrame.Tick;
                this.rawDataType = this.infoSegment.SourceFrame.RawDataType;
            }
            else
            {
                // With no source frame, SourceChannels must be non-empty or First throws.
                this.cahnnelSampleSize = this.infoSegment.SourceChannels.First().Value.RawDataBytes;
                this.segmentedChannelTick = this.infoSegment.SourceChannels.First().Value.Tick;
                this.rawDataType = this.infoSegment.SourceChannels.First().Value.RawDataType;
            }
        }

        internal override void Create(Hdf5Group DestinationGroup, string DatasetName, Dictionary<Filter.TypeId, Filter> Filters)
        {
            int channelCount = this.infoSegment.SegmentCount;
            (ulong[] dims, ulong[] chunk) sizes = channelCount == 1 ? this.ChunkSizeOneDimension() : this.ChunkSizeTwoDimensions();
            ulong[] dims = sizes.dims;
            ulong[] chunk = sizes.chunk;
            this.identifier = new Identifier()
            {
                Instance = DatasetName,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeSegmentEntityData,
                TypeID = BaseH5IO.TypeIDSegmentEntityData
            };
            this.dataset = DestinationGroup.Datasets.Add(this.identifier.Instance);
            // The chunk array is passed as the initial extent and dims as the maximum, so the
            // dataset starts at one chunk and grows along its first axis up to ulong.MaxValue.
            this.dataset.Initialize(Filters, this.rawDataType, chunk, dims, chunk);
            this.identifier.Write(this.dataset);
            this.dataset.Attributes.Add(an.tb(16220), this.Version);
            this.dataset.Attributes.Add(an.tb(14916), this.infoSegment.ID);
            // Companion dataset that holds the row timestamps; the attributes written on each
            // dataset name the other, linking the pair both ways.
            Identifier identifier2 = new Identifier()
            {
                Instance = DatasetName + an.tb(14926),
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeSegmentTimestampEntityData,
                TypeID = BaseH5IO.TypeIDSegmentTimestampEntityData
            };
            this.timestampDataset = DestinationGroup.Datasets.Add(identifier2.Instance);
            // One-dimensional Int64 dataset in 1000-element chunks, growable to ulong.MaxValue.
            this.timestampDataset.Initialize(Filters, enRawDataType._Int64, new ulong[] { 1000 }, new ulong[1] { ulong.MaxValue }, new ulong[] { 1000 });
            identifier2.Write(this.timestampDataset);
            this.timestampDataset.Attributes.Add(an.tb(16220), this.Version);
            this.timestampDataset.Attributes.Add(an.tb(14916), this.infoSegment.ID);
            this.timestampDataset.Attributes.Add(an.tb(14930), this.identifier.Instance);
            this.dataset.Attributes.Add(an.tb(14946), identifier2.Instance);
            if (this.infoSegment.SourceFrame != null)
            {
                this.dataset.Attributes.Add(an.tb(14963), this.infoSegment.SourceFrame.ID);
            }
            else
            {
                // Ascending channel order fixes the column order used by DataPacketToBytes and
                // BytesToData.
                this.channelIDs = this.infoSegment.SourceChannels.Keys.OrderBy(a => a).ToList();
                string channelIDString = string.Join(an.tb(14975), this.channelIDs.Select(c => c.ToString()));
                this.dataset.Attributes.Add(an.tb(14977), channelIDString);
            }
        }

        private (ulong[] dims, ulong[] chunk) ChunkSizeOneDimension()
        {
            // e.g. PreInterval -1000 and PostInterval 3000 give 4000 ticks; at 100 ticks per
            // sample that is 40 samples per row.
            long durationInTicks = this.infoSegment.PostInterval + Math.Abs(this.infoSegment.PreInterval);
            long v = durationInTicks / this.segmentedChannelTick;
            ulong[] dims = new ulong[] { ulong.MaxValue, (ulong)v };
            ulong[] chunk = new ulong[] { 10, (ulong)v };
            return (dims, chunk);
        }

        private (ulong[] dims, ulong[] chunk) ChunkSizeTwoDimensions()
        {
            long durationInTicks = this.infoSegment.PostInterval + Math.Abs(this.infoSegment.PreInterval);

            ulong v = (ulong)(durationInTicks / this.segmentedChannelTick);
            ulong[] dims = new ulong[] { ulong.MaxValue, v, (ulong)this.infoSegment.SegmentCount };
            ulong[] chunk = new ulong[] { 10, v, (ulong)this.infoSegment.SegmentCount };
            return (dims, chunk);
        }

        internal void WriteData<T>(DataSegment<T> dataSegment) where T : struct
        {
            int dataArrayCounts = (from s in dataSegment.Segments
                                        select s.Value.Length).Distinct().Count();
            // All channel arrays must have one shared length; an empty Segments collection also
            // gives a count of 0 and throws.
            if (dataArrayCounts != 1)
            {
                throw new ArgumentException(an.tb(14994));
            }
            // Each call appends one data row and one timestamp, keeping row indexes of both
            // datasets paired.
            this.dataset.WriteToBuffer(this.DataPacketToBytes(dataSegment), 1);
            this.timestampDataset.WriteToBuffer(this.TimestampPacketToBytes(dataSegment), 1);
        }

        internal void Write<T>(DataSegment<T> dataSegment) where T : struct
        {
            this.WriteData(dataSegment);
        }

        internal List<DataSegment<T>> GetData<T>() where T : struct
        {
            return this.ReadSegments<T>();
        }

        /// <summary>
        /// Reads all timestamps up front so data rows from any chunk can be matched by absolute row
        /// index.
        /// </summary>
        internal List<DataSegment<T>> ReadSegments<T>() where T : struct
        {
            List<DataSegment<T>> result = new List<DataSegment<T>>();
            List<long> timestamps = new List<long>();
            this.timestampDataset.InitReadNextChunk();
            do
            {
                long[] v = this.ReadTimestampNextPackets();
                if (v == null)
                {
                    break;
                }
                else
                {
                    timestamps.AddRange(v);
                }
            }
            while (true);
            string strchan = (string)this.dataset.Attributes[an.tb(14977)].Value;
            // Split(' ') only parses if the stored channel list is space-separated; int.Parse
            // throws otherwise.
            this.channelIDs = (from t in strchan.Split(' ') select int.Parse(t)).ToList();
            this.InitReadNextChunk();
            int index = 0;
            do
            {
                // index counts rows already decoded, so the sublist starts at the first row of
                // this chunk.
                List<DataSegment<T>> results = this.ReadNextData<T>(timestamps.GetRange(index, timestamps.Count - index));
                if (results == null) { break; }
                result.AddRange(results);
                index += results.Count;
            }
            while (true);
            return result;
        }

        private List<DataSegment<T>> ReadNextData<T>(List<long> timestamps) where T : struct
        {
            DatasetPacket<byte> packet = this.dataset.ReadNextChunk();
            if (packet == null)
            {
                return null;
            }
            // e.g. 40 samples of 4 bytes give a segmentLength of 160 bytes; for a rank-3 chunk
            // with 3 channels a row spans 480 bytes.
            int segmentLength = (int)((Math.Abs(this.infoSegment.PreInterval) + this.infoSegment.PostInterval) / this.segmentedChannelTick) * this.cahnnelSampleSize;
            int capacity = packet.Dims.Length == 2 ? segmentLength : segmentLength * (int)packet.Dims[2];
            byte[] bytes = new byte[capacity];
            int pos = 0;
            List<DataSegment<T>> datas = new List<DataSegment<T>>();
            for (ulong i = 0; i < packet.Dims[0]; i++) // rows count in chunk
            {
                Buffer.BlockCopy(packet.Data, pos, bytes, 0, capacity);
                // Throws if fewer timestamps than data rows remain.
                DataSegment<T> data = this.BytesToData<T>(bytes, segmentLength, timestamps[(int)i]);
                datas.Add(data);
                pos += capacity;
            }
            return datas;
        }

        private long[] ReadTimestampNextPackets()
        {
            DatasetPacket<byte> packet = this.timestampDataset.ReadNextChunk();
            if (packet == null)
            {
                return null;
            }
            // Each Int64 timestamp occupies 8 bytes, so the byte length divided by 8 gives the
            // count.
            long[] timestamps = new long[packet.Data.Length / 8];
            Buffer.BlockCopy(packet.Data, 0, timestamps, 0, packet.Data.Length);
            return timestamps;
        }

        private byte[] DataPacketToBytes<T>(DataSegment<T> data) where T : struct
        {
            List<byte> list = new List<byte>();
            // When Create used a source frame, channelIDs is still null here, so the first write
            // derives it from the data keys and stores it as the attribute.
            if (this.channelIDs == null)
            {
                this.channelIDs = (from s in data.Segments select s.Key).OrderBy(i => i).ToList();
                string channelIDString = string.Join(an.tb(14975), this.channelIDs.Select(c => c.ToString()));
                this.dataset.Attributes.Add(an.tb(14977), channelIDString);
            }
            foreach (int channelID in this.channelIDs)
            {
                // Null or empty channel arrays add no bytes to the row.
                if (data.Segments[channelID] != null)
                {
                    int capacity = data.Segments[channelID].Length * this.cahnnelSampleSize;
                    if (capacity > 0)
                    {
                        byte[] buffer = new byte[capacity];
                        Buffer.BlockCopy(data.Segments[channelID], 0, buffer, 0, capacity);
                        list.AddRange(buffer);
                    }
                }
            }

            return list.ToArray();
        }

        private byte[] TimestampPacketToBytes<T>(DataSegment<T> data) where T : struct
        {
            List<byte> list = new List<byte>();
            list.AddRange(BitConverter.GetBytes(data.TimeStamp));
            return list.ToArray();
        }

        private DataSegment<T> BytesToData<T>(byte[] bytes, int capacity, long timestamp) where T : struct
        {
            int segPos = 0;
            Dictionary<int, T[]> segment = new Dictionary<int, T[]>();
            // Slices the row into equal channel blocks; e.g. 480 bytes with capacity 160 give
            // blocks at 0, 160 and 320, mapped to channelIDs[0], [1] and [2], each holding 40
            // values of 4 bytes.
            while (segPos < bytes.Length)
            {
                T[] values = new T[capacity / this.cahnnelSampleSize];
                Buffer.BlockCopy(bytes, segPos, values, 0, capacity);
                segment.Add(this.channelIDs[segPos / capacity], values);
                segPos += capacity;
            }

            return new DataSegment<T>(this.infoSegment.ID, timestamp, false, segment, -1);
        }

        internal void SetTimestampDataset(Hdf5Dataset Dataset)
        {
            this.timestampDataset = Dataset;
        }

        internal void SetTimestamps(Hdf5Dataset Dataset)
        {
            this.SetTimestampDataset(Dataset);
        }

        internal override void Close()
        {
            // Closes both datasets, so timestampDataset must be set by Create or
            // SetTimestampDataset before calling.
            base.Close();
            this.timestampDataset.Close();
        }
    }
}
