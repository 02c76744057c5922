/*
 * Describes one ME2100 headstage: its per-channel selection flags, its connection and selection
 * state, its connector and index positions, and its ranges, resolutions and gain. Instances are
 * built for a headstage, copied field by field, or restored from XML. Write and Read form a pair
 * over an element named by Name but persist only the version, channel flags, label, state flags,
 * serial, the three indices and ScuHeadstageId. The gain and converter fields carry YAXLib
 * attributes that let them be missing and read as 0.
 */
using System.Linq;
using System.Xml;
using YAXLib;
using static Branelor.DeviceTools.DeviceID;
using System.Collections.Generic;

namespace Branelor.DeviceTools
{

	public class Me2100HeadstageSetting
	{
		/// <summary>
		/// Used as the outer element name by Write and as the end tag that Read stops at.
		/// </summary>
		internal const string Name = "Me2100HeadstageSetting";

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int Version { get; set; }

		// is the headstage found by the SystemManager and plugged to the rack?
		public bool Connected { get; set; }

		/// <summary>
		/// One flag per electrode channel, true when the channel is selected. Its length is the
		/// count that NumberOfChannels and NumberOfElectrodeChannels report.
		/// </summary>
		public List<bool> ChannelSelection { get; set; }

		public int NumberOfChannels { get { return ChannelSelection.Count; } }

		public int Me2100CurrentRangeInNanoAmp { get; set; }

		public int Me2100CurrentResolutionInNanoAmp { get; set; }

		public int Me2100VoltageRangeInMicroVolt { get; set; }

		public int Me2100VoltageResolutionInMicroVolt { get; set; }

		public int Me2100TimeResolutionInNanoSeconds { get; set; }

		// gain that is recorded in data channel header:
		// (b/w headstages can be multiplied by 1, 2, 5 via Bandwidth control setting
		// 1 = < 20 Hz, 2 = 20 Hz - 2.98 kHz, 5 = >= 2.98
		// w/o Bandwidth control setting:
		// 1 = electrodes, 10 = LFP, 3300 = extracellular, 3501 = intracellular
		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int Gain { get; set; }

		// scale factor: digital value * voltage range / scale counts =
		// 2^bits * voltage_range / scale_counts
		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int AdcRange { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int AdcBits { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int DacVoltageRange { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int DacVoltageResolution { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int DacCurrentRange { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int DacCurrentResolution { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int DacBits { get; set; }

		/// <summary>
		/// just a getter alias added to disambiguate usage from NumberOfStimulationChannels below
		/// </summary>
		public int NumberOfElectrodeChannels { get { return ChannelSelection.Count; } }

		/// <summary>
		/// <para>the number of stimulation channels this headstage type has i.e. 4</para>
		/// <para>Used when stimulation is on!</para>
		/// This is in contrast to NumberOfStimulationChannelsPlugged,
		/// which is the number of stimulation channels available
		/// through the headstage connectors from the ME2100-SCU UI PoV,
		/// and should be used when stimulation is off.
		/// </summary>
		public int NumberOfStimulationChannels { get; set; }

		public string SerialNumber { get; set; }

		public int HeadstageConnectorIndex { get; set; }

		// weather the IHeadstageComponents managed by MultiInstanceXx classes
		public int MultiInstanceArrayIndex { get; set; }

		public string Label { get; set; }

		public bool Selected { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
		public int ConsecutiveHeadstageIndex { get; set; }

		[YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore)]
		public EnScuHeadstageId ScuHeadstageId { get; set; }

		public Me2100HeadstageSetting(string label, int numChannels, string serial, int headstageNumberOfStimulationChannels, EnScuHeadstageId hsId)
		{
			Version = 1;
			// The channel count is appended to the label, so a label "HS" with 32 channels becomes
			// "HS 32". All channels start selected.
			Label = string.Format("{0} {1}", label, numChannels);
			ChannelSelection = new List<bool>();
			ChannelSelection = Enumerable.Repeat(true, numChannels).ToList();
			NumberOfStimulationChannels = headstageNumberOfStimulationChannels;
			SerialNumber = serial;
			Selected = true;
			Connected = true;
			ScuHeadstageId = hsId;
			// other parameters might be changed after construction but before sample rate changes affect them
		}

		public Me2100HeadstageSetting()
		{
			Version = 1;
			ChannelSelection = new List<bool>();
		}

		/// <summary>
		/// ChannelSelection is copied into a new list, so a later change to one instance's flags
		/// does not reach the other. Version is reset to 1 instead of being copied. string.Copy
		/// throws ArgumentNullException when SerialNumber or Label is null.
		/// </summary>
		public Me2100HeadstageSetting(Me2100HeadstageSetting obj)
		{
			Version = 1;
			Connected = obj.Connected;
			ChannelSelection = obj.ChannelSelection.ToList();
			Me2100CurrentRangeInNanoAmp = obj.Me2100CurrentRangeInNanoAmp;
			Me2100CurrentResolutionInNanoAmp = obj.Me2100CurrentResolutionInNanoAmp;
			Me2100VoltageRangeInMicroVolt = obj.Me2100VoltageRangeInMicroVolt;
			Me2100VoltageResolutionInMicroVolt = obj.Me2100VoltageResolutionInMicroVolt;
			Me2100TimeResolutionInNanoSeconds = obj.Me2100TimeResolutionInNanoSeconds;
			NumberOfStimulationChannels = obj.NumberOfStimulationChannels;
			SerialNumber = string.Copy(obj.SerialNumber);
			HeadstageConnectorIndex = obj.HeadstageConnectorIndex;
			MultiInstanceArrayIndex = obj.MultiInstanceArrayIndex;
			Label = string.Copy(obj.Label);
			Selected = obj.Selected;
			ConsecutiveHeadstageIndex = obj.ConsecutiveHeadstageIndex;
			Gain = obj.Gain;
			AdcRange = obj.AdcRange;
			AdcBits = obj.AdcBits;
			DacVoltageRange = obj.DacVoltageRange;
			DacVoltageResolution = obj.DacVoltageResolution;
			DacCurrentRange = obj.DacCurrentRange;
			DacCurrentResolution = obj.DacCurrentResolution;
			DacBits = obj.DacBits;
			ScuHeadstageId = obj.ScuHeadstageId;
		}

		/// <summary>
		/// Marks the headstage disconnected and deselects every channel but keeps the channel
		/// count.
		/// </summary>
		public void Clear()
		{
			Connected = false;
			for (int channelIndex = 0; channelIndex < ChannelSelection.Count; channelIndex++)
			{
				ChannelSelection[channelIndex] = false;
			}
		}

		/// <summary>
		/// Rejects serials that carry the placeholder prefix and serials shorter than 4 or longer
		/// than 10 characters. For example, "? 3" from MakeInvalidMe2100HeadstageSerialNumber fails
		/// on both counts.
		/// </summary>
		public bool IsValidMe2100HeadstageSerialNumber()
		{
			if (SerialNumber.StartsWith(InvalidMe2100HeadstageSerialNumberPrefix) || SerialNumber.Length < 4 || SerialNumber.Length > 10)
				return false;

			return true;
		}

		/// <summary>
		/// Checks only the prefix, so an 11-character serial without the prefix passes here but
		/// fails the instance check.
		/// </summary>
		public static bool IsValidMe2100HeadstageSerialNumber(string serial)
		{
			return !serial.StartsWith(InvalidMe2100HeadstageSerialNumberPrefix);
		}

		/// <summary>
		/// Builds a placeholder serial from the prefix, a space and the index, so index 2 gives "?
		/// 2".
		/// </summary>
		public static string MakeInvalidMe2100HeadstageSerialNumber(int index)
		{
			return string.Format("{0} {1}", InvalidMe2100HeadstageSerialNumberPrefix, index);
		}

		/// <summary>
		/// Channel flags are written as elements Channel1 to ChannelN holding "1" or "0". A Size
		/// attribute tells Read how many flags to consume. Booleans are written as "True" or
		/// "False", which bool.Parse in Read accepts.
		/// </summary>
		public void Write(XmlWriter writer)
		{
			writer.WriteStartElement(Name);
			writer.WriteElementString("Version", Version.ToString());
			writer.WriteStartElement("ChannelSelection");
			writer.WriteAttributeString("Size", ChannelSelection.Count.ToString());
			for (int channelIndex = 0; channelIndex < ChannelSelection.Count; channelIndex++)
			{
				writer.WriteElementString("Channel" + (channelIndex + 1).ToString(), ChannelSelection[channelIndex] ? "1" : "0");
			}
			writer.WriteEndElement();
			writer.WriteElementString("Label", Label);
			writer.WriteElementString("Connected", Connected.ToString());
			writer.WriteElementString("Selected", Selected.ToString());
			writer.WriteElementString("SerialNumber", SerialNumber);
			writer.WriteElementString("HeadstageConnectorIndex", HeadstageConnectorIndex.ToString());
			writer.WriteElementString("MultiInstanceArrayIndex", MultiInstanceArrayIndex.ToString());
			writer.WriteElementString("ConsecutiveHeadstageIndex", ConsecutiveHeadstageIndex.ToString());
			// The enum is stored as its integer value and cast back in Read.
			writer.WriteElementString("ScuHeadstageId", ((int)ScuHeadstageId).ToString());
			writer.WriteEndElement();
		}

		/// <summary>
		/// Expects a reader positioned at or inside this setting's element and reads nodes until
		/// the end tag named Name. Child elements are matched by name. ChannelSelection is emptied
		/// first, so its flags are replaced, while fields whose elements are absent keep their
		/// current values. A malformed number or boolean makes Parse throw FormatException.
		/// </summary>
		public void Read(XmlReader reader)
		{
			ChannelSelection.Clear();
			while (reader.Read())
			{
				if (reader.Name == Name && !reader.IsStartElement())
				{
					break;
				}
				if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement && reader.IsStartElement())
				{
					if (reader.Name == "Version")
					{
						var versionsString = reader.ReadString();

						Version = int.Parse(versionsString);
					}
					if (reader.Name == "ChannelSelection")
					{
						int size;
						// A missing or non-numeric Size parses to 0, so no flags are read. Each
						// pass steps to the next child and reads it as a string, and any value
						// other than 0 counts as selected.
						int.TryParse(reader.GetAttribute("Size"), out size);
						for (int channelIndex = 0; channelIndex < size; channelIndex++)
						{
							reader.Read();
							int selected = int.Parse(reader.ReadElementString());
							ChannelSelection.Add(selected != 0);
						}
					}
					if (reader.Name == "Label")
					{
						Label = reader.ReadElementString();
					}
					if (reader.Name == "Connected")
					{
						Connected = bool.Parse(reader.ReadElementString());
					}
					if (reader.Name == "Selected")
					{
						Selected = bool.Parse(reader.ReadElementString());
					}
					if (reader.Name == "SerialNumber")
					{
						var sn = reader.ReadElementString();
						SerialNumber = sn;
					}
					if (reader.Name == "HeadstageConnectorIndex")
					{
						var hci = reader.ReadElementString();
						HeadstageConnectorIndex = int.Parse(hci);
					}
					if (reader.Name == "MultiInstanceArrayIndex")
					{
						var hci = reader.ReadElementString();
						MultiInstanceArrayIndex = int.Parse(hci);
					}
					if (reader.Name == "ConsecutiveHeadstageIndex" || reader.Name == "VirtualDevice")
					{
						// read both from previous name (int) and fromnew name
						int hsi = int.Parse(reader.ReadElementString());
						ConsecutiveHeadstageIndex = hsi;
					}
					if (reader.Name == "ScuHeadstageId")
					{
						var id = int.Parse(reader.ReadElementString());
						ScuHeadstageId = (EnScuHeadstageId)id;
					}
				}
			}
		}

		/// <summary>
		/// The prefix that marks a placeholder serial. It is set by a static initializer, so it is
		/// ready before any member of the class uses it.
		/// </summary>
		private static string InvalidMe2100HeadstageSerialNumberPrefix = "?";
	}
}
