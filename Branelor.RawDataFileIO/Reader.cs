/*
 * Reads raw data files in the tagged layout that Writer defines: an ASCII signature, the file
 * header, then a run of one-byte tagged records that start a recording, carry one data block of an
 * entity, or close a recording with its duration. FileOpen scans the whole file once, parsing
 * every header but keeping only the time stamp, duration and payload offset of each block, grouped
 * by recording, stream and entity. ReadNext* walk these block lists with a per-entity cursor set
 * by SetReaderPosition, while the Get* methods filter the lists by time and decode the matching
 * blocks. Every decode first seeks the single shared BinaryReader to a payload, so the file must
 * stay open until FileClose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Branelor.DataStream;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// Reads raw data files (.msrd, .ncd, .mwd, .c2d) in the layout described in Writer.cs. FileOpen reads the headers
    /// and notes where the data blocks of each entity lie; the data are read from the file when asked for.
    /// </summary>
    public class Reader : IRawDataReader
    {
        /// <summary>
        /// Location of one data block, noted by FileOpen so that the payload can be decoded later,
        /// only when it is asked for.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Start of the block in µs; range filters and SetReaderPosition compare against this
            /// value.
            /// </summary>
            public long TimeStamp;
            /// <summary>
            /// Time span of the block in µs; TimeStamp + Duration is the exclusive end used by the
            /// overlap tests.
            /// </summary>
            public long Duration;
            /// <summary>
            /// Byte offset of the payload, just past its length field; At seeks here before each
            /// decode.
            /// </summary>
            public long Position;
        }

        /// <summary>
        /// The one open file; each decode repositions it, so reads on one instance cannot overlap.
        /// </summary>
        private BinaryReader reader;
        /// <summary>
        /// Block lists in file order, keyed by (recording number, stream, entity ID); an entity
        /// that has no blocks has no key.
        /// </summary>
        private Dictionary<(int, Guid, int), List<Block>> blocks;
        /// <summary>
        /// Index of the next block that ReadNext* returns for a (stream, entity) pair; it carries
        /// no recording number, which comes from streamRecordings. A missing key reads as 0, and an
        /// index equal to the list count means the entity is exhausted.
        /// </summary>
        private Dictionary<(Guid, int), int> cursors;
        /// <summary>
        /// The recording that the last positioning call chose for each stream; Next uses recording
        /// 0 for a stream that was never positioned.
        /// </summary>
        private Dictionary<Guid, int> streamRecordings;

        public FileHeader FileHdr { get; private set; }

        /// <summary>
        /// The recording headers, keyed by the recording's number in the file (0, 1, ...).
        /// </summary>
        public Dictionary<int, RecordingHeader> RecordingHdr { get; private set; }

        public List<int> Recordings => new List<int>(RecordingHdr.Keys);

        /// <summary>
        /// Opens the file and reads its headers.
        /// </summary>
        /// <exception cref="InvalidDataException">The file is no raw data file.</exception>
        public void FileOpen(string fileName)
        {
            // The signature is checked before any header field is parsed; on a mismatch the reader
            // is disposed, releasing the file handle, before the exception is thrown.
            reader = new BinaryReader(File.OpenRead(fileName));
            if (Encoding.ASCII.GetString(reader.ReadBytes(Writer.Signature.Length)) != Writer.Signature)
            {
                reader.Dispose();
                throw new InvalidDataException(fileName + " is not a raw data file");
            }
            // The format has no field markers, so these reads must keep the exact order in which
            // the header was written.
            FileHdr = new FileHeader
            {
                Magic = reader.ReadString(),
                FileType = reader.ReadString(),
                FileVersion = reader.ReadInt32(),
                Guid = new Guid(reader.ReadBytes(16)),
                Date = DateTime.FromBinary(reader.ReadInt64()),
                DateTicks = reader.ReadInt64(),
                MeaName = reader.ReadString(),
                MeaLayout = reader.ReadString(),
                ProgramName = reader.ReadString(),
                ProgramVersion = reader.ReadString(),
                Comment = reader.ReadString(),
                CheckSum = reader.ReadInt32()
            };
            // All maps are rebuilt, so calling FileOpen again on the same instance drops the
            // blocks and cursors of the previous file.
            RecordingHdr = new Dictionary<int, RecordingHeader>();
            blocks = new Dictionary<(int, Guid, int), List<Block>>();
            cursors = new Dictionary<(Guid, int), int>();
            streamRecordings = new Dictionary<Guid, int>();
            // Starts at -1 so that the first recording tag yields recording 0; each block and end
            // tag belongs to the most recent recording, and an end tag seen before any recording
            // looks up key -1 and throws KeyNotFoundException.
            int recording = -1;
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                switch (reader.ReadByte())
                {
                    case Writer.TagRecording:
                        // Recordings are numbered by their order in the file, not by the
                        // RecordingID stored in their header.
                        RecordingHdr[++recording] = ReadRecordingHeader();
                        break;
                    case Writer.TagBlock:
                        // Tuple elements are evaluated left to right, so the 16 GUID bytes are
                        // read before the entity ID, as the layout requires.
                        var key = (recording, new Guid(reader.ReadBytes(16)), reader.ReadInt32());
                        var block = new Block { TimeStamp = reader.ReadInt64(), Duration = reader.ReadInt64() };
                        int length = reader.ReadInt32();
                        // The payload offset is saved before the payload is skipped, so that only
                        // the headers are parsed and scan time grows with the number of blocks,
                        // not with the amount of data.
                        block.Position = reader.BaseStream.Position;
                        reader.BaseStream.Seek(length, SeekOrigin.Current);
                        if (!blocks.ContainsKey(key))
                        {
                            blocks[key] = new List<Block>();
                        }
                        blocks[key].Add(block);
                        break;
                    case Writer.TagEnd:
                        // Replaces the Duration that was read from the recording header.
                        RecordingHdr[recording].Duration = reader.ReadInt64();
                        break;
                }
            }
        }

        public void FileClose()
        {
            // The headers stay usable after closing, but any data read after this point uses the
            // disposed reader.
            reader.Dispose();
        }

        public InfoFile GetFileInfo(string fileName)
        {
            // A second instance keeps this reader's open file, blocks and cursors untouched; only
            // its headers are returned, and its block list is dropped.
            var fileReader = new Reader();
            fileReader.FileOpen(fileName);
            fileReader.FileClose();
            return new InfoFile(fileReader.FileHdr, fileReader.RecordingHdr);
        }

        /// <summary>
        /// Sets the reader of every entity of the stream to the start of the recording.
        /// </summary>
        public bool SetReaderPosition(int recording, Guid stream)
        {
            // The stream's recording is set before the check, so even a call that returns false
            // sends later ReadNext* calls for this stream to that recording.
            streamRecordings[stream] = recording;
            // ToList copies the keys so that the dictionary is not changed while it is being
            // enumerated; a removed cursor reads as 0, so every entity of the stream restarts at
            // its first block.
            foreach ((Guid, int) key in cursors.Keys.Where(key => key.Item1 == stream).ToList())
            {
                cursors.Remove(key);
            }
            // Checks only that the recording exists and declares the stream, not that any blocks
            // exist.
            return RecordingHdr.TryGetValue(recording, out RecordingHeader header) && header.Streams.Any(info => info.Stream == stream);
        }

        public bool SetReaderPosition(int recording, Guid stream, int id)
        {
            // Every block matches, so the cursor goes to index 0, or to the end of the list (so
            // the next read returns null) when the entity has no blocks.
            Seek(recording, stream, id, block => true);
            // The result shows whether the header declares the entity, not whether it has data.
            return Has(recording, stream, id);
        }

        /// <summary>
        /// Sets the reader of an entity to the first data block that holds or follows the time stamp.
        /// </summary>
        public bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp)
        {
            // Example: blocks start at 0 and 100 and each lasts 100 µs, and timeStamp is 150. The
            // first block fails both tests (0 < 150 and 100 <= 150); the second covers it (200 >
            // 150), so the cursor becomes 1.
            return Seek(recording, stream, id, block => block.TimeStamp >= timeStamp || block.TimeStamp + block.Duration > timeStamp);
        }

        public bool SetReaderPosition(int recording, Guid stream, List<int> channelIDs, long timeStamp)
        {
            // Count visits every ID without stopping early, so all channels are positioned even
            // after one fails.
            return channelIDs.Count(id => !SetReaderPosition(recording, stream, id, timeStamp)) == 0;
        }

        /// <summary>
        /// As SetReaderPosition(recording, stream, id, timeStamp); backwards: to the last data block starting at or before the time stamp.
        /// </summary>
        public bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp, bool forward)
        {
            // Example: blocks start at 0, 100 and 200, and timeStamp is 150. FindLastIndex picks
            // the block at 100; if no block matches, the cursor goes to the end of the list.
            return forward ? SetReaderPosition(recording, stream, id, timeStamp) : Seek(recording, stream, id, block => block.TimeStamp <= timeStamp, true);
        }

        /// <summary>
        /// Sets the reader of every entity of the stream that has data to the time stamp.
        /// </summary>
        public bool SetReaderPosition(int recording, Guid stream, long timeStamp)
        {
            // The IDs come from the block keys, so only entities with at least one block in this
            // recording are positioned; the others keep their cursors.
            return SetReaderPosition(recording, stream, blocks.Keys.Where(key => key.Item1 == recording && key.Item2 == stream).Select(key => key.Item3).ToList(), timeStamp);
        }

        /// <summary>
        /// Reads the next chunk of a channel; null after the last one (Last). typeSize is not needed: the file names the sample type.
        /// </summary>
        public DataChunk<T> ReadNextAnalog<T>(Guid stream, int id, int typeSize = 0) where T : struct
        {
            // Channels and frames both decode through ToChunk, which returns the samples exactly
            // as they are stored.
            return Next(stream, id, ToChunk<T>);
        }

        public DataChunk<T> ReadNextAnalogForTheSameID<T>(Guid stream, int id, int typeSize) where T : struct
        {
            return Next(stream, id, ToChunk<T>);
        }

        /// <summary>
        /// Reads the next chunk of a frame: sample by sample, each with all channels of the frame.
        /// </summary>
        public DataChunk<T> ReadNextFrame<T>(Guid stream, int id, int typeSize) where T : struct
        {
            return Next(stream, id, ToChunk<T>);
        }

        public DataEvent<T> ReadNextEvent<T>(Guid stream, int eventID, int typeSize) where T : struct
        {
            return Next(stream, eventID, ToEvent<T>);
        }

        public DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int typeSize) where T : struct
        {
            // Next advances this entity's cursor; the segment decoding is done by ToSegment.
            return Next(stream, segmentID, ToSegment<T>);
        }

        /// <summary>
        /// As ReadNextSegment; the samples are given as stored, whatever the unit.
        /// </summary>
        public DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int unit, int typeSize) where T : struct
        {
            return Next(stream, segmentID, ToSegment<T>);
        }

        public List<DataSegment<T>> ReadSegments<T>(Guid stream, int segmentID, int typeSize, int numberOfSegments, bool forward) where T : struct
        {
            // The forward and backward cursor handling is done in Several.
            return Several(stream, segmentID, numberOfSegments, forward, ToSegment<T>);
        }

        public DataAverage<T> ReadNextAverage<T>(Guid stream, int averageID, int typeSize) where T : struct
        {
            return Next(stream, averageID, ToAverage<T>);
        }

        public List<DataAverage<T>> ReadAverages<T>(Guid stream, int averageID, int typeSize, int numberOfSegments, bool forward) where T : struct
        {
            return Several(stream, averageID, numberOfSegments, forward, ToAverage<T>);
        }

        public DataTimeStamp ReadNextTimeStamp(Guid stream, int timeStampID)
        {
            return Next(stream, timeStampID, ToTimeStamp);
        }

        public List<DataEvent<T>> GetEvents<T>(int recording, Guid stream, int eventID) where T : struct
        {
            return All(recording, stream, eventID, ToEvent<T>);
        }

        /// <summary>
        /// The events from <paramref name="from"/> up to <paramref name="to"/> (or up to <paramref name="dispatchTo"/>, if earlier and stopAtDispatchTo).
        /// </summary>
        public List<DataEvent<int>> GetDataEvents(int recording, Guid stream, int eventID, long from, long to, long dispatchTo, bool stopAtDispatchTo)
        {
            // End picks the cutoff, for example to = 1000 and dispatchTo = 600 with
            // stopAtDispatchTo give 600; events are selected by whether their block starts in
            // [from, end).
            return All(recording, stream, eventID, ToEvent<int>, from, End(to, dispatchTo, stopAtDispatchTo));
        }

        public TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID)
        {
            // Joins the time stamps of all blocks of the entity in block order.
            return All(recording, stream, timeStampID, ToTimeStamp).SelectMany(timeStamps => timeStamps.TimeStamps).ToArray();
        }

        public TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID, long from, long to)
        {
            // The half-open range is applied to each time stamp rather than to each block.
            return GetTimeStamps(recording, stream, timeStampID).Where(timeStamp => timeStamp.Timestamp >= from && timeStamp.Timestamp < to).ToArray();
        }

        /// <summary>
        /// The samples of a channel, keyed by the time stamp of each stretch without gaps.
        /// </summary>
        public Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID) where T : struct
        {
            // Column 0 is passed, so the first column of each block's data is taken.
            return Stretches<T>(recording, stream, channelID, 0, long.MinValue, long.MaxValue);
        }

        public Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID, long from, long to) where T : struct
        {
            return Stretches<T>(recording, stream, channelID, 0, from, to);
        }

        /// <summary>
        /// The samples of each channel of a frame (keyed by channel index), null if there are none.
        /// </summary>
        public RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID) where T : struct
        {
            return GetFrameData<T>(recording, stream, frameID, long.MinValue, long.MaxValue);
        }

        public RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID, long from, long to) where T : struct
        {
            // Sampled has already trimmed the chunks to the range.
            var chunks = Sampled<T>(recording, stream, frameID, from, to).ToList();
            if (chunks.Count == 0)
            {
                return null;
            }
            var (first, last) = (chunks[0], chunks[chunks.Count - 1]);
            // Builds one chunk per channel index of the first block, each joining that column from
            // every chunk; all of them carry the first time stamp, and gaps between blocks are not
            // marked.
            var data = Enumerable.Range(0, first.Channels).ToDictionary(channel => channel, channel =>
                new DataChunk<T>(channel, first.TimeStamp, true, chunks.SelectMany(chunk => Channel(chunk.Data, channel, chunk.Channels)).ToArray()));
            // The end is the last start plus its sample count times the tick: a last chunk at 5000
            // with 20 values over 2 channels and tick 100 ends at 5000 + 10 × 100 = 6000.
            return new RawDataPacket<T>(first.TimeStamp, last.TimeStamp + last.Data.Length / last.Channels * last.Tick, data);
        }

        public Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID, int frameChannelIndex) where T : struct
        {
            return Stretches<T>(recording, stream, frameID, frameChannelIndex, long.MinValue, long.MaxValue);
        }

        public Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID, int frameChannelIndex, long from, long to) where T : struct
        {
            return Stretches<T>(recording, stream, frameID, frameChannelIndex, from, to);
        }

        /// <summary>
        /// The time stamps from <paramref name="from"/> up to <paramref name="to"/> (or <paramref name="dispatchTo"/>, see GetDataEvents); Last if none follow.
        /// </summary>
        public DataTimeStamp GetDataTimeStamp(int recording, Guid stream, int timeStampID, long from, long to, long dispatchTo, bool stopAtDispatchTo)
        {
            long end = End(to, dispatchTo, stopAtDispatchTo);
            TimeStamp[] timeStamps = GetTimeStamps(recording, stream, timeStampID);
            // Last is true when no stamp lies at or after end, which is also true when there are
            // no stamps at all.
            return new DataTimeStamp(timeStampID, from, end, timeStamps.All(timeStamp => timeStamp.Timestamp < end),
                timeStamps.Where(timeStamp => timeStamp.Timestamp >= from && timeStamp.Timestamp < end).ToArray());
        }

        /// <summary>
        /// The segments from <paramref name="from"/> up to <paramref name="to"/> (or <paramref name="dispatchTo"/>, see GetDataEvents);
        /// false if the stream has no such segment; the out argument tells whether segments follow.
        /// </summary>
        public (bool, List<DataSegment<int>>) GetDataSegment(int recording, Guid stream, int segmentID, long from, long to, long dispatchTo,
            bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits)
        {
            long end = End(to, dispatchTo, stopAtDispatchTo);
            // Checks every block of the entity, whatever from is, for one starting at or after the
            // cutoff.
            segmentWithTimestampLargerThanToExits = Blocks(recording, stream, segmentID).Any(block => block.TimeStamp >= end);
            // The flag comes from the header's declaration, so a declared entity with no blocks
            // gives (true, empty list).
            return (Has(recording, stream, segmentID), All(recording, stream, segmentID, ToSegment<int>, from, end));
        }

        /// <summary>
        /// As GetDataSegment, for averages.
        /// </summary>
        public (bool, List<DataAverage<int>>) GetDataAverage(int recording, Guid stream, int segmentID, long from, long to, long dispatchTo,
            bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits)
        {
            long end = End(to, dispatchTo, stopAtDispatchTo);
            segmentWithTimestampLargerThanToExits = Blocks(recording, stream, segmentID).Any(block => block.TimeStamp >= end);
            return (Has(recording, stream, segmentID), All(recording, stream, segmentID, ToAverage<int>, from, end));
        }

        private RecordingHeader ReadRecordingHeader()
        {
            var header = new RecordingHeader
            {
                RecordingID = reader.ReadInt32(),
                RecordingType = reader.ReadString(),
                TimeStamp = reader.ReadInt64(),
                Duration = reader.ReadInt64(),
                Label = reader.ReadString(),
                Comment = reader.ReadString()
            };
            // A count of zero or below yields a header with no streams.
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                // The kind byte indexes Writer.StreamKinds; the instance is made with its
                // parameterless constructor, filled from the XML string, and sorted into a stream
                // map by its runtime type.
                var info = (InfoStreamBase)Activator.CreateInstance(Writer.StreamKinds[reader.ReadByte()]);
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(reader.ReadString())))
                {
                    info.Read(xmlReader);
                }
                header.Add(info);
            }
            return header;
        }

        private static long End(long to, long dispatchTo, bool stopAtDispatchTo)
        {
            return stopAtDispatchTo ? Math.Min(to, dispatchTo) : to;
        }

        private bool Has(int recording, Guid stream, int id)
        {
            return RecordingHdr.TryGetValue(recording, out RecordingHeader header) && header.ContainsEntity(stream, id);
        }

        private List<Block> Blocks(int recording, Guid stream, int id)
        {
            // Unknown keys get a new empty list that is not stored, so callers see a count of 0.
            return blocks.TryGetValue((recording, stream, id), out List<Block> list) ? list : new List<Block>();
        }

        private bool Seek(int recording, Guid stream, int id, Predicate<Block> match, bool backward = false)
        {
            // Sets the stream's recording like SetReaderPosition(recording, stream), but leaves
            // the cursors of other entities in place.
            streamRecordings[stream] = recording;
            List<Block> list = Blocks(recording, stream, id);
            int index = backward ? list.FindLastIndex(match) : list.FindIndex(match);
            // When nothing matches, the cursor goes to the end of the list so that the next read
            // returns null; the returned flag reports the miss.
            cursors[(stream, id)] = index < 0 ? list.Count : index;
            return index >= 0;
        }

        /// <summary>
        /// Reads the entity's data block at its reader position and moves on; null past the last block.
        /// </summary>
        private TData Next<TData>(Guid stream, int id, Func<int, Block, bool, TData> read) where TData : class
        {
            // A stream that was never positioned reads as recording 0.
            streamRecordings.TryGetValue(stream, out int recording);
            List<Block> list = Blocks(recording, stream, id);
            cursors.TryGetValue((stream, id), out int index);
            if (index >= list.Count)
            {
                return null;
            }
            // The cursor is advanced before decoding, so a decode that throws still skips past
            // that block.
            cursors[(stream, id)] = index + 1;
            // Last is set only for the final block in the entity's list.
            return read(id, list[index], index == list.Count - 1);
        }

        /// <summary>
        /// Reads up to count data blocks from the reader position on, or backwards the count before it (the reader then stays before them).
        /// </summary>
        private List<TData> Several<TData>(Guid stream, int id, int count, bool forward, Func<int, Block, bool, TData> read) where TData : class
        {
            cursors.TryGetValue((stream, id), out int index);
            // Backward example: cursor 5 and count 3 give start 2, blocks 2, 3 and 4 are read
            // (index − start = 3), and the cursor is reset to 2. With cursor 1 the start is 0 and
            // only block 0 is read.
            int start = forward ? index : Math.Max(0, index - count);
            cursors[(stream, id)] = start;
            var list = new List<TData>();
            // Stops at the limit or when Next returns null; a count of 0 gives an empty list.
            for (TData data; list.Count < (forward ? count : index - start) && (data = Next(stream, id, read)) != null;)
            {
                list.Add(data);
            }
            if (!forward)
            {
                // Next moved the cursor past the returned blocks; resetting it to start lets the
                // next backward call continue further back.
                cursors[(stream, id)] = start;
            }
            return list;
        }

        private List<TData> All<TData>(int recording, Guid stream, int id, Func<int, Block, bool, TData> read, long from = long.MinValue, long to = long.MaxValue)
        {
            List<Block> list = Blocks(recording, stream, id);
            // Last is compared with the final block of the whole list, not of the filtered range,
            // so a range that ends early never marks Last. For an empty list Select never runs, so
            // the index is never evaluated.
            return list.Where(block => block.TimeStamp >= from && block.TimeStamp < to).Select(block => read(id, block, block == list[list.Count - 1])).ToList();
        }

        /// <summary>
        /// The sampled data blocks of an entity, cut to the samples from <paramref name="from"/> up to <paramref name="to"/>.
        /// </summary>
        private IEnumerable<(long TimeStamp, long Tick, int Channels, T[] Data)> Sampled<T>(int recording, Guid stream, int id, long from, long to) where T : struct
        {
            // Keeps the blocks that overlap the half-open range [from, to).
            foreach (Block block in Blocks(recording, stream, id).Where(block => block.TimeStamp < to && block.TimeStamp + block.Duration > from))
            {
                // The payload starts with the channel count, followed by interleaved samples, all
                // channels of one sample after another.
                int channels = At(block).ReadInt32();
                T[] data = Writer.ReadSamples<T>(reader);
                int count = data.Length / channels;
                // Spacing between samples by integer division: 1000 µs over 10 samples gives a
                // tick of 100.
                long tick = block.Duration / count;
                // Rounds up to the first sample at or after from. With a block at 1000 and tick
                // 100, from = 1250 gives (250 + 99) / 100 = 3, that is the sample at 1300.
                int first = from <= block.TimeStamp ? 0 : (int)((from - block.TimeStamp + tick - 1) / tick);
                // Also rounds up, so samples at or after to are dropped: to = 1700 gives 7,
                // keeping samples 3 to 6 (1300 to 1600).
                int end = to >= block.TimeStamp + block.Duration ? count : (int)((to - block.TimeStamp + tick - 1) / tick);
                // The range slice copies only the kept samples, and the time stamp moves to the
                // first kept sample.
                yield return (block.TimeStamp + first * tick, tick, channels, data[(first * channels)..(end * channels)]);
            }
        }

        private Dictionary<long, T[]> Stretches<T>(int recording, Guid stream, int id, int channel, long from, long to) where T : struct
        {
            var stretches = new Dictionary<long, List<T>>();
            long start = 0, next = long.MinValue;
            foreach (var chunk in Sampled<T>(recording, stream, id, from, to))
            {
                // A new stretch starts whenever a chunk does not begin exactly where the previous
                // one ended; since next starts at long.MinValue, the first chunk always opens one.
                // For example, chunks at 0 (100 samples, tick 100) and 10000 form one stretch, and
                // a chunk at 12000 starts another.
                if (chunk.TimeStamp != next)
                {
                    stretches[start = chunk.TimeStamp] = new List<T>();
                }
                stretches[start].AddRange(Channel(chunk.Data, channel, chunk.Channels));
                // The expected start of a directly following chunk.
                next = chunk.TimeStamp + chunk.Data.Length / chunk.Channels * chunk.Tick;
            }
            return stretches.ToDictionary(stretch => stretch.Key, stretch => stretch.Value.ToArray());
        }

        private static IEnumerable<T> Channel<T>(T[] data, int channel, int channels)
        {
            // Picks one column of interleaved data with index sample × channels + channel: with 3
            // channels, channel 1 gives indices 1, 4, 7 and so on.
            return Enumerable.Range(0, data.Length / channels).Select(sample => data[sample * channels + channel]);
        }

        private BinaryReader At(Block block)
        {
            // Every decode goes through here, so the reader's position does not need to be tracked
            // between calls.
            reader.BaseStream.Position = block.Position;
            return reader;
        }

        private DataChunk<T> ToChunk<T>(int id, Block block, bool last) where T : struct
        {
            // Skips the channel count; for frames the returned samples stay interleaved.
            At(block).ReadInt32();
            return new DataChunk<T>(id, block.TimeStamp, last, Writer.ReadSamples<T>(reader));
        }

        private DataEvent<T> ToEvent<T>(int id, Block block, bool last) where T : struct
        {
            // Event payloads have no channel count and start directly with the samples.
            return new DataEvent<T>(id, block.TimeStamp, block.Duration, last, Writer.ReadSamples<T>(At(block)));
        }

        private DataSegment<T> ToSegment<T>(int id, Block block, bool last) where T : struct
        {
            var segments = new Dictionary<int, T[]>();
            // Each entry is an int key followed by its samples; if a key repeats, the later entry
            // replaces the earlier one.
            for (int count = At(block).ReadInt32(); count > 0; count--)
            {
                segments[reader.ReadInt32()] = Writer.ReadSamples<T>(reader);
            }
            return new DataSegment<T>(id, block.TimeStamp, last, segments);
        }

        private DataAverage<T> ToAverage<T>(int id, Block block, bool last) where T : struct
        {
            // The leading int is passed on as the sample count, followed by the two sample arrays
            // in file order.
            int samples = At(block).ReadInt32();
            return new DataAverage<T>(id, block.TimeStamp, block.TimeStamp + block.Duration, last, Writer.ReadSamples<T>(reader), Writer.ReadSamples<T>(reader), samples);
        }

        private DataTimeStamp ToTimeStamp(int id, Block block, bool last)
        {
            long[] times = Writer.ReadSamples<long>(At(block));
            int[] tags = Writer.ReadSamples<int>(reader);
            // Times and tags are paired by index, so the tags array must be at least as long as
            // the times array, or an IndexOutOfRangeException is thrown.
            return new DataTimeStamp(id, block.TimeStamp, block.TimeStamp + block.Duration, last, times.Select((time, i) => new TimeStamp(time, tags[i])).ToArray());
        }
    }
}
