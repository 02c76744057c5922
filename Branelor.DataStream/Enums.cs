namespace Branelor.DataStream
{
    /// <summary>
    /// Flags that indicate and identify a marker stream
    /// </summary>
    public enum enMarkerSubType
    {
        Unknown = 0
    };

    /// <summary>
    /// Different types of markers
    /// </summary>
    public enum EnMarkerType
    {
        Message = 0,
        Error = 1,
        Separator = 2,
    };

    /// <summary>
    /// Selects who put the markers into the stream
    /// </summary>
    public enum EnMarkerSource
    {
        Device = 0,
        Application = 1,
        User = 2,
    };

    /// <summary>
    /// Generic raw data type
    /// </summary>
    /// <remarks>
    /// The other names are those other parts use for the same types, placed so that ToString gives the member's
    /// own name: with more than 32 names .NET finds it by binary search, hence the names before Undefined, Short,
    /// Int and UShort (and their explicit values).
    /// </remarks>
    public enum enRawDataType
    {
        /// <summary>
        /// Write stores names with ToString and Read maps them back with Enum.Parse, so every alias
        /// here parses to the same value. Renaming or dropping one breaks reading files that use
        /// it.
        /// </summary>
        Unknown = Undefined,
        Undefined = 0,
        NOTHING = Undefined,
        SByte,
        INT8 = SByte, Int8 = SByte,
        /// <summary>
        /// Short needs its explicit 2 because the aliases above refer to it. An implicit value
        /// would be the previous alias plus one, which is circular and does not compile. Int = 3
        /// and UShort = 6 are explicit for the same reason.
        /// </summary>
        INT16 = Short, Int16 = Short,
        Short = 2,          // Int16
        INT = Int,
        Int = 3,            // Int32
        INT32 = Int, Int32 = Int,
        /// <summary>
        /// Values from here on: Long 4, Byte 5, UShort 6 (explicit), UInt 7, ULong 8, Single 9,
        /// Double 10, String 11.
        /// </summary>
        Long,               // Int64
        LONG = Long, INT64 = Long, Int64 = Long, _Int64 = Long,
        Byte,
        CHAR8 = Byte, UInt8 = Byte,
        UINT16 = UShort,
        UShort = 6,
        UInt16 = UShort,
        UInt,
        UINT32 = UInt, UInt32 = UInt,
        ULong,
        UINT64 = ULong, UInt64 = ULong,
        Single,
        SINGLE32 = Single,
        Double,
        DOUBLE64 = Double,
        String,
        STRING8 = String, POINTER = String, // POINTER: variable-length string
    };

    /// <summary>
    /// Generic stream types
    /// </summary>
    /// <remarks>
    /// The names after a member are the names other parts use for the same type. They follow it, so that the values
    /// stay sorted and ToString gives the member's own name (the same in the enums below).
    /// </remarks>
    public enum enStreamType
    {
        Undefined = 0,
        Analog,
        /// <summary>
        /// An alias placed right after its own member keeps the count unchanged, so the next member
        /// still gets the following value: Analog 1, AnalogSignal 1, Frame 2 up to Marker 8. An
        /// alias of a different member placed here would shift every value after it.
        /// </summary>
        ANALOG = Analog, AnalogSignal = Analog,
        Frame,
        FRAME = Frame,
        Segment,
        SEGMENT = Segment, Segments = Segment,
        Event,
        EVENT = Event, DigitalEvent = Event, DataBlocks = Event, // DataBlocks: given to event streams (MC_Rack triggers)
        TimeStamp,
        TimeStamps = TimeStamp,
        Spike,
        SPIKE = Spike,
        TimeValue,
        TIMEVALUE = TimeValue,
        Marker,
    };

    /// <summary>
    /// Flags that indicate and identify an analog stream
    /// </summary>
    public enum enAnalogSubType
    {
        Electrode = 0,
        ElectrodeRaw = Electrode,
        Auxiliary,
        AuxiliaryRaw = Auxiliary, AnalogInput = Auxiliary,
        Digital,
        DigitalInput = Digital, AnalogInputDigital = Digital,
        StgWaveform,
        AcquisitionInfo,
    }

    /// <summary>
    /// Flags that indicate and identify a frame stream
    /// </summary>
    public enum enFrameSubType
    {
        Unknown = 0,
        CMosSensor
    }

    /// <summary>
    /// Flags that indicate and identify a segment stream
    /// </summary>
    public enum enSegmentSubType
    {
        Unknown = 0,
        Spike,
        Spikes = Spike, ElectrodeCutout = Spike,
        Sweep,
        SweepsTimeBased = Sweep,
        Average,
        Averages = Average,
    }

    /// <summary>
    /// Generic segment types
    /// </summary>
    public enum enSegmentType
    {
        Undefined = 0,
        Cutout,
        /// <summary>
        /// Spike shares Cutout's value 1, so Average stays 2, and Read parses either name to the
        /// same value.
        /// </summary>
        Spike = Cutout, // spike cutouts
        Average,
    }

    /// <summary>
    /// Flags that indicate and identify a event stream
    /// </summary>
    public enum enEventSubType
    {
        UserInput = 0,
        ManualTrigger = UserInput,
        DigitalPort,
        /// <summary>
        /// The aliases keep the values after them unchanged: DigitalPort 1, DataBased 2, Timer 3 up
        /// to Acquisition 7.
        /// </summary>
        Digital = DigitalPort, DigitalIn = DigitalPort, DigitalInputEvents = DigitalPort,
        DataBased,
        AutomaticThresholdCrossingEvents = DataBased, GenericTrigger = DataBased, // triggers detected on electrode/analog data
        Timer,
        StgSideband,
        ScuStgSideband,
        Feedback,
        Acquisition
    };

    /// <summary>
    /// Flags that indicate and identify a timestamps stream
    /// </summary>
    public enum enTimeStampSubType
    {
        NeuralSpike = 0,
        Spikes = NeuralSpike, ElectrodeCutoutTimestampTimeTick = NeuralSpike,
    }

    /// <summary>
    /// Flags that indicate and identify a spike stream
    /// </summary>
    public enum enSpikeSubType
    {
        Unknown = 0,
        Single
    }

    /// <summary>
    /// Flags that indicate and identify a timevalue stream
    /// </summary>
    public enum enTimeValueSubType
    {
        Undefined = 0,
        Analyzer
    }

    /// <summary>
    /// Flags that indicate if a data queue has been started or finished
    /// </summary>
    public enum enDataQueueState
    {
        Started = 0,
        Finished
    }
}
