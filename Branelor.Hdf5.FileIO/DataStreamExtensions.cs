/*
 * Converts stream and entity description objects to and from HDF5 attributes and fixed-layout
 * binary records. Stream-level info goes into a group's attributes through Init and Load, plus one
 * subtype attribute per stream kind. Entity info (channels, frames, events, spikes, time values,
 * segments) is stored in one of two ways: as attributes through InitBase and InitAnalog, or as
 * rows of a metadata dataset that a ToArray method builds and the matching ToObject parses. Each
 * column-list method names a row's columns in the same order and width that the matching ToArray
 * writes its fields, so the three must change together. String fields are stored in a row as
 * 64-bit addresses of unmanaged ANSI copies and read back with Marshal.PtrToStringAnsi, so the
 * memory behind an address must still be valid when the row is parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Branelor.Hdf5.FileIO
{
    public static class DataStreamExtensions
    {
        #region Streams
        /// <summary>
        /// Writes the five attributes every stream group carries, and Load reads the same names
        /// back, so a name added here must be read there too. Enum and Guid values are stored as
        /// text through ToString, so Load can rebuild them with Enum.Parse and new Guid. Enum
        /// member names and the default hyphenated GUID format both round-trip this way.
        /// </summary>
        static void Init(DataStream.InfoStreamBase info, Hdf5Group group)
        {
            group.Attributes.Add(NAMEOF.StreamType, info.StreamType.ToString());
            group.Attributes.Add(NAMEOF.Label, info.Label);
            group.Attributes.Add(NAMEOF.StreamGuid, info.Stream.ToString());
            group.Attributes.Add(NAMEOF.SourceStreamGuid, info.SourceStream.ToString());
            group.Attributes.Add(NAMEOF.Version, info.Version);
        }
        /// <summary>
        /// Restores the shared stream fields that Init wrote, setting them in order. Enum.Parse
        /// throws ArgumentException when the stored StreamType text is neither a member name nor a
        /// number. new Guid throws FormatException on text that is not a GUID, which leaves info
        /// partly filled.
        /// </summary>
        static void Load(DataStream.InfoStreamBase info, Hdf5Group group)
        {
            int version = (int)group.Attributes[NAMEOF.Version].Value;

            info.StreamType = (DataStream.enStreamType)Enum.Parse(typeof(DataStream.enStreamType), (string)group.Attributes[NAMEOF.StreamType].Value);
            info.Label = (string)group.Attributes[NAMEOF.Label].Value;
            info.Stream = new Guid((string)group.Attributes[NAMEOF.StreamGuid].Value);
            info.SourceStream = new Guid((string)group.Attributes[NAMEOF.SourceStreamGuid].Value);
        }

        /// <summary>
        /// Stores an analog stream's shared attributes plus its subtype as the enum member name
        /// under DataSubType. Read on InfoStreamAnalog reverses this.
        /// </summary>
        public static void Write(this DataStream.InfoStreamAnalog info, Hdf5Group group)
        {
            Init(info, group);

            group.Attributes.Add(NAMEOF.DataSubType, info.DataSubType.ToString());
        }
        /// <summary>
        /// Load runs first so that StreamType is known. The type check then rejects a group written
        /// for another stream kind before its subtype text is parsed against the analog subtype
        /// enum.
        /// </summary>
        public static void Read(this DataStream.InfoStreamAnalog info, Hdf5Group group)
        {
            Load(info, group);

            if (info.StreamType != DataStream.enStreamType.ANALOG)
            {
                // The exception message names the label that Load has just read, so the
                // mismatching stream can be identified.
                throw new ArgumentException("Wrong stream type for stream " + info.Label);
            }

            info.DataSubType = (DataStream.enAnalogSubType)Enum.Parse(typeof(DataStream.enAnalogSubType), (string)group.Attributes[NAMEOF.DataSubType].Value);
        }
        /// <summary>
        /// Same pattern as the analog pair, with the event subtype enum. The spike, frame,
        /// time-value and segment pairs below follow it too.
        /// </summary>
        public static void Write(this DataStream.InfoStreamEvent info, Hdf5Group group)
        {
            Init(info, group);

            group.Attributes.Add(NAMEOF.DataSubType, info.DataSubType.ToString());
        }
        /// <summary>
        /// Throws ArgumentException when the group's StreamType is not EVENT. In that case
        /// DataSubType is not touched.
        /// </summary>
        public static void Read(this DataStream.InfoStreamEvent info, Hdf5Group group)
        {
            Load(info, group);

            if (info.StreamType != DataStream.enStreamType.EVENT)
            {
                throw new ArgumentException("Wrong stream type for stream " + info.Label);
            }

            info.DataSubType = (DataStream.enEventSubType)Enum.Parse(typeof(DataStream.enEventSubType), (string)group.Attributes[NAMEOF.DataSubType].Value);
        }
        /// <summary>
        /// Spike stream: shared attributes plus the enSpikeSubType member name.
        /// </summary>
        public static void Write(this DataStream.InfoStreamSpike info, Hdf5Group group)
        {
            Init(info, group);

            group.Attributes.Add(NAMEOF.DataSubType, info.DataSubType.ToString());
        }
        /// <summary>
        /// Rejects any group whose StreamType is not SPIKE, then parses the subtype against
        /// enSpikeSubType.
        /// </summary>
        public static void Read(this DataStream.InfoStreamSpike info, Hdf5Group group)
        {
            Load(info, group);

            if (info.StreamType != DataStream.enStreamType.SPIKE)
            {
                throw new ArgumentException("Wrong stream type for stream " + info.Label);
            }

            info.DataSubType = (DataStream.enSpikeSubType)Enum.Parse(typeof(DataStream.enSpikeSubType), (string)group.Attributes[NAMEOF.DataSubType].Value);
        }
        /// <summary>
        /// Frame stream: shared attributes plus the enFrameSubType member name.
        /// </summary>
        public static void Write(this DataStream.InfoStreamFrame info, Hdf5Group group)
        {
            Init(info, group);

            group.Attributes.Add(NAMEOF.DataSubType, info.DataSubType.ToString());
        }
        /// <summary>
        /// Rejects any group whose StreamType is not FRAME, then parses the subtype against
        /// enFrameSubType.
        /// </summary>
        public static void Read(this DataStream.InfoStreamFrame info, Hdf5Group group)
        {
            Load(info, group);

            if (info.StreamType != DataStream.enStreamType.FRAME)
            {
                throw new ArgumentException("Wrong stream type for stream " + info.Label);
            }

            info.DataSubType = (DataStream.enFrameSubType)Enum.Parse(typeof(DataStream.enFrameSubType), (string)group.Attributes[NAMEOF.DataSubType].Value);
        }
        /// <summary>
        /// Time-value stream: shared attributes plus the enTimeValueSubType member name.
        /// </summary>
        public static void Write(this DataStream.InfoStreamTimeValue info, Hdf5Group group)
        {
            Init(info, group);

            group.Attributes.Add(NAMEOF.DataSubType, info.DataSubType.ToString());
        }
        /// <summary>
        /// Rejects any group whose StreamType is not TIMEVALUE, then parses the subtype against
        /// enTimeValueSubType.
        /// </summary>
        public static void Read(this DataStream.InfoStreamTimeValue info, Hdf5Group group)
        {
            Load(info, group);

            if (info.StreamType != DataStream.enStreamType.TIMEVALUE)
            {
                throw new ArgumentException("Wrong stream type for stream " + info.Label);
            }

            info.DataSubType = (DataStream.enTimeValueSubType)Enum.Parse(typeof(DataStream.enTimeValueSubType), (string)group.Attributes[NAMEOF.DataSubType].Value);
        }
        /// <summary>
        /// Segment stream: shared attributes plus the enSegmentSubType member name.
        /// </summary>
        public static void Write(this DataStream.InfoStreamSegment info, Hdf5Group group)
        {
            Init(info, group);

            group.Attributes.Add(NAMEOF.DataSubType, info.DataSubType.ToString());
        }
        /// <summary>
        /// Rejects any group whose StreamType is not SEGMENT, then parses the subtype against
        /// enSegmentSubType.
        /// </summary>
        public static void Read(this DataStream.InfoStreamSegment info, Hdf5Group group)
        {
            Load(info, group);

            if (info.StreamType != DataStream.enStreamType.SEGMENT)
            {
                throw new ArgumentException("Wrong stream type for stream " + info.Label);
            }

            info.DataSubType = (DataStream.enSegmentSubType)Enum.Parse(typeof(DataStream.enSegmentSubType), (string)group.Attributes[NAMEOF.DataSubType].Value);
        }
        #endregion

        #region Info
        /// <summary>
        /// Writes the four attributes every entity info carries. It is generic over IHasAttributes,
        /// so the same code serves any attribute holder passed in by the channel and frame Write
        /// methods.
        /// </summary>
        static void InitBase<T>(DataStream.InfoBase info, T group) where T : IHasAttributes
        {
            group.Attributes.Add(NAMEOF.Version, info.Version);
            group.Attributes.Add(NAMEOF.Id, info.ID);
            group.Attributes.Add(NAMEOF.GroupID, info.GroupID);
            group.Attributes.Add(NAMEOF.Label, info.Label);
        }
        /// <summary>
        /// Reads ID, GroupID and Label as InitBase wrote them. ID and GroupID are unboxed with an
        /// (int) cast, so the stored values must come back as boxed ints, or an
        /// InvalidCastException is thrown.
        /// </summary>
        static void LoadBase<T>(DataStream.InfoBase info, T group) where T : IHasAttributes
        {
            int version = (int)group.Attributes[NAMEOF.Version].Value;

            info.ID = (int)group.Attributes[NAMEOF.Id].Value;
            info.GroupID = (int)group.Attributes[NAMEOF.GroupID].Value;
            info.Label = (string)group.Attributes[NAMEOF.Label].Value;
        }
        /// <summary>
        /// Adds analog metadata on top of InitBase. Enum fields go in as member names. The unit is
        /// split into its enUnit name and a separate integer exponent. The two cut-off frequencies,
        /// held as decimal, are converted to double before they are stored.
        /// </summary>
        internal static void InitAnalog<T>(DataStream.InfoBaseAnalog info, T group) where T : IHasAttributes
        {
            InitBase<T>(info, group);

            group.Attributes.Add(NAMEOF.RawDataType, info.RawDataType.ToString());
            group.Attributes.Add(NAMEOF.Unit, info.Unit.Type.ToString());
            group.Attributes.Add(NAMEOF.UnitExponent, info.Unit.Exponent);
            group.Attributes.Add(NAMEOF.ADCBits, info.ADCBits);
            group.Attributes.Add(NAMEOF.ADZero, info.ADZero);
            group.Attributes.Add(NAMEOF.Tick, info.Tick);
            group.Attributes.Add(NAMEOF.HighPassFilterType, info.HighPassFilterType.ToString());
            // The decimal-to-double cast can round: a value with more significant digits than a
            // double holds is stored rounded, and LoadAnalog gets the rounded value back.
            group.Attributes.Add(NAMEOF.HighPassFilterCutOffFrequency, (double)info.HighPassFilterCutOffFrequency);
            group.Attributes.Add(NAMEOF.HighPassFilterOrder, info.HighPassFilterOrder);

            group.Attributes.Add(NAMEOF.LowPassFilterType, info.LowPassFilterType.ToString());
            group.Attributes.Add(NAMEOF.LowPassFilterCutOffFrequency, (double)info.LowPassFilterCutOffFrequency);
            group.Attributes.Add(NAMEOF.LowPassFilterOrder, info.LowPassFilterOrder);
        }
        /// <summary>
        /// Mirror of InitAnalog and must read every name InitAnalog writes. The filter type fields
        /// are plain strings taken as stored. The unit is rebuilt from its enUnit name and the
        /// UnitExponent attribute, and Tick is unboxed as long.
        /// </summary>
        internal static void LoadAnalog<T>(DataStream.InfoBaseAnalog info, T group) where T : IHasAttributes
        {
            LoadBase<T>(info, group);
            info.RawDataType = (DataStream.enRawDataType)Enum.Parse(typeof(DataStream.enRawDataType), (string)group.Attributes[NAMEOF.RawDataType].Value);
            info.Unit = new DataStream.Unit((DataStream.enUnit)Enum.Parse(typeof(DataStream.enUnit), (string)group.Attributes[NAMEOF.Unit].Value),
                                            (int)group.Attributes[NAMEOF.UnitExponent].Value);
            info.ADCBits = (int)group.Attributes[NAMEOF.ADCBits].Value;
            info.ADZero = (int)group.Attributes[NAMEOF.ADZero].Value;
            info.Tick = (long)group.Attributes[NAMEOF.Tick].Value;

            info.HighPassFilterType = (string)group.Attributes[NAMEOF.HighPassFilterType].Value;
            // The double-to-decimal conversion keeps at most 15 significant digits. For example,
            // 0.1m is written as the double 0.1 and comes back as 0.1m.
            info.HighPassFilterCutOffFrequency = (decimal)(double)group.Attributes[NAMEOF.HighPassFilterCutOffFrequency].Value;
            info.HighPassFilterOrder = (int)group.Attributes[NAMEOF.HighPassFilterOrder].Value;

            info.LowPassFilterType = (string)group.Attributes[NAMEOF.LowPassFilterType].Value;
            info.LowPassFilterCutOffFrequency = (decimal)(double)group.Attributes[NAMEOF.LowPassFilterCutOffFrequency].Value;
            info.LowPassFilterOrder = (int)group.Attributes[NAMEOF.LowPassFilterOrder].Value;
        }

        /// <summary>
        /// Channel info as attributes: the full analog set plus ConversionFactor. Read unboxes
        /// ConversionFactor as long.
        /// </summary>
        public static void Write<T>(this DataStream.InfoChannel info, T obj) where T : IHasAttributes
        {
            InitAnalog(info, obj);

            obj.Attributes.Add(NAMEOF.ConversionFactor, info.ConversionFactor);
        }
        public static void Read<T>(this DataStream.InfoChannel info, T obj) where T : IHasAttributes
        {
            LoadAnalog(info, obj);

            info.ConversionFactor = (long)obj.Attributes[NAMEOF.ConversionFactor].Value;
        }

        /// <summary>
        /// Frame info as attributes: the analog set, SensorSpacing, the four edges of Frame and of
        /// ReferenceFrame, and one string holding every sensor's conversion factor.
        /// </summary>
        public static void Write<T>(this DataStream.InfoFrame info, T obj) where T : IHasAttributes
        {
            InitAnalog(info, obj);

            obj.Attributes.Add(NAMEOF.SensorSpacing, info.SensorSpacing);
            obj.Attributes.Add(NAMEOF.FrameLeft, info.Frame.Left);
            obj.Attributes.Add(NAMEOF.FrameTop, info.Frame.Top);
            obj.Attributes.Add(NAMEOF.FrameRight, info.Frame.Right);
            obj.Attributes.Add(NAMEOF.FrameBottom, info.Frame.Bottom);

            obj.Attributes.Add(NAMEOF.ReferenceFrameLeft, info.ReferenceFrame.Left);
            obj.Attributes.Add(NAMEOF.ReferenceFrameTop, info.ReferenceFrame.Top);
            obj.Attributes.Add(NAMEOF.ReferenceFrameRight, info.ReferenceFrame.Right);
            obj.Attributes.Add(NAMEOF.ReferenceFrameBottom, info.ReferenceFrame.Bottom);

            // Factors are visited with x in the outer loop and y in the inner loop. For a 2 by 2
            // frame at Left 5, Top 7 the order is (5,7), (5,8), (6,7), (6,8), each factor followed
            // by a space. Read walks the same order, so both loop pairs must stay nested this way
            // round.
            string converionFactors = "";
            for (int x = 0; x < info.Frame.Width; x++)
            {
                for (int y = 0; y < info.Frame.Height; y++)
                {
                    converionFactors += info.GetSensorConversionFactor(info.Frame.Left + x, info.Frame.Top + y).ToString() + " ";
                }
            }
            obj.Attributes.Add(NAMEOF.ConversionFactors, converionFactors);
        }
        /// <summary>
        /// Rebuilds frame info. Frame is set before the factor loop because both the loop bounds
        /// and the sensor positions come from it, and each factor is matched to its sensor purely
        /// by its position in the string.
        /// </summary>
        public static void Read<T>(this DataStream.InfoFrame info, T obj) where T : IHasAttributes
        {
            LoadAnalog(info, obj);

            info.SensorSpacing = (int)obj.Attributes[NAMEOF.SensorSpacing].Value;

            info.Frame = new DataStream.Frame(
                (int)obj.Attributes[NAMEOF.FrameLeft].Value,
                (int)obj.Attributes[NAMEOF.FrameTop].Value,
                (int)obj.Attributes[NAMEOF.FrameRight].Value,
                (int)obj.Attributes[NAMEOF.FrameBottom].Value);

            info.ReferenceFrame = new DataStream.Frame(
                (int)obj.Attributes[NAMEOF.ReferenceFrameLeft].Value,
                (int)obj.Attributes[NAMEOF.ReferenceFrameTop].Value,
                (int)obj.Attributes[NAMEOF.ReferenceFrameRight].Value,
                (int)obj.Attributes[NAMEOF.ReferenceFrameBottom].Value);

            // Splitting on single spaces turns the trailing space left by Write into one empty
            // last element. The loop stops after Width times Height entries and never parses it.
            // long.Parse throws FormatException on a visited entry that is not a number, and a
            // string with too few factors throws IndexOutOfRangeException.
            string[] conversionFactors = ((string)obj.Attributes[NAMEOF.ConversionFactors].Value).Split(' ');
            int index = 0;
            for (int x = 0; x < info.Frame.Width; x++)
            {
                for (int y = 0; y < info.Frame.Height; y++)
                {
                    info.SetSensorConversionFactor(info.Frame.Left + x, info.Frame.Top + y, long.Parse(conversionFactors[index]));
                    index++;
                }
            }
        }

        /// <summary>
        /// Block metadata as attributes: the From and To range, Tick, and the region's four edges
        /// under the frame edge attribute names.
        /// </summary>
        public static void Write<T>(this DataStream.DataBlockMeta meta, T obj) where T : IHasAttributes
        {
            obj.Attributes.Add(NAMEOF.From, meta.From);
            obj.Attributes.Add(NAMEOF.To, meta.To);
            obj.Attributes.Add(NAMEOF.Tick, meta.Tick);
            obj.Attributes.Add(NAMEOF.FrameTop, meta.Region.Top);
            obj.Attributes.Add(NAMEOF.FrameLeft, meta.Region.Left);
            obj.Attributes.Add(NAMEOF.FrameBottom, meta.Region.Bottom);
            obj.Attributes.Add(NAMEOF.FrameRight, meta.Region.Right);
        }
        /// <summary>
        /// Edges are read by name, so the order in which they were written does not matter. They
        /// are passed to Frame as left, top, right, bottom, the same argument order InfoFrame.Read
        /// uses.
        /// </summary>
        public static void Read<T>(this DataStream.DataBlockMeta meta, T group) where T : IHasAttributes
        {
            meta.From = (long)group.Attributes[NAMEOF.From].Value;
            meta.To = (long)group.Attributes[NAMEOF.To].Value;
            meta.Tick = (long)group.Attributes[NAMEOF.Tick].Value;
            int top = (int)group.Attributes[NAMEOF.FrameTop].Value;
            int left = (int)group.Attributes[NAMEOF.FrameLeft].Value;
            int right = (int)group.Attributes[NAMEOF.FrameRight].Value;

            meta.Region = new DataStream.Frame(left, top, right, (int)group.Attributes[NAMEOF.FrameBottom].Value);
        }

        /// <summary>
        /// Column list for the channel metadata dataset. Each entry must line up with a field of
        /// InfoChannel.ToArray: INT columns match 4-byte writes, and LONG and POINTER columns match
        /// 8-byte writes, giving a 96-byte record. Strings, including both cut-off frequencies, are
        /// POINTER columns.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> InfoChannelDataType()
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.GroupID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Label, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.RawDataType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Unit, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Exponent, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Tick, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ADCBits, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.LowPassFilterType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.LowPassFilterCutOffFrequency, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.LowPassFilterOrder, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.HighPassFilterType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.HighPassFilterCutOffFrequency, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.HighPassFilterOrder, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ConversionFactor, DataStream.enRawDataType.LONG));
            return result;
        }
        /// <summary>
        /// Builds one channel row with BinaryWriter, which writes little-endian, in column order.
        /// Each string goes through Marshal.StringToHGlobalAnsi, and only the returned address is
        /// written, as an Int64. The bytes therefore mean something only within the process that
        /// made them, and only while that memory stays allocated.
        /// </summary>
        public static byte[] ToArray(this DataStream.InfoChannel info)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(info.ID);
            bw.Write(info.GroupID);
            // Trim is called on Label and on both filter type strings, so none of them may be
            // null.
            bw.Write(Marshal.StringToHGlobalAnsi(info.Label.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.RawDataType.ToString()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.Unit.Type.ToString()).ToInt64());
            bw.Write(info.Unit.Exponent);
            bw.Write(info.Tick);
            bw.Write(info.ADCBits);
            bw.Write(Marshal.StringToHGlobalAnsi(info.LowPassFilterType.Trim()).ToInt64());
            // The invariant culture keeps the decimal separator a dot whatever the thread culture
            // is, matching the decimal.Parse call in ToObject.
            bw.Write(Marshal.StringToHGlobalAnsi(info.LowPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture)).ToInt64());
            bw.Write(info.LowPassFilterOrder);
            bw.Write(Marshal.StringToHGlobalAnsi(info.HighPassFilterType.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.HighPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture)).ToInt64());
            bw.Write(info.HighPassFilterOrder);
            bw.Write(info.ConversionFactor);
            // MemoryStream.ToArray returns only the bytes written, not the stream's spare
            // capacity.
            return ms.ToArray();
        }
        /// <summary>
        /// Parses a row in exactly the field order of ToArray. The version argument is accepted,
        /// but the same layout is read for any value. Every string is rebuilt from its stored
        /// address, so the buffer must hold addresses that still point at valid ANSI strings in
        /// this process. ADZero has no field in the row and keeps its current value on info.
        /// </summary>
        public static void ToObject(this DataStream.InfoChannel info, byte[] buffer, int version)
        {
            var sr = new BinaryReader(new MemoryStream(buffer));

            info.ID = sr.ReadInt32();
            info.GroupID = sr.ReadInt32();
            info.Label = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.RawDataType = (DataStream.enRawDataType)Enum.Parse(typeof(DataStream.enRawDataType), (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()))); ;
            var type = (DataStream.enUnit)Enum.Parse(typeof(DataStream.enUnit), Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()));
            var exp = sr.ReadInt32();
            info.Unit = new DataStream.Unit(type, exp);
            info.Tick = sr.ReadInt64();
            info.ADCBits = sr.ReadInt32();
            info.LowPassFilterType = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            // The text was produced with the invariant culture, so it is parsed with the same
            // culture. Text that is not a number throws FormatException.
            info.LowPassFilterCutOffFrequency = decimal.Parse(Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()), CultureInfo.InvariantCulture);
            info.LowPassFilterOrder = sr.ReadInt32();
            info.HighPassFilterType = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.HighPassFilterCutOffFrequency = decimal.Parse(Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()), CultureInfo.InvariantCulture);
            info.HighPassFilterOrder = sr.ReadInt32();
            info.ConversionFactor = sr.ReadInt64();
        }
        /// <summary>
        /// Writes all channels into one dataset named after the Identifier's Instance. The
        /// Identifier uses the channel-meta constant as both instance and type, with a fresh GUID
        /// per call, so every call targets the same dataset name within a group.
        /// </summary>
        public static void WriteMetaDataset(this Hdf5Group group, Dictionary<int, DataStream.InfoChannel> entities)
        {
            var dsId = new Identifier()
            {
                Instance = BaseH5IO.TypeChannelEntityMeta,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeChannelEntityMeta,
                TypeID = BaseH5IO.TypeIDChannelEntityMeta
            };
            var ds = group.Datasets.Add(dsId.Instance);
            // The row count is fixed at entities.Count before any row is written, and each entry
            // then contributes one ToArray record.
            ds.Initialize(InfoChannelDataType(), (ulong)entities.Count);
            dsId.Write(ds);

            int version = 1;

            // The version is stored as a dataset attribute. ReadSpikeMetaDataset shows the reading
            // side, which takes it back and hands it to ToObject.
            ds.Attributes.Add(NAMEOF.Version, version);

            // Rows follow the dictionary's enumeration order, which Dictionary does not guarantee
            // to match key order. Readers key the results by the ID stored in each row instead.
            foreach (int key in entities.Keys)
            {
                ds.WriteToBuffer(entities[key].ToArray(), 1);
            }

            ds.Close();
        }

        /// <summary>
        /// Frame column list. The first fourteen columns mirror the channel list, and the first
        /// column, named SensorID, carries info.ID. It leaves out ConversionFactor and adds
        /// SensorSpacing, eight frame edges, and one POINTER for the factor string, giving a
        /// 132-byte record.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> InfoFrameDataType()
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.SensorID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.GroupID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Label, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.RawDataType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Unit, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Exponent, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Tick, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ADCBits, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.LowPassFilterType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.LowPassFilterCutOffFrequency, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.LowPassFilterOrder, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.HighPassFilterType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.HighPassFilterCutOffFrequency, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.HighPassFilterOrder, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.SensorSpacing, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.FrameLeft, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.FrameTop, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.FrameRight, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.FrameBottom, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ReferenceFrameLeft, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ReferenceFrameTop, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ReferenceFrameRight, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ReferenceFrameBottom, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.SensorConversionFactors, DataStream.enRawDataType.POINTER));
            return result;
        }
        /// <summary>
        /// Writes the same leading fields as the channel row, without ConversionFactor. It then
        /// writes SensorSpacing, the Frame and ReferenceFrame edges in left, top, right, bottom
        /// order, and the address of the space-separated factor string.
        /// </summary>
        public static byte[] ToArray(this DataStream.InfoFrame info)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(info.ID);
            bw.Write(info.GroupID);
            bw.Write(Marshal.StringToHGlobalAnsi(info.Label.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.RawDataType.ToString()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.Unit.Type.ToString()).ToInt64());
            bw.Write(info.Unit.Exponent);
            bw.Write(info.Tick);
            bw.Write(info.ADCBits);
            bw.Write(Marshal.StringToHGlobalAnsi(info.LowPassFilterType.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.LowPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture)).ToInt64());
            bw.Write(info.LowPassFilterOrder);
            bw.Write(Marshal.StringToHGlobalAnsi(info.HighPassFilterType.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.HighPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture)).ToInt64());
            bw.Write(info.HighPassFilterOrder);
            bw.Write(info.SensorSpacing);
            bw.Write(info.Frame.Left);
            bw.Write(info.Frame.Top);
            bw.Write(info.Frame.Right);
            bw.Write(info.Frame.Bottom);
            bw.Write(info.ReferenceFrame.Left);
            bw.Write(info.ReferenceFrame.Top);
            bw.Write(info.ReferenceFrame.Right);
            bw.Write(info.ReferenceFrame.Bottom);

            string converionFactors = "";
            for (int x = 0; x < info.Frame.Width; x++)
            {
                for (int y = 0; y < info.Frame.Height; y++)
                {
                    // Uses the same x-outer, y-inner order as the attribute Write, so each factor
                    // is matched to the same sensor under either storage form.
                    converionFactors += info.GetSensorConversionFactor(info.Frame.Left + x, info.Frame.Top + y).ToString() + " ";
                }
            }
            bw.Write(Marshal.StringToHGlobalAnsi(converionFactors).ToInt64());

            return ms.ToArray();
        }
        /// <summary>
        /// Parses a frame row in the order ToArray wrote it. Frame is rebuilt before the factor
        /// loop because the loop's bounds come from it.
        /// </summary>
        public static void ToObject(this DataStream.InfoFrame info, byte[] buffer, int version)
        {
            var sr = new BinaryReader(new MemoryStream(buffer));

            info.ID = sr.ReadInt32();
            info.GroupID = sr.ReadInt32();
            info.Label = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.RawDataType = (DataStream.enRawDataType)Enum.Parse(typeof(DataStream.enRawDataType), (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()))); ;
            var type = (DataStream.enUnit)Enum.Parse(typeof(DataStream.enUnit), Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()));
            var exp = sr.ReadInt32();
            info.Unit = new DataStream.Unit(type, exp);
            info.Tick = sr.ReadInt64();
            info.ADCBits = sr.ReadInt32();
            info.LowPassFilterType = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.LowPassFilterCutOffFrequency = decimal.Parse(Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()), CultureInfo.InvariantCulture);
            info.LowPassFilterOrder = sr.ReadInt32();
            info.HighPassFilterType = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.HighPassFilterCutOffFrequency = decimal.Parse(Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()), CultureInfo.InvariantCulture);
            info.HighPassFilterOrder = sr.ReadInt32();
            info.SensorSpacing = sr.ReadInt32();
            int left = sr.ReadInt32();
            int top = sr.ReadInt32();
            int right = sr.ReadInt32();
            int bottom = sr.ReadInt32();
            info.Frame = new DataStream.Frame(left, top, right, bottom);
            left = sr.ReadInt32();
            top = sr.ReadInt32();
            right = sr.ReadInt32();
            bottom = sr.ReadInt32();
            info.ReferenceFrame = new DataStream.Frame(left, top, right, bottom);
            // TrimEnd drops the trailing separator before splitting, so "3 4 5 6 " yields four
            // entries. A Width times Height count larger than the number of entries throws
            // IndexOutOfRangeException.
            string[] conversionFactors = (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()).TrimEnd(' ')).Split(' ');
            int index = 0;
            for (int x = 0; x < info.Frame.Width; x++)
            {
                for (int y = 0; y < info.Frame.Height; y++)
                {
                    info.SetSensorConversionFactor(info.Frame.Left + x, info.Frame.Top + y, long.Parse(conversionFactors[index]));
                    index++;
                }
            }
        }
        /// <summary>
        /// Same steps as the channel dataset writer, using the sensor-meta constants and frame
        /// rows.
        /// </summary>
        public static void WriteMetaDataset(this Hdf5Group group, Dictionary<int, DataStream.InfoFrame> entities)
        {
            var dsId = new Identifier()
            {
                Instance = BaseH5IO.TypeSensorEntityMeta,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeSensorEntityMeta,
                TypeID = BaseH5IO.TypeIDSensorEntityMeta
            };
            var ds = group.Datasets.Add(dsId.Instance);
            ds.Initialize(InfoFrameDataType(), (ulong)entities.Count);
            dsId.Write(ds);

            int version = 1;

            ds.Attributes.Add(NAMEOF.Version, version);

            foreach (int key in entities.Keys)
            {
                ds.WriteToBuffer(entities[key].ToArray(), 1);
            }

            ds.Close();
        }

        /// <summary>
        /// Event metadata columns, 32 bytes per record. SourceChannels is a POINTER to a
        /// space-separated list of channel IDs.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> InfoEventDataType()
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.EventID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.GroupID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Label, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.RawDataType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.SourceChannels, DataStream.enRawDataType.POINTER));
            return result;
        }
        /// <summary>
        /// Writes an event row. Only the keys of SourceChannels are kept, not the channel objects:
        /// keys 3 and 7 become "3 7", and an empty dictionary becomes an empty string.
        /// </summary>
        public static byte[] ToArray(this DataStream.InfoEvent info)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(info.ID);
            bw.Write(info.GroupID);
            bw.Write(Marshal.StringToHGlobalAnsi(info.Label.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.RawDataType.ToString()).ToInt64());

            string sensors = "";
            foreach (int sr in info.SourceChannels.Keys)
            {
                sensors += sr.ToString() + " ";
            }
            // Removes the separator after the last ID. Readers drop empty entries anyway.
            sensors = sensors.TrimEnd(' ');

            bw.Write(Marshal.StringToHGlobalAnsi(sensors).ToInt64());
            return ms.ToArray();
        }
        /// <summary>
        /// Parses an event row. Each parsed ID is paired with a new empty InfoChannel, which
        /// carries none of the channel's stored fields. Dictionary.Add throws ArgumentException on
        /// an ID already in SourceChannels, and int.Parse throws FormatException on a non-numeric
        /// entry.
        /// </summary>
        public static void ToObject(this DataStream.InfoEvent info, byte[] buffer, int version)
        {
            var sr = new BinaryReader(new MemoryStream(buffer));

            info.ID = sr.ReadInt32();
            info.GroupID = sr.ReadInt32();
            info.Label = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.RawDataType = (DataStream.enRawDataType)Enum.Parse(typeof(DataStream.enRawDataType), (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64())));

            // With RemoveEmptyEntries, the empty string written for an event without channels
            // produces zero IDs.
            string[] channelIDs = (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()).TrimEnd(' ')).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < channelIDs.Length; i++)
            {
                var id = channelIDs[i];
                info.SourceChannels.Add(int.Parse(id), new DataStream.InfoChannel());
            }
        }
        /// <summary>
        /// Same steps as the channel dataset writer, using the event-meta constants and event rows.
        /// </summary>
        public static void WriteMetaDataset(this Hdf5Group group, Dictionary<int, DataStream.InfoEvent> entities)
        {
            var dsId = new Identifier()
            {
                Instance = BaseH5IO.TypeEventEntityMeta,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeEventEntityMeta,
                TypeID = BaseH5IO.TypeIDEventEntityMeta
            };
            var ds = group.Datasets.Add(dsId.Instance);
            ds.Initialize(InfoEventDataType(), (ulong)entities.Count);
            dsId.Write(ds);

            int version = 1;

            ds.Attributes.Add(NAMEOF.Version, version);

            foreach (int key in entities.Keys)
            {
                ds.WriteToBuffer(entities[key].ToArray(), 1);
            }

            ds.Close();
        }

        /// <summary>
        /// Column list for event data rows: EventID, TimeStamp, Duration, then an Info column typed
        /// by the event's RawDataType. The first three columns match the 20-byte header that
        /// ToEvent reads.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> GetEventDataType(this DataStream.InfoEvent info)
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.EventID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.TimeStamp, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.Duration, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Info, info.RawDataType));
            return result;
        }
        /// <summary>
        /// Serializes one event as EventID, TimeStamp and Duration in machine byte order through
        /// BitConverter, followed by Info's raw bytes. infoDataTypeSize must be the byte size of T:
        /// with Info as short[3] and size 2, 6 bytes are copied. Buffer.BlockCopy accepts only
        /// arrays of primitive types and throws if the computed size exceeds Info's byte length.
        /// </summary>
        public static byte[] ToArray<T>(this DataStream.DataEvent<T> evt, int infoDataTypeSize) where T : struct
        {
            List<byte> result = new List<byte>();
            result.AddRange(BitConverter.GetBytes(evt.EventID));
            result.AddRange(BitConverter.GetBytes(evt.TimeStamp));
            result.AddRange(BitConverter.GetBytes(evt.Duration));

            // A null Info adds no payload, and ToEvent turns that into an empty array.
            if (evt.Info != null)
            {
                int size = evt.Info.Length * infoDataTypeSize;
                byte[] infoData = new byte[size];
                Buffer.BlockCopy(evt.Info, 0, infoData, 0, size);
                result.AddRange(infoData);
            }

            return result.ToArray();
        }
        /// <summary>
        /// Reverses the event ToArray. It reads a 4-byte ID and two 8-byte longs, leaving the
        /// offset at 20, then divides the remaining bytes by infoDataTypeSize. For example, a
        /// 26-byte array with size 2 gives (26 - 20) / 2 = 3 elements. An array shorter than 20
        /// bytes makes BitConverter throw.
        /// </summary>
        public static DataStream.DataEvent<T> ToEvent<T>(this byte[] array, int infoDataTypeSize) where T : struct
        {
            int start = 0;

            int id = BitConverter.ToInt32(array, start);
            start += sizeof(int);
            long tick = BitConverter.ToInt64(array, start);
            start += sizeof(long);
            long duration = BitConverter.ToInt64(array, start);
            start += sizeof(long);

            // Integer division drops any trailing bytes that do not fill a whole element, and an
            // infoDataTypeSize of zero throws DivideByZeroException.
            int size = (array.Length - start) / infoDataTypeSize;
            T[] data = new T[size];

            Buffer.BlockCopy(array, start, data, 0, size * infoDataTypeSize);

            return new DataStream.DataEvent<T>(id, tick, duration, false, data);
        }

        /// <summary>
        /// Spike data row columns: ChannelID and TimeStamp, then one column per waveform sample,
        /// named "1" up to WaveformLength, each of the spike DataType. A WaveformLength of 3 gives
        /// columns "1", "2" and "3", and 0 or less gives only the two leading columns.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> GetSpikeDataType(this DataStream.InfoSpike info)
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.ChannelID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.TimeStamp, DataStream.enRawDataType.LONG));

            for (int i = 1; i <= info.WaveformLength; i++)
            {
                result.Add(new Tuple<String, DataStream.enRawDataType>(i.ToString(), info.DataType));
            }
            return result;
        }

        /// <summary>
        /// Spike metadata columns, making a 60-byte record. The RawDataType column is filled from
        /// info.DataType.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> InfoSpikeDataType()
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Id, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.GroupID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Label, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.PreInterval, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.PostInterval, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.RawDataType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Unit, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Exponent, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Tick, DataStream.enRawDataType.LONG));
            return result;
        }
        /// <summary>
        /// Writes spike fields in the InfoSpikeDataType order, with PreInterval and PostInterval as
        /// 8-byte longs and DataType as an enum member name behind an address.
        /// </summary>
        public static byte[] ToArray(this DataStream.InfoSpike info)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(info.ID);
            bw.Write(info.GroupID);
            bw.Write(Marshal.StringToHGlobalAnsi(info.Label.Trim()).ToInt64());
            bw.Write(info.PreInterval);
            bw.Write(info.PostInterval);
            bw.Write(Marshal.StringToHGlobalAnsi(info.DataType.ToString()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.Unit.Type.ToString()).ToInt64());
            bw.Write(info.Unit.Exponent);
            bw.Write(info.Tick);

            return ms.ToArray();
        }
        /// <summary>
        /// Parses a spike row in the same order. Enum.Parse throws ArgumentException when the
        /// DataType or Unit text is not a member of its enum.
        /// </summary>
        public static void ToObject(this DataStream.InfoSpike info, byte[] buffer, int version)
        {
            var sr = new BinaryReader(new MemoryStream(buffer));

            info.ID = sr.ReadInt32();
            info.GroupID = sr.ReadInt32();
            info.Label = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.PreInterval = sr.ReadInt64();
            info.PostInterval = sr.ReadInt64();
            info.DataType = (DataStream.enRawDataType)Enum.Parse(typeof(DataStream.enRawDataType), (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64())));
            var type = (DataStream.enUnit)Enum.Parse(typeof(DataStream.enUnit), Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()));
            var exp = sr.ReadInt32();
            info.Unit = new DataStream.Unit(type, exp);
            info.Tick = sr.ReadInt64();
        }
        /// <summary>
        /// Same steps as the channel dataset writer, using the spike-meta constants and spike rows.
        /// </summary>
        public static void WriteMetaDataset(this Hdf5Group group, Dictionary<int, DataStream.InfoSpike> entities)
        {
            var dsId = new Identifier()
            {
                Instance = BaseH5IO.TypeSpikeEntityMeta,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeSpikeEntityMeta,
                TypeID = BaseH5IO.TypeIDSpikeEntityMeta
            };
            var ds = group.Datasets.Add(dsId.Instance);
            ds.Initialize(InfoSpikeDataType(), (ulong)entities.Count);
            dsId.Write(ds);

            int version = 1;

            ds.Attributes.Add(NAMEOF.Version, version);

            foreach (int key in entities.Keys)
            {
                ds.WriteToBuffer(entities[key].ToArray(), 1);
            }

            ds.Close();
        }

        /// <summary>
        /// Reads a spike metadata dataset back into a dictionary keyed by each row's ID. The
        /// Identifier is read first, and a dataset whose TypeID is not spike-meta yields an empty
        /// dictionary. The record size comes from the dataset's element type, and the byte data is
        /// cut into slices of that size.
        /// </summary>
        public static Dictionary<int, DataStream.InfoSpike> ReadSpikeMetaDataset(Hdf5Dataset dataSet)
        {
            var result = new Dictionary<int, DataStream.InfoSpike>();
            var dsId = new Identifier();
            dsId.Read(dataSet);

            if (dsId.TypeID == BaseH5IO.TypeIDSpikeEntityMeta)
            {
                int size = dataSet.DataType.Size;
                int version = (int)dataSet.Attributes[NAMEOF.Version].Value;

                var data = dataSet.ReadByteArray();
                // One scratch array is reused for every record. ToObject has finished reading each
                // record before the next BlockCopy overwrites it.
                byte[] array = new byte[size];

                // If the data length is not a multiple of size, the last BlockCopy runs past the
                // source and throws ArgumentException.
                for (int i = 0; i < data.Data.Length; i += size)
                {
                    Buffer.BlockCopy(data.Data, i, array, 0, size);
                    var info = new DataStream.InfoSpike();
                    info.ToObject(array, version);

                    // Two rows with the same ID make Dictionary.Add throw ArgumentException.
                    result.Add(info.ID, info);
                }
            }
            return result;
        }

        /// <summary>
        /// Time-value metadata columns, making a 52-byte record. SourceStream is a POINTER to the
        /// GUID's text.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> InfoTimeValueDataType()
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Id, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.GroupID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Label, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.DataType, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.Unit, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.UnitExponent, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.SourceStream, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.SourceChannels, DataStream.enRawDataType.POINTER));
            return result;
        }
        /// <summary>
        /// Writes a time-value row. SourceStream is written as its GUID text, and SourceChannels as
        /// space-separated keys, as in the event row.
        /// </summary>
        public static byte[] ToArray(this DataStream.InfoTimeValue info)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(info.ID);
            bw.Write(info.GroupID);
            bw.Write(Marshal.StringToHGlobalAnsi(info.Label.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.DataType.ToString()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.Unit.Type.ToString()).ToInt64());
            bw.Write(info.Unit.Exponent);
            bw.Write(Marshal.StringToHGlobalAnsi(info.SourceStream.ToString()).ToInt64());

            string sensors = "";
            foreach (int sr in info.SourceChannels.Keys)
            {
                sensors += sr.ToString() + " ";
            }
            sensors = sensors.TrimEnd(' ');
            bw.Write(Marshal.StringToHGlobalAnsi(sensors).ToInt64());

            return ms.ToArray();
        }
        /// <summary>
        /// Parses a time-value row. Source channels become new empty InfoChannel placeholders, as
        /// in the event reader, with the same exception rules.
        /// </summary>
        public static void ToObject(this DataStream.InfoTimeValue info, byte[] buffer, int version)
        {
            var sr = new BinaryReader(new MemoryStream(buffer));

            info.ID = sr.ReadInt32();
            info.GroupID = sr.ReadInt32();
            info.Label = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.DataType = (DataStream.enRawDataType)Enum.Parse(typeof(DataStream.enRawDataType), (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64())));

            var type = (DataStream.enUnit)Enum.Parse(typeof(DataStream.enUnit), Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()));
            var exp = sr.ReadInt32();
            info.Unit = new DataStream.Unit(type, exp);
            // The SourceStream address is read only to move past it to the channel list, so
            // info.SourceStream keeps whatever value it already held.
            sr.ReadInt64();

            string[] channelIDs = (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()).TrimEnd(' ')).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < channelIDs.Length; i++)
            {
                var id = channelIDs[i];
                info.SourceChannels.Add(int.Parse(id), new DataStream.InfoChannel());
            }
        }
        /// <summary>
        /// Same steps as the channel dataset writer, using the time-value-meta constants and
        /// time-value rows.
        /// </summary>
        public static void WriteMetaDataset(this Hdf5Group group, Dictionary<int, DataStream.InfoTimeValue> entities)
        {
            var dsId = new Identifier()
            {
                Instance = BaseH5IO.TypeTimeValueEntityMeta,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeTimeValueEntityMeta,
                TypeID = BaseH5IO.TypeIDTimeValueEntityMeta
            };
            var ds = group.Datasets.Add(dsId.Instance);
            ds.Initialize(InfoTimeValueDataType(), (ulong)entities.Count);
            dsId.Write(ds);

            int version = 1;

            ds.Attributes.Add(NAMEOF.Version, version);

            foreach (int key in entities.Keys)
            {
                ds.WriteToBuffer(entities[key].ToArray(), 1);
            }

            ds.Close();
        }

        /// <summary>
        /// Data row columns for time values: Id, TimeStamp, and a value column named after the
        /// stream's Label and typed by its DataType.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> GetTimeValueDataType(this DataStream.InfoTimeValue info)
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Id, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.TimeStamp, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<String, DataStream.enRawDataType>(info.Label, info.DataType));
            return result;
        }
        /// <summary>
        /// Serializes one sample as ID, TimeStamp and Value through BitConverter. ToTimeValue reads
        /// 4 + 8 + 8 bytes, so it expects ID as int, TimeStamp as long and Value as double.
        /// </summary>
        public static byte[] ToArray(this DataStream.DataTimeValue tv)
        {
            var buffer = new List<byte>();

            buffer.AddRange(BitConverter.GetBytes(tv.ID));
            buffer.AddRange(BitConverter.GetBytes(tv.TimeStamp));
            buffer.AddRange(BitConverter.GetBytes(tv.Value));
            return buffer.ToArray();
        }
        /// <summary>
        /// Reads at offsets 0, 4 and 12. Unlike ToEvent, this is a plain static method rather than
        /// an extension. An array shorter than 20 bytes makes BitConverter throw.
        /// </summary>
        public static DataStream.DataTimeValue ToTimeValue(byte[] array)
        {
            int start = 0;

            int id = BitConverter.ToInt32(array, start);
            start += sizeof(int);
            long tick = BitConverter.ToInt64(array, start);
            start += sizeof(long);
            double value = BitConverter.ToDouble(array, start);

            return new DataStream.DataTimeValue(id, tick, value);
        }

        /// <summary>
        /// Segment metadata columns, making a 52-byte record. SourceFrame is an INT frame ID, and
        /// SourceChannels is a POINTER to a space-separated ID list.
        /// </summary>
        public static List<Tuple<String, DataStream.enRawDataType>> InfoSegmentDataType()
        {
            var result = new List<Tuple<String, DataStream.enRawDataType>>();
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Id, DataStream.enRawDataType.INT));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.GroupID, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.Label, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.SegmentyTyp, DataStream.enRawDataType.POINTER));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.PreInterval, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.PostInterval, DataStream.enRawDataType.LONG));
            result.Add(new Tuple<string, DataStream.enRawDataType>(NAMEOF.SourceFrame, DataStream.enRawDataType.INT));
            result.Add(new Tuple<String, DataStream.enRawDataType>(NAMEOF.SourceChannels, DataStream.enRawDataType.POINTER));
            return result;
        }
        /// <summary>
        /// Writes a segment row. Channel keys are sorted ascending before joining, so {9, 2, 5}
        /// becomes "2 5 9". No channels gives the address of an empty string.
        /// </summary>
        public static byte[] ToArray(this DataStream.InfoSegment info)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(info.ID);
            bw.Write(info.GroupID);
            bw.Write(Marshal.StringToHGlobalAnsi(info.Label.Trim()).ToInt64());
            bw.Write(Marshal.StringToHGlobalAnsi(info.SegmentType.ToString().Trim()).ToInt64());
            bw.Write(info.PreInterval);
            bw.Write(info.PostInterval);
            // A null SourceFrame is written as -1, which ToObject treats as no frame.
            bw.Write(info.SourceFrame?.ID ?? -1);
            if (info.SourceChannels.Count > 0)
            {
                string channels = string.Join(" ",
                                              info.SourceChannels.Keys.OrderBy(u => u).Select(u => u.ToString()));
                bw.Write(Marshal.StringToHGlobalAnsi(channels.Trim()).ToInt64());
            }
            else
            {
                bw.Write(Marshal.StringToHGlobalAnsi(string.Empty).ToInt64());
            }

            return ms.ToArray();
        }
        /// <summary>
        /// Parses a segment row and links it to frames and channels that are already loaded, so
        /// those dictionaries must be filled before any segment is read. A frame ID of -1 or an
        /// unknown frame ID leaves SourceFrame unchanged, and sourceFrames is only consulted when
        /// the ID is not -1.
        /// </summary>
        public static void ToObject(this DataStream.InfoSegment info, byte[] buffer, Dictionary<int, DataStream.InfoFrame> sourceFrames, Dictionary<int, DataStream.InfoChannel> sourceChannels, int version)
        {
            var sr = new BinaryReader(new MemoryStream(buffer));

            info.ID = sr.ReadInt32();
            info.GroupID = sr.ReadInt32();
            info.Label = Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64());
            info.SegmentType = (DataStream.enSegmentType)Enum.Parse(typeof(DataStream.enSegmentType), (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64())));
            info.PreInterval = sr.ReadInt64();
            info.PostInterval = sr.ReadInt64();

            int frameId = sr.ReadInt32();
            if (frameId != -1 && sourceFrames.ContainsKey(frameId))
            {
                info.SourceFrame = sourceFrames[frameId];
            }

            // An empty separator array makes Split break on any whitespace. RemoveEmptyEntries
            // turns the empty string written for no channels into zero IDs.
            string[] channelIds = (Marshal.PtrToStringAnsi((IntPtr)sr.ReadInt64()).Split(new char[0], StringSplitOptions.RemoveEmptyEntries));

            for (int i = 0; i < channelIds.Length; ++i)
            {
                int channelId = int.Parse(channelIds[i]);
                // Channel IDs missing from sourceChannels are skipped without error, so a segment
                // can come back with fewer channels than were written.
                if (sourceChannels.ContainsKey(channelId))
                {
                    // Links the existing InfoChannel objects, unlike the event and time-value
                    // readers, which create placeholders. Add throws ArgumentException if the ID
                    // is already in info.SourceChannels.
                    info.SourceChannels.Add(channelId, sourceChannels[channelId]);
                }
            }
        }
        /// <summary>
        /// Same steps as the channel dataset writer, using the segment-meta constants and segment
        /// rows.
        /// </summary>
        public static void WriteMetaDataset(this Hdf5Group group, Dictionary<int, DataStream.InfoSegment> entities)
        {
            var dsId = new Identifier()
            {
                Instance = BaseH5IO.TypeSegmentEntityMeta,
                InstanceID = Guid.NewGuid(),
                Type = BaseH5IO.TypeSegmentEntityMeta,
                TypeID = BaseH5IO.TypeIDSegmentEntityMeta
            };
            var ds = group.Datasets.Add(dsId.Instance);
            ds.Initialize(InfoSegmentDataType(), (ulong)entities.Count);
            dsId.Write(ds);

            int version = 1;

            ds.Attributes.Add(NAMEOF.Version, version);

            foreach (int key in entities.Keys)
            {
                ds.WriteToBuffer(entities[key].ToArray(), 1);
            }

            ds.Close();
        }
        #endregion
    }
}
