// Stand-in for the HDF.PInvoke library: the H5L (link) calls Branelor.Hdf5.FileIO makes.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    /// <summary>
    /// Only these link calls. HDF.PInvoke's H5L also offers create_soft, create_hard and move,
    /// which code built against this stub cannot use.
    /// </summary>
    public sealed class H5L
    {
        public enum type_t { ERROR = -1, HARD = 0, SOFT = 1, EXTERNAL = 64, MAX = 255 }

        [StructLayout(LayoutKind.Sequential)]
        public struct info_t
        {
            public type_t type;
            [MarshalAs(UnmanagedType.U1)] public bool corder_valid;
            public long corder;
            public H5T.cset_t cset;
            public union u;

            [StructLayout(LayoutKind.Explicit)]
            public struct union
            {
                [FieldOffset(0)] public ulong address;
                [FieldOffset(0)] public IntPtr val_size;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int iterate_t(long group, IntPtr name, ref info_t info, IntPtr op_data);

        [DllImport(H5.Lib, EntryPoint = "H5Literate")]
        public static extern int iterate(long grp_id, H5.index_t idx_type, H5.iter_order_t order, ref ulong idx, iterate_t op, IntPtr op_data);

        [DllImport(H5.Lib, EntryPoint = "H5Lexists")]
        public static extern int exists(long loc_id, string name, long lapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Ldelete")]
        public static extern int delete(long loc_id, string name, long lapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Lget_info")]
        public static extern int get_info(long loc_id, string name, ref info_t linfo, long lapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Lget_val")]
        public static extern int get_val(long loc_id, string name, IntPtr buf, IntPtr size, long lapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Lcreate_external")]
        public static extern int create_external(string file_name, string obj_name, long link_loc_id, string link_name, long lcpl_id = H5P.DEFAULT, long lapl_id = H5P.DEFAULT);
    }
}
