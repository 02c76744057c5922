// Stand-in for the HDF.PInvoke library: the H5O (object) calls Branelor.Hdf5.FileIO makes.
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    public sealed class H5O
    {
        public enum type_t { UNKNOWN = -1, GROUP = 0, DATASET = 1, NAMED_DATATYPE = 2, NTYPES = 3 }

        /// <summary>HDF5 1.10 H5O_info_t (160 bytes on LP64); only the object type is used.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 160)]
        public struct info_t
        {
            [FieldOffset(16)] public type_t type;
        }

        [DllImport(H5.Lib, EntryPoint = "H5Oopen")]
        public static extern long open(long loc_id, string name, long lapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Oclose")]
        public static extern int close(long object_id);

        [DllImport(H5.Lib, EntryPoint = "H5Oget_info_by_name")]
        public static extern int get_info_by_name(long loc_id, string name, ref info_t oinfo, long lapl_id = H5P.DEFAULT);
    }
}
