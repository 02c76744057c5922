// Stand-in for the HDF.PInvoke library: the H5A (attribute) calls Branelor.Hdf5.FileIO makes.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    /// <summary>
    /// Declares only eight attribute calls. HDF.PInvoke's H5A also has exists and get_name, among
    /// others, which code built against this stub cannot call.
    /// </summary>
    public sealed class H5A
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct info_t
        {
            [MarshalAs(UnmanagedType.U1)] public bool corder_valid;
            public uint corder;
            public H5T.cset_t cset;
            public ulong data_size;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int operator_t(long location_id, IntPtr attr_name, ref info_t ainfo, IntPtr op_data);

        [DllImport(H5.Lib, EntryPoint = "H5Aiterate2")]
        public static extern int iterate(long obj_id, H5.index_t idx_type, H5.iter_order_t order, ref ulong n, operator_t op, IntPtr op_data);

        [DllImport(H5.Lib, EntryPoint = "H5Aopen")]
        public static extern long open(long obj_id, string attr_name, long aapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Acreate2")]
        public static extern long create(long loc_id, string attr_name, long type_id, long space_id, long acpl_id = H5P.DEFAULT, long aapl_id = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Aget_type")]
        public static extern long get_type(long attr_id);

        [DllImport(H5.Lib, EntryPoint = "H5Aclose")]
        public static extern int close(long attr_id);

        [DllImport(H5.Lib, EntryPoint = "H5Adelete")]
        public static extern int delete(long loc_id, string name);

        [DllImport(H5.Lib, EntryPoint = "H5Aread")]
        public static extern int read(long attr_id, long type_id, IntPtr buf);

        [DllImport(H5.Lib, EntryPoint = "H5Awrite")]
        public static extern int write(long attr_id, long mem_type_id, IntPtr buf);
    }
}
