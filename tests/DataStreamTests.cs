/*
 * Checks the stream data types: the Info and InfoStream classes written to XML and read back,
 * their alias enum names, DataQueue's dispatching, Unit symbols, and indexing in DataBlock, Frame
 * and RawDataPacket. ToXml and FromXml form the round trip most tests use. Channel builds channels
 * that differ only in ID, label and conversion factor, so the right one can be recognised after
 * reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Branelor.DataStream;
using Xunit;

namespace DataManager.Tests
{
    /// <summary>
    /// Stream data types (Branelor.DataStream): Info*/InfoStream* XML, DataQueue, Unit, DataBlock/Frame.
    /// </summary>
    public class DataStreamTests
    {
        static string ToXml(InfoStreamBase info)
        {
            var sb = new StringBuilder();
            // The writer is disposed before the builder is read, so its buffered output is flushed
            // into sb; OmitXmlDeclaration makes the string start with the stream element itself.
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                info.Write(writer);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The new() constraint lets the helper create the empty target that Read fills in.
        /// </summary>
        static T FromXml<T>(string xml) where T : InfoStreamBase, new()
        {
            var info = new T();
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                info.Read(reader);
            }
            return info;
        }

        static InfoChannel Channel(int id)
        {
            // ConversionFactor is 59605 + id, so channel 3 reads back as 59608 and channel 7 as
            // 59612; V with exponent -12 gives the "pV" symbol checked later.
            return new InfoChannel { ID = id, GroupID = 2, Label = "E" + id, RawDataType = enRawDataType.Int, Unit = new Unit(enUnit.V, -12), Tick = 50, ADCBits = 16, ConversionFactor = 59605 + id };
        }

        [Fact]
        public void InfoStreamAnalogAndEvent_XmlWrittenAndReadBack()
        {
            // StreamType and DataSubType are set through alias names; the asserts below expect the
            // names Analog and Electrode in the XML.
            var analog = new InfoStreamAnalog { Stream = Guid.NewGuid(), SourceStream = Guid.NewGuid(), StreamType = enStreamType.AnalogSignal, DataSubType = enAnalogSubType.ElectrodeRaw, Label = "elec0001" };
            analog.Entities.AddRange(new List<InfoChannel> { Channel(3), Channel(7) });
            var evt = new InfoStreamEvent { Stream = Guid.NewGuid(), StreamType = enStreamType.Event, DataSubType = enEventSubType.DigitalIn, Label = "Digital Events" };
            var infoEvent = new InfoEvent { ID = 1, GroupID = 0, Label = "Bit 0", RawDataType = enRawDataType.Int };
            // The event's source channel 7 must survive the round trip with its conversion factor
            // 59612.
            infoEvent.SourceChannels.Add(7, Channel(7));
            evt.Entities.Add(infoEvent);

            string analogXml = ToXml(analog);
            var analogRead = FromXml<InfoStreamAnalog>(analogXml);
            var evtRead = FromXml<InfoStreamEvent>(ToXml(evt));

            Assert.Contains("<DataSubType>Electrode</DataSubType>", analogXml); // own names are written
            Assert.Contains("<StreamType>Analog</StreamType>", analogXml);
            Assert.Equal(analog.Stream, analogRead.Stream);
            Assert.Equal(analog.SourceStream, analogRead.SourceStream);
            Assert.Equal(enAnalogSubType.Electrode, analogRead.DataSubType);
            Assert.Equal(new[] { 3, 7 }, analogRead.Entities.GetIDs().OrderBy(i => i));
            // Entities is indexed by entity ID, not by position.
            InfoChannel channel = analogRead.Entities[7];
            Assert.Equal(("E7", 2, 59612L, 16, 50L, enRawDataType.Int), (channel.Label, channel.GroupID, channel.ConversionFactor, channel.ADCBits, channel.Tick, channel.RawDataType));
            Assert.Equal("pV", channel.Unit.Symbol);

            // DigitalIn and DigitalPort are one value, so this checks the round trip, not a
            // conversion.
            Assert.Equal(enEventSubType.DigitalPort, evtRead.DataSubType);
            InfoEvent eventRead = evtRead.Entities[1];
            Assert.Equal("Bit 0", eventRead.Label);
            Assert.Equal(59612L, eventRead.SourceChannels[7].ConversionFactor);
        }

        [Fact]
        public void InfoStreamSegmentTimeStampTimeValue_XmlRoundTripAndCopy()
        {
            var segments = new InfoStreamSegment { Stream = Guid.NewGuid(), StreamType = enStreamType.Segments, DataSubType = enSegmentSubType.ElectrodeCutout, Label = "spks0001" };
            var segment = new InfoSegment { ID = 0, GroupID = 1, Label = "E3", SegmentType = enSegmentType.Spike, PreInterval = 1000, PostInterval = 2000 };
            segment.SourceChannels[3] = Channel(3);
            segments.Entities.Add(segment);
            // A segment drawn from a frame instead of source channels; its SensorSpacing and
            // SegmentCount 3 must come back unchanged.
            var frameSegment = new InfoSegment { ID = 1, GroupID = 1, Label = "F", SourceFrame = new InfoFrame { ID = 9, Label = "Sensors", Frame = new Frame(1, 1, 2, 2), SensorSpacing = 2 }, SegmentCount = 3 };
            segments.Entities.Add(frameSegment);
            var stamps = new InfoStreamTimeStamp { Stream = Guid.NewGuid(), StreamType = enStreamType.TimeStamps, DataSubType = enTimeStampSubType.Spikes };
            var stamp = new InfoTimeStamp { ID = 4, GroupID = 1, Label = "E3" };
            stamp.SourceChannels[3] = Channel(3);
            stamps.Entities.Add(stamp);
            var values = new InfoStreamTimeValue { Stream = Guid.NewGuid(), StreamType = enStreamType.TimeValue, DataSubType = enTimeValueSubType.Analyzer };
            var value = new InfoTimeValue { ID = 5, Label = "Rate", Unit = new Unit(enUnit.Hz, 0), SourceStream = segments.Stream };
            value.SourceChannels[3] = Channel(3);
            values.Entities.Add(value);

            // Each read-back stream also goes through Copy, so the assertions cover both reading
            // and copying.
            var segmentsRead = (InfoStreamSegment)FromXml<InfoStreamSegment>(ToXml(segments)).Copy();
            var stampsRead = (InfoStreamTimeStamp)FromXml<InfoStreamTimeStamp>(ToXml(stamps)).Copy();
            var valuesRead = (InfoStreamTimeValue)FromXml<InfoStreamTimeValue>(ToXml(values)).Copy();

            // Segments and ElectrodeCutout were set but Segment and Spike are expected, which
            // holds because each pair names one value.
            Assert.Equal((segments.Stream, enStreamType.Segment, enSegmentSubType.Spike, "spks0001"), (segmentsRead.Stream, segmentsRead.StreamType, segmentsRead.DataSubType, segmentsRead.Label));
            InfoSegment segmentRead = segmentsRead.Entities[0];
            // SegmentType was set as Spike and reads back equal to Cutout; SegmentCount was never
            // set on this segment and reads back as 1.
            Assert.Equal((enSegmentType.Cutout, 1000L, 2000L, 1, "E3"), (segmentRead.SegmentType, segmentRead.PreInterval, segmentRead.PostInterval, segmentRead.SegmentCount, segmentRead.Label));
            Assert.Equal(59608L, segmentRead.SourceChannels[3].ConversionFactor);
            InfoSegment frameSegmentRead = segmentsRead.Entities[1];
            Assert.Equal((1, 1, "F", 3, "Sensors", 2), (frameSegmentRead.ID, frameSegmentRead.GroupID, frameSegmentRead.Label, frameSegmentRead.SegmentCount, frameSegmentRead.SourceFrame.Label, frameSegmentRead.SourceFrame.SensorSpacing));

            Assert.Equal(enTimeStampSubType.NeuralSpike, stampsRead.DataSubType);
            InfoTimeStamp stampRead = stampsRead.Entities[4];
            // The read and copied entity is a separate object from the one written.
            Assert.NotSame(stamp, stampRead);
            Assert.Equal((1, "E3", 59608L), (stampRead.GroupID, stampRead.Label, stampRead.SourceChannels[3].ConversionFactor));

            InfoTimeValue valueRead = valuesRead.Entities[5];
            // DataType was never set on the time value, yet it reads back as Double.
            Assert.Equal((enTimeValueSubType.Analyzer, "Rate", enRawDataType.Double, "Hz", segments.Stream), (valuesRead.DataSubType, valueRead.Label, valueRead.DataType, valueRead.Unit.Symbol, valueRead.SourceStream));
            Assert.Equal(new[] { 3 }, valueRead.SourceChannels.Keys);

            // a copy through InfoBase.Copy (StreamItems.CopyItem) keeps the spike's and the segment's own fields
            var spikes = new InfoStreamSpike();
            spikes.Entities.Add(new InfoSpike { ID = 2, Label = "S2", PreInterval = 300, PostInterval = 600, Tick = 100, DataType = enRawDataType.Short, Unit = new Unit(enUnit.V, -6) });
            // CopyItem copies the entity with that ID; the asserts check that the spike-specific
            // intervals, tick, data type and unit come along.
            InfoSpike spikeCopy = spikes.Entities.CopyItem(2);
            Assert.Equal(("S2", 300L, 600L, 100L, enRawDataType.Short, "µV"), (spikeCopy.Label, spikeCopy.PreInterval, spikeCopy.PostInterval, spikeCopy.Tick, spikeCopy.DataType, spikeCopy.Unit.Symbol));
            InfoSegment segmentCopy = segments.Entities.CopyItem(0);
            Assert.Equal((enSegmentType.Spike, 1000L, 2000L, 59608L), (segmentCopy.SegmentType, segmentCopy.PreInterval, segmentCopy.PostInterval, segmentCopy.SourceChannels[3].ConversionFactor));
        }

        [Fact]
        public void InfoStreamRead_OtherElement_Throws()
        {
            string xml = ToXml(new InfoStreamTimeStamp());

            // Reading a time stamp stream's XML as a segment stream throws FieldAccessException
            // rather than returning a partly filled object.
            Assert.Throws<FieldAccessException>(() => FromXml<InfoStreamSegment>(xml));
        }

        [Fact]
        public void Vocabulary_OtherPartsNamesAreTheSameValues_OwnNamesWritten()
        {
            // Enum.Parse accepts an alias name and gives the same value.
            Assert.Equal(enStreamType.Analog, (enStreamType)Enum.Parse(typeof(enStreamType), "AnalogSignal"));
            Assert.Equal(enStreamType.Event, enStreamType.DataBlocks);
            Assert.Equal(enAnalogSubType.Auxiliary, enAnalogSubType.AnalogInput);
            // AnalogInput and AnalogInputDigital are distinct values despite the shared prefix.
            Assert.NotEqual(enAnalogSubType.AnalogInput, enAnalogSubType.AnalogInputDigital);
            Assert.Equal(enSegmentSubType.Sweep, enSegmentSubType.SweepsTimeBased);
            Assert.Equal(enUnit.V, enUnit.Volt);

            var written = new object[] { enRawDataType.Unknown, enRawDataType.INT8, enRawDataType.INT16, enRawDataType.INT, enRawDataType._Int64, enRawDataType.CHAR8,
                enRawDataType.UINT16, enRawDataType.UInt32, enRawDataType.UINT64, enRawDataType.SINGLE32, enRawDataType.DOUBLE64, enRawDataType.POINTER,
                enStreamType.ANALOG, enStreamType.FRAME, enStreamType.Segments, enStreamType.DigitalEvent, enStreamType.TimeStamps, enStreamType.SPIKE, enStreamType.TIMEVALUE,
                enAnalogSubType.ElectrodeRaw, enAnalogSubType.AuxiliaryRaw, enAnalogSubType.DigitalInput, enEventSubType.ManualTrigger, enEventSubType.Digital, enEventSubType.GenericTrigger,
                enSegmentSubType.Spikes, enSegmentSubType.Averages, enSegmentType.Spike, enTimeStampSubType.ElectrodeCutoutTimestampTimeTick, enUnit.None, enUnit.Volt };
            // string.Join calls ToString on each value, and for every alias in written this yields
            // the name the XML uses; for example enStreamType.SPIKE prints as Spike.
            Assert.Equal("Undefined SByte Short Int Long Byte UShort UInt ULong Single Double String Analog Frame Segment Event TimeStamp Spike TimeValue " +
                         "Electrode Auxiliary Digital UserInput DigitalPort DataBased Spike Average Cutout NeuralSpike NoUnit V", string.Join(" ", written));
        }

        [Fact]
        public void DataQueue_HandsOverAddedDataInOrder()
        {
            var queue = new DataQueue<int>();
            var received = new List<int>();
            var states = new List<enDataQueueState>();
            // Handlers are attached before Start so that no value or state change is missed.
            queue.EvtData += (sender, data) => received.Add(data);
            queue.EvtState += (sender, state) => states.Add(state.State);

            queue.Start();
            Thread.Sleep(10); // the data arrive while the dispatcher waits for data
            for (int i = 1; i <= 5; i++)
            {
                queue.Add(i * 10);
            }
            // The assertions follow Finish directly, so Finish returns only after every added
            // value has reached EvtData.
            queue.Finish();

            Assert.Equal(new[] { 10, 20, 30, 40, 50 }, received);
            // Only the start and the end are reported as states, not one per value.
            Assert.Equal(new[] { enDataQueueState.Started, enDataQueueState.Finished }, states);
            Assert.False(queue.Running);

            // stopped from its own start event, while Start may not have set up the watchdog timer yet
            var stopped = new DataQueue<int>();
            stopped.EvtState += (sender, state) => { if (state.State == enDataQueueState.Started) stopped.Break(); };
            // Twenty rounds give the race between Break and Start's setup many chances to show;
            // each round must stop within 5 s, or SpinUntil returns false and the test fails.
            for (int i = 0; i < 20; i++)
            {
                stopped.Start();
                Assert.True(SpinWait.SpinUntil(() => !stopped.Running, 5000));
            }
        }

        [Fact]
        public void Unit_SymbolFromTypeAndExponent()
        {
            // The exponent picks the SI prefix: Volt with -6 is µV.
            Assert.Equal("µV", new Unit(enUnit.Volt, -6).Symbol);
            // The exponent applies to the whole unit, so square metres times 10^-6 is mm².
            Assert.Equal("mm²", new Unit(enUnit.sqm, -6).Symbol);
            // kg with -3 gives g, so kg counts as the base here, and ToString returns the symbol.
            Assert.Equal("g", new Unit(enUnit.kg, -3).ToString());
            Assert.Equal("kΩ", new Unit(enUnit.ohm, 3).Symbol);
            // == compares type and exponent across alias names, and the copy constructor keeps
            // both.
            Assert.True(new Unit(enUnit.V, -3) == new Unit(new Unit(enUnit.Volt, -3)));
            Assert.NotEqual(new Unit(enUnit.V, -3), new Unit(enUnit.V, -6));
        }

        [Fact]
        public void DataBlockAndFrame_AccessAndRegionCopy()
        {
            // 2 frames of 3 x 3 sensors, value = 100 * index + 10 * col + row
            var data = new int[18];
            // Row varies fastest in memory: data[0..2] are rows 0 to 2 of column 0 in frame 0.
            for (int index = 0; index < 2; index++)
                for (int col = 0; col < 3; col++)
                    for (int row = 0; row < 3; row++)
                        data[9 * index + 3 * col + row] = 100 * index + 10 * col + row;
            // Dims list frames, columns and rows; From 0 to To 200 at Tick 100 covers the two
            // frames.
            var block = new DataBlock<int>(data, new[] { 2, 3, 3 }, new DataBlockMeta { From = 0, To = 200, Tick = 100 });

            // Indices are 0-based here: frame 1, column 1, row 2 gives 100 + 10 + 2 = 112.
            Assert.Equal(112, block.Get(1, 1, 2));
            // Two indices fix column 2, row 1 and return that sensor across both frames: 21 and
            // 121.
            Assert.Equal(new[] { 21, 121 }, block.Get(2, 1));
            // One index returns a whole frame in storage order.
            Assert.Equal(new[] { 100, 101, 102, 110, 111, 112, 120, 121, 122 }, block.Get(1));

            var region = new Frame(2, 2, 3, 3); // 1-based sensor positions
            // Positions 2 to 3 in 1-based terms are 1 to 2 zero-based, so the block shrinks to 2 x
            // 2 x 2 and keeps the region in its meta.
            DataBlock<int> sub = block.Get(region);
            Assert.Equal(new[] { 2, 2, 2 }, sub.Dims);
            Assert.Equal(region, sub.Meta.Region);
            // Frame 1, position (1, 1) of the sub-block maps back to column 2, row 2 of the
            // original: 122.
            Assert.Equal(122, sub.Get(1, 1, 1));
            // 5 values cannot fill 2 x 3 x 3 = 18, so the constructor rejects them.
            Assert.Throws<ArgumentException>(() => new DataBlock<int>(new int[5], new[] { 2, 3, 3 }, new DataBlockMeta()));

            // Containes and Overlaps use the same 1-based corners: the region 2..3 lies inside
            // 1..3, shares (3, 3) with 3..5, and does not contain (1, 2).
            Assert.True(new Frame(1, 1, 3, 3).Containes(region) && region.Overlaps(new Frame(3, 3, 5, 5)) && !region.Containes(1, 2));
            var infoFrame = new InfoFrame { Frame = new Frame(1, 1, 4, 4), SensorSpacing = 2 };
            // With SensorSpacing 2 from the frame's corner at 1, positions 1 and 3 are selected in
            // each direction, so (3, 3) is selected and (2, 3) is not.
            Assert.True(infoFrame.IsSelected(3, 3));
            Assert.False(infoFrame.IsSelected(2, 3));
        }

        [Fact]
        public void RawDataPacket_CopiesChunksFromTo()
        {
            // Chunk 4 holds the samples 0 to 9 and is marked Last.
            var chunks = new Dictionary<int, DataChunk<int>> { [4] = new DataChunk<int>(4, 0, true, Enumerable.Range(0, 10).ToArray()) };
            var packet = new RawDataPacket<int>(0, 100, chunks);

            // With a tick of 10, sample i lies at time 10 * i, so 20 up to 50 takes samples 2, 3
            // and 4; the end is exclusive.
            RawDataPacket<int> copy = packet.GetCopyFromTo(20, 50, 10);

            Assert.Equal((20L, 50L), (copy.From, copy.To));
            Assert.Equal(new[] { 2, 3, 4 }, copy.Data[4].Data);
            // The chunk's ID and Last flag carry over into the copy.
            Assert.Equal((4, true), (copy.Data[4].ID, copy.Data[4].Last));
        }
    }
}
