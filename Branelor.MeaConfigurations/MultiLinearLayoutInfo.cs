using System;
using System.Collections.Generic;
using System.Linq;
using YAXLib;

namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// The layout information for a segmented MultiLinear MEA.
    /// It maps the amplifer channels to headstage segments and electrodes.
    /// </summary>
    public class MultiLinearLayoutInfo
    {
        /// <summary>
        /// The headstage index used by the index-based methods is a key's position in this
        /// dictionary's enumeration, so those methods all read the same order.
        /// </summary>
        private Dictionary<string, List<MultiLinearChannel>> multiLinear;

        /// <summary>
        /// Holds information on the headstage segments.
        /// The key for the dictionary is the serial number of the headsatge.
        /// The value list holds the channel information for the current headstage.
        /// </summary>
        [YAXDictionary(EachPairName = "HeadstageInfo", KeyName = "SerialNumber", ValueName = "MultiLinearChannels")]
        public Dictionary<string, List<MultiLinearChannel>> MultiLinear
        {
            get { return multiLinear; }
            set { multiLinear = value; }
        }

        /// <summary>
        /// YAXLib needs this constructor for deserialization.
        /// </summary>
        public MultiLinearLayoutInfo()
        {
            // Starts with an empty dictionary so Add and the lookups work on a fresh instance
            // before YAXLib fills it.
            MultiLinear = new Dictionary<string, List<MultiLinearChannel>>();
        }

        /// <summary>
        /// This constructor is used to generated the MEA Layout file.
        /// </summary>
        /// <param name="multiLinear">The dictionary that holds the headstage information.
        /// The dictionary key is the serial number of the headstage. The dictionary value is a MultiLinearChannel list
        /// holding the segment specific information.
        /// </param>
        public MultiLinearLayoutInfo(Dictionary<string, List<MultiLinearChannel>> multiLinear)
        {
            MultiLinear = multiLinear;
        }
        /// <summary>
        /// Adds information about an additional headstage.
        /// </summary>
        /// <param name="serialNumber">The serial number of the headstage.</param>
        /// <param name="channels">The electrode channels of the headstage and their mapping to the amplifier.</param>
        public void Add(string serialNumber, List<MultiLinearChannel> channels)
        {
            // Dictionary.Add throws on a serial number that is already present or null, so each
            // headstage can be added only once.
            MultiLinear.Add(serialNumber, channels);
        }

        /// <summary>
        /// Updates the electrode type for the first MultiLinear segment/channel with the given hardware-ID.
        /// </summary>
        /// <param name="hwid">The hardware-ID of the channel.</param>
        /// <param name="enElectrodeType">The electrode type.</param>
        public void UpdateElectrodeType(int hwid, MeaElectrode.EnElectrodeType enElectrodeType)
        {
            // Headstages are searched in enumeration order and only the first channel with this
            // hardware-ID is changed. If no channel matches, nothing changes and no error is
            // raised.
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                MultiLinearChannel mlc = kPair.Value.Find(c => c.HwID == hwid);
                if (mlc == null)
                    continue;
                mlc.EnElectrodeType = enElectrodeType;
                // Stops after the first match, so a hardware-ID repeated in a later headstage
                // keeps its old type.
                return;
            }
        }
        /// <summary>
        /// Returns the electrode type based on the hardware-ID.
        /// </summary>
        /// <param name="hwid">The hardware-ID.</param>
        /// <returns>Returns the electrode type.</returns>
        public MeaElectrode.EnElectrodeType GetElectrodeTypeFromHardwareID(int hwid)
        {
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                MultiLinearChannel mlc = kPair.Value.Find(c => c.HwID == hwid);
                if (mlc != null)
                    return mlc.EnElectrodeType;
            }
            // Reached only when no headstage holds a channel with this hardware-ID.
            return MeaElectrode.EnElectrodeType.Unknown; // Should never occur
        }
        /// <summary>
        /// Returns a list of hardware-IDs that are part of the MultiLinear layout.
        /// </summary>
        /// <returns>The list of hardware-IDs.</returns>
        public List<int> GetAllHardwareIDs()
        {
            // IDs come out headstage by headstage, in stored channel order; duplicates across
            // headstages are kept.
            List<int> hardwareIDs = new List<int>();
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                foreach (MultiLinearChannel mlc in kPair.Value)
                    hardwareIDs.Add(mlc.HwID);
            }
            return hardwareIDs;
        }

        /// <summary>
        /// Returns a list of all the channel names for a given MultiLinear layout.
        /// </summary>
        /// <returns>The list of channel names.</returns>
        public List<string> GetAllChannelNames()
        {
            List<string> channelNames = new List<string>();
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                foreach (MultiLinearChannel mlc in kPair.Value)
                    channelNames.Add(mlc.ChannelName);
            }
            return channelNames;
        }

        /// <summary>
        /// MultiLinear MEAs are using hardware-IDs that are shifted by an offset.
        /// This method returns the offset which must be added to the hardware-ID to obtain
        /// the original amplifier hardware-ID.
        /// </summary>
        /// <param name="hwID">The hardware-ID of the channel that depends on this offset.</param>
        /// <returns>The offset.</returns>
        public int GetHardwareIDOffset(int hwID)
        {
            // The first channel with a matching HwID decides the offset.
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                foreach (MultiLinearChannel mlc in kPair.Value)
                {
                    if (hwID == mlc.HwID)
                        return mlc.Offset;
                }
            }

            // An unknown hardware-ID gets offset 0, so GetHardwareIDWithoutOffset returns it
            // unchanged.
            return 0;
        }


        /// <summary>
        /// Returns the hardware-ID without applying an offset.
        /// </summary>
        /// <param name="hardwareID">A MultiLinear hardware-ID with an offset.</param>
        /// <returns>The amplifiers original hardware-ID.</returns>
        public int GetHardwareIDWithoutOffset(int hardwareID)
        {
            int offset = GetHardwareIDOffset(hardwareID);
            // Example: HwID 130 stored with offset 128 gives amplifier channel 2.
            return (hardwareID - offset);
        }

        /// <summary>
        /// Returns the serial numbers (ordered) from the dictionary.
        /// </summary>
        /// <returns>The serial number list.</returns>
        public List<string> GetSerialNumbers()
        {
            // Builds a new list on each call, so callers may change it without touching the
            // layout.
            return MultiLinear.Keys.ToList<string>();
        }

        /// <summary>
        /// Returns the association of a headstage index and its serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number of the headstage.</param>
        /// <returns>The headstage index.</returns>
        public int GetIndexFromSerialNumber(string serialNumber)
        {
            // Gives -1 when the serial number is not a key.
            return GetSerialNumbers().IndexOf(serialNumber);
        }

        /// <summary>
        /// Retrieves a list of hardware-IDs belonging to the headstage (serial number) passed as a parameter.
        /// </summary>
        /// <param name="serialNumber">The serial number of the headstage.</param>
        /// <returns>The list of hardware-IDs.</returns>
        public List<int> GetHardwareIDsForSerialNumber(string serialNumber)
        {
            List<int> hwIDs = new List<int>();
            // The dictionary indexer throws KeyNotFoundException for an unknown serial number.
            foreach (MultiLinearChannel mlc in MultiLinear[serialNumber])
                hwIDs.Add(mlc.HwID);
            return hwIDs;
        }

        /// <summary>
        /// Returns hardware-IDs with an offset that depends on the headstage index.
        /// This is used to map the hardware-IDs to the corresponding tab for data display.
        /// </summary>
        /// <param name="index">The index of the headstage.</param>
        /// <returns>A list of hardware-IDs with an appropriate offset.</returns>
        public List<int> GetHardwareIDsWithOffsetFromIndex(int index)
        {
            List<string> serialNumbers = GetSerialNumbers();

            // An index outside the headstage count throws. HwIDs are returned as stored; the
            // headstage offset is already part of them, with nothing added here.
            List<MultiLinearChannel> mlcs = MultiLinear[serialNumbers[index]];

            List<int> hwIDs = new List<int>();
            for (int i = 0; i < mlcs.Count; i++)
                hwIDs.Add(mlcs[i].HwID);

            return hwIDs;
        }

        /// <summary>
        /// Returns the hardware-ID with offset of the headstage channel whose hardware-ID without offset equals the given one.
        /// This is used to map an electrode ID to the corresponding hardware-ID of the headstage.
        /// </summary>
        /// <param name="index">The index of the headstage.</param>
        /// <param name="hwid">The hardware ID of the amplifier channel.</param>
        /// <returns>The hardware-ID with offset, or -1 if none matches.</returns>
        public int GetHardwareIDWithOffsetFromIndex(int index, int hwid)
        {
            List<string> serialNumbers = GetSerialNumbers();

            List<MultiLinearChannel> mlcs = MultiLinear[serialNumbers[index]];

            for (int i = 0; i < mlcs.Count; i++)
                if (mlcs[i].HwID - mlcs[i].Offset == hwid)
                    return mlcs[i].HwID;
            // Returned when no channel of this headstage maps to the given amplifier channel.
            return MeaLayout.InvalidHardwareID;
        }

        /// <summary>
        /// Based on the hardware-ID returns the serial number of the corresponding headstage.
        /// </summary>
        /// <param name="hwID">The hardware-ID of an active electrode.</param>
        /// <returns>The serial number of the corresponding headstage.</returns>
        public string GetSerialNumberForHwID(int hwID)
        {
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                foreach (MultiLinearChannel mlc in kPair.Value)
                {
                    if (mlc.HwID == hwID)
                        return kPair.Key;
                }
            }
            // An empty string means no headstage holds this hardware-ID.
            return string.Empty;
        }

        /// <summary>
        /// Based on the hardware-ID returns the headstage index.
        /// </summary>
        /// <param name="hwid">The hardware-ID of an active electrode.</param>
        /// <returns>The headstage index.</returns>
        public int GetIndexFromHardewareIDWithOffset(int hwid)
        {
            // Counts headstages in the same order as GetSerialNumbers, so the result agrees with
            // GetIndexFromSerialNumber. Gives -1 when the ID is not found.
            int index = 0;
            foreach (KeyValuePair<string, List<MultiLinearChannel>> kPair in MultiLinear)
            {
                foreach (MultiLinearChannel mlc in kPair.Value)
                {
                    if (mlc.HwID == hwid)
                    {
                        return index;
                    }
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Creates the MultiLinear layout information based on a list of headstage serial numbers, hardware-IDs, and the number of channels.
        /// </summary>
        /// <param name="channelLayout">The channel layout list parsed from a back-end XML file.</param>
        /// <param name="multiLinear">The multi-linear layout information for the current headstage.</param>
        /// <param name="headstageOffset">The offset that depends on the headstage index.</param>
        public static void CreateLayoutInfoFromHeadstageInfo(List<(string, int, List<MeaElectrode.EnElectrodeType>)> channelLayout, out MultiLinearLayoutInfo multiLinear, int headstageOffset)
        {
            multiLinear = new MultiLinearLayoutInfo();
            int index = 0;
            foreach ((string, int, List<MeaElectrode.EnElectrodeType>) ch in channelLayout)
            {
                List<MultiLinearChannel> mlcs = new List<MultiLinearChannel>();
                for (int i = 0; i < ch.Item2; i++)
                {
                    // Channels of headstage n occupy a block starting at n * headstageOffset.
                    // Example: offset 128, index 2, i 5 gives HwID 261 with Offset 256.
                    int hwid = i + index * headstageOffset;
                    // Letter 'A' plus the headstage position, and a 1-based channel number.
                    // Example: the second headstage's third channel is "B3".
                    string channelName = String.Format("{0}{1}", System.Convert.ToChar(index + 65), (i + 1));
                    // Item3 must hold at least Item2 electrode types, otherwise the indexer
                    // throws.
                    mlcs.Add(new MultiLinearChannel(hwid, index * headstageOffset, channelName, ch.Item3[i]));
                }
                // A repeated serial number throws from Add, and the exception leaves this method.
                multiLinear.Add(ch.Item1, mlcs);
                index++;
            }
        }

        /// <summary>
        /// Creates the MultiLinear layout information based on a list of headstage serial numbers, hardware-IDs, and the number of channels.
        /// </summary>
        /// <param name="channelLayout">The channel layout list parsed from a back-end XML file.</param>
        /// <param name="multiLinear">The multi-linear layout information for the current headstage.</param>
        /// <param name="headstageOffset">The offset that depends on the headstage index.</param>
        public static void CreateLayoutInfoFromHeadstageInfoNew(HeadstageChannelLayoutInfoList channelLayout, out MultiLinearLayoutInfo multiLinear, int headstageOffset)
        {
            multiLinear = new MultiLinearLayoutInfo();
            int index = 0;
            foreach (HeadstageChannelLayoutInfo ch in channelLayout)
            {
                List<MultiLinearChannel> mlcs = new List<MultiLinearChannel>();
                for (int i = 0; i < ch.NumberOfChannels; i++)
                {
                    // The hardware-ID comes from the layout data rather than being computed. The
                    // offset below still depends only on the headstage's position in the list.
                    int hwid = ch.HeadstageElectrodeInfos[i].HardwareID;
                    int indexInChannelOrder = ch.HeadstageElectrodeInfos[i].IndexInChannelOrder;
                    // The letter follows the electrode's IndexInChannelOrder, not the headstage
                    // position; the number is the 1-based position within this headstage.
                    string channelName = String.Format("{0}{1}", System.Convert.ToChar(indexInChannelOrder + 65), (i + 1));
                    mlcs.Add(new MultiLinearChannel(hwid, index * headstageOffset, channelName, ch.HeadstageElectrodeInfos[i].ElectrodeType));
                }
                multiLinear.Add(ch.SerialNumber, mlcs);
                index++;
            }
        }
        /// <summary>
        /// Creates the MultiLinear layout information based on a list of headstage serial numbers, hardware-IDs, and the number of channels.
        /// The offset is calculated as the difference of the outer hardware-IDs.
        /// </summary>
        /// <param name="channelLayout">The channel layout list parsed from a back-end XML file.</param>
        /// <param name="multiLinear">The multi-linear layout information for the current headstage.</param>
        public static void CreateLayoutInfoFromHeadstageInfoWithVariableOffset(HeadstageChannelLayoutInfoList channelLayout, out MultiLinearLayoutInfo multiLinear)
        {
            multiLinear = new MultiLinearLayoutInfo();
            int index = 0;
            foreach (HeadstageChannelLayoutInfo ch in channelLayout)
            {
                List<MultiLinearChannel> mlcs = new List<MultiLinearChannel>();
                for (int i = 0; i < ch.NumberOfChannels; i++)
                {
                    int hwid = ch.HeadstageElectrodeInfos[i].HardwareID;
                    int indexInChannelOrder = ch.HeadstageElectrodeInfos[i].IndexInChannelOrder;
                    string channelName = String.Format("{0}{1}", System.Convert.ToChar(indexInChannelOrder + 65), (i + 1));
                    // The offset is looked up per electrode by IndexInChannelOrder, so channels of
                    // one headstage may carry different offsets.
                    int hwIDOffset = channelLayout.GetOffsetFromOrderedList(ch.HeadstageElectrodeInfos[i].IndexInChannelOrder);
                    mlcs.Add(new MultiLinearChannel(hwid, hwIDOffset, channelName, ch.HeadstageElectrodeInfos[i].ElectrodeType));
                }
                multiLinear.Add(ch.SerialNumber, mlcs);
                index++;
            }
        }


        /// <summary>
        /// This class represents MultiLinear channels.
        /// </summary>
        public class MultiLinearChannel
        {
            private int hwID;
            private int offset;
            private string channelName;
            private MeaElectrode.EnElectrodeType enElectrodeType;

            /// <summary>
            /// The hardware-ID of an amplifier channel.
            /// </summary>
            public int HwID
            {
                get { return hwID; }
                set { hwID = value; }
            }
            /// <summary>
            /// The offset that needs to be applied to the hardware-ID to obtain the amplifier channel number.
            /// </summary>
            public int Offset
            {
                get { return offset; }
                set { offset = value; }
            }

            /// <summary>
            /// The mapped electrode name / number.
            /// </summary>
            /// <remarks>
            /// Each headstage uses A1, A2, A3, ..., B1, B2, ... to identify the electrodes. The tab name is used to identify the headstage.
            /// </remarks>
            public string ChannelName
            {
                get { return channelName; }
                set { channelName = value; }
            }

            /// <summary>
            /// The electrode type. Recording or Reference.
            /// </summary>
            [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = MeaElectrode.EnElectrodeType.Recording)]
            public MeaElectrode.EnElectrodeType EnElectrodeType
            {
                get { return enElectrodeType; }
                set { enElectrodeType = value; }
            }

            /// <summary>
            /// YaxLib class takes care of deserialization.
            /// </summary>
            public MultiLinearChannel()
            {

            }
            
            /// <summary>
            /// This constructor creates the hardware-ID to ChannelName mapping used for the MEA layout file.
            /// </summary>
            /// <param name="hwid">The hardware-ID of the channel.</param>
            /// <param name="offset">The hardware-ID offset.</param>
            /// <param name="channelName">The electrode number mapped to the hardware-ID.</param>
            /// <param name="enElectrodeType">The electrode type. Recording or Reference</param>
            public MultiLinearChannel(int hwid, int offset, string channelName, MeaElectrode.EnElectrodeType enElectrodeType)
            {
                HwID = hwid;
                Offset = offset;
                ChannelName = channelName;
                EnElectrodeType = enElectrodeType;
            }
        }
    }
}
