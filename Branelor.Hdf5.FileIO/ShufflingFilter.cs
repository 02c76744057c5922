using System;

namespace Branelor.Hdf5.FileIO
{
	/// <summary>
	/// The shuffling filter is an optimization filter that enhances compression rates
	/// for gzip. Shuffling is not an real filter, instead it rearranges the data
	/// bytes instead of actually compressing them.
	/// </summary>
	[Serializable]
	public class ShufflingFilter : Filter
	{
		/// <summary>
		/// Every member returns a constant, so all instances are interchangeable and carry no
		/// per-instance settings.
		/// </summary>
		public override Filter.ProfileType Profile
		{
			get
			{
				return Filter.ProfileType.Shuffling;
			}
		}
		public override Filter.TypeId Type
		{
			get
			{
				return Filter.TypeId.SHUFFLING;
			}
		}
		public override string Name
		{
			get
			{
				return "Shuffling";
			}
		}
		public override string Description
		{
			get
			{
				return "Rearrange all bytes of an element sequentially for better compression rates. Reduces file size by 2% - 67% during testing.";
			}
		}
	}
}
