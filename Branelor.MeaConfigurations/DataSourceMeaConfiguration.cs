/*
 * Loads the MEA layout setup for one device from MeaConfigurations.xml and the .layout files it
 * names, then answers layout queries from the resulting registry. Load must run first. It creates
 * a fresh LayoutRegistry, checks the document header and finds the SupportedChip whose hex vendor
 * and product IDs match the device. It then filters each MeaLayout entry by adapter and electrode
 * type and registers every listed Layout file with its usage. AddCustomLayouts can add layouts
 * from another directory, and the getters and CombinePredefined read the same registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Branelor.DeviceTools;
using Branelor.Tools;

namespace Branelor.MeaConfigurations
{
    public class DataSourceMeaConfiguration
    {
        /// <summary>
        /// Replaced on each Load, so layouts from an earlier Load or AddCustomLayouts call are
        /// dropped; it stays null until Load runs, which every registry-based method relies on.
        /// </summary>
        private LayoutRegistry layoutRegistry;

        /// <summary>
        /// ParseLayoutUsage never returns Unknown; unrecognised Usage attribute values fall back to
        /// Release.
        /// </summary>
        public enum EnLayoutUsage
        {
            Unknown = 0,
            Release,
            TestMode,
            Experimental,
            Custom,
            CustomNMI,
            Custom1,
            Custom2,
            Custom3,
        }

        /// <summary>
        /// Set from the header's Timestamp element when it parses as a date; left unchanged when it
        /// does not.
        /// </summary>
        private DateTime timestamp;

        /// <summary>
        /// Taken from the last matching SupportedChip element and parsed as a decimal integer.
        /// </summary>
        public int MaxParallelMeaConnectors { get; set; }

        /// <summary>
        /// Overwritten for every MeaLayout entry read, so the last entry of the matching chip
        /// decides the value.
        /// </summary>
        public int MaxParallelChips { get; set; }

        /// <summary>
        /// For example, folder "cfg" and ID "A1" give the file "A1.layout" inside "cfg", joined by
        /// the platform separator.
        /// </summary>
        public static string GetLayoutFilePath(string configFilePath, string meaID)
        {
            return Path.Combine(configFilePath, meaID + ".layout");
        }

        public DeviceResult Load(DeviceID deviceID, string configFilePath)
        {
            layoutRegistry = new LayoutRegistry();
            string filePath = Path.Combine(configFilePath, "MeaConfigurations.xml");

            DeviceResult result;
            // Runs once; each break leaves with the result set so far, and only the header check
            // returns directly.
            while (true)
            {
                if (!File.Exists(filePath))
                {
                    result = DeviceResult.CreateFailResult(filePath + " does not exist");
                    break;
                }

                XDocument doc = XDocument.Load(filePath);

                // Checks the MdcDeviceList header before reading devices; a missing header element
                // fails the whole load.
                result = CheckDocumentCorrectness(doc);
                if (!result.IsOK())
                {
                    return result;
                }

                // The root element must be named Branelor for any SupportedChip to be found; an
                // empty sequence ends the load with a failure.
                IEnumerable<XElement> supportedDevices = doc.Elements("Branelor").Elements("SupportedChips").Elements("SupportedChip");
                // Materialised once so that the Any check and the later foreach do not enumerate
                // the query twice.
                IEnumerable<XElement> xmlNodes1 = supportedDevices as IList<XElement> ?? supportedDevices.ToList();
                if (!xmlNodes1.Any())
                {
                    result = DeviceResult.CreateFailResult("no supported chips loaded");
                    break;
                }

                string message = string.Empty;
                bool layoutsFoundForSupportedChip = false;
                try
                {
                    foreach (var supportedDevice in xmlNodes1)
                    {
                        // IDs are hexadecimal text; for example "1A2B" parses to 6699, which is
                        // then compared with the device's numeric IDs.
                        ushort vendorid = System.Convert.ToUInt16(supportedDevice.Element("Vendor_ID").Value, 16);
                        ushort productid = System.Convert.ToUInt16(supportedDevice.Element("Product_ID").Value, 16);
                        if (vendorid == deviceID.VendorID && productid == deviceID.ProductID)
                        {
                            MaxParallelMeaConnectors = int.Parse(supportedDevice.Element("MaxParallelMeaConnectors").Value);

                            //read layouts
                            foreach (XElement node in supportedDevice.Elements("MeaLayouts").Elements("MeaLayout"))
                            {
                                string electrode_type = node.Element("ElectrodeType").Value;
                                MaxParallelChips = int.Parse(node.Element("MaxParallelChips").Value);

                                var numberOfChannels = 0;
                                // NumberOfChannels is optional and stays 0 when absent, which
                                // ResolveChannelLimit treats as "not given".
                                if (node.Element("NumberOfChannels") != null)
                                {
                                    numberOfChannels = int.Parse(node.Element("NumberOfChannels").Value);
                                }

                                bool acceptElectrode = true;
                                // Mea21_256 devices always use 256 channels and accept only the
                                // entry whose ElectrodeType equals their adapter's name.
                                if (deviceID.IsMea21_256Device())
                                {
                                    numberOfChannels = 256;
                                    acceptElectrode = MatchesAdapterLayoutName(deviceID, electrode_type);
                                }
                                
                                numberOfChannels = ResolveChannelLimit(deviceID, electrode_type, numberOfChannels);

                                if (acceptElectrode)
                                {
                                    string result2 = LoadAllFilesForSupportedDeviceNode(deviceID, configFilePath, electrode_type, node, numberOfChannels);
                                    // Any file error is collected and later fails the whole load,
                                    // even if other entries loaded fine.
                                    if (result2 != string.Empty)
                                    {
                                        message = message + result2;
                                    }
                                    else
                                    {
                                        // An empty message also occurs when the entry's name is
                                        // not allowed or it lists no Layout files, and that still
                                        // counts as found.
                                        layoutsFoundForSupportedChip = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (NullReferenceException e)
                {
                    message += e.Message;
                }

                if (message != string.Empty)
                {
                    result = DeviceResult.CreateFailResult(message);
                    break;
                }

                // Reached when no SupportedChip matched the device or every entry was rejected by
                // the Mea21_256 adapter check.
                if (!layoutsFoundForSupportedChip)
                {
                    result = DeviceResult.CreateFailResult($"No Layout files for VID:PID \"{deviceID.VendorID:X}:{deviceID.ProductID:X}\" found on path : {filePath}");
                    break;
                }

                result = DeviceResult.CreateOkResult();
                break;
            }

            return result;
        }

        /// <summary>
        /// Fills in a channel count only for "MEA2100 CMOS Multi Well" entries without
        /// NumberOfChannels: 32 on an ME2100 device, 64 on an MEA2100 LP device, otherwise the
        /// given value unchanged.
        /// </summary>
        internal static int ResolveChannelLimit(DeviceID deviceID, string electrode_type, int numberOfChannels)
        {
            if (electrode_type == "MEA2100 CMOS Multi Well" && numberOfChannels == 0)
            {
                return deviceID.IsMe2100Device() ? 32 : deviceID.IsMea2100LpDevice() ? 64 : numberOfChannels;
            }

            return numberOfChannels;
        }
        
        /// <summary>
        /// Compares the electrode type with the DeviceStateHelper.adapterType name of the device's
        /// adapter; adapter types not listed in the switch never match.
        /// </summary>
        internal static bool MatchesAdapterLayoutName(DeviceID deviceID, string electrode_type)
        {
            var acceptMea = false;
            switch (deviceID.PropDeviceConfig.AdapterType)
            {
                case DeviceID.EnAdapterType.Mea21_256_Adapter1:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.Mea21_256_Adapter1];
                    break;
                case DeviceID.EnAdapterType.Mea21_256_Adapter2:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.Mea21_256_Adapter2];
                    break;
                case DeviceID.EnAdapterType.Mea21_256_Adapter3:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.Mea21_256_Adapter3];
                    break;
                case DeviceID.EnAdapterType.Mea21_256_Adapter4:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.Mea21_256_Adapter4];
                    break;
                case DeviceID.EnAdapterType.Mea21_256_Adapter5:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.Mea21_256_Adapter5];
                    break;
                case DeviceID.EnAdapterType.VirtualAdapter:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.VirtualAdapter];
                    break;
                case DeviceID.EnAdapterType.eAdapter:
                    acceptMea = electrode_type == DeviceStateHelper.adapterType[DeviceID.EnAdapterType.eAdapter];
                    break;
                default:
                    acceptMea = false;
                    break;
            }

            return acceptMea;
        }

        /// <summary>
        /// Reads the Layout elements under MeaLayout children of the given node. Each one names a
        /// .layout file in the config folder, and errors are concatenated into the returned string,
        /// which stays empty when nothing failed.
        /// </summary>
        private string LoadAllFilesForSupportedDeviceNode(DeviceID deviceID, string configFilePath, string electrode_type,
            XElement layoutsNode, int numChans)
        {
            string result = string.Empty;
            if (IsLayoutNameAllowed(deviceID, electrode_type))
            {
                foreach (var childNode in layoutsNode.Elements("MeaLayout").Elements("Layout"))
                {
                    EnLayoutUsage usage = EnLayoutUsage.Release;
                    foreach (XAttribute attr in childNode.Attributes())
                    {
                        // The Usage attribute is optional; without it the layout is registered as
                        // Release.
                        if (attr.Name == "Usage")
                        {
                            usage = ParseLayoutUsage(attr.Value);
                        }
                    }
                    
                    // The running error text is passed in and returned with this file's error
                    // appended, so failures accumulate across all Layout elements.
                    result = AddMeaLayoutFromConfigFiles(configFilePath, childNode.Value, result,
                        deviceID.PropDeviceConfig.AdapterType, electrode_type, numChans, usage);
                }
            }

            return result;
        }

        /// <summary>
        /// USB link adapters only accept an electrode type equal to their adapter type string;
        /// every other adapter type accepts any name.
        /// </summary>
        internal static bool IsLayoutNameAllowed(DeviceID deviceID, string electrode_type)
        {
            DeviceID.EnAdapterType type = deviceID.PropDeviceConfig.AdapterType;
            string typeString;
            switch (type)
            {
                case DeviceID.EnAdapterType.USB_Link1:
                    typeString = DeviceStateHelper.adapterType[DeviceID.EnAdapterType.USB_Link1];
                    break;
                case DeviceID.EnAdapterType.USB_Link2:
                    typeString = DeviceStateHelper.adapterType[DeviceID.EnAdapterType.USB_Link2];
                    break;
                case DeviceID.EnAdapterType.USB_Link3:
                    typeString = DeviceStateHelper.adapterType[DeviceID.EnAdapterType.USB_Link3];
                    break;
                case DeviceID.EnAdapterType.USB_Link4:
                case DeviceID.EnAdapterType.USB_Link5:
                case DeviceID.EnAdapterType.USB_Link_HS:
                case DeviceID.EnAdapterType.USB_Link_LP:
                case DeviceID.EnAdapterType.USB_Link_DMEA:
                case DeviceID.EnAdapterType.USB_Link_HS2:
                    // These link types take their name from the device config rather than from the
                    // DeviceStateHelper table.
                    typeString = deviceID.PropDeviceConfig.GetAdapterTypeString();
                    break;
                default:
                    typeString = string.Empty;
                    break;
            }

            if (IsMeaDevice(deviceID.PropDeviceConfig.AdapterType))
            {
                if (electrode_type != typeString)
                {
                    return false;
                }
            }

            return true;
        }
        
        private EnLayoutUsage ParseLayoutUsage(string val)
        {
            switch (val)
            {
                case "Release":
                    return EnLayoutUsage.Release;
                case "TestMode":
                    return EnLayoutUsage.TestMode;
                case "Experimental":
                    return EnLayoutUsage.Experimental;
                case "Custom":
                    return EnLayoutUsage.Custom;
                case "CustomNMI":
                    return EnLayoutUsage.CustomNMI;
                case "Custom1":
                    return EnLayoutUsage.Custom1;
                case "Custom2":
                    return EnLayoutUsage.Custom2;
                case "Custom3":
                    return EnLayoutUsage.Custom3;
                default:
                    return EnLayoutUsage.Release;
            }
        }

        private string AddMeaLayoutFromConfigFiles(string configFilePath, string meaID, string result,
            DeviceID.EnAdapterType adapterType, string connectorName, int numberOfChannels, EnLayoutUsage usage)
        {
            ResultTuple resultTuple = LoadMeaLayoutFromConfigFiles(configFilePath, meaID, out var layout);
            if (!resultTuple.IsOK())
            {
                // Each failure adds its message and a newline, so several failures read as one
                // line each.
                result = result + resultTuple.Message + "\n";
                return result;
            }
            
            layoutRegistry.AddLayout(layout, adapterType, connectorName, numberOfChannels, usage);
            return result;
        }

        /// <summary>
        /// Requires a prior Load, since the layouts are inserted into the registry Load creates. A
        /// failed custom scan leaves the registry unchanged.
        /// </summary>
        public void AddCustomLayouts(DeviceID deviceID, string customLayoutPath)
        {
            var cus = new CustomLayouts();
            cus.SetCustomFileDirectory(customLayoutPath);
            
            var result = cus.LoadFilesForDevice(deviceID);
            if (result.resultTuple.IsOK())
            {
                foreach (var element in result.Item2)
                {
                    layoutRegistry.InsertLayout(element);
                }
            }
        }

        /// <summary>
        /// Only the USB link adapter types count as MEA devices; VirtualAdapter, eAdapter and all
        /// others return false.
        /// </summary>
        private static bool IsMeaDevice(DeviceID.EnAdapterType type)
        {
            bool isMea;

            switch (type)
            {
                case DeviceID.EnAdapterType.USB_Link1:
                case DeviceID.EnAdapterType.USB_Link2:
                case DeviceID.EnAdapterType.USB_Link3:
                case DeviceID.EnAdapterType.USB_Link4:
                case DeviceID.EnAdapterType.USB_Link5:
                case DeviceID.EnAdapterType.USB_Link_HS:
                case DeviceID.EnAdapterType.USB_Link_LP:
                case DeviceID.EnAdapterType.USB_Link_DMEA:
                case DeviceID.EnAdapterType.USB_Link_HS2:
                    isMea = true;
                    break;
                case DeviceID.EnAdapterType.VirtualAdapter:
                case DeviceID.EnAdapterType.eAdapter:
                    isMea = false;
                    break;
                default:
                    isMea = false;
                    break;
            }

            return isMea;
        }

        /// <summary>
        /// The out layout is always a new instance, even on failure, and any exception from loading
        /// becomes a failed ResultTuple carrying its message.
        /// </summary>
        public static ResultTuple LoadMeaLayoutFromConfigFiles(string configFilePath, string meaID, out MeaLayout layout)
        {
            layout = new MeaLayout();
            var layoutFile = GetLayoutFilePath(configFilePath, meaID);

            try
            {
                var resultt = layout.Load(layoutFile);
                var tuple = Tuple.Create<bool, string>(resultt.IsOK(), resultt.Message);
                return ResultTuple.Create(tuple);
            }
            catch (Exception e)
            {
                return ResultTuple.CreateFailTuple(e.Message);
            }
        }

        /// <summary>
        /// Requires AuthorName and Timestamp under the root's MdcDeviceList element; a missing one
        /// throws NullReferenceException, which becomes the failure result. An unparsable date is
        /// only traced.
        /// </summary>
        private DeviceResult CheckDocumentCorrectness(XDocument doc)
        {
            try
            {
                string authorName = doc.Root.Element("MdcDeviceList")
                    .Element("AuthorName").Value;
                string dateString = doc.Root.Element("MdcDeviceList")
                    .Element("Timestamp").Value;
                try
                {
                    timestamp = DateTime.Parse(dateString);
                }
                catch (FormatException e)
                {
                    Trace.TraceInformation("Format exception while parsing: " + e.Message);
                }

                return DeviceResult.CreateOkResult();
            }
            catch (NullReferenceException e)
            {
                return DeviceResult.CreateFailResult(e.Message);
            }
        }

        /// <summary>
        /// An empty ID adds a null entry that keeps its slot in the combined layout, while an
        /// unknown ID adds nothing, so later layouts move up one position.
        /// </summary>
        public MeaLayout CombinePredefined(MultiLinearLayoutInfo multiLinear,  bool electrodeTypeFromMultiLinear, List<string> selectedIDs, string name, string arrayType)
        {
            var subList = new List<MeaLayout>();
            
            foreach (var id in selectedIDs)
            {
                if (id != string.Empty)
                {
                    var layout = layoutRegistry.FindLayoutById(id);
                    if (null != layout)
                    {
                        subList.Add(layout);
                    }
                }
                else
                {
                    subList.Add(null);
                }
            }

            return MeaLayout.CreateFromMultiLinear(subList, electrodeTypeFromMultiLinear, multiLinear, name, arrayType);
        }

        public MeaLayout GetDefaultMeaLayout()
        {
            // Returns whatever the registry treats as its first layout, which depends on the order
            // layouts were added or inserted.
            return layoutRegistry.GetFirstLayout();
        }

        public MeaLayout GetDefaultMeaLayout(DeviceID.EnAdapterType adapterType, int numberOfChannels)
        {
            return layoutRegistry.FindLayoutByAdapter(adapterType, numberOfChannels);
        }

        public MeaLayout GetDefaultLinearLayout()
        {
            return layoutRegistry.FindFirstMultiElectrodeLayout();
        }

        public MeaLayout GetDefaultMultiWellLayout()
        {
            return layoutRegistry.FindFirstMultiWellLayout();
        }

        public MeaLayout GetDefaultLayoutForChannels(int numChannels, bool isW14Plus2 = false)
        {
            return layoutRegistry.FindLayoutByChannelCount(numChannels, isW14Plus2);
        }

        /// <summary>
        /// Static and independent of the registry, so it works without Load; array type and count
        /// are fixed here.
        /// </summary>
        public static MeaLayout GetDynamicWirelessLayout(bool valid, string name, string usageLabel, MultiLinearLayoutInfo multiLinear, bool withMultiWell)
        {
            return MeaLayout.CreateMultiLinearLayout(valid, multiLinear, name, usageLabel, "Wireless_32",
                8, withMultiWell);
        }

        public MeaLayout GetPredefinedMeaLayoutFromID(string meaID)
        {
            return layoutRegistry.FindLayoutById(meaID);
        }

        public List<(string Id, string Label, string EleType, int Channels)> GetAvailableMeaIDs(EnLayoutUsage layoutUsage)
        {
            // All list getters return tuples of ID, label, electrode type and channel count,
            // filtered by usage in the registry.
            List<(string Id, string Label, string EleType, int Channels)> result = layoutRegistry.GetLayoutInfosForUsage(layoutUsage);
            return result;
        }
        
        public List<(string Id, string Label, string EleType, int Channels)> GetAvailableMeaIDsForChannels(int numChannels, EnLayoutUsage layoutUsage)
        {
            List<(string Id, string Label, string EleType, int Channels)> result = layoutRegistry.GetLayoutInfosByChannelCount(numChannels, layoutUsage);
            return result;
        }

        public List<(string Id, string Label, string EleType, int Channels)> GetAvailableLinearMeaIDs(EnLayoutUsage layoutUsage)
        {
            List<(string Id, string Label, string EleType, int Channels)> result =
                layoutRegistry.GetLayoutInfosWithPrefix(layoutUsage);

            return result;
        }
        public List<(string Id, string Label, string EleType, int Channels)> GetAvailableLayoutMeaIDs(EnLayoutUsage layoutUsage)
        {
            List<(string Id, string Label, string EleType, int Channels)> result =
                layoutRegistry.GetLayoutInfosOfArrayType(layoutUsage);

            return result;
        }
    }
}
