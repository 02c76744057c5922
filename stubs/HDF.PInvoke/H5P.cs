// Stand-in for the HDF.PInvoke library: the H5P (property list) calls and classes Branelor.Hdf5.FileIO uses.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HDF.PInvoke
{
    /// <summary>
    /// Exposes only three property list classes and a few setters and getters. HDF.PInvoke's H5P
    /// also has GROUP_CREATE, FILE_CREATE and set_layout, for example.
    /// </summary>
    public sealed class H5P
    {
        public const long DEFAULT = 0;

        public static readonly long DATASET_CREATE = H5.Global("H5P_CLS_DATASET_CREATE_ID_g");
        public static readonly long FILE_ACCESS = H5.Global("H5P_CLS_FILE_ACCESS_ID_g");
        public static readonly long LINK_CREATE = H5.Global("H5P_CLS_LINK_CREATE_ID_g");

        [DllImport(H5.Lib, EntryPoint = "H5Pcreate")]
        public static extern long create(long cls_id);

        [DllImport(H5.Lib, EntryPoint = "H5Pclose")]
        public static extern int close(long plist);

        [DllImport(H5.Lib, EntryPoint = "H5Pget_chunk")]
        public static extern int get_chunk(long plist_id, int max_ndims, ulong[] dims);

        [DllImport(H5.Lib, EntryPoint = "H5Pget_filter2")]
        public static extern int get_filter2(long plist_id, uint idx, ref uint flags, ref IntPtr cd_nelmts, uint[] cd_values, IntPtr namelen, StringBuilder name, ref uint filter_config);

        [DllImport(H5.Lib, EntryPoint = "H5Pget_layout")]
        public static extern H5D.layout_t get_layout(long plist_id);

        [DllImport(H5.Lib, EntryPoint = "H5Pget_nfilters")]
        public static extern int get_nfilters(long plist_id);

        [DllImport(H5.Lib, EntryPoint = "H5Pset_char_encoding")]
        public static extern int set_char_encoding(long plist_id, H5T.cset_t encoding);

        [DllImport(H5.Lib, EntryPoint = "H5Pset_chunk")]
        public static extern int set_chunk(long plist_id, int ndims, ulong[] dims);

        [DllImport(H5.Lib, EntryPoint = "H5Pset_deflate")]
        public static extern int set_deflate(long plist_id, uint level);

        [DllImport(H5.Lib, EntryPoint = "H5Pset_elink_file_cache_size")]
        public static extern int set_elink_file_cache_size(long fapl_id, uint efc_size);

        [DllImport(H5.Lib, EntryPoint = "H5Pset_shuffle")]
        public static extern int set_shuffle(long plist_id);
    }
}
