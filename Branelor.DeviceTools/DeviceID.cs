/*
 * Describes one acquisition device by vendor and product ID, serial number and optional
 * configuration objects, and sorts it into device families by matching those IDs. Equality uses
 * vendor, product and serial plus the configured virtual device, while the hash uses only vendor
 * and product. Instances round-trip through a compact "__"-separated name string and through XML
 * via Write and Read. Many helpers derive headstage or virtual-device indices from the "-A"/"-B"
 * serial suffix, PropDeviceConfig.VirtualDevice and the Me2100Settings headstage table. Most of
 * these helpers dereference PropDeviceConfig or Me2100Settings, so those must be set first.
 */
using System;
using System.IO;
using System.Xml;
using Branelor.Tools;
using Convert = System.Convert;
using System.Linq;
using YAXLib;
using System.Collections.Generic;
using System.Text;

namespace Branelor.DeviceTools
{
  // This file contains software and firmware definitions. Must match definitions with Firmware.

  // example DeviceName Me2100.USB.9.256-004-A_3_NA_3_S_1_4C02-0004_V3

  public class DeviceID : IEquatable<DeviceID>
  {
    #region record_definitions

    /// <summary>
    /// Id in response Id request
    /// </summary>
    public enum EnHeadstageId
    {
      DeviceNotConnected = 0,
      DeviceMea21 = 2,  // used at all MEA21 and MEA21+ devices
      DeviceMultiwell = 4,
      DeviceLIH30ADCCtrl = 66,
      DeviceTbsiDacq = 7,
      DeviceCmosMea = 9,
      Me2100SignalCollectorUnit = 12,
      Mea2100_256 = 15,
      DeviceW2100WirelessReceiver = 17,
      DeviceW2100WirelessReceiverAnalog = 18,
      Me2100ScuInVitro = 28,
      Mea2100_Lite = 50,
      DeviceHasNoHeadstage = 4096
    }

    public enum EnAllFpgaDeviceId
    {
      DeviceNotConnected = 0,
    }
    public enum EnScuHeadstageId
    {
      NotConnected = 0,
      Me2100 = 13,
      Mea2100Lp = 19,
      Mea2100Betascreen = 20,
      Me2100MuPa32 = 21,
      Mea2100Lp120 = 23,
      Mea2100LpECP5 = 24,
      eCube = 25,
      Me210032Ice40 = 29,
      Me2100Graphene16_32 = 30,
      GrapheneFlagshipCore2 = 31,
      WholeCellPatch = 32,
      HasNoHs = 4096
    }

    public enum EnBranelorBusType
    {
      /// <summary>
      /// Only used by CreateTestID here. The parameterless constructor leaves BusType at its
      /// default of 0, which is BRANELOR_UNDEFINED_BUS.
      /// </summary>
      BRANELOR_ANY_BUS = -1,
      BRANELOR_UNDEFINED_BUS = 0, 
      BRANELOR_USB_BUS       = 1,
      BRANELOR_PCI_BUS       = 2,
    }

    public enum EnAdapterType
    {
      None = 0,
      MEA60 = 1,
      MEA2x60 = 2,
      MEA120 = 3,
      MEA32 = 4,
      MEA2x32 = 5,
      Multiwell96 = 6,
      WirelessTestAdapter = 7,
      MEA252 = 8,
      /// <summary>
      /// MEA252 and MEA256 share the value 8, so a cast from 8 cannot tell them apart.
      /// </summary>
      MEA256 = 8,
      MEA_2_252_2 = 9,
      MEA_2_252_2_6Well = 10,
      MEA_2_252_2_9Well = 11,
      MEA_2_252_2_Test = 12,

      Ci4600Intan = 20,
      /// <summary>
      /// Values from here on are implicit, counting up from 20: Mea21_256_Adapter1 is 21,
      /// VirtualAdapter 26, eAdapter 27, USB_Link1 28, and USB_Link_HS2 ends at 36.
      /// </summary>
      Mea21_256_Adapter1,
      Mea21_256_Adapter2,
      Mea21_256_Adapter3,
      Mea21_256_Adapter4,
      Mea21_256_Adapter5,
      VirtualAdapter,
      eAdapter,
      USB_Link1,
      USB_Link2,
      USB_Link3,
      USB_Link4,
      USB_Link5,
      USB_Link_HS,
      USB_Link_LP,
      USB_Link_DMEA,
      USB_Link_HS2,

      TBSI5 = 1000,
      TBSI16 = 1001,
      TBSI32 = 1002,
      TBSI64 = 1003,
      TBSI128 = 1004,
      TBSI256 = 1005,

      Unknown = 9998,
      NotApplicable = 9999,
    }

    /// <summary>
    /// Converts by plain numeric cast, so only shared values land on a named member: 0 maps to
    /// NotConnected and 4096 to HasNoHs, but Mea2100_256 (15) becomes an EnScuHeadstageId of 15
    /// with no name.
    /// </summary>
    public static DeviceID.EnScuHeadstageId FromHeadstageID(DeviceID.EnHeadstageId fpga) { return (DeviceID.EnScuHeadstageId)fpga; }

    #endregion

    private const string UnavailableString = "N/A";

    /// <summary>
    /// Leaves PropDeviceConfig, DeviceUsbInfo and Me2100Settings null, BcdDevice 0 and BusType
    /// undefined. Text fields are set to "N/A" except DevicePath, which is empty.
    /// </summary>
    public DeviceID()
    {
      this.Version = 1;

      this.VendorID = 0;
      this.ProductID = 0;

      this.PropDeviceConfig = null;
      this.Manufacturer = DeviceID.UnavailableString;
      this.ProductName = DeviceID.UnavailableString;
      this.DeviceName = DeviceID.UnavailableString;
      this.SerialNumber = DeviceID.UnavailableString;
      this.HwVersion = DeviceID.UnavailableString;
      this.DevicePath = String.Empty;
      this.Ident = DeviceID.UnavailableString;
    }

    /// <summary>
    /// Ident is not assigned here and stays null. PropDeviceConfig is null until the caller or a
    /// Create factory sets it.
    /// </summary>
    public DeviceID(string manufacturer, string productName, string deviceName, string serialNumber, 
      string hardwareVersion, string devicePath, 
      ushort vendorId, ushort productId, ushort bcdDevice, EnBranelorBusType busType)
    {
      this.Version = 1;
      Manufacturer = manufacturer;
      ProductName = productName;
      DeviceName = deviceName;
      SerialNumber = serialNumber;
      HwVersion = hardwareVersion;
      DevicePath = devicePath;
      
      VendorID = vendorId;
      ProductID = productId;
      BcdDevice = bcdDevice;
      BusType = busType;
      PropDeviceConfig = null;
    }

    public static DeviceID CreateWpa8(string serialNumber, int virtualDevice)
    {
      // Uses vendor 0x1E1E and product 0xC580, which IsWirelessDevice matches, on the USB bus.
      DeviceID newDevID = new DeviceID("BRANELOR", "WPA8", "WPA8Device", serialNumber, "1234",
                                     string.Empty, 0x1E1E, 0xC580, 0, EnBranelorBusType.BRANELOR_USB_BUS);
      newDevID.PropDeviceConfig = new PropertyDeviceConfig
      {
        AdapterType = EnAdapterType.NotApplicable,
        VirtualDevice = virtualDevice
      };
      newDevID.DeviceUsbInfo = new DeviceUsbInfo();
      return newDevID;
    }
    public static DeviceID CreateMC_Card(string serialNumber)
    {
      // Uses vendor 0x10E8 and product 0x80E8, which IsMcCardDevice matches, on the PCI bus.
      DeviceID newDevID = new DeviceID("BRANELOR", "MC_Card", "MC_CardDevice", serialNumber, "1234",
                                     string.Empty, 0x10E8, 0x80E8, 0, EnBranelorBusType.BRANELOR_PCI_BUS);
      newDevID.PropDeviceConfig = new PropertyDeviceConfig
      {
        AdapterType = EnAdapterType.NotApplicable,
        VirtualDevice = 0
      };
      newDevID.DeviceUsbInfo = new DeviceUsbInfo();
      return newDevID;
    }
    public static DeviceID CreateTestID(string productName, string deviceName, string serialNumber, ushort vendorID, ushort productID, int virtualDevice)
    {
      // Uses BRANELOR_ANY_BUS and adapter None. As a result IsHeadstageConnected is false unless
      // the IDs match an MEA21 256, SCU or TBSI device.
      DeviceID newDevID = new DeviceID("BRANELOR", productName, deviceName, serialNumber, "hwVersion", "path",
                                       vendorID, productID, 0, EnBranelorBusType.BRANELOR_ANY_BUS);
      newDevID.PropDeviceConfig = new PropertyDeviceConfig
      {
        AdapterType = EnAdapterType.None,
        VirtualDevice = virtualDevice
      };
      newDevID.DeviceUsbInfo = new DeviceUsbInfo();
      return newDevID;
    }
    /// <summary>
    /// Create DeviceID from Name
    /// The caller has to check for compatibility issues.
    /// </summary>
    /// <param name="nameWithDeviceID"></param>
    /// <returns>The parsed device id</returns>
    public static DeviceID FromNameConformingString(string nameWithDeviceID)
    {
      // Reverses ToNameConformingString. The first 8 characters are the vendor and product IDs as
      // hex. The remaining fields split on "__" as [1] virtual device, [2] adapter, [3]
      // virtual-device count, [4] multi-instance flag, [5] "S"+selected serial, [6] device name
      // and [7] "V"+version.
      DeviceID newDevId = new DeviceID();
      newDevId.PropDeviceConfig = new PropertyDeviceConfig();
      newDevId.DeviceUsbInfo = new DeviceUsbInfo();

      // The slices are parsed as base-16 values. For example, "1E1EC541..." yields VendorID 0x1E1E
      // and ProductID 0xC541.
      string vendorString = nameWithDeviceID.Substring(0, 4);
      newDevId.VendorID = Convert.ToUInt16(vendorString, 16);

      string productString = nameWithDeviceID.Substring(4, 4);
      newDevId.ProductID = Convert.ToUInt16(productString, 16);

      string serialString;
      try
      {
        // The serial is the text before the first "__" within the 7 characters after the IDs. For
        // example, "123__0_" yields "123". A string too short for 15 characters falls back to
        // exactly 4 serial characters.
        serialString = nameWithDeviceID.Substring(8, 7).Split(new string[] { "__" }, StringSplitOptions.None)[0];
      }
      catch (ArgumentOutOfRangeException)
      {
        serialString = nameWithDeviceID.Substring(8, 4);
      }

      // Undoes the '-' to '_' substitution that ToNameConformingString applies. As a result, every
      // underscore in the parsed serial becomes a dash.
      newDevId.SerialNumber = serialString.Replace('_', '-');

      var strStrings = nameWithDeviceID.Split(new string[] { "__" }, StringSplitOptions.None);
      string productVirtual = strStrings[1];
      newDevId.PropDeviceConfig.VirtualDevice = Int32.Parse(productVirtual);

      string adaptertype = strStrings[2];
      // "NA" is mapped to the "N/A" text before the adapter lookup. The '/' of "N/A" is stripped
      // when the string is built, so the stored form is "NA".
      if (adaptertype == "NA")
        adaptertype = UnavailableString;
      
      newDevId.PropDeviceConfig.AdapterType = PropertyDeviceConfig.GetAdapterTypeFromString(adaptertype);

      string numvd = strStrings[3];
      // The count is parsed as an int and truncated to a byte, so 258 would become 2.
      newDevId.PropDeviceConfig.NumVirtualDevicesConfiguration = (byte) Int32.Parse(numvd);

      string Me2100ScuSettingsString = strStrings[6];
      // The device name field seeds the settings object. It is created before fields 4 and 5 are
      // applied to it, so this order must be kept.
      newDevId.Me2100Settings = new Me2100ScuSettings(Me2100ScuSettingsString);

      string isMe2100MultiInstance = strStrings[4];
      newDevId.Me2100Settings.IsMe2100MultiInstanceMode = isMe2100MultiInstance == "1";

      // Skip(1) drops the leading 'S' that ToNameConformingString writes before the selected
      // serial.
      string selectedSerialNumberString = new string(strStrings[5].Skip(1).ToArray());
      newDevId.Me2100Settings.SelectedMultiInstanceSerialNumber = selectedSerialNumberString;

      string versionstring = strStrings[7];
      
      return newDevId;
    }
    /// <summary>
    /// Both strings must parse fully, or the parse throws. The comparison ignores every field
    /// except vendor, product and serial.
    /// </summary>
    public static bool NameConformingStringEqualsWithoutVirtualDevice(string nameWithDeviceID1, string nameWithDeviceID2)
    {
      DeviceID devId1 = DeviceID.FromNameConformingString(nameWithDeviceID1);
      DeviceID devId2 = DeviceID.FromNameConformingString(nameWithDeviceID2);
      return devId1.EqualsWithoutVirtualDevice(devId2);
    }
    public DeviceID(DeviceID d)
    {
      this.BcdDevice = d.BcdDevice;
      this.BusType = d.BusType;
      this.DeviceName = d.DeviceName;
      this.DevicePath = d.DevicePath;
      this.HwVersion = d.HwVersion;
      this.Ident = d.Ident;
      this.Manufacturer = d.Manufacturer;
      this.ProductID = d.ProductID;
      this.ProductName = d.ProductName;
      // The three configuration objects are duplicated through their Copy methods when present.
      // Version is always reset to 1 rather than taken from d.
      this.PropDeviceConfig = d.PropDeviceConfig != null ? d.PropDeviceConfig.Copy() : null;
      this.DeviceUsbInfo = d.DeviceUsbInfo != null ? d.DeviceUsbInfo.Copy() : null;
      this.Me2100Settings = d.Me2100Settings != null ? d.Me2100Settings.Copy() : null;
      this.W2100MultiHeadstageMode = d.W2100MultiHeadstageMode;
      this.SerialNumber = String.Copy(d.SerialNumber);
      this.VendorID = d.VendorID;
      this.Version = 1;
    }

    public override bool Equals(object obj)
    {
      // Requires the exact same runtime type, so a derived instance never equals a base DeviceID.
      if (obj == null || this.GetType() != obj.GetType())
        return false;

      DeviceID other = (DeviceID)obj;
      return this.Equals(other);
    }
    public override int GetHashCode()
    {
      // Packs VendorID into the low 16 bits and ProductID into the high 16 bits. For example,
      // 0x1E1E with 0xC541 gives the bit pattern 0xC5411E1E, which is negative as an int. IDs that
      // are Equal always share both values, so their hashes match.
      return this.VendorID + (this.ProductID << 16);
    }

    /// <summary>
    /// Device ID must be unique over all applications, if there is more than one virtual device
    /// then the virtual device id must be used also.
    /// </summary>
    /// <param name="other">The other deviceID</param>
    /// <returns>True if current is equal other device id.</returns>
    public bool Equals(DeviceID other)
    {
      if (other == null)
        return false;

      if ((this.VendorID == other.VendorID) &&
            (this.ProductID == other.ProductID) && (this.SerialNumber == other.SerialNumber))
      {
        // With both configs null the IDs match. With only one null, the null-conditional
        // comparison sets an int? null against a value and returns false.
        if (this.PropDeviceConfig == null && other.PropDeviceConfig == null)
          return true;
        return this.PropDeviceConfig?.VirtualDevice == other.PropDeviceConfig?.VirtualDevice;
      }
      return false;
    }
    /// <summary>
    /// Check if the two device id's are the same without comparing the virtual device.
    /// </summary>
    /// <param name="other">The other device id.</param>
    /// <returns>True if current is equal other device id without virtual.</returns>
    public bool EqualsWithoutVirtualDevice(DeviceID other)
    {
      // Expects other to be non-null. Unlike Equals, there is no null check.
      if ((this.VendorID == other.VendorID) &&
            (this.ProductID == other.ProductID) && (this.SerialNumber == other.SerialNumber))
      {
        return true;
      }
      return false;
    }
    /// <summary>
    /// Check if the two device id's are the same (serial numbers same when removing the -A/-B suffix).
    /// </summary>
    /// <param name="other">The other device id.</param>
    /// <returns>True if current is equal other device id serial number.</returns>
    public bool IsSameIFB(DeviceID other)
    {
      if ((this.VendorID == other.VendorID) &&
            (this.ProductID == other.ProductID))
      {
        bool isSameSerialNumber;

        // Only this serial decides the branch. "1234-A" vs "1234-B" strips both suffixes and
        // matches, "1234" vs "1234" matches exactly, while "1234" vs "1234-A" or "1234-A" vs
        // "1234" does not.
        if (SerialNumber.EndsWith("-A") || SerialNumber.EndsWith("-B"))
        {
          if (other.SerialNumber.EndsWith("-A") || other.SerialNumber.EndsWith("-B"))
          {
            var serial = this.SerialNumber.Remove(this.SerialNumber.Length - 2, 2);
            var otherserial = other.SerialNumber.Remove(other.SerialNumber.Length - 2, 2);
            isSameSerialNumber = serial == otherserial;
          }
          else
            isSameSerialNumber = false;
        }
        else
          isSameSerialNumber = SerialNumber == other.SerialNumber;

        return isSameSerialNumber;
      }
      return false;
    }
    public bool IsSameProduct(DeviceID other)
    {
      if ((this.VendorID == other.VendorID) &&
            (this.ProductID == other.ProductID))
      {
          return true;
      }
      return false;
    }
    public override string ToString()
    {
      // An adapter of NotApplicable, as set by the WPA8 and MC_Card factories, gives the short
      // form "Name (Serial)". Otherwise the form is "Name (Serial) [adapter virtualDevice]".
      if (PropDeviceConfig == null || PropDeviceConfig.AdapterType == EnAdapterType.NotApplicable)
        return string.Format("{0} ({1})", DeviceName, SerialNumber);

      return string.Format("{0} ({1}) [{2} {3}]", DeviceName, SerialNumber,
        PropDeviceConfig.GetAdapterTypeString(), PropDeviceConfig.VirtualDevice);
    }
    public string ToNameConformingString(string headstageSerial)
    {
      // Encodes multi-instance mode as 1 or 0, with 0 when no Me2100 settings exist.
      var Me2100IsMultiInstance = Me2100Settings == null ? 0 : Me2100Settings.IsMe2100MultiInstanceMode ? 1 : 0;
      string Me2100SelectedSerialNumber;
      if (Me2100Settings == null)
      {
        Me2100SelectedSerialNumber = string.Empty;
      }
      else
      {
        // A non-null headstageSerial replaces the stored selected serial, but only when
        // Me2100Settings exists. Without settings the S field is always empty.
        if (headstageSerial != null)
          Me2100SelectedSerialNumber = headstageSerial;
        else
          Me2100SelectedSerialNumber = Me2100Settings.SelectedMultiInstanceSerialNumber;
      }

      // X04 writes four uppercase hex digits, so VendorID 0x1E1E gives "1E1E". PropDeviceConfig
      // must be non-null. The "S" and "V" prefixes are what FromNameConformingString strips or
      // skips.
      string nameWithDeviceId = string.Format("{0:X04}{1:X04}{2}__{3}__{4}__{5}__{6}__S{7}__{8}__V{9}",
        VendorID, ProductID, SerialNumber, PropDeviceConfig.VirtualDevice,
        PropDeviceConfig.GetAdapterTypeString(), PropDeviceConfig.NumVirtualDevicesConfiguration, Me2100IsMultiInstance, Me2100SelectedSerialNumber, DeviceName.Trim(), Version);
      // Every '-' in all fields becomes '_', and '/' is removed, so "N/A" becomes "NA" and serial
      // "12-3" becomes "12_3".
      nameWithDeviceId = nameWithDeviceId.Replace('-', '_').Replace("/",string.Empty);
      test(nameWithDeviceId);
      
      return nameWithDeviceId;
    }

    private static void test(string w)
    {
    }

    public string GetImageFileNameWithoutExtension()
    {
      string returnValue;
      // Only the MEA21 and MEA21 Lite branch reads PropDeviceConfig. For example, adapter MEA2x60,
      // virtual device 1 and a serial ending "-B" give "MEA21_2x60_B_2". All other devices use
      // their trimmed ProductName.
      if (this.IsMea21Device() || this.IsMea21LiteDevice())
      {
        returnValue = "MEA21_";
        switch (this.PropDeviceConfig.AdapterType)
        {
          case EnAdapterType.MEA2x60:
            returnValue += "2x60";
            if (this.PropDeviceConfig.VirtualDevice == 0)
              returnValue += "_A";
            else if (this.PropDeviceConfig.VirtualDevice == 1)
              returnValue += "_B";
            break;
          case EnAdapterType.MEA120:
            returnValue += "120";
            break;
          case EnAdapterType.MEA60:
            returnValue += "60";
            break;
          default:
            returnValue += "Generic";
            break;
        }

        if (this.SerialNumber.EndsWith("-A"))
          returnValue += "_1";
        else if (this.SerialNumber.EndsWith("-B"))
          returnValue += "_2";
      }
      else
      {
        returnValue = this.ProductName.Trim();
      }
      return returnValue;
    }
    public bool IsMeaLayoutDevice()
    {
      // Accepts eleven product families by ID alone. The adapter and virtual device play no part.
      if (this.IsMea21_256Device() || this.IsMea21Device() || this.IsMea21LiteDevice() || 
        this.IsMcCardDevice() || this.IsUsbMe256Device() || this.IsUsbMe128Device() || this.IsUsbMe64Device() || 
        this.IsUsbMe32Device() || this.IsUsbMe16Device() || this.IsMea1060Device() || this.IsMea256Device())
      {
        return true;
      }
      return false;
    }
    public bool IsDeviceWithUserDefinedGain()
    {
      if (this.IsMcCardDevice() || this.IsUsbMe256Device() || this.IsUsbMe128Device() || this.IsUsbMe64Device() || 
          this.IsUsbMe32Device() || this.IsUsbMe16Device() || this.IsMea1060Device() )
      {
        return true;
      }
      return false;
    }
    public bool IsUsbMeDevice()
    {
      return IsUsbMe256Device() || IsUsbMe128Device() || IsUsbMe64Device() || IsUsbMe32Device() || IsUsbMe16Device();
    }
    public bool HasVariantHeadstages()
    {
      // For W2100 the flag alone decides. Otherwise it requires an SCU device that is not in
      // multi-instance mode.
      if (IsW2100Device())
        return W2100MultiHeadstageMode;
      return IsScuDevice() && !IsScuMultiInstance();
    }
    public bool IsMea21Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC541);
    }
    public bool IsMea21_256Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC545);
    }
    public bool IsMea21LiteDevice()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC543);
    }
    public bool IsWirelessDevice()
    {
      // Matches vendor 0x1E1E with any product from 0xC580 through 0xC583.
      if ((((this.VendorID == 0x1E1E && this.ProductID == 0xC581)
             || (this.VendorID == 0x1E1E && this.ProductID == 0xC580))
            || (this.VendorID == 0x1E1E && this.ProductID == 0xC582))
            || (this.VendorID == 0x1E1E && this.ProductID == 0xC583))
      {
        return true;
      }
      return false;
    }
    public bool IsMcCardDevice()
    {
      return (this.VendorID == 0x10E8 && this.ProductID == 0x80E8);
    }
    public bool IsMea256Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC540);
    }
    public bool IsUsbMe256Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC504);
    }
    public bool IsUsbMe128Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC505);
    }
    public bool IsUsbMe64Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC506);
    }
    public bool IsUsbMe32Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC507);
    }
    public bool IsUsbMe16Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC508);
    }
    public bool IsMea1060Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC501);
    }
    public bool IsCi4600VDIDevice()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xA100);
    }
    public bool IsMe2100Device()
    {
      return this.VendorID == 0x1E1E && this.ProductID == 0xC546;
    }
    public bool IsMea2100LpDevice()
    {
      return this.VendorID == 0x1E1E && this.ProductID == 0xC548;
    }
    public bool IsMe2100OrMea2100LpDevice()
    {
      return this.IsMe2100Device() || this.IsMea2100LpDevice();
    }
    public bool IsMe2100OrMea2100LpMultiInstance()
    {
      if (this.IsMe2100OrMea2100LpDevice())
      {
        // When Me2100Settings is absent, the mode falls back to a configured virtual-device count
        // of exactly 2. In that case PropDeviceConfig must be set.
        if (Me2100Settings != null)
        {
          if (Me2100Settings.IsMe2100MultiInstanceMode)
            return true;
        }
        else
        {
          return PropDeviceConfig.NumVirtualDevicesConfiguration == 2;
        }
        
      }
      return false;
    }
    public int GetMeaVirtualDeviceOrScuHeadstageConnectorIndex()
    {
      if (this.IsScuMultiInstance())
      {
        // Looks the selected serial up in the headstage table, so that serial must be a key there.
        return this.Me2100Settings.HeadstageSettings[Me2100Settings.SelectedMultiInstanceSerialNumber].HeadstageConnectorIndex;
      }
      return this.PropDeviceConfig.VirtualDevice;
    }
    public int GetVirtualVirtualDevice(string selectedSerialNumber) // only to be used from selectscupanel....
    {
      // Returns -1 unless the device is an Me2100 or Mea2100 Lp in multi-instance mode.
      int vvd = -1;
      if (this.IsMe2100OrMea2100LpMultiInstance())
      {
        int HeadstageConnectorIndexOffset = 0;

        if (Me2100Settings != null)
        {
          foreach (
            var headstageSetting in Me2100Settings.HeadstageSettings.WithIndex())
          {
            // The serial test does not depend on the entry. When the given serial equals the
            // selected one, the offset comes from the first connected entry met, and otherwise it
            // stays 0.
            if (headstageSetting.Value.Value.Connected && (selectedSerialNumber == Me2100Settings.SelectedMultiInstanceSerialNumber))
            {
              HeadstageConnectorIndexOffset = Me2100Settings.HeadstageSettings[headstageSetting.Value.Key].HeadstageConnectorIndex;
              break;
            }
          }
          // For example, a selected headstage at connector 3 and a first connected entry at
          // connector 2 give 3 - 2 = 1.
          vvd = this.GetMeaVirtualDeviceOrScuHeadstageConnectorIndex() - HeadstageConnectorIndexOffset;
        }
        else
        {
          vvd = this.GetMeaVirtualDeviceOrScuHeadstageConnectorIndex();
        }
      }
      return vvd;
    }

    public int GetVirtualVirtualDevice()
    {
      int vvd = -1;
      // On these families the "-A" unit maps virtual devices 0 and 1 to 0 and 1, and the "-B" unit
      // maps them to 2 and 3. For example, "-B" with virtual device 1 gives 3. Any other virtual
      // device or suffix stays -1.
      if (IsMea21Device() || IsMea21LiteDevice() || IsTbsiDevice())
      {
        if (SerialNumber.EndsWith("-A"))
        {
          switch (this.PropDeviceConfig.VirtualDevice)
          {
            case 0:
              vvd = 0;
              break;
            case 1:
              vvd = 1;
              break;
          }
        }
        else if (SerialNumber.EndsWith("-B"))
        {
          switch (this.PropDeviceConfig.VirtualDevice)
          {
            case 0:
              vvd = 2;
              break;
            case 1:
              vvd = 3;
              break;
          }
        }
      }
      else if (this.IsW2100Device() || this.IsMea21_256Device())
      {
        if (SerialNumber.EndsWith("-A"))
          vvd = 0;
        else if (SerialNumber.EndsWith("-B"))
          vvd = 1;
      }
      else if (this.IsMe2100OrMea2100LpDevice() || this.IsGe2100Device())
      {
        if (IsMe2100OrMea2100LpMultiInstance())
        {
          int meaIndex = GetMeaVirtualDeviceOrScuHeadstageConnectorIndex();

          // A connector index outside 0 to MaxNumberOfMe2100Headstages-1 leaves -1. On a "-B" unit
          // the index is shifted past the "-A" range, so index 1 gives 1 +
          // MaxNumberOfMe2100Headstages.
          if (meaIndex >= 0 && meaIndex < Me2100ScuSettings.MaxNumberOfMe2100Headstages)
          {
            if (SerialNumber.EndsWith("-A"))
              vvd = GetMeaVirtualDeviceOrScuHeadstageConnectorIndex();
            else if (SerialNumber.EndsWith("-B"))
              vvd = GetMeaVirtualDeviceOrScuHeadstageConnectorIndex() + Me2100ScuSettings.MaxNumberOfMe2100Headstages;
          }
        }
        else
        {
          if (SerialNumber.EndsWith("-A"))
            vvd = 0;
          else if (SerialNumber.EndsWith("-B"))
            vvd = 1;
        }
      }
      return vvd;
    }


    public int GetHeadstageIndexOrVirtualDevice()
    {
      return GetDeviceConfigVirtualDevice();
    }
    public int GetDeviceConfigVirtualDevice()
    {
      return this.PropDeviceConfig.VirtualDevice;
    }
    public bool IsFirstHeadstageOrVirtualDevice()
    {
      return GetHeadstageIndexOrVirtualDevice() == 0;
    }
    /// <summary>
    /// For scu multi instance headstages this method returns the headstage connector index.
    /// </summary>
    /// <returns></returns>
    public int GetScuMultiInstanceHeadstageConnectorIndex()
    {
      // Returns -1 outside multi-instance mode. Inside it, the selected serial must be a key of
      // HeadstageSettings.
      if (IsScuMultiInstance())
      {
        return this.Me2100Settings.HeadstageSettings[Me2100Settings.SelectedMultiInstanceSerialNumber].HeadstageConnectorIndex;
      }
      return -1;
    }

    /// <summary>
    /// Returns true if the device has a scu regardless whether MI or non-MI
    /// </summary>
    /// <returns></returns>
    public bool IsScuDevice()
    {
      return this.IsMe2100Device() || this.IsMea2100LpDevice() || this.IsBetaScreenDevice() || this.IsGe2100Device();
    }
    /// <summary>
    /// Returns true only if its a MI capable scu (eg ME2100-A etc) and the device is in MI mode
    /// </summary>
    /// <returns></returns>
    public bool IsScuMultiInstance()
    {
      if (this.IsScuDevice())
      {
        if (Me2100Settings != null)
        {
          if (Me2100Settings.IsMe2100MultiInstanceMode)
            return true;
        }
        else
        {
          // Same fallback as IsMe2100OrMea2100LpMultiInstance, but it covers BetaScreen and Ge2100
          // IDs as well.
          return PropDeviceConfig.NumVirtualDevicesConfiguration == 2;
        }
      }
      return false;
    }


    public bool IsBetaScreenDevice()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC547);
    }
    public bool IsGe2100Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC54E);
    }
    public bool IsCampdenDevice()
    {
      return this.Manufacturer.StartsWith("Campden");
    }
    public bool IsTormeraDevice ()
    {
      // Accepts the Ci4600 VDI ID, or any wireless or W2100 ID whose serial number starts with
      // "C".
      return this.IsCi4600VDIDevice() || ((this.IsWirelessDevice() || this.IsW2100Device()) && this.SerialNumber.StartsWith("C"));
    }
    public bool IsW2100Device()
    {
      return (this.VendorID == 0x1E1E && this.ProductID == 0xC588);
    }
    public bool IsW2100ReceiverAnalogOut()
    {
      return (this.PropDeviceConfig.HeadstageId == EnHeadstageId.DeviceW2100WirelessReceiverAnalog);
    }
    public bool IsRealtimeFeedbackAvailable()
    {
      // Also requires GetVirtualVirtualDevice to be 0. An MEA21 "-A" with virtual device 0 passes,
      // while "-B" (index 2 or 3) fails. For W2100 a BcdDevice of 0x1000 satisfies both IFB tests.
      return (this.IsMea21Device() || this.IsMea21_256Device() || this.IsMe2100OrMea2100LpDevice() || 
        (this.IsW2100Device () && !W2100MultiHeadstageMode && (this.IsUsb3Ifb () || this.IsIfb2 ()))) && this.GetVirtualVirtualDevice () == 0;
    }
    public bool IsTbsiDevice()
    {
      return this.VendorID == 0x1E1E && this.ProductID == 0xC549;
    }

    public bool IsUsb3Ifb()
    {
      return (this.BcdDevice >= 0x300);
    }

    /// <summary>
    /// Checks the device version.
    /// </summary>
    /// <returns>Is true if IFB2.0 device.</returns>
    public bool IsIfb2()
    {
      return (this.BcdDevice == 0x1000);
    }

    // Make sure the device is connected to a headstage
    public bool IsHeadstageConnected()
    {
      if (this.IsMea21_256Device())
        return true;

      if (this.IsScuDevice ())
        return true;

      if (this.IsTbsiDevice())
        return true;
      
      // Any adapter other than None counts as connected, including NotApplicable and Unknown.
      return (this.PropDeviceConfig.AdapterType != EnAdapterType.None);
    }
    public bool HeadStageHasRedLed()
    {
      if (this.VendorID == 0x1E1E && this.ProductID == 0xC583)
        return true;

      return false;
    }

    public string GetHeadstageName()
    {
      String headstageName = String.Empty;
      if (IsMea21Device() || IsMea21LiteDevice() || IsMea21_256Device() || IsScuDevice())
      {
        // Tests only the last character, so any serial ending in "A" or "B" matches, with or
        // without a dash. SCU and MEA21 devices return "1" or "2", while W2100 returns "A" or "B".
        if (SerialNumber.EndsWith("A"))
          headstageName = "1";
        else if (SerialNumber.EndsWith("B"))
          headstageName = "2";
      }
      else if (IsW2100Device())
      {
        if (SerialNumber.EndsWith("A"))
          headstageName = "A";
        else if (SerialNumber.EndsWith("B"))
          headstageName = "B";
      }
      else
      {
        headstageName = String.Empty;
      }
      return headstageName;
    }
    public string GetNameOfMeaIndex()
    {
      string name;

      if (this.IsMea21Device() || this.IsMea21LiteDevice() || this.IsUsbMe256Device() || this.IsUsbMe128Device())
      {
        // Maps virtual devices 0 to 3 onto the letters A to D. Other values and other families
        // give an empty string.
        if (this.PropDeviceConfig.VirtualDevice == 0)
          name = "A";
        else if (this.PropDeviceConfig.VirtualDevice == 1)
          name = "B";
        else if (this.PropDeviceConfig.VirtualDevice == 2)
          name = "C";
        else if (this.PropDeviceConfig.VirtualDevice == 3)
          name = "D";
        else
          name = String.Empty;
      }
      else
        name = String.Empty;
      return name;
    }
    public string GetW2100HNameOfMeaIndex(string headstageName)
    {
      // Depends only on the argument. It turns the W2100 names from GetHeadstageName into "1" or
      // "2".
      switch (headstageName)
      {
        case "A":
          return "1";
        case "B":
          return "2";
      }
      return String.Empty;
    }
    public string GetScuMultiInstanceHeadstageSerialNumberForVirtualDevice()
    {
      string serial = null;

      foreach (var headstageSetting in Me2100Settings.HeadstageSettings)
      {
        // Stops at the first headstage whose consecutive index equals the virtual device. Returns
        // null when none matches.
        if (headstageSetting.Value.ConsecutiveHeadstageIndex == this.PropDeviceConfig.VirtualDevice)
        {
          serial = headstageSetting.Key;
          break;
        }
      }
      return serial;
    }
    // Only returns the chosen HEADSTAGE config
    public Me2100ScuSettings GetMe2100HeadstageSettingsForSelectedHeadstage()
    {
      Me2100ScuSettings newSettings = this.Me2100Settings.Copy();
      List<string> removeList = new List<string>();
      // Keeps only entries whose own SerialNumber equals the selected serial. Keys are gathered
      // first and removed afterwards, so the collection is not changed while it is being
      // enumerated.
      foreach (var headstageSetting in newSettings.HeadstageSettings)
      {
        if (headstageSetting.Value.SerialNumber != newSettings.SelectedMultiInstanceSerialNumber)
        {
          removeList.Add(headstageSetting.Key);
        }
      }
      foreach (string key in removeList)
      {
        newSettings.HeadstageSettings.Remove(key);
      }
      return newSettings;
    }
    public Me2100HeadstageSetting GetMe2100HeadstageSettingForVirtualDevice()
    {
      Me2100HeadstageSetting hsInfo = null;
      // No break here, so when several headstages share the index, the last one enumerated wins.
      // The result is null if none matches.
      foreach (var headstageSetting in this.Me2100Settings.HeadstageSettings)
      {
        if (headstageSetting.Value.ConsecutiveHeadstageIndex == this.PropDeviceConfig.VirtualDevice)
        {
          hsInfo = headstageSetting.Value;
        }
      }
      return hsInfo;
    }
    public Me2100ScuSettings GetMe2100ScuSettingsForMode()
    {
      Me2100ScuSettings ret;

      if (this.Me2100Settings.IsMe2100MultiInstanceMode)
      {
        // In multi-instance mode a fresh settings object holds just the headstage for this virtual
        // device. That headstage must exist, or hs.SerialNumber fails.
        ret = new Me2100ScuSettings(this.DeviceName);
        ret.HeadstageSettings = new Dictionary<string, Me2100HeadstageSetting>();
        ret.IsMe2100MultiInstanceMode = true;
        var hs = this.GetMe2100HeadstageSettingForVirtualDevice();
        ret.HeadstageSettings.Add(hs.SerialNumber, hs);
      }
      else
      {
        // Returns the same Me2100Settings instance, not a copy, so a caller's changes affect this
        // DeviceID.
        ret = this.Me2100Settings;
      }
      return ret;
    }

    public int GetNumberOfValidHeadstagesByNumberOfChannels(int numChannels)
    {
      int validCount = 0;
      foreach (var setting in this.Me2100Settings.HeadstageSettings)
      {
        // Keys containing "?" are skipped before the channel count is compared.
        if (setting.Key.Contains("?"))
          continue;
        if (setting.Value.ChannelSelection.Count == numChannels)
          ++validCount;
      }
      return validCount;
    }
    public bool IsDigOutAvailable()
    {
      // Decides on ProductID alone without checking the vendor. Any unlisted ID gives false.
      switch (this.ProductID)
      {
      case 0xC541:// Mea21
      case 0xC543:// Mea21 Lite
      case 0xC545:// Mea21 256
      case 0xC546:// Me2100
      case 0xC548:// Mea2100 Lp
      case 0xC549:// Tbsi
      case 0xC54E:// Ge2100
      case 0xC588:// W2100
        return true;

      case 0x80E8:// MC_Card
      case 0xA100:// Ci4600 VDI
      case 0xC501:// Mea1060
      case 0xC504:// UsbMe256
      case 0xC505:// UsbMe128
      case 0xC506:// UsbMe64
      case 0xC507:// UsbMe32
      case 0xC508:// UsbMe16
      case 0xC540:// Mea256
      case 0xC547:// BetaScreen
      case 0xC580:// Wireless
      case 0xC581:// Wireless
      case 0xC582:// Wireless
      case 0xC583:// Wireless
        return false;

      default:
        return false;
      }
    }

    public string GetXmlString()
    {
      StringBuilder builder = new StringBuilder();
      // Indented output without an XML declaration, so the result can be embedded in other XML.
      var xsett = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
      using (XmlWriter writer = XmlWriter.Create(builder, xsett))
      {
        this.Write(writer);
      }
      return builder.ToString();
    }

    public void Write(XmlWriter writer)
    {
      // Numbers are written in decimal and BusType by enum name, which is what Read parses back.
      // PropDeviceConfig must be non-null, while Me2100Settings is written only when present.
      writer.WriteStartElement("DeviceID");
      writer.WriteElementString("Version", Version.ToString());
      writer.WriteElementString("Manufacturer", Manufacturer);
      writer.WriteElementString("ProductName", ProductName);
      writer.WriteElementString("DeviceName", DeviceName);
      writer.WriteElementString("SerialNumber", SerialNumber);
      writer.WriteElementString("HwVersion", HwVersion);
      writer.WriteElementString("VendorID", VendorID.ToString());
      writer.WriteElementString("ProductID", ProductID.ToString());
      writer.WriteElementString("BcdDevice", BcdDevice.ToString());
      writer.WriteElementString("Ident", Ident);
      writer.WriteElementString("BusType", BusType.ToString());
      this.PropDeviceConfig.Write(writer);
      if (Me2100Settings != null)
        Me2100Settings.Write(writer);
      writer.WriteEndElement();
    }

    public void FromXmlString(string xmlString)
    {
      XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(xmlString)));
      this.Read(reader);
    }

    public void Read(XmlReader reader)
    {
      reader.MoveToContent();

      while (reader.Read())
      {
        // Stops at the closing DeviceID tag. Empty elements are skipped, so their properties keep
        // their earlier values.
        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "DeviceID")
          break;
        if (reader.NodeType == XmlNodeType.Element)
        {
          if (!reader.IsEmptyElement)
          {
            if (reader.IsStartElement())
            {
              if (reader.Name == "Version")
                this.Version = Int32.Parse(reader.ReadString());
              if (reader.Name == "Manufacturer")
                this.Manufacturer = reader.ReadString();
              if (reader.Name == "ProductName")
                this.ProductName = reader.ReadString();
              if (reader.Name == "DeviceName")
                this.DeviceName = reader.ReadString();
              if (reader.Name == "SerialNumber")
                this.SerialNumber = reader.ReadString();
              if (reader.Name == "HwVersion")
                this.HwVersion = reader.ReadString();
              if (reader.Name == "VendorID")
                this.VendorID = UInt16.Parse(reader.ReadString());
              if (reader.Name == "ProductID")
                this.ProductID = UInt16.Parse(reader.ReadString());
              if (reader.Name == "BcdDevice")
                this.BcdDevice = UInt16.Parse(reader.ReadString());
              if (reader.Name == "Ident")
                this.Ident = reader.ReadString();
              if (reader.Name == "BusType")
                this.BusType = (EnBranelorBusType)Enum.Parse(typeof(EnBranelorBusType), reader.ReadString());
              if (reader.Name == "DeviceConfiguration")
              {
                this.PropDeviceConfig = new PropertyDeviceConfig();
                this.PropDeviceConfig.Read(reader);
              }
              if (reader.Name == "Me2100Settings")
              {
                // Seeds the settings with the DeviceName read so far. Write emits DeviceName
                // before Me2100Settings, so that order must hold.
                this.Me2100Settings = new Me2100ScuSettings(DeviceName);
                this.Me2100Settings.Read(reader);
              }
            }
          }
        }
      }
      if (IsMe2100Device())
      {
        // For Me2100 IDs, a nonzero channel count other than 0x40 is forced to 0x100, so 0x80
        // becomes 0x100. HS2 is checked only when HS1 is 0, and PropDeviceConfig must be set by
        // then.
        if (PropDeviceConfig.ChannelCountHS1 != 0)
        {
          if (PropDeviceConfig.ChannelCountHS1 != 0x40)
            PropDeviceConfig.ChannelCountHS1 = 0x100;
        }
        else if (PropDeviceConfig.ChannelCountHS2 != 0)
        {
          if (PropDeviceConfig.ChannelCountHS2 != 0x40)
            PropDeviceConfig.ChannelCountHS2 = 0x100;
        }
      }
    }
    /// <summary>
    /// With YAXLib, these three properties may be absent from serialized data without raising an
    /// error.
    /// </summary>
    [YAXErrorIfMissed(YAXExceptionTypes.Ignore)]
    public DeviceUsbInfo DeviceUsbInfo { get; set; }
    [YAXErrorIfMissed(YAXExceptionTypes.Ignore)]
    public Me2100ScuSettings Me2100Settings { get; set; }
    [YAXErrorIfMissed(YAXExceptionTypes.Ignore)]
    public bool W2100MultiHeadstageMode { get; set; }
    /// <summary>
    /// Set to 1 by every constructor and overwritten only by Read.
    /// </summary>
    public int Version { get; set; }
    public string Manufacturer { get; set; }
    public string ProductName { get; set; }
    public string DeviceName { get; set; }
    public string SerialNumber { get; set; }
    public string HwVersion { get; set; }
    /*
    PCI device does not have USB path string
    */
    public string DevicePath { get; set; }
    public UInt16 VendorID { get; set; }
    public UInt16 ProductID { get; set; }
    public UInt16 BcdDevice { get; set; }
    public string Ident { get; set; }
    public EnBranelorBusType BusType { get; set; }
    public PropertyDeviceConfig PropDeviceConfig { get; set; }
  }

}
