/*
 * Groups everything recorded from one data source: a DataSourceMeta plus six dictionaries, one per
 * stream kind (sensor, channel, event, spike, time-value, segment), each keyed by a Guid. The
 * constructor fills every slot with a new object, so a fresh instance exposes no null collections.
 * The setters are internal, so code outside the assembly can add or remove entries but cannot
 * replace a dictionary. BranelorHdfFile owns one instance, and its Close walks each dictionary,
 * closes the DataIO handles of every stream and then clears the dictionary.
 */
using System;
using System.Collections.Generic;

using Branelor.Hdf5.FileIO;
using Branelor.DataStream;

namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Container to collect all kind of Data Streams according to separate data sources.
    /// </summary>
    public class Acquisition
    {
        /// <summary>
        /// Source-level metadata, which DataSourceMeta writes to and reads from the attributes of
        /// an HDF5 group.
        /// </summary>
        private DataSourceMeta _Meta;
        public DataSourceMeta Meta
        {
            get { return _Meta; }
            internal set { _Meta = value; }
        }

        /// <summary>
        /// The Guid key corresponds to the per-stream Guid groups shown in the file layout under
        /// each data group.
        /// </summary>
        private Dictionary<Guid, SensorStream> _SensorData;
        public Dictionary<Guid, SensorStream> SensorData
        {
            get { return _SensorData; }
            internal set { _SensorData = value; }
        }

        private Dictionary<Guid, ChannelStream> _ChannelData;
        public Dictionary<Guid, ChannelStream> ChannelData
        {
            get { return _ChannelData; }
            internal set { _ChannelData = value; }
        }

        private Dictionary<Guid, EventStream> _EventData;
        public Dictionary<Guid, EventStream> EventData
        {
            get { return _EventData; }
            internal set { _EventData = value; }
        }

        private Dictionary<Guid, SpikeStream> _SpikeData;
        public Dictionary<Guid, SpikeStream> SpikeData
        {
            get { return _SpikeData; }
            internal set { _SpikeData = value; }
        }

        private Dictionary<Guid, TimeValueStream> _TimeValueData;
        public Dictionary<Guid, TimeValueStream> TimeValueData
        {
            get { return _TimeValueData; }
            internal set { _TimeValueData = value; }
        }

        private Dictionary<Guid, SegmentStream> _SegmentData;
        public Dictionary<Guid, SegmentStream> SegmentData
        {
            get { return _SegmentData; }
            internal set { _SegmentData = value; }
        }





        //
        // Class init by constructor, we only need to initate the lists and structs
        //
        public Acquisition()
        {
            // Every member is created here, so callers can add streams and use Meta without null
            // checks.
            Meta = new DataSourceMeta();
            SensorData = new Dictionary<Guid, Branelor.Hdf5.FileIO.SensorStream>();
            ChannelData = new Dictionary<Guid, Branelor.Hdf5.FileIO.ChannelStream>();
            EventData = new Dictionary<Guid, Branelor.Hdf5.FileIO.EventStream>();
            SpikeData = new Dictionary<Guid, Branelor.Hdf5.FileIO.SpikeStream>();
            TimeValueData = new Dictionary<Guid, Branelor.Hdf5.FileIO.TimeValueStream>();
            SegmentData = new Dictionary<Guid, Branelor.Hdf5.FileIO.SegmentStream>();
        }

    }
}
