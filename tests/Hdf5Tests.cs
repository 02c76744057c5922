/*
 * Round-trip tests for the HDF5 stream file library. Each test writes a file into its own fresh
 * temp directory with Writer, in a fixed order: Open, AddAcquisition, AddStream (plus
 * AddStreamDatasets for analog and frame streams), the write calls, then Close. It then opens the
 * file with Reader and compares every value to what was written. The channel and frame tests also
 * run Replayer over the file and collect the events it raises. Shared helpers build channel
 * metadata and write two analog blocks, and AssertChannels checks their concatenation, so several
 * tests assert the same data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Branelor.DataStream;
using Branelor.Hdf5.FileIO;
using Xunit;

namespace DataManager.Tests
{
    /// <summary>
    /// HDF5 stream files (Branelor.Hdf5.FileIO): Writer writes, Reader reads back, Replayer replays.
    /// </summary>
    public class Hdf5Tests
    {
        static string TempFile(string name)
        {
            // The Guid gives every call its own directory, so parallel tests never share a file;
            // the directory is left behind.
            string dir = Path.Combine(Path.GetTempPath(), "Hdf5Tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        static InfoChannel Channel(int id)
        {
            return new InfoChannel { ID = id, GroupID = 1, Label = "E" + id, RawDataType = enRawDataType.Int, Unit = new Unit(enUnit.V, -9), Tick = 100, ADCBits = 24, ConversionFactor = 59605 };
        }

        static InfoStreamAnalog AnalogStream(params int[] ids)
        {
            var stream = new InfoStreamAnalog { Label = "Electrode Raw Data", Stream = Guid.NewGuid(), StreamType = enStreamType.Analog, DataSubType = enAnalogSubType.Electrode };
            foreach (int id in ids)
                stream.Entities.Add(Channel(id));
            return stream;
        }

        static FileMeta Meta()
        {
            return new FileMeta { ProgramName = "Tests", ProgramVersion = "1.2", DateTimeTicks = 637000000000000000 };
        }

        /// <summary>Writes two channel blocks of 3 and 2 samples into a new acquisition of an open writer.</summary>
        static InfoStreamAnalog WriteChannels(Writer writer, Hdf5Group acquisition)
        {
            // The ids 3 and 7 become the entity keys used in every dictionary below and in
            // AssertChannels.
            InfoStreamAnalog stream = AnalogStream(3, 7);
            // Analog and frame streams get AddStreamDatasets on the value AddStream returns; the
            // event, time value, spike and segment streams in these tests need only AddStream.
            writer.AddStreamDatasets(writer.AddStream(acquisition, stream), stream);
            // First block: three samples per channel starting at timestamp 0, passed as plain
            // arrays keyed by entity ID.
            writer.WriteChannel(stream.Stream, 0, new Dictionary<int, int[]> { { 3, new[] { 1, -2, 3 } }, { 7, new[] { 4, 5, 6 } } });
            // int.MaxValue shows that the stored values are neither truncated nor overflowed.
            var chunks = new Dictionary<int, DataChunk<int>> { { 3, new DataChunk<int>(3, 300, true, new[] { 7, 8 }) }, { 7, new DataChunk<int>(7, 300, true, new[] { 9, int.MaxValue }) } };
            // Second block: a RawDataPacket covering 300 to 500, which must be appended after the
            // first block for each channel.
            writer.WriteChannel(stream.Stream, 300, new RawDataPacket<int>(300, 500, chunks));
            return stream;
        }

        static void AssertChannels(Dictionary<int, int[]> data)
        {
            // Each channel reads back as its two blocks concatenated in write order: 3 + 2 = 5
            // samples.
            Assert.Equal(new[] { 1, -2, 3, 7, 8 }, data[3]);
            Assert.Equal(new[] { 4, 5, 6, 9, int.MaxValue }, data[7]);
        }

        [Fact]
        public async Task ChannelsEventsAndTimeValuesRoundTripWithLabBookAndMeta()
        {
            string file = TempFile("data.h5");
            var labBook = new LabBook { MeaName = "MEA1", StudyName = "Study", Operator = "Op", RecordingDuration = 500, Tags = new List<string> { "a", "b" }, Notes = "notes" };
            var writer = new Writer();
            writer.Open(file, Meta(), labBook);
            Hdf5Group acq = writer.AddAcquisition("acquisition", new DataSourceMeta { DateTicks = 456, From = 0, To = 500 });
            InfoStreamAnalog analog = WriteChannels(writer, acq);

            var events = new InfoStreamEvent { Label = "Events", Stream = Guid.NewGuid(), StreamType = enStreamType.Event, DataSubType = enEventSubType.DigitalPort };
            events.Entities.Add(new InfoEvent { ID = 1, Label = "Trigger", RawDataType = enRawDataType.Int });
            events.Entities.Add(new InfoEvent { ID = 2, Label = "Gate", RawDataType = enRawDataType.Int });
            writer.AddStream(acq, events);
            // This overload takes a prebuilt DataEvent (entity 2, time 50, duration 25, info 22);
            // the loop uses the overload that takes the parts separately.
            writer.WriteEvent(events.Stream, new DataEvent<int>(2, 50L, 25L, false, new[] { 22 }));
            for (int i = 1; i <= 120; i++) // more than one chunk of 100 events
                writer.WriteEvent(events.Stream, 1, 100L * i, 0L, new[] { i * 11 });

            var timeValues = new InfoStreamTimeValue { Label = "Rates", Stream = Guid.NewGuid(), StreamType = enStreamType.TimeValue, DataSubType = enTimeValueSubType.Analyzer };
            timeValues.Entities.Add(new InfoTimeValue { ID = 5, Label = "Rate", Unit = new Unit(enUnit.Hz, 0) });
            writer.AddStream(acq, timeValues);
            writer.WriteTimeValue(timeValues.Stream, 5, 1000, 2.5);
            writer.WriteTimeValue(timeValues.Stream, 5, 2000, -0.125);
            writer.UpdateAcquisitionDuration(500);
            writer.Close();

            var reader = new Reader();
            Assert.True(reader.Open(file));
            Assert.Equal("Tests", reader.File.Meta.ProgramName);
            Assert.Equal("1.2", reader.File.Meta.ProgramVersion);
            Assert.Equal(637000000000000000, reader.File.Meta.DateTimeTicks);
            Assert.Equal("MEA1", reader.File.LabBook.MeaName);
            Assert.Equal("Study", reader.File.LabBook.StudyName);
            Assert.Equal(500, reader.File.LabBook.RecordingDuration);
            Assert.Equal(new[] { "a", "b" }, reader.File.LabBook.Tags);
            Assert.Equal(456, reader.File.Acquisition.Meta.DateTicks);
            Assert.Equal(enAnalogSubType.Electrode, reader.File.Acquisition.ChannelData[analog.Stream].SubType);
            // With no time range, the full five samples per channel come back.
            AssertChannels(await reader.ReadChannelDataAsync<int>(analog.Stream, 1));
            // Channel 3 holds 7 at 300 and 8 at 400 (block start 300 plus one tick of 100), so the
            // range 400 to 500 returns only 8.
            Assert.Equal(new[] { 8 }, (await reader.ReadChannelDataAsync<int>(analog.Stream, 1, 400, 500))[3]);

            Dictionary<int, List<DataEvent<int>>> readEvents = await reader.ReadEventsAsync<int>(events.Stream);
            // Events must come back in write order across the chunk boundary (100 + 20); for i =
            // 120 the tuple is (12000, 0, 1320).
            Assert.Equal(Enumerable.Range(1, 120).Select(i => (100L * i, 0L, i * 11)), readEvents[1].Select(e => (e.TimeStamp, e.Duration, e.Info.Single())));
            DataEvent<int> gate = Assert.Single(readEvents[2]);
            Assert.Equal((50L, 25L, 22), (gate.TimeStamp, gate.Duration, gate.Info.Single()));

            // Results are keyed by entity ID, here 5.
            List<DataTimeValue> values = (await reader.ReadTimeValuesAsync(timeValues.Stream))[5];
            Assert.Equal(new[] { (1000L, 2.5), (2000L, -0.125) }, values.Select(v => (v.TimeStamp, v.Value)));
            reader.Close();

            var replayer = new Replayer();
            var packets = new List<Replayer.ChannelDataEventArgs<int>>();
            // Each raised event appends its args to the list, so the order of dispatch is kept.
            replayer.EvtChannelData += packets.Add;
            Assert.True(replayer.Open(file));
            // Only the analog stream is listed, so only channel packets are raised.
            await replayer.DispatchAsync(new List<Guid> { analog.Stream }, CancellationToken.None, null);
            replayer.Close();
            Replayer.ChannelDataEventArgs<int> packet = Assert.Single(packets);
            // Replay joins both written blocks into one packet covering 0 to 500, with TimeStamp
            // 0.
            Assert.Equal((analog.Stream, 0L, 0L, 500L), (packet.Stream, packet.TimeStamp, packet.DataPacket.From, packet.DataPacket.To));
            AssertChannels(packet.DataPacket.Data.ToDictionary(chunk => chunk.Key, chunk => chunk.Value.Data));
        }

        [Fact]
        public async Task SpikesAndSegmentsRoundTripWithoutLabBook()
        {
            string file = TempFile("spikes.h5");
            var writer = new Writer();
            writer.Open(file, Meta());
            Hdf5Group acq = writer.AddAcquisition("acquisition", new DataSourceMeta());

            var spikes = new InfoStreamSpike { Label = "Spikes", Stream = Guid.NewGuid(), StreamType = enStreamType.Spike, DataSubType = enSpikeSubType.Single };
            spikes.Entities.Add(new InfoSpike { ID = 4, Label = "S4", PreInterval = 200, PostInterval = 100, Tick = 100, DataType = enRawDataType.Double, Unit = new Unit(enUnit.V, -6) });
            writer.AddStream(acq, spikes);
            writer.WriteSpike(spikes.Stream, 4, 1000, new[] { 1.5, -2.5, 3.5 });
            writer.WriteSpike(spikes.Stream, 4, 5000, new[] { 0.0, 4.0, -8.0 });

            var segments = new InfoStreamSegment { Label = "Cutouts", Stream = Guid.NewGuid(), StreamType = enStreamType.Segment, DataSubType = enSegmentSubType.Spike };
            var segment = new InfoSegment { ID = 9, Label = "C9", PreInterval = -200, PostInterval = 200, SegmentType = enSegmentType.Cutout };
            segment.SourceChannels.Add(3, Channel(3));
            segment.SourceChannels.Add(7, Channel(7));
            segments.Entities.Add(segment);
            writer.AddStream(acq, segments);
            for (int i = 0; i < 12; i++) // more than one chunk of 10 segments
                writer.WriteSegment(segments.Stream, 9, new DataSegment<int>(9, 1000L * i, false, new Dictionary<int, int[]> { { 3, new[] { i, 1, 2, 3 } }, { 7, new[] { -i, 5, 6, 7 } } }));
            writer.Close();

            var reader = new Reader();
            Assert.True(reader.Open(file));
            Assert.Equal(Guid.Empty, reader.File.LabBook.SourceFileID);
            List<DataSpike> readSpikes = (await reader.ReadSpikesAsync(spikes.Stream))[4];
            Assert.Equal(new[] { 1000L, 5000L }, readSpikes.Select(s => s.TimeStamp));
            Assert.Equal(new[] { 1.5, -2.5, 3.5, 0.0, 4.0, -8.0 }, readSpikes.SelectMany(s => s.Waveform));

            List<DataSegment<int>> readSegments = await reader.ReadSegmentsAsync<int>(segments.Stream, 9);
            Assert.Equal(Enumerable.Range(0, 12).Select(i => 1000L * i), readSegments.Select(s => s.TimeStamp));
            // Index 11 is the twelfth segment (i = 11), so it lies in the second chunk of 10.
            Assert.Equal(new[] { 11, 1, 2, 3 }, readSegments[11].Segments[3]);
            Assert.Equal(new[] { -11, 5, 6, 7 }, readSegments[11].Segments[7]);
            reader.Close();
        }

        static InfoStreamFrame FrameStream()
        {
            var stream = new InfoStreamFrame { Label = "Sensor Data", Stream = Guid.NewGuid(), StreamType = enStreamType.Frame, DataSubType = enFrameSubType.CMosSensor };
            // Data type Short matches the short samples the frame test writes and reads.
            var frame = new InfoFrame { ID = 1, Label = "Sensors", RawDataType = enRawDataType.Short, Tick = 20000, Frame = new Frame(1, 1, 2, 3) };
            frame.SetSensorConversionFactor(2, 3, 7);
            stream.Entities.Add(frame);
            return stream;
        }

        [Fact]
        public async Task FramesRoundTripAndReplayRaisesFrameEvents()
        {
            string file = TempFile("frames.h5");
            InfoStreamFrame stream = FrameStream();
            // 48 samples = 8 frames × 2 × 3 sensors; i * 3 - 20 makes each value distinct and
            // includes negatives.
            short[] samples = Enumerable.Range(0, 8 * 2 * 3).Select(i => (short)(i * 3 - 20)).ToArray();
            var writer = new Writer();
            writer.Open(file, Meta());
            Hdf5Group acq = writer.AddAcquisition("acquisition", new DataSourceMeta());
            writer.AddStreamDatasets(writer.AddStream(acq, stream), stream);
            // Each block holds 4 frames of 2 × 3 samples, and its span of 80000 equals 4 frames at
            // Tick 20000.
            writer.WriteDataBlock(stream.Stream, 1, 0, 80000, new DataBlock<short>(samples.Take(24).ToArray(), new[] { 4, 2, 3 }, new DataBlockMeta()));
            writer.WriteDataBlock(stream.Stream, 1, 80000, 160000, new DataBlock<short>(samples.Skip(24).ToArray(), new[] { 4, 2, 3 }, new DataBlockMeta()));
            writer.Close();

            var reader = new Reader();
            Assert.True(reader.Open(file));
            // Reading the whole stream joins both blocks into dims [8, 2, 3].
            DataBlock<short> block = await reader.ReadSensorDataAsync<short>(stream.Stream, 1, 1, new Frame(1, 1, 2, 3));
            Assert.Equal(samples, block.Data);
            Assert.Equal(new[] { 8, 2, 3 }, block.Dims);
            Assert.Equal(7, block.Meta.ConversionFactor[1, 2]);
            DataBlock<short> part = await reader.ReadSensorDataAsync<short>(stream.Stream, 1, 1, new Frame(2, 2, 2, 3), 20000, 60000);
            // Frames at 20000 and 40000 start at sample offsets 6 and 12, and the sub-frame
            // selects offsets 4 and 5 within each; the frame at 60000 is not part of the result.
            Assert.Equal(new short[] { samples[6 + 4], samples[6 + 5], samples[12 + 4], samples[12 + 5] }, part.Data);
            reader.Close();

            var replayer = new Replayer();
            var frames = new List<Replayer.FrameDataEventArgs>();
            replayer.EvtFrameData += frames.Add;
            Assert.True(replayer.Open(file));
            await replayer.DispatchAsync(new List<Guid> { stream.Stream }, CancellationToken.None, null);
            replayer.Close();
            Assert.Equal(2, frames.Count); // chunks of 100 ms = 5 frames
            Assert.All(frames, f => Assert.Equal(stream.Stream, f.Stream));
            Assert.Equal(samples, frames.SelectMany(f => f.DataPacket[1].Data));
            // The first packet holds 5 frames (0 to 100000) and the second the remaining 3 (100000
            // to 160000), 8 in all.
            Assert.Equal(new[] { (0L, 100000L), (100000L, 160000L) }, frames.Select(f => (f.DataPacket[1].Meta.From, f.DataPacket[1].Meta.To)));
        }

        [Fact]
        public async Task GzipAndShufflingFileReadsBackEqual()
        {
            string file = TempFile("compressed.h5");
            var writer = new Writer();
            // The extra true argument turns on compression; reading needs no matching flag, and
            // the same assertions must hold as for the plain file.
            writer.Open(file, Meta(), true);
            InfoStreamAnalog stream = WriteChannels(writer, writer.AddAcquisition("acquisition", new DataSourceMeta()));
            writer.Close();

            var reader = new Reader();
            Assert.True(reader.Open(file));
            AssertChannels(await reader.ReadChannelDataAsync<int>(stream.Stream, 1));
            reader.Close();
        }

        [Fact]
        public async Task ExternalLinkResolvesToOtherFilesAcquisition()
        {
            string target = TempFile("target.h5");
            var writer = new Writer();
            writer.Open(target, Meta());
            InfoStreamAnalog stream = WriteChannels(writer, writer.AddAcquisition(BaseH5IO.TypeAcquisition, new DataSourceMeta { DateTicks = 99 }));
            writer.Close();
            string source = Path.Combine(Path.GetDirectoryName(target), "source.h5");
            var linker = new Writer();
            // The source file is opened and closed with no acquisition, so its only acquisition
            // comes from the link.
            linker.Open(source, Meta());
            linker.Close();
            // The link is added with a static call on the closed files' paths.
            Writer.AddLinkToExternalAcquisition(source, target);

            var reader = new Reader();
            Assert.True(reader.Open(source));
            // The reader reports the path the link resolves to, and both metadata and channel data
            // come from the target.
            Assert.Equal(target, reader.GetAcquisitionTargetPath());
            Assert.Equal(99, reader.File.Acquisition.Meta.DateTicks);
            AssertChannels(await reader.ReadChannelDataAsync<int>(stream.Stream, 1));
            reader.Close();
        }

        [Fact]
        public void FilesThatAreNoStreamFilesAreRefused()
        {
            string plain = TempFile("plain.h5");
            // A valid HDF5 file created directly through HDF.PInvoke, lacking the stream file
            // identifier.
            HDF.PInvoke.H5F.close(HDF.PInvoke.H5F.create(plain, HDF.PInvoke.H5F.ACC_TRUNC));
            string text = Path.Combine(Path.GetDirectoryName(plain), "text.h5");
            // A file with the .h5 extension that is not HDF5 at all; Open must return false rather
            // than throw.
            File.WriteAllText(text, "no hdf5");

            Assert.False(Hdf5File.HasBranelorIdentifier(plain));
            Assert.False(new Reader().Open(plain));
            Assert.False(new Reader().Open(text));
            // A missing path throws, unlike the two existing but refused files, which give false.
            Assert.Throws<Hdf5FileNotFoundException>(() => Hdf5File.HasBranelorIdentifier(plain + ".missing"));
        }
    }
}
