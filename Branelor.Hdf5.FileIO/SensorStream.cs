/*
 * Pairs each kind of data stream with its subtype enum value and its data-access objects from
 * Branelor.DataStream. Every class takes its subtype in the constructor and keeps it behind a
 * private setter, so it stays fixed for the object's life. The sensor, channel and segment streams
 * create empty dictionaries in their constructors, and callers fill those. The event, spike and
 * time-value streams leave DataIO null until code in this assembly assigns it through the internal
 * setter. Readers of those three must therefore expect null.
 */
using Branelor.DataStream;

namespace Branelor.Hdf5.FileIO
{
    public class SensorStream
    {
        private enFrameSubType _SubType;
		public enFrameSubType SubType
		{
			get
			{
				return _SubType;
			}
			private set
			{
				_SubType = value;
			}
		}

        /// <summary>
        /// Two levels of int keys, each ending in a DataIOArray. The outer dictionary exists from
        /// construction, but each inner dictionary has to be created by whoever adds the outer key.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, DataIOArray>> _DataIO;
		public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, DataIOArray>> DataIO
		{
			get
			{
				return _DataIO;
			}
			// The internal setter lets code in this assembly swap the whole dictionary. Other
			// assemblies can only change its contents.
			internal set
			{
				_DataIO = value;
			}
		}
        public SensorStream(enFrameSubType subType)
        {
            SubType = subType;
            DataIO = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, DataIOArray>>();
        }
    }

    public class ChannelStream
    {
        private enAnalogSubType _SubType;
		public enAnalogSubType SubType
		{
			get
			{
				return _SubType;
			}
			private set
			{
				_SubType = value;
			}
		}

        private System.Collections.Generic.Dictionary<int, DataIOChannels> _DataIO;
		public System.Collections.Generic.Dictionary<int, DataIOChannels> DataIO
		{
			get
			{
				return _DataIO;
			}
			internal set
			{
				_DataIO = value;
			}
		}
        public ChannelStream(enAnalogSubType subType)
        {
            SubType = subType;
            DataIO = new System.Collections.Generic.Dictionary<int, DataIOChannels>();
        }
    }

    public class EventStream
    {
        private enEventSubType _SubType;
		public enEventSubType SubType
		{
			get
			{
				return _SubType;
			}
			private set
			{
				_SubType = value;
			}
		}

        private DataIOEvent _DataIO;
		public DataIOEvent DataIO
		{
			get
			{
				return _DataIO;
			}
			internal set
			{
				_DataIO = value;
			}
		}

        /// <summary>
        /// DataIO is not set here, so it stays null until it is assigned internally.
        /// </summary>
        public EventStream(enEventSubType subType)
        {
            SubType = subType;
        }
    }

    public class SegmentStream
    {
        private enSegmentSubType _SubType;
		public enSegmentSubType SubType
		{
			get
			{
				return _SubType;
			}
			private set
			{
				_SubType = value;
			}
		}

        /// <summary>
        /// Readonly and without a setter, so this dictionary instance lives as long as the stream.
        /// Only its entries can change.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, DataIOSegment> _DataIO;
		public System.Collections.Generic.Dictionary<int, DataIOSegment> DataIO
		{
			get
			{
				return _DataIO;
			}
		}

        public SegmentStream(enSegmentSubType subType)
        {
            SubType = subType;
            _DataIO = new System.Collections.Generic.Dictionary<int, DataIOSegment>();
        }
    }

    public class SpikeStream
    {
        private enSpikeSubType _SubType;
		public enSpikeSubType SubType
		{
			get
			{
				return _SubType;
			}
			private set
			{
				_SubType = value;
			}
		}

        private DataIOSpikes _DataIO;
		public DataIOSpikes DataIO
		{
			get
			{
				return _DataIO;
			}
			internal set
			{
				_DataIO = value;
			}
		}
        /// <summary>
        /// As with the event stream, DataIO starts as null.
        /// </summary>
        public SpikeStream(enSpikeSubType subType)
        {
            SubType = subType;
        }
    }

    public class TimeValueStream
    {
        private enTimeValueSubType _SubType;
		public enTimeValueSubType SubType
		{
			get
			{
				return _SubType;
			}
			private set
			{
				_SubType = value;
			}
		}

        private DataIOTimeValue _DataIO;
		public DataIOTimeValue DataIO
		{
			get
			{
				return _DataIO;
			}
			internal set
			{
				_DataIO = value;
			}
		}
        /// <summary>
        /// DataIO starts as null here too, until it is assigned internally.
        /// </summary>
        public TimeValueStream(enTimeValueSubType subType)
        {
            SubType = subType;
        }
    }
}
