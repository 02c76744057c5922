/*
 * Round-trips device descriptions and their settings through XML and compares the results, and
 * checks how DeviceID sorts devices into families. Each round-trip test builds an object and
 * writes it with GetXmlString or Write. It then reads the XML into a fresh instance and asserts on
 * that copy, including the places where reading changes a value.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Branelor.DeviceTools;
using Xunit;

namespace DataManager.Tests
{
    public class DeviceToolsTests
    {
        [Fact]
        public void DeviceIdWithMe2100SettingsRoundTripsThroughXml()
        {
            // Creates a test ID of the ME2100 family; the settings below are attached to it before
            // the whole ID is serialized.
            DeviceID id = DeviceID.CreateTestID("ME2100", "Me2100Device", "1234", 0x1E1E, 0xC546, 1);
            id.PropDeviceConfig.AdapterType = DeviceID.EnAdapterType.USB_Link4;
            // 0x20 is 32 channels; after reading back this becomes 256, as the assert below notes.
            id.PropDeviceConfig.ChannelCountHS1 = 0x20;
            id.Me2100Settings = new Me2100ScuSettings("Me2100Device") { SuspendModeAcqDuration = 42, SelectedMultiInstanceSerialNumber = "S7", MultiHeadstageMode = false };
            // Headstages are created as if found by a scan and are keyed by serial number; the
            // asserts show a scanned headstage reads back as connected and selected.
            id.Me2100Settings.CreateHeadstageSettingsFromScan(new[]
            {
                new Me2100HeadstageSetting("HS", 3, "4C02-0004", 4, DeviceID.EnScuHeadstageId.Me2100) { HeadstageConnectorIndex = 2 }
            }.ToList());
            // Deselects channel index 1 of that headstage; built with a count of 3, its selection
            // reads back as true, false, true.
            id.Me2100Settings.SetChannelSelected("4C02-0004", false, 1);

            var read = new DeviceID();
            read.FromXmlString(id.GetXmlString());

            // DeviceID equality is checked first, then single fields that equality may not cover.
            Assert.Equal(id, read);
            Assert.Equal(id.BusType, read.BusType);
            Assert.Equal("USB_Link4", read.PropDeviceConfig.GetAdapterTypeString());
            Assert.Equal(0x100, read.PropDeviceConfig.ChannelCountHS1); // ME2100 HS1 counts other than 64 are read as 256
            Assert.Equal(42, read.Me2100Settings.SuspendModeAcqDuration);
            Assert.Equal(("S7", false), (read.Me2100Settings.SelectedMultiInstanceSerialNumber, read.Me2100Settings.MultiHeadstageMode));
            Me2100HeadstageSetting hs = read.Me2100Settings.HeadstageSettings["4C02-0004"];
            Assert.Equal(new[] { true, false, true }, hs.ChannelSelection);
            Assert.Equal((2, true, true), (hs.HeadstageConnectorIndex, hs.Connected, hs.Selected));
            Assert.Equal(DeviceID.EnScuHeadstageId.Me2100, hs.ScuHeadstageId);
        }

        [Fact]
        public void DeviceFamilyFollowsVendorProductAndManufacturer()
        {
            DeviceID w2100 = DeviceID.CreateTestID("W2100", "W2100Device", "C123", 0x1E1E, 0xC588, 0);
            // Family checks follow vendor and product IDs: this device counts as W2100 and passes
            // IsTormeraDevice, but is not wireless, ME2100 or Campden.
            Assert.True(w2100.IsW2100Device());
            Assert.False(w2100.IsWirelessDevice() || w2100.IsMe2100Device() || w2100.IsCampdenDevice());
            Assert.True(w2100.IsTormeraDevice());

            // The manufacturer string together with the IDs makes this a Campden device that is
            // also classed as wireless.
            DeviceID campden = new DeviceID("Campden Instruments", "Wireless", "WPA", "77", "1", "", 0x1E1E, 0xC581, 0, DeviceID.EnBranelorBusType.BRANELOR_USB_BUS);
            Assert.True(campden.IsCampdenDevice() && campden.IsWirelessDevice());

            DeviceID card = DeviceID.CreateMC_Card("5");
            Assert.True(card.IsMcCardDevice() && card.IsMeaLayoutDevice());
            Assert.False(card.IsUsbMeDevice() || card.IsScuDevice());
            // Equality includes the serial number: a copy with another serial differs, while an
            // unmodified copy equals the original.
            Assert.NotEqual(card, new DeviceID(card) { SerialNumber = "6" });
            Assert.Equal(card, new DeviceID(card));
        }

        [Fact]
        public void PropertyDeviceConfigRoundTripsThroughXml()
        {
            var config = new PropertyDeviceConfig
            {
                AdapterType = DeviceID.EnAdapterType.MEA_2_252_2_6Well, InstanceIndex = 1, VirtualDevice = 2, ConsecutiveHeadstageIndex = 3,
                HeadstageConnectorIndex = 4, ChannelCountHS1 = 64, ChannelCountHS2 = 32, ChannelCountIF = 8, NumVirtualDevicesConfiguration = 2,
                HeadstageId = DeviceID.EnHeadstageId.DeviceW2100WirelessReceiverAnalog
            };

            var read = new PropertyDeviceConfig();
            read.FromXmlString(config.GetXmlString());

            // Comparing the two XML strings checks every written field at once.
            Assert.Equal(config.GetXmlString(), read.GetXmlString());
            // 0x10 shifted left by 2 is 0x40, the lock mask the read config must report.
            Assert.Equal(0x10u << 2, read.LockMaskStg);
        }

        [Fact]
        public void PhysicalUnitInfoHandlerRoundTripsThroughXml()
        {
            var handler = new PhysicalUnitInfoHandler { AdcZero = 32768, NumberOfAdcBits = 16, RangeMaximum = 1.5m, RangeMinimum = -1.5m, Unit = "V", Exponent = -12 };
            handler.SetSampleRate(25000);
            // A user gain of 4 applied to conversion factor 59605 gives 59605 / 4 = 14901.25, as
            // asserted below.
            handler.SetUserDefinedGainAndUpdateConversionFactor(4, 59605);

            var builder = new StringBuilder();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The previous culture is held in culture and restored right after writing, so only
            // the write runs under de-DE and the read uses the original culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // saved where the decimal separator is a comma
            using (XmlWriter writer = XmlWriter.Create(builder))
            {
                handler.Write(writer);
            }
            CultureInfo.CurrentCulture = culture;
            var read = new PhysicalUnitInfoHandler();
            using (XmlReader reader = XmlReader.Create(new StringReader(builder.ToString())))
            {
                // XmlWriter.Create writes an XML declaration by default; MoveToContent skips it so
                // Read starts on the handler's element.
                reader.MoveToContent();
                read.Read(reader);
            }

            Assert.Equal(14901.25m, read.GetConversionFactor());
            // The integral form moves the decimals into the exponent: 14901.25 at exponent -12
            // equals 1490125 at exponent -14.
            Assert.Equal((1490125L, -14, "V"), read.GetConversionFactorAsLongIntegralWithExp());
            Assert.Equal((25000m, 4m, 32768, 16, 1.5m, -1.5m), (read.GetSampleRate(), read.UserDefinedGain, read.AdcZero, read.NumberOfAdcBits, read.RangeMaximum, read.RangeMinimum));
        }
    }
}
