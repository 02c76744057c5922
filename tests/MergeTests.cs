/*
 * Re-enacts a merge of two recordings: it writes two .msrd data files with matching .msrs settings
 * files, opens the first as the base, and writes a new data file under the base's header. Each
 * selected channel's blocks from both inputs are copied under the base's stream GUID, and every
 * input's timestamps are shifted so it begins where the previous one ended. A merged .msrs is then
 * built from the base settings with a new GUID, a summed duration and reset time fields. Both
 * merged files are read back at the end; all times inside the files are microseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Branelor.DataInterface;
using Branelor.DataStream;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using Branelor.RawDataFileIO;
using NorneMex.Core.Data;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;
using Xunit;

namespace DataManager.Tests
{
    /// <summary>The merge command (CmdMerge): BackgroundFileMerger.DoWork's library calls, in its order, with its arguments.</summary>
    public class MergeTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, which Dispose deletes with everything
        /// in it, so runs do not share files.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "merge_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// A fixed start time keeps the expected header date and stop time exact.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 3, 5, 10, 0, 0);

        /// <summary>Writes name.msrd (ExportTestData: electrode channels 1-3, 10 samples at 10 kHz) and name.msrs naming its electrode stream, 1-3 selected.</summary>
        private Guid WriteRecording(string name, DateTime start)
        {
            // The settings file is tied to the data file only through this electrode stream GUID,
            // which is set on the stream settings below.
            Guid stream = ExportTestData.WriteExperimenterRecording(dir, name).Electrode;
            var layout = new MeaLayout();
            layout.Load(Path.Combine(TestPaths.ConfigFiles, "MEA_60MEA200_30.xml"));
            var ssp = new StreamSettingsPersistent(new DataFileInfo { AllInOneFile = true, MeaLayoutElectrode = layout, DateTimeRecorderStart = start, DeviceID = DeviceID.CreateMC_Card("0042") });
            var electrode = new SampledDataStreamSettings(EnStreamType.Electrode, EnStreamSpecificType.Voltage, "Electrode Raw Data", new PortID())
            {
                MeaLayout = layout, ChannelStateMap = new ChannelStateMap(), InfoStream = new InfoStreamAnalog(), PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler()
            };
            electrode.StreamID.Guid = stream;
            // Maps all 60 hardware IDs and selects 1 to 3; the copy loop reads only selected
            // channels, so this decides what gets merged.
            electrode.ChannelStateMap.GenerateMapFromHwIDs(Enumerable.Range(0, 60).ToList(), new List<int> { 1, 2, 3 });
            // The sample rate is what turns a block's sample count into its end time in the copy
            // loop.
            electrode.PhysicalUnitInfoHandler.SetSampleRate(10000);
            ssp.AllSettings.Add(electrode);
            var header = new RecorderSettingsXmlHeader { ProgramName = "Multi Channel Experimenter", ProgramVersion = "2.20.0" };
            // The settings file is a RecorderSettings root holding the header element and the
            // persistent settings element, each parsed from its own XML string.
            new XElement("RecorderSettings", XElement.Parse(YaxSerialization.ToXmlString(header)), XElement.Parse(ssp.ToXmlString())).Save(Path.Combine(dir, name + ".msrs"));
            return stream;
        }

        /// <summary>readSettingsFile; the streams of the kinds merged (mergeStreamTypes).</summary>
        private List<StreamSettings> Open(string name, out StreamSettingsPersistent ssp, out SettingsFileHandler handler)
        {
            // Opens the named settings file and keeps only streams whose (type, specific type)
            // pair is one of the three merged kinds; the final assertion checks that the electrode
            // stream written here is among them.
            Assert.True((handler = new SettingsFileHandler(dir, TestPaths.ConfigFiles)).OpenSettingsFile(name, out ssp, false, out _).IsOK());
            return ssp.AllSettings.Where(s => new[] { (EnStreamType.HardwareThreshold, EnStreamSpecificType.HardwareThreshold),
                (EnStreamType.SoftwareThreshold, EnStreamSpecificType.SoftwareThreshold), (EnStreamType.RawData, EnStreamSpecificType.RawData) }.Contains((s.StreamID.StreamType, s.StreamID.SpecificType))).ToList();
        }

        [Fact]
        public void TwoRecordings_MergeIntoOneWithOffsetTimes()
        {
            // The second recording starts five minutes later, but the merge ignores that gap and
            // places its data right after the first.
            Guid stream0 = WriteRecording("a", Start);
            WriteRecording("b", Start.AddMinutes(5));
            Guid id = Guid.NewGuid();

            // RetrieveInfoFromHighPassSettingsFile, OpenOutputFile (not multi file)
            List<StreamSettings> baseStreams = Open("a", out StreamSettingsPersistent baseSsp, out SettingsFileHandler baseHandler);
            // The base's layout and start time become the merged file header, so the merged file
            // reports the first recording's start.
            MeaLayout meaLayout = StreamSettings.GetMeaLayout(baseSsp.AllSettings);
            DateTime recorderStart = baseSsp.RecorderDataFileSettings.DateTimeRecorderStart;
            RecorderSettingsXmlHeader program = baseHandler.RecorderSettingsHeader;
            var writer = new Writer { Magic = "MULTI_CHANNEL_SUITE" };
            writer.Open(Path.Combine(dir, "Merge_a.msrd"));
            writer.WriteFileHdr(new FileHeader { Date = recorderStart, DateTicks = recorderStart.Ticks, Guid = id, MeaName = meaLayout.MeaName, MeaLayout = meaLayout.MeaID,
                ProgramName = program.ProgramName, ProgramVersion = program.ProgramVersion });
            // Running offset in microseconds: each input's blocks are shifted by the summed span
            // of the inputs before it.
            long total = 0;
            foreach (string name in new[] { "a", "b" })
            {
                var reader = new Reader(); // openInputFiles
                reader.FileOpen(Path.Combine(dir, name + ".msrd"));
                // Positions the reader on every analog stream of every recording before any block
                // is read.
                foreach (int recording in reader.Recordings)
                    foreach (Guid stream in reader.RecordingHdr[recording].AnalogStreams.Keys)
                        reader.SetReaderPosition(recording, stream);
                // Only the first input's recording header is copied, so the merged file holds one
                // recording covering both inputs.
                if (name == "a") // copyRecordingHeader
                {
                    RecordingHeader b = reader.RecordingHdr.Values.First();
                    // The header fields are copied first, then each analog stream is re-added
                    // together with a copy of each of its channels.
                    var copy = new RecordingHeader { RecordingID = b.RecordingID, RecordingType = b.RecordingType, TimeStamp = b.TimeStamp, Duration = b.Duration, Label = b.Label, Comment = b.Comment };
                    foreach (var (key, info) in b.AnalogStreams)
                    {
                        copy.AddAnalogStream(key, info.SourceStream, info.DataSubType, info.Label);
                        foreach (InfoChannel channel in info.Entities)
                            copy.AddAnalogStreamChannel(key, channel.Copy());
                    }
                    writer.WriteRecordingHdr(copy);
                }
                // getSamplingFrequencyDependentChannels, getReferenceStreamIdMapping, copy loop
                long start = long.MinValue, stop = long.MinValue;
                foreach (SampledDataStreamSettings s in Open(name, out _, out _))
                {
                    // Blocks of any input are written under the base stream of the same kind, so
                    // the second input's stream lands in the first one's stream.
                    Guid target = baseStreams.First(w => w.StreamID.StreamType == s.StreamID.StreamType && w.StreamID.SpecificType == s.StreamID.SpecificType).StreamID.Guid;
                    foreach (int channel in s.MeaLayout.GetHardwareIDsForArray(0).Where(hw => s.ChannelStateMap.ChannelIDs[hw] == ChannelStateMap.EnChannelState.Selected))
                    {
                        DataChunk<int> block;
                        do
                        {
                            // On a null block, continue jumps to the loop condition, which then
                            // ends the loop because block is null.
                            if ((block = reader.ReadNextAnalog<int>(s.StreamID.Guid, channel)) == null)
                                continue;
                            start = start == long.MinValue ? block.TimeStamp : start;
                            // Shifts the timestamp to the merged time line: a block at this
                            // input's own start is written at total, so the second input's first
                            // block lands at 1000.
                            writer.WriteAnalog<int>(target, channel, block.TimeStamp - start + total, block.Data);
                            if (block.Last && stop == long.MinValue)
                                stop = block.TimeStamp + block.Data.Length * 1000000L / (int)s.PhysicalUnitInfoHandler.SampleRate;
                        } while (block != null && !block.Last);
                    }
                }
                // Each input spans 1000 microseconds, so total goes 0, 1000, 2000.
                total += stop - start;
            }
            // The summed span becomes the recording duration, read back as 2000.
            writer.FinishRecording(total);
            writer.Close();

            // setSettingsParametersAfterSuccessfullyMerging
            var allSettings = new StringWriter();
            XmlWriter xml = XmlWriter.Create(allSettings);
            xml.WriteStartElement("AllSettings");
            Open("a", out _, out _).ForEach(s => s.Write(xml));
            xml.WriteEndElement();
            xml.Flush();
            XElement xdoc = XElement.Load(Path.Combine(dir, "a.msrs"));
            // The merged settings carry the new file GUID, the same one written to the data file
            // header.
            xdoc.Element("RecorderSettingsHeader").Element("Guid").Value = id.ToString();
            XElement dfi = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo");
            // Total is in microseconds and a tick is 100 ns, so the stop is start plus total * 10
            // ticks: 2000 becomes 20000 ticks.
            dfi.Element("DateTimeRecorderStop").Value = DateTime.Parse(dfi.Element("DateTimeRecorderStart").Value).AddTicks(total * 10).ToString("o");
            // The merged time line starts at 0 and ends at total, so both trigger stop and last
            // data offset equal the summed duration.
            foreach (var (element, value) in new[] { ("FirstTimeStamp", 0L), ("TimeOffsetFirstRecordedData", 0L), ("TriggerStart", 0L), ("TriggerStop", total), ("TimeOffsetLastRecordedData", total) })
                dfi.Element(element).Value = value.ToString();
            // Replaces the base's AllSettings with the filtered set built above.
            xdoc.Element("StreamSettingsPersistent").Element("AllSettings").ReplaceWith(XElement.Parse(allSettings.ToString()));
            xdoc.Save(Path.Combine(dir, "Merge_a.msrs"));

            // b's blocks follow a's, offset by a's duration (10 samples at 10 kHz)
            var merged = new Reader();
            merged.FileOpen(Path.Combine(dir, "Merge_a.msrd"));
            // Header values come from the base recording and the new GUID; the duration is the
            // summed 2000 microseconds.
            Assert.Equal((id, Start, meaLayout.MeaID, 2000L), (merged.FileHdr.Guid, merged.FileHdr.Date, merged.FileHdr.MeaLayout, merged.RecordingHdr[0].Duration));
            for (int c = 1; c <= 3; c++)
            {
                // Each channel holds two blocks, the first input's at 0 and the second's at 1000,
                // and only the second is marked last.
                Assert.Equal(new[] { (0L, false), (1000L, true) }, new[] { merged.ReadNextAnalog<int>(stream0, c), merged.ReadNextAnalog<int>(stream0, c) }.Select(b => (b.TimeStamp, b.Last)));
                // The channel data is the ten test values twice, one copy from each input.
                Assert.Equal(Enumerable.Range(0, 20).Select(i => ExportTestData.ElectrodeValue(c, i % 10)), merged.GetChannelData<int>(0, stream0, c)[0]);
            }
            merged.FileClose();

            // the merged .msrs: a's settings with the summed duration and the new id
            Assert.Equal(new[] { stream0 }, Open("Merge_a", out StreamSettingsPersistent m, out _).Select(s => s.StreamID.Guid));
            // The settings read back carry the summed duration, a stop 20000 ticks after the
            // start, and the new GUID.
            Assert.Equal((2000L, Start.AddTicks(20000), id), (m.RecorderDataFileSettings.Duration, m.RecorderDataFileSettings.DateTimeRecorderStop, m.RecorderDataFileSettings.FileGuid));
        }
    }
}
