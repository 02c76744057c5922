// Stand-in for the HDF.PInvoke library: the H5T (datatype) calls and predefined types Branelor.Hdf5.FileIO uses.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    public sealed class H5T
    {
        public enum class_t { NO_CLASS = -1, INTEGER = 0, FLOAT = 1, TIME = 2, STRING = 3, BITFIELD = 4, OPAQUE = 5, COMPOUND = 6, REFERENCE = 7, ENUM = 8, VLEN = 9, ARRAY = 10, NCLASSES }

        public enum order_t { ERROR = -1, LE = 0, BE = 1, VAX = 2, MIXED = 3, NONE = 4 }

        public enum sign_t { ERROR = -1, NONE = 0, SGN_2 = 1, NSGN = 2 }

        public enum cset_t { ERROR = -1, ASCII = 0, UTF8 = 1 }

        public enum direction_t { DEFAULT = 0, ASCEND = 1, DESCEND = 2 }

        public static readonly IntPtr VARIABLE = new IntPtr(-1);

        /// <summary>
        /// These type ids are read once, when H5T is initialised, and then kept. In HDF.PInvoke
        /// they are properties that look the id up in the loaded library each time they are read.
        /// </summary>
        public static readonly long C_S1 = H5.Global("H5T_C_S1_g");
        public static readonly long NATIVE_INT8 = H5.Global("H5T_NATIVE_INT8_g");
        public static readonly long NATIVE_INT16 = H5.Global("H5T_NATIVE_INT16_g");
        public static readonly long NATIVE_INT32 = H5.Global("H5T_NATIVE_INT32_g");
        public static readonly long NATIVE_INT64 = H5.Global("H5T_NATIVE_INT64_g");
        public static readonly long NATIVE_UINT8 = H5.Global("H5T_NATIVE_UINT8_g");
        public static readonly long NATIVE_UINT16 = H5.Global("H5T_NATIVE_UINT16_g");
        public static readonly long NATIVE_UINT32 = H5.Global("H5T_NATIVE_UINT32_g");
        public static readonly long NATIVE_UINT64 = H5.Global("H5T_NATIVE_UINT64_g");
        public static readonly long NATIVE_FLOAT = H5.Global("H5T_NATIVE_FLOAT_g");
        public static readonly long NATIVE_DOUBLE = H5.Global("H5T_NATIVE_DOUBLE_g");

        [DllImport(H5.Lib, EntryPoint = "H5Tclose")]
        public static extern int close(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tcopy")]
        public static extern long copy(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tcreate")]
        public static extern long create(class_t type, IntPtr size);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_class")]
        public static extern class_t get_class(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_member_name")]
        public static extern IntPtr get_member_name(long type_id, uint membno);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_member_type")]
        public static extern long get_member_type(long type_id, uint membno);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_native_type")]
        public static extern long get_native_type(long type_id, direction_t direction);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_nmembers")]
        public static extern int get_nmembers(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_order")]
        public static extern order_t get_order(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_sign")]
        public static extern sign_t get_sign(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tget_size")]
        public static extern IntPtr get_size(long type_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tinsert")]
        public static extern int insert(long parent_id, string name, IntPtr offset, long member_id);

        [DllImport(H5.Lib, EntryPoint = "H5Tset_order")]
        public static extern int set_order(long type_id, order_t order);

        [DllImport(H5.Lib, EntryPoint = "H5Tset_size")]
        public static extern int set_size(long type_id, IntPtr size);
    }
}
