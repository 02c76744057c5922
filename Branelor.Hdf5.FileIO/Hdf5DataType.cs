/*
 * Holds the description of one HDF5 datatype as plain settable properties: type handles, class,
 * kind, size, byte order and, for compound types, a list of member descriptions that each carry a
 * member name. It makes no HDF5 calls itself.
 */
using Branelor.DataStream;
using System.Collections.Generic;

namespace Branelor.Hdf5.FileIO
{
    public class Hdf5DataType
    {
        long _type;
        internal long TypeId { get { return _type; } set { _type = value; } }
        /// <summary>
        /// An alias that reads and writes the same field as TypeId.
        /// </summary>
        internal long InternalDataType { get { return TypeId; } set { TypeId = value; } }

        long _nativeType;
        internal long NativeType { get { return _nativeType; } set { _nativeType = value; } }

        enRawDataTypeClass _class;
        public enRawDataTypeClass Class { get { return _class; } set { _class = value; } }

        long _supertype;
        internal long SuperTypeId { get { return _supertype; } set { _supertype = value; } }

        enRawDataType _datatype;
        public enRawDataType Type { get { return _datatype; } set { _datatype = value; } }

        int _size;
        public int Size { get { return _size; } set { _size = value; } }

        Hdf5ByteOrder _byteOrder;
        public Hdf5ByteOrder ByteOrder { get { return _byteOrder; } set { _byteOrder = value; } }

        List<Hdf5DataType> _compoundTypes;
        public List<Hdf5DataType> CompoundTypes { get { return _compoundTypes; } set { _compoundTypes = value; } }

        string _compoundname;
        public string CompoundMemberName { get { return _compoundname; } set { _compoundname = value; } }
         /// <summary>
         /// Sentinel defaults (-1 handles and size, Undefined, NOTHING, None) mark a description
         /// that has not been filled yet. The compound list starts empty rather than null, so
         /// callers can iterate it without a null check.
         /// </summary>
         public Hdf5DataType ()
            { TypeId = -1;
              Class = enRawDataTypeClass.Undefined;
              SuperTypeId = -1;
              Type = enRawDataType.NOTHING;
              Size = -1;
              ByteOrder = Hdf5ByteOrder.None;
              CompoundTypes = new List<Hdf5DataType>();
              CompoundMemberName = "";
            }
    }
}
