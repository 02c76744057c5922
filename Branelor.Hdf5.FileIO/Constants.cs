/*
 * String constants for the names of HDF5 attributes, compound members and datasets, grouped in
 * several small classes. Some constants are defined through others, so changing a value at its
 * source changes every alias. For example, NAMEOF.Version feeds Constants.Version,
 * DataIOKeyWords.EntityVersion and tb(16220). The table in an maps fixed integer ids to strings
 * and throws for any other id.
 */
namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Names of the HDF5 attributes and compound members that hold the fields of the Info* objects.
    /// </summary>
    public static class NAMEOF
    {
        /// <summary>
        /// These are const fields, so their values are compiled into each calling assembly; a
        /// changed value reaches other assemblies only when those are rebuilt.
        /// </summary>
        public const string ADCBits = "ADCBits";
        public const string ADZero = "ADZero";
        public const string ChannelID = "ChannelID";
        public const string ConversionFactor = "ConversionFactor";
        public const string ConversionFactors = "ConversionFactors";
        public const string DataSubType = "DataSubType";
        public const string DataType = "DataType";
        public const string Duration = "Duration";
        public const string EventID = "EventID";
        public const string Exponent = "Exponent";
        public const string FrameBottom = "FrameBottom";
        public const string FrameLeft = "FrameLeft";
        public const string FrameRight = "FrameRight";
        public const string FrameTop = "FrameTop";
        public const string From = "From";
        public const string GroupID = "GroupID";
        public const string HighPassFilterCutOffFrequency = "HighPassFilterCutOffFrequency";
        public const string HighPassFilterOrder = "HighPassFilterOrder";
        public const string HighPassFilterType = "HighPassFilterType";
        public const string ID = "ID";
        /// <summary>
        /// Id is another name for ID; both give "ID".
        /// </summary>
        public const string Id = ID;
        public const string Info = "Info";
        public const string Label = "Label";
        public const string LowPassFilterCutOffFrequency = "LowPassFilterCutOffFrequency";
        public const string LowPassFilterOrder = "LowPassFilterOrder";
        public const string LowPassFilterType = "LowPassFilterType";
        public const string PostInterval = "PostInterval";
        public const string PreInterval = "PreInterval";
        public const string RawDataType = "RawDataType";
        public const string ReferenceFrameBottom = "ReferenceFrameBottom";
        public const string ReferenceFrameLeft = "ReferenceFrameLeft";
        public const string ReferenceFrameRight = "ReferenceFrameRight";
        public const string ReferenceFrameTop = "ReferenceFrameTop";
        /// <summary>
        /// Files use the value, not the member name: SegmentyTyp yields "SegmentType".
        /// </summary>
        public const string SegmentyTyp = "SegmentType";
        public const string SensorConversionFactors = "SensorConversionFactors";
        public const string SensorID = "SensorID";
        public const string SensorSpacing = "SensorSpacing";
        public const string SourceChannels = "SourceChannels";
        public const string SourceFrame = "SourceFrame";
        public const string SourceStream = "SourceStream";
        public const string SourceStreamGuid = "SourceStreamGuid";
        public const string StreamGuid = "StreamGuid";
        public const string StreamType = "StreamType";
        public const string Tick = "Tick";
        public const string TimeStamp = "TimeStamp";
        public const string To = "To";
        public const string Unit = "Unit";
        public const string UnitExponent = "UnitExponent";
        public const string Version = "Version";
    }

    /// <summary>
    /// Attribute names of the <see cref="Identifier"/> and of the sensor entity datasets.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// These dotted strings are used as attribute names as they stand. dsa_Identifier has the
        /// same value as NAMEOF.ID but is a separate constant.
        /// </summary>
        public const string dsa_TypeString = "ID.Type";
        public const string dsa_TypeGuid = "ID.TypeID";
        public const string dsa_InstanceString = "ID.Instance";
        public const string dsa_InstanceGuid = "ID.InstanceID";
        public const string dsa_Identifier = "ID";
        public const string DataChunkID = "DataChunkID";
        public const string Version = NAMEOF.Version;
    }

    public static class CommonHdf5Constants
    {
        public const string InfoFrameID = "InfoFrameID";
    }

    public static class DataIOKeyWords
    {
        /// <summary>
        /// DataChunkId is defined as Constants.DataChunkID, so the two hold the same string.
        /// </summary>
        public const string DataChunkId = Constants.DataChunkID;
        public const string EntityVersion = NAMEOF.Version;
    }

    public static class Hdf5AttributeNames
    {
        public const string SubDataVersion = "SubDataVersion";
    }

    public static class SensorDataFactory
    {
        /// <summary>
        /// tb(14916) returns this constant as well.
        /// </summary>
        public const string EntityInfoID = "EntityInfoID";
    }

    /// <summary>
    /// String table of the segment datasets.
    /// </summary>
    static class an
    {
        /// <summary>
        /// Returns the string for one of the listed ids. Ids 14916 and 16220 return constants of
        /// other classes and follow their values. Any other id throws ArgumentOutOfRangeException
        /// naming the id parameter.
        /// </summary>
        internal static string tb(int id)
        {
            switch (id)
            {
                case 14916: return SensorDataFactory.EntityInfoID;
                case 14926: return "_TimeStamps";
                case 14930: return "SegmentDataset";
                case 14946: return "TimeStampDataset";
                case 14963: return "SourceFrameID";
                case 14975: return " ";
                case 14977: return "SourceChannelIDs";
                // This entry is a message text rather than a name, looked up by id like the rest.
                case 14994: return "All segments of a DataSegment must have the same length.";
                case 16220: return NAMEOF.Version;
            }
            throw new System.ArgumentOutOfRangeException("id");
        }
    }
}
