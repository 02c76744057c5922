/*
 * Reads the shape of a dataset's dataspace. Open takes the space handle from a dataset and fills
 * Rank, Dims and MaxDims, and Close releases that handle. Open must come before Items or Close,
 * since until then Dims is null and SpaceId is -1. GetFromH5Dataset, CloseLocal and FileSpaceId
 * are plain aliases.
 */
using HDF.PInvoke;
using System;

namespace Branelor.Hdf5.FileIO
{
	public class Hdf5Dataspace
    {
		long _spaceId;
		internal long SpaceId { get { return _spaceId; } private set { _spaceId = value; } }

		int _rank;
		public int Rank { get { return _rank; } private set { _rank = value; } }

		ulong[] _dims;
		public ulong[] Dims { get { return _dims; } private set { _dims = value; } }

		ulong[] _maxdims;
		public ulong[] MaxDims { get { return _maxdims; } private set { _maxdims = value; } }

		/// <summary>
		/// Multiplies the extents for rank 1 to 3, e.g. Dims {4,5,6} gives 120; any other rank,
		/// including a scalar's 0, throws.
		/// </summary>
		public ulong Items
		{ get
			{ switch (Dims.Length)
			  { case 1: return Dims[0];
				case 2: return Dims[0] * Dims[1];
				case 3: return Dims[0] * Dims[1] * Dims[2];
				default: throw new Exception ();
              }
			}
        }
		public Hdf5Dataspace ()
		    { SpaceId = -1;
		      Rank = -1;
		    }
		internal void Open (long datasetId)
		    { SpaceId = H5D.get_space (datasetId);
		      Rank = H5S.get_simple_extent_ndims (SpaceId);
		      // Both arrays are sized to the rank before the native call fills them.
		      Dims = new ulong[Rank];
		      MaxDims = new ulong[Rank];
		      H5S.get_simple_extent_dims (SpaceId, Dims, MaxDims);
            }
        internal void Close()
		    { H5S.close (SpaceId);
            }
        internal long FileSpaceId { get { return SpaceId; } }
        internal void GetFromH5Dataset (long datasetId)
		    { Open (datasetId);
            }
        internal void CloseLocal ()
		    { Close ();
            }
    }
}
