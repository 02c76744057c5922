using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using Branelor.Tools;
using BranelorDataTools.Utilities;
using SON64;

namespace BranelorDataTools.CED
{
    /// <summary>
    /// Exports the selected streams of a raw data file to a CED file through CED's SON64 library: .smr (SON) or .smrx (SON64),
    /// by the file name. Analog channels become waveform channels (16-bit Adc channels with their scale, or RealWave channels
    /// in units where the ADC has more bits), spike cutouts wave mark channels (16-bit, shifted to fit), spike time stamps
    /// event channels and events marker channels (code: the event's first info value); the data of all recordings go into
    /// the same channels. Times are µs.
    /// </summary>
    public class CED64RawDataFile
    {
        /// <summary>
        /// CED waveforms hold 16-bit values; their value in units is sample * scale / 6553.6.
        /// </summary>
        private const int CedAdcBits = 16;
        private const double CedScaleDivisor = 6553.6;

        private readonly string fileName;

        public CED64RawDataFile(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Writes the selected streams of the reader's recordings into the file.
        /// </summary>
        /// <param name="reader">the opened raw data file</param>
        /// <param name="conversionInfo">the ADC resolution of channels that don't name theirs</param>
        /// <param name="exportSettingsInfos">the selected streams</param>
        /// <returns>OK, or a fail tuple naming the selected streams that no CED channel kind can hold (frames, averages, sweeps)</returns>
        public ResultTuple ConvertData(IRawDataReader reader, AdditionalConversionInfo conversionInfo, ExportSettingsInfos exportSettingsInfos)
        {
            var channels = new Dictionary<(Guid, int), int>();
            var defines = new List<Action<SonFile>>();
            var writes = new List<Action<SonFile>>();
            var marks = new Dictionary<(Guid, int), (int Points, int Max)>();
            var notExported = new List<string>();

            // a channel for each entity (defined once) and its data of each recording
            void Add(InfoStreamBase stream, InfoBase entity, Action<SonFile, int> define, Action<SonFile, int> write)
            {
                if (!channels.TryGetValue((stream.Stream, entity.ID), out int chan))
                {
                    channels[(stream.Stream, entity.ID)] = chan = channels.Count;
                    defines.Add(file =>
                    {
                        define(file, chan);
                        file.SetChanTitle(chan, string.IsNullOrEmpty(entity.Label) ? stream.Label + " " + entity.ID : entity.Label);
                    });
                }
                writes.Add(file => write(file, chan));
            }

            foreach (int recording in reader.Recordings)
            {
                RecordingHeader header = reader.RecordingHdr[recording];
                foreach (InfoStreamAnalog stream in header.AnalogStreams.Values.Where(stream => exportSettingsInfos.IsSelected(stream.Stream)))
                {
                    foreach (InfoChannel channel in stream.Entities)
                    {
                        bool isAdc = (channel.ADCBits > 0 ? channel.ADCBits : conversionInfo.DefaultAdcBits) <= CedAdcBits;
                        Add(stream, channel, (file, chan) =>
                        {
                            file.SetWaveChan(chan, channel.Tick, isAdc ? DataKind.Adc : DataKind.RealWave);
                            file.SetChanUnits(chan, channel.Unit.Symbol);
                            if (isAdc)
                            {
                                file.SetChanScale(chan, Factor(channel) * CedScaleDivisor);
                            }
                        }, (file, chan) =>
                        {
                            foreach (KeyValuePair<long, int[]> stretch in reader.GetChannelData<int>(recording, stream.Stream, channel.ID))
                            {
                                if (isAdc)
                                {
                                    file.WriteWave(chan, stretch.Value.Select(value => (short)(value - channel.ADZero)).ToArray(), stretch.Key);
                                }
                                else
                                {
                                    file.WriteWave(chan, stretch.Value.Select(value => (float)(value - channel.ADZero) * Factor(channel)).ToArray(), stretch.Key);
                                }
                            }
                        });
                    }
                }

                foreach (InfoStreamSegment stream in header.SegmentStreams.Values.Where(stream => exportSettingsInfos.IsSelected(stream.Stream)))
                {
                    if (stream.DataSubType != enSegmentSubType.Spike)
                    {
                        notExported.Add(exportSettingsInfos.GetExportSettingsInfo(stream.Stream).Name);
                        continue;
                    }
                    foreach (InfoSegment segment in stream.Entities)
                    {
                        var key = (stream.Stream, segment.ID);
                        List<InfoChannel> traces = segment.SourceChannels.Values.ToList();
                        long pre = Math.Max(segment.PreInterval, 0);
                        var spikes = new List<(long Time, int[] Data)>();
                        reader.SetReaderPosition(recording, stream.Stream);
                        for (DataSegment<int> spike; (spike = reader.ReadNextSegment<int>(stream.Stream, segment.ID, sizeof(int))) != null;)
                        {
                            // sample by sample, each with all traces
                            int[] data = Enumerable.Range(0, spike.Segments[traces[0].ID].Length)
                                .SelectMany(i => traces.Select(trace => spike.Segments[trace.ID][i] - trace.ADZero)).ToArray();
                            spikes.Add((spike.TimeStamp - pre, data));
                            marks.TryGetValue(key, out var mark);
                            marks[key] = (Math.Max(mark.Points, data.Length / traces.Count), data.Aggregate(mark.Max, (max, value) => Math.Max(max, Math.Abs(value))));
                            if (spike.Last)
                            {
                                break;
                            }
                        }
                        Add(stream, segment, (file, chan) =>
                        {
                            file.SetExtMarkChan(chan, traces[0].Tick, marks.GetValueOrDefault(key).Points, traces.Count, (int)(pre / traces[0].Tick));
                            file.SetChanUnits(chan, traces[0].Unit.Symbol);
                            file.SetChanScale(chan, Factor(traces[0]) * (double)(1 << Shift(marks.GetValueOrDefault(key).Max)) * CedScaleDivisor);
                        }, (file, chan) => file.WriteExtMarks(chan, spikes.Select(spike => spike.Time).ToArray(),
                            spikes.Select(spike => spike.Data.Select(value => (short)(value >> Shift(marks[key].Max))).ToArray()).ToArray()));
                    }
                }

                foreach (InfoStreamTimeStamp stream in header.TimeStampStreams.Values.Where(stream => exportSettingsInfos.IsSelected(stream.Stream)))
                {
                    foreach (InfoTimeStamp timeStamp in stream.Entities)
                    {
                        Add(stream, timeStamp, (file, chan) => file.SetEventChan(chan),
                            (file, chan) => file.WriteEvents(chan, reader.GetTimeStamps(recording, stream.Stream, timeStamp.ID).Select(time => time.Timestamp).ToArray()));
                    }
                }

                foreach (InfoStreamEvent stream in header.EventStreams.Values.Where(stream => exportSettingsInfos.IsSelected(stream.Stream)))
                {
                    foreach (InfoEvent evt in stream.Entities)
                    {
                        Add(stream, evt, (file, chan) => file.SetMarkerChan(chan), (file, chan) =>
                        {
                            List<DataEvent<int>> events = reader.GetEvents<int>(recording, stream.Stream, evt.ID);
                            file.WriteMarkers(chan, events.Select(e => e.TimeStamp).ToArray(), events.Select(e => (byte)(e.Info?.FirstOrDefault() ?? 0)).ToArray());
                        });
                    }
                }

                notExported.AddRange(header.FrameStreams.Keys.Where(exportSettingsInfos.IsSelected).Select(stream => exportSettingsInfos.GetExportSettingsInfo(stream).Name));
            }

            SonFile sonFile = SonFile.Create(fileName, channels.Count);
            sonFile.SetTimeBase(1e-6);
            defines.ForEach(define => define(sonFile));
            writes.ForEach(write => write(sonFile));
            sonFile.Close();

            return notExported.Count == 0 ? ResultTuple.CreateOkTuple() : ResultTuple.CreateFailTuple(string.Join(", ", notExported.Distinct()));
        }

        /// <summary>
        /// Units per AD unit; channels without a conversion factor (digital data) keep their AD values.
        /// </summary>
        private static long Factor(InfoChannel channel)
        {
            return channel.ConversionFactor == 0 ? 1 : channel.ConversionFactor;
        }

        /// <summary>
        /// The bits wave mark samples up to max are shifted right by to fit CED's 16-bit samples.
        /// </summary>
        private static int Shift(int max)
        {
            return Math.Max(0, 32 - BitOperations.LeadingZeroCount((uint)max) - (CedAdcBits - 1));
        }
    }
}
