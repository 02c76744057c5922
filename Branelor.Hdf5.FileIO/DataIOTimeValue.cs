/*
 * Writes and reads single timestamped values per sensor as a one-dimensional dataset of records,
 * each holding a sensor id, a tick and a double. Create must run first, and it takes the record
 * type from the first meta entry. Each write appends one record. A full read rewinds, then decodes
 * chunk after chunk until ReadNextChunk returns null, grouping the values by their id.
 */
namespace Branelor.Hdf5.FileIO
{
	using System;
	using System.Collections.Generic;
	using Branelor.DataStream;

	/// <summary>
	/// Specialized H5 Entity that supports reading and writing of time value entity data.
	/// </summary>
	public class DataIOTimeValue : DataIOBase
	{
		#region Fields

		/// <summary>
		/// Used as both the initial length and the chunk length of the dataset.
		/// </summary>
		private ulong chunkSize = 100;

		#endregion Fields

		#region Properties

		public Dictionary<int, InfoTimeValue> Meta { get; private set; }

		#endregion Properties

		#region Constructors

		public DataIOTimeValue(Dictionary<int, InfoTimeValue> meta)
		{
			this.Version = 1;
			this.Meta    = meta;
		}

		#endregion Constructors

		#region Methods

		internal override void Create(Hdf5Group group, string datasetName, Dictionary<Filter.TypeId, Filter> filter)
		{
			ulong[] defDims           = new ulong[] { chunkSize };
			ulong[] maxDims           = new ulong[] { ulong.MaxValue };
			ulong[] defDimsCompressed = new ulong[] { chunkSize };
			identifier = new Identifier()
			{
				Instance   = datasetName,
				InstanceID = Guid.NewGuid(),
				Type       = BaseH5IO.TypeTimeValueEntityData,
				TypeID     = BaseH5IO.TypeIDTimeValueEntityData
			};

			dataset = group.Datasets.Add(identifier.Instance);

			List<int> channelIDs = new System.Collections.Generic.List<int>(Meta.Keys);
			// All sensors share the first meta entry's record type. An empty Meta throws
			// ArgumentOutOfRangeException here.
			dataset.Initialize(filter, Meta[channelIDs[0]].GetTimeValueDataType(), defDims, maxDims, defDimsCompressed);
			identifier.Write(dataset);

			dataset.Attributes.Add(DataIOKeyWords.EntityVersion, this.Version);
		}

		internal void WriteDataToBuffer(int sensorId, long tick, double analogValue)
		{
			dataset.WriteToBuffer(this.ComposeValueData(sensorId, tick, analogValue), 1);
		}

		internal void Write(int sensorId, long tick, double analogValue)
		{
			WriteDataToBuffer(sensorId, tick, analogValue);
		}

		internal Dictionary<int, List<DataTimeValue>> GetData()
		{
			return ReadTimeValueData();
		}

		internal Dictionary<int, List<DataTimeValue>> ReadTimeValueData()
		{
			var results = new Dictionary<int, List<DataTimeValue>>();

			// Rewinds so that grouping starts from the first record rather than wherever earlier
			// chunk reads stopped.
			this.ResetReadPosition();

			while (this.ReadNextTimeValueData() is List<DataTimeValue> timeValues)
			{
				foreach (DataTimeValue timeValue in timeValues)
				{
					// The first value seen for an id creates its list. Later values append in the
					// order they were read.
					if (!results.ContainsKey(timeValue.ID))
					{
						results.Add(timeValue.ID, new List<DataTimeValue>());
					}

					results[timeValue.ID].Add(timeValue);
				}
			}

			return results;
		}

		internal List<DataTimeValue> ReadNextTimeValueData()
		{
			DatasetPacket<byte> chunk = dataset.ReadNextChunk();

			// Returns null when no chunk remains, which ends the loop in ReadTimeValueData.
			if (chunk == null)
			{
				return null;
			}

			int size    = dataset.DataType.Size;
			var buffer  = new byte[size];
			int pos     = 0;
			var results = new List<DataTimeValue>();

			// Record i occupies bytes i*size through (i+1)*size-1 of the chunk.
			for (var i = 0UL; i < chunk.Dims[0]; i++, pos += size)
			{
				System.Buffer.BlockCopy(chunk.Data, pos, buffer, 0, size);
				results.Add(new DataTimeValue(buffer));
			}

			return results;
		}

		private byte[] ComposeValueData(int sensorID, long tick, double analogValue)
		{
			var dataBuffer = new System.Collections.Generic.List<byte>();

			// The record layout is a 4-byte id, an 8-byte tick and an 8-byte double, in the
			// machine's byte order: 20 bytes in all.
			dataBuffer.AddRange(BitConverter.GetBytes(sensorID));
			dataBuffer.AddRange(BitConverter.GetBytes(tick)     );
			dataBuffer.AddRange(BitConverter.GetBytes(analogValue));

			return dataBuffer.ToArray();
		}

		#endregion Methods
	}
}
