/*
 * Represents an opened HDF5 group. The constructor records the handles, takes the name from the
 * last path segment, creates empty child collections and loads the group's attribute info straight
 * away. Child groups and datasets are filled only when LoadHdf5Objects, or its alias
 * LoadLinksInfo, is called.
 */
namespace Branelor.Hdf5.FileIO 
{
	public class Hdf5Group : Hdf5Object, IHasAttributes, IHasDatasets, IHasGroups, IHasName
    { string _name;
	  Hdf5Groups _groups;
	  Hdf5Datasets _datasets;
	  Hdf5Attributes _attributes;

	  internal Hdf5Group (long parentId, long id, string fullPath)
	     {  FileID = parentId; 
            ID = id;
			Path = new Hdf5Path (fullPath);
            Name = Path.Name;
			Groups = new Hdf5Groups (this);
			Datasets = new Hdf5Datasets (this);
			// The attributes collection must exist before LoadAttributesInfo fills it.
			Attributes = new Hdf5Attributes (this);
            Hdf5AttributeOperation.LoadAttributesInfo (Attributes);
         }	
      public string Name { get { return _name; } set { _name = value; } }
	  public Hdf5Groups Groups { get { return _groups; } set { _groups = value; } }
      public Hdf5Datasets Datasets { get { return _datasets; } set { _datasets = value; } }
      public Hdf5Attributes Attributes { get { return _attributes; } private set { _attributes = value; } }

      internal void LoadHdf5Objects()
	     {	Hdf5GroupExt.LoadLinksInfo (FileID, this);
         }
      internal void LoadLinksInfo()
	     {	LoadHdf5Objects ();
         }
    }
}
