using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Branelor.DataStream;
using Branelor.RawDataFileIO;
using Branelor.Tools;
using BranelorDataTools.Utilities;
using NorneMex.Core.Streams;

namespace BranelorDataTools.EdfBdf
{
    /// <summary>
    /// The kind of file EdfBdfRawDataFile writes.
    /// </summary>
    public enum EdfBdfExportType
    {
        /// <summary>EDF+: 16-bit samples</summary>
        Edf,

        /// <summary>BDF+: 24-bit samples</summary>
        Bdf
    }

    /// <summary>
    /// Exports the selected streams of a raw data file to an EDF+ or BDF+ file: each analog channel becomes a signal (its
    /// physical range and dimension from the channel's conversion factor, unit and ADC bits; channels with more ADC bits than
    /// the format holds are scaled down), the events of the selected event streams become annotations of the
    /// "EDF Annotations" ("BDF Annotations") signal. Data records last about a second, a whole number of samples of every
    /// signal; each recording starts a new data record. Times are µs.
    /// </summary>
    public class EdfBdfRawDataFile
    {
        private readonly EdfBdfExportType exportType;
        private readonly string fileName;
        private readonly DateTime startTime;

        /// <param name="exportType">EDF+ or BDF+</param>
        /// <param name="fileName">the file to write</param>
        /// <param name="startTime">the clock time the time stamps of the data count from (the recorder start)</param>
        public EdfBdfRawDataFile(EdfBdfExportType exportType, string fileName, DateTime startTime)
        {
            this.exportType = exportType;
            this.fileName = fileName;
            this.startTime = startTime;
        }

        /// <summary>
        /// Fields holds the eight per-signal header fields in header order: label, transducer,
        /// dimension, physical min and max, digital min and max, prefiltering. Shift is the number
        /// of low bits dropped from each sample so it fits the format.
        /// </summary>
        private class Signal
        {
            public Guid Stream;
            public InfoChannel Channel;
            public int SamplesPerRecord;
            public int Shift;
            public int DigitalMaximum;
            public string[] Fields;
        }

        /// <summary>
        /// Writes the selected streams into the file.
        /// </summary>
        /// <param name="isFromRack">true for the recordings of an Experimenter rack: all recordings are written, each from the
        /// time stamp in its header (µs from startTime); false for an MC_Rack file: its recording from startTime on</param>
        /// <param name="streamIDs">the streams of the file, in the order their signals are written</param>
        /// <param name="reader">the opened raw data file</param>
        /// <param name="conversionInfo">the ADC resolution of channels that don't name theirs</param>
        /// <param name="exportSettingsInfos">the selected streams</param>
        /// <returns>OK, or a fail tuple naming the selected streams that EDF+/BDF+ can't hold (all but analog and event streams)</returns>
        public ResultTuple ConvertData(bool isFromRack, List<StreamID> streamIDs, IRawDataReader reader, AdditionalConversionInfo conversionInfo, ExportSettingsInfos exportSettingsInfos)
        {
            bool isEdf = exportType == EdfBdfExportType.Edf;
            int bytesPerSample = isEdf ? 2 : 3;
            // An MC_Rack file exports only its first recording. An empty recording list throws on
            // the next line.
            List<int> recordings = isFromRack ? reader.Recordings : reader.Recordings.Take(1).ToList();
            // The kind of each stream is decided by the first recording's header alone.
            RecordingHeader first = reader.RecordingHdr[recordings[0]];

            var signals = new List<Signal>();
            var eventStreams = new List<(InfoStreamEvent Stream, string Name)>();
            var notExported = new List<string>();
            foreach (StreamID streamID in streamIDs.Where(streamID => exportSettingsInfos.IsSelected(streamID.Guid)))
            {
                if (first.AnalogStreams.TryGetValue(streamID.Guid, out InfoStreamAnalog stream))
                {
                    signals.AddRange(stream.Entities.Select(channel => NewSignal(streamID, channel, conversionInfo.DefaultAdcBits, isEdf ? 16 : 24)));
                }
                else if (first.EventStreams.TryGetValue(streamID.Guid, out InfoStreamEvent events))
                {
                    eventStreams.Add((events, streamID.Name));
                }
                else
                {
                    notExported.Add(streamID.Name);
                }
            }

            // data records: a whole number of samples of every signal, about a second
            long lcm = signals.Aggregate(1L, (value, signal) => value / Gcd(value, signal.Channel.Tick) * signal.Channel.Tick);
            long recordDuration = lcm * Math.Max(1, TimeSpan.MicrosecondsPerSecond / lcm);
            signals.ForEach(signal => signal.SamplesPerRecord = (int)(recordDuration / signal.Channel.Tick));

            // the header starts at a whole second; the first record at the rest of the first recording's start
            long StartOf(int recording) => isFromRack ? reader.RecordingHdr[recording].TimeStamp : 0;
            DateTime fileStart = startTime.AddTicks(StartOf(recordings[0]) * TimeSpan.TicksPerMicrosecond);
            // Onsets are measured from the whole second written in the header. If fileStart is at
            // .250 s and the recording starts at 5,000,000 µs, origin is 4,750,000 and the first
            // onset is "+0.25".
            long origin = StartOf(recordings[0]) - fileStart.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond;
            // The invariant culture keeps '.' as the decimal point. Six decimals are enough for
            // µs.
            string Seconds(long microseconds) => (microseconds / 1e6).ToString("0.######", CultureInfo.InvariantCulture);

            // annotations, per data record: the record's onset first, then the events in it
            var firstRecords = new List<int>();
            var annotations = new List<StringBuilder>();
            foreach (int recording in recordings)
            {
                long start = StartOf(recording);
                // The record count is Duration rounded up to whole records, at least one. A
                // duration of 2.5 s with 1 s records gives 3.
                int count = (int)Math.Max(1, (reader.RecordingHdr[recording].Duration + recordDuration - 1) / recordDuration);
                firstRecords.Add(annotations.Count);
                // EDF+ requires each record's annotations to begin with a time-keeping TAL that
                // holds the record onset and no text.
                annotations.AddRange(Enumerable.Range(0, count).Select(k => new StringBuilder("+" + Seconds(start + k * recordDuration - origin) + "\x14\x14\0")));
                foreach (var (stream, name) in eventStreams.Where(events => reader.RecordingHdr[recording].EventStreams.ContainsKey(events.Stream.Stream)))
                {
                    foreach (InfoEvent entity in stream.Entities)
                    {
                        foreach (DataEvent<int> evt in reader.GetEvents<int>(recording, stream.Stream, entity.ID))
                        {
                            // Events outside the recording go to its first or last record, but
                            // keep their true onset.
                            int k = (int)Math.Clamp((evt.TimeStamp - start) / recordDuration, 0, count - 1);
                            // The TAL has the form +onset[\x15duration]\x14text\x14\0. The text is
                            // the entity label, or the stream name plus the entity ID.
                            annotations[firstRecords[^1] + k].Append("+" + Seconds(evt.TimeStamp - origin) + (evt.Duration > 0 ? "\x15" + Seconds(evt.Duration) : string.Empty)
                                + "\x14" + (string.IsNullOrEmpty(entity.Label) ? name + " " + entity.ID : entity.Label) + "\x14\0");
                        }
                    }
                }
            }
            // The annotation signal is sized to the longest record's UTF-8 text, rounded up to
            // whole samples.
            int annotationSamples = annotations.Max(text => (Encoding.UTF8.GetByteCount(text.ToString()) + bytesPerSample - 1) / bytesPerSample);
            int annotationMaximum = isEdf ? short.MaxValue : (1 << 23) - 1;
            var annotationSignal = new Signal { SamplesPerRecord = annotationSamples, Fields = new[] { (isEdf ? "EDF" : "BDF") + " Annotations", "", "", "-1", "1",
                (-annotationMaximum - 1).ToString(), annotationMaximum.ToString(), "" } };

            int recordBytes = (signals.Sum(signal => signal.SamplesPerRecord) + annotationSamples) * bytesPerSample;
            // The header takes 256 bytes, plus 256 for each signal including the annotation
            // signal.
            int headerBytes = 256 * (signals.Count + 2);
            DateTime headerStart = fileStart.AddTicks(-(fileStart.Ticks % TimeSpan.TicksPerSecond));
            using (var file = new FileStream(fileName, FileMode.Create))
            {
                var header = new StringBuilder();
                // Each header field has a fixed width and is cut or space-padded to fit. Text
                // beyond the width is lost.
                void Field(string text, int length) => header.Append((text.Length > length ? text.Substring(0, length) : text).PadRight(length));
                // 'x' holds the place of the 0xFF lead byte of BDF, which ASCII encoding can't
                // produce. It is patched after encoding.
                Field(isEdf ? "0" : "xBIOSEMI", 8);
                Field("X X X X", 80);
                Field("Startdate " + headerStart.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture).ToUpperInvariant() + " X X X", 80);
                Field(headerStart.ToString("dd.MM.yy", CultureInfo.InvariantCulture), 8);
                Field(headerStart.ToString("HH.mm.ss", CultureInfo.InvariantCulture), 8);
                Field(headerBytes.ToString(), 8);
                // "D" marks the file as discontinuous when several recordings leave gaps between
                // their records.
                Field((isEdf ? "EDF+" : "BDF+") + (recordings.Count > 1 ? "D" : "C"), 44);
                Field(annotations.Count.ToString(), 8);
                Field(Seconds(recordDuration), 8);
                Field((signals.Count + 1).ToString(), 4);
                var all = signals.Append(annotationSignal).ToList();
                int[] widths = { 16, 80, 8, 8, 8, 8, 8, 80 };
                // The per-signal fields are written field by field across all signals (all labels,
                // then all transducers, and so on), as the header layout requires.
                for (int field = 0; field < widths.Length; field++)
                {
                    all.ForEach(signal => Field(signal.Fields[field], widths[field]));
                }
                all.ForEach(signal => Field(signal.SamplesPerRecord.ToString(), 8));
                all.ForEach(signal => Field(string.Empty, 32));
                byte[] headerData = Encoding.ASCII.GetBytes(header.ToString());
                headerData[0] = isEdf ? (byte)'0' : (byte)0xFF;
                file.Write(headerData);
                // The file is sized up front so that each signal can be written record by record,
                // by seeking to its place.
                file.SetLength(headerBytes + (long)annotations.Count * recordBytes);

                // each signal's samples, record by record, at its place in the records
                void Write(int record, int offset, byte[] data, int index, int count)
                {
                    file.Position = headerBytes + (long)record * recordBytes + offset;
                    file.Write(data, index, count);
                }
                int signalOffset = 0;
                foreach (Signal signal in signals)
                {
                    int length = signal.SamplesPerRecord * bytesPerSample;
                    for (int r = 0; r < recordings.Count; r++)
                    {
                        // A recording's records run from its first record up to the next
                        // recording's first record.
                        int records = (r + 1 < recordings.Count ? firstRecords[r + 1] : annotations.Count) - firstRecords[r];
                        var data = new byte[records * length];
                        foreach (var stretch in reader.GetChannelData<int>(recordings[r], signal.Stream, signal.Channel.ID))
                        {
                            // Samples before the recording start (a negative index) and samples
                            // past its last record are dropped.
                            long index = (stretch.Key - StartOf(recordings[r])) / signal.Channel.Tick;
                            for (long i = Math.Max(0, -index); i < stretch.Value.Length && index + i < data.Length / bytesPerSample; i++)
                            {
                                // The sample is taken relative to ADZero (when positive), shifted
                                // down with rounding, and clamped. With Shift 8, 1000 becomes
                                // round(3.90625) = 4.
                                int value = (int)Math.Clamp(Math.Round((stretch.Value[i] - Math.Max(signal.Channel.ADZero, 0)) / (double)(1 << signal.Shift)),
                                    -signal.DigitalMaximum - 1, signal.DigitalMaximum);
                                for (int b = 0; b < bytesPerSample; b++)
                                {
                                    // Little-endian two's complement in 2 or 3 bytes.
                                    data[(index + i) * bytesPerSample + b] = (byte)(value >> 8 * b);
                                }
                            }
                        }
                        for (int k = 0; k < records; k++)
                        {
                            Write(firstRecords[r] + k, signalOffset, data, k * length, length);
                        }
                    }
                    signalOffset += length;
                }
                for (int k = 0; k < annotations.Count; k++)
                {
                    byte[] text = Encoding.UTF8.GetBytes(annotations[k].ToString());
                    Write(k, signalOffset, text, 0, text.Length);
                }
            }

            // The file is written even when some streams are skipped; the fail tuple only reports
            // them.
            return notExported.Count == 0 ? ResultTuple.CreateOkTuple() : ResultTuple.CreateFailTuple((isEdf ? "EDF+" : "BDF+") + " holds no " + string.Join(", ", notExported));
        }

        /// <summary>
        /// A signal of an analog channel: digital range by its ADC bits (at most the format's), physical range in its unit,
        /// with the prefix that lets both limits fit their 8 characters.
        /// </summary>
        private static Signal NewSignal(StreamID streamID, InfoChannel channel, int defaultAdcBits, int formatBits)
        {
            // The ADC bits are the channel's own, else the default, else the format's.
            int adcBits = channel.ADCBits > 0 ? channel.ADCBits : defaultAdcBits > 0 ? defaultAdcBits : formatBits;
            // The subtraction binds before the shift, so the maximum is 2^(bits-1) - 1. A 24-bit
            // ADC in EDF gives Shift 8 and DigitalMaximum 32767; a 12-bit ADC gives Shift 0 and
            // 2047.
            var signal = new Signal { Stream = streamID.Guid, Channel = channel, Shift = Math.Max(0, adcBits - formatBits), DigitalMaximum = (1 << Math.Min(adcBits, formatBits) - 1) - 1 };
            // Physical units per digital step. A conversion factor of 0 is taken as 1.
            double step = (channel.ConversionFactor == 0 ? 1 : channel.ConversionFactor) * Math.Pow(2, signal.Shift);
            // Tries the unit's own prefix, then ever larger prefixes in steps of 10³, until both
            // limits fit 8 characters.
            for (int exponent = channel.Unit.Exponent; signal.Fields == null; exponent += 3)
            {
                double scale = Math.Pow(10, channel.Unit.Exponent - exponent);
                string minimum = Number((-signal.DigitalMaximum - 1) * step * scale), maximum = Number(signal.DigitalMaximum * step * scale);
                if (minimum != null && maximum != null)
                {
                    // The header is ASCII, so "µ" is written as "u".
                    string dimension = channel.Unit.Type == enUnit.NoUnit ? string.Empty : new Unit(channel.Unit.Type, exponent).Symbol.Replace("µ", "u");
                    string filters = (channel.HighPassFilterCutOffFrequency >= 0 ? "HP:" + channel.HighPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture) + "Hz " : "")
                        + (channel.LowPassFilterCutOffFrequency >= 0 ? "LP:" + channel.LowPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture) + "Hz" : "");
                    signal.Fields = new[] { string.IsNullOrEmpty(channel.Label) ? streamID.Name + " " + channel.ID : channel.Label, streamID.Name, dimension,
                        minimum, maximum, (-signal.DigitalMaximum - 1).ToString(), signal.DigitalMaximum.ToString(), filters.Trim() };
                }
            }
            return signal;
        }

        /// <summary>
        /// The number in at most 8 characters, rounded as far as needed; null if it has more than 8 digits before the point.
        /// </summary>
        private static string Number(double value)
        {
            // Drops decimals until the text fits. -1234.56789 needs 2 decimals: "-1234.57".
            for (int decimals = 7; decimals >= 0; decimals--)
            {
                string text = Math.Round(value, decimals).ToString("0.#######", CultureInfo.InvariantCulture);
                if (text.Length <= 8)
                {
                    return text;
                }
            }
            // Reached only when even the rounded integer is longer than 8 characters, such as
            // 123456789.
            return null;
        }

        private static long Gcd(long a, long b)
        {
            return b == 0 ? a : Gcd(b, a % b);
        }
    }
}
