/*
 * Holds the selection state of each channel, keyed by hardware ID, plus optional headstage details
 * keyed by integer, and serializes both to XML through YaxSerialization. A map is filled by
 * GenerateMapFromHwIDs or Add and edited by the selection setters. GenerateMapWithSelection merges
 * another port's map into it, and CompareHwIDs and CompareSelectedHwIDs compare it with another
 * map. The counting and listing methods read back only entries whose state equals Selected. The
 * copy methods build new dictionaries, so editing a copy's states leaves the source map unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.Tools;
using NorneMex.Utilities;
using YAXLib;

namespace NorneMex.Core.Streams
{
    public class ChannelStateMap
    {
        // YAXDictionary only for deserialization within header reader (YAXLib Bugfix)
        /// <summary>
        ///     Key. Hardware Device HardwareID. Value. State
        /// </summary>
        [YAXDictionary(KeyName = "HardwareID", ValueName = "State", EachPairName = "ChannelState")]
        public Dictionary<Int32, EnChannelState> ChannelIDs { get; private set; }
        
        /// <summary>
        /// When this element is absent from the XML, YAXLib ignores the miss and assigns the
        /// DefaultValue null. HeadstageInfos can therefore be null even though the constructor
        /// creates it, which is why both copy methods test for null.
        /// </summary>
        [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = null)] 
        public Dictionary<Int32, HeadstageInfo> HeadstageInfos { get; set; }

        /// <summary>
        /// Stored and Active are aliases with the same value 2 as Selected. Every comparison with
        /// Selected in this class also matches them, and the stored value alone cannot tell the
        /// three apart.
        /// </summary>
        public enum EnChannelState
        {
            Unknown = 0,
            Disabled = 1,
            Selected = 2,
            Stored = Selected,
            Active = Selected,
            Unselected = 3
        }

        public ChannelStateMap()
        {
            ChannelIDs = new Dictionary<Int32, EnChannelState>();
            this.HeadstageInfos = new Dictionary<int, HeadstageInfo>();
        }

        /// <summary>
        ///     Create a deep copy of all headstage/HardwareID SelectionStates and filter by given hwIDs.
        /// </summary>
        public ChannelStateMap CopyForHardwareIDs(List<Int32> hwIDs)
        {
            // Only state entries whose key is in hwIDs are kept. For example, states {1,2,3}
            // filtered with hwIDs [2,3,5] give {2,3}, and 5 is not added. HeadstageInfos are
            // copied in full without filtering.
            var newCopy = new ChannelStateMap();
            var newIDs = new Dictionary<Int32, EnChannelState>();
            foreach (var hwid in ChannelIDs.Keys)
            {
                if (hwIDs.Contains(hwid))
                {
                    newIDs[hwid] = ChannelIDs[hwid];
                }
            }
            newCopy.ChannelIDs = newIDs;

            // A null HeadstageInfos here leaves the copy with the empty dictionary its constructor
            // made. Each value is duplicated through HeadstageInfo.Copy.
            if (this.HeadstageInfos != null)
            {
                foreach (var item in HeadstageInfos)
                {
                    newCopy.HeadstageInfos.Add(item.Key, item.Value.Copy());
                }
            }
            
            return newCopy;
        }
        
        /// <summary>
        ///     Create a deep copy of all headstage/HardwareID SelectionStates.
        /// </summary>
        public ChannelStateMap Copy()
        {
            // This is the same as CopyForHardwareIDs without the filter. States are enum values,
            // so the new dictionary shares nothing with this one.
            var newCopy = new ChannelStateMap();
            var newIDs = new Dictionary<Int32, EnChannelState>();
            foreach (var hwid in ChannelIDs.Keys)
            {
                newIDs[hwid] = ChannelIDs[hwid];
            }
            newCopy.ChannelIDs = newIDs;

            if (this.HeadstageInfos != null)
            {
                foreach (var item in HeadstageInfos)
                {
                    newCopy.HeadstageInfos.Add(item.Key, item.Value.Copy());
                }
            }

            return newCopy;
        }

        /// <summary>
        ///     Add channel with specific state.
        /// </summary>
        public void Add(Int32 channelID, EnChannelState state)
        {
            // The indexer overwrites an existing entry instead of throwing on a duplicate key.
            ChannelIDs[channelID] = state;
        }

        /// <summary>
        ///     Set hardware device with respecive HardWareID to selected or unselected.
        /// </summary>
        public void SetChannelSelected(Int32 hwid, Boolean selected)
        {
            ChannelIDs[hwid] = (selected) ? EnChannelState.Selected : EnChannelState.Unselected;
        }

        /// <summary>
        ///     Set all channels to selected or unselected.
        /// </summary>
        public ChannelStateMap SetAllChannelsSelected(Boolean selected)
        {
            // The keys are copied into a list first, so the loop assigns values without
            // enumerating the dictionary it modifies.
            foreach (var key in new List<Int32>(ChannelIDs.Keys))
            {
                ChannelIDs[key] = (selected) ? EnChannelState.Selected : EnChannelState.Unselected;
            }
            // Returns this map so the call can be chained.
            return this;
        }

        /// <summary>
        ///     Update map with selection state from another map. "Selected" is not overwritten as "Unselected"
        /// </summary>
        public void GenerateMapWithSelection(ChannelStateMap channelStateMapFromOutPort)
        {
            // Every key of this map must exist in the other map, or the indexer throws
            // KeyNotFoundException. Keys found only in the other map are ignored. Other Unselected
            // gives Disabled here. If this map's entry is Unselected, it changes only to Disabled
            // (when the other is Disabled) and otherwise stays Unselected. Any other entry takes
            // the other map's state, e.g. Selected here with Disabled there becomes Disabled.
            foreach (var key in new List<Int32>(ChannelIDs.Keys))
            {
                if (channelStateMapFromOutPort.ChannelIDs[key] == EnChannelState.Unselected)
                {
                    ChannelIDs[key] = EnChannelState.Disabled;
                }
                else if (ChannelIDs[key] == EnChannelState.Unselected)
                {
                    if (channelStateMapFromOutPort.ChannelIDs[key] == EnChannelState.Disabled)
                    {
                        ChannelIDs[key] = EnChannelState.Disabled;
                    }
                }
                else
                {
                    ChannelIDs[key] = channelStateMapFromOutPort.ChannelIDs[key];
                }
            }
            
        }

        /// <summary>
        ///     Generates a map of channels with states based from hardware device property lists.
        /// </summary>
        /// <param name="allHwIDs">All hardware device HardwareIDs</param>
        /// <param name="selectedHwIDs">Initially selected hardware device HardwareIDs</param>
        public void GenerateMapFromHwIDs(List<Int32> allHwIDs, List<Int32> selectedHwIDs)
        {
            // All previous entries are dropped, so the map ends up holding exactly allHwIDs plus
            // any selected IDs.
            ChannelIDs.Clear();
            foreach (var hwid in allHwIDs)
            {
                // Dictionary.Add throws ArgumentException if allHwIDs contains an ID twice.
                ChannelIDs.Add(hwid, EnChannelState.Disabled);
            }
            foreach (var hwid in selectedHwIDs)
            {
                // An ID in selectedHwIDs but not in allHwIDs is added as a new Selected entry.
                ChannelIDs[hwid] = EnChannelState.Selected;
            }
        }

        /// <summary>
        ///     Compares all HardwareIDs with the ChannelStateMap. Returns two lists of unknown HardwareIDs (missing or extra).
        /// </summary>
        /// <returns>
        ///     Return (missingHardwareIDs, extraHardwareIDs).
        /// </returns>
        public (List<Int32>, List<Int32>) CompareHwIDs(ChannelStateMap c)
        {
            // The first list holds IDs only in c, the second IDs only in this map. For example,
            // this {1,2,3} against c {2,3,4} returns ([4], [1]).
            var thisIDs = new List<Int32>(ChannelIDs.Keys);
            var otherIDs = new List<Int32>(c.ChannelIDs.Keys);
            var extraIDs = thisIDs.Except(otherIDs).ToList();
            return (otherIDs.Except(thisIDs).ToList(), extraIDs);
        }

        /// <summary>
        /// Returns (selected, unselected) for IDs present in both maps. The first list holds IDs
        /// that are Selected in c but not here, the second IDs that are Selected here but not in c.
        /// For example, this {1:Selected, 2:Disabled} against c {1:Unselected, 2:Selected} returns
        /// ([2], [1]).
        /// </summary>
        public (List<Int32>, List<Int32>) CompareSelectedHwIDs(ChannelStateMap c)
        {
            var unselected = new List<Int32>();
            var selected = new List<Int32>();
            // The nested loops compare every pair of entries, so the cost grows with the product
            // of both map sizes. IDs present in only one map never match and are skipped.
            foreach (var hwid in c.ChannelIDs)
            {
                foreach (var sHwid in this.ChannelIDs)
                {
                    if (hwid.Key == sHwid.Key)
                    {
                        if (hwid.Value != EnChannelState.Selected && sHwid.Value == EnChannelState.Selected)
                        {
                            unselected.Add(hwid.Key);
                        }
                        if (hwid.Value == EnChannelState.Selected && sHwid.Value != EnChannelState.Selected)
                        {
                            selected.Add(hwid.Key);
                        }
                    }
                }
            }

            return (selected, unselected);
        }

        /// <summary>
        ///     Number of all channels (selected and not selected, always all channels in layout).
        /// </summary>
        public Int32 GetNumberOfChannels()
        {
            return ChannelIDs.Count;
        }

        /// <summary>
        ///     Number of all selected channels.
        /// </summary>
        public Int32 GetNumberOfSelectedChannels()
        {
            Int32 nsc = 0;
            foreach (var hwid in ChannelIDs)
            {
                // Stored and Active entries count too, because they share Selected's value.
                if (hwid.Value == EnChannelState.Selected)
                {
                    nsc++;
                }
            }
            return nsc;
        }

        /// <summary>
        ///     Get HardwareIDs of channels which are selected.
        /// </summary>
        public List<Int32> GetSelectedChannelIDs()
        {
            var selectedHwIDs = new List<Int32>();
            foreach (var hwid in ChannelIDs)
            {
                if (hwid.Value == EnChannelState.Selected)
                {
                    selectedHwIDs.Add(hwid.Key);
                }
            }
            return selectedHwIDs;
        }

        /// <summary>
        /// The YAXDictionary attribute on ChannelIDs shapes how each entry is written.
        /// </summary>
        public string GetXmlString()
        {
            return YaxSerialization.ToXmlString(this);
        }

        /// <summary>
        /// Returns the ResultTuple from YaxSerialization. channelState is null when deserialization
        /// fails.
        /// </summary>
        public static ResultTuple FromXmlString(string xmlString, out ChannelStateMap channelState)
        {
            return YaxSerialization.FromXmlString(xmlString, out channelState);
        }

        /// <summary>
        /// Location of one headstage: its serial number, the connector index and a consecutive
        /// index.
        /// </summary>
        public class HeadstageInfo
        {
            public String HeadstageSerialNumber { get; set; }
            public Int32 HeadstageConnectorIndex { get; set; }
            public Int32 ConsecutiveHeadstageIndex { get; set; }

            public HeadstageInfo()
            {
            }

            public HeadstageInfo(string serial, int connectorIndex, int consecutiveIndex)
            {
                HeadstageSerialNumber = serial;
                HeadstageConnectorIndex = connectorIndex;
                ConsecutiveHeadstageIndex = consecutiveIndex;
            }
            
            /// <summary>
            /// All three properties are string or integer values, so the new instance is
            /// independent of this one.
            /// </summary>
            public HeadstageInfo Copy()
            {
                return new HeadstageInfo(HeadstageSerialNumber, HeadstageConnectorIndex, ConsecutiveHeadstageIndex);
            }
        }
    }
}
