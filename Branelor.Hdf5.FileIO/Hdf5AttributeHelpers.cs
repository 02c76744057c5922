namespace Branelor.Hdf5.FileIO {
	/// <summary>
	/// The attribute operations of <see cref="Hdf5AttributeOperation"/> under the names <see cref="Hdf5Attributes"/> uses.
	/// </summary>
	static class Hdf5AttributeHelpers {
		/// <summary>
		/// Thin forwarders. _objectId must be an HDF5 object id that is already open, and the
		/// caller closes it afterwards.
		/// </summary>
		public static Hdf5Attribute Add<T>(long _objectId, NamedItemList<Hdf5Attribute> _attributes, string _name, T _data) {
			return Hdf5AttributeOperation.AddAttribute<T>(_objectId, _attributes, _name, _data);
		}

		public static void Update(long _objectId, Hdf5Attribute _attribute) {
			Hdf5AttributeOperation.UpdateAttribute(_objectId, _attribute);
		}

		public static void Delete(long _objectId, string _name) {
			Hdf5AttributeOperation.DeleteAttribute(_objectId, _name);
		}
	}
}
