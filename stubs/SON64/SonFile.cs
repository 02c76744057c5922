// Stand-in for CED's SON/SON64 file library (the library behind Spike2's .smr and .smrx files; not served by any
// registry). It offers only the calls BranelorDataTools.CED.CED64RawDataFile makes, shaped after CED's public SON64 API
// (Create, SetTimeBase, Set*Chan, SetChanTitle/Units/Scale, Write*, Close), and writes the channels into a plain text
// file of its own, .smr and .smrx alike: one line per call, fields separated by tabs, numbers invariant.
//
//   SON64 fileType channels              first line; fileType 64 for .smrx (SON64), else 32 (.smr, SON)
//   TIMEBASE secondsPerTick              all times below are in ticks
//   WAVECHAN chan divide kind            waveform channel, one sample every divide ticks; kind Adc (16-bit samples,
//                                        see SCALE) or RealWave (samples in units)
//   EVENTCHAN chan                       event channel (times only)
//   MARKERCHAN chan                      marker channel (times with a code)
//   EXTMARKCHAN chan divide points traces pre
//                                        wave mark channel: per mark points samples of traces traces, one every divide
//                                        ticks, pre of them before the spike
//   TITLE chan text / UNITS chan text / SCALE chan scale
//                                        value in units = sample * scale / 6553.6 (CED's scaling of 16-bit values)
//   WAVE chan time sample...             a stretch of samples of a waveform channel, time of the first one
//   EVENTS chan time...
//   MARKER chan time code
//   EXTMARK chan time sample...          time of the first sample; samples sample by sample, each with all traces
// Channels are numbered from 0.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SON64
{
    /// <summary>
    /// Kinds of waveform channels (CED's TDataKind values).
    /// </summary>
    public enum DataKind
    {
        Adc = 1,
        RealWave = 9
    }

    /// <summary>
    /// A SON file being written.
    /// </summary>
    public class SonFile
    {
        private readonly StreamWriter writer;

        private SonFile(string fileName)
        {
            writer = new StreamWriter(fileName);
        }

        /// <summary>
        /// Creates the file with room for the channels; .smrx makes a SON64 file, other names a 32-bit SON file.
        /// </summary>
        public static SonFile Create(string fileName, int channels)
        {
            var file = new SonFile(fileName);
            file.Line("SON64", Path.GetExtension(fileName).ToLowerInvariant() == ".smrx" ? 64 : 32, channels);
            return file;
        }

        public void SetTimeBase(double secondsPerTick) => Line("TIMEBASE", secondsPerTick);

        public void SetWaveChan(int chan, long divide, DataKind kind) => Line("WAVECHAN", chan, divide, kind);

        public void SetEventChan(int chan) => Line("EVENTCHAN", chan);

        public void SetMarkerChan(int chan) => Line("MARKERCHAN", chan);

        public void SetExtMarkChan(int chan, long divide, int points, int traces, int pre) => Line("EXTMARKCHAN", chan, divide, points, traces, pre);

        public void SetChanTitle(int chan, string title) => Line("TITLE", chan, title);

        public void SetChanUnits(int chan, string units) => Line("UNITS", chan, units);

        public void SetChanScale(int chan, double scale) => Line("SCALE", chan, scale);

        public void WriteWave(int chan, short[] data, long from) => Line(new object[] { "WAVE", chan, from }.Concat(data.Cast<object>()).ToArray());

        public void WriteWave(int chan, float[] data, long from) => Line(new object[] { "WAVE", chan, from }.Concat(data.Cast<object>()).ToArray());

        public void WriteEvents(int chan, long[] times) => Line(new object[] { "EVENTS", chan }.Concat(times.Cast<object>()).ToArray());

        public void WriteMarkers(int chan, long[] times, byte[] codes)
        {
            for (int i = 0; i < times.Length; i++)
            {
                Line("MARKER", chan, times[i], codes[i]);
            }
        }

        public void WriteExtMarks(int chan, long[] times, short[][] data)
        {
            for (int i = 0; i < times.Length; i++)
            {
                Line(new object[] { "EXTMARK", chan, times[i] }.Concat(data[i].Cast<object>()).ToArray());
            }
        }

        public void Close() => writer.Dispose();

        private void Line(params object[] fields)
        {
            writer.WriteLine(string.Join("\t", fields.Select(field => Convert.ToString(field, CultureInfo.InvariantCulture))));
        }
    }
}
