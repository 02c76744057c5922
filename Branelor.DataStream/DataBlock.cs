using System;
using System.Linq;

namespace Branelor.DataStream
{
    /// <summary>
    /// This class defines a single 3d (index, col, row) data object. This is
    /// a wrapper of a 1D array. The object is optimized for fast access. To 
    /// avoid index multiplication the members MultiIndex_1,2 are used.
    /// 
    /// This class ist just a wrapper to access data, information is stored in the meta data
    /// object.
    /// </summary>
    /// <typeparam name="T">Data type of the sample values</typeparam>
    public class DataBlock<T>
    {
        /// <summary>
        /// Three-dimensional size of the data set.
        /// </summary>
        public Int32[] Dims { get; protected set; }

        /// <summary>
        /// Data storage-data array as 1D array.
        /// </summary>
        private T[] data;
        /// <summary>
        /// The setter is protected, but the getter hands out the backing array itself, so callers
        /// can write samples through it directly.
        /// </summary>
        public T[] Data
        {
            get { return data; }
            protected set { data = value; }
        }

        /// <summary>
        /// The meta information of this frame.
        /// </summary>
        public DataBlockMeta Meta { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DataBlock()
        {
            // All three dims are zero, which is the only state in which IsEmpty() returns true;
            // the other constructors require every dim to be positive.
            Meta = new DataBlockMeta();
            Dims = new int[3];
            Data = new T[0];
        }
        
        /// <summary>
        /// Constructor creating a new data block with the defined dimensions.
        /// The data is initialized with default values.
        /// </summary>
        public DataBlock(Int32[] dims, DataBlockMeta meta)
        {            
            // Deep copy of the meta, so this block never shares Region, SensorID or
            // ConversionFactor with the caller.
            Meta = new DataBlockMeta(meta);
            if ((dims.Length != 3) || (dims[0] <= 0) || (dims[1] <= 0) || (dims[2] <= 0))
            {
                throw new ArgumentException("three dimensions greater zero required");
            }

            Dims = new Int32[dims.Length];
            dims.CopyTo(Dims, 0);
            // Element count is the product of the dims, e.g. {10, 4, 3} gives 120 values.
            Data = new T[Dims[0] * Dims[1] * Dims[2]];
        }

        /// <summary>
        /// Constructor creating a new data block with the defined dimensions.
        /// The data for the output is copied from the input.
        /// </summary>
        public DataBlock(T[] inData, Int32[] dims, DataBlockMeta meta)
            : this(dims, meta)
        {
            // The length check runs after this(dims, meta) has allocated Data, so a mismatch
            // throws only after that allocation.
            if (inData.Length != Data.Length)
            {
                throw new ArgumentException("dimensions do not match data-source");
            }

            inData.CopyTo(Data, 0);
        }

        /// <summary>
        /// Constructor creating a new data block with the defined dimensions.
        /// The array pointer of this block is set to the array of the source.
        /// </summary>
        public DataBlock(ref T[] inData, Int32[] dims, DataBlockMeta meta)
        {
            // Unlike the copying constructor, the meta is kept by reference and not copied.
            Meta = meta;
            if ((dims.Length != 3) || (dims[0] <= 0) || (dims[1] <= 0) || (dims[2] <= 0))
            {
                throw new ArgumentException("three dimensions greater zero required");
            }

            if (dims[0] * dims[1] * dims[2] != inData.Length)
            {
                throw new ArgumentException("dimensions do not match data-source");
            }

            Dims = new Int32[dims.Length];
            dims.CopyTo(Dims, 0);
            // The caller's array becomes the storage, so writes through either reference are seen
            // by both.
            Data = inData;
        }

        /// <summary>
        /// Constructor creating a new data block with a copy of the given block.
        /// </summary>
        public DataBlock(DataBlock<T> sourceBlock)
            : this(sourceBlock.Dims, sourceBlock.Meta)
        {
            // The chained constructor deep-copies the meta and allocates a new array, so the copy
            // shares nothing with the source.
            sourceBlock.Data.CopyTo(Data, 0);
        }

        /// <summary>
        /// Get value within frame (index,col,row)
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="col">col</param>
        /// <param name="row">row</param>
        /// <returns>ADValue of frame (index,col,row)</returns>
        public T Get(int index, int col, int row)
        {
            // Layout is index-major: offset = (index * Dims[1] + col) * Dims[2] + row. With Dims
            // {10, 4, 3}, (2, 1, 2) maps to 3 * (4 * 2 + 1) + 2 = 29.
            return Data[Dims[2] * (Dims[1] * index + col) + row];
        }


        /// <summary>
        /// get data (time-trace) for given col and row (channel) for all indices (time-domain)
        /// </summary>
        /// <param name="col">col</param>
        /// <param name="row">row</param>
        /// <returns>data</returns>
        public T[] Get(int col, int row)
        {
            T[] array = new T[Dims[0]];

            // Start at the (col, row) offset of frame 0, then step one whole frame (Dims[1] *
            // Dims[2] values) per index.
            int MultiIndex = row + Dims[2] * col;
            int MultiIndex2 = Dims[1] * Dims[2];

            for (int i = 0; i < Dims[0]; ++i)
            {
                array[i] = Data[MultiIndex];
                MultiIndex += MultiIndex2;
            }
            return array;
        }

        /// <summary>
        /// Get data (time-trace) for given col and row (channel) for all indices (time-domain)
        /// </summary>
        /// <param name="col">col</param>
        /// <param name="row">row</param>
        /// <param name="trace">data</param>
        public void Get(int col, int row, ref T[] trace)
        {
            // A buffer of the wrong length is replaced, which is why trace is passed by ref; a
            // buffer of matching length is reused without allocation.
            if (trace.Length != Dims[0])
            {
                trace = new T[Dims[0]];
            }

            int MultiIndex = row + Dims[2] * col;
            int MultiIndex2 = Dims[1] * Dims[2];

            for (int i = 0; i < Dims[0]; ++i)
            {
                trace[i] = Data[MultiIndex];
                MultiIndex += MultiIndex2;
            }
        }

        /// <summary>
        /// Get frame for given index(frame no.)
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>frame</returns>
        public T[] Get(int index)
        {
            T[] array = new T[Dims[1] * Dims[2]];

            // A frame is one contiguous run of Dims[1] * Dims[2] values starting at index *
            // Dims[1] * Dims[2].
            Array.Copy(Data, index * Dims[1] * Dims[2], array, 0, array.Length);

            return array;
        }

        /// <summary>
        /// Get frame for given index(frame no.)
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="frame">frame</param>
        /// <returns>frame</returns>
        public void Get(int index, ref T[] frame)
        {
            // A buffer of the wrong size is replaced, which is why frame is passed by ref.
            if (frame.Length != Dims[1] * Dims[2])
            {
                frame = new T[Dims[1] * Dims[2]];
            }

            Array.Copy(Data, index * Dims[1] * Dims[2], frame, 0, frame.Length);
        }

        /// <summary>
        /// Get 2D frame (for given index - frame no.) content.
        /// </summary>
        /// <param name="index">frame number</param>
        /// <returns>2D-array</returns>
        public T[,] Get2D(int index)
        {
            T[,] frame_2d = new T[Dims[1], Dims[2]];

            for (int col = 0; col < Dims[1]; ++col)
            {
                for (int row = 0; row < Dims[2]; ++row)
                {
                    frame_2d[col, row] = Get(index, col, row);
                }
            }
            return frame_2d;
        }

        /// <summary>
        /// Get 2D frame (for given index - frame no.) content.
        /// </summary>
        /// <param name="index">frame number</param>
        /// <param name="frame">content</param>
        public void Get2D(int index, ref T[,] frame)
        {
            // The buffer is reused only if both of its dimensions match; otherwise a new one is
            // allocated.
            if (frame.GetLength(0) != Dims[1] || frame.GetLength(1) != Dims[2])
            {
                frame = new T[Dims[1], Dims[2]];
            }

            for (int col = 0; col < Dims[1]; ++col)
            {
                for (int row = 0; row < Dims[2]; ++row)
                {
                    frame[col, row] = Get(index, col, row);
                }
            }
        }

        /// <summary>
        /// Copies a defined rectangular frame (regione of interest) defined by a Frame into another
        /// DataBlock with the dimensions of the source frame and of the origin meta information.
        /// </summary>
        /// <param name="frame">Frame containing the offsets and rectangular dimension of interest</param>
        /// <returns>DataBlock of size frame.width * frame.height</returns>
        public DataBlock<T> Get(Frame frame)
        {
            // The sub-block keeps every index (time point) and takes only the channels inside the
            // frame.
            Int32[] source_frame_dims = { Dims[0], frame.Width, frame.Height };

            // the meta data (containing also region) is transfered to the new frame.
            DataBlockMeta meta = new DataBlockMeta();
            // Only From, To and Tick carry over; SensorID and ConversionFactor keep the 1x1
            // defaults of the new meta.
            meta.From = Meta.From;
            meta.To = Meta.To;
            meta.Tick = Meta.Tick;
            // The frame is stored by reference here, and the constructor below then deep-copies
            // the meta.
            meta.Region = frame;
            DataBlock<T> sub_block = new DataBlock<T>(source_frame_dims, meta);

            // now copy frame by frame
            for (Int32 x = frame.Left; x <= frame.Right; ++x)
            {
                for (Int32 y = frame.Top; y <= frame.Bottom; ++y)
                {
                    // 1..64 --> 0..63
                    sub_block.Set(x - frame.Left, y - frame.Top, Get(x - 1, y - 1));
                }
            }

            return sub_block;
        }

        /// <summary>
        /// Set frame for given index(frame no.).
        /// </summary>
        /// <typeparam name="R">Type of the frame data values</typeparam>
        /// <param name="index">Frame index</param>
        /// <param name="frame">Array of data to set</param>
        public void Set<R>(Int32 index, R[] frame)
        {
            // Only frame.Length values are written, so a shorter array overwrites only the start
            // of the frame. Array.Copy throws if R cannot be converted to T.
            Array.Copy(frame, 0, Data, index * Dims[1] * Dims[2], frame.Length);
        }

        /// <summary>
        /// Set value within frame (index,col,row)
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="col">col</param>
        /// <param name="row">row</param>
        /// <param name="value">ADValue to set</param>
        public void Set(int index, int col, int row, T value)
        {
            Data[Dims[2] * (Dims[1] * index + col) + row] = value;
        }

        /// <summary>
        /// Set data (time-trace) for given col and row (channel) for all indices (time-domain)
        /// </summary>
        /// <param name="col">col</param>
        /// <param name="row">row</param>
        /// <param name="trace">data</param>
        public void Set(int col, int row, T[] trace)
        {
            // The trace must cover every index; a length mismatch throws before any value is
            // written.
            if (Dims[0] != trace.Length)
            {
                throw new ArgumentException("DataBlock.Set trace length sould be equal to data block Dim[0]");
            }

            int MultiIndex = row + Dims[2] * col;
            int MultiIndex2 = Dims[1] * Dims[2];

            for (int i = 0; i < Dims[0]; ++i)
            {
                Data[MultiIndex] = trace[i];
                MultiIndex += MultiIndex2;
            }
        }

        /// <summary>
        /// Resizes datablock and scales it.
        /// </summary>
        /// <param name="dims">New dimensions</param>
        public void Resize(Int32[] dims)
        {
            // When the dims change, the old values are dropped and the new array holds default
            // values; equal dims keep the data. The dims array is kept by reference and not
            // validated.
            if (Dims[0] != dims[0] || Dims[1] != dims[1] || Dims[2] != dims[2])
            {
                Data = new T[dims[0] * dims[1] * dims[2]];
                Dims = dims;
            }
        }

        /// <summary>
        /// Determines whether this DataBuffer contains valid data. Defaults to true after creation. 
        /// Is true if the Dims sum up to zero. Dims are zero if a wrong/non existing recording info is set.
        /// </summary>
        /// <returns>True if the datablock is empty.</returns>
        public bool IsEmpty()
        {
            // Only the default constructor yields all-zero dims; a block built from positive dims
            // never reports empty.
            return Dims.Sum() == 0;
        }
    }
}
