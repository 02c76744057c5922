using System;

using Branelor.DataStream;

namespace Branelor.Hdf5.FileIO
{
	/// <summary>
	/// Subclasses are cloned through ObjectCloner by FilterPipelineFactory before they are handed
	/// out.
	/// </summary>
	[Serializable]
	public abstract class Filter
	{
		/// <summary>
		/// The profile is used to determine the pipeline through which the data
		/// have to pass.
		/// </summary>
		public enum ProfileType
		{
			/// <summary>
			/// These numbers are mapped by ProfileName. A new profile needs a case there, or its
			/// name comes back empty.
			/// </summary>
			Compression = 0,
			Shuffling = 1,
			ErrorChecking = 2,
		}

		/// <summary>
		/// (Human readable) name of the profile as string.
		/// </summary>
		public string ProfileName
		{
			get
			{
				switch (this.Profile)
				{
					case Branelor.Hdf5.FileIO.Filter.ProfileType.Compression:
						return "Compression";
					case Branelor.Hdf5.FileIO.Filter.ProfileType.Shuffling:
						return "Shuffling";
					case Branelor.Hdf5.FileIO.Filter.ProfileType.ErrorChecking:
						return "ErrorChecking";
				}
				// Reached only for a number cast to ProfileType that has no defined member.
				return String.Empty;
			}
		}

		/// <summary>
		/// Get the profile of the filter.
		/// </summary>
		public abstract ProfileType Profile
		{
			get;
		}

		/// <summary>
		/// Enumerates the available filtertypes.
		/// 
		/// To add filters, add new <see cref="TypeId"/> and provide
		/// the necessary additional transaction within the class
		/// <see cref="FilterPipelineFactory"/>
		/// </summary>
		public enum TypeId
		{
			/// <summary>
			/// The GZIP filter has been designed to implement 
			/// <see cref="ProfileType.Compression"/> of the data.
			/// </summary>
			GZIP = 0,
			/// <summary>
			/// The aliases share value 0. A switch cannot give them separate cases, and
			/// Enum.ToString returns one of the names without saying which.
			/// </summary>
			GZip = GZIP, Gzip = GZIP, // names the DataManager uses

			/// <summary>
			/// The SHUFFLING filter is an optimization filter-let for hdf5, which can
			/// be combined with compression filters. Shuffling is not a filter, but
			/// rather a rearrangement of data bytes.<br/>
			/// Suppose we chunks containing n elements of 4 bytes each to be compressed.
			/// All bytes form each integer will be stored sequentially. However, compressing
			/// each data element may be more effective if we only compress one byte
			/// of all four bytes after each other.<br/>
			/// 
			/// In other words, after shuffling, bytes that represent the first byte of
			/// each data element will be stored sequentially, and so on.
			/// </summary>
			SHUFFLING = 1,
			/// <summary>
			/// Same as the GZIP aliases: all three names are value 1 and compare equal.
			/// </summary>
			Shuffling = SHUFFLING, Shuffle = SHUFFLING, // names the DataManager uses
		}

		/// <summary>
		/// Type identifier of the filter.
		/// </summary>
		public abstract TypeId Type
		{
			get;
		}

		/// <summary>
		/// The name of the current filter.
		/// </summary>
		public abstract string Name
		{
			get;
		}

		/// <summary>
		/// Human readable description of the filter.
		/// </summary>
		public abstract string Description
		{
			get;
		}

		protected Filter()
		{
		}
	}
}
