/*
 * Carries the channel count of each group into AdcChannelGroups.InitAllGroups, which turns the
 * counts into consecutive hardware IDs. Every value is set only by the constructor, and the
 * optional counts default to zero. IsFeedback decides whether the feedback group is laid out at
 * all, so Feedback has no effect when IsFeedback is false.
 */
namespace Branelor.DeviceTools
{
	public class ChannelGroupData
	{
		public ChannelGroupData(
			int electrodes,
			int analog,
			int digital,
			bool isFeedback,
			int feedback,
			int stgSideband,
			int scuStgSideband = 0,
			int quality = 0,
			int gyro = 0,
			int acc = 0,
			int optoStim = 0)
		{
			Electrodes = electrodes;
			// The analog count is stored as IfbAnalog, and InitAllGroups places it right after the
			// electrodes.
			IfbAnalog = analog;
			Digital = digital;
			Feedback = feedback;
			StgSideband = stgSideband;
			ScuStgSideband = scuStgSideband;
			Quality = quality;
			Gyro = gyro;
			Acc = acc;
			OptoStim = optoStim;
			IsFeedback = isFeedback;
		}

		public int Electrodes
		{
			get;
		}

		public int IfbAnalog
		{
			get;
		}

		public int Digital { get; private set; }

		public int Feedback { get; private set; }

		public int StgSideband { get; private set; }

		public int ScuStgSideband { get; private set; }

		public int Quality { get; private set; }

		public int Gyro { get; private set; }

		public int Acc { get; private set; }

		public int OptoStim { get; private set; }

		public bool IsFeedback { get; private set; }
	}
}
