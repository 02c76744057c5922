using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO
{
	/// <summary>
	/// External links between files (see <see cref="H5Utils"/>).
	/// </summary>
	static class Hdf5Links
    {
        public static void CreateExternalLink(Hdf5Object linkLocation, string linkName, string fileName, string linkTargetPath)
            { H5Utils.CreateLink (linkLocation, linkName, fileName, linkTargetPath);
            }
    }

	/// <summary>
	/// Looks up links of an HDF5 object by name.
	/// </summary>
	static class BranelorHdf5Path
    {
        /// <summary>
        /// H5L.exists returns a negative value on error, so only a positive result counts as
        /// existing.
        /// </summary>
        public static bool LinkExists(Hdf5Object parent, string linkName)
            { return H5L.exists (parent.ID, linkName) > 0;
            }
        /// <summary>
        /// The file an external link points to; throws <see cref="Hdf5LinkAccessException"/> for other links.
        /// </summary>
        public static string GetTargetPathOrLinkPath(Hdf5Object parent, string linkName)
            { return H5Utils.GetExternalLinkName (parent, linkName);
            }
    }
}
