/*
 * Exercises the data-file layer on files the tests write into a private temporary folder.
 * WriteRecording builds a settings file and a matching raw data file, and OpenRecordingAsListRow
 * turns them into the row a file list shows. The tests check that row, the events merged in from a
 * session CSV, the files grouped under one base name, the errors for missing files, and the
 * reading of a generated .mcd file. Each test writes its own files before opening them, and all
 * share the fixed Start time and the per-instance guids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Branelor.DataInterface;
using Branelor.DataStream;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using Branelor.RawDataFileIO;
using CampdenDataHandling;
using NorneMex.Core.Data;
using NorneMex.Core.Instruments.TriggerHandling;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;
using Xunit;

namespace DataManager.Tests
{
    public class DataInterfaceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder,
        /// which Dispose removes with all its files.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dataif_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private static readonly DateTime Start = new DateTime(2024, 3, 5, 10, 0, 0);

        /// <summary>
        /// Fresh per instance; the recording guid goes into the settings header, the raw data file
        /// header and the session CSV's first line, while the two trigger guids name the event
        /// streams in both files.
        /// </summary>
        private readonly Guid recording = Guid.NewGuid(), startTrigger = Guid.NewGuid(), stopTrigger = Guid.NewGuid();

        /// <summary>
        /// Writes an Experimenter recording "rec": rec.msrs (electrode stream of 10 of 60 electrodes, start and stop trigger
        /// event streams, recorder trigger setup) and rec.msrd with one event in each trigger stream (at 1 s and 11 s).
        /// </summary>
        private void WriteRecording()
        {
            var layout = new MeaLayout();
            layout.Load(Path.Combine(TestPaths.ConfigFiles, "MEA_60MEA200_30.xml"));
            var ssp = new StreamSettingsPersistent(new DataFileInfo
            {
                AllInOneFile = true, MeaLayoutElectrode = layout, DateTimeRecorderStart = Start, DateTimeRecorderStop = Start.AddSeconds(20),
                TimeOffsetFirstRecordedData = 1000000, TimeOffsetLastRecordedData = 3726000000, SwVersion = "2.20.1", DataSource = "MEA2100",
                DeviceID = DeviceID.CreateMC_Card("0042")
            });
            var electrode = new SampledDataStreamSettings(EnStreamType.Electrode, EnStreamSpecificType.Voltage, "Electrode Raw Data", new PortID())
            {
                MeaLayout = layout, ChannelStateMap = new ChannelStateMap(), InfoStream = new InfoStreamAnalog(), PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler()
            };
            // Maps 60 hardware IDs and selects the first 10, which is where
            // SelectedElectrodeChannels = 10 in SettingsFile_FillsListRow comes from.
            electrode.ChannelStateMap.GenerateMapFromHwIDs(Enumerable.Range(0, 60).ToList(), Enumerable.Range(0, 10).ToList());
            electrode.PhysicalUnitInfoHandler.SetSampleRate(25000);
            ssp.AllSettings.Add(electrode);
            var rec = new RecordingHeader();
            foreach (Guid trigger in new[] { startTrigger, stopTrigger })
            {
                var events = new StreamSettings(EnStreamType.Event, EnStreamSpecificType.DigitalEvent, "Digital Events", new PortID())
                {
                    MeaLayout = MeaLayout.GetStandardValidLinearLayout(new List<int> { 0 }, "Digital", "Single", 1), ChannelStateMap = new ChannelStateMap(),
                    InfoStream = new InfoStreamEvent { Stream = trigger, DataSubType = enEventSubType.Digital }
                };
                // The settings stream takes the trigger's guid so that it and the event stream
                // added to the recording header below describe the same stream.
                events.StreamID.Guid = trigger;
                events.ChannelStateMap.GenerateMapFromHwIDs(new List<int> { 0 }, new List<int> { 0 });
                ssp.AllSettings.Add(events);
                rec.AddEventStream(trigger, Guid.Empty, enEventSubType.Digital, "Digital Events");
                rec.AddEventStreamEntity(trigger, new InfoEvent { ID = 0 });
            }
            var header = new RecorderSettingsXmlHeader { Guid = recording, FileDate = Start, CultureName = "en-US", Description = "slice 3", ProgramName = "Multi Channel Experimenter", ProgramVersion = "2.20.1" };
            // Builds a StartTriggerConfiguration or StopTriggerConfiguration holding the guid in
            // an EventStreamIDStart or EventStreamIDStop element; the list row reads these back as
            // its start and stop trigger guids.
            XElement Trigger(string which, Guid guid) =>
                new XElement(which + "TriggerConfiguration", new XElement("TriggerType", "Event"), new XElement("EventStreamID" + which, new XElement("Guid", guid)));
            // The settings file nests the header, the stream settings and an Experiment with two
            // instruments, a recorder holding the trigger setup and a device with serial number
            // "1234"; SettingsFile_FillsListRow expects exactly these two instruments and that
            // serial.
            new XElement("RecorderSettings", XElement.Parse(YaxSerialization.ToXmlString(header)), XElement.Parse(ssp.ToXmlString()),
                new XElement("Experiment", new XElement("Instruments",
                    new XElement("Instrument", new XElement("ID", new XElement("UniqueName", "Recorder"), new XElement("Instance", 1)),
                        new XElement("Settings", new XElement("RecorderSettings", new XElement("UserDefinedName", "Recorder"),
                            new XElement("TriggerSetup", Trigger("Start", startTrigger), Trigger("Stop", stopTrigger))))),
                    new XElement("Instrument", new XElement("ID", new XElement("UniqueName", "MEA2100"), new XElement("DisplayName", "MEA2100-Mini"), new XElement("Instance", 1)),
                        new XElement("InstrumentData", new XElement("DataSource", new XElement("DeviceID", new XElement("DeviceName", "MEA2100-Mini"), new XElement("SerialNumber", "1234")))),
                        new XElement("Settings", new XElement("DataAcquisitionSettings", new XElement("UserDefinedName", "Headstage"))))))
            ).Save(Path.Combine(dir, "rec.msrs"));

            var writer = new Writer();
            writer.Open(Path.Combine(dir, "rec.msrd"));
            writer.WriteFileHdr(new FileHeader { Guid = recording, Date = Start });
            writer.WriteRecordingHdr(rec);
            // One event per trigger stream, at 1000000 and 11000000 microseconds (1 s and 11 s);
            // the recording is then finished at 12000000.
            writer.WriteBlock(startTrigger, 0, 1000000, 0, body => Writer.WriteSamples<int>(body, null));
            writer.WriteBlock(stopTrigger, 0, 11000000, 0, body => Writer.WriteSamples<int>(body, null));
            writer.FinishRecording(12000000);
            writer.Close();
        }

        private SettingsFileInfo OpenRecordingAsListRow(out ExperimentSettingsInfo esi)
        {
            // Fails the test with the handler's own message if the settings file cannot be opened.
            var result = new SettingsFileHandler(dir, TestPaths.ConfigFiles).OpenSettingsFile("rec", out StreamSettingsPersistent ssp, true, out esi);
            Assert.True(result.IsOK(), result.Message);
            var row = new SettingsFileInfo(SettingsFileHandler.SettingsExtension, StreamSettingsPersistent.SampledDataFileExtension) { PathToDataFiles = dir, BaseFileName = "rec" };
            // Fills the row from the stream settings; GetRawDataFileSize then adds the size of
            // rec.msrd, which the first test compares with the file's length on disk.
            ssp.MakeSettingsFileInfo(row, true);
            StreamSettingsPersistent.GetRawDataFileSize(row);
            return row;
        }

        [Fact]
        public void SettingsFile_FillsListRow()
        {
            WriteRecording();
            SettingsFileInfo row = OpenRecordingAsListRow(out ExperimentSettingsInfo esi);

            // The duration comes from the data offsets, not from the recorder start and stop 20 s
            // apart: 3726000000 - 1000000 = 3725000000 µs = 3725 s = 1 h 2 min 5 s.
            Assert.Equal(("60MEA200/30", "01:02:05", Start, new FileInfo(Path.Combine(dir, "rec.msrd")).Length), (row.MeaName, row.Duration, row.TimeRecorderStart, row.FileSize));
            Assert.Equal((recording, "slice 3", "2.20.1", SettingsFileInfo.EnDataFileErrorType.NoError), (row.FileGuid, row.Description, row.SoftwareVersion, row.DataFileErrorType));
            // Only electrode raw data and trigger events were written, so analog raw data and
            // spike cutouts must be absent.
            Assert.True(row.HasElectrodeRawData && row.IsElectrodeRawDataSelected && row.HasTriggerEvents && !row.HasAnalogRawData && !row.HasSpikeCutouts);
            Assert.Equal((59, 10, 25000m), (row.TotalElectrodeChannels, row.SelectedElectrodeChannels, row.ElectrodeDataSampleRate));
            Assert.Equal((EnTriggerType.Event, startTrigger, stopTrigger), (row.StartTriggerType, row.StartTriggerStreamGuid, row.StopTriggerStreamGuid));
            // The event streams appear in the order they were added to the settings, start trigger
            // first.
            Assert.Equal(new[] { startTrigger, stopTrigger }, row.StreamIDs.Where(s => s.StreamType == EnStreamType.Events).Select(s => s.Guid));
            // The serial number comes from the device's InstrumentData, and the count of two
            // matches the instruments in the settings' Experiment element.
            Assert.Equal(("1234", 2), (esi.GetDataSourceInfo().SerialNumber, esi.GetInstrumentNames().Count));
        }

        [Fact]
        public void AbetEvents_ServedWithRecordedEvents()
        {
            WriteRecording();
            SettingsFileInfo row = OpenRecordingAsListRow(out _);
            // A CSV without the session header line, written so that the search has a file to pass
            // over.
            File.WriteAllLines(Path.Combine(dir, "export.csv"), new[] { "t,v", "0,1" });
            // The first line carries the recording guid and the session length 5000000 (5 s); then
            // come the column names and three events, two of them named Lever.
            File.WriteAllLines(Path.Combine(dir, "session.csv"), new[]
            {
                "ABET II," + recording + ",5000000", "Name,Time,Duration", "Lever,1000000,200000", "Tray,2000000,0", "Lever,4000000,100000"
            });

            var (listed, files) = AbetFileHandling.ListAbetFiles(row.PathToDataFiles);
            Assert.True(listed.IsOK());
            // Only session.csv names the recording guid on its first line, so it is the match
            // rather than export.csv.
            Assert.True(AbetFileHandling.IsCorrespondingAbetFile(files, row.FileGuid, out string abetFile, out _, true));
            Assert.Equal(Path.Combine(dir, "session.csv"), abetFile);
            List<Guid> listedStreams = AbetFileHandling.GetGuidsForEventsInFile(abetFile);

            IRawDataReader reader = new AbetEventDataReader(abetFile, row.StartTriggerStreamGuid, row.StopTriggerStreamGuid);
            reader.FileOpen(Path.Combine(dir, "rec.msrd"));
            // The two recorded trigger streams come first, followed by one stream per distinct
            // event name from the CSV.
            Assert.Equal(new[] { startTrigger, stopTrigger }.Concat(listedStreams), reader.RecordingHdr[0].EventStreams.Keys);
            // Lever appears twice in the CSV yet yields one stream, listed before Tray by first
            // appearance. In the next check its times 1000000 and 4000000, doubled by the 10 s
            // over 5 s ratio, become 2000000 and 8000000; the durations 200000 and 100000 stay as
            // written, and only the later event is marked Last.
            Assert.Equal(new[] { "Lever", "Tray" }, listedStreams.Select(g => reader.RecordingHdr[0].EventStreams[g].Label));
            // ABET times stretched onto the recorder's clock: 10 s between the triggers for a 5 s session
            Assert.Equal(new[] { (2000000L, 200000L, false), (8000000L, 100000L, true) }, reader.GetEvents<int>(0, listedStreams[0], 0).Select(e => (e.TimeStamp, e.Duration, e.Last)));
            // The recorded stop trigger keeps its original 11 s time stamp; only the CSV events
            // are mapped.
            Assert.Equal(new[] { 11000000L }, reader.GetEvents<int>(0, stopTrigger, 0).Select(e => e.TimeStamp));
            // Of the two mapped Lever events at 2 s and 8 s, only the one at 8000000 lies between
            // 3000000 and 9000000.
            Assert.Equal(new[] { 8000000L }, reader.GetDataEvents(0, listedStreams[0], 0, 3000000, 9000000, 0, false).Select(e => e.TimeStamp));
            Assert.Empty(reader.GetDataEvents(0, listedStreams[0], 0, 3000000, 9000000, 5000000, true));
            reader.FileClose();
        }

        [Fact]
        public void MultiLinearRecording_ListsItsSerialNumberFiles()
        {
            // Empty files whose names only need to exist: the rec_ files with a letter-and-digit
            // suffix belong to the base name, while other.msrd and the rec_0001 files do not.
            foreach (string file in new[] { "rec.msrs", "rec_A1.msrd", "rec_B2.msrd", "other.msrd", "rec_0001.msrs", "rec_0001_A1.msrd", "rec_0001.xml" })
                File.WriteAllText(Path.Combine(dir, file), "");
            var row = new SettingsFileInfo("msrs", "msrd") { PathToDataFiles = dir, BaseFileName = "rec", MultiLinearType = 2 };

            // The expected list also holds rec.html, which was never created, so the result names
            // belonging files whether or not they exist; ordinal sorting makes the check
            // independent of the returned order.
            Assert.Equal(new[] { "rec.html", "rec.msrs", "rec_A1.msrd", "rec_B2.msrd" }, row.GetAllFilesBelongingToBaseName().Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void MissingFiles_FailWithTheCodesMessages()
        {
            // No none.msrs exists in the folder, so opening fails with a message naming that file
            // and leaves the settings null.
            var settings = new SettingsFileHandler(dir, TestPaths.ConfigFiles).OpenSettingsFile("none", out StreamSettingsPersistent ssp, false, out _);
            Assert.False(settings.IsOK());
            Assert.Contains("none.msrs", settings.Message);
            Assert.Null(ssp);

            var mcd = new McdFileHandler(TestPaths.ConfigFiles).OpenMcdFile(new ExperimentFileInfo { FileName = "none.mcd", FileDirectory = dir }, true, out McdFileInfo info);
            // A missing .mcd gives a failed result with this fixed message and no file info.
            Assert.Equal((false, "Failed to open mcd file.", null), (mcd.IsOK(), mcd.Message, info));

            var noConfig = new McdFileHandler(Path.Combine(dir, "ConfigFiles"));
            // WriteMcd runs inside the lambda, so the .mcd file does exist; the exception comes
            // from the handler's configuration folder, which was never created.
            Assert.Throws<DirectoryNotFoundException>(() => noConfig.OpenMcdFile(new ExperimentFileInfo { FileName = WriteMcd("rack.mcd"), FileDirectory = dir }, true, out _));
        }

        /// <summary>
        /// Writes an .mcd file in the MC_StreamNetLib stand-in's layout (see stubs/MC_StreamNetLib): a 60 electrode MEA,
        /// 3 recorded electrodes, digital data, spikes and triggers.
        /// </summary>
        private string WriteMcd(string name)
        {
            // Start and stop lie 8 s apart; McdFile_OpensForExportAndReadsBack expects that span
            // as the recording's 8000000 duration.
            var mcd = new McdTestFile(Start, Start.AddSeconds(8), 63);
            mcd.Add("COMMENT", "bench 2");
            // Hardware IDs 60 to 62 are trigger inputs beyond the three recorded electrodes; 62 is
            // also the digital stream's channel below.
            mcd.Add("HWID", 60, "AnalogTrigger", 0);
            mcd.Add("HWID", 61, "AnalogTrigger", 0);
            mcd.Add("HWID", 62, "DigitalTrigger", 0);
            // 1000 is the sample rate the reader reports, and sample values are stored offset by
            // 32768, which the reader subtracts, as the channel and spike checks show.
            mcd.Add("STREAM", "elec0001", "Electrode Raw Data 1", 1000, "1E-07", 32768, 16);
            for (int c = 0; c < 3; c++)
                mcd.Add("CHANNEL", c * 2, c, "E" + c);
            mcd.Add("CHUNK", 0, 32768, 32770, 32760, 32769, 32771, 32761);
            mcd.Add("CHUNK", 2000, 32700, 32800, 32768, 32701, 32801, 32768);
            mcd.Add("STREAM", "digi0001", "Digital Data", 1000, 1, 0, 16);
            mcd.Add("CHANNEL", 62, 0, "D1");
            mcd.Add("CHUNK", 0, 0, 0, 1, 1);
            mcd.Add("CHUNK", 4000, 1, 3, 3, 0);
            mcd.Add("STREAM", "spks0001", "Spikes 1", 1000, "1E-07", 32768, 16);
            mcd.Add("SPIKEINFO", 1000, 2000);
            mcd.Add("CHANNEL", 0, 0, "E0");
            mcd.Add("CHANNEL", 2, 1, "E1");
            // The entries at 1500 and 3500 have 1 as their second value and are the two read later
            // from entity 1; the one at 2500 has 0 and is entity 0's only detected time stamp.
            mcd.Add("SPIKE", 1500, 1, 32768, 32700, 32790);
            mcd.Add("SPIKE", 2500, 0, 32768, 32600, 32768);
            mcd.Add("SPIKE", 3500, 1, 32760, 32650, 32770);
            mcd.Add("STREAM", "trig0001", "Trigger 1", 1000, 1, 0, 16);
            mcd.Add("CHANNEL", 0, 0, "Manual Trigger");
            mcd.Add("TRIGGER", 1000, 1, 2, 1);
            mcd.Add("TRIGGER", 3000, 2, 5, 0);
            return mcd.Write(dir, name);
        }

        [Fact]
        public void McdFile_OpensForExportAndReadsBack()
        {
            var handler = new McdFileHandler(TestPaths.ConfigFiles);
            var result = handler.OpenMcdFile(new ExperimentFileInfo { FileName = WriteMcd("rack.mcd"), FileDirectory = dir }, false, out McdFileInfo mcd);

            Assert.True(result.IsOK(), result.Message);
            Assert.Equal(("60MEA200/30", "4.6.2.0", "MC_Card", Start, Start.AddSeconds(8)), (mcd.MeaName, mcd.SwVersion, mcd.DataSource, mcd.GetStartTime(), mcd.GetStopTime()));
            Assert.Equal((60, 3, 1000m), (mcd.TotalElectrodeChannels, mcd.SelectedElectrodeChannels, mcd.ElectrodeSampleRate));
            Assert.True(mcd.HasElectrodeRawData() && mcd.HasDigitalRawData() && mcd.HasSpikeCutoutData() && mcd.HasTriggerEvents);
            Assert.Equal(("MC_Rack", "60MEA200_30", "bench 2"), (handler.FileHdr.Magic, handler.FileHdr.MeaLayout, handler.FileHdr.Comment));
            // Eight seconds between the start and stop given to McdTestFile, counted in
            // microseconds.
            Assert.Equal(8000000, handler.RecordingHdr[0].Duration);

            // the streams are found by the list row and by the export filter's names
            handler.GetStreamSettings(out StreamSettingsPersistent ssp);
            var row = new SettingsFileInfo("mcd", "mcd");
            ssp.MakeSettingsFileInfo(row, false);
            Assert.True(row.HasElectrodeRawData && row.HasDigitalRawData && row.HasSpikeCutouts && row.HasSpikeTimestamps && row.HasTriggerEvents);
            Assert.Equal("60MEA200/30", row.MeaName);
            var ids = row.StreamIDs.ToDictionary(s => (s.StreamType, s.SpecificType), s => s.Guid);
            // Both sides are sorted, so order does not matter; the spike stream shows up twice, as
            // cutouts and as detected time stamps, and there are two separate event streams.
            Assert.Equal(new[]
            {
                (EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData), (EnStreamType.DigitalData, EnStreamSpecificType.DigitalData),
                (EnStreamType.Spikes, EnStreamSpecificType.Spike), (EnStreamType.DetectedSpikes, EnStreamSpecificType.DetectedT),
                (EnStreamType.Events, EnStreamSpecificType.InfoAsyncEvents), (EnStreamType.Events, EnStreamSpecificType.DigitalEvent)
            }.OrderBy(k => k), ids.Keys.OrderBy(k => k));
            // Every stream key has its own guid, so lookups through ids cannot mix streams up.
            Assert.Equal(6, ids.Values.Distinct().Count());

            IRawDataReader reader = handler;
            // Entity 2 is E1, whose CHANNEL entry has 2 as its first value (c = 1). Read as
            // interleaved E0, E1, E2 samples, E1 holds 32770 and 32771 in the chunk at 0 and 32800
            // and 32801 in the chunk at 2000; minus 32768 these give 2, 3, 32 and 33.
            Assert.Equal(new[] { 2, 3, 32, 33 }, reader.GetChannelData<int>(0, ids[(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData)], 2)[0]);

            Guid spikes = ids[(EnStreamType.Spikes, EnStreamSpecificType.Spike)];
            // Positions the reader on the spike stream's entity 1, so the two reads step through
            // its spikes only.
            reader.SetReaderPosition(0, spikes, 1);
            DataSegment<int> first = reader.ReadNextSegment<int>(spikes, 1, 4), second = reader.ReadNextSegment<int>(spikes, 1, 4);
            Assert.Equal((1500L, false), (first.TimeStamp, first.Last));
            // The spike's values 32768, 32700 and 32790 minus the 32768 offset.
            Assert.Equal(new[] { 0, -68, 22 }, first.Segments[2]);
            Assert.Equal((3500L, true), (second.TimeStamp, second.Last));
            // Entity 0's only spike time, at 2500, read as a plain time stamp.
            Assert.Equal(new[] { 2500L }, reader.GetTimeStamps(0, ids[(EnStreamType.DetectedSpikes, EnStreamSpecificType.DetectedT)], 0).Select(t => t.Timestamp));

            var triggers = reader.GetEvents<int>(0, ids[(EnStreamType.Events, EnStreamSpecificType.InfoAsyncEvents)], 0);
            // Info may be null; the pair then uses 0.
            Assert.Equal(new[] { (1000L, 2), (3000L, 0) }, triggers.Select(e => (e.TimeStamp, e.Info?[2] ?? 0)));
            Guid digitalEvents = ids[(EnStreamType.Events, EnStreamSpecificType.DigitalEvent)];
            // Entity 1 follows bit 1 of the digital samples, one per 1000 µs: 0, 0, 1, 1 from time
            // 0 and 1, 3, 3, 0 from 4000. Bit 1 is set only in the two 3s, at 5000 and 6000, so it
            // rises at 5000 and falls at 7000.
            Assert.Equal(new[] { (5000L, 1), (7000L, 0) }, reader.GetEvents<int>(0, digitalEvents, 1).Select(e => (e.TimeStamp, e.Info[0])));
        }
    }
}
