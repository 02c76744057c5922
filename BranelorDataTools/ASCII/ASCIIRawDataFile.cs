/*
 * Turns each selected stream of every recording into one comma separated text file. It walks the
 * reader's recording headers, builds a file name for each stream and feeds File.WriteAllLines with
 * rows that Lines produces lazily. Lines switches on the stream's info type and pulls data from
 * the reader per entity, while Header, Physical and Row format column titles, scaled sample values
 * and comma-joined rows. Failures of the caught kinds are collected as messages instead of
 * stopping the export, so later streams are still written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using BranelorDataTools.H5;
using BranelorDataTools.Utilities;

namespace BranelorDataTools.ASCII
{
    /// <summary>
    /// Exports the selected streams of a raw data file (any IRawDataReader) to comma separated text files, one per stream
    /// and recording: &lt;file name&gt;_&lt;stream label&gt;.csv (with _&lt;recording&gt; before the label if the source has several).
    /// The first column is the time in µs; values are physical, (sample - ADZero) * ConversionFactor in the unit the header names.
    /// <list type="bullet">
    /// <item>analog: a row per sample, a column per channel</item>
    /// <item>frame: a row per sample, a column per sensor (column by column)</item>
    /// <item>segment: a row per segment and source channel: time, channel, samples; averages: from, to, segment, mean samples as stored</item>
    /// <item>event: a row per event: time, duration, event; time stamp: a row per time stamp: time, entity</item>
    /// </list>
    /// </summary>
    public class ASCIIRawDataFile
    {
        private readonly string fileName;

        public ASCIIRawDataFile(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Writes the files. A stream the reader can't deliver is left out.
        /// </summary>
        /// <returns>a message per stream left out</returns>
        public IEnumerable<string> ConvertData(IRawDataReader reader, AdditionalConversionInfo conversionInfo, ExportSettingsInfos exportSettingsInfos)
        {
            var messages = new List<string>();
            // Recordings are exported in ascending order, and their count decides whether the
            // recording number goes into the file names.
            List<int> recordings = reader.Recordings.OrderBy(r => r).ToList();
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (int recording in recordings)
            {
                RecordingHeader header = reader.RecordingHdr[recording];
                var streams = header.Streams.Where(stream => exportSettingsInfos.IsSelected(stream.Stream));
                foreach (InfoStreamBase stream in streams)
                {
                    // Characters that are not allowed in file names become underscores: for output
                    // C:\out\data.csv with recordings 0 and 1 and label A/B, recording 1 writes
                    // C:\out\data_1_A_B.csv.
                    string label = string.Concat((stream.Label ?? string.Empty).Select(c => invalidChars.Contains(c) ? '_' : c));
                    string path = Path.Combine(Path.GetDirectoryName(fileName) ?? string.Empty, Path.GetFileNameWithoutExtension(fileName)
                        + (recordings.Count > 1 ? "_" + recording : string.Empty) + "_" + label + Path.GetExtension(fileName));
                    try
                    {
                        // Lines is an iterator, so reader errors surface while WriteAllLines
                        // enumerates it and are caught here.
                        File.WriteAllLines(path, Lines(reader, recording, stream));
                    }
                    catch (Exception e) when (e is NotSupportedException || e is ArgumentException)
                    {
                        messages.Add(stream.Label + ": " + e.Message);
                    }
                }
            }
            return messages;
        }

        private static IEnumerable<string> Lines(IRawDataReader reader, int recording, InfoStreamBase stream)
        {
            switch (stream)
            {
                case InfoStreamAnalog analog:
                    List<InfoChannel> channels = analog.Entities.ToList();
                    yield return Row("Time [µs]", channels.Select(channel => Header(channel.Label, channel.Unit)));
                    var data = channels.Select(channel => reader.GetChannelData<int>(recording, analog.Stream, channel.ID)).ToList();
                    // The time keys of the first channel drive the rows: each key starts a stretch
                    // of consecutive samples, and every other channel is looked up by the same
                    // key. An analog stream with no channels gives only the header row.
                    foreach (KeyValuePair<long, int[]> stretch in data.FirstOrDefault() ?? new Dictionary<long, int[]>())
                    {
                        int[][] columns = data.Select(channelData => channelData[stretch.Key]).ToArray();
                        for (int i = 0; i < stretch.Value.Length; i++)
                        {
                            // The time of sample i is the stretch start plus i ticks of the first
                            // channel, so start 1000 with tick 50 gives 1100 for i = 2.
                            yield return Row(stretch.Key + i * channels[0].Tick, channels.Select((channel, c) => Physical(columns[c][i], channel.ADZero, channel.ConversionFactor)));
                        }
                    }
                    break;
                case InfoStreamFrame frames:
                    foreach (InfoFrame frame in frames.Entities)
                    {
                        // Sensors are numbered column by column: with width 2 and height 3 there
                        // are 6 sensors, and s = 4 is column Left + 1, row Top + 1, which also
                        // indexes the conversion factors as [column, row].
                        int height = frame.Frame.Height, sensors = frame.Frame.Width * height;
                        yield return Row("Time [µs]", Enumerable.Range(0, sensors).Select(s => Header($"{frame.Label} ({frame.Frame.Left + s / height}/{frame.Frame.Top + s % height})", frame.Unit)));
                        RawDataPacket<int> packet = reader.GetFrameData<int>(recording, frames.Stream, frame.ID);
                        // A null packet writes only the header row; the row count comes from the
                        // first sensor's sample array.
                        for (int i = 0; packet != null && i < packet.Data[0].Data.Length; i++)
                        {
                            yield return Row(packet.From + i * frame.Tick, Enumerable.Range(0, sensors).Select(s =>
                                Physical(packet.Data[s].Data[i], frame.ADZero, frame.SensorConversionFactors[s / height, s % height])));
                        }
                    }
                    break;
                // This case is matched first because the segment case below it, which has no
                // condition, also accepts average streams.
                case InfoStreamSegment segments when segments.DataSubType == enSegmentSubType.Average:
                    yield return "From [µs],To [µs],Segment,Mean";
                    foreach (InfoSegment segment in segments.Entities)
                    {
                        foreach (DataAverage<int> average in H5RawDataFile.ReadAll(reader, recording, segments.Stream, segment.ID, () => reader.ReadNextAverage<int>(segments.Stream, segment.ID, 4), a => a.Last))
                        {
                            // Mean values are written as stored, without the ADZero and conversion
                            // scaling used for the other streams.
                            yield return Row(average.From, new object[] { average.To, segment.Label }.Concat(average.Mean.Cast<object>()));
                        }
                    }
                    break;
                case InfoStreamSegment segments:
                    yield return "Time [µs],Channel,Samples";
                    foreach (InfoSegment segment in segments.Entities)
                    {
                        foreach (DataSegment<int> cutout in H5RawDataFile.ReadAll(reader, recording, segments.Stream, segment.ID, () => reader.ReadNextSegment<int>(segments.Stream, segment.ID, 4), s => s.Last))
                        {
                            foreach (KeyValuePair<int, int[]> samples in cutout.Segments)
                            {
                                // A source channel missing from the segment's map is labeled by
                                // its numeric ID, and its samples pass unscaled (zero offset,
                                // factor 1).
                                InfoChannel source = segment.SourceChannels != null && segment.SourceChannels.TryGetValue(samples.Key, out InfoChannel channel) ? channel : null;
                                yield return Row(cutout.TimeStamp, new object[] { source?.Label ?? samples.Key.ToString() }
                                    .Concat(samples.Value.Select(sample => (object)Physical(sample, source?.ADZero ?? 0, source?.ConversionFactor ?? 1))));
                            }
                        }
                    }
                    break;
                case InfoStreamEvent events:
                    yield return "Time [µs],Duration [µs],Event";
                    // Rows of all event entities are merged and sorted by time; the sort is
                    // stable, so events at equal times keep their entity order.
                    foreach (var row in events.Entities.SelectMany(info => reader.GetEvents<int>(recording, events.Stream, info.ID).Select(e => (e.TimeStamp, Row(e.TimeStamp, new object[] { e.Duration, info.Label })))).OrderBy(row => row.TimeStamp))
                    {
                        yield return row.Item2;
                    }
                    break;
                case InfoStreamTimeStamp timeStamps:
                    yield return "Time [µs],Entity";
                    // Time stamps of all entities are merged the same way, one row per time stamp
                    // carrying the entity label.
                    foreach (var row in timeStamps.Entities.SelectMany(info => reader.GetTimeStamps(recording, timeStamps.Stream, info.ID).Select(t => (t.Timestamp, Row(t.Timestamp, new object[] { info.Label })))).OrderBy(row => row.Timestamp))
                    {
                        yield return row.Item2;
                    }
                    break;
            }
        }

        private static string Header(string label, Unit unit)
        {
            // A channel without a unit gets its bare label as the column title.
            return unit == null ? label : $"{label} [{unit.Symbol}]";
        }

        private static long Physical(int sample, int adZero, long conversionFactor)
        {
            // Removes the zero offset and then scales: sample 2100 with ADZero 2048 and factor 10
            // gives 520.
            return (sample - adZero) * conversionFactor;
        }

        private static string Row<T>(object first, IEnumerable<T> values)
        {
            // Invariant culture keeps a dot as the decimal separator, so numbers do not clash with
            // the comma between columns; the first value is the time or the leading cell of the
            // row.
            return string.Join(",", new[] { first }.Concat(values.Cast<object>()).Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));
        }
    }
}
