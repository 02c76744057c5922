// The DataManager names the HDF5 filter classes of Branelor.Hdf5.FileIO by other names: these aliases join them.
global using H5FilterPipelineFactory = Branelor.Hdf5.FileIO.FilterPipelineFactory;
global using H5Filter = Branelor.Hdf5.FileIO.Filter;
global using GzipFilter = Branelor.Hdf5.FileIO.GzipFilter;
global using ShufflingFilter = Branelor.Hdf5.FileIO.ShufflingFilter;
global using ObjectCloner = Branelor.Hdf5.FileIO.ObjectCloner;
