// Stand-in for the HDF.PInvoke library: the H5F (file) calls and constants Branelor.Hdf5.FileIO uses.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    public sealed class H5F
    {
        /// <summary>
        /// Only three access flags are defined here. HDF.PInvoke's H5F also defines ACC_EXCL and
        /// ACC_CREAT, plus calls such as get_name.
        /// </summary>
        public const uint ACC_RDONLY = 0x0000;
        public const uint ACC_RDWR = 0x0001;
        public const uint ACC_TRUNC = 0x0002;

        public const uint OBJ_FILE = 0x0001;
        public const uint OBJ_DATASET = 0x0002;
        public const uint OBJ_GROUP = 0x0004;
        public const uint OBJ_DATATYPE = 0x0008;
        public const uint OBJ_ATTR = 0x0010;
        public const uint OBJ_ALL = OBJ_FILE | OBJ_DATASET | OBJ_GROUP | OBJ_DATATYPE | OBJ_ATTR;

        public enum scope_t { LOCAL = 0, GLOBAL = 1 }

        [DllImport(H5.Lib, EntryPoint = "H5Fcreate")]
        public static extern long create(string filename, uint flags, long create_plist = H5P.DEFAULT, long access_plist = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Fopen")]
        public static extern long open(string filename, uint flags, long plist = H5P.DEFAULT);

        [DllImport(H5.Lib, EntryPoint = "H5Fclose")]
        public static extern int close(long file_id);

        [DllImport(H5.Lib, EntryPoint = "H5Fflush")]
        public static extern int flush(long object_id, scope_t scope);

        [DllImport(H5.Lib, EntryPoint = "H5Fget_obj_count")]
        public static extern IntPtr get_obj_count(long file_id, uint types);

        [DllImport(H5.Lib, EntryPoint = "H5Fget_obj_ids")]
        public static extern IntPtr get_obj_ids(long file_id, uint types, IntPtr max_objs, IntPtr obj_id_list);

        [DllImport(H5.Lib, EntryPoint = "H5Fclear_elink_file_cache")]
        public static extern int clear_elink_file_cache(long file_id);
    }
}
