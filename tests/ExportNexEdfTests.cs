/*
 * Tests NEX and EDF+/BDF+ exports by writing source recordings, converting them, and parsing the
 * output with the small readers ReadNex and ReadEdf, which follow the public file layouts. Sources
 * are ExportTestData experimenter recordings, a two-recording file written with Writer, and an
 * McdTestFile. The tests compare header fields, scaled sample values, time stamps and annotation
 * text. The Edf record looks up signals by label and turns digital samples into physical values
 * using each signal's ranges. Each test gets its own temporary directory, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Branelor.DataInterface;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using BranelorDataTools.EdfBdf;
using BranelorDataTools.Nex;
using BranelorDataTools.Utilities;
using NorneMex.Core.Streams;
using Xunit;

namespace DataManager.Tests
{
    public class ExportNexEdfTests : IDisposable
    {
        /// <summary>
        /// The "N" format makes the directory name unique without hyphens, one per test instance.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexedf_" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// This serves as the recorder start. The EDF header date 03.02.21 and time 04.05.06 are
        /// checked against it.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2021, 2, 3, 4, 5, 6);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>A variable of a .nex file: header fields and data (time stamps in ticks, fragment indexes, 16-bit values).</summary>
        private record NexVar(int Type, string Name, int[] Times, int[] Indexes, short[] Values, double WFrequency, double ADtoMV, int Points, double Pre);

        /// <summary>Reads a .nex file (NeuroExplorer's public layout): time stamp frequency and variables.</summary>
        private static (double Frequency, List<NexVar> Vars) ReadNex(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            // The magic and version are checked first, so a wrong file fails before any field is
            // parsed.
            Assert.Equal(("NEX1", 106), (Encoding.ASCII.GetString(r.ReadBytes(4)), r.ReadInt32()));
            // Only the time stamp frequency and the variable count are kept. The skipped byte runs
            // are header fields the tests do not check.
            r.ReadBytes(256);
            double frequency = r.ReadDouble();
            r.ReadBytes(8);
            int count = r.ReadInt32();
            r.ReadBytes(260);
            // All variable headers come one after another before any data. Each is read to its
            // full length so the next one starts in the right place.
            var heads = Enumerable.Range(0, count).Select(_ =>
            {
                int type = r.ReadInt32(), version = r.ReadInt32();
                string name = Encoding.ASCII.GetString(r.ReadBytes(64)).TrimEnd('\0');
                int offset = r.ReadInt32(), n = r.ReadInt32();
                r.ReadBytes(32);
                double wFrequency = r.ReadDouble(), adToMv = r.ReadDouble();
                int points = r.ReadInt32();
                r.ReadBytes(16);
                double pre = r.ReadDouble();
                r.ReadBytes(52);
                return (type, name, offset, n, wFrequency, adToMv, points, pre);
            }).ToList();
            int[] Ints(int n) => Enumerable.Range(0, n).Select(_ => r.ReadInt32()).ToArray();
            return (frequency, heads.Select(h =>
            {
                // Each variable's data is found by seeking to the offset in its header, so the
                // order of the data in the file does not matter.
                r.BaseStream.Position = h.offset;
                // Type 5 (continuous) holds n fragment time stamps, n fragment indexes and then
                // points values. Type 3 (waveform) holds n waveforms of points values each. Other
                // types hold only time stamps.
                int[] times = Ints(h.n), indexes = Ints(h.type == 5 ? h.n : 0);
                short[] values = Enumerable.Range(0, h.type == 5 ? h.points : h.type == 3 ? h.n * h.points : 0).Select(_ => r.ReadInt16()).ToArray();
                return new NexVar(h.type, h.name, times, indexes, values, h.wFrequency, h.adToMv, h.points, h.pre);
            }).ToList());
        }

        /// <summary>An EDF+/BDF+ file: header, signal fields (label, transducer, dimension, physical min/max, digital min/max,
        /// prefiltering, samples per record), physical samples of each signal over all records, annotation text per record.</summary>
        private record Edf(string Head, string[][] Signals, double[][] Samples, string[] Annotations)
        {
            /// <summary>
            /// Single throws if no signal, or more than one, has the label.
            /// </summary>
            public string[] Signal(string label) => Signals.Single(s => s[0] == label);

            /// <summary>
            /// Samples are indexed in the same order as Signals.
            /// </summary>
            public double[] Of(string label) => Samples[Array.IndexOf(Signals, Signal(label))];

            /// <summary>
            /// Gives physical units per digital step. For example, a physical range of -3276800 to
            /// 3276700 over digital -32768 to 32767 gives a step of 100.
            /// </summary>
            public double Step(string label) => (P(Signal(label)[4]) - P(Signal(label)[3])) / (P(Signal(label)[6]) - P(Signal(label)[5]));
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator whatever the machine's locale.
        /// </summary>
        private static double P(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Reads an EDF+ or BDF+ file (public EDF+ specification; BDF+: 3 bytes a sample).</summary>
        private static Edf ReadEdf(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            string Text(int at, int length) => Encoding.ASCII.GetString(b, at, length).Trim();
            // The signal count and record count come from their fixed header positions. A first
            // byte of 0xFF marks BDF, which uses 3 bytes per sample instead of 2.
            int ns = int.Parse(Text(252, 4)), records = int.Parse(Text(236, 8)), bytes = b[0] == 0xFF ? 3 : 2;
            // The header length field must equal 256 bytes plus 256 for each signal.
            Assert.Equal(256 * (ns + 1), int.Parse(Text(184, 8)));
            // These are the per-signal header field widths in specification order. The tenth,
            // reserved field is not stored (field < 9), but its width still moves at past it.
            int[] widths = { 16, 80, 8, 8, 8, 8, 8, 80, 8, 32 };
            var signals = Enumerable.Range(0, ns).Select(_ => new string[9]).ToArray();
            int at = 256;
            // Fields are stored by column: all signal labels first, then all transducers, and so
            // on. When the loop ends, at points to the first data record.
            for (int field = 0; field < widths.Length; at += widths[field++] * ns)
                for (int s = 0; s < ns && field < 9; s++)
                    signals[s][field] = Text(at + s * widths[field], widths[field]);
            var samples = signals.Select(_ => new List<double>()).ToArray();
            var annotations = new string[records];
            // Each record holds every signal's samples in turn, n samples for each signal.
            for (int record = 0; record < records; record++)
                for (int s = 0; s < ns; s++)
                {
                    int n = int.Parse(signals[s][8]);
                    if (signals[s][0].EndsWith(" Annotations"))
                        annotations[record] = Encoding.UTF8.GetString(b, at, n * bytes).TrimEnd('\0');
                    else
                        for (int i = 0; i < n; i++)
                        {
                            // BDF samples are 24-bit little-endian. Casting the top byte to sbyte
                            // carries the sign, so the bytes FF FF FF give -1.
                            int d = bytes == 2 ? BitConverter.ToInt16(b, at + 2 * i) : (b[at + 3 * i] | b[at + 3 * i + 1] << 8 | (sbyte)b[at + 3 * i + 2] << 16);
                            // physical = physMin + (d − digMin) × step. For signal 41 in the
                            // MC_Rack test, d = 2 gives -3276800 + 32770 × 100 = 200.
                            samples[s].Add(P(signals[s][3]) + (d - P(signals[s][5])) * (P(signals[s][4]) - P(signals[s][3])) / (P(signals[s][6]) - P(signals[s][5])));
                        }
                    at += n * bytes;
                }
            // Every byte of the file must be consumed by the header and the records.
            Assert.Equal(b.Length, at);
            return new Edf(Encoding.Latin1.GetString(b, 0, 256), signals, samples.Select(l => l.ToArray()).ToArray(), annotations);
        }

        [Fact]
        public void NexExport_Experimenter_WritesChannelsEventsSpikesAndCutoutsOfTheSelectedStreams()
        {
            var r = ExportTestData.WriteExperimenterRecording(dir);
            var reader = new Reader();
            reader.FileOpen(r.Path);
            using (var nex = new NexRawDataFile(Path.Combine(dir, "recording.nex")))
            {
                // The digital stream is left out, so it must not appear among the variables.
                nex.ConvertData(reader, ExportTestData.Infos(r.StreamIDs.Where(s => s.Guid != r.Digital)));
            }

            var (frequency, vars) = ReadNex(Path.Combine(dir, "recording.nex"));
            // time stamps in electrode ticks (100 µs)
            Assert.Equal(1e6 / ExportTestData.ElectrodeTick, frequency);
            Assert.Equal(new[] { "Electrode Raw Data E1", "Electrode Raw Data E2", "Electrode Raw Data E3", "Analog Data A1", "Digital Events Trigger",
                "Spike Timestamps E1", "Spike Cutouts E1" }, vars.Select(v => v.Name));
            NexVar e2 = vars[1], a1 = vars[3];
            // Each continuous channel is a single fragment starting at time 0 and sample index 0.
            Assert.Equal((5, 1e4, 0, 0), (e2.Type, e2.WFrequency, e2.Times.Single(), e2.Indexes.Single()));
            // 1 nV per AD unit: mV = value * 1e-6
            Assert.Equal(Enumerable.Range(0, 10).Select(i => (double)ExportTestData.ElectrodeValue(2, i)), e2.Values.Select(v => Math.Round(v * e2.ADtoMV * 1e6, 6)));
            Assert.Equal(1e3, a1.WFrequency);
            Assert.Equal(Enumerable.Range(0, 5).Select(i => (double)ExportTestData.AnalogValue(i)), a1.Values.Select(v => Math.Round(v * a1.ADtoMV * 1e6, 6)));
            Assert.Equal((1, 0), (vars[4].Type, vars[5].Type));
            // Times in µs are divided by the 100 µs tick to get NEX time stamps.
            Assert.Equal(ExportTestData.EventTimes.Select(t => (int)(t / 100)), vars[4].Times);
            Assert.Equal(ExportTestData.SpikeTimes.Select(t => (int)(t / 100)), vars[5].Times);
            NexVar cutouts = vars[6];
            // A cutout has 5 points, 200 µs of pre-trigger time given in seconds, and the
            // electrode sampling rate.
            Assert.Equal((3, 5, 200e-6, 1e4), (cutouts.Type, cutouts.Points, cutouts.Pre, cutouts.WFrequency));
            Assert.Equal(ExportTestData.SpikeTimes.Select(t => (int)(t / 100)), cutouts.Times);
            Assert.Equal(new short[] { 0, 10, 20, 10, 0, 1, 11, 21, 11, 1 }, cutouts.Values);
        }

        [Theory]
        [InlineData(EdfBdfExportType.Edf, "0       ", "EDF")]
        [InlineData(EdfBdfExportType.Bdf, "\u00ffBIOSEMI", "BDF")]
        public void EdfBdfExport_Experimenter_WritesHeaderSignalsSamplesAndEventAnnotations(EdfBdfExportType type, string version, string name)
        {
            var r = ExportTestData.WriteExperimenterRecording(dir);
            var reader = new Reader();
            reader.FileOpen(r.Path);
            var selected = r.StreamIDs.Where(s => s.Guid != r.Digital && s.Guid != r.SpikeTimes).ToList();
            var result = new EdfBdfRawDataFile(type, Path.Combine(dir, "recording.edf"), Start)
                .ConvertData(true, r.StreamIDs, reader, new AdditionalConversionInfo { DefaultAdcBits = 24 }, ExportTestData.Infos(selected));

            // Spike cutouts are in the selection, so the result reports an error. The file is
            // still written and is read below.
            Assert.Equal((false, name + "+ holds no Spike Cutouts"), (result.IsOK(), result.Message));
            Edf edf = ReadEdf(Path.Combine(dir, "recording.edf"));
            Assert.Equal(version, edf.Head[..8]);
            // The header holds the recording field, start date, start time, the reserved field
            // marking a continuous file, one record, a record duration of 1 s, and 5 signals: E1,
            // E2, E3, A1 and annotations.
            Assert.Equal(("Startdate 03-FEB-2021 X X X", "03.02.21", "04.05.06", name + "+C", "1", "1", "5"),
                (edf.Head.Substring(88, 80).Trim(), edf.Head.Substring(168, 8), edf.Head.Substring(176, 8), edf.Head.Substring(192, 44).Trim(),
                 edf.Head.Substring(236, 8).Trim(), edf.Head.Substring(244, 8).Trim(), edf.Head.Substring(252, 4).Trim()));
            // 24-bit channels of 1 nV: EDF+ keeps 16 bits (256 nV steps), BDF+ all 24
            int bits = type == EdfBdfExportType.Edf ? 16 : 24;
            // The step is 256 nV for EDF (2^8) and 1 nV for BDF.
            double step = Math.Pow(2, 24 - bits);
            // Both types keep the full 24-bit physical minimum of -8388608 nV. The maximum is
            // (2^(bits−1)−1) × step, for example 32767 × 256 for EDF. The record holds 10000
            // samples, which is 1 s at a 100 µs tick.
            Assert.Equal(new[] { "E2", "Electrode Raw Data", "nV", (-8388608).ToString(), (((1 << bits - 1) - 1) * step).ToString(), (-(1 << bits - 1)).ToString(), ((1 << bits - 1) - 1).ToString(), "", "10000" }, edf.Signal("E2"));
            Assert.Equal(step, edf.Step("E2"), 6);
            Assert.All(Enumerable.Range(0, 10), i => Assert.InRange(edf.Of("E2")[i] - ExportTestData.ElectrodeValue(2, i), -step, step));
            // The samples after the 10 recorded ones fill the rest of the one-second record with
            // zeros.
            Assert.All(edf.Of("E2").Skip(10), v => Assert.Equal(0, v));
            Assert.Equal("1000", edf.Signal("A1")[8]);
            Assert.All(Enumerable.Range(0, 5), i => Assert.InRange(edf.Of("A1")[i] - ExportTestData.AnalogValue(i), -step, step));
            Assert.DoesNotContain(edf.Signals, s => s[0] == "D1");
            Assert.Equal(new[] { name + " Annotations", "", "", "-1", "1" }, edf.Signals[^1][..5]);
            // The annotation text starts with the record's time-keeping entry "+0". Each event
            // follows with its onset in seconds (200 µs becomes +0.0002), a 0x15 duration of 50
            // µs, and its label.
            Assert.Equal("+0\u0014\u0014\0+0.0002\u00150.00005\u0014Trigger\u0014\0+0.0006\u00150.00005\u0014Trigger\u0014", edf.Annotations.Single());
        }

        [Fact]
        public void EdfExport_ExperimenterRecordings_StartAtTheirHeaderTimeStampsInDiscontinuousRecords()
        {
            Guid electrode = Guid.NewGuid(), events = Guid.NewGuid();
            string path = Path.Combine(dir, "two.msrd");
            var writer = new Writer { Magic = "MULTI_CHANNEL_SUITE" };
            writer.Open(path);
            writer.WriteFileHdr(new FileHeader { MeaName = "60MEA" });
            for (int recording = 0; recording < 2; recording++)
            {
                // The recordings start 1.5 s and 4 s after the recorder start and each lasts 0.5
                // s.
                long start = recording == 0 ? 1500000 : 4000000;
                var header = new RecordingHeader { RecordingID = recording, TimeStamp = start, Duration = 500000 };
                header.AddAnalogStream(electrode, Guid.Empty, enAnalogSubType.Electrode, "Electrode Raw Data");
                // The channel has a 1 ms tick, an AD zero of 100 and a factor of 3 µV. A stored
                // value of 101 therefore becomes (101 − 100) × 3 = 3 µV.
                header.AddAnalogStreamChannel(electrode, new InfoChannel { ID = 7, Label = "12", Tick = 1000, ADZero = 100, ADCBits = 16, ConversionFactor = 3, Unit = new Unit(enUnit.V, -6) });
                header.AddEventStream(events, Guid.Empty, enEventSubType.DigitalPort, "Digital Events");
                header.AddEventStreamEntity(events, new InfoEvent { ID = 0, Label = "Stim" });
                writer.WriteRecordingHdr(header);
                writer.WriteAnalog(electrode, 7, start, recording == 0 ? new[] { 101, 102, 103 } : new[] { 104, 105 });
                if (recording == 1)
                    writer.WriteBlock(events, 0, 4100000, 0, body => Writer.WriteSamples<int>(body, null));
                writer.FinishRecording(500000);
            }
            writer.Close();
            var streamIDs = new List<StreamID>
            {
                new StreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "Electrode Raw Data") { Guid = electrode },
                new StreamID(EnStreamType.Events, EnStreamSpecificType.DigitalEvent, "Digital Events") { Guid = events },
            };
            var reader = new Reader();
            reader.FileOpen(path);
            var result = new EdfBdfRawDataFile(EdfBdfExportType.Edf, Path.Combine(dir, "two.edf"), Start)
                .ConvertData(true, streamIDs, reader, new AdditionalConversionInfo { DefaultAdcBits = 24 }, ExportTestData.Infos(streamIDs));

            Assert.True(result.IsOK(), result.Message);
            Edf edf = ReadEdf(Path.Combine(dir, "two.edf"));
            // the header starts at the whole second of the first recording (1.5 s after the recorder start); records at 0.5 s and 3 s
            Assert.Equal(("04.05.07", "EDF+D", "2"), (edf.Head.Substring(176, 8), edf.Head.Substring(192, 44).Trim(), edf.Head.Substring(236, 8).Trim()));
            // The physical limits are the digital limits × 3: -32768 × 3 = -98304 and 32767 × 3 =
            // 98301.
            Assert.Equal(new[] { "12", "Electrode Raw Data", "uV", "-98304", "98301", "-32768", "32767", "", "1000" }, edf.Signal("12"));
            // This takes the first four samples of each 1000-sample record. The first record gives
            // 3, 6, 9 and then zero padding; the second gives 12, 15 and then padding.
            Assert.Equal(new double[] { 3, 6, 9, 0, 12, 15, 0 }, edf.Of("12").Where((v, i) => i % 1000 < 4).Select(v => Math.Round(v, 6)).Take(7));
            // Record onsets are relative to the header start: 1.5 − 1 = 0.5 and 4 − 1 = 3. The
            // Stim event at 4.1 s appears as +3.1.
            Assert.Equal(new[] { "+0.5\u0014\u0014", "+3\u0014\u0014\0+3.1\u0014Stim\u0014" }, edf.Annotations);
        }

        [Fact]
        public void NexAndEdfExport_McRack_WriteTheFilesChannelsSpikesAndTriggersFromTheRecorderStart()
        {
            var mcd = new McdTestFile(Start, Start.AddSeconds(1), 60);
            mcd.Add("STREAM", "elec0001", "Electrode Raw Data 1", 1000, "1E-07", 32768, 16);
            mcd.Add("CHANNEL", 0, 0, "E0");
            mcd.Add("CHANNEL", 2, 1, "E1");
            mcd.Add("CHUNK", 0, 32768, 32770, 32700, 32871);
            mcd.Add("STREAM", "spks0001", "Spikes 1", 1000, "1E-07", 32768, 16);
            mcd.Add("SPIKEINFO", 1000, 2000);
            mcd.Add("CHANNEL", 2, 1, "E1");
            mcd.Add("SPIKE", 2000, 1, 32768, 32700, 32790);
            mcd.Add("STREAM", "trig0001", "Trigger 1", 1000, 1, 0, 16);
            mcd.Add("CHANNEL", 0, 0, "Manual Trigger");
            mcd.Add("TRIGGER", 1000, 1, 2, 1);
            mcd.Add("TRIGGER", 3000, 2, 5, 0);

            // as DataManagerViewModel.ExportFile_Rack
            var (fileHandler, info) = mcd.Open(dir);
            var infos = ExportTestData.Infos(info.StreamIDs);
            using (var nex = new NexRawDataFile(Path.Combine(dir, "rack.nex")))
            {
                nex.ConvertData(fileHandler, infos);
            }
            // The EDF start comes from the MC_Rack file's recorder start, so the header time
            // matches Start.
            new EdfBdfRawDataFile(EdfBdfExportType.Edf, Path.Combine(dir, "rack.edf"), info.TimeRecorderStart)
                .ConvertData(false, info.StreamIDs, fileHandler, new AdditionalConversionInfo { DefaultAdcBits = 16 }, infos);

            var (frequency, vars) = ReadNex(Path.Combine(dir, "rack.nex"));
            // A frequency of 1000 means NEX time stamps are in milliseconds.
            Assert.Equal(1000, frequency);
            Assert.Equal(new[] { "5 Electrode Raw Data 21", "5 Electrode Raw Data 41", "1 Electrode Events 0", "0 Spike Timestamps 41", "3 Spike Data 41" },
                vars.Select(v => v.Type + " " + v.Name));
            // 1E-07 V per AD unit = 1E-04 mV; time stamps in ms
            Assert.Equal((2, 103, 1e-4), (vars[1].Values[0], vars[1].Values[1], Math.Round(vars[1].ADtoMV, 12)));
            // The triggers at 1000 and 3000 come out as 1 and 3 in millisecond time stamps.
            Assert.Equal(new[] { 1, 3 }, vars[2].Times);
            Assert.Equal((2, 2, 1e-3), (vars[3].Times.Single(), vars[4].Times.Single(), vars[4].Pre));
            // The spike samples minus 32768 give 0, -68 and 22.
            Assert.Equal(new short[] { 0, -68, 22 }, vars[4].Values);

            Edf edf = ReadEdf(Path.Combine(dir, "rack.edf"));
            Assert.Equal(("04.05.06", "EDF+C"), (edf.Head.Substring(176, 8), edf.Head.Substring(192, 44).Trim()));
            Assert.Equal(new[] { "41", "Electrode Raw Data", "nV", "-3276800", "3276700", "-32768", "32767", "", "1000" }, edf.Signal("41"));
            // With a step of 100 nV, the digital values 2 and 103 become 200 and 10300, followed
            // by zero padding.
            Assert.Equal(new double[] { 200, 10300, 0 }, edf.Of("41").Take(3).Select(v => Math.Round(v, 6)));
            // Triggers become annotations at 1 ms and 3 ms, with no duration field.
            Assert.Equal("+0\u0014\u0014\0+0.001\u0014Electrode Events 0\u0014\0+0.003\u0014Electrode Events 0\u0014", edf.Annotations.Single());
        }
    }
}
