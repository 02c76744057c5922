/*
 * Holds the string constants for MEA layout files: one group of tags for the layout header and one
 * for custom layouts, plus a file name for an icon.
 */
namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// XML tags of the MEA layout files.
    /// </summary>
    public static class MeaConfigurationsConstants
    {
        public const string TagMeaLayoutHeader = "MeaLayoutHeader";
        public const string TagFileVersion = "FileVersion";
        public const string TagFileDate = "FileDate";
        public const string TagMeaID = "MeaID";
        public const string TagMeaName = "MeaName";
        public const string TagArrayTypeName = "ArrayTypeName";
        public const string TagIsCustom = "IsCustom";

        /// <summary>
        /// The tags from here on belong to a custom layout, under this element.
        /// </summary>
        public const string TagMeaLayoutCustom = "MeaLayoutCustom";
        /// <summary>
        /// This has the same text as TagFileVersion but is a separate constant, so changing one
        /// does not change the other.
        /// </summary>
        public const string AttribFileVersion = "FileVersion";
        public const string TagDeviceName = "DeviceName";
        public const string TagVendorID = "VendorID";
        public const string TagProductID = "ProductID";
        public const string TagBcdDevice = "BcdDevice";
        public const string TagAdapterType = "AdapterType";
        public const string TagMaxConnectors = "MaxConnectors";
        public const string TagConnectorName = "ConnectorName";
        public const string TagConnectorChannelCount = "ConnectorChannelCount";
        public const string TagComment = "Comment";

        /// <summary>
        /// This is a file name, not an XML tag.
        /// </summary>
        public const string DigitalMeaLayoutIconFilename = "DigitalMeaLayout.icon";
    }
}
