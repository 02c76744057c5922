using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.DataStream;
using Branelor.Hdf5.FileIO;
using Branelor.RawDataFileIO;
using BranelorDataTools.Utilities;
using Reader = Branelor.RawDataFileIO.Reader;
using Writer = Branelor.Hdf5.FileIO.Writer;

namespace BranelorDataTools.H5
{
    /// <summary>
    /// Exports the frame streams of a CMOS-MEA recording to a CMOS-MEA HDF5 file (.cmcr) with Branelor.Hdf5.FileIO's Writer:
    /// one acquisition, per frame stream a sensor stream, per recording one set of its frame datasets (samples as int16, as CMOS-MEA sensors deliver them
    /// and Branelor.Hdf5.FileIO's Reader reads them).
    /// </summary>
    public class H5RawDataFileNew
    {
        private readonly string fileName;
        private readonly Dictionary<Filter.TypeId, Filter> filters;

        public H5RawDataFileNew(string fileName, Dictionary<Filter.TypeId, Filter> filters)
        {
            this.fileName = fileName;
            this.filters = filters;
        }

        /// <summary>
        /// Writes the file. The Writer compresses (its own gzip level, with shuffling) if the pipeline holds gzip.
        /// </summary>
        public void ConvertData(Reader reader, AdditionalConversionInfo conversionInfo)
        {
            FileHeader header = reader.FileHdr;
            long duration = reader.RecordingHdr.Values.Sum(recording => recording.Duration);
            var writer = new Writer();
            writer.Open(fileName, new FileMeta { ProgramName = header.ProgramName, ProgramVersion = header.ProgramVersion, DateTimeTicks = header.Date.Ticks },
                new LabBook { MeaName = header.MeaName, RecordingDuration = duration }, filters.ContainsKey(Filter.TypeId.GZIP));
            Hdf5Group acquisition = writer.AddAcquisition("acquisition", new DataSourceMeta { DateTicks = header.Date.Ticks, From = 0, To = duration });
            var added = new Dictionary<Guid, Hdf5Group>();
            foreach (int recording in reader.Recordings.OrderBy(r => r))
            {
                foreach (InfoStreamFrame frames in reader.RecordingHdr[recording].FrameStreams.Values)
                {
                    var stream = (InfoStreamFrame)frames.Copy();
                    foreach (InfoFrame frame in stream.Entities)
                    {
                        frame.RawDataType = enRawDataType.Short;
                        frame.ADCBits = frame.ADCBits > 0 ? frame.ADCBits : conversionInfo.DefaultAdcBits;
                    }
                    if (!added.ContainsKey(stream.Stream))
                    {
                        added[stream.Stream] = writer.AddStream(acquisition, stream);
                    }
                    writer.AddStreamDatasets(added[stream.Stream], stream);
                    foreach (InfoFrame frame in stream.Entities)
                    {
                        RawDataPacket<short> packet = reader.GetFrameData<short>(recording, stream.Stream, frame.ID);
                        if (packet == null)
                        {
                            continue;
                        }
                        writer.WriteDataBlock(stream.Stream, frame.ID, packet.From, packet.To,
                            new DataBlock<short>(H5RawDataFile.SampleBySample(packet), new[] { packet.Data[0].Data.Length, frame.Frame.Width, frame.Frame.Height }, new DataBlockMeta()));
                    }
                }
            }
            writer.Close();
        }
    }
}
