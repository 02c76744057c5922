/*
 * Translates between HDF5 type handles from HDF.PInvoke and the library's own enRawDataType
 * descriptions, in both directions. GetDataTypeFromHdfDataType reads a handle's class, byte size,
 * sign and byte order into an Hdf5DataType, recursing into compound members; GetDataType and
 * GetAttributeDataType fetch the handle from a dataset or attribute and pass it on.
 * GetDataStreamDataTypeFromType maps a CLR element type to the enum, and
 * GetNativeDataTypeFromDataStreamDataType maps the enum to a native HDF5 type.
 * CreateVarLenHdfDataTypeFromVarLenDataStreamDataType uses that second mapping to build a packed
 * compound type from named members, storing string members as variable-length strings.
 */
using HDF.PInvoke;
using Branelor.DataStream;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Branelor.Hdf5.FileIO
{
    /**
     * @defgroup Hdf5Util_Impl Hdf5Util Implementation
     * @ingroup Hdf5Util_Interal
     * This utility functions give access to the most common HDF5 library
     * functions for Data Acquisition File handling.
     * @{
     */

    static class Hdf5Util
    {
        /// <summary>
        /// The handle passed in is kept as InternalDataType and not closed here. Size is the byte
        /// width HDF5 reports, and it selects the concrete enum value in each class branch below.
        /// </summary>
        internal static Hdf5DataType GetDataTypeFromHdfDataType(long hdfDataType)
        {
            H5T.class_t typeClass;
            
            typeClass = H5T.get_class(hdfDataType);
            Hdf5DataType dataType;

            var size = (int)H5T.get_size(hdfDataType);

            H5T.order_t h5ByteOrder;
            // Only BE, LE and NONE are mapped; any other order value leaves ByteOrder at the
            // Hdf5DataType default.
            h5ByteOrder = H5T.get_order(hdfDataType);
            dataType = new Hdf5DataType()
            {
                InternalDataType = hdfDataType,
                Size = size
            };

            // Byte order
            if (h5ByteOrder == H5T.order_t.BE) {
                dataType.ByteOrder = Hdf5ByteOrder.BigEndian;
            } else if (h5ByteOrder == H5T.order_t.LE) {
                dataType.ByteOrder = Hdf5ByteOrder.LittleEndian;
            } else if (h5ByteOrder == H5T.order_t.NONE) {
                dataType.ByteOrder = Hdf5ByteOrder.None;
            }

            // A sign of NONE means unsigned. For example, a signed type of size 2 becomes Int16
            // with NATIVE_INT16. Sizes other than 1, 2, 4 or 8 set Class to Integer but leave Type
            // and NativeType unset.
            if (typeClass == H5T.class_t.INTEGER) {
                dataType.Class = enRawDataTypeClass.Integer;

                if (H5T.get_sign(hdfDataType) == H5T.sign_t.NONE) {
                    if (size == 1) {
                        dataType.Type = enRawDataType.UInt8;
                        dataType.NativeType = H5T.NATIVE_UINT8;
                    } else if (size == 2) {
                        dataType.Type = enRawDataType.UInt16;
                        dataType.NativeType = H5T.NATIVE_UINT16;
                    } else if (size == 4) {
                        dataType.Type = enRawDataType.UInt32;
                        dataType.NativeType = H5T.NATIVE_UINT32;
                    } else if (size == 8) {
                        dataType.Type = enRawDataType.UInt64;
                        dataType.NativeType = H5T.NATIVE_UINT64;
                    }
                } else {
                    if (size == 1) {
                        dataType.Type = enRawDataType.Int8;
                        dataType.NativeType = H5T.NATIVE_INT8;
                    } else if (size == 2) {
                        dataType.Type = enRawDataType.Int16;
                        dataType.NativeType = H5T.NATIVE_INT16;
                    } else if (size == 4) {
                        dataType.Type = enRawDataType.Int32;
                        dataType.NativeType = H5T.NATIVE_INT32;
                    } else if (size == 8) {
                        dataType.Type = enRawDataType.Int64;
                        dataType.NativeType = H5T.NATIVE_INT64;
                    }
                }
            } else if (typeClass == H5T.class_t.FLOAT) {
                dataType.Class = enRawDataTypeClass.Float;

                // Float sizes other than 4 or 8 leave Type and NativeType unset.
                if (size == 4) {
                    dataType.Type = enRawDataType.Single;
                    dataType.NativeType = H5T.NATIVE_FLOAT;
                } else if (size == 8) {
                    dataType.Type = enRawDataType.Double;
                    dataType.NativeType = H5T.NATIVE_DOUBLE;
                }
            } else if (typeClass == H5T.class_t.STRING) {
                dataType.Class = enRawDataTypeClass.String;
                dataType.Type = enRawDataType.String;
                // Every string class maps to the one-byte C_S1 native type, whether the stored
                // string is fixed or variable length; the stored width is still recorded in Size.
                dataType.NativeType = H5T.C_S1;
            } else if (typeClass == H5T.class_t.COMPOUND) {
                dataType.Class = enRawDataTypeClass.Compound;

                // Members are described in HDF5 member-index order, and each is resolved by a
                // recursive call, so nested compounds are expanded too. The member name comes back
                // as an ANSI string pointer and is marshaled into CompoundMemberName.
                for (uint i = 0; i < H5T.get_nmembers(hdfDataType); ++i) {
                    var memberType = GetDataTypeFromHdfDataType(H5T.get_member_type(hdfDataType, i));
                    memberType.CompoundMemberName = Marshal.PtrToStringAnsi(H5T.get_member_name(hdfDataType, i));
                    dataType.CompoundTypes.Add(memberType);
                }
            }

            return dataType;
        }

        internal static Hdf5DataType GetDataType(long dataset)
        {
            long hdfDataType = H5D.get_type(dataset);
            // The loop body returns on its first pass, so it acts as an if. A non-positive handle
            // means HDF5 could not supply a type, and the method returns null.
            while (hdfDataType > 0) {
                return GetDataTypeFromHdfDataType(hdfDataType);
            }
            return null;
        }



        internal static Hdf5DataType GetAttributeDataType(long attribute)
        {
            long hdfDataType = H5A.get_type(attribute);
            // Same pattern as GetDataType, applied to an attribute handle.
            while (hdfDataType > 0) {
                return GetDataTypeFromHdfDataType(hdfDataType);
            }

            return null;
        }

        internal static long GetNativeDataTypeFromDataStreamDataType(enRawDataType dataType)
        {
            // String returns the C_S1 handle itself.
            // CreateVarLenHdfDataTypeFromVarLenDataStreamDataType compares against exactly that
            // handle to detect string members.
            switch (dataType) {
                case enRawDataType.UInt8:
                    return H5T.NATIVE_UINT8;
                case enRawDataType.UInt16:
                    return H5T.NATIVE_UINT16;
                case enRawDataType.UInt32:
                    return H5T.NATIVE_UINT32;
                case enRawDataType.UInt64:
                    return H5T.NATIVE_UINT64;
                case enRawDataType.Int8:
                    return H5T.NATIVE_INT8;
                case enRawDataType.Int16:
                    return H5T.NATIVE_INT16;
                case enRawDataType.Int32:
                    return H5T.NATIVE_INT32;
                case enRawDataType.Int64:
                    return H5T.NATIVE_INT64;
                case enRawDataType.Single:
                    return H5T.NATIVE_FLOAT;
                case enRawDataType.Double:
                    return H5T.NATIVE_DOUBLE;
                case enRawDataType.String:
                    return H5T.C_S1;
            }
            // This should never happen
            throw new ArgumentOutOfRangeException("dataType", "dataType does not match the HDF5 native types. Consider that BIT and COMPOUND are not implemented.");
        }

        internal static enRawDataType GetDataStreamDataTypeFromType(Type type)
        {
            // Matching uses exact type equality. Enums, nullable types and any type not listed
            // here throw Hdf5UnsupportedDataTypeException.
            if (type == typeof(byte)) {
                return enRawDataType.UInt8;
            }
            else if (type == typeof(UInt16)) {
                return enRawDataType.UInt16;
            }
            else if (type == typeof(UInt32)) {
                return enRawDataType.UInt32;
            }
            else if (type == typeof(UInt64)) {
                return enRawDataType.UInt64;
            }
            else if (type == typeof(sbyte))        //  -128 .. +127
            {
                return enRawDataType.Int8;
            }
            else if (type == typeof(Int16))        //    -32768 .. +32767
            {
                return enRawDataType.Int16;
            }
            else if (type == typeof(Int32))        // -2147483648 .. +2147483647
            {
                return enRawDataType.Int32;
            }
            else if (type == typeof(Int64))        // -9223372036854775808 .. 9223372036854775807
            {
                return enRawDataType.Int64;
            }
            else if (type == typeof(float))        // ca. ±1.5  * 10⁻⁴⁵   ± 3.4 * 10³⁸ //* C# float has 7-8 relevant decimal digits Info: float = single
            {
                return enRawDataType.Single;
            }
            else if (type == typeof(double))       // ca. ±5    * 10⁻³²⁴  ± 1.7 * 10³⁰⁸ //* C# double has 15-16 relevant digits digit
            {
                return enRawDataType.Double;
            }
            else if (type == typeof(String)) {
                return enRawDataType.String;
            }
            else { throw (new Hdf5UnsupportedDataTypeException()); }
        }

        /// <summary>
        /// Works in two passes. The first pass records each member's offset, size and native type
        /// under its name. Members are packed back to back with no alignment padding. The second
        /// pass creates a compound of the summed size and inserts each member at its recorded
        /// offset. Example: for [("id", String), ("n", Int32)] with a string type of 8 bytes, id
        /// sits at 0, n at 8, and the total is 12.
        /// </summary>
        internal static long CreateVarLenHdfDataTypeFromVarLenDataStreamDataType(List<Tuple<string, enRawDataType>> dataTypes)
        {
            var offsetSizeMap = new Dictionary<string, Tuple<int, int, long>>();
            // A single variable-length string type is shared by all string members. Its size, not
            // C_S1's single byte, is the width reserved for each string.
            long idTypeHdf = H5T.create(H5T.class_t.STRING, H5T.VARIABLE);
            IntPtr idSize = H5T.get_size(idTypeHdf);
            int idTypeSize = idSize.ToInt32();
            int idOffset = 0;

            for (int attributeID = 0; attributeID < dataTypes.Count; attributeID++) {
                var member = new Tuple<string, long>(dataTypes[attributeID].Item1, GetNativeDataTypeFromDataStreamDataType(dataTypes[attributeID].Item2));

                // String members take the variable-length type's size, while all other members
                // take the size of their native type.
                if (member.Item2 == H5T.C_S1) {
                    offsetSizeMap[member.Item1] = new Tuple<int, int, long>(idOffset, idTypeSize, member.Item2);
                    idOffset += idTypeSize;
                } else {
                    int memberSize = H5T.get_size(member.Item2).ToInt32();
                    offsetSizeMap[member.Item1] = new Tuple<int, int, long>(idOffset, memberSize, member.Item2);
                    idOffset += memberSize;
                }
            }

            // idOffset now holds the total packed size. The compound handle is returned open, and
            // the caller is responsible for closing it.
            long compoundType = H5T.create(H5T.class_t.COMPOUND, new IntPtr(idOffset));

            for (int attributeID = 0; attributeID < dataTypes.Count; attributeID++) {
                var member = new Tuple<string, long>(dataTypes[attributeID].Item1, GetNativeDataTypeFromDataStreamDataType(dataTypes[attributeID].Item2));

                if (member.Item2 == H5T.C_S1) {
                    // String members are inserted with the variable-length type rather than C_S1,
                    // at the offset stored in the first pass.
                    H5T.insert(compoundType, member.Item1, new IntPtr(offsetSizeMap[member.Item1].Item1), idTypeHdf);
                } else {
                    H5T.insert(compoundType, member.Item1, new IntPtr(offsetSizeMap[member.Item1].Item1), member.Item2);
                }
            }
            // This close is allowed because H5T.insert keeps its own copy of the member type, so
            // the compound stays valid without this shared handle.
            H5T.close(idTypeHdf);
            return compoundType;
        }
    }

    /** @} */
}
