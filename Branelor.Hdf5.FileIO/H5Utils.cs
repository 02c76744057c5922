/*
 * Manages HDF5 external links under a parent object. CreateLink replaces an existing link of the
 * same name only if that link is external, and otherwise throws. It then creates a new external
 * link pointing at an object in another file. DeletableLink tests whether a named link exists and
 * is external, and both other methods call it first, so a non-external link is never deleted or
 * read here.
 */
using HDF.PInvoke;
using Branelor.DataStream;
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
namespace Branelor.Hdf5.FileIO
{
	static class H5Utils
    {
        public static void CreateLink(Hdf5Object parent, string linkName, string theFile, string linkObject)
            { 
               if (H5L.exists(parent.ID, linkName) > 0)
                  { if (!DeletableLink(parent, linkName))
                          throw new Hdf5LinkCreationFailedException();
                    H5L.delete(parent.ID, linkName);
                   }
                var lcpl = H5P.create(H5P.LINK_CREATE);
                // The link creation property list makes HDF5 store the new link name as UTF-8;
                // only the result of the following create call is checked.
                int ret = H5P.set_char_encoding(lcpl, H5T.cset_t.UTF8);
			    ret = H5L.create_external (theFile, linkObject, parent.ID, linkName, lcpl, H5P.DEFAULT);
			    H5P.close(lcpl);
			    if (ret < 0)
				     throw new Hdf5LinkCreationFailedException();
            }
        public static bool DeletableLink(Hdf5Object parent, string linkName) 
            { if (H5L.exists(parent.ID, linkName) > 0)
                 { H5L.info_t li = new H5L.info_t();
                   H5L.get_info(parent.ID, linkName, ref li);
                   return li.type == H5L.type_t.EXTERNAL;
				 }
			    return false;
		}
		public static string GetExternalLinkName(Hdf5Object parent, string linkName)
        {	if (!DeletableLink(parent, linkName))
                throw new Hdf5LinkAccessException(parent.Path.FullPath + linkName + " is not an external link");

			H5L.info_t linkInfo = new H5L.info_t();
            int ret = H5L.get_info(parent.ID, linkName, ref linkInfo);
            // val_size is the byte length of the whole stored link value, which sizes the buffer
            // below.
            int lenExternalLink = (int)linkInfo.u.val_size;

			Encoding enc = Encoding.UTF8;
			if (linkInfo.cset == H5T.cset_t.ASCII)
				enc = Encoding.ASCII;
			byte[] external_link = new byte[lenExternalLink];
			// The array is pinned so the native call can write into it at a fixed address; the pin
			// is released once the bytes are decoded.
			GCHandle pinned = GCHandle.Alloc(external_link, GCHandleType.Pinned);
			ret = H5L.get_val(parent.ID, linkName, pinned.AddrOfPinnedObject(), linkInfo.u.val_size);
			string fileName = enc.GetString(external_link);
			pinned.Free();
			// Splitting on the NUL character and taking the first non-empty piece skips leading
			// NULs, e.g. bytes \0 a.h5 \0 /grp \0 give "a.h5"; First throws if every piece is
			// empty.
			string[] s = fileName.Split(new char[1]);
            if (s.Length == 0)
                return null;
            return s.First(x => x.Length > 0);
        }
      }
}
