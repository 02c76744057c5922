namespace Branelor.Hdf5.FileIO {

    public static class PathHelper {

        /// <summary>
        /// Создает объект пути, который получается объединением объектов пути с используемым разделителем |/|
        /// </summary>
        /// <param name="_path">Базовый путь</param>
        /// <param name="_childName">Имя, которое или дополняет путь, или создает новый</param>
        /// <returns>Путь, полученный совмещением двух путей</returns>
        public static Hdf5Path Append(this Hdf5Path _path, string _childName) {
            // A null or root base path gives just the child name, so "/" with "a" gives "a", not
            // "/a".
            if (_childName == null) {
                throw new System.ArgumentNullException("HDF5 path cannot takes NULL child name");
            }
            if (_path != null) {
                if (_path.FullPath != "/") {
                    string _fullPath = _path.FullPath;
                    // This avoids a double separator: "/g/" with "d" gives "/g/d", the same as
                    // "/g" with "d".
                    if (_fullPath.EndsWith("/")) {
                        return new Hdf5Path(_fullPath + _childName);
                    }
                    else {
                        return new Hdf5Path(_fullPath + "/" + _childName);
                    }
                }
            }
            return new Hdf5Path(_childName);
        }
    }
}
