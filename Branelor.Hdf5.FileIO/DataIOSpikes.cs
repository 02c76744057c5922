/*
 * Stores spike events as a one-dimensional dataset of packed records, each holding a sensor id, a
 * tick and an optional sample payload. Create builds the dataset with a record type from the first
 * meta entry and must run before writing or reading. Writes append one composed record at a time.
 * Reads walk the dataset chunk by chunk from the start and group the decoded spikes by sensor id.
 */
namespace Branelor.Hdf5.FileIO
{
	using System;
	using System.Collections.Generic;
	using Branelor.DataStream;

	public class DataIOSpikes : DataIOBase
	{
		#region Properties

		public Dictionary<int, InfoSpike> Meta { get; private set; }

		#endregion Properties

		#region Constructors

		public DataIOSpikes(Dictionary<int, InfoSpike> meta)
		{
			this.Version = 1;
			this.Meta    = meta;
		}

		#endregion Constructors

		#region Methods

		internal override void Create(Hdf5Group group, string datasetName, Dictionary<Filter.TypeId, Filter> filter)
		{
			ulong[] defDims           = new ulong[] { 1000 };
			ulong[] maxDims           = new ulong[] { ulong.MaxValue };
			ulong[] defDimsCompressed = new ulong[] { 1000 };

			identifier = new Identifier()
			{
				Instance = datasetName,
				InstanceID = Guid.NewGuid(),
				Type = BaseH5IO.TypeSpikeEntityData,
				TypeID = BaseH5IO.TypeIDSpikeEntityData
			};

			dataset = group.Datasets.Add(identifier.Instance);

			// Only the first meta entry's spike type is used for every sensor. An empty Meta
			// throws ArgumentOutOfRangeException here.
			List<int> channelIDs = new System.Collections.Generic.List<int>(Meta.Keys);
			dataset.Initialize(filter, Meta[channelIDs[0]].GetSpikeDataType(), defDims, maxDims, defDimsCompressed);

			identifier.Write(dataset);

			dataset.Attributes.Add(DataIOKeyWords.EntityVersion, this.Version);
		}

		internal void WriteData<T>(int sensorID, long tick, T[] data = null) where T : struct
		{
			dataset.WriteToBuffer(this.ComposeSpikeData<T>(sensorID, tick, data), 1);
		}

		internal void Write<T>(int sensorID, long tick, T[] data = null) where T : struct
		{
			WriteData(sensorID, tick, data);
		}

		internal Dictionary<int, List<DataSpike>> GetData()
		{
			return ReadSpikeData();
		}

		internal Dictionary<int, List<DataSpike>> ReadSpikeData()
		{
			var data = new Dictionary<int, List<DataSpike>>();

			// Rewinds so that grouping starts from the first record.
			ResetReadPosition();

			while (ReadNextSpikeData() is List<DataSpike> spikes)
			{
				foreach (DataSpike dataSpike in spikes)
				{
					if (!data.ContainsKey(dataSpike.SensorID))
					{
						data.Add(dataSpike.SensorID, new List<DataSpike>());
					}

					data[dataSpike.SensorID].Add(dataSpike);
				}
			}

			return data;
		}

		internal List<DataSpike> ReadNextSpikeData()
		{
			DatasetPacket<byte> chunk = dataset.ReadNextChunk();

			// A null chunk means nothing is left and ends the loop in ReadSpikeData.
			if (chunk == null)
			{
				return null;
			}

			int size    = dataset.DataType.Size;
			var buffer  = new byte[size];
			int pos     = 0;
			var results = new List<DataSpike>();

			// Chunk rows are fixed-size records of DataType.Size bytes, so record i starts at byte
			// i*size.
			for (var i = 0UL; i < chunk.Dims[0]; i++, pos += size)
			{
				Buffer.BlockCopy(chunk.Data, pos, buffer, 0, size);
				results.Add(new DataSpike(buffer));
			}

			return results;
		}

		private byte[] ComposeSpikeData<T>(int sensorID, long tick, T[] data = null) where T : struct
		{
			var dataBuffer = new System.Collections.Generic.List<byte>();

			// The layout is 4 bytes of id, 8 bytes of tick, then the payload's raw bytes, all in
			// the machine's byte order. A null payload yields a 12-byte record.
			dataBuffer.AddRange(BitConverter.GetBytes(sensorID));
			dataBuffer.AddRange(BitConverter.GetBytes(tick));

			if (data != null)
			{
				byte[] dataB = new byte[Buffer.ByteLength(data)];
				Buffer.BlockCopy(data, 0, dataB, 0, dataB.Length);
				dataBuffer.AddRange(dataB);
			}

			return dataBuffer.ToArray();
		}

		#endregion Methods
	}
}
