using System.Collections.Generic;
using System.Linq;
using System.Xml;
using YAXLib;

namespace Branelor.DeviceTools
{
    /// <summary>
    /// Settings of one ME2100 SCU. Headstage settings are keyed by serial number and persisted in a
    /// hand-written XML layout whose element order and nesting Read depends on.
    /// </summary>
    public class Me2100ScuSettings
    {
        /// <summary>
        /// Max. number of ME2100 headstages connected to a SCU.
        /// </summary>
        public static readonly int MaxNumberOfMe2100Headstages = 4;

        /// <summary>
        /// Names the section that holds ME2100SCU Settings
        /// </summary>
        private const string Name = "Me2100Settings";

        /// <summary>
        /// Duration of data acquisition in suspend mode if no
        /// other duration is found in settings.
        /// </summary>
        private const int DefaultSuspendModeAcqDuration = 300;

        /// <summary>
        /// Duration of sleep mode in suspend mode if no
        /// other duration is found in settings.
        /// </summary>
        private const int DefaultSuspendModeSleepDuration = 3300;

        /// <summary>
        /// Gets or sets the version of the content this instance holds.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Device name. Must be unique.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = null)]
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets or sets the settings of each ME2100 headstage. Serial number
        /// is key and the headstage setting is the value.
        /// This is data saved to Xml settings file
        /// </summary>
        public Dictionary<string, Me2100HeadstageSetting> HeadstageSettings { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether MultiHeadstageMode is selected or not.
        /// It enables the selection of user selected headstages via GUI.
        /// This is data saved to Xml settings file
        /// </summary>
        public bool MultiHeadstageMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether more than one ME2100 Scu is used.
        /// </summary>
        public bool IsMe2100MultiInstanceMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether suspend mode is enabled or not.
        /// It allows an automatic acquisition duration followed by a sleep period.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = false)]
        public bool SuspendModeEnabled { get; set; }

        /// <summary>
        /// Gets or sets the acquisition duration in suspend mode.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = DefaultSuspendModeAcqDuration)]
        public int SuspendModeAcqDuration { get; set; }

        /// <summary>
        /// Gets or sets the sleep duration in suspend mode.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = DefaultSuspendModeSleepDuration)]
        public int SuspendModeSleepDuration { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the SCU which shall be used.
        /// </summary>
        public string SelectedMultiInstanceSerialNumber { get; set; }

        public Me2100ScuSettings()
        {
            Initialize();
        }

        public Me2100ScuSettings(string deviceName)
        {
            Initialize();
            DeviceName = deviceName;
        }

        /// <summary>
        /// Provides default initialization of the instance fields.
        /// </summary>
        private void Initialize()
        {
            // Write emits this Version, and Read takes suspend-mode values only when the stored
            // Version is above 1. Files with Version 1 therefore keep the suspend defaults set
            // below.
            Version = 2;
            HeadstageSettings = new Dictionary<string, Me2100HeadstageSetting>();
            MultiHeadstageMode = true;
            IsMe2100MultiInstanceMode = false;
            SelectedMultiInstanceSerialNumber = string.Empty;
            SuspendModeEnabled = false;
            SuspendModeAcqDuration = DefaultSuspendModeAcqDuration;
            SuspendModeSleepDuration = DefaultSuspendModeSleepDuration;
        }

        /// <summary>
        /// Creates the available Me2100 headstage settings from
        /// the settings created on the scanning process.
        /// </summary>
        /// <param name="headstageIDs">List of the headstage settings.</param>
        /// <returns>Ok, if conversion was possible, else a fail result.</returns>
        public DeviceResult CreateHeadstageSettingsFromScan(List<Me2100HeadstageSetting> headstageIDs)
        {
            bool foundDuplicate = false;
            string tmpResult = "Headstage serial number found multiple times: ";

            HeadstageSettings = new Dictionary<string, Me2100HeadstageSetting>();

            foreach (Me2100HeadstageSetting id in headstageIDs)
            {
                if (HeadstageSettings.ContainsKey(id.SerialNumber))
                {
                    foundDuplicate = true;
                    tmpResult += id.SerialNumber;
                    tmpResult += ", ";
                    continue;
                }

                HeadstageSettings.Add(id.SerialNumber, id);
            }

            DeviceResult result;
            if (foundDuplicate)
            {
                result = DeviceResult.CreateFailResult(tmpResult);
            }
            else
            {
                result = DeviceResult.CreateOkResult();
            }

            return result;
        }

        /// <summary>
        ///  Returns the number of found and selected headstages for this scu.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfSelectedMe2100Headstages()
        {
            int count = 0;

            foreach (KeyValuePair<string, Me2100HeadstageSetting> item in HeadstageSettings)
            {
                if (item.Value.Selected)
                {
                    ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// Enables channel with selected hardwareID and connected to headstage with specified serial number.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="selected"></param>
        /// <param name="hardwareID"></param>
        public void SetChannelSelected(string serialNumber, bool selected, int hardwareID)
        {
            // hardwareID is a zero-based index into ChannelSelection. An unknown serial number
            // throws KeyNotFoundException, and an index outside 0..NumberOfChannels-1 throws
            // ArgumentOutOfRangeException.
            HeadstageSettings[serialNumber].ChannelSelection[hardwareID] = selected;
        }

        /// <summary>
        /// Returns list of selected Me2100 headstage settings which were
        /// stored during scan.
        /// </summary>
        /// <returns></returns>
        public List<Me2100HeadstageSetting> GetSelectedMe2100HeadstageSettings()
        {
            List<Me2100HeadstageSetting> headstageSettingList = new List<Me2100HeadstageSetting>();

            List<string> selectedSerialNumberList = GetSelectedSerialNumbers();
            foreach (string serialNumber in selectedSerialNumberList)
            {
                // The lookup uses each value's SerialNumber, so it requires that to equal the key.
                // CreateHeadstageSettingsFromScan ensures this; after Read it holds only if the
                // file's key and SerialNumber agree.
                headstageSettingList.Add(HeadstageSettings[serialNumber]);
            }
            return headstageSettingList;
        }

        /// <summary>
        /// Returns serial numbers of user selected Me2100 headstages.
        /// </summary>
        /// <returns>List of serialnumbers.</returns>
        private List<string> GetSelectedSerialNumbers()
        {
            List<string> serialNumbers = new List<string>();

            foreach (KeyValuePair<string, Me2100HeadstageSetting> item in HeadstageSettings)
            {
                if (item.Value.Selected)
                {
                    serialNumbers.Add(item.Value.SerialNumber);
                }
            }

            return serialNumbers;
        }

        /// <summary>
        ///  Allows serialization using an XmlWriter.
        /// </summary>
        /// <param name="writer"></param>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement(Name);
            // Version is an attribute here, so Read has it from the start tag before any child is
            // handled.
            writer.WriteAttributeString("Version", Version.ToString());

            // Headstage related settings
            writer.WriteElementString("MultiHeadstageMode", MultiHeadstageMode.ToString());

            // ME2100 SCU instance related settings
            writer.WriteElementString("IsMe2100MultiInstanceMode", IsMe2100MultiInstanceMode.ToString());
            writer.WriteElementString("SelectedMultiInstanceSerialNumber", SelectedMultiInstanceSerialNumber);

            // Suspend mode setting
            writer.WriteElementString("SuspendModeEnabled", SuspendModeEnabled.ToString());
            writer.WriteElementString("SuspendModeAcqDuration", SuspendModeAcqDuration.ToString());
            writer.WriteElementString("SuspendModeSleepDuration", SuspendModeSleepDuration.ToString());

            // Device name, HeadstageSettings dictionary
            writer.WriteElementString("DeviceName", DeviceName);
            writer.WriteStartElement("HeadstageSettings");
            // Read uses Count to know how many items follow. Without this attribute the dictionary
            // is not read at all.
            writer.WriteAttributeString("Count", HeadstageSettings.Count.ToString());

            foreach (KeyValuePair<string, Me2100HeadstageSetting> item in HeadstageSettings)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                writer.WriteString(item.Key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                item.Value.Write(writer);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Allows deserialization using an XmlReader.
        /// </summary>
        /// <param name="reader"></param>
        public void Read(XmlReader reader)
        {
            // Starts from an empty dictionary. Scalar fields missing from the XML keep their
            // current values, and the loop ends on this section's end tag.
            HeadstageSettings.Clear();

            reader.MoveToContent();
            do
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == Name)
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement && reader.IsStartElement())
                {
                    if (reader.Name == Name)
                    {
                        string temp = reader.GetAttribute("Version");
                        Version = int.Parse(temp);
                    }

                    // Headstage related settings
                    if (reader.Name == "MultiHeadstageMode")
                    {
                        string temp = reader.ReadElementString();
                        MultiHeadstageMode = bool.Parse(temp);
                    }

                    // ME2100 SCU instance related settings
                    if (reader.Name == "IsMe2100MultiInstanceMode")
                    {
                        string temp = reader.ReadElementString();
                        IsMe2100MultiInstanceMode = bool.Parse(temp);
                    }

                    if (reader.Name == "SelectedMultiInstanceSerialNumber")
                    {
                        SelectedMultiInstanceSerialNumber = reader.ReadElementString();
                    }

                    // Suspend mode settings
                    if (Version > 1)
                    {
                        if (reader.Name == "SuspendModeEnabled")
                        {
                            // ReadString leaves the reader on the end tag, so the outer Read moves
                            // on to the next sibling.
                            string temp = reader.ReadString();

                            SuspendModeEnabled = bool.Parse(temp);
                        }

                        if (reader.Name == "SuspendModeAcqDuration")
                        {
                            string temp = reader.ReadString();

                            SuspendModeAcqDuration = int.Parse(temp);
                        }

                        if (reader.Name == "SuspendModeSleepDuration")
                        {
                            string temp = reader.ReadString();

                            SuspendModeSleepDuration = int.Parse(temp);
                        }
                    }

                    if (reader.Name == "DeviceName")
                    {
                        DeviceName = reader.ReadElementString();
                    }

                    if (reader.Name == "HeadstageSettings")
                    {
                        string temp = reader.GetAttribute("Count");

                        if (temp != null)
                        {
                            // get count of headstage settings
                            int count = int.Parse(temp);

                            // read until start of first element or next node inside this node
                            reader.Read();

                            for (int i = 0; count != 0 && i < count; ++i)
                            {
                                reader.ReadStartElement("item");

                                reader.ReadStartElement("key");
                                string serialNumber = reader.ReadString();
                                reader.ReadEndElement();

                                reader.ReadStartElement("value");
                                // The headstage start tag is consumed here, so settings.Read
                                // begins inside it. That Read stops on the headstage end tag,
                                // which the first ReadEndElement below consumes, followed by value
                                // and item.
                                reader.ReadStartElement("Me2100HeadstageSetting");
                                Me2100HeadstageSetting settings = new Me2100HeadstageSetting();
                                settings.Read(reader);
                                reader.ReadEndElement();
                                reader.ReadEndElement();
                                reader.ReadEndElement();

                                // A serial number repeated in the file makes Add throw
                                // ArgumentException.
                                HeadstageSettings.Add(serialNumber, settings);
                            }
                        }
                    }
                }
            }
            while (reader.Read());
        }

        /// <summary>
        /// Returns a list of W2100StgInfos of all headstages for this ME2100 SCU.
        /// Headstages that are not connected get an entry with timeslot number -1.
        /// </summary>
        /// <returns>The list of W2100StgInfos</returns>
        public List<W2100StgInfo> GetMe2100StgInfos()
        {
            List<W2100StgInfo> stgInfos = new List<W2100StgInfo>();

            foreach (KeyValuePair<string, Me2100HeadstageSetting> item in HeadstageSettings)
            {
                Me2100HeadstageSetting hs = item.Value;
                if (hs.Connected)
                {
                    // Connected headstages are always reported as Neuro here, with the connector
                    // index as timeslot.
                    EnW2100StimulationType enW2100StimulationType = EnW2100StimulationType.Neuro;
                    W2100StgInfo stgInfo = new W2100StgInfo
                    {
                        CurrentRangeInNanoAmp = hs.Me2100CurrentRangeInNanoAmp,
                        CurrentResolutionInNanoAmp = hs.Me2100CurrentResolutionInNanoAmp,
                        VoltageRangeInMicroVolt = hs.Me2100VoltageRangeInMicroVolt,
                        VoltageResolutionInMicroVolt = hs.Me2100VoltageResolutionInMicroVolt,
                        TimeResolutionInNanoSeconds = hs.Me2100TimeResolutionInNanoSeconds,
                        SerialNumber = hs.SerialNumber,
                        StimulationType = enW2100StimulationType,
                        TimeslotNumber = hs.HeadstageConnectorIndex,
                        ConsecutiveHeadstageIndex = hs.ConsecutiveHeadstageIndex,
                        DacVoltageRange = hs.DacVoltageRange,
                        DacVoltageResolution = hs.DacVoltageResolution,
                        DacCurrentRange = hs.DacCurrentRange,
                        DacCurrentResolution = hs.DacCurrentResolution,
                        DacBits = hs.DacBits
                    };
                    stgInfos.Add(stgInfo);
                }
                else
                {
                    W2100StgInfo stgInfo = new W2100StgInfo
                    {
                        SerialNumber = string.Empty,
                        TimeslotNumber = -1,
                    };
                    stgInfos.Add(stgInfo);
                }
            }

            return stgInfos;
        }

        public Me2100ScuSettings Copy()
        {
            // The headstage settings are deep-copied through the copy constructor, so edits to the
            // copy do not reach this instance. Each copied headstage gets Version 1.
            Me2100ScuSettings copy = new Me2100ScuSettings(this.DeviceName)
            {
                HeadstageSettings = new Dictionary<string, Me2100HeadstageSetting>()
            };
            foreach (KeyValuePair<string, Me2100HeadstageSetting> headstageSetting in HeadstageSettings)
            {
                copy.HeadstageSettings.Add(headstageSetting.Key, new Me2100HeadstageSetting(headstageSetting.Value));
            }
            // Assigned after construction so the copy keeps this instance's Version rather than
            // Initialize's 2.
            copy.Version = Version;
            copy.MultiHeadstageMode = MultiHeadstageMode;
            copy.IsMe2100MultiInstanceMode = IsMe2100MultiInstanceMode;
            copy.SelectedMultiInstanceSerialNumber = SelectedMultiInstanceSerialNumber;
            copy.SuspendModeEnabled = SuspendModeEnabled;
            copy.SuspendModeAcqDuration = SuspendModeAcqDuration;
            copy.SuspendModeSleepDuration = SuspendModeSleepDuration;

            return copy;
        }

        public List<int> GetStgTimeslotNumbersOrConnectorIndices()
        {
            // One entry per dictionary item, including -1 for each headstage that is not
            // connected.
            return GetMe2100StgInfos().Select(n => n.TimeslotNumber).ToList();
        }

        public List<int> GetValidStimulationTimeslotNumbers()
        {
            // Get only those timeslots with headstages that are enabled for stimulation.
            List<int> timeSlots = new List<int>();
            foreach (var item in GetMe2100StgInfos())
            {
                // Connected headstages always pass, since GetMe2100StgInfos marks them Neuro.
                // Whether the -1 entries pass depends on the default value of
                // EnW2100StimulationType.
                if (item.StimulationType == EnW2100StimulationType.Neuro ||
                    item.StimulationType == EnW2100StimulationType.Opto)
                {
                    timeSlots.Add(item.TimeslotNumber);
                }
            }

            return timeSlots;
        }
    }
}
