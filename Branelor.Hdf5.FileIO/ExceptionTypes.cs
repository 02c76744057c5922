/*
 * Exception types that each name a single failure case, so callers can catch that case by type.
 * Most carry no message; the missing-identifier and link-access types take one and pass it to the
 * base class.
 */
using System;

namespace Branelor.Hdf5.FileIO
{
	public class Hdf5MissingIdentifierException : Exception
	{
		public Hdf5MissingIdentifierException(string message) : base(message)
		{
		}
	}
	public class Hdf5AttributeAlreadyExistException : Exception
	{
		public Hdf5AttributeAlreadyExistException()
		{
		}
	}
	public class Hdf5FileExistsException : Exception
	{
		public Hdf5FileExistsException()
		{
		}
	}
	/// <summary>
	/// Derives from System.IO.FileNotFoundException, so handlers written for that base type also
	/// catch this exception.
	/// </summary>
	public class Hdf5FileNotFoundException : System.IO.FileNotFoundException
	{
		public Hdf5FileNotFoundException()
		{
		}
	}
	public class Hdf5TypeMismatchException : Exception
	{
		public Hdf5TypeMismatchException()
		{
		}
	}
	public class Hdf5UnknownDataTypeException : Exception
	{
		public Hdf5UnknownDataTypeException()
		{
		}
	}
	public class Hdf5UnknownException : Exception
	{
		public Hdf5UnknownException()
		{
		}
	}
	public class Hdf5UnsupportedDataTypeException : Exception
	{
		public Hdf5UnsupportedDataTypeException()
		{
		}
	}
	public class Hdf5LinkCreationFailedException : Exception
	{
		public Hdf5LinkCreationFailedException()
		{
		}
	}
	public class Hdf5LinkAccessException : Exception
	{
		public Hdf5LinkAccessException(string message) : base(message)
		{
		}
	}
}
