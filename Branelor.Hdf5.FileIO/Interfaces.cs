namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// An HDF5 object that is found by its name in a <see cref="NamedItemList{T}"/>.
    /// </summary>
    public interface IHasName
    {
        /// <summary>
        /// Lookup key in NamedItemList; the comparison rules are those of that list.
        /// </summary>
        string Name { get; }
    }

    /// <summary>
    /// An HDF5 object that carries attributes (file, group, dataset).
    /// </summary>
    public interface IHasAttributes
    {
        Hdf5Attributes Attributes { get; }
    }

    /// <summary>
    /// An HDF5 object that holds groups (file, group).
    /// </summary>
    public interface IHasGroups
    {
        Hdf5Groups Groups { get; }
    }

    /// <summary>
    /// An HDF5 object that holds datasets (file, group).
    /// </summary>
    public interface IHasDatasets
    {
        Hdf5Datasets Datasets { get; }
    }

    /// <summary>
    /// Byte order of an HDF5 data type.
    /// </summary>
    public enum Hdf5ByteOrder
    {
        /// <summary>
        /// None is the zero default and also the value GetDataTypeFromHdfDataType sets for H5T
        /// order NONE.
        /// </summary>
        None = 0,
        LittleEndian,
        BigEndian
    }

    /// <summary>
    /// Class of an HDF5 data type.
    /// </summary>
    public enum enRawDataTypeClass
    {
        /// <summary>
        /// Undefined is the zero value; GetDataTypeFromHdfDataType assigns only the other four.
        /// </summary>
        Undefined = 0,
        Integer,
        Float,
        String,
        Compound
    }
}
