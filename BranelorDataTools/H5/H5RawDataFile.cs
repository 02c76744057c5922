// HDF5 export (.h5) of the selected streams of a raw data file (any IRawDataReader), written with Branelor.Hdf5.FileIO's
// Hdf5File, Hdf5Group and Hdf5Dataset. Times are µs; samples are stored as read, their physical value is
// (sample - ADZero) * ConversionFactor * 10^Exponent Unit.
//
//   /                               attributes ProgramName, ProgramVersion (the exporting program), SourceProgramName,
//                                   SourceProgramVersion, SourceSoftwareVersion, SourceDate, MeaName, MeaLayout,
//                                   SerialNumbers (comma separated; only if given)
//   /Recording_<n>                  one group per recording of the source; attributes Label, Duration
//     /Stream_<m>                   one group per selected stream of the recording, numbered from 0; attributes Label,
//                                   StreamGuid, Kind (Analog, Frame, Segment, Event, TimeStamp), SubType
//       analog:     Channel_<ID>              int32 [samples]; attributes Label, Tick, ADZero, ADCBits, ConversionFactor,
//                                             Exponent, Unit
//                   Channel_<ID>_TimeStamps   int64 [stretches, 2]: per stretch without gaps its time stamp and first sample index
//       frame:      Frame_<ID>                int32 [samples, columns, rows]; attributes Label, Tick, ADZero, ADCBits, From,
//                                             Left, Top, Right, Bottom
//       segment:    Segment_<ID>              int32 [segments, samples of each source channel one after the other];
//                                             attributes Label, PreInterval, PostInterval, SourceChannels (comma separated IDs)
//                   Segment_<ID>_TimeStamps   int64 [segments]
//       average:    Average_<ID>, Average_<ID>_StdDev   int32 [averages, samples]: mean and standard deviation
//                   Average_<ID>_TimeStamps   int64 [averages, 2]: from, to
//       event:      Event_<ID>                int64 [events, 2]: time stamp, duration; attribute Label
//       time stamp: TimeStamp_<ID>            int64 [time stamps]; attribute Label
// Datasets are chunked along their first dimension and pass the configured filter pipeline (gzip, shuffling).

using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.DataStream;
using Branelor.Hdf5.FileIO;
using Branelor.RawDataFileIO;
using Branelor.Tools;
using BranelorDataTools.Utilities;
using HDF5DotNet;

namespace BranelorDataTools.H5
{
    /// <summary>
    /// Exports the selected streams of a raw data file to an HDF5 file (layout: top of this file).
    /// </summary>
    public class H5RawDataFile : IDisposable
    {
        /// <summary>
        /// The program that writes the file.
        /// </summary>
        public class MetaData
        {
            public MetaData(string programName, string version)
            {
                ProgramName = programName;
                Version = version;
            }

            public string ProgramName { get; }

            public string Version { get; }
        }

        private readonly Hdf5File file;
        private readonly Dictionary<Filter.TypeId, Filter> filters;

        /// <exception cref="H5FcreateException">the file can't be created</exception>
        public H5RawDataFile(string fileName, Dictionary<Filter.TypeId, Filter> filters, MetaData metaData)
        {
            this.filters = filters;
            try
            {
                file = Hdf5File.Create(fileName, new Identifier("export", Guid.Empty, metaData.ProgramName, Guid.NewGuid()));
            }
            catch (Exception e)
            {
                throw new H5FcreateException(e.Message);
            }
            file.Attributes.Add("ProgramName", metaData.ProgramName);
            file.Attributes.Add("ProgramVersion", metaData.Version);
        }

        /// <summary>
        /// Writes the selected streams of every recording of <paramref name="reader"/>. A stream the reader can't deliver is
        /// left out; the result then fails and the messages name the streams.
        /// </summary>
        /// <param name="isFromRack">as the callers pass it; the layout doesn't depend on it</param>
        /// <param name="dataManagerDataFileSoftwareVersion">software version of the source file, written as SourceSoftwareVersion</param>
        /// <param name="serialNumbers">headstage serial numbers of a multi linear recording</param>
        public (ResultTuple, IEnumerable<string>) ConvertData(IRawDataReader reader, AdditionalConversionInfo conversionInfo, ExportSettingsInfos exportSettingsInfos,
            bool isFromRack, string dataManagerDataFileSoftwareVersion, List<string> serialNumbers = null)
        {
            FileHeader header = reader.FileHdr;
            file.Attributes.Add("SourceProgramName", header.ProgramName ?? string.Empty);
            file.Attributes.Add("SourceProgramVersion", header.ProgramVersion ?? string.Empty);
            file.Attributes.Add("SourceSoftwareVersion", dataManagerDataFileSoftwareVersion ?? string.Empty);
            file.Attributes.Add("SourceDate", header.Date.ToString("o"));
            file.Attributes.Add("MeaName", header.MeaName ?? string.Empty);
            file.Attributes.Add("MeaLayout", header.MeaLayout ?? string.Empty);
            if (serialNumbers != null)
            {
                file.Attributes.Add("SerialNumbers", string.Join(",", serialNumbers));
            }

            var messages = new List<string>();
            foreach (int recording in reader.Recordings.OrderBy(r => r))
            {
                RecordingHeader recordingHeader = reader.RecordingHdr[recording];
                Hdf5Group recordingGroup = file.Groups.Add("Recording_" + recording);
                recordingGroup.Attributes.Add("Label", recordingHeader.Label ?? string.Empty);
                recordingGroup.Attributes.Add("Duration", recordingHeader.Duration);
                var streams = recordingHeader.Streams.Where(stream => exportSettingsInfos.IsSelected(stream.Stream)).ToList();
                for (int i = 0; i < streams.Count; i++)
                {
                    InfoStreamBase stream = streams[i];
                    Hdf5Group group = recordingGroup.Groups.Add("Stream_" + i);
                    group.Attributes.Add("Label", stream.Label ?? string.Empty);
                    group.Attributes.Add("StreamGuid", stream.Stream.ToString());
                    try
                    {
                        WriteStream(reader, recording, stream, group, conversionInfo);
                    }
                    catch (Exception e) when (e is NotSupportedException || e is ArgumentException)
                    {
                        messages.Add(stream.Label + ": " + e.Message);
                    }
                }
            }
            return (messages.Count == 0 ? ResultTuple.CreateOkTuple() : ResultTuple.CreateFailTuple("Some streams could not be exported to HDF5"), messages);
        }

        private void WriteStream(IRawDataReader reader, int recording, InfoStreamBase stream, Hdf5Group group, AdditionalConversionInfo conversionInfo)
        {
            switch (stream)
            {
                case InfoStreamAnalog analog:
                    Describe(group, "Analog", analog.DataSubType);
                    foreach (InfoChannel channel in analog.Entities)
                    {
                        Dictionary<long, int[]> stretches = reader.GetChannelData<int>(recording, analog.Stream, channel.ID);
                        Hdf5Dataset dataset = Write(group, "Channel_" + channel.ID, enRawDataType.Int, stretches.Values.SelectMany(s => s).ToArray());
                        DescribeAnalog(dataset, channel, conversionInfo);
                        dataset.Attributes.Add("ConversionFactor", channel.ConversionFactor);
                        dataset.Attributes.Add("Exponent", channel.Unit?.Exponent ?? 0);
                        dataset.Attributes.Add("Unit", channel.Unit?.Type.ToString() ?? string.Empty);
                        dataset.Close();
                        long first = 0;
                        var timeStamps = new List<long>();
                        foreach (KeyValuePair<long, int[]> stretch in stretches)
                        {
                            timeStamps.Add(stretch.Key);
                            timeStamps.Add(first);
                            first += stretch.Value.Length;
                        }
                        Write(group, "Channel_" + channel.ID + "_TimeStamps", enRawDataType.Long, timeStamps.ToArray(), 2).Close();
                    }
                    break;
                case InfoStreamFrame frames:
                    Describe(group, "Frame", frames.DataSubType);
                    foreach (InfoFrame frame in frames.Entities)
                    {
                        RawDataPacket<int> packet = reader.GetFrameData<int>(recording, frames.Stream, frame.ID);
                        Hdf5Dataset dataset = Write(group, "Frame_" + frame.ID, enRawDataType.Int, SampleBySample(packet), frame.Frame.Width, frame.Frame.Height);
                        DescribeAnalog(dataset, frame, conversionInfo);
                        dataset.Attributes.Add("From", packet?.From ?? 0);
                        dataset.Attributes.Add("Left", frame.Frame.Left);
                        dataset.Attributes.Add("Top", frame.Frame.Top);
                        dataset.Attributes.Add("Right", frame.Frame.Right);
                        dataset.Attributes.Add("Bottom", frame.Frame.Bottom);
                        dataset.Close();
                    }
                    break;
                case InfoStreamSegment segments when segments.DataSubType == enSegmentSubType.Average:
                    Describe(group, "Segment", segments.DataSubType);
                    foreach (InfoSegment segment in segments.Entities)
                    {
                        var averages = ReadAll(reader, recording, segments.Stream, segment.ID, () => reader.ReadNextAverage<int>(segments.Stream, segment.ID, 4), a => a.Last);
                        int samples = averages.Count == 0 ? 0 : averages[0].Mean.Length;
                        Write(group, "Average_" + segment.ID, enRawDataType.Int, averages.SelectMany(a => a.Mean).ToArray(), samples).Close();
                        Write(group, "Average_" + segment.ID + "_StdDev", enRawDataType.Int, averages.SelectMany(a => a.StdDev).ToArray(), samples).Close();
                        Write(group, "Average_" + segment.ID + "_TimeStamps", enRawDataType.Long, averages.SelectMany(a => new[] { a.From, a.To }).ToArray(), 2).Close();
                    }
                    break;
                case InfoStreamSegment segments:
                    Describe(group, "Segment", segments.DataSubType);
                    foreach (InfoSegment segment in segments.Entities)
                    {
                        var cutouts = ReadAll(reader, recording, segments.Stream, segment.ID, () => reader.ReadNextSegment<int>(segments.Stream, segment.ID, 4), s => s.Last);
                        int[][] rows = cutouts.Select(s => s.Segments.Values.SelectMany(samples => samples).ToArray()).ToArray();
                        Hdf5Dataset dataset = Write(group, "Segment_" + segment.ID, enRawDataType.Int, rows.SelectMany(row => row).ToArray(), rows.Length == 0 ? 0 : rows[0].Length);
                        dataset.Attributes.Add("Label", segment.Label ?? string.Empty);
                        dataset.Attributes.Add("PreInterval", segment.PreInterval);
                        dataset.Attributes.Add("PostInterval", segment.PostInterval);
                        dataset.Attributes.Add("SourceChannels", string.Join(",", segment.SourceChannels?.Keys ?? Enumerable.Empty<int>()));
                        dataset.Close();
                        Write(group, "Segment_" + segment.ID + "_TimeStamps", enRawDataType.Long, cutouts.Select(s => s.TimeStamp).ToArray()).Close();
                    }
                    break;
                case InfoStreamEvent events:
                    Describe(group, "Event", events.DataSubType);
                    foreach (InfoEvent info in events.Entities)
                    {
                        List<DataEvent<int>> read = reader.GetEvents<int>(recording, events.Stream, info.ID);
                        WriteLabelled(group, "Event_" + info.ID, info.Label, read.SelectMany(e => new[] { e.TimeStamp, e.Duration }).ToArray(), 2);
                    }
                    break;
                case InfoStreamTimeStamp timeStamps:
                    Describe(group, "TimeStamp", timeStamps.DataSubType);
                    foreach (InfoTimeStamp info in timeStamps.Entities)
                    {
                        TimeStamp[] read = reader.GetTimeStamps(recording, timeStamps.Stream, info.ID);
                        WriteLabelled(group, "TimeStamp_" + info.ID, info.Label, read.Select(t => t.Timestamp).ToArray());
                    }
                    break;
            }
        }

        private static void Describe(Hdf5Group group, string kind, Enum subType)
        {
            group.Attributes.Add("Kind", kind);
            group.Attributes.Add("SubType", subType.ToString());
        }

        private static void DescribeAnalog(Hdf5Dataset dataset, InfoBaseAnalog info, AdditionalConversionInfo conversionInfo)
        {
            dataset.Attributes.Add("Label", info.Label ?? string.Empty);
            dataset.Attributes.Add("Tick", info.Tick);
            dataset.Attributes.Add("ADZero", info.ADZero);
            dataset.Attributes.Add("ADCBits", info.ADCBits > 0 ? info.ADCBits : conversionInfo.DefaultAdcBits);
        }

        /// <summary>
        /// Reads the segments or averages of an entity from its first on.
        /// </summary>
        internal static List<T> ReadAll<T>(IRawDataReader reader, int recording, Guid stream, int id, Func<T> next, Func<T, bool> last) where T : class
        {
            var all = new List<T>();
            reader.SetReaderPosition(recording, stream, id);
            for (T item; (item = next()) != null;)
            {
                all.Add(item);
                if (last(item))
                {
                    break;
                }
            }
            return all;
        }

        /// <summary>
        /// The samples of a frame packet sample by sample, each with all sensors in channel index order (column by column).
        /// </summary>
        internal static T[] SampleBySample<T>(RawDataPacket<T> packet) where T : struct
        {
            int sensors = packet?.Data.Count ?? 0, samples = sensors == 0 ? 0 : packet.Data[0].Data.Length;
            var data = new T[samples * sensors];
            for (int sensor = 0; sensor < sensors; sensor++)
            {
                for (int sample = 0; sample < samples; sample++)
                {
                    data[sample * sensors + sensor] = packet.Data[sensor].Data[sample];
                }
            }
            return data;
        }

        private void WriteLabelled(Hdf5Group group, string name, string label, long[] data, params int[] rowDims)
        {
            Hdf5Dataset dataset = Write(group, name, enRawDataType.Long, data, rowDims);
            dataset.Attributes.Add("Label", label ?? string.Empty);
            dataset.Close();
        }

        /// <summary>
        /// Writes a dataset of rows (each of rowDims) through the filter pipeline, chunked along the rows.
        /// </summary>
        private Hdf5Dataset Write<T>(Hdf5Group group, string name, enRawDataType type, T[] data, params int[] rowSizes)
        {
            ulong[] rowDims = rowSizes.Select(d => (ulong)Math.Max(d, 1)).ToArray(); // rows of an entity without data: 1 wide
            ulong rowSize = rowDims.Aggregate(1UL, (a, b) => a * b);
            ulong rows = (ulong)data.Length / rowSize;
            Hdf5Dataset dataset = group.Datasets.Add(name);
            dataset.Initialize(filters, type, new[] { ulong.MaxValue }.Concat(rowDims).ToArray(),
                new[] { Math.Clamp(rows, 1, Math.Max(1, (1UL << 20) / rowSize)) }.Concat(rowDims).ToArray());
            if (rows > 0)
            {
                dataset.Write(new DatasetPacket<T>(data, new[] { rows }.Concat(rowDims).ToArray()));
            }
            return dataset;
        }

        public void Dispose()
        {
            file.Dispose();
        }
    }
}
