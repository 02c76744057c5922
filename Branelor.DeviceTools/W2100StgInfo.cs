/*
 * Plain data for one headstage's stimulator: a stimulation type enum, a set of settable numbers
 * and a serial number. Nothing here checks, converts or relates the values.
 */
namespace Branelor.DeviceTools
{
	public enum EnW2100StimulationType
	{
		/// <summary>
		/// None is the enum's default value, so a new W2100StgInfo has StimulationType None.
		/// </summary>
		None,
		Neuro,
		Opto
	}

	/// <summary>
	/// Stimulator (STG) properties of one W2100/ME2100 headstage.
	/// </summary>
	public class W2100StgInfo
	{
		public int CurrentRangeInNanoAmp { get; set; }
		public int CurrentResolutionInNanoAmp { get; set; }
		public int VoltageRangeInMicroVolt { get; set; }
		public int VoltageResolutionInMicroVolt { get; set; }
		public int TimeResolutionInNanoSeconds { get; set; }
		public string SerialNumber { get; set; }
		public EnW2100StimulationType StimulationType { get; set; }
		public int TimeslotNumber { get; set; }
		public int ConsecutiveHeadstageIndex { get; set; }
		public int DacVoltageRange { get; set; }
		public int DacVoltageResolution { get; set; }
		public int DacCurrentRange { get; set; }
		public int DacCurrentResolution { get; set; }
		public int DacBits { get; set; }
	}
}
