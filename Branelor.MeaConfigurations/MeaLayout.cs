using Branelor.DeviceTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using YAXLib;
using Branelor.Tools;

namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// The MEA layout
    /// </summary>
    public class MeaLayout
    {
        /// <summary>
        /// Most identity properties (ID, name, array type, version, date, custom flag) read through
        /// this header. The factory methods replace it wholesale.
        /// </summary>
        private MeaLayoutHeader layoutHeader;

        private const string headstageNaming = "Lin";

        /// <summary>
        /// Invalid electrode ID
        /// </summary>
        public const int InvalidElectrodeID = -1;

        /// <summary>
        /// Invalid hardware ID
        /// </summary>
        public const int InvalidHardwareID = -1;

        /// <summary>
        /// Invalid group ID
        /// </summary>
        public const int InvalidGroupID = -1;

        /// <summary>
        /// Invalid array index
        /// </summary>
        public const int InvalidArrayIndex = -1;

        private bool isSingleWellFromMultiWell;

        /// <summary>
        /// Gets a value indicating whether this instance is single well from multi well.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is single well from multi well; otherwise, <c>false</c>.
        /// </value>
        [YAXErrorIfMissed(YAXExceptionTypes.Warning, DefaultValue = false)]
        public bool IsSingleWellFromMultiWell
        {
            get => isSingleWellFromMultiWell;
            set => isSingleWellFromMultiWell = value;
        }

        private bool isW2100Multiwell;

        /// <summary>
        /// Gets a value indicating whether this instance is w2100 multiwell.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is w2100 multiwell; otherwise, <c>false</c>.
        /// </value>
        [YAXErrorIfMissed(YAXExceptionTypes.Warning, DefaultValue = false)]
        public bool IsW2100Multiwell
        {
            get => isW2100Multiwell;
            set => isW2100Multiwell = value;
        }

        private MultiWellInfo multiWellInfo;

        /// <summary>
        /// Gets the multi well information.
        /// </summary>
        /// <value>
        /// The multi well information.
        /// </value>
        [YAXErrorIfMissed(YAXExceptionTypes.Warning)]
        public MultiWellInfo MultiWellInfo
        {
            get => multiWellInfo;
            set => multiWellInfo = value;
        }

        private int arrayIndexOfSingleWellFromMultiWell;

        /// <summary>
        /// Gets the array index of single well from multi well.
        /// </summary>
        /// <value>
        /// The array index of single well from multi well.
        /// </value>
        public int ArrayIndexOfSingleWellFromMultiWell
        {
            get => arrayIndexOfSingleWellFromMultiWell;
            set => arrayIndexOfSingleWellFromMultiWell = value;
        }

        /// <summary>
        /// The electrodes of all arrays
        /// </summary>
        [YAXSerializeAs("Electrodes")]
        public List<MeaElectrode> electrodes { get; set; }

        /// <summary>
        /// Gets the electrodes of the given array
        /// </summary>
        public IReadOnlyList<MeaElectrode> Electrodes(int arrayIndex)
        {
            // Goes through the channel routing. An electrode whose hardware ID is not routed to
            // this array is not returned, whatever its own ArrayIndex says.
            return GetElectrodesForArray(arrayIndex);
        }

        /// <summary>
        /// Gets or sets the ID of the layout
        /// </summary>
        public string MeaID
        {
            get => layoutHeader.MeaID;
            set { layoutHeader.MeaID = value; }
        }

        /// <summary>
        /// Gets the name of the single layout
        /// </summary>
        public string MeaName
        {
            get => layoutHeader.MeaName;
            private set => layoutHeader.MeaName = value;
        }

        /// <summary>
        /// Gets the array type name of the layout
        /// </summary>
        public string ArrayTypeName
        {
            get => layoutHeader.ArrayTypeName;
            private set => layoutHeader.ArrayTypeName = value;
        }

        /// <summary>
        /// Gets the icon file of the layout
        /// </summary>
        public string IconFile { get; private set; }

        /// <summary>
        /// Gets the version of the single layout
        /// </summary>
        public int Version
        {
            get => layoutHeader.Version;
            private set => layoutHeader.Version = value;
        }

        /// <summary>
        /// Gets the creation date of the layout
        /// </summary>
        public string FileDate
        {
            get => layoutHeader.FileDate;
            set { layoutHeader.FileDate = value; }
        }

        /// <summary>
        /// Was this layout defined and supplied by caller of CreateLayoutFromDefinition?
        /// </summary>
        /// <value>The is custom layout.</value>
        public bool IsCustomLayout => layoutHeader.IsCustom;

        /// <summary>
        /// Gets the display number of columns.
        /// </summary>
        /// <value>The display grid columns.</value>
        public int DisplayGridColumns(int arrayIndex)
        {
            // Needs MultiWellInfo. With an empty array info list this returns 0; otherwise an
            // out-of-range index throws.
            return MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count > 0
                ? MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].DisplayGridColumns
                : 0;
        }

        /// <summary>
        /// Gets the display number of rows.
        /// </summary>
        /// <value>The display grid rows.</value>
        public int DisplayGridRows(int arrayIndex)
        {
            return MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count > 0
                ? MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].DisplayGridRows
                : 0;
        }

        /// <summary>
        /// Gets a value indicating whether this instance has valid multi well information.
        /// </summary>
        /// <value><c>true</c> if this instance has valid multi well information; otherwise, <c>false</c>.</value>
        public bool HasValidMultiWellInfo
        {
            get
            {
                if (MultiWellInfo == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeaLayout" /> class.
        /// </summary>
        public MeaLayout()
        {
            IsSingleWellFromMultiWell = false;
            layoutHeader = new MeaLayoutHeader();
            electrodes = new List<MeaElectrode>();
        }

        /// <summary>
        /// Creates a dummy 8x8 layout
        /// </summary>
        /// <param name="meaName">Name of the mea.</param>
        public static MeaLayout GetDummyLayout(string meaName)
        {
            // Fixed 8x8 grid without its four corners: 64 - 4 = 60 electrodes, matching the 60
            // passed to GetDummyInfo.
            MeaLayout layout = new MeaLayout
            {
                layoutHeader = MeaLayoutHeader.CreateGenerated(meaName, "HeadStage", "Standard", "BRANELOR_60")
            };
            layout.MultiWellInfo = MultiWellInfo.GetDummyInfo(60, 0, "Standard");
            ElectrodeArrayInfo arrayInfo = layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0];
            int cols = 8;
            int rows = 8;
            arrayInfo.SetArrayLayout(cols, rows);

            int id = 0;
            for (int index = 0; index < (rows*cols); index++)
            {
                //  skip the corner positions of the grid
                if (index == 0 || index == 7 || index == 56 || index == 63)
                    continue;

                // The label is the 1-based column followed by the 1-based row. Index 9 gives
                // column 2, row 2, hence "22".
                string name = ((index % 8) + 1) + "" + ((index / 8) + 1);


                // IDs and hardware IDs both run 0..59 consecutively, skipping nothing, while the
                // grid cell comes from the unskipped index.
                MeaElectrode meaElectrode = new MeaElectrode(id, 0, name, index / 8, index % 8, MeaElectrode.EnElectrodeType.RecordingStimulation, 0);
                meaElectrode.SetHardwareID(id);
                layout.electrodes.Add(meaElectrode);
                id++;
            }

            return layout;
        }

        /// <summary>
        /// Gets the auxiliary channels linear layout.
        /// </summary>
        /// <param name="electrodes">Dictionary from channel index to checkbox state (checked or unchecked) tuple with channel name</param>
        /// <returns>MeaLayout.</returns>
        public static MeaLayout GetAuxiliaryChannelsLinearLayout(Dictionary<int, Tuple<bool, string>> electrodes)
        {
            MeaLayout layout = new MeaLayout {
                layoutHeader = MeaLayoutHeader.CreateGenerated("ME2100-" + electrodes.Count, "HeadStage", "BRANELOR Standard", "ME2100-" + electrodes.Count) };

            // Only the checked states go into the multi-well info; the labels are used when the
            // electrodes are built below.
            Dictionary<int, bool> checkboxState = electrodes.ToDictionary(keySelector: kvp => kvp.Key,
                                                                          elementSelector: kvp => kvp.Value.Item1);

            layout.MultiWellInfo = MultiWellInfo.GetDummyInfo(checkboxState, "Lin");
            layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0]
                                .SetArrayLayout(electrodes.Count, 1);

            // index counts every entry, so IDs and default labels keep gaps for unchecked
            // channels. rowCount counts only checked ones, giving consecutive positions on the
            // single display row.
            int index = 0;
            int rowCount = 0;
            foreach (KeyValuePair<int, Tuple<bool, string>> electrode in electrodes)
            {
                if (electrode.Value.Item1)
                {
                    string label = electrode.Value.Item2;
                    if (string.IsNullOrEmpty(label))
                    {
                        label = (index + 1).ToString();
                    }
                    MeaElectrode meaElectrode = new MeaElectrode(index, arrayIndex: 0, label, 0, rowCount, 
                                                                 MeaElectrode.EnElectrodeType.Recording, group: 0);
                    meaElectrode.SetHardwareID(electrode.Key);
                    layout.electrodes.Add(meaElectrode);
                    rowCount++;
                }
                index++;
            }

            return layout;
        }

        /// <summary>   Gets a standard valid linear layout. </summary>
        /// <param name="hardwareIDs">  The hardware i ds of valid electrodes if headstage
        ///                             fully equipped. </param>
        /// <param name="usageLabel">   The usage label. </param>
        /// <param name="arrayType">    Type of the array. </param>
        /// <param name="maxNumRows">   The maximum number of rows. </param>
        /// <returns>   A MeaLayout. </returns>
        public static MeaLayout GetStandardValidLinearLayout(List<int> hardwareIDs, string usageLabel, string arrayType, int maxNumRows)
        {
            MeaLayout layout = new MeaLayout();
            
            // Columns are the ceiling of count / maxNumRows: 70 IDs with maxNumRows 32 give 3
            // columns and 32 rows. maxNumRows must be positive.
            int maxCols = (hardwareIDs.Count-1) / maxNumRows + 1;
            int maxRows = Math.Min(hardwareIDs.Count, maxNumRows);
            layout.layoutHeader = MeaLayoutHeader.CreateWithValidity(true, arrayType + hardwareIDs.Count, usageLabel, arrayType,
                arrayType + hardwareIDs.Count);
            layout.MultiWellInfo = MultiWellInfo.GetLinearLayoutInfo(hardwareIDs, "Lin");
            layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].SetArrayLayout(displayGridColumns: maxCols, displayGridRows: maxRows);

            for (int hardwareIdCounter = 0; hardwareIdCounter < hardwareIDs.Count; hardwareIdCounter++)
            {
                // Local row and col go into the constructor's gridRow and gridColumn in swapped
                // order, so consecutive electrodes fill one display column of maxNumRows cells
                // first. With 32, index 5 lands at GridRow 5, GridColumn 0, and index 33 at
                // GridRow 1, GridColumn 1.
                int row = hardwareIdCounter / maxNumRows;
                int col = hardwareIdCounter % maxNumRows;

                MeaElectrode e = new MeaElectrode(hardwareIdCounter, arrayIndex: 0, 
                    $"{hardwareIdCounter + 1}", col, row, MeaElectrode.EnElectrodeType.Recording);
                e.SetHardwareID(hardwareIDs[hardwareIdCounter]);
                layout.electrodes.Add(e);
            }

            return layout;
        }

        /// <summary>
        /// Gets the standard linear layout.
        /// </summary>
        /// <param name="channels">The label attached to the hardware ID</param>
        /// <param name="arrayType">Type of the array.</param>
        public static MeaLayout GetStandardLinearLayout(Dictionary<int, string> channels, string arrayType, int maxNumRows)
        {
            MeaLayout layout = new MeaLayout();
            // Same ceiling division as in GetStandardValidLinearLayout; maxNumRows must be
            // positive.
            int cols = (channels.Count - 1) / maxNumRows + 1;
            int rows = Math.Min(channels.Count, maxNumRows);
            layout.layoutHeader = MeaLayoutHeader.CreateGenerated(arrayType + channels.Count, "HeadStage", arrayType,
                arrayType + channels.Count);

            layout.MultiWellInfo = MultiWellInfo.GetDummyInfo(channels.Keys.ToList(), "Lin");
            layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].SetArrayLayout(displayGridColumns: cols, displayGridRows: rows);

            int index = 0;
            foreach (KeyValuePair<int, string> channel in channels)
            {
                int row = index / maxNumRows;
                // As above, row and col are passed swapped, so channels fill display columns top
                // to bottom.
                int col = index % maxNumRows;
                MeaElectrode meaElectrode = new MeaElectrode(index, arrayIndex: 0, channel.Value, col, row, 
                                                             MeaElectrode.EnElectrodeType.Recording, group: 0);
                meaElectrode.SetHardwareID(channel.Key);
                layout.electrodes.Add(meaElectrode);
                index++;
            }

            return layout;
        }
        

        /// <summary>
        /// Creates the layout from the given definition
        /// </summary>
        /// <param name="size">The layout size.</param>
        /// <param name="mapIdToDisplayCell">Maps the electrode ID to the cells position (item1 = row, item2 = column) on the grid.</param>
        /// <param name="labels">The constom electrode IDs (must match with the mapIdToDisplayCell)</param>
        /// <param name="usageLabel">Name of the usage.</param>
        /// <param name="arrayType">Type of the array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <returns>The MeaLayout or null if a fatal error occurred</returns>
        public static MeaLayout CreateLayoutFromDefinition(Tuple<int, int> size,
                                                           Dictionary<int, Tuple<int, int>> mapIdToDisplayCell,
                                                           Dictionary<int, string> labels,
                                                           string usageLabel, string arrayType, int arrayIndex)
        {
            MeaLayout layout = new MeaLayout();
            // The ID has the form arrayType-Nel, where N is the number of mapped electrodes.
            layout.layoutHeader = MeaLayoutHeader.CreateGenerated(arrayType + "-" + mapIdToDisplayCell.Count + "el",
                                usageLabel, arrayType, arrayType + mapIdToDisplayCell.Count);

            layout.MultiWellInfo = MultiWellInfo.GetDummyInfo(mapIdToDisplayCell.Keys.ToList(), "Lin");
            // size.Item1 is the row count and size.Item2 the column count.
            layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].SetArrayLayout(displayGridColumns: size.Item2, displayGridRows: size.Item1);

            int electrodeIDCounter = 0;
            foreach (KeyValuePair<int, Tuple<int, int>> cell in mapIdToDisplayCell)
            {
                // labels must contain every key of mapIdToDisplayCell, otherwise
                // KeyNotFoundException. Electrode IDs are consecutive in map enumeration order,
                // and the map key becomes the hardware ID.
                MeaElectrode meaElectrode = new MeaElectrode(electrodeIDCounter, arrayIndex, labels[cell.Key], cell.Value.Item1, cell.Value.Item2,
                                                             MeaElectrode.EnElectrodeType.Recording, group: 0);

                meaElectrode.SetHardwareID(cell.Key);

                layout.electrodes.Add(meaElectrode);
                electrodeIDCounter++;
            }

            return layout;
        }

        /// <summary>
        /// Creates a layout from a multi linear layout information.
        /// If withMultiWell is true a multi well layout is created, else a single well layout.
        /// </summary>
        /// <param name="valid">Validity of the layout header.</param>
        /// <param name="multiLinear">the multi-linear-layout information</param>
        /// <param name="name">The name name and number of channels</param>
        /// <param name="usageLabel">Name of the usage.</param>
        /// <param name="arrayType">Type of the array.</param>
        /// <param name="maxNumRows">max number of rows for gui</param>
        /// <param name="withMultiWell"></param>
        /// <returns>a valid MeaLayout</returns>
        public static MeaLayout CreateMultiLinearLayout(bool valid, 
                                                        MultiLinearLayoutInfo multiLinear, 
                                                        string name,
                                                        string usageLabel, 
                                                        string arrayType,
                                                        int maxNumRows,
                                                        bool withMultiWell)
        {
            // Hardware IDs and names are parallel lists indexed together, so both must come in the
            // same order.
            List<int> hardwareIdsSortedByOffsets = multiLinear.GetAllHardwareIDs();
            List<string> names = multiLinear.GetAllChannelNames();
            MeaLayout layout = new MeaLayout();
            if (withMultiWell)
            {
                // In the multi-well branch the header is set only inside the loop below. With no
                // serial numbers the layout keeps the default header from the constructor.
                layout.IsW2100Multiwell = true;
                layout.MultiWellInfo = MultiWellInfo.GetInfoFromMultiLinear(multiLinear, "Lin");
                layout.MultiWellInfo.MultiLinearLayoutInfo = multiLinear;
            }
            else
            {
                layout.IsW2100Multiwell = false;
                int maxCols = (hardwareIdsSortedByOffsets.Count - 1) / maxNumRows + 1;
                int maxRows = Math.Min(hardwareIdsSortedByOffsets.Count, maxNumRows);
                layout.layoutHeader = MeaLayoutHeader.CreateWithValidity(valid, name + hardwareIdsSortedByOffsets.Count, usageLabel, arrayType,
                                                   arrayType + hardwareIdsSortedByOffsets.Count);
                layout.MultiWellInfo = MultiWellInfo.GetDummyInfo(hardwareIdsSortedByOffsets, "Lin");
                layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].SetArrayLayout(displayGridColumns: maxCols, displayGridRows: maxRows);
                layout.MultiWellInfo.MultiLinearLayoutInfo = multiLinear;
                for (int index = 0; index < hardwareIdsSortedByOffsets.Count; index++)
                {
                    int row = index / maxNumRows;
                    int col = index % maxNumRows;
                    // The single-well branch puts every channel into array 0, with electrode IDs
                    // following the sorted hardware ID order.
                    MeaElectrode.EnElectrodeType type = multiLinear.GetElectrodeTypeFromHardwareID(hardwareIdsSortedByOffsets[index]);

                    MeaElectrode meaElectrode = new MeaElectrode(index, arrayIndex: 0, names[index], col, row, type, group: 0);
                    meaElectrode.HardwareIDOffset = layout.MultiWellInfo.MultiLinearLayoutInfo.GetHardwareIDOffset(hardwareIdsSortedByOffsets[index]);
                    meaElectrode.SetHardwareID(hardwareIdsSortedByOffsets[index]);
                    layout.electrodes.Add(meaElectrode);
                }
                SetFirstArrayInfoToDisplay(layout, maxRows , maxCols);
                return layout;
            }
            // hardwareIdIndex runs across all serial numbers, while index restarts for each array.
            // Electrode IDs are per array, but names and hardware IDs come from the flattened
            // lists, so their order must follow the MultiLinear enumeration.
            int hardwareIdIndex = 0;
            int index2 = 0;
            foreach (KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>> item in multiLinear.MultiLinear)
            {
                int size = item.Value.Count;
                int maxCols = (size - 1) / maxNumRows + 1;
                int maxRows = Math.Min(size, maxNumRows);
                // Rewritten on each pass with the same values.
                layout.layoutHeader = MeaLayoutHeader.CreateWithValidity(valid, arrayType + hardwareIdsSortedByOffsets.Count, usageLabel, 
                    arrayType, arrayType + hardwareIdsSortedByOffsets.Count);
                // index2 assumes one array info per MultiLinear entry, in the same order.
                layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[index2].SetArrayLayout(displayGridColumns: maxCols, displayGridRows: maxRows);
                // A serial number without channels becomes a placeholder array.
                layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[index2].IsPlaceholder = (item.Value.Count == 0);
                for (int index = 0; index < item.Value.Count; index++)
                {
                    int row = index / maxNumRows; 
                    int col = index % maxNumRows; 
                    MeaElectrode.EnElectrodeType type = multiLinear.GetElectrodeTypeFromHardwareID(hardwareIdsSortedByOffsets[hardwareIdIndex]);

                    MeaElectrode meaElectrode = new MeaElectrode(index, arrayIndex: index2, names[hardwareIdIndex], col, row, type , group: 0);
                    meaElectrode.HardwareIDOffset = layout.MultiWellInfo.MultiLinearLayoutInfo.GetHardwareIDOffset(hardwareIdsSortedByOffsets[hardwareIdIndex]);
                    meaElectrode.SetHardwareID(hardwareIdsSortedByOffsets[hardwareIdIndex]);
                    layout.electrodes.Add(meaElectrode);
                    hardwareIdIndex++;
                }
                index2++;
            }
            return layout;
        }

        /// <summary>
        /// Creates a valid multi-linear layout.
        /// </summary>
        /// <param name="valid">Validity of the layout header.</param>
        /// <param name="numChannels">Number of channels</param>
        /// <param name="offset">message cpunter offset.</param>
        /// <param name="maxNumRows">Maximum rows.</param>
        /// <param name="usageLabel">Usage label.</param>
        /// <returns>The layout.</returns>
        public static MeaLayout GetStandardDummyLinearLayout(bool valid, int numChannels, int offset, 
                                                             int maxNumRows, string usageLabel)
        {
            MeaLayout layout = new MeaLayout();

            // Ceiling division again: 100 channels with maxNumRows 32 give 4 columns and 32 rows.
            int maxCols = (numChannels - 1) / maxNumRows + 1;
            int maxRows = Math.Min(numChannels, maxNumRows);
            layout.layoutHeader = MeaLayoutHeader.CreateWithValidity(valid, "ME2100-" + numChannels, usageLabel, "HeadStage",
                                                                         "ME2100-" + numChannels);
            layout.MultiWellInfo = MultiWellInfo.GetDummyInfo(numChannels, offset, "Lin");
            layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].SetArrayLayout(displayGridColumns: maxCols, displayGridRows: maxRows);
            AddElectrodesForHeadstage(numChannels, arrayIndex: 0, offset, maxNumRows, layout);
            SetFirstArrayInfoToDisplay(layout, maxRows, maxCols);
            return layout;
        }

        private static void SetFirstArrayInfoToDisplay(MeaLayout layout, int maxRows, int maxCols)
        {
            // Nothing is set when the layout has no array info.
            ElectrodeArrayInfo firstArrayInfo = layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.FirstOrDefault();
            if (firstArrayInfo != null)
            {
                firstArrayInfo.DisplayGridColumns = maxCols;
            }
            if (firstArrayInfo != null) firstArrayInfo.DisplayGridRows = maxRows;
        }

        /// <summary>
        /// adds electrode to layout electrode list.
        /// </summary>
        /// <param name="numChannels">The number channels.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="maxRows">The maximum rows.</param>
        /// <param name="layout">The layout.</param>
        private static void AddElectrodesForHeadstage(int numChannels, int arrayIndex, int offset, int maxRows, MeaLayout layout)
        {
            for (int channel = 0; channel < numChannels; ++channel)
            {
                int row = channel / maxRows;
                int col = channel % maxRows;
                // Electrode ID and hardware ID both include the offset, while the label does not.
                // Offset 64 and channel 0 give ID 64, hardware ID 64 and label "1".
                MeaElectrode meaElectrode = new MeaElectrode(offset + channel, arrayIndex, System.Convert.ToString(channel + 1), col, row,
                                                             MeaElectrode.EnElectrodeType.Recording, group: 0);
                meaElectrode.SetHardwareID(offset + channel);
                layout.electrodes.Add(meaElectrode);
            }
        }
        
        /// <summary>  Gets a mea layout determined by the arrayIndex. </summary>
        /// <param name="arrayIndex">   Zero-based index of the array. </param>
        /// <param name="layout">       The layout given, usually in multiwell mode. </param>
        /// <returns>   the one layout determined by index form multiwell. </returns>
        public static MeaLayout GetMeaLayoutForArray(int arrayIndex, MeaLayout layout)
        {
            MeaLayout meaLayout = new MeaLayout();

            // True only when the source layout has more than one array, so extracting from a
            // single-array layout keeps plain single-well naming.
            meaLayout.IsSingleWellFromMultiWell = layout.HasValidMultiWellInfo
                                                  && layout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count > 1;

            meaLayout.ArrayIndexOfSingleWellFromMultiWell = arrayIndex;
            meaLayout.layoutHeader = layout.layoutHeader.Copy();
            meaLayout.IsW2100Multiwell = layout.IsW2100Multiwell;

            // filter electrodes out of all electrodes given by given multiwell layout with array index.
            IReadOnlyList<MeaElectrode> electrodes = layout.GetElectrodesForArray(arrayIndex);

            // one electrodeArrayInfo determined by the index
            meaLayout.MultiWellInfo = new MultiWellInfo();
            meaLayout.MultiWellInfo.GetMultiwellInfoForArray(arrayIndex, layout.MultiWellInfo);
            
            // add all electrodes to layout.electrodes out of list of filtered electrodes.
            foreach (MeaElectrode electrode in electrodes)
            {
                // Electrodes are copied, so edits to the extracted layout do not reach the source
                // layout.
                meaLayout.electrodes.Add(new MeaElectrode(electrode));
            }

            return meaLayout;
        }

        /// <summary>
        /// Gets an MEA layout with changed electrode description for a single array.
        /// This meaLayout will be displayed on first tab.
        /// </summary>
        /// <param name="templateMultiwellLayout">The multi well mea layout where one array will be replaced.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <param name="electrodesOfNewArray">The electrodes of the new array.</param>
        /// <param name="newHeader">The optional new layout header.</param>
        /// <returns>the multiwell mea layout with electrode description for one single array changed.</returns>
        public static MeaLayout GetMultiWellMeaLayoutWithChangedArray(MeaLayout templateMultiwellLayout, int arrayIndex,
                                                                      IEnumerable<MeaElectrode> electrodesOfNewArray,
                                                                      MeaLayoutHeader newHeader = null)
        {
            // index of the current array to replace
            int currentArrayIndex = arrayIndex;
            // The loop body always returns on its first pass, so it acts as a range check: null is
            // returned when arrayIndex is not below the number of arrays.
            int numberOfArrays = templateMultiwellLayout.GetNumberOfArrays();
            // currently only one array/layout is manipulated. 
            while (currentArrayIndex < numberOfArrays)
            {
                // the hardwareIds of the current array index
                List<int> oldHardwareIds = templateMultiwellLayout.GetHardwareIDsForArray(arrayIndex);
                MeaLayout newMeaLayoutWithChangedElectrodesInArray = new MeaLayout();
                newMeaLayoutWithChangedElectrodesInArray.IsW2100Multiwell = templateMultiwellLayout.IsW2100Multiwell;

                // the new header of layout with changed electrodes
                newMeaLayoutWithChangedElectrodesInArray.layoutHeader =
                    newHeader != null
                        ? newHeader
                        : templateMultiwellLayout.layoutHeader.Copy();
                if (newHeader != null)
                {
                    newMeaLayoutWithChangedElectrodesInArray.layoutHeader = newHeader;
                }

                // Materialized once, because the sequence is enumerated several times below.
                IEnumerable<MeaElectrode> electrodes = electrodesOfNewArray as IList<MeaElectrode> ?? electrodesOfNewArray.ToList();

                List<int> currentHardwareIDs = electrodes.Select(electrode => electrode.HardwareID).ToList();

                // Max throws InvalidOperationException on an empty sequence, so
                // electrodesOfNewArray must not be empty.
                int maxRow = electrodes.Max(selector: electrode => electrode.GridColumn) + 1;
                // transposed rows and cols due to transposed GridRow and GridColumn in ElectrodeDB
                int maxCol = electrodes.Max(selector: electrode => electrode.GridRow) + 1;
                //use copy constructor and replace electrode array infos by selected array info

                newMeaLayoutWithChangedElectrodesInArray.MultiWellInfo =
                    templateMultiwellLayout.MultiWellInfo.CopyAndSwap(arrayIndex, currentHardwareIDs, maxRow, maxCol);

                // using all electrodes which are not part of the array to be replaced	
                foreach (MeaElectrode electrode in templateMultiwellLayout.electrodes)
                {
                    // Kept template electrodes are the same instances, not copies, so the template
                    // and the new layout share them. The old array is removed by hardware ID.
                    if (oldHardwareIds.Contains(electrode.HardwareID) == false)
                    {
                        newMeaLayoutWithChangedElectrodesInArray.electrodes.Add(electrode);
                    }
                }

                // add the new electrodes at last
                newMeaLayoutWithChangedElectrodesInArray.electrodes.AddRange(electrodes);

                return newMeaLayoutWithChangedElectrodesInArray;
            }

            return null;
        }

        /// <summary>
        /// Gets the hardware identifier without offset.
        /// </summary>
        /// <param name="hardwareID">The hardware identifier.</param>
        /// <returns>the hardware ID without an optional offset</returns>
        public int GetHardwareIDWithoutOffset(int hardwareID)
        {
            // Needs MultiWellInfo; without multi-linear info the ID is returned unchanged.
            if (MultiWellInfo.MultiLinearLayoutInfo == null)
            {
                return hardwareID;
            }
            return MultiWellInfo.MultiLinearLayoutInfo.GetHardwareIDWithoutOffset(hardwareID);
        }

        /// <summary>
        /// Loads an MEA layout from file
        /// </summary>
        /// <param name="pathFileName">Path and name of the file</param>
        public DeviceResult Load(string pathFileName)
        {
            // XDocument.Load throws on a missing or malformed file. Only NullReferenceException is
            // turned into a failure result below.
            XDocument document = XDocument.Load(pathFileName);

            string directory = Path.GetDirectoryName(pathFileName);

            layoutHeader = new MeaLayoutHeader();
            layoutHeader.ReadXml(document);
            try
            {
                // Header and MultiWellInfo are replaced before the later checks, so a failed Load
                // leaves the instance partly updated.
                MultiWellInfo = new MultiWellInfo();
                MultiWellInfo.ReadXml(document, directory);
            }
            catch (NullReferenceException nullRefException)
            {
                return DeviceResult.CreateFailResult(nullRefException.Message);
            }

            if (directory == null)
            {
                return DeviceResult.CreateFailResult("Failed to load layout file. Invalid directory.");
            }

            // The icon sits next to the layout file under the same base name: "a.mealayout" gives
            // "a.icon".
            IconFile = Path.Combine(directory, Path.GetFileNameWithoutExtension(pathFileName) + ".icon");

            if (document.Root == null)
            {
                return DeviceResult.CreateFailResult("Failed to load layout file. Did not find root element.");
            }

            try
            {

                // Loads custom all available electrodes from file.
                IEnumerable<XElement> availableElectrodes = document.Root
                                                                    .Element("MEASetup")
                                                                    .Elements("Electrode")
                                                                    .Elements("Electrode");

                electrodes = new List<MeaElectrode>();

                // Without any array info, the electrode list stays empty and Load still reports
                // success.
                if (MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count > 0)
                {
                    List<MeaElectrode> allAvailableElectrodes = new List<MeaElectrode>();
                    foreach (XElement electrode in availableElectrodes)
                    {
                        MeaElectrode meaElectrode = new MeaElectrode();
                        meaElectrode.ReadXml(electrode);
                        allAvailableElectrodes.Add(meaElectrode);
                        // In custom layouts the electrode ID doubles as the hardware ID and
                        // everything goes to array 0. The routing is then rebuilt from these
                        // electrodes, replacing the one read from the file.
                        if (layoutHeader.IsCustom)
                        {
                            meaElectrode.SetHardwareID(meaElectrode.ID);
                            meaElectrode.SetArrayIndex(0);
                        }
                    }

                    if (layoutHeader.IsCustom)
                    {
                        MultiWellInfo.ChannelRouting.CreateRoutingFromElectrodeDescription(allAvailableElectrodes);
                    }

                    foreach (ElectrodeArrayInfo electrodeArrayInfo in MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos)
                    {
                        List<Tuple<int, int>> idsForArray = MultiWellInfo.ChannelRouting.GetIDsForArray(electrodeArrayInfo.ArrayIndex);

                        // Each routed (hardware ID, electrode ID) pair copies every file electrode
                        // with that ID. An ID routed in several arrays yields one copy per array,
                        // each with that array's hardware ID, index and label prefix.
                        foreach (Tuple<int, int> ids in idsForArray) //k ~ multiwell index, v~ electrodeId)
                        {
                            foreach (MeaElectrode meaElectrode in allAvailableElectrodes)
                            {
                                if (meaElectrode.ID == ids.Item2)
                                {
                                    MeaElectrode electrode = new MeaElectrode(meaElectrode);
                                    electrode.SetHardwareID(ids.Item1);
                                    electrode.SetArrayIndex(electrodeArrayInfo.ArrayIndex);
                                    if (electrodeArrayInfo.ArrayLabelPrefix != null)
                                    {
                                        electrode.SetNamePrefix(electrodeArrayInfo.ArrayLabelPrefix);
                                    }
                                    electrodes.Add(electrode);
                                }
                            }

                        }
                    }
                }
                return DeviceResult.CreateOkResult();
            }
            catch (NullReferenceException nullRefException)
            {
                return DeviceResult.CreateFailResult(nullRefException.Message);
            }
        }

        /// <summary>
        /// Loads the multi well information.
        /// </summary>
        /// <param name="fileNamePath">The filename/path, usually a .mealayout file.</param>
        /// <returns>
        /// true if the multiwell info could sucessfully retrieved from file otherwise false
        /// </returns>
        public bool LoadMultiWellInfo(string fileNamePath)
        {
            // False for a null or empty path and for a path without directory. The header read
            // here is not kept.
            if (!string.IsNullOrEmpty(fileNamePath))
            {
                XDocument document = XDocument.Load(fileNamePath);
                string directory = Path.GetDirectoryName(fileNamePath);
                if (directory == null)
                {
                    return false;
                }

                MeaLayoutHeader header = new MeaLayoutHeader();
                header.ReadXml(document);
                MultiWellInfo = new MultiWellInfo();
                MultiWellInfo.ReadXml(document, directory);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads the custom information.
        /// </summary>
        /// <param name="pathFileName">Name of the path file.</param>
        /// <returns>MeaLayoutCustom and state of performed action loading custom layout.</returns>
        public (MeaLayoutCustom, ResultTuple) LoadCustomInfo(string pathFileName)
        {
            XDocument document = XDocument.Load(pathFileName);

            // The header is replaced even when the file turns out not to be custom.
            layoutHeader = new MeaLayoutHeader();
            layoutHeader.ReadXml(document);

            if (layoutHeader.IsCustom)
            {
                try
                {
                    MeaLayoutCustom custommLayoutInfo = new MeaLayoutCustom();
                    // Loads any eventual custom info saved.
                    ResultTuple result = custommLayoutInfo.ReadXml(document);

                    // A non-OK read falls through to the generic failure below.
                    if (result.IsOK())
                    {
                        IconFile = custommLayoutInfo.IconFileName;
                        return (custommLayoutInfo, ResultTuple.CreateOkTuple());
                    }
                }
                catch (NullReferenceException nullRefException)
                {
                    ResultTuple result = ResultTuple.CreateFailTuple(nullRefException.Message);
                    return (null, result);
                }
            }
            return (null, ResultTuple.CreateFailTuple("Custom layout File is invalid"));
        }

        /// <summary>
        /// Generates the default mw info.
        /// </summary>
        public void GenerateDefaultMultiwellInfo()
        {
            var dict = new Dictionary<int, bool>();
            foreach (var electrode in electrodes)
                dict[electrode.HardwareID] = true;

            MultiWellInfo = MultiWellInfo.GetDummyInfo(dict, "Lin");
        }

        /// <summary>
        /// Gets the layout header
        /// </summary>
        public MeaLayoutHeader GetHeaderCopy()
        {
            return layoutHeader.Copy();
        }

        /// <summary>
        /// Determines whether this instance has groups.
        /// </summary>
        /// <returns></returns>
        public bool HasGroups()
        {
            bool retVal = false;
            foreach (ElectrodeArrayInfo electrodeArrayInfo in MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos)
            {
                if (electrodeArrayInfo.NumberOfGroups > 0)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Determines whether this instance has groups for array
        /// </summary>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <returns></returns>
        public bool HasGroups(int arrayIndex)
        {
            return GetNumberOfGroupsForArray(arrayIndex) > 0;
        }

        /// <summary>
        /// Gets the number of groups.
        /// </summary>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <returns></returns>
        public int GetNumberOfGroupsForArray(int arrayIndex)
        {
            // An out-of-range index throws only when the array info list is not empty; an empty
            // list gives 0.
            return MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count > 0
                       ? MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].NumberOfGroups
                       : 0;
        }

        /// <summary>
        /// Gets the number of arrays.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfArrays()
        {
            return MultiWellInfo.NumberOfArrays;
        }

        /// <summary>
        /// Gets the number of array grid rows.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfArrayGridRows()
        {
            return MultiWellInfo.ArrayGridRows;
        }

        /// <summary>
        /// Gets the number of array grid columns.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfArrayGridColumns()
        {
            return MultiWellInfo.ArrayGridColumns;
        }

        /// <summary>
        /// Gets the multi well index from array row col.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="col">The col.</param>
        /// <returns></returns>
        public int GetMultiWellIndexFromArrayRowCol(int row, int col)
        {
            int index = InvalidArrayIndex;
            foreach (ElectrodeArrayInfo arrayInfo in MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos)
            {
                // No break here, so the last array at that position wins. InvalidArrayIndex is
                // returned when none matches.
                if ((arrayInfo.ArrayGridRow == row) && (arrayInfo.ArrayGridColumn == col))
                {
                    index = arrayInfo.ArrayIndex;
                }
            }
            return index;
        }

        /// <summary>
        /// Gets the name of the array from array row col.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="col">The col.</param>
        public string GetArrayNameFromArrayRowCol(int row, int col)
        {
            string name = "NoName";
            // A true single-well layout is named after the layout. A single well taken from a
            // multi-well layout uses its array name.
            if (MultiWellInfo.NumberOfArrays == 1 && !IsSingleWellFromMultiWell)
            {
                name = MeaName;
            }
            else
            {
                foreach (ElectrodeArrayInfo arrayInfo in MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos)
                {
                    if ((arrayInfo.ArrayGridRow == row) && (arrayInfo.ArrayGridColumn == col))
                    {
                        name = arrayInfo.ArrayName;
                        break;
                    }
                }
            }

            return name;
        }

        /// <summary>
        /// Gets the name of the array from array index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public string GetArrayNameFromArrayIndex(int index)
        {
            // Unlike the row/column variant, any single-array layout returns the layout name here.
            if ((MultiWellInfo.NumberOfArrays == 1))
            {
                return MeaName;
            }
            if ((index < 0) || (index >= MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count))
            {
                return "No_Name";
            }
            return MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[index].ArrayName;
        }

        /// <summary>
        /// Gets the name of the multiwell array from array index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public string GetMultiwellArrayNameFromArrayIndex(int index)
        {
            // No range check; an invalid index throws.
            return MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[index].ArrayName;
        }

        /// <summary>
        /// Gets the electrode ID from row col
        /// </summary>
        /// <returns></returns>
        public int GetElectrodeIDFromRowCol(int r, int c, int arrayIndex)
        {
            foreach (MeaElectrode electrode in Electrodes(arrayIndex))
            {
                if ((electrode.GridRow == r) && (electrode.GridColumn == c))
                {
                    return electrode.ID;
                }
            }

            return InvalidElectrodeID;
        }

        /// <summary>
        /// Gets the group from row col
        /// </summary>
        /// <returns></returns>
        public int GetGroupFromRowCol(int r, int c, int arrayIndex)
        {
            foreach (MeaElectrode electrode in Electrodes(arrayIndex))
            {
                if ((electrode.GridRow == r) && (electrode.GridColumn == c))
                {
                    return electrode.Group;
                }
            }

            return InvalidGroupID;
        }

        /// <summary>
        /// Gets the name from the electrode ID
        /// </summary>
        public string GetNameFromElectrodeId(int electrodeID, int arrayIndex)
        {
            foreach (MeaElectrode meaElectrode in Electrodes(arrayIndex))
            {
                if (meaElectrode.ID == electrodeID)
                {
                    return meaElectrode.Name;
                }
            }

            return "NoName";
        }

        /// <summary>
        /// Got the electrode information from id
        /// </summary>
        public MeaElectrode GetElectrodeFromId(int electrodeID, int arrayIndex)
        {
            foreach (MeaElectrode meaElectrode in Electrodes(arrayIndex))
            {
                if (meaElectrode.ID == electrodeID)
                {
                    return meaElectrode;
                }
            }

            return null;
        }

        /// <summary>
        /// Got the electrode information from hardware id
        /// </summary>
        public MeaElectrode GetElectrodeFromHardwareID(int hardwareID)
        {
            foreach (MeaElectrode meaElectrode in electrodes)
            {
                if (meaElectrode.HardwareID == hardwareID)
                {
                    return meaElectrode;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets index of MultiWellID instance with given hardware id
        /// </summary>
        /// <param name="hardwareID"></param>
        /// <returns></returns>
        public int GetArrayFromHardwareID(int hardwareID)
        {
            // With several arrays only the routing decides. With one array only the electrode list
            // does.
            if (GetNumberOfArrays() > 1)
            {
                if (MultiWellInfo.ChannelRouting.ChannelRouting.ContainsKey(hardwareID))
                {
                    // index of array is index of serial number in wells
                    return MultiWellInfo.ChannelRouting.ChannelRouting[hardwareID].ArrayID;
                }
                return InvalidArrayIndex;
            }

            // single array: the electrode belongs to the first array if it exists
            foreach (MeaElectrode meaElectrode in electrodes)
            {
                if (meaElectrode.HardwareID == hardwareID)
                {
                    return 0;
                }
            }

            return InvalidArrayIndex;
        }

        /// <summary>
        /// Got the electrode information from row and col
        /// </summary>
        public MeaElectrode GetElectrodeFromRowCol(int row, int col, int arrayIndex)
        {
            foreach (MeaElectrode meaElectrode in Electrodes(arrayIndex))
            {
                if ((meaElectrode.GridRow == row) && (meaElectrode.GridColumn == col))
                {
                    return meaElectrode;
                }
            }

            return null;
        }

        /// <summary>
        /// Got the electrode information from row and col
        /// </summary>
        public MeaElectrode GetElectrodeFromRowColForArray(int row, int col, int arrayIndex)
        {
            foreach (MeaElectrode meaElectrode in GetElectrodesForArray(arrayIndex))
            {
                if ((meaElectrode.GridRow == row) && (meaElectrode.GridColumn == col))
                {
                    return meaElectrode;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the number of recording electrodes
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfRecordingElectrodes()
        {
            return electrodes.Count(c => c.ElectrodeType == MeaElectrode.EnElectrodeType.Recording
                                      || c.ElectrodeType == MeaElectrode.EnElectrodeType.RecordingStimulation
                                      || c.ElectrodeType == MeaElectrode.EnElectrodeType.RecordingReference);
        }

        /// <summary>
        /// Gets the number of all electrodes
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfAllElectrodes()
        {
            return electrodes.Count;
        }

        /// <summary>
        /// Gets the number of all available electrodes
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfAllAvailableElectrodes(bool isMe2100MultiInstance)
        {
            List<string> arrayNames = new List<string>();
            foreach (ElectrodeArrayInfo electrodeArrayInfo in MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos)
            {
                if (electrodeArrayInfo.IsPlaceholder)
                {
                    continue;
                }
                arrayNames.Add(electrodeArrayInfo.ArrayName);
            }

            int number = 0;
            // When true, only hardware IDs routed to array 0 count. Otherwise the count is summed
            // over all non-placeholder arrays, looked up by array name.
            if (isMe2100MultiInstance)
            {
                number = GetHardwareIDsForArray(arrayIndex: 0).Count;
            }
            else
            {
                foreach (string arrayName in arrayNames)
                {
                    number += GetW2100MultiwellHardwareIDsForSerialNumber(arrayName).Count;
                }
            }

            return number;
        }

        /// <summary>
        /// Determines whether this instance has multi linear layout information.
        /// </summary>
        /// <returns></returns>
        public bool HasMultiLinearLayoutInfo()
        {
            return GetMultiLinearLayoutInfo() != null;
        }

        /// <summary>
        /// Gets all valid hardware IDs. An ID is valid if it belongs to a headstage, not to any empty connector.
        /// </summary>
        /// <returns></returns>
        public List<int> GetAvailableElectrodeHardwareIDs()
        {
            var arrayNames = new List<string>();
            foreach (var electrodeArrayInfo in MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos)
            {
                if (electrodeArrayInfo.IsPlaceholder)
                {
                    continue;
                }
                arrayNames.Add(electrodeArrayInfo.ArrayName);
            }

            var ids = new List<int>();
            // Without multi-linear info placeholder arrays are not excluded; all routed IDs are
            // returned.
            if (MultiWellInfo.MultiLinearLayoutInfo == null)
            {
                ids = GetElectrodeHardwareIDs();
            }
            else
            {
                foreach (var arrayName in arrayNames)
                {
                    ids.AddRange(MultiWellInfo.MultiLinearLayoutInfo.GetHardwareIDsForSerialNumber(arrayName));
                }
            }

            return ids;
        }

        /// <summary>
        /// Gets the recording electrode ids.
        /// </summary>
        /// <returns></returns>
        public List<int> GetRecordingElectrodeIDs()
        {
            return electrodes.Where(c => c.ElectrodeType == MeaElectrode.EnElectrodeType.Recording
                                      || c.ElectrodeType == MeaElectrode.EnElectrodeType.RecordingStimulation
                                      || c.ElectrodeType == MeaElectrode.EnElectrodeType.RecordingReference)
                             .Select(e => e.ID).ToList();
        }

        /// <summary>
        /// Gets the recording electrodes.
        /// </summary>
        /// <returns></returns>
        public List<MeaElectrode> GetRecordingElectrodes()
        {
            return electrodes.Where(c => c.ElectrodeType == MeaElectrode.EnElectrodeType.Recording
                                      || c.ElectrodeType == MeaElectrode.EnElectrodeType.RecordingStimulation
                                      || c.ElectrodeType == MeaElectrode.EnElectrodeType.RecordingReference)
                             .ToList();
        }

        /// <summary>
        /// Gets the display electrode array layout. Contains the electrodes of one array and display grid rows/cols obtained from multiwell info
        /// </summary>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <returns></returns>
        public DisplayElectrodeArrayLayout GetDisplayElectrodeArrayLayout(int arrayIndex)
        {
            DisplayElectrodeArrayLayout displayLayout = new DisplayElectrodeArrayLayout();
            

            foreach (MeaElectrode meaElectrode in GetElectrodesForArray(arrayIndex))
            {
                meaElectrode.SetHardwareID(meaElectrode.HardwareID);
                displayLayout.AddElectrode(meaElectrode.HardwareID, meaElectrode);
            }

            // The display size keeps its defaults when the index has no array info.
            if (MultiWellInfo != null 
                && MultiWellInfo.MultiwellArrayInfo != null 
                && MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos != null 
                && arrayIndex < MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos.Count)
            {
                displayLayout.DisplayLayoutRows = MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].DisplayGridRows;
                displayLayout.DisplayLayoutColumns = MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].DisplayGridColumns;
            }

            return displayLayout;
        }

        /// <summary>
        /// Gets the serial number for HWID.
        /// </summary>
        /// <param name="hwid">The HWID.</param>
        /// <returns></returns>
        public string GetSerialNumberForHWID(int hwid)
        {
            // Without multi-linear info, every hardware ID maps to the header's serial number.
            return MultiWellInfo.MultiLinearLayoutInfo == null
                ? layoutHeader.SerialNumber
                : MultiWellInfo.MultiLinearLayoutInfo.GetSerialNumberForHwID(hwid);
        }

        /// <summary>
        /// Gets the electrode hardware i ds.
        /// </summary>
        /// <returns></returns>
        public List<int> GetElectrodeHardwareIDs()
        {
            List<int> hardwareIDs = new List<int>();
            MultiLinearLayoutInfo multiLinearInfo = MultiWellInfo.MultiLinearLayoutInfo;
            if (multiLinearInfo != null)
            {
                // Order follows the MultiLinear enumeration, then channel order within each serial
                // number.
                foreach (KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>> pairs in MultiWellInfo.MultiLinearLayoutInfo.MultiLinear)
                {
                    foreach (MultiLinearLayoutInfo.MultiLinearChannel channel in pairs.Value)
				    {
                        hardwareIDs.Add(channel.HwID);
				    }
                }
            }
            else
            {
                for (int arrayIndex = 0; arrayIndex < MultiWellInfo.NumberOfArrays; arrayIndex++)
                {
                    foreach (Tuple<int, int> ids in MultiWellInfo.ChannelRouting.GetIDsForArray(arrayIndex))
                    {
                        hardwareIDs.Add(ids.Item1);
                    }
                }
            }


            return hardwareIDs;
        }

        /// <summary>
        /// Gets the hardware identifier.
        /// </summary>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <param name="electrodeID">The electrode identifier.</param>
        /// <returns></returns>
        public int GetHardwareID(int arrayIndex, int electrodeID)
        {
            // Find returns null when the electrode ID is not routed in that array, and .Item1 then
            // throws NullReferenceException.
            return MultiWellInfo.ChannelRouting.GetIDsForArray(arrayIndex).Find(a => a.Item2 == electrodeID).Item1;
        }

        public List<int> GetHardwareIDsForArray(int arrayIndex)
        {
            return MultiWellInfo.ChannelRouting.GetIDsForArray(arrayIndex).Select(c => c.Item1).ToList();
        }

        public int GetElectrodeIDForArray(int arrayIndex, int hardwareID)
        {
            foreach(var idtuple in MultiWellInfo.ChannelRouting.GetIDsForArray(arrayIndex))
            {
                if (hardwareID == idtuple.Item1)
                {
                    return idtuple.Item2;
                }
            }
            return InvalidElectrodeID;
        }

        /// <summary>
        /// Gets the electrodes for array
        /// </summary>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <returns></returns>
        List<MeaElectrode> GetElectrodesForArray(int arrayIndex)
        {
            // The result follows routing order, not electrode list order. Electrodes sharing a
            // hardware ID are all included.
            List<Tuple<int, int>> idsForArray = MultiWellInfo.ChannelRouting.GetIDsForArray(arrayIndex);
            List<MeaElectrode> electrodesForArray = new List<MeaElectrode>();

            foreach (Tuple<int, int> ids in idsForArray) //k ~ multiwell index, v~ electrodeId)
            {
                foreach (MeaElectrode meaElectrode in electrodes)
                {
                    if (meaElectrode.HardwareID == ids.Item1)
                    {
                        electrodesForArray.Add(meaElectrode);
                    }
                }
            }
            return electrodesForArray;
        }

        /// <summary>
        /// Changes the array for electrode.
        /// </summary>
        /// <param name="electrode">The electrode.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void ChangeArrayForElectrode(MeaElectrode electrode, int arrayIndex)
        {
            // The electrode takes the hardware ID of the electrode at the same grid position in
            // the target array. Without such an electrode it keeps its own.
            List<MeaElectrode> electrodesForNewArray = GetElectrodesForArray(arrayIndex);
            List<Tuple<int, int>> idsForArray = MultiWellInfo.ChannelRouting.GetIDsForArray(arrayIndex);
            foreach (MeaElectrode electrodeForNewArray in electrodesForNewArray)
                if (electrodeForNewArray.GridRow == electrode.GridRow && electrodeForNewArray.GridColumn == electrode.GridColumn)
                    foreach (Tuple<int, int> ids in idsForArray) // (k ~ multiwell index, v~ new electrodeId) 
                    {
                        if (ids.Item2 == electrodeForNewArray.ID)
                        {
                            electrode.SetHardwareID(ids.Item1);
                        }
                    }
        }

        /// <summary>
        /// Gets the serial numbers of the multiwell (this includes also multilinear layouts).
        /// </summary>
        /// <returns></returns>
        public List<string> GetSerialNumbers()
        {
            MultiLinearLayoutInfo multiLinearInfo = GetMultiLinearLayoutInfo();
            if (multiLinearInfo != null)
            {
                return multiLinearInfo.GetSerialNumbers();
            }
            List<string> serialNumbers = new List<string>();
            for(int i = 0, N = GetNumberOfArrays(); i < N; ++i)
            {
                serialNumbers.Add(GetArrayNameFromArrayIndex(i));
            }
            return serialNumbers;
        }

        /// <summary>
        /// Gets the w2100 multiwell hardware identifiers for serial number. Multiwell device might be used as single well 1*64.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns></returns>
        public List<int> GetW2100MultiwellHardwareIDsForSerialNumber(string serialNumber)
        {
            MultiLinearLayoutInfo multiLinearInfo = GetMultiLinearLayoutInfo();
            if (multiLinearInfo != null)
            {
                return multiLinearInfo.GetHardwareIDsForSerialNumber(serialNumber);
            }
            // Without multi-linear info, arrays are matched by name. Null is returned when no
            // array has that name.
            int arrayIndex = InvalidArrayIndex;
            for (int i = 0, N = GetNumberOfArrays(); i < N; ++i)
                if (GetMultiwellArrayNameFromArrayIndex(i) == serialNumber)
                {
                    arrayIndex = i;
                    break;
                }
            if (arrayIndex != InvalidArrayIndex)
            { 
                return GetHardwareIDsForArray(arrayIndex);
            }
            return null;
        }

        /// <summary>
        /// Gets the selected headstageIndex to test asserts.
        /// </summary>
        /// <returns>a headstageIndex if eqipped.</returns>
        public int GetSelectedHeadstageIndexForAssertCheck()
        {
            MultiLinearLayoutInfo multiLinearInfo = MultiWellInfo.MultiLinearLayoutInfo;
            if (multiLinearInfo != null)
            {
                IEnumerable<KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>>> multiLinearHeadstages = 
                    MultiWellInfo.MultiLinearLayoutInfo.MultiLinear.Where(c => Me2100HeadstageSetting.IsValidMe2100HeadstageSerialNumber(c.Key));
                // Reuses an existing array, otherwise materializes once, so the filter is not
                // evaluated twice.
                IEnumerable<KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>>> kvp =
                    multiLinearHeadstages as KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>>[] ??
                    multiLinearHeadstages.ToArray();
                if (kvp.Any())
                {
                    var kvpair = kvp.First();
                    // Lowest hardware ID of the first matching headstage divided by 64: a lowest
                    // ID of 130 gives 2.
                    return kvpair.Value.Min(c => c.HwID) / 64;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets the selected headstageIndex to test asserts.
        /// </summary>
        /// <returns>a headstageIndex if eqipped.</returns>
        public int GetSelectedHeadstageIndexForAssertCheck2()
        {
            // First throws InvalidOperationException when no key matches, so -1 is returned only
            // for a matching key that is null or empty.
            string headstageSerial = MultiWellInfo.MultiLinearLayoutInfo.MultiLinear.Keys.First(c => Me2100HeadstageSetting.IsValidMe2100HeadstageSerialNumber(c));
            if (!string.IsNullOrEmpty(headstageSerial))
            {
                List<MultiLinearLayoutInfo.MultiLinearChannel> serialNumber = MultiWellInfo.MultiLinearLayoutInfo.MultiLinear[headstageSerial];
                if (serialNumber.Any())
                {
                    MultiLinearLayoutInfo.MultiLinearChannel channel = serialNumber.First();
                    return MultiWellInfo.MultiLinearLayoutInfo.GetIndexFromHardewareIDWithOffset(channel.HwID);
                }
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Gets the multi linear index from serial number.
        /// </summary>
        /// <param name="serial">The serial.</param>
        /// <returns></returns>
        public int GetMultiLinearIndexFromSerialNumber(string serial)
        {
            // Throws NullReferenceException when the layout has no multi-linear info.
            return GetMultiLinearLayoutInfo().GetIndexFromSerialNumber(serial);
        }


        /// <summary>
        /// Gets the multi linear layout information.
        /// </summary>
        /// <returns></returns>
        public MultiLinearLayoutInfo GetMultiLinearLayoutInfo()
        {
            return MultiWellInfo.MultiLinearLayoutInfo;
        }

        /// <summary>
        /// Gets the index from a hardware ID by considering the MCRack configuration.
        /// </summary>
        /// <param name="hwid">The hardware identifier.</param>
        /// <returns></returns>
        public int GetArrayID(int hwid)
        {
            MultiLinearLayoutInfo multiInfo = GetMultiLinearLayoutInfo();
            return multiInfo != null ? multiInfo.GetIndexFromHardewareIDWithOffset(hwid) : GetArrayFromHardwareID(hwid);
        }

        /// <summary>
        /// Gets the electrode group ID from a hardware ID.
        /// </summary>
        /// <param name="hwid">The hardware identifier.</param>
        /// <returns></returns>
        public int GetElectrodeGroupID(int hwid)
        {
            // Throws NullReferenceException when no electrode has this hardware ID.
            return GetElectrodeFromHardwareID(hwid).Group;
        }

        /// <summary>
        /// Converts the array IDs of the electrodes into multiwell array index, will be used later for saving layout on the server. 
        /// Converting is performed on electrode base, because the layout can contain 'custom layouts' with special placed electrodes.
        /// </summary>
        private void ConvertArrayIDIntoMultiWellArrayIndex()
        {
            // foreach all electrodes
            foreach (MeaElectrode meaElectrode in electrodes)
            {
                // get the arrayIndex for hardwareID, where hardwareID is also available in ChannelRouting
                int arrayIndex = MultiWellInfo
                                 ?.ChannelRouting
                                 ?.ChannelRouting[meaElectrode.HardwareID]
                                 ?.ArrayID
                                 ?? InvalidArrayIndex;
                
                // set the electrode array index which is also used for MultiWellInfo
                meaElectrode.SetArrayIndex(arrayIndex);
            }
        }

        /// <summary>
        /// Gets the xml string.
        /// </summary>
        /// <returns></returns>
        public string GetXmlString()
        {
            // Side effect: every electrode's ArrayIndex is rewritten from the routing before
            // serializing.
            ConvertArrayIDIntoMultiWellArrayIndex();
            return YaxSerialization.ToXmlString(this);
        }

        /// <summary>
        /// Creates a MeaLayout instance from the passed xml string.
        /// </summary>
        /// <param name="xmlString">The xml string.</param>
        /// <param name="meaLayout"></param>
        /// <returns></returns>
        public static ResultTuple FromXmlString(string xmlString, out MeaLayout meaLayout)
        {
            ResultTuple result = YaxSerialization.FromXmlString(xmlString, out meaLayout, YAXExceptionHandlingPolicies.ThrowWarningsAndErrors);

            // the MultiWellInfo.ChannelRouting is not serialized due to backward compatibility,
            // thus ChannelRouting must be created from electrode information here
            if (meaLayout != null)
            {
                meaLayout.MultiWellInfo.RecreateChannelRoutingFromElectrodes(meaLayout.electrodes);
            }
            return result;
        }

        /// <summary>
        /// Creates new layout from partialy selected connectors of a multilinear layout file.
        /// Values in multilinear layout information are updated because this information will be getting for multiwell too.
        /// Therefore updated values of the multilinear layout are used to create right MultiWellInfo.
        /// </summary>
        /// <returns></returns>
        /// <param name="layouts">The layouts per connector, null for unused connectors</param>
        /// <param name="useMC_Rack"> Indicates that the multiplied hardware ids are valid.
        /// The option is valid only for multilinear layouts with handwareids greater than 128 (16 * 8)</param>
        /// <param name="newMultilinear">the new multilinear layout</param>
        /// <param name="channelRoutingName">name of multiwell info</param>
        /// <param name="newArrayName">name of the array</param>
        internal static MeaLayout CreateFromMultiLinear(List<MeaLayout> layouts,
                                                        bool useMC_Rack,
                                                        MultiLinearLayoutInfo newMultilinear,
                                                        string channelRoutingName,
                                                        string newArrayName)
        {
            MeaLayout result = new MeaLayout();
            // Array infos come from the new multi-linear info, one per serial number, and are
            // indexed by arrayIndex below.
            result.MultiWellInfo = MultiWellInfo.GetInfoFromMultiLinear(newMultilinear,"HeadStage");
            result.MultiWellInfo.MultiLinearLayoutInfo = newMultilinear;
            List<int> hardwareIDs = newMultilinear.GetAllHardwareIDs();
            Dictionary<string, List<MultiLinearLayoutInfo.MultiLinearChannel>> multiLinear = new Dictionary<string, List<MultiLinearLayoutInfo.MultiLinearChannel>>();
            int hardwareIDIndex = 0;
            int arrayIndex = 0;
            foreach (KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>> nameLayoutPair in newMultilinear.MultiLinear)
            {
                multiLinear.Add(nameLayoutPair.Key, new List<MultiLinearLayoutInfo.MultiLinearChannel>());
               
                result.layoutHeader = MeaLayoutHeader.CreateGenerated(channelRoutingName + hardwareIDs.Count, "HeadStage", newArrayName,
                                                                             newArrayName + hardwareIDs.Count);
                result.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].IsPlaceholder = nameLayoutPair.Value.Count == 0; 
                // layouts is indexed by connector position and needs an entry for every serial
                // number. A null entry leaves that connector empty but still advances arrayIndex.
                MeaLayout containedLayout = layouts[arrayIndex];
                if (containedLayout == null)
                {
                    arrayIndex++;
                    continue;
                }
                
                if (arrayIndex == 0)
                {
                    result.MultiWellInfo.ChannelRoutingName = "channelRoutingName";
                }
                // displayGridColumns and displayGridRows have to be equal with that of the contained layout
                int displayGridColumns = containedLayout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].DisplayGridColumns;
                int displayGridRows = containedLayout.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[0].DisplayGridRows;
                result.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].SetArrayLayout(displayGridColumns: displayGridColumns, displayGridRows: displayGridRows);
                result.MultiWellInfo.MultiwellArrayInfo.ElectrodeArrayInfos[arrayIndex].NumberOfGroups = containedLayout.GetNumberOfGroupsForArray(arrayIndex: 0);
                // lists of valid channels to be added to mealayout and non valid channels to be added to multilinear
                List<int> nonValidChannels = new List<int>();

                for (int index = 0; index < nameLayoutPair.Value.Count; index++)
                {
                    // The source layout is searched without the connector offset: hardware ID 130
                    // with offset 128 looks up 2.
                    MeaElectrode meaElectrode = containedLayout.GetElectrodeFromHardwareID(hardwareIDs[hardwareIDIndex] - nameLayoutPair.Value[index].Offset);
                    if (meaElectrode != null)
                    {
                        MeaElectrode electrode;
                        // With MC_Rack the type comes from the multi-linear info. Otherwise the
                        // source layout's type wins and is written back into the multi-linear
                        // info.
                        if (useMC_Rack)
                        {
                            MeaElectrode.EnElectrodeType type = result.MultiWellInfo.MultiLinearLayoutInfo.GetElectrodeTypeFromHardwareID(hardwareIDs[hardwareIDIndex]);
                            electrode = new MeaElectrode(meaElectrode.ID, arrayIndex, meaElectrode.Name, meaElectrode.GridRow, meaElectrode.GridColumn, type, meaElectrode.Group);
                        }
                        else
                        {
                            electrode = new MeaElectrode(meaElectrode.ID, arrayIndex, meaElectrode.Name, meaElectrode.GridRow, meaElectrode.GridColumn, meaElectrode.ElectrodeType, meaElectrode.Group);
                            result.MultiWellInfo.MultiLinearLayoutInfo.UpdateElectrodeType(hardwareIDs[hardwareIDIndex], meaElectrode.ElectrodeType);
                        }
                        electrode.HardwareIDOffset = nameLayoutPair.Value[index].Offset;
                        electrode.SetHardwareID(hardwareIDs[hardwareIDIndex]);
                        result.electrodes.Add(electrode);
                    }
                    else
                    {
                        // Channels without a matching electrode are dropped from the multi-linear
                        // info below.
                        nonValidChannels.Add(index);
                    }
                    hardwareIDIndex++;
                }
                // create List of Valid Channels from predecessor layout
                List<MultiLinearLayoutInfo.MultiLinearChannel> validChannels = new List<MultiLinearLayoutInfo.MultiLinearChannel>();
                for (int index = 0; index < nameLayoutPair.Value.Count; index++)
                {
                    if (nonValidChannels.Contains(index) == false)
                    {
                        validChannels.Add(nameLayoutPair.Value[index]);
                    }
                }
                multiLinear[nameLayoutPair.Key] = validChannels;
                arrayIndex++;
            }
            // The routing is rebuilt only after all electrodes exist, because it is derived from
            // them.
            result.MultiWellInfo.RecreateChannelRoutingFromElectrodes(result.electrodes);
            // The caller's newMultilinear is updated in place, and only after the loop that
            // enumerates it has finished.
            foreach (KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>> pair in multiLinear)
            {
                newMultilinear.MultiLinear[pair.Key] = pair.Value;
            }
            
            return result;
        }

        /// <summary>
        /// Gets layout with changed offset in MultiLinearLayoutInfo.
        /// </summary>
        /// <param name="meaLayout"></param>
        /// <param name="multiLinear">will be inserted in MultiWellInfo</param>
        /// <param name="connectorIndex">The connector index.</param>
        /// <param name="fixedOffset">The fixed offset. (usually 128)</param>
        /// <returns></returns>
        public static MeaLayout GetLayoutWithOffset(MeaLayout meaLayout, MultiLinearLayoutInfo multiLinear, int connectorIndex, int fixedOffset)
        {
            // Same instance, not a copy: the passed layout is changed and returned.
            MeaLayout tempLayout = meaLayout;
            tempLayout.MultiWellInfo = MultiWellInfo.GetInfoFromMultiLinear(multiLinear, "");
            tempLayout.MultiWellInfo.MultiLinearLayoutInfo = multiLinear;
            List<int> hardwareIDs = multiLinear.GetAllHardwareIDs();
            for (int index = 0; index < hardwareIDs.Count; index++)
            {
                // Looks the electrode up without the connector offset: connector 2 with fixed
                // offset 128 maps hardware ID 260 to 4. A missing electrode throws
                // NullReferenceException.
                MeaElectrode electrode =  meaLayout.GetElectrodeFromHardwareID(hardwareIDs[index] - connectorIndex * fixedOffset);
                electrode.HardwareIDOffset = 0;
                electrode.SetHardwareID(hardwareIDs[index]);
            }
            
            return meaLayout;
        }
    }
}
