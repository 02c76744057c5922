namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Class to wrap HDF5 attribute.
    /// </summary>
    public class Hdf5Attribute : Hdf5Object, IHasName
    {
        /// <summary>
        /// Creates new instance of the <see cref="Hdf5Attribute"/> class.
        /// </summary>
        public Hdf5Attribute()
        { 
        }

        private string _name;

        /// <summary>
        /// Name of the attribute
        /// </summary>
        public string Name
        {
            get { return _name; }
            // Stored unchanged without validation, including null or empty names.
            set { _name = value; }
        }

        private object _value;

        /// <summary>
        /// Value of the attribute. 
        /// </summary>
        public object Value
        {
            get { return _value; }
            // Stored as given with no type check, so any object or null is accepted.
            set { _value = value; }
        }
    }
}
