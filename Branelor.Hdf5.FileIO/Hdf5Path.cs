/*
 * Splits a slash-separated HDF5 path into its full text, its last segment Name, and ParentPath.
 */
using System.Text;

namespace Branelor.Hdf5.FileIO { 
	public class Hdf5Path
    {
		string _fullpath;
		public string FullPath { get { return _fullpath; } private set { _fullpath = value; } }

		string _parentPath;
		public string ParentPath { get { return _parentPath; } private set { _parentPath = value; } }

		string _name;
		public string Name { get { return _name; } private set { _name = value; } }

		public Hdf5Path (string _fullPath)
             { FullPath = _fullPath;

			   // Worked example: "/a/b" splits into "", "a", "b", so Name is "b" and the builder
			   // yields "/a/", trimmed to "/a".
			   string[] names = _fullPath.Split ("/".ToCharArray ());
               if (names.Length > 0)
                   Name = names[names.Length - 1];
				if (Name == "/")
					{ FullPath = "/";
						ParentPath = "/";
					}
				else
				if (names.Length == 1)
					ParentPath = "/";
				else
					{
				StringBuilder sb = new StringBuilder ();
					for (int i = 0; i < names.Length - 1; i++)
						{ sb.Append (names[i]);
						  sb.Append ("/");
						}
						// The trailing slash is removed only when the builder holds more than two
						// characters, so "/a" keeps the parent "/".
						if (sb.Length > 2)
					sb.Remove (sb.Length - 1, 1);
				    ParentPath = sb.ToString ();
				    }
			}
    }
}
