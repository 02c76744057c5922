namespace Branelor.DataStream
{
    /// <summary>
    /// This class defines the meta information of a DataBlock.
    /// </summary>
    public class DataBlockMeta
    {
        /// <summary>
        /// The binary value of the timestamp of this frame.
        /// Is zero if no timestamp is defined for this frame. 
        /// </summary>
        public long Tick { get; set; }

        /// <summary>
        /// Number of microseconds after the Start of the experiment.
        /// </summary>
        public long From { get; set; }

        /// <summary>
        /// Number of microseconds after the Start of the experiment.
        /// </summary>
        public long To { get; set; }

        /// <summary>
        /// The dimension of the stream from which the frame was extracted
        /// </summary>
        public Frame Region { get; set; }

        /// <summary>
        /// Sensor ID for channel (col,row)
        /// </summary>
        public int[,] SensorID { get; set; }

        /// <summary>
        /// Conversion factor for channel (col,row)
        /// </summary>
        public long[,] ConversionFactor { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBlockMeta"/> class.
        /// </summary>
        public DataBlockMeta()
        {
            // -1 marks unset values. The 1x1 arrays keep the copy constructor from ever meeting a
            // null array on a default instance.
            Tick = -1;
            From = -1;
            To = -1;
            Region = new Frame(-1, -1, -1, -1);
            SensorID = new int[1, 1];
            ConversionFactor = new long[1, 1];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBlockMeta"/> class.
        /// </summary>
        /// <param name="source">Source DataBlockMeta with instance data.</param>
        public DataBlockMeta(DataBlockMeta source)
        {
            Tick = source.Tick;
            From = source.From;
            To = source.To;
            // The Frame copy constructor is used so the copy does not share a mutable Region with
            // the source.
            Region = new Frame(source.Region);
            SensorID = new int[source.SensorID.GetLength(0), source.SensorID.GetLength(1)];
            // BlockCopy counts bytes, not elements: a 4x3 int array needs 12 * 4 = 48 bytes.
            System.Buffer.BlockCopy(source.SensorID, 0, SensorID, 0, (source.SensorID.Length * sizeof(int)));
            ConversionFactor = new long[source.ConversionFactor.GetLength(0), source.ConversionFactor.GetLength(1)];
            // Same byte count rule with 8-byte longs: a 4x3 array copies 96 bytes.
            System.Buffer.BlockCopy(source.ConversionFactor, 0, ConversionFactor, 0, (source.ConversionFactor.Length * sizeof(long)));
        }
    }

}
