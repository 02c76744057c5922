/*
 * Reads, creates, rewrites and deletes HDF5 attributes through the HDF.PInvoke API, mapping each
 * enRawDataType to a CLR type of matching width and sign. LoadAttributesInfo walks an object's
 * attributes and turns each into an Hdf5Attribute. Fixed-length strings go to GetStringAttribute,
 * and numeric types go to MakeAttribute and GetAttributeValue. Numeric values travel as a pinned
 * one-element array, read by ReadRawAttribute and written by SetRawAttribute. Strings are written
 * as an ANSI buffer with room for a terminating zero. UpdateAttribute writes numbers in place but
 * deletes and recreates strings, because a string attribute's size is set in its type when it is
 * created.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HDF.PInvoke;
using Branelor.DataStream;


namespace Branelor.Hdf5.FileIO {
	static class Hdf5AttributeOperation {
		/// <summary>
		/// Собираем с объекта данных данные об атрибутах и складываем их в предоставленную коллекцию
		/// </summary>
		/// <param name="_attributes">Коллекция, куда надо поместить атрибуты</param>
		public static void LoadAttributesInfo(Hdf5Attributes _attributes){
			ulong countOfAttributes = 0;
			Hdf5Object parent = _attributes.Parent;

			// countOfAttributes is the start index, and HDF5 advances it as it iterates; the
			// callback returns 0 so the iteration goes on to the next attribute.
			H5A.iterate(parent.Id, H5.index_t.NAME, H5.iter_order_t.NATIVE, ref countOfAttributes,
				(long _objId, IntPtr _attributeName, ref H5A.info_t _info, IntPtr _opData) => {
					string attributeName = Marshal.PtrToStringAnsi(_attributeName);
					long attributeID = H5A.open(_objId, attributeName);
					if (attributeID > 0) {
						long attributeTypeId = H5A.get_type(attributeID);
						Hdf5DataType type = attributeTypeId.GetDataType();
						if (attributeTypeId > 0) {
							Hdf5Attribute attribute = null;
							// Fixed-length strings are reread by name through GetStringAttribute,
							// which opens its own handle; other types are read through the handle
							// already open here.
							if (type.NativeType == H5T.C_S1) {
								attribute = GetStringAttribute(parent.Id, attributeName);
							} else {
								attribute = MakeAttribute(attributeID, attributeName, type);
							}
							if (attribute != null)
								_attributes.Add(attribute);
							H5T.close(attributeTypeId);
						}
						H5A.close(attributeID);
					}
					return 0;
				}, IntPtr.Zero);
		}

		public static void DeleteAttribute(long _objectId, string _name) {
			H5A.delete(_objectId, _name);
		}

		/// <summary>
		/// The value is read now, while the caller's attribute handle is still open.
		/// </summary>
		public static Hdf5Attribute MakeAttribute(long _attributeId, string _name, Hdf5DataType _type) {
			object value = GetAttributeValue(_type, _attributeId);
			return new Hdf5Attribute(){ Id = _attributeId, Name = _name, Value = value };
		}

		public static Hdf5Attribute GetStringAttribute(long _objectId, string _name) {
			long attributeId = H5A.open(_objectId, _name);
			long typeId = H5A.get_type(attributeId);
			// For strings made by CreateRawSimpleAttribute the size counts a trailing zero, so
			// "abc" is stored in 4 bytes.
			IntPtr size = H5T.get_size(typeId);
			byte[] buffer = new byte[size.ToInt32()];
			long nativeTypeId = H5T.get_native_type(typeId, H5T.direction_t.ASCEND);
			// The buffer is pinned so the native read can fill it without the garbage collector
			// moving it.
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			H5A.read(attributeId, nativeTypeId, handle.AddrOfPinnedObject());
			handle.Free();
			H5T.close(nativeTypeId);

			// The last byte is dropped as the terminating zero, turning the 4-byte buffer of "abc"
			// back into three characters.
			string value = Encoding.ASCII.GetString(buffer, 0, buffer.Length - 1);
			Hdf5Attribute attribute = new Hdf5Attribute(){ Id = attributeId, Name = _name, Value = value };
			if (attributeId > 0) {
				H5A.close(attributeId);
			}
			if (typeId > 0) {
				H5T.close(typeId);
			}
			return attribute;
		}

		/// <summary>
		/// Добавляет атрибут со значением типа object
		/// </summary>
		/// <param name="_objectId"></param>
		/// <param name="_attributes"></param>
		/// <param name="_name"></param>
		/// <param name="_data"></param>
		public static Hdf5Attribute AddAttribute<T>(long _objectId, NamedItemList<Hdf5Attribute> _attributes, string _name, T _data){
			// A null result from a failed create leaves the collection unchanged.
			Hdf5Attribute attribute = CreateRawSimpleAttribute<T>(_objectId, _name, _data);
			if (attribute != null) {
				_attributes.Add(attribute);
			}
			return attribute;
		}

		public static Hdf5Attribute CreateRawSimpleAttribute<T>(long _objectId, string _name, T _data){
			ulong[] attr_dims = { 1 };
			Hdf5Attribute attribute = null;
			// The raw type comes from the runtime type of the value, not from T, so an object
			// argument holding an int still maps to Int32.
			enRawDataType rawDataType = _data.GetType().GetRawDataType();
			long dataspace;
			long type;
			long attributeId;
			if (rawDataType != enRawDataType.String) {
				// Predefined HDF5 types cannot be modified, so the copy is what receives the
				// little-endian byte order.
				type = H5T.copy(rawDataType.ToRawType());
				Hdf5DataType wrapperType = type.GetDataType();
				H5T.set_order(type, H5T.order_t.LE);
				dataspace = H5S.create_simple(1, attr_dims, null);
				attributeId = H5A.create(_objectId, _name, type, dataspace);
				if (attributeId > 0) {
					SetRawAttribute<T>(wrapperType, attributeId, _data);
				}
			} else {
				// The text comes from Convert.ToString; string values pass through unchanged.
				string strAsciiValues = Convert.ToString(_data);
				dataspace = H5S.create(H5S.class_t.SCALAR);
				type = H5T.copy(H5T.C_S1);
				// The string type is sized one byte past the text for the terminating zero, so
				// "abc" gives a 4-byte type.
				int strAsciiValuesLength = strAsciiValues.Length + 1;
				H5T.set_size(type, new IntPtr(strAsciiValuesLength));
				attributeId = H5A.create(_objectId, _name, type, dataspace);

				// The unmanaged ANSI copy ends with a zero byte, which fills the last byte of the
				// sized type; it is freed right after the write.
				IntPtr intPtr = Marshal.StringToHGlobalAnsi(strAsciiValues);
				H5A.write(attributeId, type, intPtr);
				Marshal.FreeHGlobal(intPtr);
			}
			H5S.close(dataspace);
			H5T.close(type);
			H5A.close(attributeId);
			// A result is built only when the attribute was created; otherwise null is returned.
			if (attributeId > 0) {
				attribute = new Hdf5Attribute(){Value = _data, Name = _name, Id = attributeId};
			}
			return attribute;
		}

		
		public static void UpdateAttribute(long _objectId, Hdf5Attribute _attribute) {
			long attributeId = H5A.open(_objectId, _attribute.Name);
			if (attributeId > 0) {
				Hdf5DataType _type = attributeId.GetAttributeDataType();

				// The stored type must equal the raw type of the value's runtime type, or
				// Hdf5TypeMismatchException is thrown; an int value for an Int64 attribute counts
				// as a mismatch.
				if (_type.Type == _attribute.Value.GetType().GetRawDataType()){
					if (_type.Type == enRawDataType.String) {
                        // A string's length is fixed in its type, so the attribute is closed,
                        // deleted and recreated with a type sized for the new text.
                        H5A.close(attributeId);
                        DeleteAttribute(_objectId, _attribute.Name);
                        Hdf5Attribute attr = CreateRawSimpleAttribute<object>(_objectId, _attribute.Name, _attribute.Value);
						if (attr != null) {
							// The caller's object takes the new attribute's Id so it refers to the
							// recreated attribute.
							_attribute.Id = attr.Id;
							_attribute.Name = attr.Name;
						}
					} else {
						// Numbers are overwritten in place because their size does not change.
						WriteRawAttribute(_type, attributeId, _attribute.Value);
					}
				}
				else {
					throw new Hdf5TypeMismatchException();
				}
				H5A.close(attributeId);
			}

		}

        public static object GetAttributeValue(Hdf5DataType _type, long _attributeId)
        {
			// Each enRawDataType is read as the CLR type of the same width and sign, and the
			// result is returned boxed; String and any other type end in
			// Hdf5UnknownDataTypeException.
			if (_type.Type == enRawDataType.Int8) {
				return ReadRawAttribute<sbyte>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.Int16) {
				return ReadRawAttribute<short>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.Int32) {
				return ReadRawAttribute<int>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.Int64) {
				return ReadRawAttribute<Int64>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.UInt8) {
				return ReadRawAttribute<byte>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.UInt16) {
				return ReadRawAttribute<UInt16>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.UInt32) {
				return ReadRawAttribute<UInt32>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.UInt64) {
				return ReadRawAttribute<UInt64>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.Single) {
				return ReadRawAttribute<float>(_type, _attributeId);
			}
			if (_type.Type == enRawDataType.Double) {
				return ReadRawAttribute<double>(_type, _attributeId);
			}
            throw new Hdf5UnknownDataTypeException();

		}

		public static void WriteRawAttribute(Hdf5DataType _type, long _attributeId, object _value) {
			// Each cast unboxes, so the value must already be boxed as exactly the matching CLR
			// type; a boxed int for an Int16 attribute throws InvalidCastException.
			if (_type.Type == enRawDataType.Int8) {
				SetRawAttribute<sbyte>(_type, _attributeId, (sbyte)_value);
				return;
			}
			if (_type.Type == enRawDataType.Int16) {
				SetRawAttribute<short>(_type, _attributeId, (short)_value);
				return;
			}
			if (_type.Type == enRawDataType.Int32) {
				SetRawAttribute<Int32>(_type, _attributeId, (Int32)_value);
				return;
			}
			if (_type.Type == enRawDataType.Int64) {
				SetRawAttribute<Int64>(_type, _attributeId, (Int64)_value);
				return;
			}
			if (_type.Type == enRawDataType.UInt8) {
				SetRawAttribute<byte>(_type, _attributeId, (byte)_value);
				return;
			}
			if (_type.Type == enRawDataType.UInt16) {
				SetRawAttribute<UInt16>(_type, _attributeId, (UInt16)_value);
				return;
			}
			if (_type.Type == enRawDataType.UInt32) {
				SetRawAttribute<UInt32>(_type, _attributeId, (UInt32)_value);
				return;
			}
			if (_type.Type == enRawDataType.UInt64) {
				SetRawAttribute<UInt64>(_type, _attributeId, (UInt64)_value);
				return;
			}
			if (_type.Type == enRawDataType.Single) {
				SetRawAttribute<float>(_type, _attributeId, (float)_value);
				return;
			}
			if (_type.Type == enRawDataType.Double) {
				SetRawAttribute<double>(_type, _attributeId, (double)_value);
				return;
			}
			throw new Hdf5UnknownDataTypeException();

		}

		/// <summary>
		/// Указанное значение записывает в атрибут с id = _attributeId
		/// </summary>
		/// <param name="_type"></param>
		/// <param name="_attributeId"></param>
		/// <param name="_value"></param>
		private static void SetRawAttribute<T>(Hdf5DataType _type, long _attributeId, T _value) {
			// A one-element array is pinned so its address stays fixed while the native write
			// reads from it; the copied native type tells HDF5 the memory layout to convert from.
			GCHandle handle = GCHandle.Alloc(new T[] { _value }, GCHandleType.Pinned);
			long typeId = H5T.copy(_type.NativeType);
			H5A.write(_attributeId, typeId, handle.AddrOfPinnedObject());
			handle.Free();
			H5T.close(typeId);
		}

		/// <summary>
		/// Извлекает значение атрибута с id = _attributeId типа T
		/// </summary>
		/// <param name="_attributeId">id атрибута в форме long</param>
		/// <typeparam name="T">Тип значения атрибута</typeparam>
		/// <returns></returns>
		private static T ReadRawAttribute<T>(Hdf5DataType _type, long _attributeId) {
			T[] nativeArray = new T[1];
			GCHandle handle = GCHandle.Alloc(nativeArray, GCHandleType.Pinned);
			// The copied native type describes the memory buffer, so HDF5 converts the stored
			// value into it; the handle is freed only after the read has filled the array.
			long typeId = H5T.copy(_type.NativeType);
			H5A.read(_attributeId, typeId, handle.AddrOfPinnedObject());
			handle.Free();
			H5T.close(typeId);
			return nativeArray[0];
		}
	}
}
