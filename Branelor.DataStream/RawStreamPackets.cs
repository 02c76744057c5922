using System;
using System.Collections.Generic;

namespace Branelor.DataStream
{
    /// <summary>
    /// RAW data (contains the actual data)
    /// </summary>
    public class RawDataPacket<T> where T : struct
    {
        /// <summary>
        /// Raw data (Key: Channel ID, Value: Raw data chunk)
        /// </summary>
        public Dictionary<int, DataChunk<T>> Data
        {
            get;
            private set;
        }

        /// <summary>
        /// First timestamp of the data chunk
        /// </summary>
        public long From
        {
            get;
            private set;
        }

        /// <summary>
        /// Last timestamp of date chunk
        /// </summary>
        public long To
        {
            get;
            private set;
        }



        /// <summary>
        /// Constructs RawDataPacket
        /// </summary>
        /// <param name="from">First timestamp</param>
        /// <param name="to">Last timestamp</param>
        /// <param name="adData">Data that are contained per channel</param>
        public RawDataPacket(long from, long to, Dictionary<int, DataChunk<T>> adData)
        {
            From = from;
            To = to;
            // The dictionary is kept by reference, not copied; later changes to it show in this
            // packet.
            Data = adData;
        }


        /// <summary>
        /// Copies data from first timestamp to last timestamps into new RawDataPacket
        /// </summary>
        /// <param name="firstTs">First timestamp that shall be copied</param>
        /// <param name="lastTs">Last timestamp that shall be copied</param>
        /// <param name="tick">Length of a raw data segment in micro seconds</param>
        /// <returns>Copy of RawDataPacket</returns>
        public RawDataPacket<T> GetCopyFromTo(long firstTs, long lastTs, int tick)
        {
            // First segment starting at or after firstTs. With From 1000, tick 100 and firstTs
            // 1250, ceil(2.5) gives 3, which starts at 1300.
            int segFirst = (int)Math.Ceiling((double)(firstTs - From) / (double)tick);
            // Last segment starting before lastTs, i.e. ceil((lastTs - From) / tick) - 1. With
            // lastTs 1720, ceil(6.2) gives 7, which covers 1700 to 1800.
            int segLast = (int)Math.Ceiling((double)(lastTs - From - (double)tick) / (double)tick);

            RawDataPacket<T> scCopy = null;
            // When no whole segment starts in the range, the result is null.
            if (segFirst <= segLast)
            {
                Dictionary<int, DataChunk<T>> dcCopy = CopyFromTo(segFirst, segLast);
                // The new packet spans the copied segments, from the start of the first to the end
                // of the last; for the example above that is 1300 to 1800.
                scCopy = new RawDataPacket<T>(From + segFirst * tick, From + (segLast + (long)1) * tick, dcCopy);
            }
            return scCopy;
        }

        private Dictionary<int, DataChunk<T>> CopyFromTo(int segFirst, int segLast)
        {
            Dictionary<int, DataChunk<T>> dcCopy = new Dictionary<int, DataChunk<T>>();

            foreach (KeyValuePair<int, DataChunk<T>> dc in Data)
            {
                // segFirst to segLast must be valid indexes into each channel's Data array,
                // otherwise an IndexOutOfRangeException is thrown.
                T[] array = new T[segLast - segFirst + 1];

                // ID, TimeStamp and Last are taken unchanged from the source chunk; only the data
                // is cut.
                DataChunk<T> rawData = new DataChunk<T>(dc.Value.ID, dc.Value.TimeStamp, dc.Value.Last, array);

                int kf = 0;
                for (int kt = segFirst; kt <= segLast; kt++)
                {
                    array[kf] = dc.Value.Data[kt];
                    kf++;
                }

                dcCopy.Add(dc.Key, rawData);
            }

            return dcCopy;
        }
    }

    /// <summary>
    /// Represents single spike (timestamp and sampling points)
    /// </summary>
    public class DataSpike
    {
        /// <summary>
        /// ID of the sensor
        /// </summary>
        public int SensorID
        {
            get;
            set;
        }

        /// <summary>
        /// Timestamp of the spike
        /// </summary>
        public long TimeStamp
        {
            get;
            set;
        }

        /// <summary>
        /// Sampling points of the spike
        /// </summary>
        public double[] Waveform
        {
            get;
            set;
        }


        /// <summary>
        /// Constructs DataSpike
        /// </summary>
        /// <param name="sensorID">ID of the spike sensor</param>
        /// <param name="timeStamp">Timestamp of the spike</param>
        public DataSpike(int sensorID, long timeStamp)
        {
            SensorID = sensorID;
            TimeStamp = timeStamp;
        }

        /// <summary>
        /// Constructs DataSpike
        /// </summary>
        /// <param name="sensorID">ID of the spike sensor</param>
        /// <param name="timeStamp">Timestamp of the spike</param>
        /// <param name="waveform">Spike waveform</param>
        public DataSpike(int sensorID, long timeStamp, double[] waveform)
        {
            SensorID = sensorID;
            TimeStamp = timeStamp;
            Waveform = waveform;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="spike">Spike to copy</param>
        public DataSpike(DataSpike spike)
        {
            SensorID = spike.SensorID;
            TimeStamp = spike.TimeStamp;
            // The Waveform array is shared, not cloned, so changing its samples affects both
            // spikes.
            Waveform = spike.Waveform;
        }

        /// <summary>
        /// Constructs DataSpike
        /// </summary>
        /// <param name="array">Byte array that is the memory representation of the structure</param>
        public DataSpike(byte[] array)
        {
            // Layout: a 4-byte SensorID, an 8-byte TimeStamp, then doubles, all in machine byte
            // order (BitConverter). For example, 75 samples make 612 bytes.
            int pos = 0;
            SensorID = BitConverter.ToInt32(array, pos);

            pos += sizeof(int);
            TimeStamp = BitConverter.ToInt64(array, pos);

            pos += sizeof(long);
            // With only 12 bytes, Waveform stays null; the remaining length must be a multiple of
            // 8, or BlockCopy throws ArgumentException.
            if (array.Length > pos) // waveform
            {
                Waveform = new double[(array.Length - pos) / sizeof(double)];
                Buffer.BlockCopy(array, pos, Waveform, 0, array.Length - pos);
            }
        }

        /// <summary>
        /// Gets byte array that is the memory representation of the structure
        /// </summary>
        /// <returns>Byte array</returns>
        public byte[] ToArray()
        {
            // Writes the layout that the byte array constructor reads; a null or empty Waveform
            // writes 12 bytes, which read back as null.
            List<byte> list = new List<byte>();

            list.AddRange(BitConverter.GetBytes(SensorID));
            list.AddRange(BitConverter.GetBytes(TimeStamp));

            if (Waveform != null)
            {
                byte[] waveformBytes = new byte[Waveform.Length * sizeof(double)];
                Buffer.BlockCopy(Waveform, 0, waveformBytes, 0, waveformBytes.Length);
                list.AddRange(waveformBytes);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Gets byte array that is the memory representation of the structure
        /// </summary>
        /// <param name="newTimeStamp">New time stamp</param>
        /// <returns>Byte array</returns>
        public byte[] ToArray(long newTimeStamp)
        {
            // Same layout, but with newTimeStamp in place of TimeStamp; this spike itself is not
            // changed.
            List<byte> list = new List<byte>();

            list.AddRange(BitConverter.GetBytes(SensorID));
            list.AddRange(BitConverter.GetBytes(newTimeStamp));

            if (Waveform != null)
            {
                byte[] waveformBytes = new byte[Waveform.Length * sizeof(double)];
                Buffer.BlockCopy(Waveform, 0, waveformBytes, 0, waveformBytes.Length);
                list.AddRange(waveformBytes);
            }

            return list.ToArray();
        }
    }

    /// <summary>
    /// Spikes (stamps, sampling points)
    /// </summary>
    public class SpikePacket
    {
        /// <summary>
        /// Stream identifier
        /// </summary>
        public Guid Stream
        {
            get;
            private set;
        }

        /// <summary>
        /// First timestamp of the spike chunk
        /// </summary>
        public long From
        {
            get;
            private set;
        }

        /// <summary>
        /// Last timestamp of date chunk
        /// </summary>
        public long To
        {
            get;
            private set;
        }

        /// <summary>
        /// Data that are contained per channel
        /// </summary>
        public Dictionary<int, List<DataSpike>> Spikes
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructs SpikePacket
        /// </summary>
        /// <param name="stream">Stream identifier</param>
        /// <param name="from">First timestamp</param>
        /// <param name="to">Last timestamp</param>
        /// <param name="spikes">Data that are contained per channel</param>
        public SpikePacket(Guid stream, long from, long to, Dictionary<int, List<DataSpike>> spikes)
        {
            Stream = stream;
            From = from;
            To = to;
            // Kept by reference; the per-channel spike lists are not copied.
            Spikes = spikes;
        }
    }
}
