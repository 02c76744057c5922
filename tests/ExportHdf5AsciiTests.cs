/*
 * Exports recordings to HDF5 (.h5), CMOS-MEA HDF5 (.cmcr) and CSV, then reads the written files
 * back to check values, attributes and compression filters. Each test builds a source file in its
 * own temporary directory, from ExportTestData, McdTestFile or a raw Writer. It opens that file
 * with a reader, runs a converter, and inspects the output through Hdf5File or the raw HDF.PInvoke
 * calls. ExportH5 disposes the H5RawDataFile before it returns, so the output is finished before
 * OpenH5 or Filters open it again. The last test exercises FilterPipelineFactory on its own, with
 * no file at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Branelor.DataInterface;
using Branelor.DataStream;
using Branelor.Hdf5.FileIO;
using Branelor.RawDataFileIO;
using Branelor.Tools;
using BranelorDataTools.ASCII;
using BranelorDataTools.H5;
using BranelorDataTools.Utilities;
using HDF.PInvoke;
using NorneMex.Core.Streams;
using Xunit;
using Reader = Branelor.RawDataFileIO.Reader;
using Writer = Branelor.RawDataFileIO.Writer;

namespace DataManager.Tests
{
    /// <summary>
    /// HDF5 (.h5), CMOS-MEA HDF5 (.cmcr) and ASCII (.csv) exports, called as DataManagerViewModel calls them.
    /// </summary>
    public class ExportHdf5AsciiTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own directory
        /// and nothing is shared between tests.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("exporth5").FullName;

        public void Dispose()
        {
            // The recursive flag also deletes every exported file left in the directory.
            Directory.Delete(dir, true);
        }

        /// <summary>The filter pipeline factory as ApplicationSettings builds it from the ini file.</summary>
        private static FilterPipelineFactory Factory(int level, bool gzip, bool shuffle)
        {
            // Both filters are always listed; only the enabled flags change. With (7, true, true)
            // the first test expects shuffle and then deflate at level 7 on its datasets.
            return new FilterPipelineFactory(new List<Filter> { new GzipFilter { CompressionLevel = level }, new ShufflingFilter() },
                new Dictionary<Filter.TypeId, bool> { { Filter.TypeId.GZip, gzip }, { Filter.TypeId.Shuffling, shuffle } });
        }

        /// <summary>
        /// Returns the converter's result and its messages. The metadata given here is what the
        /// first test reads back as ProgramName and ProgramVersion.
        /// </summary>
        private (ResultTuple, IEnumerable<string>) ExportH5(IRawDataReader reader, string file, FilterPipelineFactory factory, ExportSettingsInfos infos, bool isFromRack)
        {
            var metaData = new H5RawDataFile.MetaData("Multi Channel DataManager", "1.14.10.0");
            // The using block ends the writer before the method returns, so callers can reopen the
            // file for reading.
            using (var h5 = new H5RawDataFile(file, factory.GetConfiguredH5FilterPipeline(), metaData))
            {
                // The software version passed here is what the first test expects in the
                // SourceSoftwareVersion attribute.
                return h5.ConvertData(reader, new AdditionalConversionInfo { DefaultAdcBits = 24 }, infos, isFromRack: isFromRack, dataManagerDataFileSoftwareVersion: "2.20.0");
            }
        }

        private static Hdf5File OpenH5(string file)
        {
            var h5 = new Hdf5File();
            // The file is opened read-only, so a test cannot alter the export it is checking.
            h5.Open(file, Hdf5File.enFileOpenAccess.ReadOnly);
            // This fills the Groups, Datasets and Attributes collections that Streams and Read
            // index into.
            h5.LoadHdf5Objects();
            return h5;
        }

        /// <summary>The stream groups of recording 0, by stream guid.</summary>
        private static Dictionary<Guid, Hdf5Group> Streams(Hdf5File h5)
        {
            // ToDictionary throws if two stream groups share a StreamGuid, and Guid.Parse throws
            // if the attribute is not a valid guid.
            return h5.Groups["Recording_0"].Groups.ToDictionary(group => Guid.Parse((string)group.Attributes["StreamGuid"].Value));
        }

        private static T[] Read<T>(Hdf5Group group, string name) where T : struct
        {
            byte[] bytes = group.Datasets[name].ReadByteArray().Data;
            // The element count is rounded down. For example, 40 bytes of int data give 10
            // elements. An empty dataset gives an empty array, which the averages test relies on
            // for Average_4.
            var data = new T[bytes.Length / Marshal.SizeOf<T>()];
            Buffer.BlockCopy(bytes, 0, data, 0, data.Length * Marshal.SizeOf<T>());
            return data;
        }

        /// <summary>The filters of a dataset: (H5Z filter id, first client value): (2, element size) shuffle, (1, level) deflate.</summary>
        private static (int, uint)[] Filters(string file, string dataset)
        {
            // The low-level API is used here because the filter list lives on the dataset's
            // creation property list. The handles are closed in the reverse order they were
            // opened.
            long fileId = H5F.open(file, H5F.ACC_RDONLY), datasetId = H5D.open(fileId, dataset), plist = H5D.get_create_plist(datasetId);
            var filters = Enumerable.Range(0, H5P.get_nfilters(plist)).Select(i =>
            {
                uint flags = 0, config = 0;
                var count = new IntPtr(1);
                var values = new uint[1];
                // The count is 1, so only the first client data value is fetched. The filter name
                // is read into a 16-character buffer and then discarded.
                int id = H5P.get_filter2(plist, (uint)i, ref flags, ref count, values, new IntPtr(16), new StringBuilder(16), ref config);
                return (id, values[0]);
            }).ToArray();
            H5P.close(plist);
            H5D.close(datasetId);
            H5F.close(fileId);
            return filters;
        }

        [Fact]
        public void ExperimenterRecording_SelectedStreamsGoToH5WithValuesProgramAndFilters()
        {
            ExportTestData.Recording r = ExportTestData.WriteExperimenterRecording(dir);
            // The digital stream is left out, so the test can check that unselected streams are
            // not exported.
            List<StreamID> selected = r.StreamIDs.Where(s => s.Guid != r.Digital).ToList();
            IRawDataReader reader = new Reader();
            reader.FileOpen(r.Path);
            string file = Path.Combine(dir, "recording.h5");

            var (result, messages) = ExportH5(reader, file, Factory(7, true, true), ExportTestData.Infos(selected), true);

            Assert.True(result.IsOK(), result.Message);
            Assert.Empty(messages);
            using (Hdf5File h5 = OpenH5(file))
            {
                Assert.Equal(("Multi Channel DataManager", "1.14.10.0", "Multi Channel Experimenter", "2.20.0"), ((string)h5.Attributes["ProgramName"].Value,
                    (string)h5.Attributes["ProgramVersion"].Value, (string)h5.Attributes["SourceProgramName"].Value, (string)h5.Attributes["SourceSoftwareVersion"].Value));
                Dictionary<Guid, Hdf5Group> streams = Streams(h5);
                // The stream guids in the file must match the selection exactly, with no extra
                // groups and none missing.
                Assert.Equal(selected.Select(s => s.Guid).OrderBy(g => g), streams.Keys.OrderBy(g => g));
                Hdf5Group electrode = streams[r.Electrode];
                for (int c = 1; c <= 3; c++)
                {
                    // Each of the three electrode channels must hold its 10 source samples
                    // unchanged.
                    Assert.Equal(Enumerable.Range(0, 10).Select(i => ExportTestData.ElectrodeValue(c, i)), Read<int>(electrode, "Channel_" + c));
                }
                Assert.Equal(new long[] { 0, 0 }, Read<long>(electrode, "Channel_2_TimeStamps"));
                Assert.Equal((ExportTestData.ElectrodeTick, "E2"), ((long)electrode.Datasets["Channel_2"].Attributes["Tick"].Value, (string)electrode.Datasets["Channel_2"].Attributes["Label"].Value));
                Assert.Equal(Enumerable.Range(0, 5).Select(ExportTestData.AnalogValue), Read<int>(streams[r.Analog], "Channel_0"));
                // Events are stored as flattened pairs. For example, two event times t1 and t2
                // read back as t1, 50, t2, 50.
                Assert.Equal(ExportTestData.EventTimes.SelectMany(t => new[] { t, 50L }), Read<long>(streams[r.Events], "Event_0"));
                // The two spike cutouts of five samples each are stored back to back in one
                // dataset.
                Assert.Equal(new[] { 0, 10, 20, 10, 0, 1, 11, 21, 11, 1 }, Read<int>(streams[r.Spikes], "Segment_1"));
                Assert.Equal(ExportTestData.SpikeTimes, Read<long>(streams[r.Spikes], "Segment_1_TimeStamps"));
                Assert.Equal(ExportTestData.SpikeTimes, Read<long>(streams[r.SpikeTimes], "TimeStamp_1"));
            }
            // the pipeline's shuffling and gzip level reach the datasets
            string channel = "/Recording_0/Stream_" + selected.FindIndex(s => s.Guid == r.Electrode) + "/Channel_1";
            // The shuffle filter records an element size of 4 for the int samples, and deflate
            // records the level of 7 set in the factory.
            Assert.Equal(new[] { (2, 4u), (1, 7u) }, Filters(file, channel));
        }

        [Fact]
        public void McRackRecording_GoesToH5AsExportFileRackExportsIt()
        {
            var mcd = new McdTestFile(new DateTime(2024, 3, 5), new DateTime(2024, 3, 5, 0, 0, 1), 60);
            mcd.Add("STREAM", "elec0001", "Electrode Raw Data 1", 1000, "1E-07", 32768, 16);
            mcd.Add("CHANNEL", 0, 0, "E0");
            mcd.Add("CHANNEL", 2, 1, "E1");
            // The chunk's values are used below: the expected Channel_2 data (2, 103) equals the
            // chunk values 32770 and 32871 minus 32768.
            mcd.Add("CHUNK", 0, 32768, 32770, 32700, 32871);
            mcd.Add("STREAM", "trig0001", "Trigger 1", 1000, 1, 0, 16);
            mcd.Add("CHANNEL", 0, 0, "Manual Trigger");
            mcd.Add("TRIGGER", 1000, 1, 2, 1);
            mcd.Add("TRIGGER", 3000, 2, 5, 0);

            // as DataManagerViewModel.ExportFile_Rack
            var (fileHandler, info) = mcd.Open(dir);
            string file = Path.Combine(dir, "rack.h5");

            // Passing isFromRack as false matches the call ExportFile_Rack makes, which is noted
            // above.
            var (result, _) = ExportH5(fileHandler, file, Factory(5, false, false), ExportTestData.Infos(info.StreamIDs), false);

            Assert.True(result.IsOK(), result.Message);
            using (Hdf5File h5 = OpenH5(file))
            {
                Assert.Equal(("MC_Rack", "Multi Channel DataManager"), ((string)h5.Attributes["SourceProgramName"].Value, (string)h5.Attributes["ProgramName"].Value));
                Dictionary<Guid, Hdf5Group> streams = Streams(h5);
                Hdf5Group electrode = streams[info.StreamIDs.Single(s => s.SpecificType == EnStreamSpecificType.ElectrodeRawData).Guid];
                Assert.Equal(new[] { 2, 103 }, Read<int>(electrode, "Channel_2"));
                Hdf5Group trigger = streams[info.StreamIDs.Single(s => s.SpecificType == EnStreamSpecificType.InfoAsyncEvents).Guid];
                // Each trigger becomes a (time, 0) pair, at 1000 and at 3000.
                Assert.Equal(new[] { 1000L, 0, 3000, 0 }, Read<long>(trigger, "Event_0"));
            }
            // With both filters disabled, the dataset is written with an empty filter pipeline.
            Assert.Empty(Filters(file, "/Recording_0/Stream_0/Channel_0"));
            // a file that can't be created throws what ExportFile_Rack catches
            Assert.Throws<HDF5DotNet.H5FcreateException>(() => ExportH5(fileHandler, Path.Combine(dir, "missing", "rack.h5"), Factory(5, false, false), new ExportSettingsInfos(), false));
        }

        [Fact]
        public void Averages_GoToH5AndCsvWithMeanStdDevAndRange()
        {
            Guid averages = Guid.NewGuid();
            string path = Path.Combine(dir, "plate.mwd");
            var writer = new Writer { Magic = "MULTIWELL" };
            writer.Open(path);
            writer.WriteFileHdr(new FileHeader { ProgramName = "Multiwell-Screen", ProgramVersion = "1.5.0" });
            var header = new RecordingHeader { Duration = 2000 };
            header.AddSegmentStream(averages, Guid.Empty, enSegmentSubType.Average, "Averages");
            header.AddSegmentStreamEntity(averages, new InfoSegment { ID = 3, Label = "A1" });
            // Segment 4 gets no data block, so its dataset must come out empty.
            header.AddSegmentStreamEntity(averages, new InfoSegment { ID = 4, Label = "A2" }); // without averages
            writer.WriteRecordingHdr(header);
            // The block is for segment 3 at time 1000 with length 500. That gives the timestamps
            // 1000 and 1500 checked below and the From/To columns in the CSV. The first sample
            // series is the mean and the second is the standard deviation.
            writer.WriteBlock(averages, 3, 1000, 500, body =>
            {
                body.Write(12);
                Writer.WriteSamples(body, new[] { 1, 2 });
                Writer.WriteSamples(body, new[] { 3, 4 });
            });
            writer.FinishRecording(2000);
            writer.Close();
            var rawFile = new Reader();
            rawFile.FileOpen(path);
            var infos = ExportTestData.Infos(new[] { new StreamID(EnStreamType.Average, EnStreamSpecificType.AverageSegment, "Averages") { Guid = averages } });
            string file = Path.Combine(dir, "plate.h5");

            Assert.True(ExportH5(rawFile, file, Factory(5, true, true), infos, false).Item1.IsOK());
            // The same open reader feeds both exports, one after the other.
            new ASCIIRawDataFile(Path.Combine(dir, "plate.csv")).ConvertData(rawFile, new AdditionalConversionInfo(), infos);

            using (Hdf5File h5 = OpenH5(file))
            {
                Hdf5Group group = Streams(h5)[averages];
                // The mean (1, 2) followed by the standard deviation (3, 4) must read back as 1 to
                // 4.
                Assert.Equal(new[] { 1, 2, 3, 4 }, Read<int>(group, "Average_3").Concat(Read<int>(group, "Average_3_StdDev")));
                Assert.Equal(new[] { 1000L, 1500 }, Read<long>(group, "Average_3_TimeStamps"));
                Assert.Empty(Read<int>(group, "Average_4"));
            }
            // The CSV file name is the base name plus "_" plus the stream label. Only the mean
            // goes into the row, and segment 4, which has no data, adds no row.
            Assert.Equal(new[] { "From [µs],To [µs],Segment,Mean", "1000,1500,A1,1,2" }, File.ReadAllLines(Path.Combine(dir, "plate_Averages.csv")));
        }

        [Fact]
        public async Task CmosMeaRecording_FramesGoToCmcrH5AndCsv()
        {
            var (path, stream) = ExportTestData.WriteCmosMeaRecording(dir);
            var rawFile = new Reader();
            rawFile.FileOpen(path);
            var conversionInfo = new AdditionalConversionInfo { DefaultAdcBits = 16 };
            // The sample index varies slowest, then the column, then the row: 4 × 3 × 2 = 24
            // values.
            int[] expected = (from s in Enumerable.Range(0, 4) from col in Enumerable.Range(0, 3) from row in Enumerable.Range(0, 2) select ExportTestData.FrameValue(s, col, row)).ToArray();

            // HDF5New (.cmcr), read back with Branelor.Hdf5.FileIO's Reader
            string cmcr = Path.Combine(dir, "cmos.cmcr");
            new H5RawDataFileNew(cmcr, Factory(5, true, true).GetConfiguredH5FilterPipeline()).ConvertData(rawFile, conversionInfo);
            var reader = new Branelor.Hdf5.FileIO.Reader();
            Assert.True(reader.Open(cmcr));
            Assert.Equal(("CMOS-MEA-Control", "CMOS-MEA5000"), (reader.File.Meta.ProgramName, reader.File.LabBook.MeaName));
            DataBlock<short> block = await reader.ReadSensorDataAsync<short>(stream, 0, 1, new Frame(0, 0, 2, 1));
            // Sensor data read back from .cmcr must equal the same frame values, narrowed to
            // short.
            Assert.Equal(expected.Select(v => (short)v), block.Data);
            // The dimensions are samples × columns × rows, matching the order used to build
            // expected.
            Assert.Equal(new[] { 4, 3, 2 }, block.Dims);
            reader.Close();

            // HDF5 (.h5): samples x columns x rows; LoadNcdFile_CmosMea names frame streams electrode raw data
            var infos = ExportTestData.Infos(new[] { new StreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "Electrode Raw Data") { Guid = stream } });
            string h5File = Path.Combine(dir, "cmos.h5");
            // An empty filter dictionary writes the .h5 datasets without compression.
            using (var h5 = new H5RawDataFile(h5File, new Dictionary<Filter.TypeId, Filter>(), new H5RawDataFile.MetaData("DM", "1")))
            {
                h5.ConvertData(rawFile, conversionInfo, infos, isFromRack: false, dataManagerDataFileSoftwareVersion: "2.5.0");
            }
            using (Hdf5File h5 = OpenH5(h5File))
            {
                Assert.Equal(expected, Read<int>(Streams(h5)[stream], "Frame_0"));
            }

            // ASCII: a column per sensor
            Assert.Empty(new ASCIIRawDataFile(Path.Combine(dir, "cmos.csv")).ConvertData(rawFile, conversionInfo, infos));
            string[] csv = File.ReadAllLines(Path.Combine(dir, "cmos_Sensor Data.csv"));
            // The column headers give each sensor as (column/row), in the same column-then-row
            // order as expected.
            Assert.Equal("Time [µs],Sensors (0/0) [nV],Sensors (0/1) [nV],Sensors (1/0) [nV],Sensors (1/1) [nV],Sensors (2/0) [nV],Sensors (2/1) [nV]", csv[0]);
            // csv[4] is the fourth data row, which is sample 3. Each sample has 6 values, so
            // Skip(18) leaves exactly that sample's values, and its time is 3 × FrameTick.
            Assert.Equal(string.Join(",", new[] { 3 * ExportTestData.FrameTick }.Concat(expected.Skip(18).Select(v => (long)v))), csv[4]);
        }

        [Fact]
        public void ExperimenterRecording_SelectedStreamsGoToCsvFiles()
        {
            ExportTestData.Recording r = ExportTestData.WriteExperimenterRecording(dir);
            // Four streams are selected, so the analog stream must produce no CSV.
            var selected = r.StreamIDs.Where(s => s.Guid == r.Electrode || s.Guid == r.Events || s.Guid == r.Spikes || s.Guid == r.SpikeTimes);
            var rawFileReader = new Reader();
            rawFileReader.FileOpen(r.Path);

            var messages = new ASCIIRawDataFile(Path.Combine(dir, "out.csv")).ConvertData(rawFileReader, new AdditionalConversionInfo { DefaultAdcBits = 24 }, ExportTestData.Infos(selected));

            Assert.Empty(messages);
            // Each stream gets its own file named after its label. Sorting with an ordinal
            // comparer makes the comparison independent of culture.
            Assert.Equal(new[] { "out_Digital Events.csv", "out_Electrode Raw Data.csv", "out_Spike Cutouts.csv", "out_Spike Timestamps.csv" },
                Directory.GetFiles(dir, "out_*.csv").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            string[] electrode = File.ReadAllLines(Path.Combine(dir, "out_Electrode Raw Data.csv"));
            Assert.Equal("Time [µs],E1 [nV],E2 [nV],E3 [nV]", electrode[0]);
            // Row i holds time i × ElectrodeTick followed by the three channel values.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => $"{i * ExportTestData.ElectrodeTick},{ExportTestData.ElectrodeValue(1, i)},{ExportTestData.ElectrodeValue(2, i)},{ExportTestData.ElectrodeValue(3, i)}"), electrode.Skip(1));
            Assert.Equal(ExportTestData.EventTimes.Select(t => $"{t},50,Trigger"), File.ReadAllLines(Path.Combine(dir, "out_Digital Events.csv")).Skip(1));
            // Index 2 is the second cutout row after the header line. It holds the second spike
            // time, the channel label and the five samples.
            Assert.Equal($"{ExportTestData.SpikeTimes[1]},E1,1,11,21,11,1", File.ReadAllLines(Path.Combine(dir, "out_Spike Cutouts.csv"))[2]);
            Assert.Equal(ExportTestData.SpikeTimes.Select(t => $"{t},E1"), File.ReadAllLines(Path.Combine(dir, "out_Spike Timestamps.csv")).Skip(1));
        }

        [Fact]
        public void SettingsDialog_GzipOffTakesShufflingAlongAndCancelRestoresTheClone()
        {
            // as SetSettingsExecute: clone, let the dialog change the factory, restore the clone on cancel
            FilterPipelineFactory factory = Factory(7, true, true);
            FilterPipelineFactory oldFactory = ObjectCloner.Clone(factory);
            var gzip = (GzipFilter)factory.GetH5Filter(Filter.TypeId.Gzip);
            gzip.CompressionLevel = 10;
            Assert.Equal(7, gzip.CompressionLevel);

            // Disabling gzip also turns shuffle off and blocks it from being enabled, which leaves
            // the pipeline empty. Enabling gzip again brings shuffle back on.
            Assert.True(factory.DisableFilter(Filter.TypeId.Gzip));

            Assert.False(factory.IsFilterEnabled(Filter.TypeId.Shuffle) || factory.CanEnableFilter(Filter.TypeId.Shuffle));
            Assert.Empty(factory.GetConfiguredH5FilterPipeline());
            Assert.True(oldFactory.IsFilterEnabled(Filter.TypeId.GZIP) && oldFactory.IsFilterEnabled(Filter.TypeId.SHUFFLING));
            Assert.True(factory.EnableFilter(Filter.TypeId.GZip));
            Assert.True(factory.IsFilterEnabled(Filter.TypeId.Shuffling));
        }
    }
}
