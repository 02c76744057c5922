/*
 * Holds one group of ADC channels as a map from hardware channel ID to an enabled flag. Init
 * numbers NumberOfChannels consecutive IDs from a start index, all enabled, so the count must be
 * set before Init is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace Branelor.DeviceTools
{
	public class AdcChannelGroup
	{
		public int NumberOfChannels { get; internal set; }

		internal Dictionary<int, bool> HardwareChannelStates { get; private set; }

		public AdcChannelGroup()
		{
			HardwareChannelStates = new Dictionary<int, bool>();
		}

		internal void Init(int firstHardwareIndex)
		{
			HardwareChannelStates.Clear();
			for (int index = 0; index < NumberOfChannels; ++index)
			{
				HardwareChannelStates.Add(firstHardwareIndex + index, true);
			}
		}

		public bool IsChannelEnabled(int hardwareID)
		{
			return HardwareChannelStates.ContainsKey(hardwareID) && HardwareChannelStates[hardwareID];
		}

		public void EnableChannel(int hardwareID, bool enable)
		{
			// Writes through the indexer, so an ID not yet in the group is added instead of
			// rejected. NumberOfChannels is left unchanged.
			HardwareChannelStates[hardwareID] = enable;
		}

		public List<int> GetAvailableHardwareIDs()
		{
			return new List<int>(HardwareChannelStates.Keys);
		}

		public bool ContainsChannel(int hardwareID)
		{
			return HardwareChannelStates.ContainsKey(hardwareID);
		}

		public List<int> GetSelectedHardwareIDs()
		{
			return HardwareChannelStates.Where(kvp => kvp.Value).Select(kvp => kvp.Key).ToList();
		}
	}
}
