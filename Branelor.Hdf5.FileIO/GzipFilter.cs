using System;

namespace Branelor.Hdf5.FileIO
{
	/// <summary>
	/// Defines an hdf5 filter that utilises the libz compression library
	/// to compress the data to be written.
	/// </summary>
	[Serializable]
	public class GzipFilter : Filter
	{
		/// <summary>
		/// Starts at 0, the no-compression level, until set. This value is passed to
		/// H5P.set_deflate.
		/// </summary>
		private int compressionLevel;

		/// <summary>
		/// Retrieve the level of compression desired.
		/// </summary>
		/// <value>
		/// Level of compression that will be performed.
		/// Value goes from 0 to 9 from the lowest compression rate (no compression at all)
		/// to the highest compression rate.
		/// </value>
		public int CompressionLevel
		{
			get
			{
				return this.compressionLevel;
			}
			set
			{
				// The uint cast turns negatives into large values (-1 becomes 4294967295), so one
				// compare rejects both <0 and >9. Out-of-range values are ignored silently and the
				// previous level is kept.
				if ((uint)value < 10u)
				{
					this.compressionLevel = value;
				}
			}
		}

		/// <summary>
		/// Get the range of available compression levels.
		/// </summary>
		/// <value>
		/// The range of supported compression levels.
		/// </value>
		public Tuple<int, int> RangeOfCompressionLevel
		{
			get
			{
				// Must match the bound in the CompressionLevel setter. Change both together.
				return new Tuple<int, int>(0, 9);
			}
		}

		public override Filter.ProfileType Profile
		{
			get
			{
				return Filter.ProfileType.Compression;
			}
		}
		public override Filter.TypeId Type
		{
			get
			{
				return Filter.TypeId.GZIP;
			}
		}
		public override string Name
		{
			get
			{
				return "GZIP";
			}
		}
		public override string Description
		{
			get
			{
				return "Compress the data with the GZIP algorithm. Typical compression ratio is between 3 and 5.";
			}
		}
	}
}
