// Stand-in for the HDF.PInvoke library: the H5D (dataset) calls Branelor.Hdf5.FileIO makes.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    /// <summary>
    /// Declares only these dataset calls. HDF.PInvoke's H5D also has get_storage_size and
    /// vlen_reclaim, which code compiled against this stub cannot reach.
    /// </summary>
    public sealed class H5D
    {
        public enum layout_t { LAYOUT_ERROR = -1, COMPACT = 0, CONTIGUOUS = 1, CHUNKED = 2, VIRTUAL = 3, NLAYOUTS = 4 }

        [DllImport(H5.Lib, EntryPoint = "H5Dcreate2")]
        public static extern long create(long loc_id, string name, long type_id, long space_id, long lcpl_id = H5P.DEFAULT, long dcpl_id = H5P.DEFAULT, long dapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Dopen2")]
        public static extern long open(long loc_id, string name, long dapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Dclose")]
        public static extern int close(long dset_id);

        [DllImport(H5.Lib, EntryPoint = "H5Dget_create_plist")]
        public static extern long get_create_plist(long dset_id);

        [DllImport(H5.Lib, EntryPoint = "H5Dget_space")]
        public static extern long get_space(long dset_id);

        [DllImport(H5.Lib, EntryPoint = "H5Dget_type")]
        public static extern long get_type(long dset_id);

        [DllImport(H5.Lib, EntryPoint = "H5Dread")]
        public static extern int read(long dset_id, long mem_type_id, long mem_space_id, long file_space_id, long plist_id, IntPtr buf);

        [DllImport(H5.Lib, EntryPoint = "H5Dwrite")]
        public static extern int write(long dset_id, long mem_type_id, long mem_space_id, long file_space_id, long plist_id, IntPtr buf);

        [DllImport(H5.Lib, EntryPoint = "H5Dset_extent")]
        public static extern int set_extent(long dset_id, ulong[] size);
    }
}
