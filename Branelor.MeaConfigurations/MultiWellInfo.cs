/*
 * Pairs a multiwell layout, MultiWellArrayInfo, with a MeaChannelRouting. Static factories build
 * both for dummy, linear or multi-linear setups. ReadXml loads the layout from XML and the routing
 * from a separate file named after the layout's routing name. CopyAndSwap and
 * GetMultiwellInfoForArray derive new layouts and routings from an existing instance. The grid
 * properties delegate to MultiwellArrayInfo, so they throw while it is still null on a freshly
 * constructed instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Branelor.MeaConfigurations
{
    public class MultiWellInfo
    {
        public const string StandardRoutingName = "Standard";
        public const string DeserializedRoutingName = "Deserialized";

        public int NumberOfArrays => this.MultiwellArrayInfo.ElectrodeArrayInfos.Count;
        public int ArrayGridColumns => this.MultiwellArrayInfo.ArrayGridColumns;
        public int ArrayGridRows => this.MultiwellArrayInfo.ArrayGridRows;
        /// <summary>
        /// Kept apart from MultiwellArrayInfo.ChannelRoutingName: ReadXml and
        /// GetMultiwellInfoForArray leave it untouched, and GetInfoFromMultiLinear gives it a
        /// different value from the layout's.
        /// </summary>
        public string ChannelRoutingName { get; set; }

        public MultiWellArrayInfo MultiwellArrayInfo { get; private set; }
        public MultiLinearLayoutInfo MultiLinearLayoutInfo { get; set; }
        internal MeaChannelRouting ChannelRouting { get; private set; }

        /// <summary>
        /// Builds a single-array layout and a standard routing of numChannels channels starting at
        /// offset; the layout's ChannelCount equals numChannels, and its own ChannelOffset stays 0
        /// whatever offset is.
        /// </summary>
        public static MultiWellInfo GetDummyInfo(int numChannels, int offset, string prefix)
        {
            var meaMultiWellInfo = new MultiWellInfo();
            meaMultiWellInfo.ChannelRoutingName = MultiWellInfo.StandardRoutingName;
            meaMultiWellInfo.ChannelRouting = new MeaChannelRouting();
            meaMultiWellInfo.MultiwellArrayInfo = MultiWellArrayInfo.GetSingleArrayInfo(numChannels, prefix);
            meaMultiWellInfo.ChannelRouting.CreateStandardRouting(meaMultiWellInfo.MultiwellArrayInfo.ChannelCount, offset);
            return meaMultiWellInfo;
        }

        /// <summary>
        /// The layout is sized by the number of hardware IDs, and the routing is built from the IDs
        /// themselves.
        /// </summary>
        public static MultiWellInfo GetDummyInfo(List<int> hwids, string prefix)
        {
            var meaMultiWellInfo = new MultiWellInfo() { ChannelRoutingName = MultiWellInfo.StandardRoutingName, ChannelRouting = new MeaChannelRouting(), MultiwellArrayInfo = MultiWellArrayInfo.GetSingleArrayInfo(hwids.Count, prefix) };
            meaMultiWellInfo.ChannelRouting.CreateStandardRouting(hwids);
            return meaMultiWellInfo;
        }

        /// <summary>
        /// The layout is sized by the number of dictionary entries, and the routing is built from
        /// the dictionary.
        /// </summary>
        public static MultiWellInfo GetDummyInfo(Dictionary<int,bool> electrodes, string prefix)
        {
            var meaMultiWellInfo = new MultiWellInfo() { ChannelRoutingName = MultiWellInfo.StandardRoutingName, ChannelRouting = new MeaChannelRouting(), MultiwellArrayInfo = MultiWellArrayInfo.GetSingleArrayInfo(electrodes.Count, prefix) };
            meaMultiWellInfo.ChannelRouting.CreateStandardRouting(electrodes);
            return meaMultiWellInfo;
        }


        /// <summary>
        /// The routing name here is InfoFromMultiLinear, while the layout built below carries
        /// Standard.
        /// </summary>
        public static MultiWellInfo GetInfoFromMultiLinear(MultiLinearLayoutInfo multiLinear, string prefix)
        {
            var meaMultiWellInfo = new MultiWellInfo();
            meaMultiWellInfo.ChannelRoutingName = "InfoFromMultiLinear";
            meaMultiWellInfo.ChannelRouting = new MeaChannelRouting();
            meaMultiWellInfo.ChannelRouting.CreateFromMultiLinear(multiLinear);
            meaMultiWellInfo.MultiwellArrayInfo = MultiWellArrayInfo.GetMultiwellInfoFromMultiLinear(multiLinear, prefix);
            return meaMultiWellInfo;
        }


        /// <summary>
        /// Returns a new instance whose routing and layout are copies with the array at
        /// swapArrayIndex replaced. The replacement keeps the old entry's grid position, name,
        /// label prefix and creation type, and takes its ArrayIndex from swapArrayIndex. An index
        /// outside the layout list makes the list indexer throw.
        /// </summary>
        public MultiWellInfo CopyAndSwap(int swapArrayIndex, List<int> hwidsSwapArray, int swapArrayCols, int swapArrayRows)
        {
            var newMultiWellInfo = new MultiWellInfo() {ChannelRoutingName = this.ChannelRoutingName};
            newMultiWellInfo.ChannelRouting = this.ChannelRouting.CopyAndSwap(swapArrayIndex, hwidsSwapArray);

            var arrayGridColumn = this.MultiwellArrayInfo.ElectrodeArrayInfos[swapArrayIndex].ArrayGridColumn;
            var arrayGridRow = this.MultiwellArrayInfo.ElectrodeArrayInfos[swapArrayIndex].ArrayGridRow;
            var name = this.MultiwellArrayInfo.ElectrodeArrayInfos[swapArrayIndex].ArrayName;
            var labelPrefix = this.MultiwellArrayInfo.ElectrodeArrayInfos[swapArrayIndex].ArrayLabelPrefix;
            var type = this.MultiwellArrayInfo.ElectrodeArrayInfos[swapArrayIndex].ArrayCreationType;
            var swappedArrayInfo = new ElectrodeArrayInfo(swapArrayIndex, name, labelPrefix, type, arrayGridColumn, arrayGridRow, swapArrayCols, swapArrayRows);
            newMultiWellInfo.MultiwellArrayInfo = this.MultiwellArrayInfo.CopyAndSwap(swapArrayIndex, swappedArrayInfo);
            return newMultiWellInfo;
        }


        /// <summary>
        /// Replaces this instance's layout and routing with those of one array taken from
        /// meaWellInfo. It then sets ChannelCount to the number of IDs that routing holds for
        /// arrayIndex, replacing the array count stored by GetSingleWellInfoForArray.
        /// </summary>
        public void GetMultiwellInfoForArray(int arrayIndex, MultiWellInfo meaWellInfo)
        {
            var wellInfo = meaWellInfo.MultiwellArrayInfo.GetSingleWellInfoForArray(arrayIndex);
            this.MultiwellArrayInfo = wellInfo;
            this.ChannelRouting = meaWellInfo.ChannelRouting.GetSingleWellRoutingForArray(arrayIndex);
            this.MultiwellArrayInfo.ChannelCount = this.ChannelRouting.GetIDsForArray(arrayIndex).Count;
            this.MultiwellArrayInfo.ChannelOffset = 0;
        }

        /// <summary>
        /// Only the routing is rebuilt; the layout stays as it was.
        /// </summary>
        public void RecreateChannelRoutingFromElectrodes(List<MeaElectrode> electrodes)
        {
            this.ChannelRoutingName = "FromElectrodes";
            this.ChannelRouting = new MeaChannelRouting();
            this.ChannelRouting.CreateRoutingFromElectrodeDescription(electrodes);
        }


        /// <summary>
        /// The routing file is the layout's routing name plus .xml inside path, such as
        /// Standard.xml. Only under the Standard name may that file be missing, and then a standard
        /// routing is generated from the layout's ChannelCount and ChannelOffset. For any other
        /// name, or when Standard.xml exists, XDocument.Load reads the file and throws if it is
        /// absent. If the header was missing, the routing name is null and Path.Combine throws
        /// ArgumentNullException.
        /// </summary>
        public void ReadXml(XDocument xDoc, string path)
        {
            this.MultiwellArrayInfo = new MultiWellArrayInfo();
            this.MultiwellArrayInfo.ReadXml(xDoc);
            this.ChannelRouting = new MeaChannelRouting();
            var channelRouingPath = Path.Combine(path, this.MultiwellArrayInfo.ChannelRoutingName);
            var channelRoutingFileName = channelRouingPath + ".xml";
            if (this.MultiwellArrayInfo.ChannelRoutingName == MultiWellInfo.StandardRoutingName)
            {
                if (!File.Exists(channelRoutingFileName))
                {
                    this.ChannelRouting.CreateStandardRouting(this.MultiwellArrayInfo.ChannelCount, this.MultiwellArrayInfo.ChannelOffset);
                    return;
                }
            }
            var xDocChannelRouting = XDocument.Load(channelRoutingFileName);
            ChannelRouting.ReadXml(xDocChannelRouting);
        }


        /// <summary>
        /// Linear-layout counterparts of GetDummyInfo: this one routes the given hardware IDs, and
        /// the next routes numChannels channels from offset 0.
        /// </summary>
        public static MultiWellInfo GetLinearLayoutInfo(List<int> hwids, string namePrefix)
        {
            var meaMultiWellInfo = new MultiWellInfo() {ChannelRoutingName = MultiWellInfo.StandardRoutingName, ChannelRouting = new MeaChannelRouting(), MultiwellArrayInfo = MultiWellArrayInfo.GetLinearLayoutInfo(hwids.Count, namePrefix)};
            meaMultiWellInfo.ChannelRouting.CreateStandardRouting(hwids);
            return meaMultiWellInfo;
        }

        public static MultiWellInfo GetLinearLayoutInfo(int numChannels, string namePrefix)
        {
            var meaMultiWellInfo = new MultiWellInfo() { ChannelRoutingName = MultiWellInfo.StandardRoutingName, ChannelRouting = new MeaChannelRouting(), MultiwellArrayInfo = MultiWellArrayInfo.GetLinearLayoutInfo(numChannels, namePrefix) };
            meaMultiWellInfo.ChannelRouting.CreateStandardRouting(numChannels, 0);
            return meaMultiWellInfo;
        }
    }
}
