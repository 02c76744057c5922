// Stand-in for the HDF.PInvoke library: the H5S (dataspace) calls Branelor.Hdf5.FileIO makes.
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    public sealed class H5S
    {
        public enum class_t { NO_CLASS = -1, SCALAR = 0, SIMPLE = 1, NULL = 2 }

        public enum seloper_t { NOOP = -1, SET = 0, OR = 1, AND = 2, XOR = 3, NOTB = 4, NOTA = 5, APPEND = 6, PREPEND = 7, INVALID = 8 }

        [DllImport(H5.Lib, EntryPoint = "H5Screate")]
        public static extern long create(class_t type);

        [DllImport(H5.Lib, EntryPoint = "H5Screate_simple")]
        public static extern long create_simple(int rank, ulong[] dims, ulong[] maxdims);

        [DllImport(H5.Lib, EntryPoint = "H5Sclose")]
        public static extern int close(long space_id);

        [DllImport(H5.Lib, EntryPoint = "H5Sget_simple_extent_dims")]
        public static extern int get_simple_extent_dims(long space_id, ulong[] dims, ulong[] maxdims);

        [DllImport(H5.Lib, EntryPoint = "H5Sget_simple_extent_ndims")]
        public static extern int get_simple_extent_ndims(long space_id);

        [DllImport(H5.Lib, EntryPoint = "H5Sselect_hyperslab")]
        public static extern int select_hyperslab(long space_id, seloper_t op, ulong[] start, ulong[] stride, ulong[] count, ulong[] block);
    }
}
