/*
 * Describes the configuration of one device instance and converts it to and from a
 * DeviceConfiguration XML element. It covers adapter type, instance and virtual-device indices,
 * headstage indices, channel counts and headstage id. The four lock-mask properties derive one bit
 * from VirtualDevice inside a fixed nibble per resource, so for up to four virtual devices the
 * data source, STG and the two AUX devices never share a bit. Adapter types are stored as enum
 * names, and "N/A" or an empty string maps to NotApplicable. GetXmlString and FromXmlString wrap
 * Write and Read, and Read matches elements by name, so it accepts them in any order and skips
 * unknown ones.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Branelor.Tools;
using YAXLib;

namespace Branelor.DeviceTools
{
    public class PropertyDeviceConfig
    {
        /// <summary>
        ///     Defines the maximum number of concurrently virtual devices
        /// </summary>
        private const int MaxNumberOfVirtualDevices = 4;

        /// <summary>
        /// Defines the scale factor between RawData Callback and the channel index
        /// (used to create the virtual SW vent id for the data callbacks)
        /// </summary>
        public const int ScaleRawDataCallback = 10;

        /// <summary>
        /// Defines the scale factor between the device buffer size and the channel index
        /// (used to create the virtual SW vent id for the data callbacks)
        /// </summary>
        public const int ScaleDeviceBuffer = 20;


        // These values are specified for max. 4 Instances and max. 32 Devices and max 2 AUX devices
        // so that all data is in the low dword and each instance has 4 bits only
        private const uint BRANELOR_LOCKMASK_MEA = 0x00000001; // bit 1-4, w. virtual instances
        /// <summary>
        /// Each mask base sits at the lowest bit of its nibble; shifting it by a VirtualDevice of 0
        /// to 3 selects one bit inside that nibble.
        /// </summary>
        private const uint BRANELOR_LOCKMASK_STG = 0x00000010; // bit 5-8, w. virtual instances
        private const uint BRANELOR_LOCKMASK_AUX1 = 0x00000100; // bit 9-12, w. virtual instances
        private const uint BRANELOR_LOCKMASK_AUX2 = 0x00001000; // bit 13-16, w. virtual instances

        /// <summary>
        ///     Used string to indicate not available
        /// </summary>
        public const string NAString = "N/A";

        /// <summary>
        /// Used string to indicate that the returned string in not used this way for other conformity
        /// resources
        /// </summary>
        public const string NameConformingNotAvailableString = "NA";

        public DeviceID.EnAdapterType AdapterType { get; set; }

        public int InstanceIndex { get; set; }

        /// <summary>
        /// Shift count for the lock masks; a value of 4 or more makes every mask uint.MaxValue.
        /// </summary>
        public int VirtualDevice { get; set; }

        /// <summary>
        /// When deserialized through YAXLib, a missing element is ignored rather than raising an
        /// error. Write and Read in this class do not use these attributes.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore)]
        public int ConsecutiveHeadstageIndex { get; set; }

        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore)]
        public int HeadstageConnectorIndex { get; set; }

        public int ChannelCountHS1 { get; set; }

        public int ChannelCountHS2 { get; set; }

        /// <summary>
        /// Private setter: changed only by the constructor, Copy and Read.
        /// </summary>
        public int ChannelCountDSP { get; private set; }

        /// <summary>
        /// The constructor sets it to 4.
        /// </summary>
        public int ChannelCountIF { get; set; }

        /// <summary>
        /// Read parses it with byte.Parse, so stored text outside 0 to 255 throws
        /// OverflowException.
        /// </summary>
        public byte NumVirtualDevicesConfiguration { get; set; }

        /// <summary>
        ///     Id of a stimulation headstage.
        ///     This is only set when a W2100-STG headstage is used.
        /// </summary>
        [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = DeviceID.EnHeadstageId.DeviceNotConnected)]
        public DeviceID.EnHeadstageId HeadstageId { get; set; }

        /// <summary>
        /// Example: VirtualDevice 2 gives 0x00000001 &lt;&lt; 2 = 0x00000004. VirtualDevice 4 or
        /// higher returns all bits set.
        /// </summary>
        public uint LockMaskDataSource
        {
            get
            {
                if (VirtualDevice < MaxNumberOfVirtualDevices)
                {
                    return BRANELOR_LOCKMASK_MEA << VirtualDevice;
                }

                return uint.MaxValue;
            }
        }

        /// <summary>
        /// Example: VirtualDevice 3 gives 0x00000010 &lt;&lt; 3 = 0x00000080, the top bit of the
        /// STG nibble.
        /// </summary>
        public uint LockMaskStg
        {
            get
            {
                if (VirtualDevice < MaxNumberOfVirtualDevices)
                {
                    return BRANELOR_LOCKMASK_STG << VirtualDevice;
                }

                return uint.MaxValue;
            }
        }

        /// <summary>
        /// Same rule as the other masks, in the third nibble: VirtualDevice 1 gives 0x00000200.
        /// </summary>
        public uint LockMaskAuxDevice1
        {
            get
            {
                if (VirtualDevice < MaxNumberOfVirtualDevices)
                {
                    return BRANELOR_LOCKMASK_AUX1 << VirtualDevice;
                }

                return uint.MaxValue;
            }
        }

        /// <summary>
        /// Fourth nibble: VirtualDevice 0 gives 0x00001000 and VirtualDevice 3 gives 0x00008000.
        /// </summary>
        public uint LockMaskAuxDevice2
        {
            get
            {
                if (VirtualDevice < MaxNumberOfVirtualDevices)
                {
                    return BRANELOR_LOCKMASK_AUX2 << VirtualDevice;
                }

                return uint.MaxValue;
            }
        }

        /// <summary>
        /// Null, empty and "N/A" all map to NotApplicable. Any other text goes to Enum.Parse, which
        /// matches case-sensitively here and throws ArgumentException for a name the enum does not
        /// define.
        /// </summary>
        public static DeviceID.EnAdapterType GetAdapterTypeFromString(string adapterTypeString)
        {
            DeviceID.EnAdapterType adapterType;
            if (string.IsNullOrEmpty(adapterTypeString))
            {
                adapterType = DeviceID.EnAdapterType.NotApplicable;
            }
            else if (adapterTypeString == NAString)
            {
                adapterType = DeviceID.EnAdapterType.NotApplicable;
            }
            else
            {
                adapterType = (DeviceID.EnAdapterType)Enum.Parse(typeof(DeviceID.EnAdapterType), adapterTypeString);
            }

            return adapterType;
        }

        /// <summary>
        /// Same mapping as GetAdapterTypeFromString, but it stores the result in AdapterType
        /// instead of returning it.
        /// </summary>
        public void SetAdapterTypeFromString(string adapterTypeString)
        {
            if (string.IsNullOrEmpty(adapterTypeString))
            {
                AdapterType = DeviceID.EnAdapterType.NotApplicable;
            }
            else if (adapterTypeString == NAString)
            {
                AdapterType = DeviceID.EnAdapterType.NotApplicable;
            }
            else
            {
                AdapterType = (DeviceID.EnAdapterType)Enum.Parse(typeof(DeviceID.EnAdapterType), adapterTypeString);
            }
        }

        /// <summary>
        /// Returns the enum name for each listed adapter type and "N/A" for NotApplicable. Any enum
        /// value not listed in the switch also ends up as "N/A" through the initial value.
        /// </summary>
        public string GetAdapterTypeString()
        {
            string adapterType = NAString;
            switch (AdapterType)
            {
                case DeviceID.EnAdapterType.None:
                case DeviceID.EnAdapterType.MEA60:
                case DeviceID.EnAdapterType.MEA2x60:
                case DeviceID.EnAdapterType.MEA120:
                case DeviceID.EnAdapterType.Multiwell96:
                case DeviceID.EnAdapterType.MEA252:
                case DeviceID.EnAdapterType.MEA_2_252_2:
                case DeviceID.EnAdapterType.MEA_2_252_2_6Well:
                case DeviceID.EnAdapterType.MEA_2_252_2_9Well:
                case DeviceID.EnAdapterType.MEA_2_252_2_Test:
                case DeviceID.EnAdapterType.Ci4600Intan:
                case DeviceID.EnAdapterType.USB_Link4:
                case DeviceID.EnAdapterType.USB_Link5:
                case DeviceID.EnAdapterType.USB_Link_HS:
                case DeviceID.EnAdapterType.USB_Link_LP:
                case DeviceID.EnAdapterType.USB_Link_DMEA:
                case DeviceID.EnAdapterType.USB_Link_HS2:
                case DeviceID.EnAdapterType.Unknown:
                    adapterType = AdapterType.ToString();
                    break;

                case DeviceID.EnAdapterType.TBSI5:
                case DeviceID.EnAdapterType.TBSI16:
                case DeviceID.EnAdapterType.TBSI32:
                case DeviceID.EnAdapterType.TBSI64:
                case DeviceID.EnAdapterType.TBSI128:
                case DeviceID.EnAdapterType.TBSI256:
                    adapterType = AdapterType.ToString();
                    break;

                case DeviceID.EnAdapterType.NotApplicable:
                    adapterType = NAString;
                    break;
            }

            return adapterType;
        }

        public PropertyDeviceConfig()
        {
            ChannelCountDSP = 0;
            ChannelCountIF = 4;
            AdapterType = DeviceID.EnAdapterType.NotApplicable;
        }

        /// <summary>
        /// Copies every configuration property into a new instance; the lock masks follow from the
        /// copied VirtualDevice.
        /// </summary>
        public PropertyDeviceConfig Copy()
        {
            return new PropertyDeviceConfig
            {
                AdapterType = AdapterType,
                ChannelCountDSP = ChannelCountDSP,
                ChannelCountHS1 = ChannelCountHS1,
                ChannelCountHS2 = ChannelCountHS2,
                ChannelCountIF = ChannelCountIF,
                NumVirtualDevicesConfiguration = NumVirtualDevicesConfiguration,
                InstanceIndex = InstanceIndex,
                VirtualDevice = VirtualDevice,
                ConsecutiveHeadstageIndex = ConsecutiveHeadstageIndex,
                HeadstageConnectorIndex = HeadstageConnectorIndex,
                HeadstageId = HeadstageId
            };
        }

        /// <summary>
        /// Write runs inside the using block so the writer is disposed, and its output flushed into
        /// the StringBuilder, before ToString reads it. The output is indented and has no XML
        /// declaration.
        /// </summary>
        public string GetXmlString()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                this.Write(writer);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Encodes the string as UTF-8 bytes and passes it to Read, so the string must hold a
        /// DeviceConfiguration element like the one GetXmlString produces.
        /// </summary>
        public void FromXmlString(string xmlString)
        {
            XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(xmlString)));
            this.Read(reader);
        }

        /// <summary>
        /// Writes every property as an element holding its ToString text, with enums by name. Read
        /// turns them back with Enum.Parse, Int32.Parse and byte.Parse.
        /// </summary>
        internal void Write(XmlWriter writer)
        {
            writer.WriteStartElement("DeviceConfiguration");

            writer.WriteElementString("AdapterType", AdapterType.ToString());

            writer.WriteElementString("InstanceIndex", InstanceIndex.ToString());

            writer.WriteElementString("VirtualDevice", VirtualDevice.ToString());

            writer.WriteElementString("ConsecutiveHeadstageIndex", ConsecutiveHeadstageIndex.ToString());

            writer.WriteElementString("HeadstageConnectorIndex", HeadstageConnectorIndex.ToString());

            writer.WriteElementString("ChannelCountHS1", ChannelCountHS1.ToString());

            writer.WriteElementString("ChannelCountHS2", ChannelCountHS2.ToString());

            writer.WriteElementString("ChannelCountDSP", ChannelCountDSP.ToString());

            writer.WriteElementString("ChannelCountIF", ChannelCountIF.ToString());

            writer.WriteElementString("NumVirtualDevicesConfiguration", NumVirtualDevicesConfiguration.ToString());

            writer.WriteElementString("HeadstageId", HeadstageId.ToString());

            writer.WriteEndElement();
        }

        internal void Read(XmlReader reader)
        {
            // MoveToContent lands on the root element; the first Read in the loop then steps past
            // it into the children.
            reader.MoveToContent();
            while (reader.Read())
            {
                // The loop ends at the closing DeviceConfiguration tag or when the input runs out.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "DeviceConfiguration")
                {
                    break;
                }

                // Empty elements are skipped, so the matching property keeps its current value.
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement && reader.IsStartElement())
                {
                    if (reader.Name == "AdapterType")
                    {
                        // ReadString leaves the reader on this element's end tag. No later name
                        // check matches that tag, so the loop's next Read moves on.
                        AdapterType = (DeviceID.EnAdapterType)Enum.Parse(typeof(DeviceID.EnAdapterType), reader.ReadString());
                    }

                    if (reader.Name == "InstanceIndex")
                    {
                        InstanceIndex = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "VirtualDevice")
                    {
                        VirtualDevice = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "ConsecutiveHeadstageIndex")
                    {
                        ConsecutiveHeadstageIndex = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "HeadstageConnectorIndex")
                    {
                        HeadstageConnectorIndex = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "ChannelCountHS1")
                    {
                        ChannelCountHS1 = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "ChannelCountHS2")
                    {
                        ChannelCountHS2 = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "ChannelCountDSP")
                    {
                        ChannelCountDSP = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "ChannelCountIF")
                    {
                        ChannelCountIF = Int32.Parse(reader.ReadString());
                    }

                    if (reader.Name == "NumVirtualDevicesConfiguration")
                    {
                        NumVirtualDevicesConfiguration = byte.Parse(reader.ReadString());
                    }

                    if (reader.Name == "HeadstageId")
                    {
                        HeadstageId = (DeviceID.EnHeadstageId)Enum.Parse(typeof(DeviceID.EnHeadstageId), reader.ReadString());
                    }
                }
            }
        }
    }
}
