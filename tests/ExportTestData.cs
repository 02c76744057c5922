using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using BranelorDataTools.Utilities;
using NorneMex.Core.Streams;

namespace DataManager.Tests
{
    /// <summary>
    /// Small recordings for the exporter tests, written with Branelor.RawDataFileIO.Writer, and the
    /// ExportSettingsInfos built from their StreamIDs as DataManagerViewModel.EvaluateExportSettingsInfos builds them.
    /// </summary>
    public static class ExportTestData
    {
        /// <summary>An Experimenter-style recording: its file, its streams (as the settings file names them) and their guids.</summary>
        public class Recording
        {
            public string Path;
            public List<StreamID> StreamIDs;
            /// <summary>
            /// These are filled through the out parameters of NewStreamID, so the header streams
            /// and the StreamIDs share a guid.
            /// </summary>
            public Guid Electrode, Analog, Digital, Events, Spikes, SpikeTimes;
        }

        /// <summary>Tick of the electrode channels (µs); analog and digital channels have ten times this.</summary>
        public const long ElectrodeTick = 100;

        /// <summary>Sample i (0..9, from time 0) of electrode channel c (1..3) is c * 100 + i.</summary>
        public static int ElectrodeValue(int channel, int i) => channel * 100 + i;

        /// <summary>Sample i (0..4) of the analog channel (ID 0) is -10 * i.</summary>
        public static int AnalogValue(int i) => -10 * i;

        /// <summary>Sample i (0..4) of the digital channel (ID 0).</summary>
        public static int DigitalValue(int i) => i % 2 == 0 ? 0 : 0x3;

        /// <summary>Trigger events of entity 0: time stamps (µs), each with duration 50.</summary>
        public static readonly long[] EventTimes = { 200, 600 };

        /// <summary>Spike cutouts of electrode 1 (segment 1): time stamps; cutout k is {k, 10 + k, 20 + k, 10 + k, k}.</summary>
        public static readonly long[] SpikeTimes = { 300, 700 };

        /// <summary>
        /// Writes recording 0 of an .msrd: electrode stream (channels 1-3), analog (0), digital (0), events (0),
        /// spike cutouts (1) and spike time stamps (1) over 1000 µs.
        /// </summary>
        public static Recording WriteExperimenterRecording(string dir, string name = "recording")
        {
            var r = new Recording { Path = Path.Combine(dir, name + ".msrd") };
            // Infos adds the settings in this order.
            r.StreamIDs = new List<StreamID>
            {
                NewStreamID(EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "Electrode Raw Data", out r.Electrode),
                NewStreamID(EnStreamType.AnalogData, EnStreamSpecificType.AnalogData, "Analog Data", out r.Analog),
                NewStreamID(EnStreamType.DigitalData, EnStreamSpecificType.DigitalData, "Digital Data", out r.Digital),
                NewStreamID(EnStreamType.Events, EnStreamSpecificType.DigitalEvent, "Digital Events", out r.Events),
                NewStreamID(EnStreamType.Spikes, EnStreamSpecificType.Spike, "Spike Cutouts", out r.Spikes),
                NewStreamID(EnStreamType.DetectedSpikes, EnStreamSpecificType.DetectedT, "Spike Timestamps", out r.SpikeTimes),
            };
            // The duration matches FinishRecording(1000) and ten electrode samples of 100 µs.
            var header = new RecordingHeader { RecordingID = 0, Label = name, Duration = 1000 };
            header.AddAnalogStream(r.Electrode, Guid.Empty, enAnalogSubType.Electrode, "Electrode Raw Data");
            for (int c = 1; c <= 3; c++)
            {
                header.AddAnalogStreamChannel(r.Electrode, Channel(c, "E" + c, ElectrodeTick));
            }
            header.AddAnalogStream(r.Analog, Guid.Empty, enAnalogSubType.AnalogInput, "Analog Data");
            header.AddAnalogStreamChannel(r.Analog, Channel(0, "A1", 10 * ElectrodeTick));
            header.AddAnalogStream(r.Digital, Guid.Empty, enAnalogSubType.Digital, "Digital Data");
            header.AddAnalogStreamChannel(r.Digital, Channel(0, "D1", 10 * ElectrodeTick));
            header.AddEventStream(r.Events, Guid.Empty, enEventSubType.DigitalPort, "Digital Events");
            header.AddEventStreamEntity(r.Events, new InfoEvent { ID = 0, Label = "Trigger" });
            header.AddSegmentStream(r.Spikes, r.Electrode, enSegmentSubType.Spike, "Spike Cutouts");
            // Pre and post intervals of 200 µs at a 100 µs tick fit the five-sample cutouts
            // written below. The NEX test expects Points 5 and Pre 200e-6.
            header.AddSegmentStreamEntity(r.Spikes, new InfoSegment { ID = 1, Label = "E1", PreInterval = 200, PostInterval = 200,
                SourceChannels = new Dictionary<int, InfoChannel> { [1] = Channel(1, "E1", ElectrodeTick) } });
            header.AddTimeStampStream(r.SpikeTimes, r.Electrode, enTimeStampSubType.NeuralSpike, "Spike Timestamps");
            header.AddTimeStampStreamEntity(r.SpikeTimes, new InfoTimeStamp { ID = 1, Label = "E1" });

            var writer = new Writer { Magic = "MULTI_CHANNEL_SUITE" };
            writer.Open(r.Path);
            // Same date and time as the tests' Start.
            writer.WriteFileHdr(new FileHeader { Date = new DateTime(2021, 2, 3, 4, 5, 6), MeaName = "60MEA", MeaLayout = "60MEA200/30iR", ProgramName = "Multi Channel Experimenter", ProgramVersion = "2.20.0" });
            writer.WriteRecordingHdr(header);
            for (int c = 1; c <= 3; c++)
            {
                // ToArray runs inside the iteration, so the lambda sees the current c.
                writer.WriteAnalog(r.Electrode, c, 0, Enumerable.Range(0, 10).Select(i => ElectrodeValue(c, i)).ToArray());
            }
            writer.WriteAnalog(r.Analog, 0, 0, Enumerable.Range(0, 5).Select(AnalogValue).ToArray());
            writer.WriteAnalog(r.Digital, 0, 0, Enumerable.Range(0, 5).Select(DigitalValue).ToArray());
            foreach (long time in EventTimes)
            {
                // Each event lasts 50 µs and carries no samples.
                writer.WriteBlock(r.Events, 0, time, 50, body => Writer.WriteSamples<int>(body, null));
            }
            for (int k = 0; k < SpikeTimes.Length; k++)
            {
                int[] cutout = { k, 10 + k, 20 + k, 10 + k, k };
                writer.WriteBlock(r.Spikes, 1, SpikeTimes[k], 0, body =>
                {
                    body.Write(1);
                    body.Write(1);
                    Writer.WriteSamples(body, cutout);
                });
            }
            // One block holds all spike time stamps. Its time stamp is the first one and its
            // duration spans to the last.
            writer.WriteBlock(r.SpikeTimes, 1, SpikeTimes[0], SpikeTimes[^1] - SpikeTimes[0], body =>
            {
                Writer.WriteSamples(body, SpikeTimes);
                Writer.WriteSamples(body, new int[SpikeTimes.Length]);
            });
            writer.FinishRecording(1000);
            writer.Close();
            return r;
        }

        /// <summary>Sample s (0..3) of sensor (column, row) of the frame stream is 1000 * s + 10 * column + row.</summary>
        public static int FrameValue(int sample, int column, int row) => 1000 * sample + 10 * column + row;

        /// <summary>Tick of the frame stream (µs).</summary>
        public const long FrameTick = 50;

        /// <summary>
        /// Writes a CMOS-MEA style .ncd: one frame stream (frame 0: 3 columns x 2 rows, 4 samples from time 0).
        /// Samples are written sample by sample, each with its sensors column by column.
        /// </summary>
        public static (string path, Guid stream) WriteCmosMeaRecording(string dir, string name = "cmos")
        {
            string path = Path.Combine(dir, name + ".ncd");
            Guid stream = Guid.NewGuid();
            // Four samples at the 50 µs tick make 200 µs.
            var header = new RecordingHeader { RecordingID = 0, Label = name, Duration = 4 * FrameTick };
            header.FrameStreams[stream] = new InfoStreamFrame { Stream = stream, StreamType = enStreamType.Frame, DataSubType = enFrameSubType.CMosSensor, Label = "Sensor Data" };
            // Frame(0, 0, 2, 1) spans 3 columns by 2 rows.
            header.FrameStreams[stream].Entities.Add(new InfoFrame { ID = 0, Label = "Sensors", Tick = FrameTick, ADZero = 0, ADCBits = 16, Frame = new Frame(0, 0, 2, 1) });
            var writer = new Writer { Magic = "CMOS_MEA" };
            writer.Open(path);
            writer.WriteFileHdr(new FileHeader { Date = new DateTime(2021, 2, 3, 4, 5, 6), MeaName = "CMOS-MEA5000", ProgramName = "CMOS-MEA-Control", ProgramVersion = "2.5.0" });
            writer.WriteRecordingHdr(header);
            writer.WriteBlock(stream, 0, 0, 4 * FrameTick, body =>
            {
                // 6 is 3 columns times 2 rows.
                body.Write(6);
                // Row varies fastest, then column, then sample. Index s * 6 + column * 2 + row, so
                // (1, 2, 0) is at 10 with value 1020.
                Writer.WriteSamples(body, (from s in Enumerable.Range(0, 4) from col in Enumerable.Range(0, 3) from row in Enumerable.Range(0, 2) select FrameValue(s, col, row)).ToArray());
            });
            writer.FinishRecording(4 * FrameTick);
            writer.Close();
            return (path, stream);
        }

        /// <summary>
        /// The ExportSettingsInfos of the given streams (the selected ones) as EvaluateExportSettingsInfos builds them
        /// with every stream kind selected.
        /// </summary>
        public static ExportSettingsInfos Infos(IEnumerable<StreamID> selected)
        {
            var infos = new ExportSettingsInfos();
            foreach (StreamID streamID in selected)
            {
                // The description stays empty; only the source instrument is copied from the
                // StreamID.
                var info = new ExportSettingsInfo(streamID.Guid, streamID.Name, String.Empty, streamID.StreamType, streamID.SpecificType) { SourceInstrumentID = streamID.SourceInstrumentID };
                // Stream kinds not listed keep the subtypes the constructor gives them.
                switch (streamID.SpecificType)
                {
                    case EnStreamSpecificType.ElectrodeRawData: case EnStreamSpecificType.FilterData: case EnStreamSpecificType.CrossChannelData:
                        info.AnalogSubType = enAnalogSubType.Electrode; break;
                    case EnStreamSpecificType.AnalogData: case EnStreamSpecificType.GyroData:
                        info.AnalogSubType = enAnalogSubType.AnalogInput; break;
                    case EnStreamSpecificType.Spike: info.SegmentSubType = enSegmentSubType.Spikes; break;
                    case EnStreamSpecificType.DetectedT: info.TimeStampSubType = enTimeStampSubType.Spikes; break;
                    case EnStreamSpecificType.DigitalEvent: info.EventSubType = enEventSubType.DigitalIn; break;
                    case EnStreamSpecificType.Trend: info.SegmentSubType = enSegmentSubType.SweepsTimeBased; break;
                    case EnStreamSpecificType.AverageSegment: info.SegmentSubType = enSegmentSubType.Averages; break;
                }
                infos.AddExportSettingsInfo(info);
            }
            return infos;
        }

        private static StreamID NewStreamID(EnStreamType type, EnStreamSpecificType specificType, string name, out Guid guid)
        {
            var streamID = new StreamID(type, specificType, name);
            // The StreamID constructor creates the guid. It is passed out so the recording header
            // uses the same one.
            guid = streamID.Guid;
            return streamID;
        }

        private static InfoChannel Channel(int id, string label, long tick)
        {
            // 24 bits, 1 nV per unit and zero offset make raw values equal nanovolts, which the
            // export tests compare against.
            return new InfoChannel { ID = id, Label = label, Tick = tick, ADZero = 0, ConversionFactor = 1, ADCBits = 24, Unit = new Unit(enUnit.V, -9) };
        }
    }
}
