using System;
using System.Collections.Generic;
using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// List of the HDF5 attributes stored within the <see cref="Hdf5Object"/> object.
    /// </summary>
    public class Hdf5Attributes : NamedItemList<Hdf5Attribute>
    {
        private Hdf5Object _h5object;

        /// <summary>
        /// Owner whose file id and path are used to reach the attributes on disk. Parent is another
        /// name for it.
        /// </summary>
        internal Hdf5Object HDF5Object
        {
            get { return _h5object; }
            private set { _h5object = value; }
        }

        internal Hdf5Object Parent
        {
            get { return HDF5Object; }
        }

        internal Hdf5Attributes(Hdf5Object obj)
        {
            HDF5Object = obj;
        }

        /// <summary>
        /// Checks if the attribute with the given name exists.
        /// </summary>
        /// <param name="name">Attribute name.</param>
        /// <returns>True if the attribute exists, false otherwise</returns>
        public bool Exists(string name)
        {
            // Checks only the in-memory list, with ordinal case-sensitive name comparison. It does
            // not query the file.
            foreach (var attrib in this)
            {
                if (attrib.Name == name) 
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds attribute with the given name to the <see cref="Hdf5Object"/> object.
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute value</param>
        /// <returns></returns>
        public Hdf5Attribute Add<T>(string name, T value)
        {
            // Duplicate names throw before the file is touched.
            if (Exists(name))
            {
                throw new Hdf5AttributeAlreadyExistException();
            }
           
            Hdf5Attribute attribute = null;

            // When the owner is the file itself, its id is used directly. Any other object is
            // reopened by path from the file id for this call and closed right after.
            if (HDF5Object.ID.Equals(HDF5Object.FileID))
            {
                attribute = Hdf5AttributeHelpers.Add<T>(HDF5Object.ID, this, name, value);
            }
            else
            {
                long objectID = H5O.open(HDF5Object.FileID, HDF5Object.Path.FullPath, H5P.DEFAULT);
                // If the object cannot be opened, nothing is written and Add returns null.
                if (objectID > 0)
                {
                    attribute = Hdf5AttributeHelpers.Add<T>(objectID, this, name, value);		

                    H5O.close(objectID);
                }
            }
		
            return attribute;
        }

        /// <summary>
        /// Updates attribute.
        /// </summary>
        /// <param name="attribute"></param>
        public void Update(Hdf5Attribute attribute)
        {
            // Same file-versus-object rule as Add. A failed open leaves the file unchanged without
            // signalling it.
            if (HDF5Object.ID.Equals(HDF5Object.FileID))
            {
                Hdf5AttributeHelpers.Update(HDF5Object.ID, attribute);
            }
            else
            {
                long objectID = H5O.open(HDF5Object.FileID, HDF5Object.Path.FullPath, H5P.DEFAULT);
                if (objectID > 0)
                {
                    Hdf5AttributeHelpers.Update(objectID, attribute);

                    H5O.close(objectID);
                }
            }
        }

        /// <summary>
        /// Deletes given attribute.
        /// </summary>
        /// <param name="attribute">Attribute to be removed</param>
        public void Delete(Hdf5Attribute attribute)
        {
            if (HDF5Object.ID.Equals(HDF5Object.FileID))
            {
                Hdf5AttributeHelpers.Delete(HDF5Object.ID, attribute.Name);
            }
            else
            {
                long objectID = H5O.open(HDF5Object.FileID, HDF5Object.Path.FullPath, H5P.DEFAULT);
                if (objectID > 0)
                {
                    Hdf5AttributeHelpers.Delete(objectID, attribute.Name);

                    H5O.close(objectID);
                }
            }
            
            // Runs even when the object could not be opened, so the list can lose an attribute the
            // file still holds.
            Remove(attribute);
        }
    }
}
