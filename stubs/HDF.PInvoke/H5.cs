// Stand-in for the HDF.PInvoke library (HDF Group's .NET bindings): class H5 and the library loader,
// bound to Debian's HDF5 1.10 runtime libhdf5_serial.so.103 (package libhdf5-103-1). hid_t = long.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    public sealed class H5
    {
        internal const string Lib = "libhdf5_serial.so.103";

        public enum index_t { UNKNOWN = -1, NAME = 0, CRT_ORDER = 1, N = 2 }

        public enum iter_order_t { UNKNOWN = -1, INC = 0, DEC = 1, NATIVE = 2, N = 3 }

        [DllImport(Lib, EntryPoint = "H5open")]
        public static extern int open();

        static IntPtr handle;

        /// <summary>Value of a global id variable (H5T_*_g, H5P_*_g); only valid after H5open.</summary>
        internal static long Global(string name)
        {
            if (handle == IntPtr.Zero)
            {
                open();
                handle = NativeLibrary.Load(Lib);
            }
            return Marshal.ReadInt64(NativeLibrary.GetExport(handle, name));
        }
    }
}
