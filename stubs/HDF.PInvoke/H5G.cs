// Stand-in for the HDF.PInvoke library: the H5G (group) calls Branelor.Hdf5.FileIO makes.
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    /// <summary>
    /// Only create, open and close. HDF.PInvoke's H5G also has get_info.
    /// </summary>
    public sealed class H5G
    {
        [DllImport(H5.Lib, EntryPoint = "H5Gcreate2")]
        public static extern long create(long loc_id, string name, long lcpl_id = H5P.DEFAULT, long gcpl_id = H5P.DEFAULT, long gapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Gopen2")]
        public static extern long open(long loc_id, string name, long gapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Gclose")]
        public static extern int close(long group_id);
    }
}
