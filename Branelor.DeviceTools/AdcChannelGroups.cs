/*
 * Bundles eleven ADC channel groups of a device and gives each group a range of hardware channel
 * IDs. IDs are laid out back to back in a fixed group order. SetHwChannelIDs does this from plain
 * counts, and InitAllGroups does it from a ChannelGroupData. The InitGroupHwChannelIds overloads
 * replace one group's IDs outright. Ten groups can also be reached by EnChannelGroup through a
 * lookup dictionary. The TBSI quality group has no enum value, so it is handled only through its
 * property and SetHwChannelIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.DeviceTools
{
	public class AdcChannelGroups
	{
		/// <summary>
		/// Selects a group in the lookup methods, and every value here has an entry in
		/// channelGroups.
		/// </summary>
		public enum EnChannelGroup
		{
			Electrode,
			Analog,
			Digital,
			Feedback,

			// all variants of DAQ hardware have sideband channels
			StgSideband,
			ScuStgSideband,

			// ME2100 MSB+SCU shares 4Bit-digital-data transfer for quality checks
			Quality,
			
			// headstage IMU 
			Gyro,
			Acc,

			// W2100HS_OPTO
			OptoStim
		}

		/// <summary>
		/// Filled once in the constructor with the same instances the properties return, so a
		/// change made through either path is seen by both.
		/// </summary>
		readonly Dictionary<EnChannelGroup, AdcChannelGroup> channelGroups;

		/// <summary>
		/// Sums NumberOfChannels over all eleven groups, including the TBSI quality group that
		/// InitAllGroups never sets.
		/// </summary>
		public int TotalNumberOfChannels
		=> ElectrodeChannelGroup.NumberOfChannels
			+ AnalogChannelGroup.NumberOfChannels
			+ DigitalChannelGroup.NumberOfChannels
			+ FeedbackChannelGroup.NumberOfChannels
			+ StgChannelGroup.NumberOfChannels
			+ ScuStgChannelGroup.NumberOfChannels
			+ QualityChannelGroup.NumberOfChannels
			+ GyroChannelGroup.NumberOfChannels
			+ AccChannelGroup.NumberOfChannels
			+ OptoStimChannelGroup.NumberOfChannels
			+ TbsiQualityChannelGroup.NumberOfChannels;

		public AdcChannelGroup ElectrodeChannelGroup
		{
			get;
		}

		public AdcChannelGroup AnalogChannelGroup { get; private set; }

		public AdcChannelGroup DigitalChannelGroup { get; private set; }

		public AdcChannelGroup FeedbackChannelGroup { get; private set; }

		public AdcChannelGroup StgChannelGroup { get; private set; }
		
		public AdcChannelGroup ScuStgChannelGroup { get; private set; }

		public AdcChannelGroup QualityChannelGroup { get; private set; }

		public AdcChannelGroup GyroChannelGroup { get; private set; }

		public AdcChannelGroup AccChannelGroup { get; private set; }

		public AdcChannelGroup OptoStimChannelGroup { get; private set; }

		public AdcChannelGroup TbsiQualityChannelGroup { get; private set; }

		public AdcChannelGroups()
		{
			ElectrodeChannelGroup = new AdcChannelGroup();
			AnalogChannelGroup = new AdcChannelGroup();
			DigitalChannelGroup = new AdcChannelGroup();
			FeedbackChannelGroup = new AdcChannelGroup();
			StgChannelGroup = new AdcChannelGroup();
			ScuStgChannelGroup = new AdcChannelGroup();
			QualityChannelGroup = new AdcChannelGroup();
			GyroChannelGroup = new AdcChannelGroup();
			AccChannelGroup=new AdcChannelGroup();
			OptoStimChannelGroup=new AdcChannelGroup();
			TbsiQualityChannelGroup = new AdcChannelGroup();

			channelGroups = new Dictionary<EnChannelGroup, AdcChannelGroup>();

			channelGroups.Add(EnChannelGroup.Electrode, ElectrodeChannelGroup);
			channelGroups.Add(EnChannelGroup.Analog, AnalogChannelGroup);
			channelGroups.Add(EnChannelGroup.Digital, DigitalChannelGroup);
			channelGroups.Add(EnChannelGroup.Feedback, FeedbackChannelGroup);
			channelGroups.Add(EnChannelGroup.StgSideband, StgChannelGroup);
			channelGroups.Add(EnChannelGroup.ScuStgSideband, ScuStgChannelGroup);
			channelGroups.Add(EnChannelGroup.Quality, QualityChannelGroup);
			channelGroups.Add(EnChannelGroup.Gyro, GyroChannelGroup);
			channelGroups.Add(EnChannelGroup.Acc, AccChannelGroup);
			channelGroups.Add(EnChannelGroup.OptoStim, OptoStimChannelGroup);
		}

		/// <summary>
		/// Computes hardware channel IDs according given channel counts and stores the result
		/// </summary>
		public void SetHwChannelIDs(int analogChannels
			, int channelCountIf
			, int digitalChannels
			, int feedbackChannels
			, int stgSidebandChannels
			, int me2100ScuStgSideBandChannels
			, int w2100QualityChannels
			, int w2100GyroChannels
			, int w2100AccChannels
			, int w2100OptoStimChannels
			, int tbsiChannels = 0
			)
		{
			// analogChannels counts electrode and interface analog channels together, so the
			// electrodes get the remainder. Each later group starts at the sum of the counts
			// before it. For example, with 64 analog, 4 interface, 1 digital and 2 feedback
			// channels, the electrodes take IDs 0 to 59, analog takes 60 to 63, digital takes 64
			// and feedback takes 65 and 66. The STG sideband group then starts at 67.
			ElectrodeChannelGroup.NumberOfChannels = analogChannels - channelCountIf;
			ElectrodeChannelGroup.Init(0);

			AnalogChannelGroup.NumberOfChannels = channelCountIf;
			AnalogChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels);

			DigitalChannelGroup.NumberOfChannels = digitalChannels;
			DigitalChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels);

			FeedbackChannelGroup.NumberOfChannels = feedbackChannels;
			FeedbackChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels);

			StgChannelGroup.NumberOfChannels = stgSidebandChannels;
			StgChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels);

			ScuStgChannelGroup.NumberOfChannels = me2100ScuStgSideBandChannels;
			ScuStgChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels + StgChannelGroup.NumberOfChannels);

			QualityChannelGroup.NumberOfChannels = w2100QualityChannels;
			QualityChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels + StgChannelGroup.NumberOfChannels + ScuStgChannelGroup.NumberOfChannels);

			GyroChannelGroup.NumberOfChannels = w2100GyroChannels;
			GyroChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels + StgChannelGroup.NumberOfChannels + ScuStgChannelGroup.NumberOfChannels + QualityChannelGroup.NumberOfChannels);
			
			AccChannelGroup.NumberOfChannels = w2100AccChannels;
			AccChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels + StgChannelGroup.NumberOfChannels + ScuStgChannelGroup.NumberOfChannels + QualityChannelGroup.NumberOfChannels + GyroChannelGroup.NumberOfChannels);

			OptoStimChannelGroup.NumberOfChannels = w2100OptoStimChannels;
			OptoStimChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels + StgChannelGroup.NumberOfChannels + ScuStgChannelGroup.NumberOfChannels + QualityChannelGroup.NumberOfChannels + GyroChannelGroup.NumberOfChannels + AccChannelGroup.NumberOfChannels);
			
			// tbsiChannels defaults to 0, which leaves this last group empty.
			TbsiQualityChannelGroup.NumberOfChannels = tbsiChannels;
			TbsiQualityChannelGroup.Init(ElectrodeChannelGroup.NumberOfChannels + AnalogChannelGroup.NumberOfChannels + DigitalChannelGroup.NumberOfChannels + FeedbackChannelGroup.NumberOfChannels + StgChannelGroup.NumberOfChannels + ScuStgChannelGroup.NumberOfChannels + QualityChannelGroup.NumberOfChannels + GyroChannelGroup.NumberOfChannels + AccChannelGroup.NumberOfChannels + OptoStimChannelGroup.NumberOfChannels);
		}

		public void InitGroupHwChannelIds(EnChannelGroup group, IEnumerable<int> hardwareIds)
		{
			InitGroupHwChannelIds(channelGroups[group], hardwareIds);
		}

		public void InitGroupHwChannelIds(EnChannelGroup group, Dictionary<int, bool> channelStates)
		{
			InitGroupHwChannelIds(channelGroups[group], channelStates);
		}

		/// <summary>
		/// Lays the groups out back to back from ID 0, in the same order as SetHwChannelIDs, and
		/// returns the next free ID. That value equals the number of IDs assigned. When IsFeedback
		/// is false, the feedback group is not reinitialised and keeps its former IDs, and later
		/// groups start right after the digital ones. For example, 60 electrodes, 4 analog, 1
		/// digital and 2 STG sideband channels put the sideband at 65 and 66 and return 67.
		/// </summary>
		public static int InitAllGroups(AdcChannelGroups cgGroups, ChannelGroupData cgd)
		{
			int hwID = 0;

			hwID = InitAllGroups(hwID, cgd.Electrodes, cgGroups, EnChannelGroup.Electrode);
			hwID = InitAllGroups(hwID, cgd.IfbAnalog, cgGroups, EnChannelGroup.Analog);
			hwID = InitAllGroups(hwID, cgd.Digital, cgGroups, EnChannelGroup.Digital);

			if (cgd.IsFeedback)
			{
				hwID = InitAllGroups(hwID, cgd.Feedback, cgGroups, EnChannelGroup.Feedback);
			}
			hwID = InitAllGroups(hwID, cgd.StgSideband, cgGroups, EnChannelGroup.StgSideband);
			hwID = InitAllGroups(hwID, cgd.ScuStgSideband, cgGroups, EnChannelGroup.ScuStgSideband);
			hwID = InitAllGroups(hwID, cgd.Quality, cgGroups, EnChannelGroup.Quality);

			hwID = InitAllGroups(hwID, cgd.Gyro, cgGroups, EnChannelGroup.Gyro);
			hwID = InitAllGroups(hwID, cgd.Acc, cgGroups, EnChannelGroup.Acc);
			hwID = InitAllGroups(hwID, cgd.OptoStim, cgGroups, EnChannelGroup.OptoStim);
			return hwID;
		}

		static int InitAllGroups(int hwID, int numberOfChannels, AdcChannelGroups cgGroups, EnChannelGroup cg)

		{
			// A zero count gives an empty range, which clears the group. Enumerable.Range throws
			// ArgumentOutOfRangeException for a negative count.
			var hardwareIds = Enumerable.Range(hwID, numberOfChannels).ToList();
			cgGroups.InitGroupHwChannelIds(cg, hardwareIds);
			hwID += numberOfChannels;
			return hwID;
		}

		/// <summary>
		/// Lists every ID of the group, enabled or not, whereas GetSelectedHardwareIds lists only
		/// the enabled ones.
		/// </summary>
		public List<int> GetAvailableHardwareIds(EnChannelGroup group)
		{
			return GetAvailableHardwareIds(channelGroups[group]);
		}

		public List<int> GetSelectedHardwareIds(EnChannelGroup group)
		{
			return GetSelectedHardwareIds(channelGroups[group]);
		}

		/// <summary>
		/// Replaces the group's IDs with new ones, all enabled, and sets NumberOfChannels to the
		/// count actually stored. A repeated ID makes Dictionary.Add throw ArgumentException after
		/// the group has already been cleared and partly refilled.
		/// </summary>
		static void InitGroupHwChannelIds(AdcChannelGroup cg, IEnumerable<int> hardwareIds)
		{
			cg.HardwareChannelStates.Clear();
			foreach (int hardwareId in hardwareIds)
			{
				cg.HardwareChannelStates.Add(hardwareId, true);
			}

			cg.NumberOfChannels = cg.HardwareChannelStates.Count;
		}

		/// <summary>
		/// Works like the other overload but keeps each channel's enabled flag, so disabled
		/// channels stay disabled.
		/// </summary>
		static void InitGroupHwChannelIds(AdcChannelGroup cg, Dictionary<int, bool> channelStates)
		{
			cg.HardwareChannelStates.Clear();
			foreach (KeyValuePair<int, bool> channelState in channelStates)
			{
				cg.HardwareChannelStates.Add(channelState.Key, channelState.Value);
			}

			cg.NumberOfChannels = cg.HardwareChannelStates.Count;
		}

		/// <summary>
		/// Static forms used by the enum lookups. Each returns a fresh list, so changing that list
		/// does not change the group.
		/// </summary>
		internal static List<int> GetAvailableHardwareIds(AdcChannelGroup cg)
		{
			return cg.GetAvailableHardwareIDs();
		}

		internal static List<int> GetSelectedHardwareIds(AdcChannelGroup cg)
		{
			return cg.GetSelectedHardwareIDs();
		}
	}
}
