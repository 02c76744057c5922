/*
 * Exports recordings of three file formats to SON64 files with CED64RawDataFile.ConvertData and
 * checks the written channels by parsing the output back. Each test writes its input into a
 * temporary folder made per test instance and removed in Dispose. It then opens a reader on that
 * input and converts the streams listed by ExportTestData.Infos. ReadSon turns the output into
 * SonChannel records holding kind, title, units, divisor, scale and timed data. Integer samples
 * are already scaled back to units, so the asserts compare physical values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Branelor.DataInterface;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using BranelorDataTools.CED;
using BranelorDataTools.Utilities;
using NorneMex.Core.Streams;
using Xunit;

namespace DataManager.Tests
{
    public class ExportCedTests : IDisposable
    {
        /// <summary>
        /// A fresh, uniquely named temporary directory per test instance, so tests do not see each
        /// other's files.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ced_" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Deletes the directory together with everything the test wrote into it.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>A channel of a file in the SON64 stand-in's layout: its definition and data (time, values in units).</summary>
        private class SonChannel
        {
            /// <summary>
            /// Kind is the wave type from a WAVECHAN line, or the line's tag for mark, event and
            /// marker channels; Channel and the asserts select channels by Kind and Title.
            /// </summary>
            public string Kind, Title, Units;
            /// <summary>
            /// Divide is the channel's sample interval in time base units, the 1E-06 that ReadSon
            /// checks.
            /// </summary>
            public long Divide;
            /// <summary>
            /// Points and Pre are the samples per extended mark and the samples before its time,
            /// taken from an EXTMARKCHAN line.
            /// </summary>
            public int Points, Pre;
            public double Scale;
            /// <summary>
            /// One entry per block or mark, holding its start time and values; events get an empty
            /// value array.
            /// </summary>
            public List<(long Time, double[] Values)> Data = new List<(long, double[])>();
        }

        /// <summary>Reads the stand-in's layout (stubs/SON64/SonFile.cs): its first line and its channels.</summary>
        private static (string Head, List<SonChannel> Channels) ReadSon(string path)
        {
            string[][] lines = File.ReadAllLines(path).Select(line => line.Split('\t')).ToArray();
            Assert.Equal(new[] { "TIMEBASE", "1E-06" }, lines[1]);
            // A sorted dictionary keyed by channel number makes the returned list follow channel
            // numbers, whatever order the lines come in.
            var channels = new SortedDictionary<int, SonChannel>();
            foreach (string[] f in lines.Skip(2))
            {
                int chan = int.Parse(f[1]);
                // The first line naming a channel creates its record; later lines add to the same
                // record.
                SonChannel c = channels.TryGetValue(chan, out var known) ? known : channels[chan] = new SonChannel();
                // Parses the fields from the given position with the invariant culture, so dots
                // are read as decimal separators.
                double[] Numbers(int from) => f.Skip(from).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                switch (f[0])
                {
                    // For a wave channel, field 2 is the divisor and field 3 the wave kind, such
                    // as RealWave or Adc.
                    case "WAVECHAN": (c.Kind, c.Divide) = (f[3], long.Parse(f[2])); break;
                    // For extended marks the kind is the tag itself; field 3 is the point count
                    // and field 5 the pre count.
                    case "EXTMARKCHAN": (c.Kind, c.Divide, c.Points, c.Pre) = (f[0], long.Parse(f[2]), int.Parse(f[3]), int.Parse(f[5])); break;
                    case "EVENTCHAN": case "MARKERCHAN": c.Kind = f[0]; break;
                    case "TITLE": c.Title = f[2]; break;
                    case "UNITS": c.Units = f[2]; break;
                    case "SCALE": c.Scale = double.Parse(f[2], CultureInfo.InvariantCulture); break;
                    // An EVENTS line lists times only, and each time becomes an entry with no
                    // values.
                    case "EVENTS": c.Data.AddRange(Numbers(2).Select(time => ((long)time, new double[0]))); break;
                    case "MARKER": c.Data.Add((long.Parse(f[2]), Numbers(3))); break;
                    // Any other tag is a data line with its time in field 2 and samples after it;
                    // RealWave samples stay as written, others are multiplied by Scale / 6553.6,
                    // so a scale of 1E5 * 6553.6 turns AD value 2 into 2E5.
                    default: c.Data.Add((long.Parse(f[2]), Numbers(3).Select(v => c.Kind == "RealWave" ? v : v * (c.Scale / 6553.6)).ToArray())); break;
                }
            }
            return (string.Join(" ", lines[0]), channels.Values.ToList());
        }

        /// <summary>
        /// Single demands exactly one channel with that kind and title, so a duplicate or missing
        /// channel fails the test.
        /// </summary>
        private static SonChannel Channel(List<SonChannel> channels, string kind, string title) => channels.Single(c => c.Kind == kind && c.Title == title);

        [Fact]
        public void CedExport_Experimenter_WritesEveryStreamKindAsItsChannel()
        {
            ExportTestData.Recording r = ExportTestData.WriteExperimenterRecording(dir);
            IRawDataReader rawFileReader = new Reader();
            rawFileReader.FileOpen(r.Path);
            var ced64File = new CED64RawDataFile(Path.Combine(dir, "recording.smrx"));
            // DefaultAdcBits 24 applies to channels that do not name their own ADC bits.
            var cedResult = ced64File.ConvertData(rawFileReader, new AdditionalConversionInfo { DefaultAdcBits = 24 }, ExportTestData.Infos(r.StreamIDs));
            rawFileReader.FileClose();

            Assert.True(cedResult.IsOK(), cedResult.Message);
            var (head, channels) = ReadSon(Path.Combine(dir, "recording.smrx"));
            Assert.Equal("SON64 64 8", head);
            Assert.Equal(8, channels.Count);
            // 24-bit channels: RealWave in units (conversion factor 1, nV)
            SonChannel e2 = Channel(channels, "RealWave", "E2"), a1 = Channel(channels, "RealWave", "A1");
            Assert.Equal((ExportTestData.ElectrodeTick, "nV"), (e2.Divide, e2.Units));
            // The ten electrode samples arrive as one block starting at time 0.
            Assert.Equal(0, e2.Data.Single().Time);
            Assert.Equal(Enumerable.Range(0, 10).Select(i => (double)ExportTestData.ElectrodeValue(2, i)), e2.Data.Single().Values);
            // The analog stream's divisor is ten electrode ticks, so it has one sample for every
            // ten electrode samples.
            Assert.Equal(10 * ExportTestData.ElectrodeTick, a1.Divide);
            Assert.Equal(Enumerable.Range(0, 5).Select(i => (double)ExportTestData.AnalogValue(i)), a1.Data.Single().Values);
            // spike cutouts: marks start PreInterval (200 µs = 2 samples) before the spike
            SonChannel spikes = Channel(channels, "EXTMARKCHAN", "E1");
            Assert.Equal((ExportTestData.ElectrodeTick, 5, 2), (spikes.Divide, spikes.Points, spikes.Pre));
            Assert.Equal(ExportTestData.SpikeTimes.Select(t => t - 200), spikes.Data.Select(d => d.Time));
            Assert.Equal(new double[] { 1, 11, 21, 11, 1 }, spikes.Data[1].Values);
            // The same spikes also appear as a plain event channel holding only the spike times.
            Assert.Equal(ExportTestData.SpikeTimes, Channel(channels, "EVENTCHAN", "E1").Data.Select(d => d.Time));
            // Each trigger event becomes a marker at its time with code 0.
            Assert.Equal(ExportTestData.EventTimes.Select(t => (t, 0.0)), Channel(channels, "MARKERCHAN", "Trigger").Data.Select(d => (d.Time, d.Values[0])));
        }

        [Fact]
        public void CedExport_McRack_16BitChannelsAreScaledAdcChannels()
        {
            // The HWID, STREAM, CHANNEL, CHUNK, SPIKE and TRIGGER entries describe a McRack file
            // line by line; Open writes it into dir and returns a handler and its stream info.
            var mcd = new McdTestFile(new DateTime(2024, 3, 5), new DateTime(2024, 3, 5, 0, 0, 1), 61);
            mcd.Add("HWID", 62, "DigitalTrigger", 0);
            // The electrode stream has 1E-07 V per AD unit, an AD zero of 32768 and 16 bits, which
            // the sample asserts below depend on.
            mcd.Add("STREAM", "elec0001", "Electrode Raw Data 1", 1000, "1E-07", 32768, 16);
            mcd.Add("CHANNEL", 0, 0, "E0");
            mcd.Add("CHANNEL", 2, 1, "E1");
            // Samples are interleaved across the two channels: E0 gets 32768 and 32700, E1 gets
            // 32770 and 32871.
            mcd.Add("CHUNK", 0, 32768, 32770, 32700, 32871);
            mcd.Add("STREAM", "digi0001", "Digital Data", 1000, 1, 0, 16);
            mcd.Add("CHANNEL", 62, 0, "D1");
            mcd.Add("CHUNK", 0, 0, 3);
            mcd.Add("STREAM", "spks0001", "Spikes 1", 1000, "1E-07", 32768, 16);
            mcd.Add("SPIKEINFO", 1000, 2000);
            mcd.Add("CHANNEL", 2, 1, "E1");
            mcd.Add("SPIKE", 1500, 1, 32768, 32700, 32790);
            mcd.Add("STREAM", "trig0001", "Trigger 1", 1000, 1, 0, 16);
            mcd.Add("CHANNEL", 0, 0, "Manual Trigger");
            mcd.Add("TRIGGER", 1000, 1, 2, 1);
            mcd.Add("TRIGGER", 3000, 2, 5, 0);

            // as DataManagerViewModel.ExportFile_Rack
            var (fileHandler, info) = mcd.Open(dir);
            var ced64File = new CED64RawDataFile(Path.Combine(dir, "rack.smr"));
            // DefaultAdcBits 16 matches the 16-bit streams, which the asserts then expect as
            // scaled Adc channels.
            var cedResult = ced64File.ConvertData(fileHandler, new AdditionalConversionInfo { DefaultAdcBits = 16 }, ExportTestData.Infos(info.StreamIDs));

            Assert.True(cedResult.IsOK(), cedResult.Message);
            var (head, channels) = ReadSon(Path.Combine(dir, "rack.smr"));
            // The head for the .smr target starts with SON64 32, where the .smrx export wrote
            // SON64 64.
            Assert.StartsWith("SON64 32", head);
            // 1E-07 V per AD unit = 1E+05 pV: 16-bit samples scaled; channels in the stream's order
            SonChannel e1 = channels.Where(c => c.Kind == "Adc").ElementAt(1);
            Assert.Equal((1000L, "pV", 1e5 * 6553.6), (e1.Divide, e1.Units, e1.Scale));
            // 32770 - 32768 = 2 and 32871 - 32768 = 103 AD units, times 1E5 pV, give 2E5 and
            // 103E5.
            Assert.Equal(new[] { 2e5, 103e5 }, e1.Data.Single().Values.Select(v => Math.Round(v)));
            // digital data have no conversion factor: their words as they are
            Assert.Equal(new[] { 0.0, 3.0 }, channels.Where(c => c.Kind == "Adc").ElementAt(2).Data.Single().Values);
            SonChannel spikes = channels.Single(c => c.Kind == "EXTMARKCHAN");
            // A pre interval of 1000 in 1E-06 units with a divisor of 1000 is one sample, so the
            // mark starts at 1500 - 1000 = 500.
            Assert.Equal((500L, 1), (spikes.Data.Single().Time, spikes.Pre));
            // Samples 32768, 32700 and 32790 minus the AD zero give 0, -68 and 22 units, that is
            // 0, -68E5 and 22E5 pV.
            Assert.Equal(new[] { 0, -68e5, 22e5 }, spikes.Data.Single().Values.Select(v => Math.Round(v)));
            // The trigger lines at 1000 and 3000 become markers whose codes match each line's last
            // field, 1 and 0.
            Assert.Equal(new[] { (1000L, 1.0), (3000L, 0.0) }, channels.Single(c => c.Kind == "MARKERCHAN" && c.Title.StartsWith("trig0001")).Data.Select(d => (d.Time, d.Values[0])));
        }

        [Fact]
        public void CedExport_Multiwell_JoinsRecordingsFitsWideSpikesAndNamesAverages()
        {
            Guid electrode = Guid.NewGuid(), spikes = Guid.NewGuid(), averages = Guid.NewGuid();
            string path = Path.Combine(dir, "plate.mwd");
            var writer = new Writer { Magic = "MULTIWELL" };
            writer.Open(path);
            writer.WriteFileHdr(new FileHeader { MeaName = "24W300/30G-288", ProgramName = "Multiwell-Screen", ProgramVersion = "1.5.0" });
            // Two recordings with the same streams, starting at 0 and 1000 and lasting 500 each,
            // go into one file; the export joins them into one channel per stream.
            for (int recording = 0; recording < 2; recording++)
            {
                var header = new RecordingHeader { RecordingID = recording, TimeStamp = recording * 1000, Duration = 500 };
                header.AddAnalogStream(electrode, Guid.Empty, enAnalogSubType.Electrode, "Electrode Raw Data");
                var channel = new InfoChannel { ID = 7, Label = "A1_12", Tick = 50, ADZero = 100, ConversionFactor = 3, Unit = new Unit(enUnit.V, -6) };
                header.AddAnalogStreamChannel(electrode, channel);
                header.AddSegmentStream(spikes, electrode, enSegmentSubType.Spikes, "Spikes");
                header.AddSegmentStreamEntity(spikes, new InfoSegment { ID = 7, Label = "A1_12", SourceChannels = { [7] = channel } });
                // This averages stream gets no entity and no data, and the export names it in its
                // failure message.
                header.AddSegmentStream(averages, electrode, enSegmentSubType.Averages, "Averages");
                writer.WriteRecordingHdr(header);
                // Raw samples 100 + recording, 90 and 130 with ADZero 100 become 0 or 1, -10 and
                // 30 units, each times 3 µV.
                writer.WriteAnalog(electrode, 7, recording * 1000, new[] { 100 + recording, 90, 130 });
                writer.WriteBlock(spikes, 7, recording * 1000 + 60, 0, body =>
                {
                    body.Write(1);
                    body.Write(7);
                    // The samples minus ADZero 100 are 100000, -70000 and 4 units, and times 3 µV
                    // give 300000, -210000 and 12.
                    Writer.WriteSamples(body, new[] { 100100, -69900, 104 });
                });
                writer.FinishRecording(500);
            }
            writer.Close();
            var streamIDs = new List<StreamID>
            {
                new StreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "Electrode Raw Data") { Guid = electrode },
                new StreamID(EnStreamType.Spikes, EnStreamSpecificType.Spike, "Spikes") { Guid = spikes },
                new StreamID(EnStreamType.Average, EnStreamSpecificType.AverageSegment, "Averages") { Guid = averages },
            };

            // as DataManagerViewModel.ExportMultiwellScreenFile
            Reader rawFile = new Reader();
            rawFile.FileOpen(path);
            var ced64File = new CED64RawDataFile(Path.Combine(dir, "plate.smrx"));
            var result = ced64File.ConvertData(rawFile, new AdditionalConversionInfo { DefaultAdcBits = 24 }, ExportTestData.Infos(streamIDs));
            rawFile.FileClose();

            // The conversion reports failure naming the Averages stream, while the other two
            // streams are still written.
            Assert.Equal((false, "Averages"), (result.IsOK(), result.Message));
            // the channel doesn't name its ADC bits: the default (24) makes it RealWave; (sample - ADZero) * 3 µV
            List<SonChannel> channels = ReadSon(Path.Combine(dir, "plate.smrx")).Channels;
            Assert.Equal(2, channels.Count);
            SonChannel wave = Channel(channels, "RealWave", "A1_12");
            Assert.Equal(("µV", 50L), (wave.Units, wave.Divide));
            Assert.Equal(new[] { 0L, 1000L }, wave.Data.Select(d => d.Time));
            // The joined blocks start with (100 - 100) * 3 = 0 and (101 - 100) * 3 = 3.
            Assert.Equal(new double[] { 0, -30, 90, 3, -30, 90 }, wave.Data.SelectMany(d => d.Values));
            // cutouts wider than 16 bits (100000 needs 18 with sign) are shifted right by 2 and scaled back
            SonChannel marks = Channel(channels, "EXTMARKCHAN", "A1_12");
            Assert.Equal(new[] { 60L, 1060L }, marks.Data.Select(d => d.Time));
            // Shifting right by 2 and scaling by 4 restores 100000, -70000 and 4 exactly, since
            // each is divisible by 4; times 3 µV yields the listed values.
            Assert.Equal(new double[] { 300000, -210000, 12 }, marks.Data[1].Values.Select(v => Math.Round(v)));
        }
    }
}
