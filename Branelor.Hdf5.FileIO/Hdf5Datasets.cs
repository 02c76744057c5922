// ReSharper disable once UnusedImport
using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Holds the datasets beneath one owning object.
    /// </summary>
    public class Hdf5Datasets : NamedItemList<Hdf5Dataset>
    {
        Hdf5Object owner;
        internal Hdf5Object Owner
        {
            get { return owner; }
            private set { owner = value; }
        }

        internal Hdf5Datasets(Hdf5Object owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Builds the path by appending name to the owner's path and lists the dataset unopened,
        /// with DatasetId -1, until Open or Initialize.
        /// </summary>
        public Hdf5Dataset Add(string name)
        {
            Hdf5Dataset newItem = new Hdf5Dataset(Owner.GroupId, PathHelper.Append(Owner.OwnPath, name).FullPath);
            Add(newItem);
            return newItem;
        }
    }
}
