/*
 * Reads an HDF5 file that carries the Branelor identifier into an in-memory object tree, then
 * serves typed data reads from that tree. Open checks the identifier and loads the HDF5 objects.
 * It then reads root metadata and, when present, the lab book, and passes each top-level group to
 * DeserializeGroup, which builds the acquisition and one stream object per stream group. Each
 * Instance*Stream helper first decodes the group's meta datasets into info dictionaries, then
 * binds the group's data datasets to DataIO objects that use those dictionaries. The Read*Async
 * methods look up those DataIO objects and run their GetData calls on a task. Open, Close and the
 * Read*Async methods share AccessLock unless AllowParallelAccess is set, and the reads rely on a
 * prior successful Open having filled File.Acquisition.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Branelor.DataStream;
using Branelor.Hdf5.FileIO.Helpers;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// BRANELOR HDF5 file reader 
    /// </summary>
    public class Reader : BaseH5IO, IDisposable
    {
        /// <summary>
        /// Open and RunInBarrierAsync read this flag both before locking and again in their finally
        /// blocks, so it should only change while no open or read is in progress. CloseFile instead
        /// reads it once into takeLock.
        /// </summary>
        private bool _allowParallelAccess;
        /// <summary>
        /// If true then BRANELOR HDF5 file access methods will not use locking mechanism 
        /// preventing concurrent access to BRANELOR non-thread-safe HDF5 library implementation.
        /// </summary>
        public bool AllowParallelAccess { 
            get {
                return _allowParallelAccess;
            }
            set {
                _allowParallelAccess = value;
            } 
        }


        /// <summary>
        /// Constructor 
        /// </summary>
        public Reader():base()
        {
            AllowParallelAccess = false; // prevent parallel access to BRANELOR non thread-safe HDF5 library by default
            // Creates the empty object tree that Open fills in. The read methods reach streams
            // through File.Acquisition after a successful Open.
            File = new BranelorHdfFile();
        }
        
        /// <summary>
        /// Open BRANELOR HDF5 file for reading and load all BaseData* objects
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        public bool Open(string fileName)
        {
            // When locking is on, the lock covers the whole open, including closing any previous
            // file and the full deserialization. The finally block releases it on every exit path,
            // including the early return true.
            if (!AllowParallelAccess)
            {
                AccessLock.Lock();       
            }
            // Passes false because this method already holds the lock when locking is on, and
            // CloseFile(true) would take it again. Any error while closing the previous file is
            // discarded inside CloseFile.
            CloseFile(false);
            try
            {
                h5File = new Hdf5File(); // base class 
                Identifier identifier = h5File.Open(fileName, Hdf5File.enFileOpenAccess.ReadOnly);
                // The loop body runs at most once: it either returns true after loading or breaks
                // out when the identifier is missing, so it acts as a breakable block that leads
                // to the close-and-return-false path.
                while(true)
                {
                    // A readable HDF5 file without the Branelor identifier ends here: the file is
                    // closed and Open returns false.
                    if (!h5File.HasBranelorIdentifier())
                        break;

                    // We found a BranelorHDF5 file 
                    // Load all Hdf5Group and Hdf5Dataset objects!
                    h5File.LoadHdf5Objects();

                    // Flag the object.
                    File.IsOpen = true;
                    // FileID keeps the root identifier, and its InstanceID is passed with each
                    // top-level group.
                    File.FileID = h5File.BranelorID;

                    File.Meta.Read(h5File);   // root meta data 

                    // The lab book is read only when both conditions hold: the root type ID equals
                    // DataFileTypeID and the root carries the LabBookVersion attribute.
                    if (h5File.BranelorID.TypeID == DataFileTypeID && h5File.Attributes.Exists("LabBookVersion"))
                    {
                        File.LabBook.Read(h5File);
                    }

                    // Each top-level group is dispatched by its type ID. Stream groups need
                    // File.Acquisition to exist, and that holds for the children of an acquisition
                    // group because DeserializeGroup assigns File.Acquisition before recursing
                    // into them.
                    foreach (Hdf5Group group in h5File.Groups)
                    {
                        DeserializeGroup(group, File.FileID.InstanceID);  // convert and serialize Hdf5 Group(s) and Dataset(s) to BranelorHdf Objects
                    }
                    // Returning from inside try still runs the finally block, so the lock is
                    // released.
                    return true;
                }

                // Reached only through the break above, when the identifier check fails.
                h5File.Close();
            }
            catch (Exception)
            {
                // Any exception from opening, loading or deserializing ends up here and gives
                // false with no exception detail. This includes duplicate instance IDs, unknown
                // subtype names and info IDs missing from the helpers' dictionaries. The file is
                // closed first.
                h5File.Close();
            }
            finally
            {
                if (!AllowParallelAccess)
                {
                    AccessLock.Release();
                }
            }

            return false;
        }

        /// <summary>
        /// Close file
        /// </summary>
        public void Close()
        {
            // The public close takes the lock unless parallel access is allowed, so it cannot run
            // in the middle of an Open or a lock-guarded read.
            CloseFile(true);
        }

        /// <summary>
        /// Close file, synchronized when synchronize is set and parallel access is not allowed
        /// </summary>
        private void CloseFile(bool synchronize)
        {
            // Keeping the decision in takeLock pairs Lock and Release even if AllowParallelAccess
            // changes during the close.
            bool takeLock = !AllowParallelAccess && synchronize;
            if (takeLock)
            {
                AccessLock.Lock();       
            }
               
            try
            {
                  // Errors from the base close are discarded, so a failing close never escapes
                  // Close or Open.
                  base.Close();
            }
            catch (Exception)
            { 
            }
            finally
            {
                if (takeLock) AccessLock.Release() ;
            }
        }

        /// <summary>
        /// DeserializeGroup method creates:
        ///     From a Hdf5Group all BranelorHdf5 structures like e.g. Acquisition/SensorData/DataStream/EntityData/DataIO (see overview class diag)
        /// </summary>
        /// <param name="h5Group"></param>
        /// <param name="instanceId"></param>
        private void DeserializeGroup(Hdf5Group h5Group, Guid instanceId)
        {
            // The identifier attributes on the group decide how it is turned into objects. Its
            // InstanceID becomes the key under which the result is stored.
            Identifier id = new Identifier();

            id.Read(h5Group);

            bool deserilizeGroups = false;

            // Only this branch sets deserilizeGroups, so only acquisition groups have their child
            // groups dispatched. Subgroups of stream groups and of unrecognized groups are never
            // walked.
            if (id.TypeID == TypeIDAcquisition)
            {
                // instance
                File.Acquisition = new Acquisition();
                File.Acquisition.Meta.Read(h5Group);

                deserilizeGroups = true;
            }
            // stream
            else if (id.TypeID == TypeIDSensorStream)
            {
                SensorStream sensorStream = InstanceSensorStream(h5Group);
                // The stream branches dereference File.Acquisition, so a stream group met before
                // any acquisition group fails with a null reference, which Open catches.
                // Dictionary.Add also throws on a repeated InstanceID.
                File.Acquisition.SensorData.Add(id.InstanceID, sensorStream);    
            }
            else if (id.TypeID == TypeIDChannelStream)
            {
                ChannelStream channelStream = InstanceChannelStream(h5Group);
                File.Acquisition.ChannelData.Add(id.InstanceID, channelStream);
            }
            else if (id.TypeID == TypeIDEventStream)
            {
                EventStream eventStream = InstanceEventStream(h5Group);
                File.Acquisition.EventData.Add(id.InstanceID, eventStream);
            }
            else if (id.TypeID == TypeIDSpikeStream)
            {
                SpikeStream spikeStream = InstanceSpikeStream(h5Group);
                File.Acquisition.SpikeData.Add(id.InstanceID, spikeStream);
            }
            else if (id.TypeID == TypeIDTimeValueStream)
            {
                TimeValueStream timeValueStream = InstanceTimeValueStream(h5Group);
                File.Acquisition.TimeValueData.Add(id.InstanceID, timeValueStream);
            }
            else if (id.TypeID == TypeIDSegmentStream)
            {
                SegmentStream segmentStream = InstanceSegmentStream(h5Group);
                File.Acquisition.SegmentData.Add(id.InstanceID, segmentStream);
            }
            else
            {
                // A group with any other type ID is kept as the raw Hdf5Group under its
                // InstanceID, without reading its datasets or child groups.
                File.CustomData.Add(id.InstanceID, h5Group);
                deserilizeGroups = false;
            }

            // groups
            if (deserilizeGroups)
            {
                for (int i = 0; i < h5Group.Groups.Count; i++)
                {
                    DeserializeGroup(h5Group.Groups[i], id.InstanceID);
                }
            }
        }

        /// <summary>
        /// Create a SensorStream and set Sensor and Entity data 
        /// </summary>
        /// <param name="h5Group">a Hdf5Group</param>
        /// <returns>a new SensorStream object</returns>
        private SensorStream InstanceSensorStream(Hdf5Group h5Group)
        {
            // The subtype is stored as a string attribute holding an enum member name. Enum.Parse
            // throws on an unknown name, and the cast throws if the attribute value is not a
            // string.
            enFrameSubType subType = (enFrameSubType)Enum.Parse(typeof(enFrameSubType), (string)h5Group.Attributes[StreamSubType].Value);
            SensorStream sensorStream = new SensorStream(subType);
            // Meta datasets are decoded in a first pass, so the data pass below can find each
            // entity's InfoFrame by ID whatever the dataset order in the group.
            Dictionary<int, InfoFrame> infoEntities = ReadSensorDataFrameInfoEntities(h5Group);

            foreach (Hdf5Dataset h5Dataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDSensorEntityData)
                {
                    // Two integer attributes place the dataset: the entity ID selects the
                    // InfoFrame and the outer key, and the entity stream ID is the inner key.
                    int infoID = (int)h5Dataset.Attributes[Hdf5File.AttributeEntityID].Value;
                    int entityStreamID = (int)h5Dataset.Attributes[Hdf5File.AttributeEntityStreamID].Value;

                    h5Dataset.Open();

                    // The indexer throws KeyNotFoundException when no meta row decoded to this
                    // entity ID.
                    DataIOArray dataIO = new DataIOArray(infoEntities[infoID]);
                    dataIO.SetData(h5Dataset);

                    // Builds the nested map entity ID -> entity stream ID -> DataIOArray. For
                    // example, datasets tagged (entity 3, stream 0) and (entity 3, stream 1) share
                    // one inner dictionary with keys 0 and 1. A repeated pair makes the inner Add
                    // throw.
                    if (!sensorStream.DataIO.ContainsKey(infoID))
                        sensorStream.DataIO.Add(infoID, new Dictionary<int, DataIOArray>());

                    sensorStream.DataIO[infoID].Add(entityStreamID, dataIO);
                }
            }

            return sensorStream;
        }
        /// <summary>
        /// Read sensor data Meta infos 
        /// </summary>
        /// <param name="h5Group"></param>
        private Dictionary<int, InfoFrame> ReadSensorDataFrameInfoEntities(Hdf5Group h5Group) 
        {
            Dictionary<int, InfoFrame> infos = new Dictionary<int, InfoFrame>();
            // Rows from every sensor-entity meta dataset in the group go into one result
            // dictionary. A group without such datasets yields an empty dictionary.
            for (int i = 0; i < h5Group.Datasets.Count; i++)
            {
                Hdf5Dataset h5Dataset = h5Group.Datasets[i];
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);

                if (identifier.TypeID == TypeIDSensorEntityMeta)
                {
                    h5Dataset.Open();
                    // The whole dataset is read as raw bytes and split into fixed-size records of
                    // DataType.Size bytes, one per entry along the first dimension.
                    DatasetPacket<byte> data = h5Dataset.ReadByteArray();
                    int bytesOffset = 0;
                    int atomicBytes = h5Dataset.DataType.Size;
                    byte[] bytes = new byte[atomicBytes];

                    int infoTypeVersion = (int)h5Dataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    // Row i starts at byte i * atomicBytes. With a 48-byte record type and Dims[0]
                    // = 3, rows are copied from offsets 0, 48 and 96, using 144 bytes in all.
                    for (ulong iRows = 0; iRows < data.Dims[0]; iRows++)
                    {
                        // The one bytes buffer is refilled for every row before ToObject decodes
                        // it with the dataset's type version attribute.
                        Buffer.BlockCopy(data.Data, bytesOffset, bytes, 0, atomicBytes);
                        InfoFrame info = new InfoFrame();
                        info.ToObject(bytes, infoTypeVersion);
                        // Add throws if two rows, in the same or in different meta datasets,
                        // decode to the same ID.
                        infos.Add(info.ID, info);
                        bytesOffset += atomicBytes;
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// Uses the same record-splitting decode as the sensor info reader, but for channel meta
        /// datasets. It yields InfoChannel entries keyed by their decoded ID, and a repeated ID
        /// makes Add throw.
        /// </summary>
        private Dictionary<int, InfoChannel> ReadChannelStreamChannelInfos(Hdf5Group h5Group)
        {
            Dictionary<int, InfoChannel> infos = new Dictionary<int, InfoChannel>();
            for (int i = 0; i < h5Group.Datasets.Count; i++)
            {
                Hdf5Dataset h5Dataset = h5Group.Datasets[i];
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);

                if (identifier.TypeID == TypeIDChannelEntityMeta)
                {
                    h5Dataset.Open();
                    DatasetPacket<byte> data = h5Dataset.ReadByteArray();
                    int bytesOffset = 0;
                    int atomicBytes = h5Dataset.DataType.Size;
                    byte[] bytes = new byte[atomicBytes];

                    int infoTypeVersion = (int)h5Dataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    for (ulong iRows = 0; iRows < data.Dims[0]; iRows++)
                    {
                        Buffer.BlockCopy(data.Data, bytesOffset, bytes, 0, atomicBytes);
                        InfoChannel info = new InfoChannel();
                        info.ToObject(bytes, infoTypeVersion);
                        infos.Add(info.ID, info);
                        bytesOffset += atomicBytes;
                    }
                }
            }
            return infos;
        }

        private ChannelStream InstanceChannelStream(Hdf5Group h5Group)
        {
            // The subtype is read from the same string attribute and parsed against the analog
            // subtype enum.
            enAnalogSubType subType = (enAnalogSubType)Enum.Parse(typeof(enAnalogSubType), (string)h5Group.Attributes[StreamSubType].Value);
            ChannelStream channelStream = new ChannelStream(subType);
            // Channel infos are decoded before the data pass, and every DataIOChannels created
            // below receives this same dictionary.
            Dictionary<int, InfoChannel> infoChannels = ReadChannelStreamChannelInfos(h5Group);

            foreach (Hdf5Dataset h5Dataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDChannelEntityData)
                {
                    // Only the entity stream ID is used as the key, so two channel data datasets
                    // with the same value make Add throw.
                    int key = (int)h5Dataset.Attributes[Hdf5File.AttributeEntityStreamID].Value;
                    h5Dataset.Open();

                    DataIOChannels dataIO = new DataIOChannels(infoChannels);
                    dataIO.SetData(h5Dataset);

                    channelStream.DataIO.Add(key, dataIO);
                }
            }
            return channelStream;
        }


        /// <summary>
        /// Decodes event meta records into InfoEvent entries, using the same fixed-size row layout
        /// and type-version handling as the other info readers.
        /// </summary>
        private Dictionary<int, InfoEvent> ReadEventStreamEventInfos(Hdf5Group h5Group)
        {
            Dictionary<int, InfoEvent> infos = new Dictionary<int, InfoEvent>();
            for (int i = 0; i < h5Group.Datasets.Count; i++)
            {
                Hdf5Dataset h5Dataset = h5Group.Datasets[i];
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);

                if (identifier.TypeID == TypeIDEventEntityMeta)
                {
                    h5Dataset.Open();
                    DatasetPacket<byte> data = h5Dataset.ReadByteArray();
                    int bytesOffset = 0;
                    int atomicBytes = h5Dataset.DataType.Size;
                    byte[] bytes = new byte[atomicBytes];

                    int infoTypeVersion = (int)h5Dataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    for (ulong iRows = 0; iRows < data.Dims[0]; iRows++)
                    {
                        Buffer.BlockCopy(data.Data, bytesOffset, bytes, 0, atomicBytes);
                        InfoEvent info = new InfoEvent();
                        info.ToObject(bytes, infoTypeVersion);
                        infos.Add(info.ID, info);
                        bytesOffset += atomicBytes;
                    }
                }
            }
            return infos;
        }

        private EventStream InstanceEventStream(Hdf5Group h5Group)
        {
            enEventSubType subType = (enEventSubType)Enum.Parse(typeof(enEventSubType), (string)h5Group.Attributes[StreamSubType].Value);
            EventStream eventStream = new EventStream(subType);
            // The event infos decoded here are shared with the DataIOEvent built in the loop
            // below.
            Dictionary<int, InfoEvent> infoChannels = ReadEventStreamEventInfos(h5Group);

            foreach (Hdf5Dataset h5Dataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDEventEntityData)
                {
                    h5Dataset.Open();
                    // The stream holds a single DataIO, so each event data dataset replaces the
                    // previous one and only the last in group order is kept. With no such dataset,
                    // DataIO is not assigned here.
                    eventStream.DataIO = new DataIOEvent(infoChannels);
                    eventStream.DataIO.SetData(h5Dataset);
                }
            }
            return eventStream;
        }

        /// <summary>
        /// Decodes spike meta records into InfoSpike entries keyed by decoded ID, with the same
        /// record layout as the other info readers.
        /// </summary>
        private Dictionary<int, InfoSpike> ReadSpikeStreamSpikeInfos(Hdf5Group h5Group)
        {
            Dictionary<int, InfoSpike> infos = new Dictionary<int, InfoSpike>();
            for (int i = 0; i < h5Group.Datasets.Count; i++)
            {
                Hdf5Dataset h5Dataset = h5Group.Datasets[i];
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);

                if (identifier.TypeID == TypeIDSpikeEntityMeta)
                {
                    h5Dataset.Open();
                    DatasetPacket<byte> data = h5Dataset.ReadByteArray();
                    int bytesOffset = 0;
                    int atomicBytes = h5Dataset.DataType.Size;
                    byte[] bytes = new byte[atomicBytes];

                    int infoTypeVersion = (int)h5Dataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    for (ulong iRows = 0; iRows < data.Dims[0]; iRows++)
                    {
                        Buffer.BlockCopy(data.Data, bytesOffset, bytes, 0, atomicBytes);
                        InfoSpike info = new InfoSpike();
                        info.ToObject(bytes, infoTypeVersion);
                        infos.Add(info.ID, info);
                        bytesOffset += atomicBytes;
                    }
                }
            }
            return infos;
        }

        private SpikeStream InstanceSpikeStream(Hdf5Group h5Group)
        {
            enSpikeSubType subType = (enSpikeSubType)Enum.Parse(typeof(enSpikeSubType), (string)h5Group.Attributes[StreamSubType].Value);
            SpikeStream spikeStream = new SpikeStream(subType);
            Dictionary<int, InfoSpike> infoChannels = ReadSpikeStreamSpikeInfos(h5Group);

            foreach (Hdf5Dataset h5Dataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDSpikeEntityData)
                {
                    h5Dataset.Open();
                    // As with events, only the last spike data dataset in group order remains in
                    // DataIO.
                    spikeStream.DataIO = new DataIOSpikes(infoChannels);
                    spikeStream.DataIO.SetData(h5Dataset);
                }
            }
            return spikeStream;
        }

        /// <summary>
        /// Decodes time-value meta records into InfoTimeValue entries keyed by decoded ID, with the
        /// same record layout as the other info readers.
        /// </summary>
        private Dictionary<int, InfoTimeValue> ReadTimeValueStreamTimeValueInfos(Hdf5Group h5Group)
        {
            Dictionary<int, InfoTimeValue> infos = new Dictionary<int, InfoTimeValue>();
            for (int i = 0; i < h5Group.Datasets.Count; i++)
            {
                Hdf5Dataset h5Dataset = h5Group.Datasets[i];
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);

                if (identifier.TypeID == TypeIDTimeValueEntityMeta)
                {
                    h5Dataset.Open();
                    DatasetPacket<byte> data = h5Dataset.ReadByteArray();
                    int bytesOffset = 0;
                    int atomicBytes = h5Dataset.DataType.Size;
                    byte[] bytes = new byte[atomicBytes];

                    int infoTypeVersion = (int)h5Dataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    for (ulong iRows = 0; iRows < data.Dims[0]; iRows++)
                    {
                        Buffer.BlockCopy(data.Data, bytesOffset, bytes, 0, atomicBytes);
                        InfoTimeValue info = new InfoTimeValue();
                        info.ToObject(bytes, infoTypeVersion);
                        infos.Add(info.ID, info);
                        bytesOffset += atomicBytes;
                    }
                }
            }
            return infos;
        }

        private TimeValueStream InstanceTimeValueStream(Hdf5Group h5Group)
        {
            enTimeValueSubType subType = (enTimeValueSubType)Enum.Parse(typeof(enTimeValueSubType), (string)h5Group.Attributes[StreamSubType].Value);
            TimeValueStream timeValueStream = new TimeValueStream(subType);
            Dictionary<int, InfoTimeValue> infoChannels = ReadTimeValueStreamTimeValueInfos(h5Group);

            foreach (Hdf5Dataset h5Dataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDTimeValueEntityData)
                {
                    h5Dataset.Open();
                    // Only the last time-value data dataset in group order remains in DataIO.
                    timeValueStream.DataIO = new DataIOTimeValue(infoChannels);
                    timeValueStream.DataIO.SetData(h5Dataset);
                }
            }
            return timeValueStream;
        }


        private SegmentStream InstanceSegmentStream(Hdf5Group h5Group)
        {
            enSegmentSubType subType = (enSegmentSubType)Enum.Parse(typeof(enSegmentSubType), (string)h5Group.Attributes[StreamSubType].Value);

            SegmentStream segmentStream = new SegmentStream(subType);
            // Segment streams build two lookups before the data pass, both keyed by entity info
            // ID. One holds the segment infos, which themselves draw on frame and channel infos
            // from the same group. The other holds the timestamp datasets.
            Dictionary<int, InfoSegment> segmentInfos = ReadSegmentStreamSegmentInfos(h5Group);
            Dictionary<int, Hdf5Dataset> timestamps = ReadSegmentStreamTimestamps(h5Group);

            foreach (Hdf5Dataset h5Dataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDSegmentEntityData)
                {
                    h5Dataset.Open();
                    // The info ID attribute name here comes from SensorDataFactory, not from the
                    // Hdf5File entity attribute used for sensor data.
                    int infoID = (int)h5Dataset.Attributes[SensorDataFactory.EntityInfoID].Value;
                    // Indexer assignment replaces any earlier DataIOSegment for the same info ID.
                    // Both segmentInfos and timestamps must hold that ID, or the lookups throw.
                    segmentStream.DataIO[infoID] = new DataIOSegment(segmentInfos[infoID]);
                    segmentStream.DataIO[infoID].SetData(h5Dataset);
                    // Timestamps are attached after SetData, using the dataset that
                    // ReadSegmentStreamTimestamps already opened.
                    segmentStream.DataIO[infoID].SetTimestamps(timestamps[infoID]);
                }
            }
            return segmentStream;
        }
        private Dictionary<int, InfoSegment> ReadSegmentStreamSegmentInfos(Hdf5Group h5Group)
        {
            Dictionary<int, InfoSegment> infos = new Dictionary<int, InfoSegment>();
            // Frame and channel infos of the same group are decoded first because
            // InfoSegment.ToObject takes both dictionaries along with each record.
            Dictionary<int, InfoFrame> sensorInfos = ReadSensorDataFrameInfoEntities(h5Group);
            Dictionary<int, InfoChannel> channelInfos = ReadChannelStreamChannelInfos(h5Group);
            for (int i = 0; i < h5Group.Datasets.Count; i++)
            {
                Hdf5Dataset h5Dataset = h5Group.Datasets[i];
                Identifier identifier = new Identifier();
                identifier.Read(h5Dataset);
                if (identifier.TypeID == TypeIDSegmentEntityMeta)
                {
                    h5Dataset.Open();
                    DatasetPacket<byte> data = h5Dataset.ReadByteArray();
                    int bytesOffset = 0;
                    int atomicBytes = h5Dataset.DataType.Size;
                    byte[] bytes = new byte[atomicBytes];

                    int infoTypeVersion = (int)h5Dataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    for (ulong iRows = 0; iRows < data.Dims[0]; iRows++)
                    {
                        Buffer.BlockCopy(data.Data, bytesOffset, bytes, 0, atomicBytes);
                        InfoSegment info = new InfoSegment();
                        info.ToObject(bytes, sensorInfos, channelInfos, infoTypeVersion);
                        infos.Add(info.ID, info);
                        bytesOffset += atomicBytes;
                    }

                }
            }
            return infos;
        }

        /// <summary>
        /// Collects the segment timestamp datasets without reading their contents. Each one is
        /// opened and stored under its entity info ID, and a later dataset with the same ID
        /// overwrites the earlier one.
        /// </summary>
        private Dictionary<int, Hdf5Dataset> ReadSegmentStreamTimestamps(Hdf5Group h5Group)
        {
            Dictionary<int, Hdf5Dataset> valid = new Dictionary<int, Hdf5Dataset>();
            foreach (Hdf5Dataset hdfDataset in h5Group.Datasets)
            {
                Identifier identifier = new Identifier();
                identifier.Read(hdfDataset);

                if (identifier.TypeID == TypeIDSegmentTimestampEntityData)
                {
                    hdfDataset.Open();
                    int infoTypeVersion = (int)hdfDataset.Attributes[Hdf5File.AttributeTypeVersion].Value;
                    int infoID = (int)hdfDataset.Attributes[SensorDataFactory.EntityInfoID].Value;
                    valid[infoID] = hdfDataset;
                }
            }
            return valid;
        }

        /// <summary>
        /// Read sensor data of one entity and dataset for the given frame
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <param name="entityID"></param>
        /// <param name="datasetID"></param>
        /// <param name="frame"></param>
        /// <returns></returns>
        public async Task<DataBlock<T>> ReadSensorDataAsync<T>(Guid stream, int entityID, int datasetID, Frame frame)
        {
            // The chained lookups stream -> entity -> dataset run inside the task. An unknown key
            // therefore throws there, and the caller gets the default result instead of an
            // exception.
            return await RunInBarrierAsync(() => File.Acquisition.SensorData[stream].DataIO[entityID][datasetID].GetData<T>(frame)).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes a caller-supplied array to GetData by ref. Because array is a by-value parameter
        /// captured by the lambda, a replacement made through ref changes only the captured copy,
        /// so the data reaches the caller through the returned DataBlock.
        /// </summary>
        public async Task<DataBlock<T>> ReadSensorDataAsync<T>(Guid stream, int entityID, int datasetID, Frame frame, T[] array)
        {
            return await RunInBarrierAsync(() => File.Acquisition.SensorData[stream].DataIO[entityID][datasetID].GetData<T>(frame, ref array)).ConfigureAwait(false);
        }

        /// <summary>
        /// The from and to bounds are passed straight to GetData, which decides how they are
        /// interpreted.
        /// </summary>
        public async Task<DataBlock<T>> ReadSensorDataAsync<T>(Guid stream, int entityID, int datasetID, Frame frame, long from, long to)
        {
            return await RunInBarrierAsync(() => File.Acquisition.SensorData[stream].DataIO[entityID][datasetID].GetData<T>(frame, from, to)).ConfigureAwait(false);
        }

        /// <summary>
        /// Combines the range bounds with the caller-supplied array, under the same by-ref capture
        /// rule as the array-only overload.
        /// </summary>
        public async Task<DataBlock<T>> ReadSensorDataAsync<T>(Guid stream, int entityID, int datasetID, Frame frame, long from, long to, T[] array)
        {
            return await RunInBarrierAsync(() => File.Acquisition.SensorData[stream].DataIO[entityID][datasetID].GetData<T>(frame, from, to, ref array)).ConfigureAwait(false);
        }

        /// <summary>
        ///
        /// Get Channel Data
        /// 
        /// GetData<T>(Guid stream, int datasetID)
        /// 
        /// GetData<T>(Guid stream, int datasetID, long From, long To) *
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <param name="datasetID"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, T[]>> ReadChannelDataAsync<T>(Guid stream, int datasetID)
        {
            // Looks up the channel stream by GUID and one of its data datasets by entity stream
            // ID, then returns GetData's int-keyed dictionary of arrays.
            return await RunInBarrierAsync(() => File.Acquisition.ChannelData[stream].DataIO[datasetID].GetData<T>()).ConfigureAwait(false);
        }

        public async Task<Dictionary<int, T[]>> ReadChannelDataAsync<T>(Guid stream, int datasetID, long from, long to)
        {
            // Same lookup, with the from and to bounds passed to GetData.
            return await RunInBarrierAsync(() => File.Acquisition.ChannelData[stream].DataIO[datasetID].GetData<T>(from, to)).ConfigureAwait(false);
        }


        /// <summary>
        /// 
        /// Get Event Data
        /// 
        /// GetData<T>(Guid stream)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, List<DataEvent<T>>>> ReadEventsAsync<T>(Guid stream) where T : struct
        {
            // An event stream has a single DataIO, so only the stream GUID is needed.
            return await RunInBarrierAsync(() => File.Acquisition.EventData[stream].DataIO.GetData<T>()).ConfigureAwait(false);
        }

        /// <summary>
        /// 
        /// Get Segment Data
        /// 
        /// GetData<T>(Guid stream, int entityID)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <param name="entityID"></param>
        /// <returns></returns>
        public async Task<List<DataSegment<T>>> ReadSegmentsAsync<T>(Guid stream, int entityID) where T : struct 
        {
            // entityID selects the per-info-ID DataIOSegment that InstanceSegmentStream built.
            return await RunInBarrierAsync(() => File.Acquisition.SegmentData[stream].DataIO[entityID].GetData<T>()).ConfigureAwait(false);
        }

        /// <summary>
        ///
        /// Get Spikes
        /// 
        /// GetData(Guid stream)
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, List<DataSpike>>> ReadSpikesAsync(Guid stream)
        {
            // A spike stream has a single DataIO, and its GetData takes no type argument.
            return await RunInBarrierAsync(() => File.Acquisition.SpikeData[stream].DataIO.GetData()).ConfigureAwait(false);
        }

        /// <summary>
        ///
        /// Get TimeValue Data
        /// 
        /// GetData(Guid stream)
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, List<DataTimeValue>>> ReadTimeValuesAsync(Guid stream)
        {
            // A time-value stream has a single DataIO, read in one call for the whole stream.
            return await RunInBarrierAsync(() => File.Acquisition.TimeValueData[stream].DataIO.GetData()).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs each read through AccessLock. The lock is taken before the work is queued with
        /// Task.Factory.StartNew and released only after the awaited task completes, so reads run
        /// one at a time unless AllowParallelAccess is true.
        /// </summary>
        private async Task<T> RunInBarrierAsync<T>(Func<T> function)
        {
            if (!AllowParallelAccess) 
                AccessLock.Lock();
            try
            {
                // Any exception from function, including failed key lookups, is caught below, and
                // the method then returns default(T). For the Dictionary and List results that
                // default is null.
                return await Task.Factory.StartNew(function).ConfigureAwait(false);
            }
            catch(Exception)
            {
            }
            finally
            {
                if (!AllowParallelAccess) 
                    AccessLock.Release();
            }
            return default(T);
        }
        #region

        /// <summary>
        /// GetAcquisitionTargetPath()
        /// Return the value of the attribute TargetPath of the acquisition Link if any.
        /// If the acquisition attribute does not exist, return the file name.
        /// If the link cannot be accessed, return null.
        /// </summary>
        /// <returns></returns>
        public string GetAcquisitionTargetPath()
        {
            string targetPath;
            // Uses h5File from the last Open and does not take AccessLock. There are three
            // outcomes: no acquisition link gives the file name, an accessible link gives its
            // target or link path, and a link access failure gives null.
            if (BranelorHdf5Path.LinkExists(h5File, TypeAcquisition))
            {
                try
                {
                    targetPath = BranelorHdf5Path.GetTargetPathOrLinkPath(h5File, TypeAcquisition);
                }
                catch (Hdf5LinkAccessException)
                {
                    // Only Hdf5LinkAccessException maps to null; other exceptions reach the
                    // caller.
                    targetPath = null;
                }
            }
            else
            {
                return h5File.FileName;
            }

            return targetPath;
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
