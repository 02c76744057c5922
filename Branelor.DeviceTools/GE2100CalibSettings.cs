/*
 * Keeps, for each headstage serial number, its connector index and its calibration values. The
 * constructor seeds every headstage from the SCU settings with null values. AddCalibValues later
 * fills those values in and throws KeyNotFoundException for a serial that was not seeded.
 */
using System.Collections.Generic;
using static Branelor.DeviceTools.DeviceID;

namespace Branelor.DeviceTools
{
	public class GE2100CalibSettings
	{
		public Dictionary<string, (int, GE2100CalibValues)> Ge2100Calib { get; private set; }

		public GE2100CalibSettings(Me2100ScuSettings scu)
		{
			Ge2100Calib = new Dictionary<string, (int, GE2100CalibValues)>();

			foreach (var c in scu.HeadstageSettings)
			{
				Ge2100Calib.Add(c.Key, (c.Value.HeadstageConnectorIndex, null));
			}
		}

		public int GetHeadstageConnectorIndex(Me2100ScuSettings scu, string serial)
		{
			return scu.HeadstageSettings[serial].HeadstageConnectorIndex;
		}

		public void AddCalibValues(string serial, GE2100CalibValues v)
		{
			Ge2100Calib[serial] = (Ge2100Calib[serial].Item1, v);
		}
	}

	public class GE2100CalibValues
	{
		public int Resistance { get; }

		/// <summary>
		/// Vd and Vs are not set by the constructor, so they stay 0 until assigned.
		/// </summary>
		public int Vd { get; set; }

		public int Vs { get; set; }

		public int Vds { get; }

		public int Vgs { get; }

		public GE2100CalibValues(int r, int vds, int vgs)
		{
			Resistance = r;
			Vds = vds;
			Vgs = vgs;
		}
	}
}
