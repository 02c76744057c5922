/*
 * An ordered list of items that carry a Name, with lookup by position or by name. Name lookups
 * scan linearly and compare exactly. Duplicate names are allowed, so the first match wins, and the
 * name indexer returns default (null for reference types) when nothing matches. Remove is
 * internal, so outside code can only add items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Branelor.Hdf5.FileIO
{
	public class NamedItemList<T> : IEnumerable<T> where T : IHasName
    {
      readonly List<T> _list;
      public NamedItemList() 
             { _list = new List<T>();
             }
      
      public void Add (T item)
             { _list.Add (item);
             }
    	
      /// <summary>
      /// Removes the first equal item; returns false when the item is absent.
      /// </summary>
      internal bool Remove(T item)
		    { return _list.Remove (item);
			}
      public bool Contains (T item)
             { return _list.Contains (item);
             }
      public bool Contains(string name)
		     { foreach(var t in _list)
			          { if (t.Name == name)
					           return true;
			          }
               return false;
             }
	
		public void CopyTo (T[] array, int arrayIndex)
             { _list.CopyTo (array, arrayIndex);
             }

		public int Count 
		{ get 
		   { return _list.Count;
		   }
		}
		
		public IEnumerator<T> GetEnumerator ()
		    { return _list.GetEnumerator ();
            }
		IEnumerator IEnumerable.GetEnumerator ()
             { return GetEnumerator();
		     }
		/// <summary>
		/// An out-of-range index throws from the underlying List.
		/// </summary>
		public T this[int index]
		{ get
		     { return _list[index];
		     }            
		}
		public T this[string name]
		{ get
   		     { foreach (var t in _list)
			      { if (t.Name == name)
					return t;
			     }
				return default(T); 
			 }
		}
    }
}
