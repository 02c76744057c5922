/*
 * Wraps one HDF5 dataset for creating, appending to and reading it through the HDF.PInvoke
 * bindings. The public Initialize overloads create a chunked dataset in which at most one
 * dimension, index ndimIdx, grows as data is appended. The private Initialize then loads the type,
 * dataspace and layout, and ReadNDim resets the hyperslab arrays. Data reaches the file either
 * straight from a packet through Write, or through byteArrayAdd, which WriteToBuffer fills and
 * FillChunkToFile flushes; both paths extend the extent when needed and advance dimFileCounter
 * along the growing dimension. Open loads an existing dataset, and InitReadNextChunk must run
 * before ReadNextChunk walks dimension 0 block by block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using HDF.PInvoke;

using Branelor.DataStream;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// One scratch array, byteArrayAdd, serves buffered writes and every read method, so each of
    /// those calls resizes or reuses the same buffer.
    /// </summary>
    public class Hdf5Dataset : Hdf5Object, IHasAttributes, IHasName
    {
        #region IHasAttributes
        /// <summary>
        /// Filled from the file at construction by LoadAttributesInfo, so the object must already
        /// know its ids and path before this is built.
        /// </summary>
        readonly Hdf5Attributes _attributes;
        #endregion

        #region IHasName

        string name;
        #endregion

        Hdf5DataType dataType;
        public Hdf5DataType DataType
        {
            get { return dataType; }
            set { dataType = value; }
        }

        Hdf5Dataspace fileSpace;
        public Hdf5Dataspace FileSpace
        {
            get { return fileSpace; }
            set { fileSpace = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public Hdf5Attributes Attributes
        {
            get { return _attributes; }
        }

        /// <summary>
        /// Read from the dataset creation property list in Open and in the private Initialize;
        /// InitReadNextChunk uses it to choose between the chunk shape and the whole extent.
        /// </summary>
        HDF.PInvoke.H5D.layout_t layout;
        public HDF.PInvoke.H5D.layout_t Layout
        {
            get { return layout; }
            private set { layout = value; }
        }

        /// <summary>
        /// Used when the dataset handle is already open; GroupId, DatasetId and OwnPath are set
        /// before the attributes are built because attribute loading works from this object.
        /// </summary>
        internal Hdf5Dataset(long groupId, long datasetId, string fullPath)
        {
            GroupId = groupId;
            DatasetId = datasetId;
            OwnPath = new Hdf5Path(fullPath);
            name = OwnPath.Name;

            _attributes = new Hdf5Attributes(this);
            Hdf5AttributeOperation.LoadAttributesInfo(_attributes);

            fileSpace = new Hdf5Dataspace();
        }

        /// <summary>
        /// Used for a dataset that has not been opened or created; DatasetId -1 stands for no
        /// handle until Open or Initialize assigns one.
        /// </summary>
        internal Hdf5Dataset(long groupId, string fullPath)
        {
            GroupId = groupId;
            DatasetId = -1;
            OwnPath = new Hdf5Path(fullPath);
            name = OwnPath.Name;

            _attributes = new Hdf5Attributes(this);
            Hdf5AttributeOperation.LoadAttributesInfo(_attributes);

            fileSpace = new Hdf5Dataspace();
        }

        // --- Initialization and write.
        public bool Initialize(Dictionary<Filter.TypeId, Filter> filterPipeline, DataStream.enRawDataType dataType, ulong chunkItems)
        {
            // H5L.exists gives a positive value when the link exists, zero when it does not and a
            // negative value on error; both zero and negative lead to creation.
            int exists = HDF.PInvoke.H5L.exists(GroupId, OwnPath.FullPath);	// if dataset already exists, return!
            if (exists <= 0)
            {
                const int rank = 1;
                
                ulong[] init = new ulong[rank];		// this is used for initial size and max size, maximum number of items needs to be unlimited (ulong.MaxValue)
                init[0] = 0;

                ulong[] max = new ulong[rank];
                // ulong.MaxValue is the HDF5 unlimited size, so this one-dimensional dataset
                // starts empty and can grow without bound in chunks of chunkItems; ndimIdx keeps
                // its current value here.
                max[0] = ulong.MaxValue;

                ulong[] buffer = new ulong[rank];
                for (int i = 0; i < rank; i++)
                    buffer[i] = chunkItems;

                long type = HDF.PInvoke.H5T.copy(Hdf5TypeConverter.enRawDataType2H5TNativeType(dataType));

                Initialize(filterPipeline, rank, type, init, max, buffer);
                return true;
            }
            return false;
        }

        // this is a 1D dataset.
        public bool Initialize(List<Tuple<string, DataStream.enRawDataType>> dataTypes, ulong items)
        {
            // Buffered 1D case: maximum, chunk and buffer sizes all equal items, so the dataset is
            // created at its full size with no unlimited dimension and no filters; for items = 100
            // and an 8-byte type, byteArrayAdd becomes 800 bytes.
            bufferedWrite = true;
            dimBufferChunk = new ulong[1] { items };
            ulong[] fileMax = new ulong[1] { items };
            ulong[] fileChunk = new ulong[1] { items };
            bool state = Initialize(null, dataTypes, fileMax, fileChunk);
            // The buffer is sized only on success, since DataType is loaded only when the dataset
            // was created here.
            if (state && byteArrayAdd.Length != (long)items * DataType.Size)
                byteArrayAdd = new byte[(long)items * DataType.Size];

            return state;
        }

        // this is a multi-dim dataset.
        public bool Initialize(Dictionary<Filter.TypeId, Filter> filterPipeline, List<Tuple<string, DataStream.enRawDataType>> dataTypes, ulong[] dimBuffer, ulong[] dimFileMax, ulong[] dimFileChunk)
        {
            bufferedWrite = true;
            dimBufferChunk = dimBuffer;
            bool state = Initialize(filterPipeline, dataTypes, dimFileMax, dimFileChunk);
            // Buffer size in items is the product of dimBuffer; for {10, 4} and a 4-byte type that
            // is 40 items and 160 bytes.
            ulong items = ByteArrayFillDim(dimBuffer);
            if (state && byteArrayAdd.Length != (long)items * DataType.Size)
                byteArrayAdd = new byte[(long)items * DataType.Size];

            return state;
        }

        // this is a multi-dim dataset.
        public bool Initialize(Dictionary<Filter.TypeId, Filter> filterPipeline, DataStream.enRawDataType dataType, ulong[] dimBuffer, ulong[] dimFileMax, ulong[] dimFileChunk)
        {
            bufferedWrite = true;
            dimBufferChunk = dimBuffer;
            bool state = Initialize(filterPipeline, dataType, dimFileMax, dimFileChunk);
            ulong items = ByteArrayFillDim(dimBuffer);
            if (state && byteArrayAdd.Length != (long)items * DataType.Size)
                byteArrayAdd = new byte[(long)items * DataType.Size];

            return state;
        }

        /// <summary>
        /// Appends raw bytes to byteArrayAdd; chunkItems is how many items along the growing
        /// dimension this call adds. When bufferFillRec reaches the buffer extent in that
        /// dimension, the buffer is flushed. For dimBuffer {100} and calls of one item, the
        /// hundredth call writes. Data that would overrun the buffer throws before anything is
        /// copied.
        /// </summary>
        public void WriteToBuffer(byte[] data, ulong chunkItems = 1)
        {
            if (byteArrayAddPosition + data.Length > byteArrayAdd.Length)
                throw new Exception();
            
            Array.Copy(data, 0, byteArrayAdd, byteArrayAddPosition, data.Length);
            bufferFillRec += chunkItems;
            byteArrayAddPosition += data.Length;

            if (bufferFillRec == dimBufferChunk[ndimIdx]) // complete, write!
                FillChunkToFile();
        }
        /// <summary>
        /// Starts as a one-byte array and is resized by the Initialize overloads and the read
        /// methods.
        /// </summary>
        byte[] byteArrayAdd = new byte[1];
        /// <summary>
        /// Byte offset of the next free place in byteArrayAdd.
        /// </summary>
        int byteArrayAddPosition = 0;
        /// <summary>
        /// Number of items along the growing dimension waiting in the buffer.
        /// </summary>
        ulong bufferFillRec = 0;
        /// <summary>
        /// Set only by the buffered Initialize overloads; tells Close to flush what is left.
        /// </summary>
        bool bufferedWrite;

        /// <summary>
        /// Writes the pending items as one hyperslab. The memory dataspace has the full buffer
        /// shape, but along ndimIdx the selection covers only bufferFillRec rows, so a partly
        /// filled buffer at Close writes only its filled part. The file selection starts at
        /// dimFileCounter.
        /// </summary>
        void FillChunkToFile()
        {
            if (bufferFillRec > 0)
            {
                try
                {
                    long memspace_id = HDF.PInvoke.H5S.create_simple(FileSpace.Rank, dimBufferChunk, null);
                    ulong[] currentDims = new ulong[FileSpace.Rank];
                    ulong[] mdims = new ulong[FileSpace.Rank];

                    HDF.PInvoke.H5S.get_simple_extent_dims(FileSpace.FileSpaceId, currentDims, mdims);
                    // Grows the extent by the pending count when it would be passed: with extent
                    // 0, counter 0 and 50 pending, it becomes 50; on the next flush of 50 the
                    // extent is 50 and the counter is 50, so it becomes 100.
                    if (currentDims[ndimIdx] < dimFileCounter[ndimIdx] + bufferFillRec)
                        ExtendSpace(currentDims[ndimIdx] + bufferFillRec);

                    // Only the growing dimension changes here; the other dimensions keep the full
                    // file sizes that ReadNDim set.
                    dimBufferCount[ndimIdx] = bufferFillRec;
                    dimFileMax[ndimIdx] = bufferFillRec;

                    // dimFileStart is all zeros, so the memory selection begins at the start of
                    // the buffer.
                    HDF.PInvoke.H5S.select_hyperslab(memspace_id, HDF.PInvoke.H5S.seloper_t.SET, dimFileStart, null, dimBufferCount, null);
                    HDF.PInvoke.H5S.select_hyperslab(FileSpace.FileSpaceId, HDF.PInvoke.H5S.seloper_t.SET, dimFileCounter, null, dimFileMax, null);

                    // Pinning keeps the garbage collector from moving the array while native code
                    // reads its address; it is released right after the write.
                    GCHandle pinnedArray = GCHandle.Alloc(byteArrayAdd, GCHandleType.Pinned);
                    HDF.PInvoke.H5D.write(DatasetId, DataType.TypeId, memspace_id, FileSpace.FileSpaceId, HDF.PInvoke.H5P.DEFAULT, pinnedArray.AddrOfPinnedObject());
                    pinnedArray.Free();

                    // Resetting the fill state lets the next WriteToBuffer call start again at the
                    // beginning of the buffer.
                    dimFileCounter[ndimIdx] += bufferFillRec; // after write start counter has to be increased
                    bufferFillRec = 0;
                    byteArrayAddPosition = 0;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A dimension given as ulong.MaxValue becomes unlimited, starts at size 0 and becomes
        /// ndimIdx; the other dimensions are fixed at their given sizes. For {ulong.MaxValue, 3}
        /// the initial extent is {0, 3} and ndimIdx is 0. If several dimensions are unlimited, the
        /// last one sets ndimIdx; if none is, ndimIdx keeps its previous value.
        /// </summary>
        public bool Initialize(Dictionary<Filter.TypeId, Filter> filterPipeline, List<Tuple<string, DataStream.enRawDataType>> dataTypes, ulong[] dimFileMax, ulong[] dimFileChunk)
        {
            int exists = HDF.PInvoke.H5L.exists(GroupId, OwnPath.FullPath);	// if dataset already exists, return!
            if (exists <= 0)
            {
                int rank = dimFileMax.Length;
                ulong[] init = new ulong[rank];		// this is used for initial size and max size, maximum number of items needs to be unlimited (ulong.MaxValue)

                for (int i = 0; i < dimFileMax.Length; i++)
                {
                    if (dimFileMax[i] == ulong.MaxValue)
                    {
                        init[i] = 0;
                        ndimIdx = i;
                    }
                    else
                        init[i] = dimFileMax[i];
                }

                // Builds one HDF5 type from the list of name and raw type pairs.
                long type = Hdf5TypeConverter.dataTypes2H5TNativeType(dataTypes);
                Initialize(filterPipeline, rank, type, init, dimFileMax, dimFileChunk);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same extent rules as the overload above, but with one native element type.
        /// </summary>
        public bool Initialize(Dictionary<Filter.TypeId, Filter> filterPipeline, DataStream.enRawDataType dataType, ulong[] dimFileMax, ulong[] dimFileChunk)
        {
            int exists = HDF.PInvoke.H5L.exists(GroupId, OwnPath.FullPath);	// if dataset already exists, return!
            if (exists <= 0)
            {
                int rank = dimFileMax.Length;
                ulong[] init = new ulong[rank];		// this is used for initial size and max size, maximum number of items needs to be unlimited (ulong.MaxValue)
                for (int i = 0; i < dimFileMax.Length; i++)
                {
                    if (dimFileMax[i] == ulong.MaxValue)
                    {
                        init[i] = 0;
                        ndimIdx = i;
                    }
                    else
                        init[i] = dimFileMax[i];
                }
                long type = HDF.PInvoke.H5T.copy(Hdf5TypeConverter.enRawDataType2H5TNativeType(dataType));
                Initialize(filterPipeline, rank, type, init, dimFileMax, dimFileChunk);
                return true;
            }
            return false;
        }

        /// <summary>
        /// From is taken only while it is still -1, which is what creation sets, and To is
        /// overwritten on each call, so together they span the first to the last ranged write;
        /// Close stores them as attributes.
        /// </summary>
        public void Write<T>(long from, long to, DatasetPacket<T> packet)
        {
            if (From == -1)
                this.From = from;
            To = to;
            Write(packet);
        }

        /// <summary>
        /// packet.Dims is the memory shape, and nn is its size along ndimIdx. For the other
        /// dimensions the selection uses the file sizes from ReadNDim, so those dimensions of the
        /// packet must be at least that large. The extent grows and the counter advances as in
        /// FillChunkToFile.
        /// </summary>
        public void Write<T>(DatasetPacket<T> packet)
        {
            long memspace_id = HDF.PInvoke.H5S.create_simple(FileSpace.Rank, packet.Dims, null);

            ulong nn = packet.Dims[ndimIdx];
            ulong[] currentDims = new ulong[FileSpace.Rank];
            ulong[] mdims = new ulong[FileSpace.Rank];

            HDF.PInvoke.H5S.get_simple_extent_dims(FileSpace.FileSpaceId, currentDims, mdims);
            if (currentDims[ndimIdx] < dimFileCounter[ndimIdx] + nn)
                ExtendSpace(currentDims[ndimIdx] + nn);

            dimBufferCount[ndimIdx] = nn;
            dimFileMax[ndimIdx] = nn;

            HDF.PInvoke.H5S.select_hyperslab(memspace_id, HDF.PInvoke.H5S.seloper_t.SET, dimFileStart, null, dimBufferCount, null);
            HDF.PInvoke.H5S.select_hyperslab(FileSpace.FileSpaceId, HDF.PInvoke.H5S.seloper_t.SET, dimFileCounter, null, dimFileMax, null);

            GCHandle pinnedArray = GCHandle.Alloc(packet.Data, GCHandleType.Pinned);
            HDF.PInvoke.H5D.write(DatasetId, DataType.TypeId, memspace_id, FileSpace.FileSpaceId, HDF.PInvoke.H5P.DEFAULT, pinnedArray.AddrOfPinnedObject());
            pinnedArray.Free();
            dimFileCounter[ndimIdx] += nn; // after write start counter has to be increased
        }

        public void WriteDirect<T>(T[] data, ulong frames)
        {
        } 

        /// <summary>
        /// INIT is set by the private Initialize and OPEN by Open; Close writes attributes and
        /// flushes only in INIT.
        /// </summary>
        enum State { NOT_INIT = 0, INIT, OPEN, CLOSED };
        State state = State.NOT_INIT;
        /// <summary>
        /// Returns false when the link is missing, H5D.open gives no valid handle or any step
        /// throws. ndimIdx is not recomputed here, so reads on a newly built instance move along
        /// dimension 0.
        /// </summary>
        public bool Open()
        {
            int exists = HDF.PInvoke.H5L.exists(GroupId, OwnPath.FullPath);
            if (exists > 0)
            {
                try
                {
                    state = State.OPEN;
                    long dataset = HDF.PInvoke.H5D.open(GroupId, OwnPath.FullPath, HDF.PInvoke.H5P.DEFAULT);
                    if (dataset > 0)
                    {
                        DatasetId = dataset;
                        DataType = Hdf5TypeConverter.GetFromH5Dataset(DatasetId);
                        FileSpace.GetFromH5Dataset(DatasetId);
                        long plist = HDF.PInvoke.H5D.get_create_plist(DatasetId);
                        Layout = HDF.PInvoke.H5P.get_layout(plist);
                        ReadNDim();
                        // From and To come back from the long attributes that Close writes for
                        // created datasets.
                        if (Attributes.Contains("From"))
                            From = (long)Attributes["From"].Value;
                        if (Attributes.Contains("To"))
                            To = (long)Attributes["To"].Value;
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// -1 means unset; Close adds the attributes only when both From and To are set.
        /// </summary>
        long fromBak;
        public long From
        {
            get { return fromBak; }
            set { fromBak = value; }
        }

        long toBak;
        public long To
        {
            get { return toBak; }
            set { toBak = value; }
        }

        /// <summary>
        /// Sets the read block: along ndimIdx it takes the chunk size for chunked layouts or the
        /// whole extent otherwise, and the full size in every other dimension. For dims {1000, 3}
        /// with chunk {100, 3} the block is {100, 3}. The memory dataspace made here stays in
        /// memspace_id until Close.
        /// </summary>
        public void InitReadNextChunk()
        {
            long plist = HDF.PInvoke.H5D.get_create_plist(DatasetId);
            ulong[] chunk = new ulong[FileSpace.Rank];
            dimBufferChunk = new ulong[FileSpace.Rank];
            // chunking only if data set supports chunking
            if (Layout == HDF.PInvoke.H5D.layout_t.CHUNKED)
                HDF.PInvoke.H5P.get_chunk(plist, FileSpace.Rank, chunk);
            else
                Array.Copy(FileSpace.Dims, chunk, FileSpace.Rank);
            HDF.PInvoke.H5P.close(plist);

            for (int i = 0; i < FileSpace.Rank; i++)
            {
                if (i == ndimIdx)
                    dimBufferChunk[i] = chunk[i];
                else
                    dimBufferChunk[i] = FileSpace.Dims[i];
            }

            memspace_id = HDF.PInvoke.H5S.create_simple(FileSpace.Rank, dimBufferChunk, null);

            // ReadNextChunk moves along dimension 0, so only index 0 of the counters is reset
            // here.
            dimFileCounter[0] = 0;
            dimBufferCount[0] = chunk[0]; dimFileMax[0] = chunk[0];
        }

        /// <summary>
        /// Memory dataspace for chunked reads; 0 means none is held.
        /// </summary>
        long memspace_id = 0;
        /// <summary>
        /// File-side hyperslab count, used in the select calls.
        /// </summary>
        ulong[] dimFileMax;
        /// <summary>
        /// Shape of the memory buffer for buffered writes and chunked reads.
        /// </summary>
        ulong[] dimBufferChunk;
        /// <summary>
        /// All-zero start offsets for the memory-side selection.
        /// </summary>
        ulong[] dimFileStart;
        /// <summary>
        /// File-side start offsets; the growing dimension advances after each write or read.
        /// </summary>
        ulong[] dimFileCounter;
        /// <summary>
        /// Memory-side hyperslab count.
        /// </summary>
        ulong[] dimBufferCount;
        /// <summary>
        /// Returns null when the counter has reached the end of dimension 0 or when the read fails.
        /// The last block is shortened to what remains: for 250 rows in blocks of 100 it reads 100,
        /// 100 and 50, and the next call returns null.
        /// </summary>
        public DatasetPacket<byte> ReadNextChunk()
        {
            if (dimFileCounter[0] == FileSpace.Dims[0])
                return null;

            if (FileSpace.Dims[0] - dimFileCounter[0] < dimBufferChunk[0])
            {
                dimBufferCount[0] = FileSpace.Dims[0] - dimFileCounter[0];
                dimFileMax[0] = FileSpace.Dims[0] - dimFileCounter[0];
            }

            // The buffer is sized to the selected item count times the element size, so a
            // shortened last block gets a smaller array.
            if (byteArrayAdd.Length != (long)ByteArrayFillDim(dimBufferCount) * DataType.Size)
                byteArrayAdd = new byte[(long)ByteArrayFillDim(dimBufferCount) * DataType.Size];

            HDF.PInvoke.H5S.select_hyperslab(memspace_id, HDF.PInvoke.H5S.seloper_t.SET, dimFileStart, null, dimBufferCount, null);
            HDF.PInvoke.H5S.select_hyperslab(FileSpace.FileSpaceId, HDF.PInvoke.H5S.seloper_t.SET, dimFileCounter, null, dimFileMax, null);

            GCHandle pinnedArray = GCHandle.Alloc(byteArrayAdd, GCHandleType.Pinned);
            int res = HDF.PInvoke.H5D.read(DatasetId, DataType.TypeId, memspace_id, FileSpace.FileSpaceId, HDF.PInvoke.H5P.DEFAULT, pinnedArray.AddrOfPinnedObject());
            pinnedArray.Free();
            if (res < 0)
                return null;

            // Advancing by the rows just read moves the next selection forward.
            dimFileCounter[0] += dimFileMax[0];

            return new DatasetPacket<byte>(byteArrayAdd, dimBufferCount);
        }

        /// <summary>
        /// Reads the whole dataset; passing 0 for both dataspaces selects all of it, and the buffer
        /// is sized to all items times the element size.
        /// </summary>
        public DatasetPacket<byte> ReadByteArray()
        {
            if (byteArrayAdd.Length != (long)FileSpace.Items * DataType.Size)
                byteArrayAdd = new byte[(long)FileSpace.Items * DataType.Size];

            GCHandle pinnedArray = GCHandle.Alloc(byteArrayAdd, GCHandleType.Pinned);
            HDF.PInvoke.H5D.read(DatasetId, DataType.TypeId, 0, 0, HDF.PInvoke.H5P.DEFAULT, pinnedArray.AddrOfPinnedObject());   // read whole dataset
            pinnedArray.Free();
            return new DatasetPacket<byte>(byteArrayAdd, FileSpace.Dims);
        }

        /// <summary>
        /// offset and count give the start and size in each dimension, and their lengths must equal
        /// the rank or an ArgumentException is thrown. The memory dataspace has exactly the count
        /// shape. For offset {10, 0} and count {5, 3} with a 4-byte type, 15 items and 60 bytes are
        /// read.
        /// </summary>
        public DatasetPacket<T> ReadRegion<T>(ulong[] offset, ulong[] count)
        {
            if (offset.Length != FileSpace.Rank)
                throw new ArgumentException("Dimension mismatch.");

            if (count.Length != FileSpace.Rank)
                throw new ArgumentException("Dimension mismatch.");

            ulong[] fileStart = new ulong[FileSpace.Rank];
            ulong[] fileCount = new ulong[FileSpace.Rank];
            ulong[] memStart = new ulong[FileSpace.Rank];
            ulong[] memCount = new ulong[FileSpace.Rank];
            ulong items = 1;

            for (int i = 0; i < FileSpace.Rank; i++)
            {
                fileStart[i] = offset[i];
                fileCount[i] = count[i];
                memStart[i] = 0;
                memCount[i] = count[i];
                items *= count[i];
            }

            if (byteArrayAdd.Length != (long)items * DataType.Size)
                byteArrayAdd = new byte[(long)items * DataType.Size];

            long mspace_id = HDF.PInvoke.H5S.create_simple(FileSpace.Rank, count, null);
            HDF.PInvoke.H5S.select_hyperslab(mspace_id, HDF.PInvoke.H5S.seloper_t.SET, memStart, null, memCount, null);
            HDF.PInvoke.H5S.select_hyperslab(FileSpace.FileSpaceId, HDF.PInvoke.H5S.seloper_t.SET, fileStart, null, fileCount, null);

            GCHandle pinnedArray = GCHandle.Alloc(byteArrayAdd, GCHandleType.Pinned);
            int res = HDF.PInvoke.H5D.read(DatasetId, DataType.TypeId, mspace_id, FileSpace.FileSpaceId, HDF.PInvoke.H5P.DEFAULT, pinnedArray.AddrOfPinnedObject());
            pinnedArray.Free();
            if (res < 0)
                return null;

            // The array holds one element per item and BlockCopy moves raw bytes, so T must be a
            // primitive type whose size equals DataType.Size for the bytes to fit and line up.
            T[] toUse = new T[byteArrayAdd.Length / DataType.Size];
            Buffer.BlockCopy(byteArrayAdd, 0, toUse, 0, byteArrayAdd.Length);
            return new DatasetPacket<T>(toUse, memCount);
        }

        /// <summary>
        /// Attributes and the final flush need the dataset handle, so they come before H5D.close.
        /// The handles are then released and reset to 0, and the buffer shrinks back to one byte.
        /// </summary>
        public void Close()
        {
            if (state == State.INIT)
            {
                if (From != -1 && To != -1)
                {
                    Attributes.Add<long>("From", From);
                    Attributes.Add<long>("To", To);
                }
                if (bufferedWrite)
                    FillChunkToFile();
            }

            FileSpace.CloseLocal();
            if (memspace_id > 0)
            {
                HDF.PInvoke.H5S.close(memspace_id);
                memspace_id = 0;
            }
            if (DatasetId > 0)
            {
                HDF.PInvoke.H5D.close(DatasetId);
                DatasetId = 0;
            }

            byteArrayAdd = new byte[1];
        }

        /// <summary>
        /// Marks the dataset as created here and From/To as unset, then builds a dataspace from
        /// init and max. HDF5 requires chunked storage for an extendible dataspace, so the chunk
        /// shape is always set. Shuffle is added before deflate, and HDF5 applies filters in the
        /// order they are added. A failed create throws; otherwise type, dataspace and layout are
        /// read back from the new dataset.
        /// </summary>
        private void Initialize(Dictionary<Filter.TypeId, Filter> filterPipeline, int rank, long typeId, ulong[] init, ulong[] max, ulong[] buffer)
        {
            state = State.INIT;
            From = -1;
            To = -1;

            long space = HDF.PInvoke.H5S.create_simple(rank, init, max);
            long type = HDF.PInvoke.H5T.copy(typeId);
            long plist = HDF.PInvoke.H5P.create(HDF.PInvoke.H5P.DATASET_CREATE);
            HDF.PInvoke.H5P.set_chunk(plist, rank, buffer);
            if (filterPipeline != null)
            {
                if (filterPipeline.ContainsKey(Filter.TypeId.SHUFFLING))
                {
                    HDF.PInvoke.H5P.set_shuffle(plist);
                }
                if (filterPipeline.ContainsKey(Filter.TypeId.GZIP))
                {
                    GzipFilter gzip = (GzipFilter)filterPipeline[Filter.TypeId.GZIP];
                    HDF.PInvoke.H5P.set_deflate(plist, (uint)gzip.CompressionLevel);
                }
            }
            long pLink = HDF.PInvoke.H5P.DEFAULT; long pAccess = HDF.PInvoke.H5P.DEFAULT;
            long datasetId = HDF.PInvoke.H5D.create(GroupId, OwnPath.FullPath, type, space, pLink, plist, pAccess);
            HDF.PInvoke.H5P.close(pLink);
            HDF.PInvoke.H5P.close(plist);
            HDF.PInvoke.H5S.close(space);

            if (datasetId <= 0)
                throw new Exception();

            DatasetId = datasetId;                          // this has to be done first!
            DataType = Hdf5TypeConverter.GetFromH5Dataset(datasetId);       // Get the dataset type
            FileSpace.GetFromH5Dataset(DatasetId);

            long plistId = HDF.PInvoke.H5D.get_create_plist(DatasetId);
            Layout = HDF.PInvoke.H5P.get_layout(plistId);
            HDF.PInvoke.H5P.close(plistId);

            ReadNDim();
        }

        /// <summary>
        /// Index of the growing dimension; 0 unless a multi-dimensional Initialize found an
        /// unlimited dimension.
        /// </summary>
        int ndimIdx = 0;
        /// <summary>
        /// Sizes the hyperslab arrays to the rank with zero starts. File and memory counts copy the
        /// current file sizes, except that the growing dimension is set to 0; it is filled in for
        /// each write. It must run after the dataspace has been loaded.
        /// </summary>
        void ReadNDim()
        {
            dimFileCounter = new ulong[FileSpace.Rank];
            dimFileMax = new ulong[FileSpace.Rank];
            dimFileStart = new ulong[FileSpace.Rank];
            dimBufferCount = new ulong[FileSpace.Rank];

            for (int i = 0; i < FileSpace.Rank; i++)
            {
                dimFileCounter[i] = 0;
                dimFileStart[i] = 0;
            }
            Array.Copy(FileSpace.Dims, dimFileMax, FileSpace.Rank);
            dimFileMax[ndimIdx] = 0;

            Array.Copy(FileSpace.Dims, dimBufferCount, FileSpace.Rank);
            dimBufferCount[ndimIdx] = 0;
        }

        /// <summary>
        /// The new extent is the current file extent with the growing dimension set to size. The
        /// dataspace is reloaded after set_extent so that FileSpaceId reflects the new extent
        /// before the next hyperslab selection.
        /// </summary>
        void ExtendSpace(ulong size)
        {
            ulong[] newDims = new ulong[FileSpace.Rank];
            {
                ulong[] fileDims = FileSpace.Dims;
                ulong[] tmp = newDims;
                int N = FileSpace.Rank;
                Array.Copy(fileDims, tmp, N);
                tmp[ndimIdx] = size;
            }
            FileSpace.CloseLocal();

            HDF.PInvoke.H5D.set_extent(DatasetId, newDims);
            FileSpace.GetFromH5Dataset(DatasetId);
        }

        /// <summary>
        /// Product of the sizes for ranks 1 to 3, for example {10, 4, 2} gives 80; any other rank
        /// gives 0.
        /// </summary>
        ulong ByteArrayFillDim(ulong[] dim)
        {
            ulong j = 0;
            switch (dim.Length)
            {
                case 1: j = dim[0]; break;
                case 2: j = dim[0] * dim[1]; break;
                case 3: j = dim[0] * dim[1] * dim[2]; break;
            }
            return j;
        }
    }
}
