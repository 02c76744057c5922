namespace Branelor.DataStream
{
    /// <summary>
    /// Provides access to a chunk of sampled data of one channel.
    /// </summary>
    /// <typeparam name="T">Sample value data type.</typeparam>
    public class DataChunk<T>
        where T : struct
    {
        /// <summary>
        /// Constructor creating a new data chunk.
        /// </summary>
        /// <param name="id">Identifier of the channel.</param>
        /// <param name="timeStamp">Time stamp of the first sample in microseconds.</param>
        /// <param name="last">true, if this is the last chunk of the channel.</param>
        /// <param name="data">Sample values.</param>
        public DataChunk(int id, long timeStamp, bool last, T[] data)
        {
            // The values are stored as given. Each chunk belongs to one channel, identified by ID.
            ID = id;
            // Applies to Data[0] only. Times of later samples are taken relative to it.
            TimeStamp = timeStamp;
            Last = last;
            // The array is kept, not copied, so later changes made by the caller show through
            // Data.
            Data = data;
        }

        /// <summary>
        /// Identifier of the channel.
        /// </summary>
        public int ID { get; }

        /// <summary>
        /// Time stamp of the first sample in microseconds.
        /// </summary>
        public long TimeStamp { get; }

        /// <summary>
        /// Returns true, if this is the last chunk of the channel.
        /// </summary>
        public bool Last { get; }

        /// <summary>
        /// Sample values.
        /// </summary>
        public T[] Data { get; }
    }
}
