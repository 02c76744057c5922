/*
 * Checks MEA layouts loaded from the shared ConfigFiles folder: a device's layout catalogue,
 * single layouts read by ID, and the way hardware IDs map to electrodes and arrays for single,
 * multiwell and combined multi-linear layouts. It also checks that a layout survives an XML round
 * trip and that unknown layouts or devices fail with a telling message. The two helpers assert a
 * successful load, so each test starts from a loaded object, and a load failure reports its
 * message instead of a null dereference later.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using Branelor.Tools;
using Xunit;

namespace DataManager.Tests
{
    /// <summary>
    /// MEA layouts from the app's ConfigFiles (catalogue, layout files, channel routing), multiwell and multi-linear
    /// layouts, YAX XML save/load.
    /// </summary>
    public class MeaConfigurationsTests
    {
        /// <summary>
        /// Every load in these tests reads this one folder, so the assertions depend on the layout
        /// files stored there.
        /// </summary>
        private static readonly string Dir = TestPaths.ConfigFiles;

        /// <summary>
        /// Loads the catalogue for one test device ID and fails the test with the loader's own
        /// message if the load does not succeed.
        /// </summary>
        private static DataSourceMeaConfiguration LoadCatalogue()
        {
            var catalogue = new DataSourceMeaConfiguration();
            // A device ID differing only in its second hex value does not load (see
            // UnknownLayoutOrDevice_Fails), so the catalogue chosen depends on these values.
            DeviceResult result = catalogue.Load(DeviceID.CreateTestID("MEA2100", "MEA2100-2x60", "1", 0x1E1E, 0xC541, 0), Dir);
            Assert.True(result.IsOK(), result.Message);
            return catalogue;
        }

        /// <summary>
        /// Reads one layout by its file name rather than through a catalogue, so no device is
        /// needed.
        /// </summary>
        private static MeaLayout LoadLayout(string meaID)
        {
            // as StreamSettingsPersistent does: "MEA_" + MeaID
            ResultTuple result = DataSourceMeaConfiguration.LoadMeaLayoutFromConfigFiles(Dir, "MEA_" + meaID, out MeaLayout layout);
            Assert.True(result.IsOK(), result.Message);
            return layout;
        }

        [Fact]
        public void Catalogue_LoadsLayoutsAndFindsThemById()
        {
            DataSourceMeaConfiguration catalogue = LoadCatalogue();

            // The catalogue resolves an ID to its predefined layout, whose display name differs
            // from the ID.
            Assert.Equal("60-6wellMEA200/30", catalogue.GetPredefinedMeaLayoutFromID("6Well_60MEA_200_30").MeaName);
            // The IDs are compared as ordered sequences, so both the set and the order the
            // catalogue returns are fixed by this test.
            Assert.Equal(new[] { "60MEA200_30", "6Well_60MEA_200_30" },
                         catalogue.GetAvailableMeaIDs(DataSourceMeaConfiguration.EnLayoutUsage.Release).Select(l => l.Id));
            // test mode lists every usage, also the TestMode linear layout
            Assert.Equal(new[] { "60MEA200_30", "6Well_60MEA_200_30", "Linear32" },
                         catalogue.GetAvailableMeaIDs(DataSourceMeaConfiguration.EnLayoutUsage.TestMode).Select(l => l.Id));
            // Linear32 appears only in the TestMode list, yet it is the default for 32 channels,
            // so the default lookup does not filter by Release usage.
            Assert.Equal("Linear32", catalogue.GetDefaultLayoutForChannels(32).MeaID);
        }

        [Fact]
        public void Layout_MapsHardwareChannelsToElectrodesAndBack()
        {
            MeaLayout layout = LoadLayout("60MEA200_30");

            // The reference electrode counts among all electrodes but not among the recording
            // ones, which gives 60 against 59.
            Assert.Equal(60, layout.GetNumberOfAllElectrodes());
            Assert.Equal(59, layout.GetNumberOfRecordingElectrodes()); // electrode 15 is the reference
            // Hardware ID 0 belongs to electrode "21", so hardware order does not follow electrode
            // names.
            Assert.Equal("21", layout.GetElectrodeFromHardwareID(0).Name);
            Assert.Equal(MeaElectrode.EnElectrodeType.Reference, layout.electrodes.Single(e => e.Name == "15").ElectrodeType);
            // For every hardware ID of array 0, going to the electrode ID and back must return the
            // same hardware ID and the same array.
            foreach (int hwid in layout.GetHardwareIDsForArray(0))
            {
                MeaElectrode electrode = layout.GetElectrodeFromId(layout.GetElectrodeIDForArray(0, hwid), 0);
                Assert.Equal(hwid, electrode.HardwareID);
                Assert.Equal(0, layout.GetArrayFromHardwareID(hwid));
            }
            // A hardware ID that belongs to no array yields -1 rather than an exception.
            Assert.Equal(-1, layout.GetArrayFromHardwareID(60));
            // McdFileHandler's name for MC_Rack's "MEA 8x8 200/30": <ConfigFiles>/MEA_60MEA200_30.xml
            var mcRack = new MeaLayout();
            // This layout is read from the .xml file, while LoadLayout reads the .layout file, so
            // both files must describe the same MEA name.
            Assert.True(mcRack.Load(Path.Combine(Dir, "MEA_60MEA200_30.xml")).IsOK());
            Assert.Equal(layout.MeaName, mcRack.MeaName);
        }

        [Fact]
        public void MultiwellLayout_RoutesChannelsToWells()
        {
            MeaLayout layout = LoadLayout("6Well_60MEA_200_30");

            // Six wells, whose serial numbers are the well names, row letter then column.
            Assert.Equal(6, layout.GetNumberOfArrays());
            Assert.Equal(new List<string> { "A1", "A2", "A3", "B1", "B2", "B3" }, layout.GetSerialNumbers());
            // Hardware ID 40 lies in well 4 (B2), where its per-array electrode ID is 4, and its
            // name carries the well prefix.
            Assert.Equal(4, layout.GetArrayFromHardwareID(40));
            Assert.Equal(4, layout.GetElectrodeIDForArray(4, 40));
            Assert.Equal("B2_22", layout.GetElectrodeFromHardwareID(40).Name);
            // Well 5 owns hardware IDs 45 to 53; the result is sorted first because its own order
            // is not part of the contract checked here.
            Assert.Equal(Enumerable.Range(45, 9), layout.GetHardwareIDsForArray(5).OrderBy(h => h));
            // 54 is past the last well's block, so not every hardware ID up to 60 belongs to a
            // well.
            Assert.Equal(-1, layout.GetArrayFromHardwareID(54));
        }

        [Fact]
        public void MultiLinearLayout_CombinedFromCatalogue_ListsSerialNumbers()
        {
            DataSourceMeaConfiguration catalogue = LoadCatalogue();
            // Two 32-channel arrays: the first uses hardware IDs 0 to 31 with offset 0, the second
            // 32 to 63 with offset 32.
            var multiLinear = new MultiLinearLayoutInfo();
            foreach (var (serial, offset) in new[] { ("H0001", 0), ("H0002", 32) })
            {
                multiLinear.Add(serial, Enumerable.Range(0, 32).Select(i => new MultiLinearLayoutInfo.MultiLinearChannel(
                    offset + i, offset, "A" + (i + 1), MeaElectrode.EnElectrodeType.Recording)).ToList());
            }

            // One predefined layout is named per serial number, in the same order as the arrays
            // added above.
            MeaLayout layout = catalogue.CombinePredefined(multiLinear, false, new List<string> { "Linear32", "Linear32" }, "W", "Wireless");

            Assert.Equal(new List<string> { "H0001", "H0002" }, layout.GetSerialNumbers());
            // 2 arrays of 32 channels give 64 electrodes.
            Assert.Equal(64, layout.GetNumberOfAllElectrodes());
            // Hardware ID 40 is at or above the offset 32 of the second array, so it maps to array
            // 1 and to serial H0002.
            Assert.Equal(1, layout.GetArrayFromHardwareID(40));
            Assert.Equal("9", layout.GetElectrodeFromHardwareID(40).Name); // hardware ID 40 - offset 32 = Linear32's channel 8
            Assert.Equal(8, layout.GetHardwareIDWithoutOffset(40));
            Assert.Equal("H0002", layout.GetSerialNumberForHWID(40));
        }

        /// <summary>
        /// Projects each electrode onto the compared fields as a value tuple, so Assert.Equal
        /// compares two layouts element by element and in order.
        /// </summary>
        private static IEnumerable<(int, string, int, int, MeaElectrode.EnElectrodeType, int, int, int)> Electrodes(MeaLayout layout)
        {
            return layout.electrodes.Select(e => (e.ID, e.Name, e.HardwareID, e.ArrayIndex, e.ElectrodeType, e.GridRow, e.GridColumn, e.PosX));
        }

        [Fact]
        public void XmlString_RoundTripsLayout()
        {
            MeaLayout layout = LoadLayout("6Well_60MEA_200_30");
            // Adds multi-linear info with one reference channel, so the round trip also has to
            // carry that part of the multiwell info.
            layout.MultiWellInfo.MultiLinearLayoutInfo = new MultiLinearLayoutInfo();
            layout.MultiWellInfo.MultiLinearLayoutInfo.Add("H0001", new List<MultiLinearLayoutInfo.MultiLinearChannel>
                { new MultiLinearLayoutInfo.MultiLinearChannel(3, 0, "A4", MeaElectrode.EnElectrodeType.Reference) });
            string xml = layout.GetXmlString();

            Assert.True(MeaLayout.FromXmlString(xml, out MeaLayout read).IsOK());
            // Identity fields are compared as one tuple, so a mismatch shows all three values
            // together.
            Assert.Equal((layout.MeaID, layout.MeaName, layout.ArrayTypeName), (read.MeaID, read.MeaName, read.ArrayTypeName));
            Assert.Equal(Electrodes(layout), Electrodes(read));
            Assert.Equal(layout.GetSerialNumbers(), read.GetSerialNumbers());
            // The well routing of hardware ID 40 must be the same after reading as before.
            Assert.Equal(4, read.GetArrayFromHardwareID(40));
            Assert.Equal(MeaElectrode.EnElectrodeType.Reference, read.GetMultiLinearLayoutInfo().GetElectrodeTypeFromHardwareID(3));
            // an element of another type is no MeaLayout
            Assert.False(MeaLayout.FromXmlString("<PortID><Guid>x</Guid></PortID>", out read).IsOK());
            // On failure the out value is null, so callers must check the result before using the
            // layout.
            Assert.Null(read);
        }

        [Fact]
        public void UnknownLayoutOrDevice_Fails()
        {
            ResultTuple result = DataSourceMeaConfiguration.LoadMeaLayoutFromConfigFiles(Dir, "MEA_NoSuchMea", out _);
            Assert.False(result.IsOK());
            // The message names the missing file, which is looked up with the .layout extension.
            Assert.Contains("MEA_NoSuchMea.layout", result.Message);

            // An unknown ID in a loaded catalogue gives null, not an error result.
            Assert.Null(LoadCatalogue().GetPredefinedMeaLayoutFromID("NoSuchMea"));

            DeviceResult load = new DataSourceMeaConfiguration().Load(DeviceID.CreateTestID("X", "X", "1", 0x1E1E, 0xC546, 0), Dir);
            Assert.False(load.IsOK());
            // The failure message quotes both hex values of the device ID, joined by a colon.
            Assert.Contains("1E1E:C546", load.Message);
        }
    }
}
