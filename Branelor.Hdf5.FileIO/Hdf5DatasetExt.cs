/*
 * Wraps an existing HDF5 dataset id together with its parent id and full path, then opens it.
 */
using System.Runtime.CompilerServices;
using Branelor.DataStream;

using HDF.PInvoke;

namespace Branelor.Hdf5.FileIO {
	static class Hdf5DatasetExt {
		public static Hdf5Dataset OpenExistedDataset(long _parentId, long _datasetId, string _fullName){
			Hdf5Dataset dataset = new Hdf5Dataset(_parentId, _datasetId, _fullName);
			dataset.Open();
			return dataset;
		}
	}
}
