using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using BranelorDataTools.H5;
using BranelorDataTools.Utilities;

namespace BranelorDataTools.Nex
{
    /// <summary>
    /// Exports the selected streams of a raw data file to a NeuroExplorer .nex file (file version 106): each analog channel
    /// becomes a continuous variable (one fragment per gap-free stretch), each event entity an event variable, each spike
    /// time stamp entity a neuron variable and each spike cutout entity a waveform variable. Values are stored as 16-bit
    /// numbers, scaled down where the data need more bits; the time stamp frequency is the finest common sampling rate of
    /// the exported channels. Variables are named by stream name and entity label; the data of all recordings go into the same variables.
    /// </summary>
    public class NexRawDataFile : IDisposable
    {
        private const int FileHeaderSize = 544;
        private const int VariableHeaderSize = 208;
        private const int Neuron = 0, Event = 1, Waveform = 3, Continuous = 5;

        private readonly BinaryWriter writer;

        public NexRawDataFile(string fileName)
        {
            writer = new BinaryWriter(File.Create(fileName));
        }

        /// <summary>
        /// Writes the selected streams of the reader's recordings into the file.
        /// </summary>
        /// <param name="reader">the opened raw data file</param>
        /// <param name="exportSettingsInfos">the selected streams</param>
        public void ConvertData(IRawDataReader reader, ExportSettingsInfos exportSettingsInfos)
        {
            // the selected entities of all recordings, each once
            var entities = new List<(int Type, InfoStreamBase Stream, InfoBase Entity)>();
            foreach (RecordingHeader header in reader.Recordings.Select(recording => reader.RecordingHdr[recording]))
            {
                var selected = header.AnalogStreams.Values.SelectMany(s => s.Entities.Select(e => (Continuous, (InfoStreamBase)s, (InfoBase)e)))
                    .Concat(header.EventStreams.Values.SelectMany(s => s.Entities.Select(e => (Event, (InfoStreamBase)s, (InfoBase)e))))
                    .Concat(header.TimeStampStreams.Values.SelectMany(s => s.Entities.Select(e => (Neuron, (InfoStreamBase)s, (InfoBase)e))))
                    .Concat(header.SegmentStreams.Values.SelectMany(s => s.Entities.Select(e => (Waveform, (InfoStreamBase)s, (InfoBase)e))));
                entities.AddRange(selected.Where(v => exportSettingsInfos.IsSelected(v.Item2.Stream)
                    && !entities.Any(known => known.Stream.Stream == v.Item2.Stream && known.Entity.ID == v.Item3.ID)));
            }

            // time stamps are counted in the greatest common divisor of the sample ticks (µs)
            long tick = entities.Select(v => Channel(v.Entity)).Where(channel => channel != null && channel.Tick > 0)
                .Aggregate(0L, (gcd, channel) => Gcd(gcd, channel.Tick));
            tick = Math.Max(tick, 1);
            int ToTicks(long microseconds) => (int)(microseconds / tick);

            var headers = new List<Action>();
            long begin = long.MaxValue, end = 0;
            writer.Seek(FileHeaderSize + entities.Count * VariableHeaderSize, SeekOrigin.Begin);
            foreach (var (type, stream, entity) in entities)
            {
                var times = new List<long>();
                var fragments = new List<int>();
                var values = new List<int[]>();
                InfoChannel channel = Channel(entity);
                int adZero = channel?.ADZero > 0 ? channel.ADZero : 0;
                foreach (int recording in reader.Recordings.Where(recording => reader.RecordingHdr[recording].ContainsEntity(stream.Stream, entity.ID)))
                {
                    switch (type)
                    {
                        case Continuous:
                            foreach (var stretch in reader.GetChannelData<int>(recording, stream.Stream, entity.ID).OrderBy(stretch => stretch.Key))
                            {
                                times.Add(stretch.Key);
                                fragments.Add(values.Sum(data => data.Length));
                                values.Add(stretch.Value);
                                end = Math.Max(end, stretch.Key + (stretch.Value.Length - 1) * channel.Tick);
                            }
                            break;
                        case Event:
                            times.AddRange(reader.GetEvents<int>(recording, stream.Stream, entity.ID).Select(e => e.TimeStamp));
                            break;
                        case Neuron:
                            times.AddRange(reader.GetTimeStamps(recording, stream.Stream, entity.ID).Select(t => t.Timestamp));
                            break;
                        case Waveform:
                            foreach (DataSegment<int> segment in H5RawDataFile.ReadAll(reader, recording, stream.Stream, entity.ID, () => reader.ReadNextSegment<int>(stream.Stream, entity.ID, sizeof(int)), s => s.Last))
                            {
                                times.Add(segment.TimeStamp);
                                values.Add(segment.Segments.Values.First());
                            }
                            break;
                    }
                }
                begin = Math.Min(begin, times.DefaultIfEmpty(long.MaxValue).Min());
                end = Math.Max(end, times.DefaultIfEmpty(0).Max());

                // 16-bit values: scaled down only if the data need it
                int points = type == Waveform ? values.Select(data => data.Length).DefaultIfEmpty(0).Max() : values.Sum(data => data.Length);
                double scale = Math.Max(1, values.SelectMany(data => data).Select(value => Math.Abs((double)value - adZero)).DefaultIfEmpty(0).Max() / short.MaxValue);
                double unitsPerValue = channel == null ? 0 : (channel.ConversionFactor == 0 ? 1 : channel.ConversionFactor) * Math.Pow(10, channel.Unit.Exponent);
                int offset = (int)writer.BaseStream.Position;
                WriteArray(times.Select(ToTicks).Concat(fragments).ToArray());
                foreach (int[] data in values)
                {
                    var samples = data.Select(value => (short)Math.Round((value - adZero) / scale)).ToArray();
                    Array.Resize(ref samples, type == Waveform ? points : data.Length);
                    WriteArray(samples);
                }

                headers.Add(() =>
                {
                    writer.Write(type);
                    writer.Write(type == Waveform ? 102 : 100);
                    WriteText(exportSettingsInfos.GetExportSettingsInfo(stream.Stream).Name + " " + (string.IsNullOrEmpty(entity.Label) ? entity.ID.ToString() : entity.Label), 64);
                    writer.Write(offset);
                    writer.Write(times.Count);
                    writer.Write(new byte[32]);
                    writer.Write(channel == null ? 0 : 1e6 / channel.Tick);
                    writer.Write(scale * unitsPerValue * 1e3);
                    writer.Write(channel == null ? 0 : points);
                    writer.Write(new byte[16]);
                    writer.Write(type == Waveform ? ((InfoSegment)entity).PreInterval / 1e6 : 0);
                    writer.Write(new byte[52]);
                });
            }

            writer.Seek(0, SeekOrigin.Begin);
            writer.Write(Encoding.ASCII.GetBytes("NEX1"));
            writer.Write(106);
            WriteText(string.Empty, 256);
            writer.Write(1e6 / tick);
            writer.Write(begin == long.MaxValue ? 0 : ToTicks(begin));
            writer.Write(ToTicks(end) + 1);
            writer.Write(entities.Count);
            writer.Write(new byte[260]);
            headers.ForEach(header => header());
            writer.Flush();
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        /// <summary>
        /// The channel whose samples the entity holds: an analog channel itself, the source channel of a spike cutout.
        /// </summary>
        private static InfoChannel Channel(InfoBase entity)
        {
            return entity as InfoChannel ?? (entity as InfoSegment)?.SourceChannels.Values.FirstOrDefault();
        }

        private static long Gcd(long a, long b)
        {
            return b == 0 ? a : Gcd(b, a % b);
        }

        private void WriteArray(Array values)
        {
            var bytes = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            writer.Write(bytes);
        }

        private void WriteText(string text, int length)
        {
            var bytes = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length - 1), bytes, 0);
            writer.Write(bytes);
        }
    }
}
