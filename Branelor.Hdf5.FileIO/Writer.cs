/*
 * Writes acquisition data into a new HDF5 file. Open or OpenExport creates the file and writes its
 * metadata. AddAcquisition or AddSourceGroup then create top-level groups, and AddStream builds
 * one group per stream; for event, spike, time-value and segment streams it also builds the
 * datasets. For frame and analog streams, AddStreamDatasets creates a fresh numbered set of
 * datasets. The data-IO objects made along the way are stored in File.Acquisition by stream GUID,
 * and the Write methods look them up there, so each Write needs the matching AddStream (and
 * AddStreamDatasets, where it exists) to have run first. m_setIDs holds the current set number of
 * each frame or analog stream, and m_filterPipelineSettings holds the filters passed to each
 * dataset creation call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.DataStream;
using HDF.PInvoke;
using System.Diagnostics;

namespace Branelor.Hdf5.FileIO
{
    public class Writer : BaseH5IO
    {
        /// <summary>
        /// Returns File.Meta, which Open and OpenExport set to the metadata they wrote into the
        /// file.
        /// </summary>
        public FileMeta FileMeta
        {
            get
            {
                return File.Meta;
            }
        }

        /// <summary>
        /// Holds, for each frame or analog stream GUID, the number of the dataset set now being
        /// written. AddStream enters 0, each AddStreamDatasets raises it by one, and the Write
        /// methods for those streams use it to pick the newest set. Open clears it, so numbering
        /// restarts at 1 in each new data file.
        /// </summary>
        Dictionary<Guid, int> m_setIDs = new Dictionary<Guid, int>();
        /// <summary>
        /// Holds the filters handed to every CreateDatasets and Initialize call. It starts empty,
        /// so datasets get no filters unless compression was requested. Once
        /// InitCompressionSettings has filled it, it stays in place for later Open calls on the
        /// same Writer, since Open only ever replaces it.
        /// </summary>
        Dictionary<Filter.TypeId, Filter> m_filterPipelineSettings = new Dictionary<Filter.TypeId, Filter>();

        /// <summary>
        /// Creates the in-memory file model whose Meta and Acquisition maps the rest of the class
        /// fills.
        /// </summary>
        public Writer()
        {
            File = new BranelorHdfFile();
        }

        /// <summary>
        /// Creates a file of the settings type (SettingsFileType, not DataFileType) with a fresh
        /// GUID, writes meta into it and keeps meta in File.Meta. Unlike Open, it does not clear
        /// the set counters, store the identifier in File.FileID or load compression settings.
        /// </summary>
        public Hdf5File OpenExport(string fileName, FileMeta meta)
        {
            Identifier fileID = new Identifier(SettingsFileType, SettingsFileTypeID, fileName, Guid.NewGuid());
            h5File = Hdf5File.Create(fileName, fileID);

            // Information about the DataSource is written to the file.
            meta.Write(h5File);
            File.Meta = meta;

            return h5File;
        }

        /// <summary>
        /// Closes and disposes the file most recently created by Open or OpenExport. h5File keeps
        /// its reference afterwards, and a call made before any file exists does nothing.
        /// </summary>
        public void CloseExport()
        {
            if (h5File != null)
            {
                h5File.Close();
                h5File.Dispose();
            }
        }


        /// <summary>
        /// Starts a new data file. The set counters are reset so stream set numbering starts again,
        /// and compression filters are loaded on request. A new identifier with a fresh GUID is
        /// stored in File.FileID and also written into the created file. The returned file is also
        /// kept in h5File, which all later Add and Write calls use.
        /// </summary>
        public Hdf5File Open(string fileName, FileMeta meta, bool useCompression = false)
        {
            m_setIDs.Clear();

            if (useCompression)
                InitCompressionSettings();

            File.FileID = new Identifier(DataFileType, DataFileTypeID, fileName, Guid.NewGuid());
            h5File = Hdf5File.Create(fileName, File.FileID);

            // Information about the device is written to the file.
            meta.Write(h5File);
            File.Meta = meta;
            
            return h5File;
        }

        /// <summary>
        /// Runs the same sequence as the other Open overload, with the lab book written right after
        /// the device metadata and before File.Meta is set.
        /// </summary>
        public Hdf5File Open(string fileName, FileMeta meta, LabBook labBook, bool useCompression = false)
        {
            m_setIDs.Clear();

            if (useCompression)
                InitCompressionSettings();

            File.FileID = new Identifier(DataFileType, DataFileTypeID, fileName, Guid.NewGuid());
            h5File = Hdf5File.Create(fileName, File.FileID);

            // Information about the device is written to the file.
            meta.Write(h5File);

            // Possibility of extending the file with a free-form structure of a LabBook.
            labBook.Write(h5File);

            File.Meta = meta;

            return h5File;
        }

        // Can be modified and can be put into a FilterSettings class for example.
        private void InitCompressionSettings()
        {
            // Builds gzip at level 3 plus shuffling, with both flagged as enabled in the map given
            // to the factory. It then replaces m_filterPipelineSettings with the pipeline the
            // factory returns, keyed by filter type.
            GzipFilter gzipFilter = new GzipFilter();
            gzipFilter.CompressionLevel = 3;
            ShufflingFilter shufflingFilter = new ShufflingFilter();
            FilterPipelineFactory filterPipelineFactory =
                    new FilterPipelineFactory(new Filter[] { gzipFilter, shufflingFilter },
                                              new Dictionary<Filter.TypeId, bool>()
                                                  {
                                                      { Filter.TypeId.GZIP, true },
                                                      { Filter.TypeId.SHUFFLING, true }
                                                  });
            m_filterPipelineSettings = filterPipelineFactory.GetConfiguredH5FilterPipeline();
        }

        /// <summary>
        /// Writes duration to the file-level AcquisitionDuration attribute only if that attribute
        /// already exists; it is never added there. It also writes Duration on each direct child
        /// group of the file whose identifier has the acquisition type id, adding the attribute
        /// where it is missing.
        /// </summary>
        public void UpdateAcquisitionDuration(long duration)
        {
            if (h5File.Attributes.Contains("AcquisitionDuration"))
            {
                h5File.Attributes["AcquisitionDuration"].Value = duration;
                h5File.Attributes.Update(h5File.Attributes["AcquisitionDuration"]);
            }

            foreach (Hdf5Group group in h5File.Groups)
            {
                Identifier id = new Identifier();
                // Each group's identifier is read so that only groups with TypeIDAcquisition
                // receive the Duration value; other top-level groups, such as source groups, are
                // left alone.
                id.Read(group);
                if (id.TypeID == TypeIDAcquisition)
                {
                    if (group.Attributes.Contains("Duration"))
                    {
                        group.Attributes["Duration"].Value = duration;
                        group.Attributes.Update(group.Attributes["Duration"]);
                    }
                    else
                        group.Attributes.Add("Duration", duration);
                }
            }
        }

        // In the Writer class, here is where the Groups/Datasets will be
        // constructed and filled with data.

        // Inserts the Acquisition group directly into the HDF5-file - not in the DataAcquisition.
        public Hdf5Group AddAcquisition(string label, DataSourceMeta meta)
        {
            // The label becomes the group name and a fresh GUID becomes the instance id; the
            // DataSourceMeta is then written into the new group under the file root.
            Identifier id = new Identifier();
            id.Instance = label;
            id.InstanceID = Guid.NewGuid();
            id.Type = TypeAcquisition;
            id.TypeID = TypeIDAcquisition;
            Hdf5Group acqGroup = AddGroup(h5File, id);
            meta.Write(acqGroup);
            return acqGroup;
        }

        // Writes all sensors of the SensorStream 'infoStream' into the structure in the 
        // HDF5-file. Only one dataset for all the Sensors is written here, and the extracted
        // datasets are written to extra datasets.
        public Hdf5Group AddStream(Hdf5Group group, InfoStreamFrame infoStream)
        {
            // A stream GUID may be registered only once per file. After the debug message,
            // Dictionary.Add throws ArgumentException for a key that is already present.
            if (m_setIDs.ContainsKey(infoStream.Stream))
            {
                // This stream ID has been used before.
                Debug.WriteLine("Stream ID is already in use!!!");
            }
            // Set number 0 means no dataset set exists yet. AddStreamDatasets must run before any
            // WriteDataBlock for this stream, since it creates set 1.
            m_setIDs.Add(infoStream.Stream, 0);

            Identifier id = new Identifier();
            id.Instance = infoStream.Label;
            id.InstanceID = infoStream.Stream;
            id.Type = TypeSensorStream;
            id.TypeID = TypeIDSensorStream;
            // The group is named after the stream label. It carries the identifier, the data
            // sub-type as a string attribute and a metadata dataset describing all sensors of the
            // stream; no sample datasets are created here.
            Hdf5Group sensorGroup = group.Groups.Add(id.Instance);
            id.Write(sensorGroup);
            SetAttribute(sensorGroup, enRawDataType.STRING8, StreamSubType, infoStream.DataSubType.ToString());
            sensorGroup.WriteMetaDataset(infoStream.Entities.GetItems());

            return sensorGroup;
        }

        public void AddStreamDatasets(Hdf5Group streamGroup, InfoStreamFrame infoStream)
        {
            // The counter is raised before use, so the first call after AddStream creates set 1,
            // the next set 2, and so on. A stream never passed to AddStream has no counter, and
            // the indexer throws KeyNotFoundException.
            int setID = ++m_setIDs[infoStream.Stream]; // id of the new continuous dataset

            // The SensorStream entry and its two-level map (sensor ID, then set number) are
            // created only on a stream's first set, so later sets add to the same map.
            if (!File.Acquisition.SensorData.ContainsKey(infoStream.Stream))
            {
                File.Acquisition.SensorData.Add(infoStream.Stream, new SensorStream(infoStream.DataSubType));
                File.Acquisition.SensorData[infoStream.Stream].DataIO =
                    new Dictionary<int, Dictionary<int, DataIOArray>>();
            }
            foreach (InfoFrame infoSensor in infoStream.Entities.GetItems().Values)
            {
                // Each sensor gets its own datasets in each set. For example, sensor 5 in set 2
                // goes to TypeSensorEntityData + "_5_2" inside the stream group.
                String subgroupLocation = TypeSensorEntityData + "_" + infoSensor.ID + "_" +
                    m_setIDs[infoStream.Stream];
                var dsFactory = new DataIOArray(infoSensor, m_setIDs[infoStream.Stream]); // here the problem... Since the method
                // "CreateDatasets" has to be called from the classes TChannels, TSensors and 
                // TEvents. The write method has only to be applied to EntityInfo based StreamInfo.
                dsFactory.CreateDatasets(streamGroup, subgroupLocation, m_filterPipelineSettings);

                // Creates a SensorDataStructure class that holds the SensorStream.
                // Here we have to use the unique sensor ID to differentiate the different streams of one Sensor
                // => At the moment we have as key the sensor ID.
                if (!File.Acquisition.SensorData[infoStream.Stream].DataIO.ContainsKey(infoSensor.ID))
                {
                    File.Acquisition.SensorData[infoStream.Stream].DataIO.Add(infoSensor.ID,
                        new Dictionary<int, DataIOArray>());
                }
                // Set numbers only grow, so the set key is new for each sensor on each call.
                // WriteDataBlock finds this object through the current number in m_setIDs.
                File.Acquisition.SensorData[infoStream.Stream].DataIO[infoSensor.ID].Add(
                    m_setIDs[infoStream.Stream], dsFactory);
            }
        }

        public Hdf5Group AddStream(Hdf5Group group, InfoStreamAnalog infoStream)
        {
            // As with frame streams, registering the same GUID twice makes Dictionary.Add throw
            // after the debug message.
            if (m_setIDs.ContainsKey(infoStream.Stream))
            {
                Debug.WriteLine("Stream ID is already in use!!!");
            }
            m_setIDs.Add(infoStream.Stream, 0);
            
            Identifier id = new Identifier();
            id.Instance = infoStream.Label;
            id.InstanceID = infoStream.Stream;
            id.Type = TypeChannelStream;
            id.TypeID = TypeIDChannelStream;
            // The group gets the identifier, the sub-type attribute and the channel metadata
            // dataset; the channel data datasets follow for each set through AddStreamDatasets.
            Hdf5Group analogSubGroup = group.Groups.Add(id.Instance);
            id.Write(analogSubGroup);
            SetAttribute(analogSubGroup, enRawDataType.STRING8, StreamSubType, infoStream.DataSubType.ToString());
            analogSubGroup.WriteMetaDataset(infoStream.Entities.GetItems());

            return analogSubGroup;
        }

        // Since the infoStream already holds the informatino about the analog properties in a for the   
        // dsFactory usable way, I use to infoStream as third parameter...
        public void AddStreamDatasets(Hdf5Group streamGroup, InfoStreamAnalog infoStream)
        {
            // The "setID" is simply the counter for the number of acquisitions for a stream.
            // Instead of the active device config with its Count in each stream, we use a
            // own Count for each stream set.
            int setID = ++m_setIDs[infoStream.Stream];

            // Unlike the frame case, one DataIOChannels covers all channels of the stream in a
            // set, so the subgroup name carries only the set number. For example, the third set
            // goes to TypeChannelEntityData + "_3".
            var dsFactory =
                    (new DataIOChannels(infoStream.Entities.GetItems(), m_setIDs[infoStream.Stream]));
            String subgroupLocation = TypeChannelEntityData + "_" + m_setIDs[infoStream.Stream];
            dsFactory.CreateDatasets(streamGroup, subgroupLocation,
                m_filterPipelineSettings);

            // The ChannelStream entry is created on the stream's first set. Each set then adds its
            // DataIOChannels under its set number, which WriteChannel selects through m_setIDs.
            if (!File.Acquisition.ChannelData.ContainsKey(infoStream.Stream))
            {
                File.Acquisition.ChannelData.Add(infoStream.Stream, new ChannelStream(infoStream.DataSubType));
                File.Acquisition.ChannelData[infoStream.Stream].DataIO = new Dictionary<int, DataIOChannels>();
            }
            if (!File.Acquisition.ChannelData[infoStream.Stream].DataIO.ContainsKey(m_setIDs[infoStream.Stream]))
                File.Acquisition.ChannelData[infoStream.Stream].DataIO.Add(m_setIDs[infoStream.Stream], 
                    dsFactory);
        }

        public Hdf5Group AddStream(Hdf5Group group, InfoStreamEvent infoStream)
        {
            // Event streams have no set numbering. The group, its metadata and the event datasets
            // are all created in one call, under the fixed subgroup name TypeEventEntityData.
            Identifier id = new Identifier();
            id.Instance = infoStream.Label;
            id.InstanceID = infoStream.Stream;
            id.Type = TypeEventStream;
            id.TypeID = TypeIDEventStream;
            Hdf5Group eventGroup = group.Groups.Add(id.Instance);
            id.Write(eventGroup);
            SetAttribute(eventGroup, enRawDataType.STRING8, StreamSubType, infoStream.DataSubType.ToString());
            eventGroup.WriteMetaDataset(infoStream.Entities.GetItems());

            // No setID is used here, since the stream GUID is enough to differentiate the streams.
            var ds = new DataIOEvent(infoStream.Entities.GetItems());
            ds.CreateDatasets(eventGroup, TypeEventEntityData, m_filterPipelineSettings);

            // Creates an EventDataStructure class that holds the EventStream.
            // The key of the EventData Dictionary is the stream GUID.
            if (!File.Acquisition.EventData.ContainsKey(infoStream.Stream))
            {
                // The DataIOEvent is stored only when the GUID is not yet known, and WriteEvent
                // looks it up here by stream GUID.
                File.Acquisition.EventData.Add(infoStream.Stream, new EventStream(infoStream.DataSubType));
                File.Acquisition.EventData[infoStream.Stream].DataIO = ds;
            }

            return eventGroup;
        }

        public Hdf5Group AddStream(Hdf5Group group, InfoStreamSpike infoStream)
        {
            // Follows the same pattern as event streams: one group and one set of spike datasets
            // per call. The DataIOSpikes is registered in SpikeData under the stream GUID for
            // WriteSpike.
            Identifier id = new Identifier();
            id.Instance = infoStream.Label;
            id.InstanceID = infoStream.Stream;
            id.Type = TypeSpikeStream;
            id.TypeID = TypeIDSpikeStream;
            Hdf5Group spikeGroup = group.Groups.Add(id.Instance);
            id.Write(spikeGroup);
            SetAttribute(spikeGroup, enRawDataType.STRING8, StreamSubType, infoStream.DataSubType.ToString());
            spikeGroup.WriteMetaDataset(infoStream.Entities.GetItems());

            var ds = new DataIOSpikes(infoStream.Entities.GetItems());
            ds.CreateDatasets(spikeGroup, TypeSpikeEntityData, m_filterPipelineSettings);

            if (!File.Acquisition.SpikeData.ContainsKey(infoStream.Stream))
            {
                File.Acquisition.SpikeData.Add(infoStream.Stream, new SpikeStream(infoStream.DataSubType));
                File.Acquisition.SpikeData[infoStream.Stream].DataIO = ds;
            }

            return spikeGroup;
        }

        public Hdf5Group AddStream(Hdf5Group group, InfoStreamTimeValue infoStream)
        {
            // Follows the same pattern as event and spike streams. The DataIOTimeValue is
            // registered in TimeValueData under the stream GUID for WriteTimeValue.
            Identifier id = new Identifier();
            id.Instance = infoStream.Label;
            id.InstanceID = infoStream.Stream;
            id.Type = TypeTimeValueStream;
            id.TypeID = TypeIDTimeValueStream;
            Hdf5Group timeValueGroup = group.Groups.Add(id.Instance);
            id.Write(timeValueGroup);
            SetAttribute(timeValueGroup, enRawDataType.STRING8, StreamSubType, infoStream.DataSubType.ToString());
            timeValueGroup.WriteMetaDataset(infoStream.Entities.GetItems());

            var ds = new DataIOTimeValue(infoStream.Entities.GetItems());
            ds.CreateDatasets(timeValueGroup, TypeTimeValueEntityData, m_filterPipelineSettings);

            if (!File.Acquisition.TimeValueData.ContainsKey(infoStream.Stream))
            {
                File.Acquisition.TimeValueData.Add(infoStream.Stream, new TimeValueStream(infoStream.DataSubType));
                File.Acquisition.TimeValueData[infoStream.Stream].DataIO = ds;
            }

            return timeValueGroup;
        }

        public Hdf5Group AddStream(Hdf5Group group, InfoStreamSegment infoStream)
        {
            // Segment streams write up to three metadata datasets: the segments themselves, the
            // union of their source channels and the union of their source frames. The last two
            // are written only when they are not empty.
            Identifier id = new Identifier();
            id.Instance = infoStream.Label;
            id.InstanceID = infoStream.Stream;
            id.Type = TypeSegmentStream;
            id.TypeID = TypeIDSegmentStream;
            Hdf5Group segmentGroup = group.Groups.Add(id.Instance);
            id.Write(segmentGroup);
            SetAttribute(segmentGroup, enRawDataType.STRING8, StreamSubType, infoStream.DataSubType.ToString());
            var segmentInfos = infoStream.Entities.GetItems();
            segmentGroup.WriteMetaDataset(segmentInfos);
            var sourceChannels = new Dictionary<int, InfoChannel>();
            // Channels shared by several segments are written once, and the first occurrence of a
            // channel key wins. For example, segments using channel keys {1,2} and {2,3} yield
            // {1,2,3}.
            foreach (var channel in segmentInfos.Values.SelectMany(segment => segment.SourceChannels))
            {
                if (!sourceChannels.ContainsKey(channel.Key))
                    sourceChannels.Add(channel.Key, channel.Value);
            }
            if (sourceChannels.Count > 0)
                segmentGroup.WriteMetaDataset(sourceChannels);
            var sourceFrames = new Dictionary<int, InfoFrame>();
            // Segments without a source frame are skipped, and frames are deduplicated by their
            // ID.
            foreach (var frame in segmentInfos.Values.Select(segment => segment.SourceFrame).Where(frame => frame != null))
            {
                if (!sourceFrames.ContainsKey(frame.ID))

                    sourceFrames.Add(frame.ID, frame);
            }
            if (sourceFrames.Count > 0)
                segmentGroup.WriteMetaDataset(sourceFrames);

            // The SegmentStream entry is created once per GUID. Unlike the other stream types, the
            // datasets below are added to it even when the entry already existed.
            if (!File.Acquisition.SegmentData.ContainsKey(infoStream.Stream))
                File.Acquisition.SegmentData.Add(infoStream.Stream, new SegmentStream(infoStream.DataSubType));
            // Each segment gets its own DataIOSegment and subgroup named with the segment key; for
            // example, key 4 gives TypeSegmentEntityData + "_4". The object is registered under
            // that key for WriteSegment.
            foreach (var data in segmentInfos)
            {
                var ds = new DataIOSegment(data.Value);
                string subGroupLocation = TypeSegmentEntityData + "_" + data.Key;
                ds.CreateDatasets(segmentGroup, subGroupLocation, m_filterPipelineSettings);

                File.Acquisition.SegmentData[infoStream.Stream].DataIO.Add(data.Key, ds);
            }

            return segmentGroup;
        }

        // Takes a DataBlock as a parameter for the sample data.
        public void WriteDataBlock<T>(Guid stream, int entityID, long from, long to, DataBlock<T> data)
        {
            // Resolves the stream GUID, then the sensor ID, then the current set number, so data
            // always goes to the newest set created by AddStreamDatasets. A missing key at any
            // level throws KeyNotFoundException.
            File.Acquisition.SensorData[stream].DataIO[entityID][m_setIDs[stream]].WriteFrames(from, to, data);
        }

        public void WriteChannel<T>(Guid stream, long timeStamp, RawDataPacket<T> packet)
            where T : struct
        {
            // Writes the packet's data at the given time stamp to the DataIOChannels of the
            // stream's current set.
            File.Acquisition.ChannelData[stream].DataIO[m_setIDs[stream]].Write(timeStamp, packet.Data);
        }

        public void WriteChannel<T>(Guid stream, long timeStamp, Dictionary<int,T[]> data)
            where T : struct
        {
            // Uses the same lookup as the packet overload, with the data given as arrays keyed by
            // int.
            File.Acquisition.ChannelData[stream].DataIO[m_setIDs[stream]].Write(timeStamp, data);
        }

        public void WriteEvent<T>(Guid stream, DataEvent<T> evt)
            where T : struct
        {
            // Event, spike and time-value writes have no set number: they use the single DataIO
            // that AddStream registered. An unknown stream GUID throws KeyNotFoundException.
            File.Acquisition.EventData[stream].DataIO.Write(evt);
        }

        // This one directly takes the event info and not the entity info, and writes it to the corresponding
        // dataset.
        public void WriteEvent<T>(Guid stream, int eventID, long timeStamp, long duration, T[] info = null)
            where T : struct
        {
            // Writes one event by its ID, time stamp and duration, with an optional info array, to
            // the stream's DataIOEvent.
            File.Acquisition.EventData[stream].DataIO.Write(eventID, timeStamp, duration, info);
        }

        public void WriteSpike<T>(Guid stream, int sensorID, long timeStamp, T[] waveform = null)
            where T : struct
        {
            // Passes the sensor ID, time stamp and optional waveform straight to the stream's
            // DataIOSpikes.
            File.Acquisition.SpikeData[stream].DataIO.Write(sensorID, timeStamp, waveform);
        }

        public void WriteTimeValue(Guid stream, int id, long timeStamp, double value)
        {
            // Writes one double value with its id and time stamp to the stream's DataIOTimeValue.
            File.Acquisition.TimeValueData[stream].DataIO.Write(id, timeStamp, value);
        }

        public void WriteSegment<T>(Guid stream, int id, DataSegment<T> segment)
            where T : struct
        {
            // An id without a registered DataIOSegment is ignored without error, while an unknown
            // stream GUID still throws from the indexer.
            if (File.Acquisition.SegmentData[stream].DataIO.ContainsKey(id))
                File.Acquisition.SegmentData[stream].DataIO[id].Write(segment);
        }

        /// <summary>
        /// Adds a top-level group under the file root with the given identifier and writes the data
        /// source metadata into it. It works like AddAcquisition but takes an identifier built by
        /// the caller.
        /// </summary>
        public Hdf5Group AddSourceGroup(Identifier id, DataSourceMeta meta)
        {
            Hdf5Group group = AddGroup(h5File, id);
            meta.Write(group);
            return group;
        }

        public Hdf5Group AddGroup<T>(T obj, Identifier id)
            where T : IHasGroups
        {
            // Creates the child group named after id.Instance and writes the full identifier into
            // it; through IHasGroups this works with both a file and a group as parent.
            Hdf5Group group = obj.Groups.Add(id.Instance);
            id.Write(group);
            return group;
        }

        public void SetAttribute<T>(T obj, enRawDataType type, string name, object value)
            where T : IHasAttributes
        {
            // Adds the attribute when it is missing and otherwise overwrites and updates it. The
            // value is unboxed with a cast to the type matching the enum, so its boxed runtime
            // type must match exactly; for example, an int passed with INT64 throws
            // InvalidCastException.
            if (!obj.Attributes.Contains(name))
            {
                // CHAR8 is stored as a byte. A type matching none of the listed values adds
                // nothing for a new attribute.
                if (type == enRawDataType.CHAR8)
                    obj.Attributes.Add(name, (byte)(value));
                else if (type == enRawDataType.DOUBLE64)
                    obj.Attributes.Add(name, (double)value);
                else if (type == enRawDataType.INT32)
                    obj.Attributes.Add(name, (Int32)value);
                else if (type == enRawDataType.INT64)
                    obj.Attributes.Add(name, (Int64)value);
                else if (type == enRawDataType.INT8)
                    obj.Attributes.Add(name, (sbyte)value);
                else if (type == enRawDataType.INT16)
                    obj.Attributes.Add(name, (Int16)value);
                else if (type == enRawDataType.SINGLE32)
                    obj.Attributes.Add(name, (Single)value);
                else if (type == enRawDataType.STRING8)
                    obj.Attributes.Add(name, (String)value);
                else if (type == enRawDataType.UINT32)
                    obj.Attributes.Add(name, (UInt32)value);
                else if (type == enRawDataType.UINT64)
                    obj.Attributes.Add(name, (UInt64)value);
                else if (type == enRawDataType.UINT16)
                    obj.Attributes.Add(name, (UInt16)value);
            }
            else
            {
                if (type == enRawDataType.CHAR8)
                    obj.Attributes[name].Value = (byte)(value);
                else if (type == enRawDataType.DOUBLE64)
                    obj.Attributes[name].Value = (double)value;
                else if (type == enRawDataType.INT32)
                    obj.Attributes[name].Value = (Int32)value;
                else if (type == enRawDataType.INT64)
                    obj.Attributes[name].Value = (Int64)value;
                else if (type == enRawDataType.INT8)
                    obj.Attributes[name].Value = (sbyte)value;
                else if (type == enRawDataType.INT16)
                    obj.Attributes[name].Value = (Int16)value;
                else if (type == enRawDataType.SINGLE32)
                    obj.Attributes[name].Value = (Single)value;
                else if (type == enRawDataType.STRING8)
                    obj.Attributes[name].Value = (String)value;
                else if (type == enRawDataType.UINT32)
                    obj.Attributes[name].Value = (UInt32)value;
                else if (type == enRawDataType.UINT64)
                    obj.Attributes[name].Value = (UInt64)value;
                else if (type == enRawDataType.UINT16)
                    obj.Attributes[name].Value = (UInt16)value;

                obj.Attributes.Update(obj.Attributes[name]);
            }
        }

        public Hdf5Dataset WriteCustomDataset(Hdf5Group group, Identifier id, int version,
            List<Tuple<string, enRawDataType>> dataType, ulong[] dim, byte[] data)
        {
            // Creates a dataset named id.Instance from the field list dataType and passes dim for
            // both size arguments of Initialize. It writes the raw bytes and then tags the dataset
            // with the identifier and an INT32 version attribute.
            Hdf5Dataset dataset = group.Datasets.Add(id.Instance);
            if (dataset.Initialize(m_filterPipelineSettings, dataType, dim, dim))
            {
                dataset.Write<byte>(new DatasetPacket<byte>(data, dim));
                id.Write(dataset);
                SetAttribute(dataset, enRawDataType.INT32, Hdf5AttributeNames.SubDataVersion, version);
            }
            // The dataset is closed before it is returned. If Initialize returns false, nothing is
            // written, but the closed dataset is still returned.
            dataset.Close();
            return dataset;
        }

        public Hdf5Dataset WriteCustomDataset(Hdf5Group group, Identifier id, int version,
            enRawDataType dataType, ulong[] dim, byte[] data)
        {
            // Does the same as the overload above, for a single element type instead of a list of
            // named fields.
            Hdf5Dataset dataset = group.Datasets.Add(id.Instance);
            if (dataset.Initialize(m_filterPipelineSettings, dataType, dim, dim))
            {
                dataset.Write<byte>(new DatasetPacket<byte>(data, dim));
                id.Write(dataset);
                SetAttribute(dataset, enRawDataType.INT32, Hdf5AttributeNames.SubDataVersion, version);
            }
            dataset.Close();
            return dataset;
        }

        // Creates a link at 'linkName' in one file to an object in another file.
        // 'linkLocation': base object - e.g. a file or a group - from which the link should be created.
        // 'linkName': name of the link - e.g. '/Acquisition_1/'.
        // 'fileName': name of the file to which the link is created - e.g. 'TestFile1.h5'.
        // 'linkTargetPath': path to the target object in the external file - e.g. '/Acquisition_1/'.
        public static void AddExternalLink(Hdf5Object linkLocation, string linkName,
            string fileName, string linkTargetPath)
        {
            Hdf5Links.CreateExternalLink(linkLocation, linkName, fileName, linkTargetPath);
        }

        public void AddLinkToExternalAcquisition(string fileName)
        {
            // Links the path TypeAcquisition in the current file to the same path in fileName, so
            // the external file's acquisition appears under this file's root.
            AddExternalLink(h5File, TypeAcquisition, fileName, TypeAcquisition);
        }

        // Creates a link at 'linkName' in one file to an object in another file.
        // Automatically opens and closes the file.
        // 'sourceFile': base object - e.g. a file or a group - from which the link should be created.
        // 'targetFile': path to the target object in the external file - e.g. '/Acquisition_1/'.
        public static void AddLinkToExternalAcquisition(string sourceFile, string targetFile)
        {
            // Opens sourceFile for reading and writing, adds the acquisition link as above and
            // closes the file. This static overload does not touch any Writer instance state.
            Hdf5File file = new Hdf5File();
            file.Open(sourceFile, Hdf5File.enFileOpenAccess.ReadWrite);
            AddExternalLink(file, TypeAcquisition, targetFile, TypeAcquisition);
            file.Close();
        }
    }
}
