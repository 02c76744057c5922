/*
 * Opens, creates and closes an HDF5 file and exposes its root as collections of groups, datasets
 * and attributes. Open checks that the file exists, opens it with an external-link file cache of
 * two, and builds the root path "/" and the three collections. It then loads attribute info and
 * reads the Branelor identifier when all four identifier attributes are present. Create makes or
 * truncates a file, reopens it read-write and writes the identifier into it. Close closes every
 * open datatype, attribute, dataset and group handle in the file, then clears the link cache and
 * closes the file handles; ID 0 marks a closed object, so later Close or Dispose calls do nothing.
 */
using HDF.PInvoke;
using System;
using System.IO;

namespace Branelor.Hdf5.FileIO
{
    public class Hdf5File : Hdf5Object, IDisposable, IHasAttributes, IHasDatasets, IHasGroups
    {
        /// <summary>
        /// Values are the HDF5 read-only and read-write flags; Open casts them to uint for
        /// H5F.open.
        /// </summary>
        public enum enFileOpenAccess : int
		{  ReadOnly = (int)H5F.ACC_RDONLY,
		   ReadWrite = (int)H5F.ACC_RDWR
        }
        /// <summary>
        /// Opens the file read-only only for the check and closes it again; a missing file throws
        /// Hdf5FileNotFoundException from Open.
        /// </summary>
        public static bool HasBranelorIdentifier (string fileName)
		{   Hdf5File file = new Hdf5File ();
            file.Open (fileName, enFileOpenAccess.ReadOnly);
            bool retValue = file.HasBranelorIdentifier ();
            file.Close ();
            return retValue;
        }
        Identifier _branelorId;
        public Identifier BranelorID { get { return _branelorId; } internal set { _branelorId = value; } }

        Hdf5Attributes _attributes;
        public Hdf5Attributes Attributes { get { return _attributes; } private set { _attributes = value; } }

        Hdf5Groups _groups;
        public Hdf5Groups Groups { get { return _groups; } internal set { _groups = value; } }

        Hdf5Datasets _datasets;
        public Hdf5Datasets Datasets { get { return _datasets; } internal set { _datasets = value; } }

        string _fileName;
        public string FileName { get { return _fileName; } private set { _fileName = value; } }

        public const string AttributeTypeVersion = NAMEOF.Version;
        public const string AttributeEntityID = CommonHdf5Constants.InfoFrameID;
        public const string AttributeEntityStreamID = Constants.DataChunkID;

        /// <summary>
        /// True only when all four identifier attributes exist; it relies on Attributes having been
        /// loaded, as Open does first.
        /// </summary>
        public bool HasBranelorIdentifier()
        {   if (Attributes.Exists (Constants.dsa_TypeString))
		      { if (Attributes.Exists (Constants.dsa_TypeGuid))
		            { if (Attributes.Exists (Constants.dsa_InstanceString))
		                  { if (Attributes.Exists (Constants.dsa_InstanceGuid))
		                        return true;
                          }
                    }
              }
            return false;
        }
		public static Hdf5File Create (string filename, Identifier fileID)
		{   long fileId = H5F.create (filename, H5F.ACC_TRUNC, H5P.DEFAULT, H5P.DEFAULT);
            // The fresh handle is closed and the file reopened through Open, so the path, the
            // collections and the attribute info are set up before the identifier is written.
            if (fileId > 0)
			     { H5F.close (fileId);
                   Hdf5File theFile = new Hdf5File ();
                   theFile.Open (filename, enFileOpenAccess.ReadWrite);
                   fileID.Write (theFile);
		           return theFile;
                 }
            throw new Exception ("Unable to create Hdf5 file: " + filename);           
        }

        public Hdf5File ()
            { BranelorID = new Identifier ();
            }
        public Identifier Open (string filename, enFileOpenAccess access)
		{   if (!File.Exists (filename))
            	{ throw new Hdf5FileNotFoundException ();
                }
            // Builds a file access property list that caps the cache of files opened through
            // external links at two; it is closed once H5F.open has used it.
            long fileSettingsToUse = H5P.create (H5P.FILE_ACCESS);                        
            int ret = H5P.set_elink_file_cache_size (fileSettingsToUse, 2);
			long fileId = H5F.open (filename, (uint)access, fileSettingsToUse);
			// ID is assigned before the check so that the failure branch can reset it to 0.
			ID = fileId;
			H5P.close (fileSettingsToUse);
			if (ID > 0)
			{   FileName = filename;
				FileID = ID;
				Path = new Hdf5Path ("/");
				Groups = new Hdf5Groups (this);
				Datasets = new Hdf5Datasets (this);
				Attributes = new Hdf5Attributes (this);
				// Attribute info must be loaded before HasBranelorIdentifier, which queries it.
				Hdf5AttributeOperation.LoadAttributesInfo (Attributes);
                if (HasBranelorIdentifier ())
                    BranelorID.Read (this);
			}
			else
			{   ID = 0;
				throw new Hdf5UnknownException ();
			}
			// Returns the instance created in the constructor, which is filled only when the
			// identifier attributes exist.
			return BranelorID;
		}
        /// <summary>
        /// Requires an open file (FileID above 0); it reloads the root's attribute info and then
        /// its links.
        /// </summary>
        public void LoadHdf5Objects()
		{   if (FileID <= 0)
			   { throw new Hdf5UnknownException();
               }
			Hdf5AttributeOperation.LoadAttributesInfo (Attributes);
            Hdf5GroupExt.LoadLinksInfo (ID, this);
        }
        public void Close()
        {   if (ID == 0)
				   { return; 
				   }
           	// The count includes the file handle itself, so a count above one means other objects
           	// in the file are still open.
           	IntPtr oCount = H5F.get_obj_count (ID, H5F.OBJ_ALL);
			
			// remove all HDF5 dependencies from the file before closing it
            // otherwise the C++ HDF5 library takes advantage of the object already being closed.
			// this might be a problem when multiple files are opened but at least for HDF5 this 
			// also means that multiple opens of the same file will return the same file handle
			if (((int)oCount) > 1)
				{ IntPtr typeCount = H5F.get_obj_count (ID, H5F.OBJ_DATATYPE);
				  if (((int)typeCount) > 0)
				     { long[] objectsTypeIds = new long[(int)typeCount];
					   // The id array is sized from the count just taken, so get_obj_ids fills
					   // exactly that many slots.
					   GetObjIds (ID, H5F.OBJ_DATATYPE, typeCount, objectsTypeIds);
					   foreach (long t in objectsTypeIds)
						       { H5T.close (t);
                               }
				     }
				  IntPtr attrCount = H5F.get_obj_count (ID, H5F.OBJ_ATTR);
				  if (((int)attrCount) > 0)
					  {   long[] objAttrIds = new long[(int)attrCount];
						  GetObjIds (ID, H5F.OBJ_ATTR, attrCount, objAttrIds);
						  foreach (long t in objAttrIds)
							      { H5A.close (t);
                                  }
					  }
				  IntPtr dataSetCount = H5F.get_obj_count (ID, H5F.OBJ_DATASET);
				  if (((int)dataSetCount) > 0)
					  {	 long[] objectIds = new long[(int)dataSetCount];
					     GetObjIds (ID, H5F.OBJ_DATASET, dataSetCount, objectIds);
					     foreach (long t in objectIds)
						         { H5D.close (t);
                                 }
				      }
				  IntPtr groupCount = H5F.get_obj_count (ID, H5F.OBJ_GROUP);
				  if (((int)groupCount) > 0)
					  { long[] objectIds = new long[(int)groupCount];
					    GetObjIds (ID, H5F.OBJ_GROUP, groupCount, objectIds);
					    foreach (long t in objectIds)
						        { H5G.close (t);
                                }
				     }
				}
			// close file and check to see if any items are left open
			H5F.clear_elink_file_cache(ID);
            
            // Every file handle counted for this file, including ID itself, is closed here.
            IntPtr fileCount = H5F.get_obj_count (ID, H5F.OBJ_FILE);
			if (((int)fileCount) > 0)
				{ long[] objectIds = new long[(int)fileCount];
					GetObjIds (ID, H5F.OBJ_FILE, fileCount, objectIds);
					foreach (long t in objectIds)
						 { H5F.close (t);
                         }
				}
            // Resetting ID to 0 is what makes later Close and Dispose calls return at once.
            ID = 0;
        }
		/// <summary>
		/// Pins the array so the native call can write the handles into it; finally frees the pin
		/// even if the call throws.
		/// </summary>
		private static void GetObjIds (long fileId, uint types, IntPtr count, long[] ids)
		{   System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc (ids, System.Runtime.InteropServices.GCHandleType.Pinned);
			try
			{   H5F.get_obj_ids (fileId, types, count, handle.AddrOfPinnedObject ());
			}
			finally
			{   handle.Free ();
			}
		}
		/// <summary>
		/// Closes only an open file, so disposing twice or after Close is harmless.
		/// </summary>
		public void Dispose ()
		{  if (ID != 0)
						   Close ();
		}
    }
}
