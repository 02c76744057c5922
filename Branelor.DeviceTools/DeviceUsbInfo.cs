/*
 * Plain holder for the USB connection details of a device. EnumerationSpeed starts at -1 rather
 * than 0. Clone and Copy both copy the same five properties, Clone from a given instance and Copy
 * from this one.
 */
namespace Branelor.DeviceTools
{
	public class DeviceUsbInfo
	{
		// data rates are specified here:
		//  https://msdn.microsoft.com/en-gb/library/windows/hardware/ff539158%28v=vs.85%29.aspx
		public int DeviceSpeed { get; set; }

		public int EnumerationSpeed { get; set; }
		public string RootHubName { get; set; }
		public string RootHubVendorName { get; set; }
		public int UsbVendorIdEnum { get; set; }

		public DeviceUsbInfo()
		{
			EnumerationSpeed = -1;
		}

		public static DeviceUsbInfo Clone(DeviceUsbInfo other)
		{
			return new DeviceUsbInfo
			{
				DeviceSpeed = other.DeviceSpeed,
				EnumerationSpeed = other.EnumerationSpeed,
				RootHubName = other.RootHubName,
				RootHubVendorName = other.RootHubVendorName,
				UsbVendorIdEnum = other.UsbVendorIdEnum
			};
		}

		public DeviceUsbInfo Copy()
		{
			return new DeviceUsbInfo
			{
				DeviceSpeed = DeviceSpeed,
				EnumerationSpeed = EnumerationSpeed,
				RootHubName = RootHubName,
				RootHubVendorName = RootHubVendorName,
				UsbVendorIdEnum = UsbVendorIdEnum
			};
		}
	}
}
