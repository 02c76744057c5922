using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HDF.PInvoke;
using Branelor.DataStream;

namespace Branelor.Hdf5.FileIO {
	static class Hdf5GroupExt {
		/// <summary>
		/// Собирает информацию о наборах данных и подгрупп, содержащихся в заданном объекте данных
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="_objectID"></param>
		/// <param name="_parent"></param>
		public static void LoadLinksInfo<T>(long _objectID, T _parent) where T : Hdf5Object {
			// Names are only collected during iteration. Child objects are created after the
			// iteration has finished and the group is closed.
			ulong countOfObjects = 0;
			List<string> childNames = new List<string>();
			// If the group cannot be opened at the parent's full path, nothing is loaded.
			long fileObjectId = H5G.open(_objectID, _parent.Path.FullPath);
			if (fileObjectId > 0) {				
				GCHandle allocListObj = GCHandle.Alloc(new ArrayList());
				IntPtr opData = (IntPtr)allocListObj;

				// Walks the links of _parent.Id in name order. countOfObjects tracks the iteration
				// position, and returning 0 continues to the next link.
				H5L.iterate(_parent.Id, H5.index_t.NAME, H5.iter_order_t.NATIVE, ref countOfObjects,
					(long _obj_id, IntPtr _name, ref H5L.info_t _info, IntPtr _op_data) => {
						string objName = Marshal.PtrToStringAnsi(_name);
						childNames.Add(objName);
						return 0;
					}
				, opData);

				allocListObj.Free();
				H5G.close(fileObjectId);
				foreach (var objName in childNames) {
					// A null result, such as an object that is neither a group nor a dataset or
					// one that failed to open, is skipped. Children are added only if the parent
					// implements the matching interface.
					object currObj = CreateHdf5Object(_objectID, _parent, objName);
					// Очень неочевидное и не красивое решение. Но так как в дженериковом типе нет возможности перегрузки операторов, а также нет
					// механизмов, которые ограничивают дженерик-тип определенным кругом типов, то остаётся довольствоваться этим.
					if (currObj != null) {
						if (currObj is Hdf5Dataset) {
							IHasDatasets hasDatasets = _parent as IHasDatasets;
							if (hasDatasets != null) {
								hasDatasets.Datasets.Add(currObj as Hdf5Dataset);
							}
						}
						else if (currObj is Hdf5Group) {
							IHasGroups hasGroups = _parent as IHasGroups;
							if (hasGroups != null) {
								hasGroups.Groups.Add(currObj as Hdf5Group);
							}
						}

					}
				}
			}
		}
		/// <summary>
		/// Рекурсивная функция по созданию объекта данного в соответствии с его типом на основе его Id и имени
		/// </summary>
		/// <param name="_groupId">Id родительской группы</param>
		/// <param name="_parent">Родительская группа, относительно которой формируются пути</param>
		/// <param name="_childName">Имя подгруппы / набора данных</param>
		/// <returns></returns>
		public static object CreateHdf5Object(long _groupId, Hdf5Object _parent, string _childName) {
			Hdf5Path currentPath = _parent.Path.Append(_childName);
			object result = null;
			if (currentPath != null) {
				string fullpath = currentPath.FullPath;
				H5O.info_t objInfo = new H5O.info_t();
				H5O.get_info_by_name(_groupId, fullpath, ref objInfo);
				long objId = H5O.open(_groupId, fullpath);
				if (objId > 0) {

					// Only datasets and groups produce a result. Other object types return null.
					if (objInfo.type == H5O.type_t.DATASET) {
						result = Hdf5DatasetExt.OpenExistedDataset(_groupId, objId, fullpath);
					}

					if (objInfo.type == H5O.type_t.GROUP) {
						Hdf5Group group = new Hdf5Group(_groupId, objId, fullpath){ ParentId = _groupId };
						// Loading the new group's links calls back into this method for each
						// child, so the whole subtree gets built.
						group.LoadLinksInfo();
						result = group;
					}
					H5O.close(objId);
				}
			}
			return result;
		}
		/// <summary>
		/// Создает группу в переданной коллекции с заданным именем в определенном каталоге
		/// Путь задается относительно текущей группы, в случае если путь пуст, то группа
		/// создается в текущей группе.
		/// </summary>
		/// <param name="_groups">Коллекция групп</param>
		/// <param name="_groupId">id группы, в которой создается подгруппа (относительный)</param>
		/// <param name="_path">Путь, относительно которого создается группа</param>
		/// <param name="_name">Имя новой группы</param>
		/// <returns></returns>
		public static Hdf5Group AppendNewGroup(NamedItemList<Hdf5Group> _groups,
			long _groupId, Hdf5Path _path, string _name) {
			// The group is added to the collection only when creation succeeded. Otherwise null is
			// returned.
			Hdf5Group result = OpenGroup(_groupId, _path, _name);
			if (result != null) {
				_groups.Add(result);
			}
			return result;
		}
		/// <summary>
		/// Создает подгруппу 
		/// </summary>
		/// <param name="_groupId"></param>
		/// <param name="_path"></param>
		/// <param name="_name"></param>
		/// <returns></returns>
		public static Hdf5Group OpenGroup(long _groupId, Hdf5Path _path, string _name) {
			Hdf5Path path = _path.Append(_name);
			// Despite its name, this method creates the group. H5G.create fails when the path
			// already exists, and null is returned then.
			long newGroupId = H5G.create(_groupId, path.FullPath, H5P.DEFAULT);
			if (newGroupId > 0) {
				Hdf5Group result = new Hdf5Group(_groupId, newGroupId, path.FullPath);
				// The handle is closed right after the wrapper is built, then the file is flushed.
				H5G.close(newGroupId);
				FileHelper.FlushToFile(_groupId);
				return result;
			}
			return null;
		}
	}}
