using System;
using System.Globalization;
using System.Xml.Linq;
using YAXLib;

namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// Header of MEA configuration data file - common definition for all versions. Implements reading and writing data.
    /// </summary>
    public class MeaLayoutHeader
    {
        #region Fields and Properties
        /// <summary>
        /// Fields marked YAXDontSerialize below are runtime state, so YAXLib serialization leaves
        /// them out and ReadXml resets them.
        /// </summary>
        int version;
        string fileDate;
        string meaID;
        string meaName;
        string arrayTypeName;
        string serialNumber;
        bool isGenerated;
        bool isValid;
        bool correspondsToConnectedHardware;
        string usageLabel;
        bool isCustom;

        /// <summary>Version of file specification.</summary>
        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>File creation date. </summary>
        public string FileDate
        {
            get { return fileDate; }
            set { fileDate = value; }
        }

        /// <summary>ID of MEA layout.</summary>
        public string MeaID
        {
            get { return meaID; }
            set { meaID = value; }
        }

        /// <summary>Name of MEA layout.</summary>
        public string MeaName
        {
            get { return meaName; }
            set { meaName = value; }
        }

        /// <summary>Name of MEA array.</summary>
        public string ArrayTypeName
        {
            get { return arrayTypeName; }
            set { arrayTypeName = value; }
        }

        /// <summary>Serial number of MEA array.</summary>
        /// <remarks>It is only filled for a layout generated from connected hardware. It is empty otherwise.</remarks>
        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        /// <summary>The configuration was generated (loaded) by API or user selected.</summary>
        /// <remarks>Configurations stored in "local" files.</remarks>
        [YAXDontSerialize]
        public bool IsGenerated
        {
            get { return isGenerated; }
            private set { isGenerated = value; }
        }

        /// <summary>Layout file contains valid configuration for the device.</summary>
        [YAXDontSerialize]
        public bool IsValid
        {
            get { return isValid; }
            private set { isValid = value; }
        }

        /// <summary>Layout information corresponds to physically connected array. Needed for LifeScience API devices.</summary>
        [YAXDontSerialize]
        public bool CorrespondsToConnectedHardware
        {
            get { return correspondsToConnectedHardware; }
            set { correspondsToConnectedHardware = value; }
        }

        /// <summary>
        /// Descriptive text on how the MEA layout is being used.
        /// </summary>
        [YAXDontSerialize]
        public string UsageLabel
        {
            get
            {
                return usageLabel;
            }
            private set
            {
                usageLabel = value;
            }
        }

        /// <summary>
        /// True if layout is custom layout (user defined).
        /// </summary>
        [YAXDontSerialize]
        public bool IsCustom
        {
            get
            {
                return isCustom;
            }
            private set
            {
                isCustom = value;
            }
        }
        #endregion


        #region Constructors
        /// <summary>Constructor. </summary>
        public MeaLayoutHeader()
        {
            // A new header starts at file specification version 1 until ReadXml replaces it.
            Version = 1;
        }

        #endregion

        #region Static methods
        /// <summary>
        /// Builds a header for a layout that comes from no file. It is valid, not custom and not
        /// tied to connected hardware.
        /// </summary>
        internal static MeaLayoutHeader CreateGenerated(string meaName, string usageLabel, string arrayTypeName, string meaID)
        {
            MeaLayoutHeader header = new MeaLayoutHeader();

            header.ArrayTypeName = arrayTypeName;
            // The invariant culture keeps the date text independent of the machine's regional
            // settings.
            header.FileDate = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            header.MeaID = meaID;
            header.MeaName = meaName;
            // Empty because the serial number is only filled for layouts tied to connected
            // hardware.
            header.SerialNumber = string.Empty;
            header.IsGenerated = true;
            header.IsValid = true;
            header.CorrespondsToConnectedHardware = false;
            header.UsageLabel = usageLabel;
            header.isCustom = false;

            return header;
        }
        /// <summary>
        /// Same as CreateGenerated except for the validity flag, which replaces the true set there;
        /// IsGenerated stays true.
        /// </summary>
        internal static MeaLayoutHeader CreateWithValidity(bool isValid, string meaName, string usageLabel, string arrayTypeName, string meaID)
        {
            MeaLayoutHeader header = CreateGenerated(meaName, usageLabel, arrayTypeName, meaID);
            header.IsValid = isValid;
            return header;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Creates a copy of the current MeaLayoutHeader instance.
        /// </summary>
        /// <returns>The copy</returns>
        public MeaLayoutHeader Copy()
        {
            // In case additional complex types are added to this class, a deep copy must be implemented.
            return new MeaLayoutHeader
            {
                Version = Version,
                ArrayTypeName = ArrayTypeName,
                SerialNumber = SerialNumber,
                FileDate = FileDate,
                MeaID = MeaID,
                MeaName = MeaName,
                IsGenerated = IsGenerated,
                IsValid = IsValid,
                CorrespondsToConnectedHardware = CorrespondsToConnectedHardware,
                UsageLabel = UsageLabel,
                IsCustom = IsCustom,
            };
        }
        /// <summary>
        /// Reads the header information from the specified XML file.
        /// </summary>
        /// <param name="xDoc">The reference to an XDocument instance from which the settings should be read.</param>
        public void ReadXml(XDocument xDoc)
        {
            // No exception handling here: a missing header or child element throws
            // NullReferenceException to the caller, and a non-numeric version throws
            // FormatException.
            XElement header = xDoc.Root.Element(MeaConfigurationsConstants.TagMeaLayoutHeader);

            Version = int.Parse(header.Element(MeaConfigurationsConstants.TagFileVersion).Value);
            FileDate = header.Element(MeaConfigurationsConstants.TagFileDate).Value;
            MeaID = header.Element(MeaConfigurationsConstants.TagMeaID).Value;
            MeaName = header.Element(MeaConfigurationsConstants.TagMeaName).Value;
            ArrayTypeName = header.Element(MeaConfigurationsConstants.TagArrayTypeName).Value;
            XElement isCustomElement = header.Element(MeaConfigurationsConstants.TagIsCustom);
            if (isCustomElement != null)
            {
                // bool.Parse ignores case and surrounding whitespace; other text throws
                // FormatException.
                IsCustom = bool.Parse(isCustomElement.Value);
            }
            else
            {
                IsCustom = false; // For layouts from older versions
            }
            // State that is not stored in the file is reset, so a header read into an existing
            // instance loses any generated or hardware state it had.
            SerialNumber = string.Empty;
            IsGenerated = false;

            // Every header that reads without an exception counts as valid.
            IsValid = true;

            CorrespondsToConnectedHardware = false;

            UsageLabel = string.Empty;
        }
        #endregion
    }
}
