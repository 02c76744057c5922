using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Base class for the <see cref="Hdf5Group"/>, <see cref="Hdf5Dataset"/> and <see cref="Hdf5Attribute"/> classes.  
    /// </summary>
    public abstract class Hdf5Object
    {
        protected Hdf5Object()
        {
        }


        private long _id;

        /// <summary>
        /// Hdf5File treats 0 as closed, and opened handles are positive.
        /// </summary>
        internal long ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private long _fileID;

        /// <summary>
        /// For a file this is its own handle. For a group it holds the parent location id used with
        /// its full path.
        /// </summary>
        internal long FileID
        {
            get { return _fileID; }
            set { _fileID = value; }
        }

        private Hdf5Path _path;

        internal Hdf5Path Path
        {
            get { return _path; }
            set { _path = value; }
        }

        // The same three members under the names other parts of the library use:
        // own id, file or location id, path.
        internal long Id { get { return ID; } set { ID = value; } }
        /// <summary>
        /// These aliases read and write the same fields, so setting GroupId also changes ParentId.
        /// </summary>
        internal long DatasetId { get { return ID; } set { ID = value; } }
        internal long GroupId { get { return FileID; } set { FileID = value; } }
        internal long ParentId { get { return FileID; } set { FileID = value; } }
        internal Hdf5Path OwnPath { get { return Path; } set { Path = value; } }
    }
}
