/*
 * Groups MEA electrodes by hardware channel ID so a display can look up a channel by grid cell or
 * electrode ID, list each channel's grid slots and name, and size the grid. ChangeArrayIndex lets
 * MeaLayout move every electrode to another array and then rebuilds the grouping.
 * ElectrodeArrayInfo holds one array's position and display-grid size, and YAXLib attributes let
 * serialized data omit some of its fields. HeadstageChannelLayoutInfo records a headstage's
 * channel count and per-channel electrode entries. HeadstageChannelLayoutInfoList finds where a
 * headstage's channels start by adding up the channel counts of headstages earlier in hardware
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YAXLib;

namespace Branelor.MeaConfigurations
{
        /// <summary>
        /// Every query walks the whole dictionary, so lookups cost time in proportion to the number
        /// of electrodes. A hardware ID maps to a list because several electrodes can share one
        /// channel.
        /// </summary>
        public class DisplayElectrodeArrayLayout
        {
                #region FieldsPropertiesEvents

                /// <summary>
                /// Keys are hardware IDs and each list keeps insertion order. Lists are created
                /// only together with their first electrode, in both AddElectrode and
                /// ChangeArrayIndex, so no list is ever empty. GetChannelDisplayNames depends on
                /// that.
                /// </summary>
                private Dictionary<int, List<MeaElectrode>> _hardwareElectrodeDict;

                    private Dictionary<int, List<MeaElectrode>> HardwareElectrodeDict
                    {
                        get
                        {
                            return _hardwareElectrodeDict;
                        }
                        set
                        {
                            _hardwareElectrodeDict = value;
                        }
                    }

                    /// <summary>
                    /// Counts hardware channels, not electrodes. For example, two electrodes added
                    /// under ID 5 and one under ID 7 give 2.
                    /// </summary>
                    public int Count
                    {
                        get
                        {
                            return HardwareElectrodeDict.Count;
                        }
                    }

                private int _gridRows;
                    /// <summary>
                    /// The constructor does not set this, so it starts at 0. GetLayoutGridSize uses
                    /// it as a lower bound on the grid size.
                    /// </summary>
                    public int DisplayLayoutRows
                    {
                        get
                        {
                            return _gridRows;
                        }
                        set
                        {
                            _gridRows = value;
                        }
                    }

                private int _gridColumns;
                    public int DisplayLayoutColumns
                    {
                        get
                        {
                            return _gridColumns;
                        }
                        set
                        {
                            _gridColumns = value;
                        }
                    }

                #endregion FieldsPropertiesEvents

                public DisplayElectrodeArrayLayout()
            {
                        this.HardwareElectrodeDict = new Dictionary<int, List<MeaElectrode>>();
                }

                /// <summary>
                /// Creates the list the first time a hardware ID is seen. Duplicates are not
                /// checked, so adding the same electrode twice stores it twice.
                /// </summary>
                public void AddElectrode(int hardwareID, MeaElectrode electrode)
                    {
                        if (!this.HardwareElectrodeDict.ContainsKey(hardwareID))
                        {
                            this.HardwareElectrodeDict.Add(hardwareID, new List<MeaElectrode>());
                        }
                        this.HardwareElectrodeDict[hardwareID].Add(electrode);
                    }

                /// <summary>
                /// Returns the key of the first electrode at the given cell, in dictionary
                /// enumeration order. Void electrodes match too. If two channels hold the same
                /// cell, which key comes back depends on that order. With no match the result is
                /// MeaLayout.InvalidHardwareID.
                /// </summary>
                public int GetHwIDFromRowColumn(int row, int col)
                    {
                        foreach (KeyValuePair<int, List<MeaElectrode>> kvp in this.HardwareElectrodeDict)
                        {
                            foreach (MeaElectrode e in kvp.Value)
                            {
                                if (e.GridRow == row && e.GridColumn == col)
                                {
                                    return kvp.Key;
                                }
                            }
                        }
                        return MeaLayout.InvalidHardwareID;
                    }

                /// <summary>
                /// Maps each hardware ID to its electrodes' (row, column) pairs. Every key gets an
                /// entry, so a channel whose electrodes are all void still appears with an empty
                /// list when alsoForVoid is false.
                /// </summary>
                public Dictionary<int, List<Tuple<int, int>>> GetChannelSlotLayout(bool alsoForVoid)
                    {
                        Dictionary<int, List<Tuple<int, int>>> dict = new Dictionary<int, List<Tuple<int, int>>>();

                        foreach (KeyValuePair<int, List<MeaElectrode>> kvp in this.HardwareElectrodeDict)
                        {
                            dict.Add(kvp.Key, new List<Tuple<int, int>>());
                            foreach (MeaElectrode electrode in kvp.Value)
                            {
                                // Void electrodes are skipped unless alsoForVoid is set. For
                                // example, a channel holding one void electrode at (2,3) gives
                                // ID→[] when the flag is false and ID→[(2,3)] when it is true.
                                if (electrode.ElectrodeType == MeaElectrode.EnElectrodeType.Void)
                                {
                                    if (alsoForVoid)
                                    {
                                        dict[kvp.Key].Add(new Tuple<int, int>(electrode.GridRow, electrode.GridColumn));
                                    }
                                }
                                else
                                {
                                    dict[kvp.Key].Add(new Tuple<int, int>(electrode.GridRow, electrode.GridColumn));
                                }
                            }
                        }

                        return dict;
                    }

                /// <summary>
                /// Only the first electrode of each channel supplies both the name and the void
                /// test. Unlike GetChannelSlotLayout, a channel whose first electrode is void is
                /// left out entirely when alsoForVoid is false.
                /// </summary>
                public Dictionary<int, string> GetChannelDisplayNames(bool alsoForVoid)
                    {
                        Dictionary<int, string> dict = new Dictionary<int, string>();

                        foreach (KeyValuePair<int, List<MeaElectrode>> kvp in this.HardwareElectrodeDict)
                        {
                            // Index 0 is valid only because lists are never empty. An empty list
                            // here would throw ArgumentOutOfRangeException.
                            MeaElectrode firstElectrode = kvp.Value[0];

                            if (firstElectrode.ElectrodeType == MeaElectrode.EnElectrodeType.Void)
                            {
                                if (alsoForVoid)
                                {
                                    dict[kvp.Key] = firstElectrode.Name;
                                }
                            }
                            else
                            {
                                dict[kvp.Key] = firstElectrode.Name;
                            }
                        }

                        return dict;
                    }

                /// <summary>
                /// Returns the largest zero-based row and column indices, not counts, and ignores
                /// void electrodes. The display layout size acts as a floor. Example: electrodes
                /// reaching row 7 and column 3, with DisplayLayoutRows 10 and DisplayLayoutColumns
                /// 2, give (max(7,9), max(3,1)) = (9,3). With no non-void electrodes and both sizes
                /// at 0, the result is (-1,-1).
                /// </summary>
                public Tuple<int, int> GetLayoutGridSize()
                    {
                        // Starting at -1 lets an electrode at row or column 0 still raise the
                        // maximum. It also marks the case where no electrode was counted.
                        int maxRow = -1, maxCol = -1;

                        foreach (KeyValuePair<int, List<MeaElectrode>> kvp in this.HardwareElectrodeDict)
                        {
                            foreach (MeaElectrode electrode in kvp.Value)
                            {
                                if (electrode.ElectrodeType != MeaElectrode.EnElectrodeType.Void)
                                {
                                    int row = electrode.GridRow;
                                    int col = electrode.GridColumn;

                                    if (row > maxRow)
                                    {
                                        maxRow = row;
                                    }

                                    if (col > maxCol) 
                                    { 
                                        maxCol = col; 
                                    }
                                }
                            }
                        }

                        // Subtracting 1 turns the display row and column counts into last indices,
                        // so both arguments to Math.Max are indices.
                        return Tuple.Create(Math.Max(maxRow, DisplayLayoutRows - 1), Math.Max(maxCol, DisplayLayoutColumns - 1));
                    }

                /// <summary>
                /// Same linear search as GetHwIDFromRowColumn, but matched on electrode ID. The
                /// first match in enumeration order wins, and MeaLayout.InvalidHardwareID is
                /// returned when nothing matches.
                /// </summary>
                public int GetHwIDFromElectrodeID(int electrodeID)
                    {
                        foreach (KeyValuePair<int, List<MeaElectrode>> kvp in HardwareElectrodeDict)
                        {
                            foreach (MeaElectrode e in kvp.Value)
                            {
                                if (e.ID == electrodeID)
                                {
                                    return kvp.Key;
                                }
                            }
                        }
                        return MeaLayout.InvalidHardwareID;
                    }

                /// <summary>
                /// Works in two passes. First, MeaLayout updates every electrode for the new array
                /// and the electrodes are collected into a flat list. Then they are regrouped by
                /// each electrode's own HardwareID property, not by the old dictionary keys, so an
                /// electrode that now reports a different hardware ID lands under its new key. The
                /// new dictionary is built separately, so the one being enumerated is never
                /// modified during the loop.
                /// </summary>
                public void ChangeArrayIndex(int arrayIndex, MeaLayout meaLayout)
                    {
                        Dictionary<int, List<MeaElectrode>> newHwDict = new Dictionary<int, List<MeaElectrode>>();
                        List<Tuple<int, MeaElectrode>> alElectrodes = new List<Tuple<int, MeaElectrode>>();
                        foreach (KeyValuePair<int, List<MeaElectrode>> kvp in HardwareElectrodeDict)
                        {
                            foreach (MeaElectrode e in kvp.Value)
                            {
                                meaLayout.ChangeArrayForElectrode(e, arrayIndex);
                                alElectrodes.Add(new Tuple<int, MeaElectrode>(e.ID, e));
                            }
                        }

                        // Grouping keeps the order of the first pass, so within each channel the
                        // electrodes stay in the order they were visited.
                        foreach (Tuple<int, MeaElectrode> tpl in alElectrodes)
                        {
                            if (newHwDict.ContainsKey(tpl.Item2.HardwareID))
                            {
                                newHwDict[(tpl.Item2.HardwareID)].Add(tpl.Item2);
                            }
                            else
                            {
                                List<MeaElectrode> alNewHardwareElectrodes = new List<MeaElectrode>();
                                alNewHardwareElectrodes.Add(tpl.Item2);
                                newHwDict.Add(tpl.Item2.HardwareID, alNewHardwareElectrodes);
                            }
                        }

                        // Swapped in with a single assignment after regrouping is complete.
                        // Nothing reads the new grouping until it is fully built.
                        this.HardwareElectrodeDict = newHwDict;
                    }
        }

        /// <summary>
        /// Describes one electrode array: its index, name, label prefix, creation type, position in
        /// the array grid, and the size of its display grid. Several setters are private, so those
        /// values are fixed by the constructors.
        /// </summary>
        public class ElectrodeArrayInfo
        {

                #region FieldsPropertiesEvents

                /// <summary>
                /// Set only by the full constructor and GetSingleArrayInfo, which makes it
                /// read-only to other code.
                /// </summary>
                private int _arrayIndex;

                    public int ArrayIndex
                    {
                        get
                        {
                            return _arrayIndex;
                        }
                        private set
                        {
                            _arrayIndex = value;
                        }
                    }

                private string _arrayName;

                    public string ArrayName
                    {
                        get
                        {
                            return _arrayName;
                        }
                        set
                        {
                            _arrayName = value;
                        }
                    }

                private string _arrayLabelPrefix;

                    /// <summary>
                    /// If the element is missing during YAXLib deserialization, no error is raised
                    /// and "" is used instead.
                    /// </summary>
                    [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = "")]
                    public string ArrayLabelPrefix
                    {
                        get
                        {
                            return _arrayLabelPrefix;
                        }
                        set
                        {
                            _arrayLabelPrefix = value;
                        }
                    }

                private string _arrayCreationType;

                    public string ArrayCreationType
                    {
                        get
                        {
                            return _arrayCreationType;
                        }
                        set
                        {
                            _arrayCreationType = value;
                        }
                    }

                /// <summary>
                /// Together with ArrayGridRow, this is the array's cell in the grid of arrays, not
                /// an electrode position.
                /// </summary>
                private int _arrayGridColumn;

                    public int ArrayGridColumn
                    {
                        get
                        {
                            return _arrayGridColumn;
                        }
                        private set
                        {
                            _arrayGridColumn = value;
                        }
                    }

                private int _arrayGridRow;

                    public int ArrayGridRow
                    {
                        get
                        {
                            return _arrayGridRow;
                        }
                        private set
                        {
                            _arrayGridRow = value;
                        }
                    }

                private int _displayGridColumns;

                    public int DisplayGridColumns
                    {
                        get
                        {
                            return _displayGridColumns;
                        }
                        set
                        {
                            _displayGridColumns = value;
                        }
                    }

                private int _displayGridRows;

                    public int DisplayGridRows
                    {
                        get
                        {
                            return _displayGridRows;
                        }
                        set
                        {
                            _displayGridRows = value;
                        }
                    }

                private bool _isPlaceholder;

                    /// <summary>
                    /// Missing values deserialize as false, so data without the element is read as
                    /// a real array.
                    /// </summary>
                    [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = false)]
                    public bool IsPlaceholder
                    {
                        get
                        {
                            return _isPlaceholder;
                        }
                        set
                        {
                            _isPlaceholder = value;
                        }
                    }

                private int _numberOfGroups;

                    /// <summary>
                    /// Missing values deserialize as 0 and raise no error.
                    /// </summary>
                    [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = 0)]
                    public int NumberOfGroups
                    {
                        get
                        {
                            return _numberOfGroups;
                        }
                        set
                        {
                            _numberOfGroups = value;
                        }
                    }

                #endregion FieldsPropertiesEvents

                /// <summary>
                /// Leaves every field at its default: null strings, zero ints and false flags.
                /// GetSingleArrayInfo builds on it.
                /// </summary>
                public ElectrodeArrayInfo()
            {
            }
        

                /// <summary>
                /// Assigns through the properties, which is the only way code outside this class
                /// sets the private-setter values. isPlaceholder and numberOfGroups default to
                /// false and 0.
                /// </summary>
                public ElectrodeArrayInfo(int arrayIndex, string arrayName, string prefix, string arrayCreationType,
                    int arrayGridColumn, int arrayGridRow, int displayGridColumns, int displayGridRows, bool isPlaceholder = false,
                    int numberOfGroups = 0)
                {
                    ArrayIndex = arrayIndex;
                    ArrayName = arrayName;
                    ArrayLabelPrefix = prefix;
                    ArrayCreationType = arrayCreationType;
                    ArrayGridColumn = arrayGridColumn;
                    ArrayGridRow = arrayGridRow;
                    DisplayGridColumns = displayGridColumns;
                    DisplayGridRows = displayGridRows;
                    IsPlaceholder = isPlaceholder;
                    NumberOfGroups = numberOfGroups;
                }

                /// <summary>
                /// Passes every field to the full constructor. Strings are immutable and the rest
                /// are value types, so the copy shares no mutable state with the original.
                /// </summary>
                public ElectrodeArrayInfo Copy()
                {
                    return new ElectrodeArrayInfo(ArrayIndex, ArrayName, ArrayLabelPrefix, ArrayCreationType,
                        ArrayGridColumn, ArrayGridRow, DisplayGridColumns, DisplayGridRows, IsPlaceholder, NumberOfGroups);
                }

                /// <summary>
                /// Changes only the display grid size. The array's index and grid position stay the
                /// same.
                /// </summary>
                public void SetArrayLayout(int displayGridColumns, int displayGridRows)
                {
                    DisplayGridColumns = displayGridColumns;
                    DisplayGridRows = displayGridRows;
                }

                /// <summary>
                /// Builds the default for a single array: index 0 at grid cell (0,0) with a 1×1
                /// display grid and an empty creation type. ArrayLabelPrefix is not assigned, so it
                /// stays null here, whereas deserialization would give "".
                /// </summary>
                public static ElectrodeArrayInfo GetSingleArrayInfo(string arrayName)
                {
                    ElectrodeArrayInfo ai = new ElectrodeArrayInfo();
                    ai.ArrayGridColumn = 0;
                    ai.ArrayGridRow = 0;
                    ai.ArrayIndex = 0;
                    ai.ArrayName = arrayName;
                    ai.ArrayCreationType = "";
                    ai.DisplayGridColumns = 1;
                    ai.DisplayGridRows = 1;
                    ai.IsPlaceholder = false;
                    ai.NumberOfGroups = 0;

                    return ai;
                }

                /// <summary>
                /// The serial number becomes the array name and isEmpty becomes the placeholder
                /// flag, so an empty headstage shows up as a placeholder array.
                /// </summary>
                public void OverWriteArrayName(string serialNumber, bool isEmpty)
                {
                    ArrayName = serialNumber;
                    IsPlaceholder = isEmpty;
                }
        }

    /// <summary>
    /// One headstage: its serial number, channel count, position in hardware order and per-channel
    /// electrode entries.
    /// </summary>
    public class HeadstageChannelLayoutInfo
        {
                #region FieldsPropertiesEvents

                private string _serialnumber;
                public string SerialNumber
                {
                    get
                    {
                        return _serialnumber;
                    }
                    set
                    {
                        _serialnumber = value;
                    }
                }

                private int _numberOfChannels;
                public int NumberOfChannels
                {
                    get
                    {
                        return _numberOfChannels;
                    }
                    set
                    {
                        _numberOfChannels = value;
                    }
                }

                private bool _isEmpty;
                /// <summary>
                /// Derived once in the constructor from the channel count and never recomputed.
                /// Setting NumberOfChannels later from 0 to 32 leaves this true.
                /// </summary>
                public bool IsEmpty
                {
                    get
                    {
                        return _isEmpty;
                    }
                    private set
                    {
                        _isEmpty = value;
                    }
                }

                private int _headstageIndexInHwOrder;
                /// <summary>
                /// Sort key used by HeadstageChannelLayoutInfoList.GetOffsetFromOrderedList to
                /// decide which headstages come before a given one.
                /// </summary>
                public int HeadstageIndexInHwOrder
                {
                    get
                    {
                        return _headstageIndexInHwOrder;
                    }
                    private set
                    {
                        _headstageIndexInHwOrder = value;
                    }
                }

                /// <summary>
                /// The list reference is fixed, but callers can still change its contents through
                /// the property as well as through AddHeadstageElectrodeInfo.
                /// </summary>
                private readonly List<HeadstageElectrodeInfo> _headstageElectrodeInfos;
                public List<HeadstageElectrodeInfo> HeadstageElectrodeInfos
                {
                    get
                    {
                        return this._headstageElectrodeInfos;
                    }
                }

                #endregion FieldsPropertiesEvents

                public HeadstageChannelLayoutInfo(string serialNumber, int numberOfChannels, int orderIndex)
            {
                    this.SerialNumber = serialNumber;
                    this.NumberOfChannels = numberOfChannels;
                    this._headstageElectrodeInfos = new List<HeadstageElectrodeInfo>();
                    // Evaluated after NumberOfChannels is assigned, so it reflects the constructor
                    // argument.
                    this.IsEmpty = this.NumberOfChannels == 0;
                    this.HeadstageIndexInHwOrder = orderIndex;
                }

                public void AddHeadstageElectrodeInfo(HeadstageElectrodeInfo hei)
                {
                    this.HeadstageElectrodeInfos.Add(hei);
                }
        }

    /// <summary>
    /// Keeps headstages in insertion order. The enumerator is non-generic, so foreach yields object
    /// and casts each item to its declared loop type.
    /// </summary>
    public class HeadstageChannelLayoutInfoList : System.Collections.IEnumerable
        {
                #region FieldsPropertiesEvents

                private List<HeadstageChannelLayoutInfo> _headstageChannelLayoutInfos;

                #endregion FieldsPropertiesEvents

                public HeadstageChannelLayoutInfoList()
            {
                    this._headstageChannelLayoutInfos = new List<HeadstageChannelLayoutInfo>();
                }

                /// <summary>
                /// Returns the underlying list's enumerator. Adding an item while enumerating makes
                /// it throw on the next step.
                /// </summary>
                public System.Collections.IEnumerator GetEnumerator()
                {
                    return this._headstageChannelLayoutInfos.GetEnumerator();
                }

                public void AddHeadstageChannelLayoutInfo(HeadstageChannelLayoutInfo i)
                {
                    this._headstageChannelLayoutInfos.Add(i);
                }

                /// <summary>
                /// Returns the channel offset at which the headstage with order index `index`
                /// starts, by adding NumberOfChannels for every headstage with a smaller
                /// HeadstageIndexInHwOrder. Example: order 0 with 32 channels, order 1 with 0,
                /// order 2 with 64 gives 32 for index 2 and 96 for index 3. Headstages that share
                /// the given index are not counted, and an index past the last one gives the total.
                /// </summary>
                public int GetOffsetFromOrderedList(int index)
                {
                    List<HeadstageChannelLayoutInfo> hclil = new List<HeadstageChannelLayoutInfo>();

                    // Sorting does not change the sum, because each entry is tested on its own
                    // order index and not on its position in the sorted list.
                    foreach (HeadstageChannelLayoutInfo hcli in this._headstageChannelLayoutInfos.OrderBy(c => c.HeadstageIndexInHwOrder))
                    {
                        hclil.Add(hcli);
                    }

                    int offset = 0;
                    for (int i = 0; i < hclil.Count; i++)
                    {
                        if (hclil[i].HeadstageIndexInHwOrder < index)
                        {
                            offset += hclil[i].NumberOfChannels;
                        }
                    }
                    return offset;
                }
        }

        /// <summary>
        /// One channel's link between a hardware ID, its position in channel order and the type of
        /// electrode it drives. All setters are private, so an instance does not change after
        /// construction.
        /// </summary>
        public class HeadstageElectrodeInfo
        {

                #region FieldsPropertiesEvents

                private int _hardwareID;
                public int HardwareID
                {
                    get
                    {
                        return this._hardwareID;
                    }
                    private set
                    {
                        this._hardwareID = value;
                    }
                }

                private int _indexInChannelOrder;
                public int IndexInChannelOrder
                {
                    get
                    {
                        return this._indexInChannelOrder;
                    }
                    private set
                    {
                        this._indexInChannelOrder = value;
                    }
                }

                private MeaElectrode.EnElectrodeType _electrodeType;
                public MeaElectrode.EnElectrodeType ElectrodeType
                {
                    get
                    {
                        return this._electrodeType;
                    }
                    private set
                    {
                        this._electrodeType = value;
                    }
                }

                #endregion FieldsPropertiesEvents

                /// <summary>
                /// No range or duplicate checks are made, so callers are responsible for consistent
                /// hardware IDs and channel indices.
                /// </summary>
                public HeadstageElectrodeInfo(int hardwareID, int indexInChannelOrder, MeaElectrode.EnElectrodeType electrodeType)
            {
                    this.HardwareID = hardwareID;
                    this.IndexInChannelOrder = indexInChannelOrder;
                    this.ElectrodeType = electrodeType;
                }

        }
}
