/*
 * Round-trips raw data through the Writer and Reader classes: each test writes a file into a
 * temporary folder, reopens it with a Reader and checks the headers and data blocks that come
 * back. Writing follows a fixed order: Open, WriteFileHdr, WriteRecordingHdr, the data blocks,
 * then Close, with FinishRecording before Close in the first test. Reading opens with FileOpen and
 * ends with FileClose. The last test checks that a file without the expected layout is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using Xunit;

namespace DataManager.Tests
{
    public class RawDataFileIOTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("rawdata").FullName;

        public void Dispose()
        {
            // The recursive delete also removes the .msrd files the tests wrote.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RecordingWrittenAsTheMergeWritesItReadsBack()
        {
            Guid electrode = Guid.NewGuid(), analog = Guid.NewGuid(), fileID = Guid.NewGuid();
            var date = new DateTime(2020, 5, 6, 7, 8, 9);
            string path = Path.Combine(dir, "merged.msrd");
            // The Magic set here is what FileHdr.Magic returns after reading, as asserted below.
            var writer = new Writer { Magic = "MULTI_CHANNEL_SUITE" };
            writer.Open(path);
            writer.WriteFileHdr(new FileHeader { Date = date, DateTicks = date.Ticks, Guid = fileID, MeaName = "60MEA", MeaLayout = "60MEA200/30iR", ProgramName = "DM", ProgramVersion = "1.2" });
            var header = new RecordingHeader { RecordingID = 3, Label = "rec" };
            header.AddAnalogStream(electrode, Guid.Empty, enAnalogSubType.Electrode, "Electrode Raw Data");
            // Electrode channels use Tick 100, so sample n of a chunk starting at time T sits at T
            // + 100·n; the time ranges and gaps checked below rely on this.
            header.AddAnalogStreamChannel(electrode, new InfoChannel { ID = 1, Tick = 100 });
            header.AddAnalogStreamChannel(electrode, new InfoChannel { ID = 2, Tick = 100 });
            header.AddAnalogStream(analog, Guid.Empty, enAnalogSubType.AnalogInput, "Analog Data");
            header.AddAnalogStreamChannel(analog, new InfoChannel { ID = 0, Tick = 1000 });
            IWriter output = writer;
            output.WriteRecordingHdr(header);
            foreach (int channel in new[] { 1, 2 })
            {
                // Channel 1 gets 100..109 at time 0 and 110..119 at 1000; channel 2 gets 200..209
                // and 210..219. Ten samples at tick 100 span 0 to 1000, so the second chunk
                // continues the first without a gap.
                output.WriteAnalog(electrode, channel, 0, Enumerable.Range(channel * 100, 10).ToArray());
                output.WriteAnalog(electrode, channel, 1000, Enumerable.Range(channel * 100 + 10, 10).ToArray());
                output.WriteAnalog(electrode, channel, 5000, new[] { -1, -2 }); // after a gap
            }
            output.WriteAnalog(analog, 0, 0, new[] { 7, 8, 9 });
            // The 5200 passed here is read back as the recording's Duration.
            output.FinishRecording(5200);
            output.Close();

            var reader = new Reader();
            reader.FileOpen(path);
            Assert.Equal(("MULTI_CHANNEL_SUITE", fileID, date, "60MEA200/30iR"), (reader.FileHdr.Magic, reader.FileHdr.Guid, reader.FileHdr.Date, reader.FileHdr.MeaLayout));
            RecordingHeader read = reader.RecordingHdr[0];
            Assert.Equal((3, "rec", 5200L, enAnalogSubType.AnalogInput), (read.RecordingID, read.Label, read.Duration, read.AnalogStreams[analog].DataSubType));
            // The channel IDs come back as 1 and 2, the order in which they were added.
            Assert.Equal(new[] { 1, 2 }, read.AnalogStreams[electrode].Entities.GetIDs());
            Assert.Equal(100, read.AnalogStreams[electrode].Entities[2].Tick);

            // the merge's loop
            Assert.True(reader.SetReaderPosition(0, electrode));
            var chunks = new List<DataChunk<int>>();
            // ReadNextAnalog returns null once the channel's chunks are used up, which ends the
            // loop after the three chunks of channel 2.
            for (DataChunk<int> chunk; (chunk = reader.ReadNextAnalog<int>(electrode, 2)) != null;)
            {
                chunks.Add(chunk);
            }
            Assert.Equal(new[] { 0L, 1000, 5000 }, chunks.Select(chunk => chunk.TimeStamp));
            // Only the final chunk carries Last.
            Assert.Equal(new[] { false, false, true }, chunks.Select(chunk => chunk.Last));
            // The second chunk of channel 2 starts at 2·100 + 10 = 210.
            Assert.Equal(210, chunks[1].Data[0]);

            // by time: one entry per stretch without gaps; a range cuts samples (tick 100 µs), samples convert to the asked type
            Dictionary<long, int[]> all = reader.GetChannelData<int>(0, electrode, 1);
            // The chunks at 0 and 1000 join into one entry of 20 samples (100..119) because the
            // first ends where the second begins; the chunk at 5000 gets its own key.
            Assert.Equal(new[] { 0L, 5000 }, all.Keys);
            Assert.Equal(Enumerable.Range(100, 20), all[0]);
            // With tick 100, the range 850 to 1250 keeps the samples at 900, 1000, 1100 and 1200.
            // These are 109, the last sample of the first chunk, and 110, 111 and 112 from the
            // second. They are keyed by the first kept time, 900, and the int samples come out as
            // double.
            Assert.Equal(new[] { 109.0, 110, 111, 112 }, reader.GetChannelData<double>(0, electrode, 1, 850, 1250)[900]);

            // positioned: the chunk holding the time, then on; past the end nothing
            Assert.True(reader.SetReaderPosition(0, electrode, 1, 1500));
            // Time 1500 lies in the chunk that starts at 1000 and covers up to 2000, so that chunk
            // is read next.
            Assert.Equal(1000, reader.ReadNextAnalog<int>(electrode, 1).TimeStamp);
            // Time 6000 lies past the last chunk, which ends at 5000 + 2·100 = 5200. Positioning
            // fails and the next read returns null.
            Assert.False(reader.SetReaderPosition(0, electrode, 1, 6000));
            Assert.Null(reader.ReadNextAnalog<int>(electrode, 1));
            reader.FileClose();
        }

        [Fact]
        public void EventsSegmentsAveragesTimeStampsAndFramesReadBack()
        {
            Guid events = Guid.NewGuid(), segments = Guid.NewGuid(), averages = Guid.NewGuid(), stamps = Guid.NewGuid(), frames = Guid.NewGuid();
            var header = new RecordingHeader();
            header.AddEventStream(events, Guid.Empty, enEventSubType.DigitalPort, "Events");
            header.AddEventStreamEntity(events, new InfoEvent { ID = 0 });
            header.AddSegmentStream(segments, Guid.Empty, enSegmentSubType.Spike, "Spikes");
            header.AddSegmentStreamEntity(segments, new InfoSegment { ID = 4 });
            header.AddSegmentStream(averages, Guid.Empty, enSegmentSubType.Average, "Averages");
            header.AddSegmentStreamEntity(averages, new InfoSegment { ID = 0 });
            header.AddTimeStampStream(stamps, Guid.Empty, enTimeStampSubType.NeuralSpike, "Stamps");
            header.AddTimeStampStreamEntity(stamps, new InfoTimeStamp { ID = 1 });
            // Frame streams get no Add helper here, so the stream goes into FrameStreams directly
            // and its entity into Entities.
            header.FrameStreams[frames] = new InfoStreamFrame { Stream = frames, StreamType = enStreamType.Frame };
            header.FrameStreams[frames].Entities.Add(new InfoFrame { ID = 0, Tick = 50 });
            string path = Path.Combine(dir, "kinds.msrd");
            var writer = new Writer();
            writer.Open(path);
            // A default Writer and an empty FileHeader still give a readable file.
            writer.WriteFileHdr(new FileHeader());
            writer.WriteRecordingHdr(header);
            for (int i = 0; i < 3; i++)
            {
                // The events sit at 0, 100 and 200, each with duration 10. The first carries null
                // info and the others carry {i}, which is why first.Info is null and event 2 reads
                // back {2}.
                writer.WriteBlock(events, 0, 100 * i, 10, body => Writer.WriteSamples(body, i == 0 ? null : new[] { i }));
                // Each segment block writes 1 and 7 before the samples {i, 5}. On reading, 7 comes
                // back as the key of Segments, holding {2, 5} for the third block.
                writer.WriteBlock(segments, 4, 100 * i, 0, body =>
                {
                    body.Write(1);
                    body.Write(7);
                    Writer.WriteSamples(body, new short[] { (short)i, 5 });
                });
            }
            // The block starts at 1000 with duration 500, so it reads back with From 1000 and To
            // 1500. The 12 comes back as Samples, and the second sample array comes back as
            // StdDev.
            writer.WriteBlock(averages, 0, 1000, 500, body =>
            {
                body.Write(12);
                Writer.WriteSamples(body, new[] { 1, 2 });
                Writer.WriteSamples(body, new[] { 3, 4 });
            });
            // The time stamps 10 and 30 come back as From and To, and the second array supplies
            // each stamp's Tag.
            writer.WriteBlock(stamps, 1, 10, 20, body =>
            {
                Writer.WriteSamples(body, new long[] { 10, 30 });
                Writer.WriteSamples(body, new[] { 0, 1 });
            });
            // Read back, Data[1].Data is {10, 20, 30}, so the interleaved values are split between
            // the channels in turn.
            writer.WriteBlock(frames, 0, 0, 150, body =>
            {
                body.Write(2); // channels: 1, 2, 3 and 10, 20, 30
                Writer.WriteSamples(body, new[] { 1, 10, 2, 20, 3, 30 });
            });
            writer.Close();

            IRawDataReader reader = new Reader();
            reader.FileOpen(path);
            RecordingHeader read = reader.RecordingHdr[0];
            Assert.Equal(enSegmentSubType.Average, read.SegmentStreams[averages].DataSubType);
            // ContainsEntity is true only for the entity IDs that were added to a stream.
            Assert.True(read.ContainsEntity(stamps, 1) && read.ContainsEntity(events, 0) && !read.ContainsEntity(events, 1));
            Assert.Equal(50, read.FrameStreams[frames].Entities.GetItems()[0].Tick);

            DataEvent<int> first = reader.ReadNextEvent<int>(events, 0, 4);
            Assert.Equal((0L, 10L, null, false), (first.TimeStamp, first.Duration, first.Info, first.Last));
            Assert.Equal(new[] { 2 }, reader.GetEvents<int>(0, events, 0)[2].Info);
            Assert.Equal(new[] { 100L, 200 }, reader.GetDataEvents(0, events, 0, 50, 1000, 150, false).Select(e => e.TimeStamp));
            Assert.Equal(new[] { 100L }, reader.GetDataEvents(0, events, 0, 50, 1000, 150, true).Select(e => e.TimeStamp));

            // segments: two read, backwards again, then all forwards to the end
            reader.ReadNextSegment<int>(segments, 4, 4);
            reader.ReadNextSegment<int>(segments, 4, 4);
            // After the two forward reads, reading backwards returns the blocks at 0 and 100 and
            // moves the position back to the start.
            Assert.Equal(new[] { 0L, 100 }, reader.ReadSegments<int>(segments, 4, 4, 5, false).Select(s => s.TimeStamp));
            List<DataSegment<int>> forward = reader.ReadSegments<int>(segments, 4, 4, 5, true);
            // From the start, the forward read returns all three blocks, and only the third
            // carries Last.
            Assert.Equal((3, true), (forward.Count, forward[2].Last));
            Assert.Equal(new[] { 2, 5 }, forward[2].Segments[7]);
            // The position is now past the last block, so nothing is left to read.
            Assert.Null(reader.ReadNextSegment<int>(segments, 4, 4));
            var (found, inRange) = reader.GetDataSegment(0, segments, 4, 100, 200, 0, false, out bool more);
            Assert.Equal((true, 1, true), (found, inRange.Count, more));

            DataAverage<int> average = reader.ReadNextAverage<int>(averages, 0, 4);
            Assert.Equal((1000L, 1500L, 12, true), (average.From, average.To, average.Samples, average.Last));
            Assert.Equal(new[] { 3, 4 }, average.StdDev);

            DataTimeStamp timeStamps = reader.ReadNextTimeStamp(stamps, 1);
            Assert.Equal((10L, 30L, 1), (timeStamps.From, timeStamps.To, timeStamps.TimeStamps[1].Tag));
            Assert.Equal(new[] { 10L, 30 }, reader.GetTimeStamps(0, stamps, 1).Select(t => t.Timestamp));
            Assert.False(reader.GetDataTimeStamp(0, stamps, 1, 0, 20, 0, false).Last);

            Assert.Equal(6, reader.ReadNextFrame<int>(frames, 0, 4).Data.Length);
            RawDataPacket<int> packet = reader.GetFrameData<int>(0, frames, 0);
            Assert.Equal((0L, 150L), (packet.From, packet.To));
            Assert.Equal(new[] { 10, 20, 30 }, packet.Data[1].Data);
            // With frame Tick 50, channel 0 between 50 and 1000 holds the samples at 50 and 100,
            // which are 2 and 3, keyed by 50.
            Assert.Equal(new[] { 2, 3 }, reader.GetFrameChannelData<int>(0, frames, 0, 0, 50, 1000)[50]);
            reader.FileClose();
        }

        [Fact]
        public void FileThatIsNoRawDataFileIsRefused()
        {
            string path = Path.Combine(dir, "other.msrd");
            File.WriteAllText(path, "<RecorderSettings/>");
            // A text file is not in the raw data layout, so FileOpen throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new Reader().FileOpen(path));
        }
    }
}
