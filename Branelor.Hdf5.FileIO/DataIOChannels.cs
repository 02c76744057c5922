/*
 * Stores sampled multichannel data in one two-dimensional dataset, with one row per channel and
 * one column per sample, and reads it back as arrays keyed by channel id. The constructor sets the
 * channel order, sample size, tick and element type from the meta map. Create must run before any
 * write or read, because it builds the dataset those methods use. Writes pack every channel's
 * samples into one buffer stamped with a start and end tick, and reads split that layout apart
 * again in the same channel order.
 */
namespace Branelor.Hdf5.FileIO
{
	using System;
	using System.Collections.Generic;
	using Branelor.DataStream;

	public class DataIOChannels : DataIOBase
	{
		#region Fields

		private enRawDataType dataType;
		private int           entityDataElementSize;
		/// <summary>
		/// Tick spacing between consecutive samples. Size, tick and type are all taken from the
		/// first channel alone and applied to every channel.
		/// </summary>
		private long          entityTick;
		private int           sizeChannels;

		/// <summary>
		/// Create overwrites this with 1000000 / entityTick.
		/// </summary>
		private ulong chunkSize = 1000;

		private int    dataChunkID      = -1;
		/// <summary>
		/// Channel ids in the dictionary's enumeration order at construction. This order decides
		/// which row each channel occupies on both write and read.
		/// </summary>
		private System.Collections.Generic.List<int> channelIDs = new System.Collections.Generic.List<int>();

		#endregion Fields
		#region Properties

		public Dictionary<int, InfoChannel> Meta { get; private set; }

		#endregion Properties
		#region Constructors

		public DataIOChannels(Dictionary<int, InfoChannel> meta)
		{
			this.Version     = 1;
			this.Meta = new Dictionary<int, InfoChannel>();

			if (meta.Count == 0)
			{
				throw new ArgumentException("Please specify at least one InfoChannel before creating an associated DataIOChannels.");
			}

			channelIDs = new System.Collections.Generic.List<int>(meta.Keys);

			this.Meta = meta;

			entityDataElementSize = Meta[channelIDs[0]].RawDataBytes;
			entityTick            = Meta[channelIDs[0]].Tick;
			dataType              = Meta[channelIDs[0]].RawDataType;
			sizeChannels          = Meta.Keys.Count;
		}

		public DataIOChannels(Dictionary<int, InfoChannel> meta, int dataChunkID)
		{
			this.Version     = 1;
			this.Meta = new Dictionary<int, InfoChannel>();
			this.dataChunkID = dataChunkID;

			if (meta.Count == 0)
			{
				throw new ArgumentException("Please specify at least one InfoChannel before creating an associated DataIOChannels.");
			}

			channelIDs = new System.Collections.Generic.List<int>(meta.Keys);

			this.Meta = meta;

			entityDataElementSize = Meta[channelIDs[0]].RawDataBytes;
			entityTick            = Meta[channelIDs[0]].Tick;
			dataType              = Meta[channelIDs[0]].RawDataType;
			sizeChannels          = Meta.Keys.Count;
		}

		#endregion Constructors
		#region Methods

		internal override void Create(Hdf5Group group, string datasetName, Dictionary<Filter.TypeId, Filter> filter)
		{
			// With entityTick 50 this gives 20000 samples per chunk. A Tick of zero throws
			// DivideByZeroException here.
			long chunkHistoryTicks = 1000000L / entityTick;

			chunkSize = (ulong) chunkHistoryTicks;

			ulong[] defDims           = new ulong[] {(ulong) sizeChannels, ulong.MaxValue};
			ulong[] defDimsCompressed = new ulong[] {(ulong) sizeChannels, chunkSize};
			identifier = new Identifier()
			{
				Instance   = datasetName,
				InstanceID = Guid.NewGuid(),
				Type       = BaseH5IO.TypeChannelEntityData,
				TypeID     = BaseH5IO.TypeIDChannelEntityData
			};
			dataset = group.Datasets.Add(identifier.Instance);
			dataset.Initialize(filter, dataType, defDims, defDimsCompressed);
			identifier.Write(dataset);

			dataset.Attributes.Add(DataIOKeyWords.DataChunkId, this.dataChunkID);
			dataset.Attributes.Add(DataIOKeyWords.EntityVersion, this.Version);
		}

		internal void WriteDataToBuffer<T>(long tick, Dictionary<int, DataChunk<T>> analogData) where T : struct
		{
			// The first channel's length sets the sample count for all channels. A shorter array
			// makes Array.Copy throw, and a missing id throws KeyNotFoundException.
			int count = analogData[channelIDs[0]].Data.Length;

			T[] buffer        = new T[sizeChannels * count];
			ulong[] packetDim = new ulong[] {(ulong) sizeChannels, (ulong) count,};

			// Channel j fills buffer[j*count .. (j+1)*count-1]. With 3 channels and count 4, the
			// buffer holds 12 values and channel 1 sits at 4..7.
			for (int j = 0, i = 0; j < sizeChannels; j++, i += count)
			{
				Array.Copy(analogData[channelIDs[j]].Data, 0, buffer, i, count);
			}

			// The end tick covers the whole packet: start 0, count 100 and entityTick 50 give
			// 5000.
			dataset.Write(tick, tick + count * entityTick, new DatasetPacket<T>(buffer, packetDim));
		}

		internal void WriteDataToBuffer<T>(long tick, Dictionary<int, T[]> analogData) where T : struct
		{
			int count = analogData[channelIDs[0]].Length;

			T[] buffer        = new T[sizeChannels * count];
			ulong[] packetDim = new ulong[] {(ulong) sizeChannels, (ulong) count,};

			for (int j = 0, i = 0; j < sizeChannels; j++, i += count)
			{
				Array.Copy(analogData[channelIDs[j]], 0, buffer, i, count);
			}

			dataset.Write(tick, tick + count * entityTick, new DatasetPacket<T>(buffer, packetDim));
		}

		internal void Write<T>(long tick, Dictionary<int, DataChunk<T>> analogData) where T : struct
		{
			WriteDataToBuffer(tick, analogData);
		}

		internal void Write<T>(long tick, Dictionary<int, T[]> analogData) where T : struct
		{
			WriteDataToBuffer(tick, analogData);
		}

		internal Dictionary<int, T[]> GetData<T>()
		{
			return ReadEntityData<T>();
		}

		internal Dictionary<int, T[]> GetData<T>(long from, long to)
		{
			return ReadDataRange<T>(from, to);
		}

		internal Dictionary<int, T[]> ReadEntityDataChunk<T>()
		{
			Dictionary<int, T[]>  data   = new Dictionary<int, T[]> ();
			// Each chunk arrives as raw bytes with Dims[1] samples per channel. Returns null once
			// no chunk is left.
			DatasetPacket<byte> dataset0 = this.dataset.ReadNextChunk();

			if (dataset0 == null)
			{
				return null;
			}

			ulong pos = dataset0.Dims[1];

			for (int i = 0; i < channelIDs.Count; i++)
			{
				T[] d0 = new T[(long)pos];
				// Channel i's bytes start at i times one channel's byte length, which matches the
				// row layout the write methods produce.
				Buffer.BlockCopy(dataset0.Data, i * Buffer.ByteLength(d0), d0, 0, Buffer.ByteLength(d0));
				data.Add(channelIDs[i], d0);
			}

			return data;
		}

		internal Dictionary<int, T[]> ReadEntityData<T>()
		{
			return this.ReadDataRange<T>(dataset.From, dataset.To);
		}

		internal Dictionary<int, T[]> ReadDataRange<T>(long from, long to)
		{
			// Requests that reach outside the entity's stored tick span return null instead of
			// reading.
			if (from < From || to > To)
			{
				return null;
			}

			Dictionary<int, T[]> data = new Dictionary<int, T[]>();
			// Ticks become sample offsets: with From 1000, from 1500 and entityTick 50, reading
			// starts at column 10. Integer division drops any partial sample.
			ulong[] start = new ulong[] { 0, (ulong)((from - From) / entityTick) };
			ulong[] count = new ulong[] { dataset.FileSpace.Dims[0], (ulong)((to - from) / entityTick) };

			Array.Copy(dataset.FileSpace.Dims, count, 1);

			DatasetPacket<T> dataset0 = dataset.ReadRegion<T>(start, count);

			if (dataset0 == null)
			{
				return null;
			}

			long pos = (long)dataset0.Dims[1];

			// dataCounter advances by one row per channel, undoing the channel-major packing.
			for (long dataCounter = 0, i = 0; i < this.channelIDs.Count; i++, dataCounter += pos)
			{
				T[] d0 = new T[pos];
				Array.Copy(dataset0.Data, dataCounter, d0, 0L, pos);
				data.Add(this.channelIDs[(int)i], d0);
			}

			return data;
		}

		#endregion Methods
	}

}
