// Raw data file layout (.msrd, .ncd, .mwd, .c2d): this project's own, one layout for every source.
// Little-endian; "string" is a BinaryWriter string (7-bit encoded byte length, UTF-8); times are µs.
//
//   file        = signature "RAWDATA1" (8 ASCII bytes), file header, records up to the end of the file
//   file header = string Magic, string FileType, int FileVersion, Guid (16 bytes), long Date (DateTime.ToBinary),
//                 long DateTicks, string MeaName, string MeaLayout, string ProgramName, string ProgramVersion,
//                 string Comment, int CheckSum
//   record      = byte tag, then
//     1 recording header: int RecordingID, string RecordingType, long TimeStamp, long Duration, string Label,
//                         string Comment, int stream count, per stream: byte kind (index into StreamKinds:
//                         analog, frame, segment, event, time stamp), string XML of the InfoStream* (its Write)
//     2 data block:       Guid stream (16 bytes), int entity ID (channel, frame, segment, event, time stamp),
//                         long time stamp, long duration the block spans, int body length, body
//     3 recording end:    long duration of the recording
//   Records 2 and 3 belong to the recording header before them; its recordings are numbered 0, 1, ... in file order.
//
//   body of a data block, by stream kind; samples = byte TypeCode of the element type (0: null), int count,
//   count elements as in memory:
//     analog, frame:  int channels, samples (sample by sample, each with all channels of the entity)
//     segment:        int n, n times (int source channel ID, samples)
//     average:        int sample count, samples mean, samples standard deviation (block: from, to - from)
//     event:          samples info (block: time stamp, duration)
//     time stamp:     samples long time stamps, samples int tags (block: from, to - from)

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Branelor.DataStream;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// Writes a raw data file: file header, then per recording its header, data blocks and end.
    /// </summary>
    public class Writer : IWriter
    {
        internal const string Signature = "RAWDATA1";
        internal const byte TagRecording = 1;
        internal const byte TagBlock = 2;
        internal const byte TagEnd = 3;

        /// <summary>
        /// The stream kinds, indexed by the kind byte of a recording header.
        /// </summary>
        internal static readonly Type[] StreamKinds =
        {
            typeof(InfoStreamAnalog), typeof(InfoStreamFrame), typeof(InfoStreamSegment), typeof(InfoStreamEvent), typeof(InfoStreamTimeStamp)
        };

        private BinaryWriter writer;
        private RecordingHeader recordingHeader;

        /// <summary>
        /// The magic string written into the file header.
        /// </summary>
        public string Magic { get; set; }

        public void Open(string fileName)
        {
            writer = new BinaryWriter(File.Create(fileName));
            writer.Write(Encoding.ASCII.GetBytes(Signature));
        }

        public void WriteFileHdr(FileHeader fileHeader)
        {
            Write(Magic);
            Write(fileHeader.FileType);
            writer.Write(fileHeader.FileVersion);
            writer.Write(fileHeader.Guid.ToByteArray());
            writer.Write(fileHeader.Date.ToBinary());
            writer.Write(fileHeader.DateTicks);
            Write(fileHeader.MeaName);
            Write(fileHeader.MeaLayout);
            Write(fileHeader.ProgramName);
            Write(fileHeader.ProgramVersion);
            Write(fileHeader.Comment);
            writer.Write(fileHeader.CheckSum);
        }

        /// <summary>
        /// Starts a recording; its data blocks follow.
        /// </summary>
        public void WriteRecordingHdr(RecordingHeader recordingHeader)
        {
            this.recordingHeader = recordingHeader;
            writer.Write(TagRecording);
            writer.Write(recordingHeader.RecordingID);
            Write(recordingHeader.RecordingType);
            writer.Write(recordingHeader.TimeStamp);
            writer.Write(recordingHeader.Duration);
            Write(recordingHeader.Label);
            Write(recordingHeader.Comment);
            var streams = recordingHeader.Streams.ToList();
            writer.Write(streams.Count);
            foreach (InfoStreamBase stream in streams)
            {
                writer.Write((byte)Array.IndexOf(StreamKinds, stream.GetType()));
                var xml = new StringBuilder();
                using (XmlWriter xmlWriter = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    stream.Write(xmlWriter);
                }
                writer.Write(xml.ToString());
            }
        }

        /// <summary>
        /// Writes a chunk of samples of one channel of an analog stream; the block spans the samples times the channel's tick.
        /// </summary>
        public void WriteAnalog<T>(Guid stream, int channel, long timeStamp, T[] data) where T : struct
        {
            long tick = recordingHeader.AnalogStreams[stream].Entities[channel].Tick;
            WriteBlock(stream, channel, timeStamp, data.Length * tick, body =>
            {
                body.Write(1);
                WriteSamples(body, data);
            });
        }

        /// <summary>
        /// Ends the recording with its duration in µs.
        /// </summary>
        public void FinishRecording(long duration)
        {
            writer.Write(TagEnd);
            writer.Write(duration);
        }

        public void Close()
        {
            writer.Dispose();
        }

        /// <summary>
        /// Writes a data block of any stream kind; body writes its body.
        /// </summary>
        internal void WriteBlock(Guid stream, int id, long timeStamp, long duration, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            body(new BinaryWriter(buffer));
            writer.Write(TagBlock);
            writer.Write(stream.ToByteArray());
            writer.Write(id);
            writer.Write(timeStamp);
            writer.Write(duration);
            writer.Write((int)buffer.Length);
            writer.Write(buffer.ToArray());
        }

        internal static void WriteSamples<T>(BinaryWriter body, T[] data) where T : struct
        {
            body.Write((byte)(data == null ? TypeCode.Empty : Type.GetTypeCode(typeof(T))));
            body.Write(data?.Length ?? 0);
            if (data != null)
            {
                var bytes = new byte[Buffer.ByteLength(data)];
                Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
                body.Write(bytes);
            }
        }

        /// <summary>
        /// Reads samples written by WriteSamples, converted to T if they were written as another type.
        /// </summary>
        internal static T[] ReadSamples<T>(BinaryReader body) where T : struct
        {
            var typeCode = (TypeCode)body.ReadByte();
            int count = body.ReadInt32();
            if (typeCode == TypeCode.Empty)
            {
                return null;
            }
            Array samples = Array.CreateInstance(Type.GetType("System." + typeCode), count);
            Buffer.BlockCopy(body.ReadBytes(Buffer.ByteLength(samples)), 0, samples, 0, Buffer.ByteLength(samples));
            return samples as T[] ?? samples.Cast<object>().Select(sample => (T)Convert.ChangeType(sample, typeof(T))).ToArray();
        }

        private void Write(string text)
        {
            writer.Write(text ?? string.Empty);
        }
    }
}
