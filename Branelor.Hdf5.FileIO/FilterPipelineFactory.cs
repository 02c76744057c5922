using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.Hdf5.FileIO
{
	/// <summary>
	/// This factory manages the filter configuration and the cache of the available filters.
	///
	/// Supported filters are passed at construction time and can be retrieved.
	/// </summary>
	[Serializable]
	public class FilterPipelineFactory
	{
		/// <summary>
		/// Both dictionaries are keyed by the same TypeIds. Every available filter has an enabled
		/// entry, and the private predicates index filterEnabled without a ContainsKey check
		/// because of this.
		/// </summary>
		private Dictionary<Filter.TypeId, Filter> availableFilters;
		private Dictionary<Filter.TypeId, bool> filterEnabled;

		public FilterPipelineFactory(IEnumerable<Filter> h5DataFilters, Dictionary<Filter.TypeId, bool> enabled)
		{
			this.availableFilters = new Dictionary<Filter.TypeId, Filter>();
			this.filterEnabled = new Dictionary<Filter.TypeId, bool>();
			foreach (Filter current in h5DataFilters)
			{
				// A later filter with the same Type replaces the earlier one.
				this.availableFilters[current.Type] = current;
				// enabled must hold every filter's Type, or the indexer throws
				// KeyNotFoundException.
				this.filterEnabled[current.Type] = enabled[current.Type];
			}
		}

		/// <summary>
		/// Retrieve a given filter given by its unique filter type.
		/// </summary>
		/// <param name="typeId">Identifier of the requested filter</param>
		/// <returns>If available and supported a H5Filter, null otherwise</returns>
		public Filter GetH5Filter(Filter.TypeId typeId)
		{
			// Returns null for a type that was not passed to the constructor.
			if (this.availableFilters.ContainsKey(typeId))
			{
				return this.availableFilters[typeId];
			}
			return null;
		}

		/// <summary>
		/// Retrieves the set of filters that had been enabled by the user.
		/// </summary>
		public Dictionary<Filter.TypeId, Filter> GetConfiguredH5FilterPipeline()
		{
			Dictionary<Filter.TypeId, Filter> dictionary = new Dictionary<Filter.TypeId, Filter>();
			foreach (KeyValuePair<Filter.TypeId, Filter> current in this.availableFilters)
			{
				if (this.filterEnabled[current.Key])
				{
					// Each call hands out clones. Changing a returned filter (for example its
					// CompressionLevel) does not reach the cached instance, and the next call
					// clones the cached one again.
					Filter value = ObjectCloner.Clone<Filter>(current.Value);
					dictionary[current.Key] = value;
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Enquires if a filter is enabled.
		/// </summary>
		/// <param name="typeId">The unique id of the desired filter.</param>
		/// <returns>
		/// You get <code>true</code> if the filter with Id <paramref name="typeId"/>
		/// is enabled. If the filter is not even available or just disabled, the result
		/// will be <code>false</code>.
		/// </returns>
		public bool IsFilterEnabled(Filter.TypeId typeId)
		{
			return this.filterEnabled.ContainsKey(typeId) && this.filterEnabled[typeId];
		}

		/// <summary>
		/// Assert if a given filter can be enabled.
		/// </summary>
		/// <param name="typeId">Unique identifier of the filter.</param>
		/// <returns><code>true</code> if the filter can be enabled, <code>false</code> otherwise.</returns>
		/// <remarks>E.g. adding SHUFFLING without any compression filter</remarks>
		public bool CanEnableFilter(Filter.TypeId typeId)
		{
			// GZIP can be enabled only while no other compression filter is enabled. SHUFFLING
			// needs at least one enabled compression filter. Any other type is always allowed.
			if (typeId != Filter.TypeId.GZIP)
			{
				if (typeId != Filter.TypeId.SHUFFLING)
				{
					return true;
				}
				return this.HasAtLeastOneCompressionFilterEnabled();
			}
			else
			{
				// The predicate excludes GZIP itself, so this is true whenever GZIP is the only
				// compression filter available.
				return this.HasLessCompressionFilterEnabled();
			}
		}

		/// <summary>
		/// Allows to activate a filter of the configuration.
		/// </summary>
		/// <param name="typeId">Unique identifier of the filter.</param>
		public bool EnableFilter(Filter.TypeId typeId)
		{
			// Returns false for a type not passed at construction, or when CanEnableFilter
			// refuses. Enabling an already enabled filter returns true again.
			if (this.filterEnabled.ContainsKey(typeId))
			{
				if (this.CanEnableFilter(typeId))
				{
					this.filterEnabled[typeId] = true;
					// GetH5Filter cannot return null here, because filterEnabled and
					// availableFilters hold the same keys.
					if (this.GetH5Filter(typeId).Profile == Filter.ProfileType.Compression)
					{
						// Enabling a compression filter also turns SHUFFLING on when a shuffling
						// filter is available and still off.
						this.EnableShufflingOnFirstCompressionFilter();
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Allows to disable a filter of the configuration.
		/// </summary>
		/// <param name="typeId">Unique identifier of the filter.</param>
		public bool DisableFilter(Filter.TypeId typeId)
		{
			// Returns false when the type is unknown or already disabled.
			if (this.filterEnabled.ContainsKey(typeId) && this.filterEnabled[typeId])
			{
				// Only GZIP takes shuffling down with it. Disabling any other type leaves
				// SHUFFLING as it is.
				if (typeId == Filter.TypeId.GZIP)
				{
					this.filterEnabled[typeId] = false;
					// Disabling GZIP always clears SHUFFLING if it is enabled. No other
					// compression filter is consulted.
					this.DisableShufflingIfNoCompressionFilter();
				}
				else
				{
					this.filterEnabled[typeId] = false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Internal function to determine if one (or more) compression filter is/are engabled.
		/// </summary>
		private bool HasAtLeastOneCompressionFilterEnabled()
		{
			// True if any available compression-profile filter is enabled, GZIP included.
			return this.availableFilters.Any(new Func<KeyValuePair<Filter.TypeId, Filter>, bool>(this.CompressionFilterEnabled));
		}

		/// <summary>
		/// Internal function to decide if a compression filter can be inabled or disables.
		/// The result depends on the fact if more than one filter is engaged.
		/// </summary>
		private bool HasLessCompressionFilterEnabled()
		{
			// The predicate skips GZIP, so only other enabled compression filters make this false.
			return !this.availableFilters.Any(new Func<KeyValuePair<Filter.TypeId, Filter>, bool>(this.HasOneCompressionFilterEnabled));
		}

		/// <summary>
		/// Disables shuffling once the compression filter has been disabled.
		/// </summary>
		private void DisableShufflingIfNoCompressionFilter()
		{
			if (this.filterEnabled.ContainsKey(Filter.TypeId.SHUFFLING) && this.filterEnabled[Filter.TypeId.SHUFFLING])
			{
				this.filterEnabled[Filter.TypeId.SHUFFLING] = false;
			}
		}

		/// <summary>
		/// Enables shuffling if a compression filter is being enabled.
		/// </summary>
		private void EnableShufflingOnFirstCompressionFilter()
		{
			// Fires when any shuffling-profile filter is currently disabled, and then sets the
			// SHUFFLING entry.
			if (this.availableFilters.Any(new Func<KeyValuePair<Filter.TypeId, Filter>, bool>(this.FilterShufflingEnabled)))
			{
				this.filterEnabled[Filter.TypeId.SHUFFLING] = true;
			}
		}

		private bool CompressionFilterEnabled(KeyValuePair<Filter.TypeId, Filter> filter)
		{
			return filter.Value.Profile == Filter.ProfileType.Compression && this.filterEnabled[filter.Key];
		}

		private bool HasOneCompressionFilterEnabled(KeyValuePair<Filter.TypeId, Filter> filter)
		{
			return filter.Value.Profile == Filter.ProfileType.Compression && this.filterEnabled[filter.Key] && filter.Key != Filter.TypeId.GZIP;
		}

		private bool FilterShufflingEnabled(KeyValuePair<Filter.TypeId, Filter> filter)
		{
			// True for a shuffling-profile filter that is still off.
			return filter.Value.Profile == Filter.ProfileType.Shuffling && !this.filterEnabled[filter.Key];
		}
	}
}
