// Stand-in for MC_StreamNetLib, the .NET reader library of MC_Rack's .mcd files (not served by any registry;
// the real .mcd layout can't be had). It offers the members McdFileHandler calls and reads a plain container
// layout of its own: a text file, one record per line, fields separated by tabs.
//
//   MC_StreamNetLib .mcd                                   magic, first line
//   FILE  headerVersion sourceType recordingMode sweepCount swVersionMajor swVersionMinor
//         startTicks stopTicks totalChannels electrodeChannels
//                                                          recording mode 0 continuous, 1 triggered;
//                                                          start/stop: local DateTime ticks (100 ns)
//   SOURCE dataSourceName           COMMENT comment
//   MEA   configMeaName                                    layout: one line per MEA, MEA number = line order
//   HWID  hwid subType meaNumber                           layout: one line per hardware channel; subType a
//                                                          MeaSubTypeNet name
//   STREAM bufferId name sampleRate unitsPerAD adZero adBits
//                                                          bufferId: type ("elec", "anlg", "digi", "filt",
//                                                          "spks", "trig") + 4-digit instance; the lines below
//                                                          belong to the last STREAM
//   CHANNEL hwid id decoratedName                          the stream's channels, in buffer order
//   SPIKEINFO preTrigger_us postTrigger_us
//   CHUNK time sample...                                   continuous data: uint16 samples multiplexed over
//                                                          the stream's channels
//   SPIKE time channelId sample...                         spike event ("spks" streams): its waveform
//   TRIGGER time trial stimulus hasEventTimeData           trigger event (other streams); hasEventTimeData
//                                                          0 or 1
// Records come in the order shown. Times of chunks and events are µs from the start time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MC_StreamNetLib
{
    public enum FileOpenResultNet
    {
        FileOpenResultNetSuccess,
        FileOpenResultNetFileNotFound,
        FileOpenResultNetInvalidFile
    }

    /// <summary>Kind of a hardware channel.</summary>
    public enum MeaSubTypeNet
    {
        ElectrodeTrigger,
        AnalogTrigger,
        DigitalTrigger
    }

    internal static class Fields
    {
        internal static long Long(string s) => long.Parse(s, CultureInfo.InvariantCulture);
        internal static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        internal static short[] Samples(string[] f, int from) => f.Skip(from).Select(s => unchecked((short)ushort.Parse(s, CultureInfo.InvariantCulture))).ToArray();
    }

    public class CMC_TimeStampNet : IDisposable
    {
        private readonly long ticks;

        internal CMC_TimeStampNet(long ticks) { this.ticks = ticks; }

        public DateTime GetLocalDateTime() => new DateTime(ticks, DateTimeKind.Local);
        public long GetLocalDateTimeTicks() => ticks;
        public void Dispose() { }
    }

    public class CMC_StreamFileNet
    {
        private string[] header;
        private string source, comment;
        private CMC_LayoutNet layout;
        private List<CMC_StreamNet> streams;

        public FileOpenResultNet OpenFile(string fileName)
        {
            if (!File.Exists(fileName))
                return FileOpenResultNet.FileOpenResultNetFileNotFound;
            string[] lines = File.ReadAllLines(fileName);
            if (lines.Length < 2 || lines[0] != "MC_StreamNetLib .mcd")
                return FileOpenResultNet.FileOpenResultNetInvalidFile;
            layout = new CMC_LayoutNet();
            streams = new List<CMC_StreamNet>();
            foreach (string[] f in lines.Skip(1).Select(l => l.Split('\t')))
            {
                CMC_StreamNet s = streams.LastOrDefault();
                switch (f[0])
                {
                    case "FILE": header = f; break;
                    case "SOURCE": source = f[1]; break;
                    case "COMMENT": comment = f[1]; break;
                    case "MEA": layout.Meas.Add(f[1]); break;
                    case "HWID": layout.Hwids.Add(Fields.Int(f[1]), Tuple.Create((MeaSubTypeNet)Enum.Parse(typeof(MeaSubTypeNet), f[2]), Fields.Int(f[3]))); break;
                    case "STREAM": streams.Add(new CMC_StreamNet(f, GetStartTime().GetLocalDateTimeTicks())); break;
                    case "CHANNEL": s.Channels.Add(new CMC_ChannelNet(f)); break;
                    case "SPIKEINFO": s.InfoSpike = new CMC_InfoSpikeNet(f); break;
                    case "CHUNK": s.Chunks.Add(f); break;
                    default: s.Events.Add(f); break;
                }
            }
            return FileOpenResultNet.FileOpenResultNetSuccess;
        }

        public int GetHeaderVersion() => Fields.Int(header[1]);
        public uint GetSourceType() => uint.Parse(header[2], CultureInfo.InvariantCulture);
        public int GetRecordingMode() => Fields.Int(header[3]);
        public int GetSweepCount() => Fields.Int(header[4]);
        public int GetSoftwareVersionMajor() => Fields.Int(header[5]);
        public int GetSoftwareVersionMinor() => Fields.Int(header[6]);
        public CMC_TimeStampNet GetStartTime() => new CMC_TimeStampNet(Fields.Long(header[7]));
        public CMC_TimeStampNet GetStopTime() => new CMC_TimeStampNet(Fields.Long(header[8]));
        public int GetTotalChannels() => Fields.Int(header[9]);
        public short GetElectrodeChannels() => short.Parse(header[10], CultureInfo.InvariantCulture);
        public string GetDataSourceName() => source;
        public string GetComment() => comment;
        public CMC_LayoutNet GetLayout() => layout;
        public int GetStreamCount() => streams.Count;
        public CMC_StreamNet GetStream(int index) => streams[index];
    }

    public class CMC_LayoutNet
    {
        internal readonly List<string> Meas = new List<string>();
        internal readonly Dictionary<int, Tuple<MeaSubTypeNet, int>> Hwids = new Dictionary<int, Tuple<MeaSubTypeNet, int>>();

        private int[] HwidsOf(MeaSubTypeNet subType, int mea = -1) =>
            Hwids.Where(h => h.Value.Item1 == subType && (mea == -1 || h.Value.Item2 == mea)).Select(h => h.Key).ToArray();

        public string GetNameOfConfigMEA(int mea) => Meas[mea];
        public int GetMeaNumber(ushort hwid) => Hwids[hwid].Item2;
        public MeaSubTypeNet GetMeaSubType(ushort hwid) => Hwids[hwid].Item1;
        public int[] GetElectrodeChannelHWIDsForMea(int mea) => HwidsOf(MeaSubTypeNet.ElectrodeTrigger, mea);
        public int[] GetAnalogChannelHWIDs() => HwidsOf(MeaSubTypeNet.AnalogTrigger);
        public int[] GetDigitalChannelHWIDs() => HwidsOf(MeaSubTypeNet.DigitalTrigger);
    }

    public class CMC_ChannelNet
    {
        private readonly string[] f;

        internal CMC_ChannelNet(string[] fields) { f = fields; }

        public int GetHWID() => Fields.Int(f[1]);
        public int GetID() => Fields.Int(f[2]);
        public string GetDecoratedName() => f[3];
    }

    public class CMC_InfoSpikeNet
    {
        private readonly string[] f;

        internal CMC_InfoSpikeNet(string[] fields) { f = fields; }

        public double GetPreTrigger_us() => Fields.Long(f[1]);
        public double GetPostTrigger_us() => Fields.Long(f[2]);
    }

    public class CMC_StreamNet
    {
        private readonly string[] f;
        internal readonly long StartTicks;
        internal readonly List<CMC_ChannelNet> Channels = new List<CMC_ChannelNet>();
        internal readonly List<string[]> Chunks = new List<string[]>();
        internal readonly List<string[]> Events = new List<string[]>();
        internal CMC_InfoSpikeNet InfoSpike;

        internal CMC_StreamNet(string[] fields, long startTicks) { f = fields; StartTicks = startTicks; }

        public string GetBufferID() => f[1];
        public string GetName() => f[2];
        public int GetSampleRate() => Fields.Int(f[3]);
        public double GetUnitsPerAD() => double.Parse(f[4], CultureInfo.InvariantCulture);
        public int GetADZero() => Fields.Int(f[5]);
        public int GetADBits() => Fields.Int(f[6]);
        public int GetChannelCount() => Channels.Count;
        public CMC_ChannelNet GetChannel(short index) => Channels[index];
        public CMC_InfoSpikeNet GetInfoSpike() => InfoSpike;
        public CMC_ChunkNet GetFirstChunk() => new CMC_ChunkNet(this, 0);
        public CMC_ChunkNet GetNextChunk(CMC_ChunkNet chunk) => new CMC_ChunkNet(this, chunk.Index + 1);

        public CMC_EvtNet GetFirstEvent() =>
            GetBufferID().StartsWith("spks") ? new CMC_EvtSpikeNet(this) : new CMC_EvtTriggerNet(this);
    }

    public class CMC_ChunkNet
    {
        private readonly CMC_StreamNet stream;
        internal readonly int Index;

        internal CMC_ChunkNet(CMC_StreamNet stream, int index) { this.stream = stream; Index = index; }

        public bool IsNull() => Index >= stream.Chunks.Count;
        /// <summary>Size of the chunk's data in bytes.</summary>
        public int GetSize() => (stream.Chunks[Index].Length - 2) * 2;
        public void ReadData(short[] data) => Fields.Samples(stream.Chunks[Index], 2).CopyTo(data, 0);
        public CMC_TimeStampNet GetTimeStampFrom() => new CMC_TimeStampNet(stream.StartTicks + Fields.Long(stream.Chunks[Index][1]) * TimeSpan.TicksPerMicrosecond);
    }

    /// <summary>An event of a stream; Next() moves to the following one, past the last it is null.</summary>
    public class CMC_EvtNet
    {
        private readonly CMC_StreamNet stream;
        private int index;

        internal CMC_EvtNet(CMC_StreamNet stream) { this.stream = stream; }

        protected string[] F => stream.Events[index];

        public bool IsNull() => stream == null || index >= stream.Events.Count;
        public bool Next() => ++index < stream.Events.Count;
        public CMC_TimeStampNet GetTimeStamp() => new CMC_TimeStampNet(stream.StartTicks + Fields.Long(F[1]) * TimeSpan.TicksPerMicrosecond);
    }

    public class CMC_EvtSpikeNet : CMC_EvtNet
    {
        /// <summary>The null event.</summary>
        public CMC_EvtSpikeNet() : base(null) { }

        internal CMC_EvtSpikeNet(CMC_StreamNet stream) : base(stream) { }

        /// <summary>ID of the channel the spike was detected on.</summary>
        public int GetChannel() => Fields.Int(F[2]);
        public int GetCount() => F.Length - 3;
        public void GetADDataArray(short[] data) => Fields.Samples(F, 3).CopyTo(data, 0);
    }

    public class CMC_EvtTriggerNet : CMC_EvtNet
    {
        internal CMC_EvtTriggerNet(CMC_StreamNet stream) : base(stream) { }

        public bool HasEventTimeData() => F[4] == "1";
        public int GetTrialNumber() => Fields.Int(F[2]);
        public int GetStimulusNumber() => Fields.Int(F[3]);
    }
}
