/*
 * Flushes buffered data of the whole HDF5 file reached through an id.
 */
using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO {
    public static class FileHelper {
        public static void FlushToFile(long _fileId) {
            H5F.flush(_fileId, H5F.scope_t.GLOBAL);
        }


    }
}
