/*
 * Carries one chunk's flat element array plus its per-axis extents; Rank is the number of axes.
 */
namespace Branelor.Hdf5.FileIO
{
    public class DatasetPacket<T>
    {
        public ulong[] Dims;
        public T[] Data;
        public int Rank { get { return this.Dims.Length; } }
        public DatasetPacket(T[] data, ulong[] dims)
        {
            this.Data = data;
            this.Dims = dims;
        }
    }
}
