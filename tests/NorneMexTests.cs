/*
 * Exercises the stream and instrument framework: stream settings are written to XML and read back
 * the way the settings-file reader does it. Other tests cover channel selection maps, StreamID
 * equality across synonymous type names, and the intervals given by start and sweep trigger
 * handlers. A source instrument and a sink instrument joined through ports pass one data packet
 * and one start trigger. The nested test instruments make every lifecycle step succeed without
 * work; the sink records what it receives in concurrent queues, and the test polls them until
 * delivery has happened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using Branelor.DataStream;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using Branelor.Tools;
using NorneMex.Core.ExtensionDefinitions;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Instruments.TriggerHandling;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;
using Xunit;

namespace DataManager.Tests
{
    public class NorneMexTests
    {
        [Fact]
        public void StreamSettingsWrittenAreReadBackAsTheSettingsFileReaderReadsThem()
        {
            // The first five hardware IDs of a dummy layout are selected, so the read-back
            // selection can be checked for content and order.
            MeaLayout layout = MeaLayout.GetDummyLayout("Test 8x8");
            List<int> hwIDs = layout.GetHardwareIDsForArray(0);
            var map = new ChannelStateMap();
            map.GenerateMapFromHwIDs(hwIDs, hwIDs.Take(5).ToList());
            // One sampled stream with physical unit info and one event stream, so the reader has
            // to pick a different settings type for each element.
            var sampled = new SampledDataStreamSettings(EnStreamType.Electrode, EnStreamSpecificType.Voltage, "Electrode Raw Data", new PortID { Name = "Raw" })
            {
                InfoStream = new InfoStreamAnalog { Label = "Electrode Raw Data" },
                MeaLayout = layout,
                ChannelStateMap = map,
                PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler { SampleRate = 20000, AdcZero = 32768, NumberOfAdcBits = 16, Unit = "V" }
            };
            // The source instrument is part of the stream identity written to and compared after
            // reading.
            sampled.StreamID.SetSourceInstrument(new InstrumentIdentifier(1));
            var events = new StreamSettings(EnStreamType.Event, EnStreamSpecificType.DigitalEvent, "Digital Events", new PortID { Name = "Events" })
            {
                InfoStream = new InfoStreamEvent(), MeaLayout = layout, ChannelStateMap = new ChannelStateMap()
            };

            var sb = new StringBuilder();
            // Both streams go into one AllSettings element, the container the reading loop below
            // expects.
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                writer.WriteStartElement("AllSettings");
                sampled.Write(writer);
                events.Write(writer);
                writer.WriteEndElement();
            }
            Assert.Contains("<SpecificType>Voltage</SpecificType>", sb.ToString()); // the names of recorder files
            Assert.Contains("<StreamType>Electrode</StreamType>", sb.ToString());

            // read as StreamSettingsPersistent.FromXmlString reads AllSettings
            var read = new List<StreamSettings>();
            // Whitespace is skipped so that after each Read the reader stands on the next element
            // or on the closing AllSettings.
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(sb.ToString()), new XmlReaderSettings { IgnoreWhitespace = true }))
            {
                reader.MoveToContent();
                // Moving past the opening AllSettings leaves the reader on the first stream
                // element.
                reader.ReadStartElement("AllSettings");
                do
                {
                    // The element name chooses the concrete settings type; any other name is read
                    // as plain StreamSettings.
                    StreamSettings s = reader.Name == "SampledDataStreamSettings" ? new SampledDataStreamSettings() : new StreamSettings();
                    string version = reader.GetAttribute("Version");
                    // A missing Version attribute means version 1; the version is set before Read
                    // so Read parses the matching format.
                    s.SetVersion(version == null ? 1 : int.Parse(version));
                    ResultTuple result = s.Read(reader);
                    Assert.True(result.IsOK(), result.Message);
                    read.Add(s);
                }
                while (reader.NodeType != XmlNodeType.EndElement || reader.Name != "AllSettings");
            }

            var readSampled = Assert.IsType<SampledDataStreamSettings>(read[0]);
            // StreamID equality is checked together with the Guid and name, which Equals alone may
            // not compare.
            Assert.Equal(sampled.StreamID, readSampled.StreamID);
            Assert.Equal((sampled.StreamID.Guid, "Electrode Raw Data"), (readSampled.StreamID.Guid, readSampled.StreamID.Name));
            // The selection is read back in the same order as the five hardware IDs written.
            Assert.Equal(hwIDs.Take(5), readSampled.ChannelStateMap.GetSelectedChannelIDs());
            Assert.Equal(hwIDs.Count, readSampled.ChannelStateMap.GetNumberOfChannels());
            Assert.Equal(("Test 8x8", layout.GetNumberOfRecordingElectrodes()), (readSampled.MeaLayout.MeaName, readSampled.MeaLayout.GetNumberOfRecordingElectrodes()));
            // SampleRate is decimal, hence 20000m in the expected tuple.
            Assert.Equal((20000m, 32768, 16, "V"), (readSampled.PhysicalUnitInfoHandler.SampleRate, readSampled.PhysicalUnitInfoHandler.AdcZero,
                readSampled.PhysicalUnitInfoHandler.NumberOfAdcBits, readSampled.PhysicalUnitInfoHandler.Unit));
            Assert.Equal("Electrode Raw Data", readSampled.InfoStream.Label);
            Assert.Equal("Raw", readSampled.OriginPortID.Name);
            Assert.Equal(events.StreamID, read[1].StreamID);
            Assert.IsType<InfoStreamEvent>(read[1].InfoStream);
            // the global layout is found through the instrument vocabulary (ElectrodeData = Voltage)
            Assert.Same(readSampled.MeaLayout, StreamSettings.GetMeaLayout(read));
        }

        [Fact]
        public void ChannelStateMapFromHardwareIDsCountsTheSelection()
        {
            var map = new ChannelStateMap();
            // Five channels, of which 11 and 13 are selected.
            map.GenerateMapFromHwIDs(new List<int> { 10, 11, 12, 13, 14 }, new List<int> { 11, 13 });

            Assert.Equal((5, 2), (map.GetNumberOfChannels(), map.GetNumberOfSelectedChannels()));
            // Channels outside the selection are Disabled.
            Assert.Equal(ChannelStateMap.EnChannelState.Disabled, map.ChannelIDs[10]);
            Assert.Equal(ChannelStateMap.EnChannelState.Stored, map.ChannelIDs[11]); // Stored and Active mean Selected
            Assert.Equal(ChannelStateMap.EnChannelState.Active, map.ChannelIDs[13]);
            // A copy taken before the changes is the baseline that CompareSelectedHwIDs compares
            // against.
            ChannelStateMap before = map.Copy();
            map.SetChannelSelected(14, true);
            map.SetChannelSelected(11, false);
            Assert.Equal(new[] { 13, 14 }, map.GetSelectedChannelIDs());
            (List<int> added, List<int> removed) = before.CompareSelectedHwIDs(map);
            Assert.Equal((14, 11), (added.Single(), removed.Single()));
        }

        [Fact]
        public void StreamIdsBuiltAsTheProgramBuildsThemCompareEqual()
        {
            Guid guid = Guid.NewGuid();
            // DataManager (ABET events, no source instrument) and AbetEventDataReader name the same stream kind
            var fromViewModel = new StreamID(EnStreamType.Events, EnStreamSpecificType.InfoAsyncEvents, "TestAbetStreamID_0") { Guid = guid };
            var fromReader = new StreamID(EnStreamType.EventStream, EnStreamSpecificType.AbetEvent, "Abet");
            // Equals and GetHashCode agree although the labels and type names differ and only the
            // first ID is given the Guid explicitly.
            Assert.True(fromViewModel.Equals(fromReader));
            Assert.Equal(fromViewModel.GetHashCode(), fromReader.GetHashCode());
            // The XML round trip keeps the Guid as well as the equality.
            Assert.True(StreamID.FromXmlString(fromViewModel.GetXmlString(), out StreamID read).IsOK());
            Assert.True(read.Equals(fromViewModel));
            Assert.Equal(guid, read.Guid);

            // MC_Rack streams carry a source instrument and pass the export filter's names
            var mcd = new StreamID(EnStreamType.ContinuousRawDataStream, EnStreamSpecificType.ContinuousRawElectrodeDataStream, "Electrode Raw Data");
            mcd.SetSourceInstrument(new InstrumentIdentifier(0));
            var mcdAgain = new StreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "Electrode Raw Data");
            mcdAgain.SetSourceInstrument(new InstrumentIdentifier(0));
            // With the same source instrument the two synonymous type pairs compare equal.
            Assert.True(mcd.Equals(mcdAgain));
            Assert.False(mcd.Equals(new StreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "no source")));
            // An ID without a source instrument differs from one with it, checked both ways so
            // Equals is symmetric here.
            Assert.False(new StreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "no source").Equals(mcd));
        }

        [Fact]
        public void StartAndSweepTriggerHandlersGiveTheIntervalsOfTheirEvents()
        {
            var start = new StartTriggerIntervalHandler();
            start.Init();
            start.AddTriggerEvent(150);
            // Before the trigger time nothing is returned, as an empty list.
            Assert.Empty(start.GetIntervalsUpTo(100));
            // The first interval starts at the trigger 150 and stays open (-1) up to the requested
            // 200.
            Assert.Equal(new[] { (150L, 200L, 150L, -1L) }, Spans(start.GetIntervalsUpTo(200)));
            // Later calls continue the open interval without a trigger start.
            Assert.Equal(new[] { (200L, 300L, -1L, -1L) }, Spans(start.GetIntervalsUpTo(300)));
            // With no new time to cover, the result is null, not an empty list.
            Assert.Null(start.GetIntervalsUpTo(300));

            var sweep = new SweepTriggerIntervalHandler(2, 1); // post and pre trigger times, times 1000
            sweep.AddTriggerEvent(5000, null);
            sweep.AddTriggerEvent(6000, null); // inside the first sweep: dropped
            sweep.AddTriggerEvent(20000, null);
            // With pre 1000 and post 2000, a trigger at 5000 gives the sweep 4000 to 7000; 6000
            // falls inside it and starts no sweep.
            Assert.Equal(new[] { (4000L, 7000L, 5000L, 7000L) }, Spans(sweep.GetIntervalsUpTo(10000)));
            // The sweep for 20000 would run 19000 to 22000 but is cut at the requested 21000 and
            // left open.
            Assert.Equal(new[] { (19000L, 21000L, 20000L, -1L) }, Spans(sweep.GetIntervalsUpTo(21000)));
            // The rest of that sweep, 21000 to 22000, carries its trigger stop.
            Assert.Equal(new[] { (21000L, 22000L, -1L, 22000L) }, Spans(sweep.GetIntervalsUpTo(23000)));
        }

        /// <summary>
        /// Projects intervals onto value tuples and materializes them, so Assert.Equal compares by
        /// value.
        /// </summary>
        private static IEnumerable<(long, long, long, long)> Spans(List<WorkingInterval> intervals)
        {
            return intervals.Select(i => (i.CurrentStart, i.CurrentStop, i.TriggerStart, i.TriggerStop)).ToArray();
        }

        [Fact]
        public void InstrumentsJoinedByPortsPassDataAndATrigger()
        {
            var source = new SourceInstrument();
            var sink = new SinkInstrument();
            // Ports are looked up by stream kind; the sink is set to start on event ID 3 of the
            // source's event stream.
            DataOutPort dataOut = source.Ports.GetDataOutPort(EnStreamType.Electrode, EnStreamSpecificType.Voltage);
            DataOutPort triggerOut = source.Ports.GetDataOutPort(EnStreamType.Event, EnStreamSpecificType.DigitalEvent);
            DataInPort dataIn = sink.Ports.GetDataInPort(EnStreamType.GenericContinuous);
            TriggerInPort triggerIn = sink.Ports.GetTriggerInPort();
            StreamID dataID = dataOut.OutPortStreamSettings.StreamID, triggerID = triggerOut.OutPortStreamSettings.StreamID;
            sink.UseStartTrigger(triggerID, 3);

            // A trigger input refuses a data output.
            Assert.False(triggerIn.CanConnectToOutPort(dataOut).IsOK());
            foreach ((InputPort inPort, DataOutPort outPort) in new (InputPort, DataOutPort)[] { (dataIn, dataOut), (triggerIn, triggerOut) })
            {
                Assert.True(inPort.CanConnectToOutPort(outPort).IsOK());
                // Connecting is done from the in-port side and the out-port's connection count is
                // raised by hand; the end of the test undoes both.
                inPort.HandleConnectToOutPort(sink, outPort, false, null);
                outPort.NumberOfConnections++;
            }
            // The in-port takes over the out-port's stream settings, including the GUID.
            Assert.Equal(dataOut.OutPortStreamSettings.StreamID.Guid, dataIn.InPortStreamSettings.Single().StreamID.Guid);
            // The data in-port has single multiplicity, so a second connection is refused.
            Assert.False(dataIn.CanConnectToOutPort(dataOut).IsOK()); // the same out port twice

            // Processing must be running before data is sent, or the sink would not handle the
            // events.
            Assert.True(sink.StartDataProcessing(true, new StartDataProcessingEventArgs(0, 0, false, false)).IsOK());
            var packet = new RawDataPacket<int>(0, 1000, new Dictionary<int, DataChunk<int>> { [5] = new DataChunk<int>(5, 0, false, new[] { 1, 2, 3 }) });
            dataOut.SendEvtNewData(new DataPacketEventArgs(dataID, packet));
            // Event ID 3 at 1500 matches the start trigger set up on the sink.
            triggerOut.SendEvtNewTriggerTimestamps(new TriggerTimestampsEventArgs(triggerID, new DataEvent<int>(3, 1500, 0, false, null)));
            // Progress to 2000 moves the trigger handling past 1500, so the start trigger can be
            // reported.
            dataOut.SendEvtProgress(new ProgressEventArgs(2000, dataID));
            // Delivery is not on the test thread, so the test polls up to ten seconds for both
            // queues.
            Assert.True(SpinWait.SpinUntil(() => sink.Received.Count == 1 && sink.StartTriggers.Count == 1, TimeSpan.FromSeconds(10)));
            Assert.True(sink.StopDataProcessing(false).IsOK());

            var received = Assert.IsType<DataPacketEventArgs>(sink.Received.Single());
            // The sink receives the very packet instance that was sent.
            Assert.Same(packet, received.DataPacket);
            Assert.Equal(dataID, received.StreamID);
            Assert.Equal(1500, sink.StartTriggers.Single());

            dataIn.HandleDisconnectFromOutPort(dataOut.ID);
            dataOut.RemoveOutgoingConnection();
            // Connecting and disconnecting each reach the sink as exactly one settings-changed
            // action, in that order.
            Assert.Equal(new[] { EnStreamSettingsChangedAction.ConnectionAdded, EnStreamSettingsChangedAction.ConnectionRemoved }, sink.Actions);
            Assert.Empty(dataIn.InPortStreamSettings);
        }

        /// <summary>
        /// Minimal extension metadata for SetID; every instance gets a new Guid.
        /// </summary>
        private sealed class Metadata : IBranelorExtensionMetadata
        {
            public Metadata(string name) { UniqueName = name; }
            public string UniqueName { get; }
            public string DisplayName => UniqueName;
            public string PaletteCategory => "Test";
            public string DeviceCategory => "Test";
            public string Guid { get; } = System.Guid.NewGuid().ToString();
            public int VersionMajor => 1;
            public int VersionMinor => 0;
            public int VersionPatchLevel => 0;
            public string VersionBuild => "0";
        }

        /// <summary>
        /// Base for the test instruments: each lifecycle step succeeds without doing anything, and
        /// no UI is loaded.
        /// </summary>
        private abstract class TestInstrument : DataProcessingInstrument
        {
            public override ResultTuple SetSettingsFromXmlString(string xml, string pathToConfigFiles, string pathToCustomLayout) => ResultTuple.CreateOkTuple();
            protected override FrameworkElement LoadUI() => null;
            protected override ResultTuple DoStartDataProcessing(StartDataProcessingEventArgs args) => ResultTuple.CreateOkTuple();
            protected override ResultTuple DoStopDataProcessing(bool miniRecordingFinished) => ResultTuple.CreateOkTuple();
            protected override ResultTuple DoSuspendDataProcessing() => ResultTuple.CreateOkTuple();
            protected override ResultTuple DoResumeDataProcessing(long currentTimeStampInNanoSeconds) => ResultTuple.CreateOkTuple();
            protected override void DoContinuousWork(DataEventArgs dataArgs) { }

            public override void HandleInPortStreamSettingsChanged(StreamSettingsChangedEventArgs args, EnStreamSettingsChangedAction changedAction,
                out bool notifyOutPort, bool isFromDeserialize, DeviceID deviceID)
            {
                // The out value must be assigned; false keeps the out ports from being notified.
                notifyOutPort = false;
            }
        }

        /// <summary>Sends electrode data and trigger events.</summary>
        private sealed class SourceInstrument : TestInstrument
        {
            public SourceInstrument()
            {
                // Two out ports, electrode data and digital events, which the test fetches by
                // these types.
                AddDataOutPort(new SampledDataStreamSettings(EnStreamType.Electrode, EnStreamSpecificType.Voltage, "Electrode Raw Data", false) { InfoStream = new InfoStreamAnalog() });
                AddDataOutPort(new StreamSettings(EnStreamType.Event, EnStreamSpecificType.DigitalEvent, "Digital Events", false) { InfoStream = new InfoStreamEvent() });
                SetID(new Metadata("Source"), 1);
            }
        }

        /// <summary>Takes any continuous stream, and events as start trigger.</summary>
        private sealed class SinkInstrument : TestInstrument
        {
            /// <summary>
            /// Queues filled by data processing and read by the test thread, hence concurrent.
            /// </summary>
            public readonly ConcurrentQueue<DataEventArgs> Received = new ConcurrentQueue<DataEventArgs>();
            public readonly ConcurrentQueue<long> StartTriggers = new ConcurrentQueue<long>();
            /// <summary>
            /// Plain list, filled while the test connects and disconnects.
            /// </summary>
            public readonly List<EnStreamSettingsChangedAction> Actions = new List<EnStreamSettingsChangedAction>();

            public SinkInstrument()
            {
                // An empty stream list with single multiplicity: any one continuous stream may
                // connect.
                AddContinuousDataInPort(new List<StreamSettings>(), EnPortMultiplicity.Single);
                // DontCare lets event streams of any specific type connect as the trigger.
                AddTriggerInPort(new StreamSettings(EnStreamType.Event, EnStreamSpecificType.DontCare, "Trigger", false), EnPortMultiplicity.Single);
                SetID(new Metadata("Sink"), 1);
            }

            public void UseStartTrigger(StreamID eventStream, int eventID)
            {
                var setup = new TriggerSetup();
                setup.StartTriggerConfiguration.TriggerType = EnTriggerType.Event;
                setup.StartTriggerConfiguration.EventStreamIDStart = eventStream;
                setup.StartTriggerConfiguration.EventID = eventID;
                // Replaces all trigger setups with one event start trigger; the test sets it
                // before connecting and starting.
                triggerSetups = new List<TriggerSetup> { setup };
            }

            protected override void DoContinuousWork(DataEventArgs dataArgs) => Received.Enqueue(dataArgs);

            protected override void HandleStartTrigger(WorkingInterval wi) => StartTriggers.Enqueue(wi.TriggerStart);

            public override void HandleInPortStreamSettingsChanged(StreamSettingsChangedEventArgs args, EnStreamSettingsChangedAction changedAction,
                out bool notifyOutPort, bool isFromDeserialize, DeviceID deviceID)
            {
                Actions.Add(changedAction);
                // Only a new connection registers its stream with the progress handler.
                if (changedAction == EnStreamSettingsChangedAction.ConnectionAdded)
                {
                    progressHandler.AddStream(args.StreamSettings); // its progress drives the trigger handling
                }
                notifyOutPort = false;
            }
        }
    }
}
