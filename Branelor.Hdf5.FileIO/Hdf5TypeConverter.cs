/*
 * Thin wrappers that forward to Hdf5Util, mostly as extension methods on enRawDataType, on long
 * HDF5 identifiers and on Type. Each returns the Hdf5Util result unchanged.
 */
using Branelor.DataStream;
using System;
using System.Collections.Generic;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// The type conversions of <see cref="Hdf5Util"/> under the names the datasets and attributes use.
    /// </summary>
    static class Hdf5TypeConverter
    {
        internal static long enRawDataType2H5TNativeType(enRawDataType dataType)
        {
            return Hdf5Util.GetNativeDataTypeFromDataStreamDataType(dataType);
        }

        internal static long dataTypes2H5TNativeType(List<Tuple<string, enRawDataType>> dataTypes)
        {
            return Hdf5Util.CreateVarLenHdfDataTypeFromVarLenDataStreamDataType(dataTypes);
        }

        internal static Hdf5DataType GetFromH5Dataset(long dataset)
        {
            return Hdf5Util.GetDataType(dataset);
        }

        /// <summary>
        /// Does the same as enRawDataType2H5TNativeType, as an extension method.
        /// </summary>
        internal static long ToRawType(this enRawDataType dataType)
        {
            return Hdf5Util.GetNativeDataTypeFromDataStreamDataType(dataType);
        }

        /// <summary>
        /// These extend every long, so the caller must pass the right kind of identifier: a data
        /// type here, an attribute in GetAttributeDataType, and a dataset in GetFromH5Dataset.
        /// </summary>
        internal static Hdf5DataType GetDataType(this long hdfDataType)
        {
            return Hdf5Util.GetDataTypeFromHdfDataType(hdfDataType);
        }

        internal static Hdf5DataType GetAttributeDataType(this long attribute)
        {
            return Hdf5Util.GetAttributeDataType(attribute);
        }

        internal static enRawDataType GetRawDataType(this Type type)
        {
            return Hdf5Util.GetDataStreamDataTypeFromType(type);
        }
    }
}
