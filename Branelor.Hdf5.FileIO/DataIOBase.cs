/*
 * Wraps one HDF5 dataset for the typed readers and writers derived from it. A derived Create, or
 * SetDataset/SetData when opening existing data, attaches the dataset; until then From, To, Size
 * and Items throw NullReferenceException. The From and To properties, the size queries, chunked
 * reading (InitReadNextChunk, MoveNext, ResetReadPosition) and Close all forward to that dataset.
 * Version starts at 1 and is written by derived classes as a dataset attribute.
 */
using HDF.PInvoke;
using Branelor.DataStream;
using System.Collections.Generic;

namespace Branelor.Hdf5.FileIO
{
    public abstract class DataIOBase
    {
        /// <summary>
        /// Assigned by a derived Create or by SetDataset; Close and InitReadNextChunk dereference
        /// it without a null check.
        /// </summary>
        protected Hdf5Dataset dataset;
        protected Identifier identifier;
        protected long from;
        protected long to;

        private int version;
        public int Version { get { return this.version; } protected set { this.version = value; } }

        public long From
        {
            get
            {
                if (this.dataset != null) return this.dataset.From;
                throw new System.NullReferenceException();
            }
            set
            {
                if (this.dataset != null)
                {
                    this.dataset.From = value;
                    return;
                }
                throw new System.NullReferenceException();
            }
        }

        public long To
        {
            get
            {
                if (this.dataset != null) return this.dataset.To;
                throw new System.NullReferenceException();
            }
            set
            {
                if (this.dataset != null)
                {
                    this.dataset.To = value;
                    return;
                }
                throw new System.NullReferenceException();
            }
        }

        public long Size
        {
            get
            {
                // Items is cast to long before multiplying, so the product is computed in 64-bit;
                // e.g. 1000 items of an 8-byte type give 8000 bytes.
                if (this.dataset != null) return (long)this.dataset.FileSpace.Items * this.dataset.DataType.Size; //count total byte size !!!
                throw new System.NullReferenceException();
            }
        }

        public long Items
        {
            get
            {
                if (this.dataset != null) return (long)this.dataset.FileSpace.Items;
                throw new System.NullReferenceException();
            }
        }

        public DataIOBase()
        {
            this.Version = 1;
        }

        internal void SetDataset(Hdf5Dataset Dataset)
        {
            this.dataset = Dataset;
        }

        internal virtual void Close()
        {
            this.dataset.Close();
        }

        internal void InitReadNextChunk()
        {
            this.dataset.InitReadNextChunk();
        }

        /// <summary>
        /// Each derived class builds its dataset(s) in DestinationGroup here and must assign
        /// dataset, since every write goes through it afterwards.
        /// </summary>
        internal abstract void Create(Hdf5Group DestinationGroup, string DatasetName, Dictionary<Filter.TypeId, Filter> Filters);

        internal void CreateDatasets(Hdf5Group DestinationGroup, string DatasetName, Dictionary<Filter.TypeId, Filter> Filters)
        {
            this.Create(DestinationGroup, DatasetName, Filters);
        }

        internal void SetData(Hdf5Dataset Dataset)
        {
            this.SetDataset(Dataset);
        }

        internal void MoveNext()
        {
            this.InitReadNextChunk();
        }

        /// <summary>
        /// Identical to MoveNext: both only call the dataset's InitReadNextChunk.
        /// </summary>
        internal void ResetReadPosition()
        {
            this.InitReadNextChunk();
        }
    }
}
