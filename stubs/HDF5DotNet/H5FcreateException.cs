// Stand-in for HDF5DotNet (the old HDF5 wrapper, not served by a package registry): only the exception
// the DataManager catches around an HDF5 export.
using System;

namespace HDF5DotNet
{
    public class H5FcreateException : Exception
    {
        public H5FcreateException(string message) : base(message)
        {
        }
    }
}
