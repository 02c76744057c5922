/*
 * Describes how electrode arrays are laid out in a multiwell grid: the grid size, the name of the
 * channel routing to use, a channel count and offset, a name prefix, and one ElectrodeArrayInfo
 * per array. Instances come from static factories for a single array, a linear layout or a
 * multi-linear source, from an XML header read by ReadXml, or from an existing instance through
 * GetSingleWellInfoForArray and CopyAndSwap. The factories size each array's display grid at most
 * eight columns wide and wrap the rest into more rows. MultiWellInfo pairs an instance with a
 * channel routing and uses ChannelRoutingName, ChannelCount and ChannelOffset to load or generate
 * that routing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Branelor.Tools;
using YAXLib;

namespace Branelor.MeaConfigurations
{
    public class MultiWellArrayInfo
    {

        public int ArrayGridColumns { get; private set; }
        public int ArrayGridRows { get; private set; }
        public string ChannelRoutingName { get; private set; }
        /// <summary>
        /// Set only after construction, by the factories, ReadXml and MultiWellInfo;
        /// MultiWellInfo.ReadXml passes it with ChannelOffset to standard routing creation.
        /// </summary>
        internal int ChannelCount { get; set; }

        /// <summary>
        /// When YAXLib deserializes this class and the element is absent, this attribute makes it
        /// ignore the gap and use 0.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
        internal int ChannelOffset { get; set; }

        public string NamePrefix { get; private set; }
        public List<ElectrodeArrayInfo> ElectrodeArrayInfos { get; private set; }

        /// <summary>
        /// Starts with an empty list so GetSingleWellInfoForArray and CopyAndSwap can add entries
        /// directly.
        /// </summary>
        public MultiWellArrayInfo()
        {
            this.ElectrodeArrayInfos = new List<ElectrodeArrayInfo>();
        }


        /// <summary>
        /// Builds a one-by-one grid holding one array named Array at grid position 0,0, with the
        /// standard routing name, no offset and zero groups.
        /// </summary>
        public static MultiWellArrayInfo GetSingleArrayInfo(int numChannels, string namePrefix)
        {
            var meaWellArrayInfo = new MultiWellArrayInfo() { ArrayGridColumns = 1, ArrayGridRows = 1 };
            // Wraps channels into rows of eight: 20 channels give rows = 19 / 8 + 1 = 3 and cols =
            // 8, and 5 channels give 1 row of 5. With 0 channels, integer division truncates -1 /
            // 8 to 0, so rows is 1 and cols 0.
            var rows = (numChannels - 1) / 8 + 1;
            var cols = numChannels >= 8 ? 8 : numChannels;
            meaWellArrayInfo.ChannelRoutingName = "Standard";
            meaWellArrayInfo.ChannelCount = numChannels;
            meaWellArrayInfo.ChannelOffset = 0;
            meaWellArrayInfo.ElectrodeArrayInfos = new List<ElectrodeArrayInfo>();
            // Rows are passed before columns, the same order ReadXml uses for the display grid
            // rows and columns.
            var myArrayInfo = new ElectrodeArrayInfo(0, "Array", string.Empty, "", 0, 0, rows, cols, false);
            myArrayInfo.NumberOfGroups = 0;
            meaWellArrayInfo.ElectrodeArrayInfos.Add(myArrayInfo);
            meaWellArrayInfo.NamePrefix = namePrefix;
            return meaWellArrayInfo;
        }


        /// <summary>
        /// Gives the same layout as GetSingleArrayInfo except that the ElectrodeArrayInfo
        /// constructor is called without the trailing false argument.
        /// </summary>
        public static MultiWellArrayInfo GetLinearLayoutInfo(int numChannels, string namePrefix)
        {
            var meaWellArrayInfo = new MultiWellArrayInfo() { ArrayGridColumns = 1, ArrayGridRows = 1 };
            var rows = (numChannels - 1) / 8 + 1;
            var cols = numChannels >= 8 ? 8 : numChannels;
            meaWellArrayInfo.ChannelRoutingName = "Standard";
            meaWellArrayInfo.ChannelCount = numChannels;
            meaWellArrayInfo.ChannelOffset = 0;
            meaWellArrayInfo.ElectrodeArrayInfos = new List<ElectrodeArrayInfo>();
            var myArrayInfo = new ElectrodeArrayInfo(0, "Array", string.Empty, "", 0, 0, rows, cols);
            myArrayInfo.NumberOfGroups = 0;
            meaWellArrayInfo.ElectrodeArrayInfos.Add(myArrayInfo);
            meaWellArrayInfo.NamePrefix = namePrefix;
            return meaWellArrayInfo;
        }


        /// <summary>
        /// Returns a new one-by-one layout with a fresh ElectrodeArrayInfo for every entry whose
        /// ArrayIndex matches, keeping its name, creation type, placeholder flag and display grid
        /// size; NamePrefix is not copied and stays null.
        /// </summary>
        public MultiWellArrayInfo GetSingleWellInfoForArray(int arrayIndex)
        {
            var newWellInfo = new MultiWellArrayInfo();
            newWellInfo.ArrayGridColumns = 1;
            newWellInfo.ArrayGridRows = 1;
            newWellInfo.ChannelRoutingName = "Standard";
            var count = 0;
            foreach (var electrode in this.ElectrodeArrayInfos)
            {
                if (electrode.ArrayIndex != arrayIndex)
                    continue;
                var myNewArrayInfo = ElectrodeArrayInfo.GetSingleArrayInfo(electrode.ArrayName);
                myNewArrayInfo.ArrayCreationType = electrode.ArrayCreationType;
                myNewArrayInfo.IsPlaceholder = electrode.IsPlaceholder;
                myNewArrayInfo.SetArrayLayout(electrode.DisplayGridColumns, electrode.DisplayGridRows);
                newWellInfo.ElectrodeArrayInfos.Add(myNewArrayInfo);
                count++;
            }

            // This counts matching arrays, not channels; MultiWellInfo.GetMultiwellInfoForArray
            // replaces it with the channel count from the routing.
            newWellInfo.ChannelCount = count;
            newWellInfo.ChannelOffset = 0;
            return newWellInfo;
        }


        /// <summary>
        /// Places one array per serial number side by side in a single row: three serial numbers
        /// give a 3 by 1 grid, and none gives 0 by 0 with an empty list. ChannelCount is the total
        /// number of hardware IDs over all serial numbers.
        /// </summary>
        public static MultiWellArrayInfo GetMultiwellInfoFromMultiLinear(MultiLinearLayoutInfo multiLinear, string prefix)
        {
            var multiWell = new MultiWellArrayInfo();
            multiWell.ChannelRoutingName = "Standard";
            multiWell.ChannelCount = multiLinear.GetAllHardwareIDs().Count;
            multiWell.ChannelOffset = 0;
            multiWell.ElectrodeArrayInfos = new List<ElectrodeArrayInfo>();
            multiWell.ArrayGridColumns = multiLinear.GetSerialNumbers().Count;
            if (multiLinear.GetSerialNumbers().Count == 0)
                multiWell.ArrayGridRows = 0;
            else
                multiWell.ArrayGridRows = 1;
            // Each array takes its position in the serial-number list as both ArrayIndex and grid
            // column, and sizes its display grid from its own hardware-ID count with the same
            // eight-wide wrap: 12 IDs give 2 rows of 8.
            foreach (var linear in multiLinear.GetSerialNumbers().WithIndex())
            {
                var arrayCount = multiLinear.GetHardwareIDsForSerialNumber(linear.Value).Count;
                var arrayRows = (arrayCount - 1) / 8 + 1;
                var arrayCols = arrayCount >= 8 ? 8 : arrayCount;
                var arrayInfo = new ElectrodeArrayInfo(linear.Index, linear.Value, string.Empty, "", linear.Index, 0, arrayRows, arrayCols, false);
                multiWell.ElectrodeArrayInfos.Add(arrayInfo);
            }
            multiWell.NamePrefix = prefix;
            return multiWell;
        }

        /// <summary>
        /// Copies the header fields and each entry via Copy, except the entry at list position
        /// swapArrayIndex, which is replaced by swappedArrayInfo itself, so caller and copy share
        /// that object. If swapArrayIndex is outside the list, nothing is replaced and the result
        /// is a full copy.
        /// </summary>
        public MultiWellArrayInfo CopyAndSwap(int swapArrayIndex, ElectrodeArrayInfo swappedArrayInfo)
        {
            var newMultiWellInfo = new MultiWellArrayInfo();
            newMultiWellInfo.ArrayGridColumns = this.ArrayGridColumns;
            newMultiWellInfo.ArrayGridRows = this.ArrayGridRows;
            newMultiWellInfo.ChannelRoutingName = this.ChannelRoutingName;
            newMultiWellInfo.ChannelCount = this.ChannelCount;
            newMultiWellInfo.ChannelOffset = this.ChannelOffset;
            newMultiWellInfo.NamePrefix = this.NamePrefix;
            
            for (int i = 0; i < this.ElectrodeArrayInfos.Count; i++)
            {
                if (i == swapArrayIndex)
                    newMultiWellInfo.ElectrodeArrayInfos.Add(swappedArrayInfo);
                else
                    newMultiWellInfo.ElectrodeArrayInfos.Add(this.ElectrodeArrayInfos[i].Copy());
            }
            return newMultiWellInfo;
        }

        /// <summary>
        /// Clears the list first, so a missing Header leaves no arrays while the other properties
        /// keep their previous values.
        /// </summary>
        public void ReadXml(XDocument xdoc)
        {
            this.ElectrodeArrayInfos = new List<ElectrodeArrayInfo>();
            var headerElement = xdoc.Root.Element("Header");
            if (headerElement == null)
                return;

            // Columns, Rows, ChannelRouting, NumberOfElectrodes, NamePrefix and ElectrodeArrays
            // are required: an absent one causes a NullReferenceException, and non-numeric text
            // makes int.Parse throw a FormatException.
            this.ArrayGridColumns = int.Parse(headerElement.Element("Columns").Value);
            this.ArrayGridRows = int.Parse(headerElement.Element("Rows").Value);
            this.ChannelRoutingName = headerElement.Element("ChannelRouting").Value;
            this.ChannelCount = int.Parse(headerElement.Element("NumberOfElectrodes").Value);
            // ChannelOffset comes from the optional RowColOfTopLeftElectrode element and defaults
            // to 0.
            var rowColElement = headerElement.Element("RowColOfTopLeftElectrode");
            if (rowColElement != null)
                this.ChannelOffset = int.Parse(rowColElement.Value);
            else
                this.ChannelOffset = 0;

            this.NamePrefix = headerElement.Element("NamePrefix").Value;

            foreach (var myArrayElement in headerElement.Element("ElectrodeArrays").Elements("ElectrodeArray"))
            {
                var arrayIndex = int.Parse(myArrayElement.Element("ArrayIndex").Value);
                var arrayName = myArrayElement.Element("ArrayName").Value;
                // ArrayLabelPrefix, ArrayCreationType and StartingHID are optional per array and
                // default to empty strings and 0; every other array element is required.
                var arrayLabelPrefix = string.Empty;
                var arrayLabelPrefixElement = myArrayElement.Element("ArrayLabelPrefix");
                if (arrayLabelPrefixElement != null)
                    arrayLabelPrefix = myArrayElement.Element("ArrayLabelPrefix").Value;
                var arrayCreationType = myArrayElement.Element("ArrayCreationType")?.Value ?? "";
                var arrayCol = int.Parse(myArrayElement.Element("ArrayGridColumn").Value);
                var arrayRow = int.Parse(myArrayElement.Element("ArrayGridRow").Value);
                var displayGridCols = int.Parse(myArrayElement.Element("DisplayGridColumns").Value);
                var displayGridRows = int.Parse(myArrayElement.Element("DisplayGridRows").Value);
                int startingHID;
                if (myArrayElement.Element("StartingHID") != null)
                    startingHID = int.Parse(myArrayElement.Element("StartingHID").Value);
                else
                    startingHID = 0;
                // Display rows come before display columns in this call, matching the factories
                // above.
                this.ElectrodeArrayInfos.Add(new ElectrodeArrayInfo(arrayIndex, arrayName, arrayLabelPrefix, arrayCreationType, arrayCol, arrayRow, displayGridRows, displayGridCols, false, startingHID));
            }
        }
    }
}
