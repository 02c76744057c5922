using System;
using System.Xml.Linq;
using Branelor.Tools;
using Branelor.DeviceTools;



namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// A MEA layout calibration data file. 
    /// Check the implementation of IsCompatible method to see which criteria are checked to verify compatibility. 
    /// <see cref="IsCompatible"/>
    /// </summary>
    public class MeaLayoutCustom
    {
        #region Fields and Properties
        /// <summary>
        /// The hex-parsed identifiers; only vendor and product ID take part in IsCompatible, while
        /// bcdDevice, deviceName and maxConnectors play no part in it.
        /// </summary>
        ushort vendorID;
        ushort productID;
        ushort bcdDevice;
        string deviceName;
        DeviceID.EnAdapterType adapterType;
        int maxConnectors;
        string connectorName;
        int connectorNumberOfChannels;
        string comment;
        /// <summary>
        /// Written as the file version attribute by Write; ReadXml does not change it.
        /// </summary>
        int version = 1;

        #endregion

        /// <summary>Type of amplifier adapter</summary>
        public DeviceID.EnAdapterType AdapterType
        {
            get
            {
                return adapterType;
            }
            private set
            {
                adapterType = value;
            }
        }

        /// <summary>Name of the connector for which this layout was created.</summary>
        /// <remarks>The connector name is only relevant for SA26 and MEA21 256 analog layouts.
        /// The connector name for MaxTwo devices is an empty string. </remarks>
        public String ConnectorName
        {
            get { return connectorName; }
        }

        /// <summary>
        /// Number of channels for each connector. The value is only relevant for SA26 and MEA21 256 analog layouts. 
        /// The value for MaxTwo devices is equal to -1.
        /// </summary>
        public int ConnectorNumberOfChannels
        {
            get { return connectorNumberOfChannels; }
        }

        /// <summary>Additional comment.</summary>
        public String Comment
        {
            get { return comment; }
        }

        /// <summary>Icon filename.</summary>
        public string IconFileName
        {
            get { return MeaConfigurationsConstants.DigitalMeaLayoutIconFilename; }
        }

        #region Constructors

        /// <summary>
        /// Default constructor. Used for deserialization.
        /// </summary>
        public MeaLayoutCustom()
        {
        }

        /// <summary>
        /// Creates a new MeaLayoutCustom instance.
        /// </summary>
        /// <param name="devID">Device-ID (device properties)</param>
        /// <param name="maxConnectors">Maximum number of connectors</param>
        /// <param name="conn">Connector name</param>
        /// <param name="numChannels">Number of channels for specified connector</param>
        public MeaLayoutCustom(DeviceID devID, int maxConnectors, string conn, int numChannels)
        {
            vendorID = devID.VendorID;
            productID = devID.ProductID;
            bcdDevice = devID.BcdDevice;
            deviceName = devID.DeviceName;
            // Taken from the device's configuration rather than its ID fields, so the same device
            // ID with another adapter yields another layout.
            AdapterType = devID.PropDeviceConfig.AdapterType;

            this.maxConnectors = maxConnectors;
            connectorName = conn;
            connectorNumberOfChannels = numChannels;
        }

        #endregion

        #region Read and write methods

        /// <summary>
        /// Reads the layout settings from the specified XML file.
        /// </summary>
        /// <param name="xDoc">The reference to an XDocument instance from which the settings should be read.</param>
        /// <returns>A tuple with result code.</returns>
        public ResultTuple ReadXml(XDocument xDoc)
        {
            ResultTuple result;

            #region Read settings
            // Any missing element yields a NullReferenceException and bad text a FormatException
            // or OverflowException, all turned into a fail tuple. Fields assigned before the
            // failing element keep their new values.
            try
            {
                XElement root = xDoc.Root;

                // A missing or non-numeric file version attribute fails the whole read even though
                // nothing else depends on it.
                int fileVersion = int.Parse(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Attribute(MeaConfigurationsConstants.AttribFileVersion).Value);
                deviceName = root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagDeviceName).Value;

                // IDs are stored as base-16 text, e.g. "1A2B" gives 6699; anything above FFFF
                // throws OverflowException and fails the read.
                vendorID = System.Convert.ToUInt16(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagVendorID).Value, 16);
                productID = System.Convert.ToUInt16(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagProductID).Value, 16);
                bcdDevice = System.Convert.ToUInt16(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagBcdDevice).Value, 16);
                AdapterType = Branelor.DeviceTools.PropertyDeviceConfig.GetAdapterTypeFromString(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagAdapterType).Value);
                maxConnectors = int.Parse(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagMaxConnectors).Value);

                connectorName = root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagConnectorName).Value;
                // May be negative; int.Parse accepts "-1", the value documented for MaxTwo
                // devices.
                connectorNumberOfChannels = int.Parse(root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagConnectorChannelCount).Value);

                // The comment element is required; an absent one fails the read like any other.
                comment = root.Element(MeaConfigurationsConstants.TagMeaLayoutCustom).Element(MeaConfigurationsConstants.TagComment).Value;
            }
            catch (Exception exc)
            {
                result = ResultTuple.CreateFailTuple(exc.Message);
                return result;
            }
            #endregion

            result = ResultTuple.CreateOkTuple();
            return result;
        }

        /// <summary>
        /// Creates the root element of the layout with the file version attribute.
        /// </summary>
        /// <returns>A tuple containing the result code.</returns>
        public ResultTuple Write()
        {
            try
            {
                XElement root = new XElement(MeaConfigurationsConstants.TagMeaLayoutCustom);
                root.SetAttributeValue(MeaConfigurationsConstants.AttribFileVersion, version);
            }
            catch (Exception exc)
            {
                return ResultTuple.CreateFailTuple(exc.Message);
            }
            return ResultTuple.CreateOkTuple();
        }

        #endregion

        #region Methods

        /// <summary>Checks the compatibility of MEA layout with a device.</summary>
        public bool IsCompatible(DeviceID deviceID)
        {

            // Cheapest check first; a layout never applies to another vendor or product.
            if (this.vendorID != deviceID.VendorID || this.productID != deviceID.ProductID)
                return false;
            // The connector name must match the adapter layout only on MEA21 256 devices; other
            // devices skip this check.
            if (deviceID.IsMea21_256Device())
            {
                if (!DataSourceMeaConfiguration.MatchesAdapterLayoutName(deviceID, connectorName))
                    return false;
            }
            // The stored channel count must come back unchanged from ResolveChannelLimit,
            // otherwise the layout is rejected.
            if (DataSourceMeaConfiguration.ResolveChannelLimit(deviceID, connectorName, connectorNumberOfChannels) != connectorNumberOfChannels)
                return false;
            if (DataSourceMeaConfiguration.IsLayoutNameAllowed(deviceID, ConnectorName) == false)
                return false;

            return true;
        }
        #endregion
    }
}
