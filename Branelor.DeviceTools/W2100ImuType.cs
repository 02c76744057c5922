/*
 * Maps each headstage slot from 0 to 3 to three fixed hardware channel IDs for the gyroscope and
 * three for the accelerometer. Gyro IDs run from 145 to 156 and acceleration IDs from 157 to 168,
 * in slot order. Any other slot gives an empty list, and every call returns a new list.
 */
using System.Collections.Generic;

namespace Branelor.DeviceTools
{
	public class W2100ImuType
	{
		public static List<int> GetGyroHwIDsForHeadstageSlot(int slotIndex)
		{
			switch (slotIndex)
			{
				case 0: return new List<int> { 145,146,147 };
				case 1: return new List<int> { 148,149,150 };
				case 2: return new List<int> { 151,152,153 };
				case 3: return new List<int> { 154,155,156 };
				default: return new List<int>();
			}
		}

		public static List <int> GetAccelerationHwIDsForHeadstageSlot(int slotIndex)
		{
			switch (slotIndex)
			{
				case 0: return new List<int> { 157, 158, 159 };
				case 1: return new List<int> { 160, 161, 162 };
				case 2: return new List<int> { 163, 164, 165 };
				case 3: return new List<int> { 166, 167, 168 };
				default: return new List<int>();
			}

		}
	}
}
