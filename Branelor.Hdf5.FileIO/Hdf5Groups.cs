/*
 * A list of child groups bound to one parent object; Add hands creation to
 * Hdf5GroupExt.AppendNewGroup, passing the parent's file handle and path.
 */
using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO
{
    public class Hdf5Groups : NamedItemList<Hdf5Group>
    {
		Hdf5Object _parent;
		internal Hdf5Object Parent { get { return _parent; } private set { _parent = value; } }

        internal Hdf5Groups (Hdf5Object parent)
             { this.Parent = parent; 
             }
        public Hdf5Group Add (string _name)        
             { return Hdf5GroupExt.AppendNewGroup (this, Parent.FileID, Parent.Path, _name);	           
             }
    }
}
