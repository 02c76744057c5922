using Branelor.DataStream;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.Hdf5.FileIO
{
    /** 
    * @defgroup BaseH5IO_Impl Hdf5 FileFormat Implementation
    * @ingroup BaseH5IO_Interal
    * @{
    */

    [Serializable]
    public class Identifier
    {
        /// <summary>
        /// The four values travel as one set. Write adds all four as attributes, and Read accepts
        /// an object only when all four are present.
        /// </summary>
        public string Type { get; set; }
        /// DataFileType
        /**
         * The main type of the top-level identifier that qualifies the content in the whole data file.
         * <table border="0px">
         * <tr><td>Version 1</td><td>acquisition<br/>
         *      All time-series data that belong together.</td></tr>
         * </table>
         */

        public Guid TypeID { get; set; }
        /// DataFileTypeID
        /**
         * The main type GUID of the top-level identifier that qualifies the content in the whole data file.
         */

        public string Instance { get; set; }
        /// DataFileInstance
        /**
         * The name of the process that generated this data file. For any data generated with the BranelorDataStreamIO 
         * library this is the executable name.
         */

        public Guid InstanceID { get; set; }
        /// DataFileInstanceID
        /**
         * The GUID of the process that generated this data file containing a "zero" timestamp
         */

        public Identifier()
        {
            // Empty strings rather than null, so Write on a fresh identifier adds string
            // attributes and never null values.
            Type = "";
            TypeID = Guid.Empty;
            Instance = "";
            InstanceID = Guid.Empty;
        }

        public Identifier(string type, Guid typeID, string instance, Guid instanceID)
        {
            Type = type;
            TypeID = typeID;
            Instance = instance;
            InstanceID = instanceID;
        }

        /// <summary>
        /// Overwrites this instance field by field; source must not be null.
        /// </summary>
        public void Copy(Identifier source)
        {
            Type = source.Type;
            TypeID = source.TypeID;
            Instance = source.Instance;
            InstanceID = source.InstanceID;
        }

        /// <summary>
        /// Returns a separate instance, so later changes to one do not affect the other.
        /// </summary>
        public Identifier Copy()
        {
            return new Identifier() { Type = Type, TypeID = TypeID, Instance = Instance, InstanceID = InstanceID };
        }

        /// <summary>
        /// GUIDs are stored as text in Guid.ToString's default "D" form, which Guid.Parse in Read
        /// accepts.
        /// </summary>
        public void Write<T>(T obj)
            where T : IHasAttributes
        {
            obj.Attributes.Add(Constants.dsa_TypeString, Type);
            obj.Attributes.Add(Constants.dsa_TypeGuid, TypeID.ToString());
            obj.Attributes.Add(Constants.dsa_InstanceString, Instance);
            obj.Attributes.Add(Constants.dsa_InstanceGuid, InstanceID.ToString());
        }

        /// <summary>
        /// Values must be stored as strings, or the casts throw InvalidCastException. A malformed
        /// GUID makes Guid.Parse throw FormatException after earlier fields have already been
        /// overwritten.
        /// </summary>
        public void Read<T>(T obj)
            where T : IHasAttributes
        {
            if (obj.Attributes.Exists(Constants.dsa_TypeString) &&
                obj.Attributes.Exists(Constants.dsa_TypeGuid) &&
                obj.Attributes.Exists(Constants.dsa_InstanceString) &&
                obj.Attributes.Exists(Constants.dsa_InstanceGuid) )
            {
                this.Type = (string)obj.Attributes[Constants.dsa_TypeString].Value;
                this.TypeID = Guid.Parse((string)obj.Attributes[Constants.dsa_TypeGuid].Value);
                this.Instance = (string)obj.Attributes[Constants.dsa_InstanceString].Value;
                this.InstanceID = Guid.Parse((string)obj.Attributes[Constants.dsa_InstanceGuid].Value);

                return;
            }
            // Reached only when at least one of the four attributes is missing. The exception
            // names the identifier, not the missing attribute.
            throw new Hdf5MissingIdentifierException(Constants.dsa_Identifier);
        }
    }


    /// <summary>
    /// Type names and GUIDs tagging each kind of object in a data or settings file, plus the file
    /// handles used by readers and writers.
    /// </summary>
    public abstract class BaseH5IO
    {
        /// <summary>
        /// These public static fields are assigned in the static constructor. Reassigning one
        /// changes what every later write stores.
        /// </summary>
        public static string StreamSubType;
        /// StreamSubType
        /**
         * The name of the data producing process. It can be the name of an analysis process 
         * that references another type of stream. Version 1 can be a Branelor.DataStreamIO library process
         * that produces a native HDF5 Acquisition file.
         * <table border="0px">
         * <tr><td>Version 1</td><td>BranelorDataStreamIO<br/></td></tr>
         * </table>
         */

        public static string DataFileType;
        /// DataFileType
        /**
         * The main type of the top-level identifier that qualifies the content in the whole data file.
         * <table border="0px">
         * <tr><td>Version 1</td><td>acquisition<br/>
         *      All time-series data that belong together.</td></tr>
         * </table>
         */

        public static Guid DataFileTypeID;
        /// DataFileTypeID
        /**
         * The main type GUID of the top-level identifier that qualifies the content in the whole data file.
         */

        public static string SettingsFileType;
        /// SettingsFileType
        /**
         * The main type of the top-level identifier that qualifies the content in the whole settings file.
         * <table border="0px">
         * <tr><td>Version 1</td><td>settings<br/>
         *      All configuration parameters used to setup sensor data acquisition managed by the Branelor.DataStreamIO library.</td></tr>
         * </table>
         */

        public static Guid SettingsFileTypeID;
        /// SettingsFileTypeID
        /**
         * The main type GUID of the top-level identifier that qualifies the content in the whole settings file.
         */

        public static string TypeAcquisition;
        /// TypeAcquisition
        /**
         * Type that identifies all raw data in a HDF5-Data file (DataID and SettingsID files). Type GUID: 09943b84-4f80-8ae5-5b7b-92099f81dd68
         * <table border="0px">
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.acquisition<br/>
         * All raw data that belongs together to create a data record.</td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5SettingID.settings<br/>
         * All data required to configure a mode of data production.</td></tr>
         * </table>
         */

        public static Guid TypeIDAcquisition;
        /// TypeIDAcquisition
        /**
         * Type GUID that identifies all raw data in a HDF5-Data file (DataID and SettingsID files). 
         * <table border="0px">
         * <tr><td><b>&nbsp;&nbsp;Type&nbsp;</b></td><td>Type GUID</td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-5b7b-92099f81dd68}</td></tr>
         * </table>
         */

        public static string TypeSensorStream;
        /// TypeSensorStream
        /**
         * Type that packs all raw data acquired by Sensors having the same meta data. 
         * <table border="0px">
         * <tr><td><b>&nbsp;&nbsp;Type&nbsp;</b></td><td><b>&nbsp;&nbsp;Description</b></td></tr>
         * <tr><td> </td><td> </td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SensorStream<br/>
         * All data values acquired by Sensors having the same meta data.</td></tr>
         * </table>
         */

        public static Guid TypeIDSensorStream;
        /// TypeIDSensorStream
        /**
         * Type GUID that packs all raw data acquired by Sensors having the same meta data.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{266d5e70-6cd8-a291-96d3-f805b144ad6e}</td></tr>
         * </table>
         */

        public static string TypeSensorEntityMeta;
        /// TypeSensorEntityMeta
        /**
         * Type that identifies the meta data required to aquire and scale a data value and to process the scaled data values. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SensorEntityMeta<br/>
         * The meta data required to aquire and scale a data value and to process the scaled data values.</td></tr>
         * </table>
         */

        public static Guid TypeIDSensorEntityMeta;
        /// TypeIDSensorEntityMeta
        /**
         * Type GUID that identifies the meta data required to aquire and scale a data value and to process the scaled data values. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-9c34-eb6759ae9ff2}</td></tr>
         * </table>
         */

        public static string TypeSensorEntityData;
        /// TypeSensorEntityData
        /**
         * Type that identifies the raw data values acquired by Sensors. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SensorEntityData<br/>
         * All raw data values generated by a &lt;Entity&gt; of type &lt;Sensor&gt;.</td></tr>
         * </table>
         */

        public static Guid TypeIDSensorEntityData;
        /// TypeIDSensorEntityData
        /**
         * Type GUID that identifies all raw data packaged to be used as a raw data element of the meta data type BranelorHdf5DataID.SensorEntityMeta.
         * <table border="0px">
         * <tr><td>&nbsp;&nbsp;Type&nbsp;&nbsp;</td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-ac59-927670f96fd1}</td></tr>
         * </table>
         */

        public static string TypeChannelStream;
        /// TypeChannelStream
        /**
         * Type that packs all data created by Channels having the same meta data.  
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.ChannelStream<br/>
         * All data created by Channels having the same meta data.</td></tr>
         * </table>
         */

        public static Guid TypeIDChannelStream;
        /// TypeIDChannelStream
        /**
         * Type GUID that packs all data created by Channels having the same meta data.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{266d5e70-740b-928a-af63-c7655c40881d}</td></tr>
         * </table>
         */

        public static string TypeChannelEntityMeta;
        /// TypeChannelEntityMeta
        /**
         * Type that identifies the meta data required to process the data created by a Channel. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.ChannelEntityMeta<br/>
         * The meta data required to process the data created by a Channel.</td></tr>
         * </table>
         */

        public static Guid TypeIDChannelEntityMeta;
        /// TypeIDChannelEntityMeta
        /**
         * Type GUID that identifies the meta data required to process the data created by a Channel. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-328b-93c92a57635c}</td></tr>
         * </table>
         */

        public static string TypeChannelEntityData;
        /// TypeChannelEntityData
        /**
         * Type that identifies all data created by a Channel. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.ChannelEntityData<br/>
         * All data created by a Channel.</td></tr>
         * </table>
         */

        public static Guid TypeIDChannelEntityData;
        /// TypeIDChannelEntityData 
        /**
         * Type GUID that identifies all data created by a Channel. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-8e77-57c7f2a2ef1c}</td></tr>
         * </table>
         */

        public static string TypeEventStream;
        /// TypeEventStream
        /**
         * Type that packs all data created by Data Events having the same meta data.  
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.EventStream<br/>
         * All data created by Data Events having the same meta data.</td></tr>
         * </table>
         */

        public static Guid TypeIDEventStream;
        /// TypeIDEventStream 
        /**
         * Type GUID that packs all data created by Data Events having the same meta data.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{266d5e70-7e45-a280-95cb-0aec56fc6628}</td></tr>
         * </table>
         */

        public static string TypeEventEntityMeta;
        /// TypeEventEntityMeta 
        /**
         * Type that identifies the meta data required to analyse the data created by a Event. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.EventEntityMeta<br/>
         * The meta data required to analyse the data created by a Event.</td></tr>
         * </table>
         */

        public static Guid TypeIDEventEntityMeta;
        /// TypeIDEventEntityMeta
        /**
         * Type GUID that identifies the meta data required to analyse the data created by a Data Event. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-8214-27b2231eef17}</td></tr>
         * </table>
         */

        public static string TypeEventEntityData;
        /// TypeEventEntityData
        /**
         * Type that identifies all data created by an Data Event. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.EventEntityData<br/>
         * All data created by an Data Event.</td></tr>
         * </table>
         */

        public static Guid TypeIDEventEntityData;
        /// TypeIDEventEntityData 
        /**
         * Type GUID that identifies all data created by an Data Event. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-b0aa-6c69a7642927}</td></tr>
         * </table>
         */

        public static string TypeSegmentStream;
        /// TypeSegmentStream
        /**
         * Type that packs all data derived from data segments having the same meta data.  
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SegmentStream<br/>
         * All data derived from data segments having the same meta data.</td></tr>
         * </table>
         */

        public static Guid TypeIDSegmentStream;
        /// TypeIDSegmentStream
        /**
         * Type GUID that packs all data derived from data segments having the same meta data.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{266d5e70-79fe-a2da-be0e-9870fe339c8f}</td></tr>
         * </table>
         */

        public static string TypeSegmentEntityMeta;
        /// TypeSegmentEntityMeta 
        /**
         * Type that identifies the meta data required to analyse the data created by a data segment. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SegmentEntityMeta<br/>
         * The meta data required to analyse the data created by a data segment.</td></tr>
         * </table>
         */

        public static Guid TypeIDSegmentEntityMeta;
        /// TypeIDSegmentEntityMeta
        /**
         * Type GUID that identifies the meta data required to analyse the data created by a data segment. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-9a94-6b4177055227}</td></tr>
         * </table>
         */

        public static string TypeSegmentEntityData;
        /// TypeSegmentEntityData 
        /**
         * Type that identifies all data derived from a data segment. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SegmentEntityData<br/>
         * All data derived from a data segment.</td></tr>
         * </table>
         */

        public static Guid TypeIDSegmentEntityData;
        /// TypeIDSegmentEntityData
        /**
         * Type GUID that identifies all data derived from a data segment. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-be20-2c8c29a12ac4}</td></tr>
         * </table>
         */

        public static string TypeSegmentTimestampEntityData;
        /// TypeSegmentTimestampEntityData
        /**
         * Type that identifies all timestamp data assoiciated to the data derived from a data segment. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SegmentTimestampEntityData<br/>
         * All timestamp data assoiciated to the data derived from a data segment.</td></tr>
         * </table>
         */

        public static Guid TypeIDSegmentTimestampEntityData;
        /// TypeIDSegmentTimestampEntityData
        /**
         * Type GUID that identifies all timestamp data assoiciated to the data derived from a data segment. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-8356-25c9fbf1a65f}</td></tr>
         * </table>
         */

        public static string TypeSpikeStream;
        /// TypeSpikeStream
        /**
         * Type that identifies all detected spike data belonging to the same context. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SpikeStream<br/>
         * Packes all spike resuts derived from different spike detection methods.</td></tr>
         * </table>
         */

        public static Guid TypeIDSpikeStream;
        /// TypeIDSpikeStream
        /**
         * Type GUID  that identifies all detected spike data belonging to the same context. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{266d5e70-82df-8786-b637-307f2f81a812}</td></tr>
         * </table>
         */

        public static string TypeSpikeEntityMeta;
        /// TypeSpikeEntityMeta 
        /**
         * Type that identifies the meta data required to interpret the spike times.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SpikeEntityMeta<br/>
         * The meta data required to interpret the spike times.</td></tr>
         * </table>
         */

        public static Guid TypeIDSpikeEntityMeta;
        /// TypeIDSpikeEntityMeta 
        /**
         * Type GUID  that identifies the meta data required to interpret the spike times. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-ac30-c16ebc11c3d8}</td></tr>
         * </table>
         */

        public static string TypeSpikeEntityData;
        /// TypeSpikeEntityData 
        /**
         * Type that identifies the times at which spikes were detected.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.SpikeEntityData<br/>
         * Detected spike times.</td></tr>
         * </table>
         */

        public static Guid TypeIDSpikeEntityData;
        /// TypeIDSpikeEntityData 
        /**
         * Type GUID that identifies the times at which spikes were detected.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-bc93-292727fbe8dc}</td></tr>
         * </table>
         */

        public static string TypeTimeValueStream;
        /// TypeTimeValueStream
        /**
         * Type that identifies all time of spike detection data belonging to the same context. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.TimeValueStream<br/>
         * Packes all spike resuts derived from different spike detection methods.</td></tr>
         * </table>
         */

        public static Guid TypeIDTimeValueStream;
        /// TypeIDTimeValueStream
        /**
         * Type GUID  that identifies all detected spike data belonging to the same context. 
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{266d5e70-8925-a58e-978c-038e1f93621f}</td></tr>
         * </table>
         */

        public static string TypeTimeValueEntityMeta;
        /// TypeTimeValueEntityMeta 
        /**
         * Type that identifies the meta data required to interpret the spike times.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.TimeValueEntityMeta<br/>
         * The meta data required to interpret the values detection times.</td></tr>
         * </table>
         */

        public static Guid TypeIDTimeValueEntityMeta;
        /// TypeIDTimeValueEntityMeta 
        /**
         * Type GUID  that identifies all data set of time of spike detection data.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-de1f-84f0e767af50}</td></tr>
         * </table>
         */

        public static string TypeTimeValueEntityData;
        /// TypeTimeValueEntityData 
        /**
         * Type that identifies the time of values.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Description</b></td></tr>
         * <tr><td>Version 1</td><td>BranelorHdf5DataID.TimeValueEntityData<br/>
         * Detected spike times.</td></tr>
         * </table>
         */

        public static Guid TypeIDTimeValueEntityData;
        /// TypeIDTimeValueEntityData 
        /**
         * Type GUID that identifies the times at which spikes were detected.
         * <table border="0px">
         * <tr><td><b>Type</b></td><td><b>Type GUID</b></td></tr>
         * <tr><td>Version 1</td><td>{09943b84-4f80-8ae5-a115-5b4849138ff7}</td></tr>
         * </table>
         */

        protected Hdf5File h5File;

        /// <summary>
        /// The setter is internal, so only this assembly can attach a file; other callers can only
        /// read it.
        /// </summary>
        private BranelorHdfFile _file;
        public BranelorHdfFile File { get { return _file; } internal set { _file = value; } }

        /// <summary>
        /// File is closed before h5File. Both are null-checked, so an instance that never opened a
        /// file can still be closed.
        /// </summary>
        public void Close()
        {
            File?.Close();

            if (h5File != null) {
                h5File.Close();
                h5File.Dispose();
            }
        }


        /// <summary>
        /// Element count of a dataset shape, e.g. {2000, 13, 13} gives 338000. Only ranks 1 to 3
        /// are counted; any other rank, including an empty array, returns 0. A null array throws
        /// NullReferenceException.
        /// </summary>
        public static ulong GetItemCount(ulong[] dims)
        {
            switch (dims.Length) {
                case 1:
                    return dims[0];
                case 2:
                    return dims[0] * dims[1];
                case 3:
                    return dims[0] * dims[1] * dims[2];
            }
            return 0;
        }

        /// <summary>
        /// These strings and GUIDs end up in file attributes, so changing one makes new files carry
        /// values that differ from files already written. Stream GUIDs share one leading group and
        /// entity and acquisition GUIDs another.
        /// </summary>
        static BaseH5IO()
        {
            StreamSubType = "BranelorDataStreamIO";
            // DataFileType and TypeAcquisition hold the same string but are paired with different
            // GUIDs.
            DataFileType = "acquisition";
            DataFileTypeID = new Guid("e16454fc-067b-4d32-9321-3ab374e5668b");
            SettingsFileType = "settings";
            SettingsFileTypeID = new Guid("1f06e985-9b0e-4aaa-97e6-73bef865c400");
            TypeAcquisition = "acquisition";
            TypeIDAcquisition = new Guid("09943b84-4f80-8ae5-5b7b-92099f81dd68");
            TypeSensorStream = "SensorStream";
            TypeIDSensorStream = new Guid("266d5e70-6cd8-a291-96d3-f805b144ad6e");
            TypeSensorEntityMeta = "SensorEntityMeta";
            TypeIDSensorEntityMeta = new Guid("09943b84-4f80-8ae5-9c34-eb6759ae9ff2");
            TypeSensorEntityData = "SensorEntityData";
            TypeIDSensorEntityData = new Guid("09943b84-4f80-8ae5-ac59-927670f96fd1");
            TypeChannelStream = "ChannelStream";
            TypeIDChannelStream = new Guid("266d5e70-740b-928a-af63-c7655c40881d");
            TypeChannelEntityMeta = "ChannelEntityMeta";
            TypeIDChannelEntityMeta = new Guid("09943b84-4f80-8ae5-328b-93c92a57635c");
            TypeChannelEntityData = "ChannelEntityData";
            TypeIDChannelEntityData = new Guid("09943b84-4f80-8ae5-8e77-57c7f2a2ef1c");
            TypeEventStream = "EventStream";
            TypeIDEventStream = new Guid("266d5e70-7e45-a280-95cb-0aec56fc6628");
            TypeEventEntityMeta = "EventEntityMeta";
            TypeIDEventEntityMeta = new Guid("09943b84-4f80-8ae5-8214-27b2231eef17");
            TypeEventEntityData = "EventEntityData";
            TypeIDEventEntityData = new Guid("09943b84-4f80-8ae5-b0aa-6c69a7642927");
            TypeSegmentStream = "SegmentStream";
            TypeIDSegmentStream = new Guid("266d5e70-79fe-a2da-be0e-9870fe339c8f");
            TypeSegmentEntityMeta = "SegmentEntityMeta";
            TypeIDSegmentEntityMeta = new Guid("09943b84-4f80-8ae5-9a94-6b4177055227");
            TypeSegmentEntityData = "SegmentEntityData";
            TypeIDSegmentEntityData = new Guid("09943b84-4f80-8ae5-be20-2c8c29a12ac4");
            TypeSegmentTimestampEntityData = "SegmentTimestampEntityData";
            TypeIDSegmentTimestampEntityData = new Guid("09943b84-4f80-8ae5-8356-25c9fbf1a65f");
            TypeSpikeStream = "SpikeStream";
            TypeIDSpikeStream = new Guid("266d5e70-82df-8786-b637-307f2f81a812");
            TypeSpikeEntityMeta = "SpikeEntityMeta";
            TypeIDSpikeEntityMeta = new Guid("09943b84-4f80-8ae5-ac30-c16ebc11c3d8");
            TypeSpikeEntityData = "SpikeEntityData";
            TypeIDSpikeEntityData = new Guid("09943b84-4f80-8ae5-bc93-292727fbe8dc");
            TypeTimeValueStream = "TimeValueStream";
            TypeIDTimeValueStream = new Guid("266d5e70-8925-a58e-978c-038e1f93621f");
            TypeTimeValueEntityMeta = "TimeValueEntityMeta";
            TypeIDTimeValueEntityMeta = new Guid("09943b84-4f80-8ae5-de1f-84f0e767af50");
            TypeTimeValueEntityData = "TimeValueEntityData";
            TypeIDTimeValueEntityData = new Guid("09943b84-4f80-8ae5-a115-5b4849138ff7");
        }

    }
    #region DataIOArray
    /// <summary>
    /// Reads and writes the sensor array dataset of one InfoFrame. The dataset has three
    /// dimensions: time, width, height.
    /// </summary>
    public class DataIOArray : DataIOBase
    {
        /// <summary>
        /// Fixed at construction; Create and every read take Tick, Frame and conversion factors
        /// from it.
        /// </summary>
        private readonly InfoFrame _meta;
        /// Meta
        /** This property returns the meta data object used to contextualise this sensor array data. */


        public InfoFrame Meta { get { return _meta; } }

        #region Construtor & Variables
        // chunk size
        ulong _chunkSizeTime = 1000;
        /// <summary>
        /// Width and height chunks start at 13 and are reduced to the frame size in Create.
        /// _chunkSizeTime is always recomputed in Create.
        /// </summary>
        ulong _chunkSizeHeight = 13;
        ulong _chunkSizeWidth = 13;

        // datachunk
        int _dataChunkID = -1;

        /// DataIOArray
        /**
        * Constructs the DataIOArray Object, allowing to access and create sensor array data.
        * @param meta The meta data required to interpret the sensor array data to be created.
        */

        public DataIOArray(InfoFrame meta)
        {
            // Stored as the Version attribute when the dataset is created.
            Version = 1;
            _meta = meta;
        }

        /// DataIOArray
        /**
        * Constructs the DataIOArray Object, allowing to access and create sensor array data.
        * @param infoFrame The meta data required to interpret the sensor array data to be created.
        * @param dataChunkID The ChunkID used in StreamingMode to get the relevant RawData
        */

        public DataIOArray(InfoFrame infoFrame, int dataChunkID)
        {
            Version = 1;
            _meta = infoFrame;
            // The other constructor leaves this at -1, which is then written as the DataChunkID
            // attribute.
            _dataChunkID = dataChunkID;
        }
        #endregion

        #region Create

        internal override void Create(Hdf5Group group, string instance, Dictionary<Filter.TypeId, Filter> filters)
        {
            // Each time chunk spans 100000 time units: Tick 50 gives 2000 samples per chunk. Tick
            // is integral, so this is integer division, and Tick 0 throws DivideByZeroException.
            _chunkSizeTime = (ulong)(100000 / Meta.Tick);

            // Both arrays are ordered time, width, height. The time extent is ulong.MaxValue, the
            // value HDF5 uses for an unlimited dimension, so frames can be appended.
            ulong[] chunkSizeDefaults = new ulong[] { ulong.MaxValue, (ulong)Meta.Frame.Width, (ulong)Meta.Frame.Height };
            ulong[] chunkSize = new ulong[] { _chunkSizeTime, _chunkSizeWidth, _chunkSizeHeight };

            // HDF5 rejects a chunk larger than a fixed dimension, so width and height chunks are
            // clamped to the frame: an 8-wide frame gets a width chunk of 8.
            if (chunkSizeDefaults[1] < chunkSize[1])
                chunkSize[1] = chunkSizeDefaults[1];

            if (chunkSizeDefaults[2] < chunkSize[2])
                chunkSize[2] = chunkSizeDefaults[2];

            // A new GUID on every Create, so two datasets created under the same instance name
            // still have different InstanceIDs.
            identifier = new Identifier() { Instance = instance, InstanceID = Guid.NewGuid(), Type = BaseH5IO.TypeSensorEntityData, TypeID = BaseH5IO.TypeIDSensorEntityData };
            dataset = group.Datasets.Add(identifier.Instance);
            dataset.Initialize(filters, Meta.RawDataType, chunkSizeDefaults, chunkSize);
            // The identifier attributes sit on the dataset itself, so Identifier.Read on this
            // dataset finds all four.
            identifier.Write(dataset);

            // Links the dataset back to the InfoFrame whose meta data interprets it.
            dataset.Attributes.Add(CommonHdf5Constants.InfoFrameID, Meta.ID);
            dataset.Attributes.Add(Constants.DataChunkID, _dataChunkID);
            dataset.Attributes.Add(Constants.Version, Version);
        }

        #endregion

        #region Data conversion and filtering
        internal void WriteDataPacket<T>(long chunkIdx, long idx, DataBlock<T> datChunk)
        {

            // Copies the int dims into the ulong shape that dataset writes take; the rank follows
            // the block.
            var st = new ulong[datChunk.Dims.Length];
            {
                int i = 0;
                while (i < datChunk.Dims.Length) {
                    st[i] = (ulong)datChunk.Dims[i];
                    i++;
                }
            }

            dataset.Write(chunkIdx, idx, new DatasetPacket<T>(datChunk.Data, st));
        }

        internal void WriteFrames<T>(long from, long to, DataBlock<T> datChunk)
        {
            WriteDataPacket(from, to, datChunk);
        }
        #endregion

        #region EntityData
        /// ReadSensorEntityData<T>
        /**
         * Reads all raw data values generated by a &lt;Entity&gt; of type &lt;Sensor&gt;.
         * @return The requested DataBlock.
         */

        internal DataBlock<T> Read<T>()
        {
            // Returns only the next stored chunk, not the whole dataset.
            return ReadSensorEntityData<T>();
        }

        /// <summary>
        /// These overloads only forward to the matching ReadSensorEntityData overload.
        /// </summary>
        internal DataBlock<T> GetData<T>(Frame roi) { return ReadSensorEntityData<T>(roi); }
        internal DataBlock<T> GetData<T>(Frame roi, ref T[] data) { return ReadSensorEntityData<T>(roi, ref data); }
        internal DataBlock<T> GetData<T>(Frame roi, long from, long to) { return ReadSensorEntityData<T>(roi, from, to); }
        internal DataBlock<T> GetData<T>(Frame roi, long from, long to, ref T[] data) { return ReadSensorEntityData<T>(roi, from, to, ref data); }

        internal DataBlock<T> ReadSensorEntityData<T>()
        {
            // Each call advances to the next stored chunk and returns null once none is left. The
            // loop body always returns, so it runs at most once.
            DatasetPacket<byte> dsPacket = dataset.ReadNextChunk();

            {
                while (dsPacket != null) {

                    // Element count is byte length divided by element size, e.g. 338 bytes of
                    // 2-byte elements give 169 values. BlockCopy copies raw bytes, so T must be a
                    // primitive type of that same size, or BlockCopy throws.
                    T[] data = new T[dsPacket.Data.Length / dataset.DataType.Size];

                    System.Buffer.BlockCopy(dsPacket.Data, 0, data, 0, dsPacket.Data.Length);

                    int[] dims = new int[dsPacket.Rank];
                    for (int i = 0; i < dsPacket.Rank; i++) {
                        dims[i] = (Int32)dsPacket.Dims[i];
                    }

                    // The time window moves forward: the old end becomes the new start, and the
                    // end advances by samples times Tick. From 0 with 2000 samples at Tick 50
                    // gives to = 100000.
                    from = to;
                    to = @from + dims[0] * Meta.Tick; // Time

                    // Build DataBlock
                    DataBlockMeta fs = new DataBlockMeta();

                    fs.From = from;
                    fs.To = to;
                    fs.Tick = Meta.Tick;
                    // A copy of the frame, so later changes to the block's region do not alter
                    // Meta.Frame.
                    fs.Region = new Frame(Meta.Frame);

                    fs.ConversionFactor = Meta.SensorConversionFactors;
                    {
                        return new DataBlock<T>(ref data, dims, fs);
                    }
                }
            }

            return null;
        }

        #endregion

        #region EntityData reading
        /// ReadSensorEntityData<T>
        /**
         * Reads all raw data values for a &lt;Region of Interest&gt; generated by a &lt;Entity&gt; of type &lt;Sensor&gt;.
         * @param roi The &lt;Region of Interest&gt; (ROI) to query.
         * @param from The first timestamp of the &lt;Data Partition&gt; to load.
         * @param to The last timestamp of the &lt;Data Partition&gt; to load.
         * @param data Data buffer to load region into, no free required.
         * @return The requested DataBlock.
        */

        internal DataBlock<T> ReadSensorEntityData<T>(Frame roi, long from, long to, ref T[] data)
        {
            // Reads one box: from..to in time and roi in space. Returns null unless from >= From,
            // to <= To, the frame contains roi and the read yields data. The loops run at most
            // once and act only as these range checks.
            long curFrom = from;

            while (curFrom >= From) {

                long curTo = to;

                while (curTo <= To) {

                    if (Meta.Frame.Containes(roi)) {

                        // Offsets are relative to the dataset origin. From 0, from 1000, Tick 50
                        // gives time index 20. roi.Left 5 on a frame whose Left is 2 gives column
                        // 3. Rows work the same way from Top.
                        ulong[] start = new ulong[] { (ulong)((from - From) / Meta.Tick), (ulong)(roi.Left - Meta.Frame.Left), (ulong)(roi.Top - Meta.Frame.Top) };
                        // Sample count uses integer division, so a partial tick is dropped: from
                        // 1000 to 3000 at Tick 50 gives 40 samples.
                        ulong[] count = new ulong[] { (ulong)((to - from) / Meta.Tick), (ulong)roi.Width, (ulong)roi.Height };

                        DatasetPacket<T> dsPacket = dataset.ReadRegion<T>(start, count);
                        {
                            if (dsPacket != null) {
                                int[] dims = new int[dsPacket.Dims.Length];
                                for (int i = 0; i < dsPacket.Dims.Length; i++) {
                                    dims[i] = (Int32)dsPacket.Dims[i];
                                }

                                // to is recomputed from the samples actually returned: 40 samples
                                // at Tick 50 from 1000 gives 3000.
                                to = @from + dims[0] * Meta.Tick; // Time

                                // Build DataBlock
                                DataBlockMeta fs = new DataBlockMeta();

                                fs.From = from;
                                fs.To = to;

                                fs.Tick = Meta.Tick;
                                fs.Region = new Frame(roi);

                                // Factors are indexed [w, h] relative to the ROI but looked up at
                                // absolute sensor coordinates roi.Left + w, roi.Top + h.
                                fs.ConversionFactor = new long[fs.Region.Width, fs.Region.Height];
                                fs.SensorID = new int[fs.Region.Width, fs.Region.Height];

                                for (int w = 0; w < fs.Region.Width; w++)
                                    for (int h = 0; h < fs.Region.Height; h++) {
                                        fs.ConversionFactor[w, h] = Meta.GetSensorConversionFactor(roi.Left + w, roi.Top + h);
                                    }

                                // The caller's buffer is reused when its length matches the packet
                                // and replaced otherwise. The ref hands the new array back for the
                                // next read. A null buffer throws NullReferenceException here.
                                if (data.Length != dsPacket.Data.Length) {
                                    data = new T[dsPacket.Data.Length];
                                }

                                // Copies into the caller's buffer rather than handing over the
                                // packet's array, so a matching buffer stays the one the caller
                                // owns.
                                Array.Copy(dsPacket.Data, data, dsPacket.Data.Length);

                                return new DataBlock<T>(ref data, dims, fs);

                            }
                        }
                    }
                    break;
                }

                break;
            }

            return null;
        }

        /// ReadSensorEntityData<T>
        /**
         * Reads all raw data values for a &lt;Region of Interest&gt; generated by a &lt;Entity&gt; of type &lt;Sensor&gt;.
         * @param roi The &lt;Region of Interest&gt; (ROI) to query.
         * @param from The first timestamp of the &lt;Data Partition&gt; to load.
         * @param to The last timestamp of the &lt;Data Partition&gt; to load.
         * @return The requested DataBlock.
         */

        internal DataBlock<T> ReadSensorEntityData<T>(Frame roi, long from, long to)
        {
            // Same checks and read as the ref overload, but the result always gets a freshly
            // allocated array.
            long curFrom = from;

            while (curFrom >= From) {

                long curTo = to;

                while (curTo <= To) {

                    if (Meta.Frame.Containes(roi)) {

                        ulong[] start = new ulong[] { (ulong)((from - From) / Meta.Tick), (ulong)(roi.Left - Meta.Frame.Left), (ulong)(roi.Top - Meta.Frame.Top) };
                        ulong[] count = new ulong[] { (ulong)((to - from) / Meta.Tick), (ulong)roi.Width, (ulong)roi.Height };

                        DatasetPacket<T> dsPacket = dataset.ReadRegion<T>(start, count);
                        {
                            if (dsPacket != null) {
                                int[] dims = new int[dsPacket.Dims.Length];
                                for (int i = 0; i < dsPacket.Dims.Length; i++) {
                                    dims[i] = (Int32)dsPacket.Dims[i];
                                }

                                to = @from + dims[0] * Meta.Tick; // Time

                                // Build DataBlock
                                DataBlockMeta fs = new DataBlockMeta();

                                fs.From = from;
                                fs.To = to;
                                fs.Tick = Meta.Tick;
                                fs.Region = new Frame(roi);

                                fs.ConversionFactor = new long[fs.Region.Width, fs.Region.Height];
                                fs.SensorID = new int[fs.Region.Width, fs.Region.Height];

                                for (int w = 0; w < fs.Region.Width; w++)
                                    for (int h = 0; h < fs.Region.Height; h++) {
                                        fs.ConversionFactor[w, h] = Meta.GetSensorConversionFactor(roi.Left + w, roi.Top + h);
                                    }

                                T[] data = new T[dsPacket.Data.Length];

                                Array.Copy(dsPacket.Data, data, dsPacket.Data.Length);
                                return new DataBlock<T>(ref data, dims, fs);
                            }
                        }
                    }
                    break;
                }

                break;
            }

            return null;
        }

        /// ReadSensorEntityData<T>
        /**
         * Reads all raw data values for a &lt;Region of Interest&gt; generated by a &lt;Entity&gt; of type &lt;Sensor&gt;.
         * @param roi The &lt;Region of Interest&gt; (ROI) to query.
         * @return The requested DataBlock.
         */

        internal DataBlock<T> ReadSensorEntityData<T>(Frame roi)
        {
            // The ROI over the whole stored time range From..To.
            return this.ReadSensorEntityData<T>(roi, From, To);
        }

        /// ReadSensorEntityData<T>
        /**
         * Reads all raw data values for a &lt;Region of Interest&gt; generated by a &lt;Entity&gt; of type &lt;Sensor&gt;.
         * @param roi The &lt;Region of Interest&gt; (ROI) to query.
         * @param data Data buffer to load region into, no free required.
         * @return The requested DataBlock.
         */

        internal DataBlock<T> ReadSensorEntityData<T>(Frame roi, ref T[] data)
        {
            // The ROI over the whole stored time range, loaded into the caller's buffer.
            return this.ReadSensorEntityData<T>(roi, From, To, ref data);
        }
        #endregion
    }
    #endregion
    /** @} */
}
