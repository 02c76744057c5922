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
    public enum enRawDataType
    {
        Undefined = 0,
        SByte,
        Short,              // Int16
        Int,                // Int32
        Long,               // Int64
        Byte,
        UShort,
        UInt,
        ULong,
        Single,
        Double,
        String,
        // names other parts use for the same types
        Unknown = Undefined, NOTHING = Undefined,
        INT8 = SByte, Int8 = SByte,
        INT16 = Short, Int16 = Short,
        INT = Int, INT32 = Int, Int32 = Int,
        LONG = Long, INT64 = Long, Int64 = Long, _Int64 = Long,
        CHAR8 = Byte, UInt8 = Byte,
        UINT16 = UShort, UInt16 = UShort,
        UINT32 = UInt, UInt32 = UInt,
        UINT64 = ULong, UInt64 = ULong,
        SINGLE32 = Single,
        DOUBLE64 = Double,
        STRING8 = String, POINTER = String, // POINTER: variable-length string
    };

    /// <summary>
    /// Generic stream types
    /// </summary>
    public enum enStreamType
    {
        Undefined = 0,
        Analog,
        Frame,
        Segment,
        Event,
        TimeStamp,
        Spike,
        TimeValue,
        Marker,
        // names other parts use for the same types
        ANALOG = Analog, AnalogSignal = Analog,
        FRAME = Frame,
        SEGMENT = Segment, Segments = Segment,
        EVENT = Event, DigitalEvent = Event, DataBlocks = Event, // DataBlocks: given to event streams (MC_Rack triggers)
        TimeStamps = TimeStamp,
        SPIKE = Spike,
        TIMEVALUE = TimeValue,
    };

    /// <summary>
    /// Flags that indicate and identify an analog stream
    /// </summary>
    public enum enAnalogSubType
    {
        Electrode = 0,
        Auxiliary,
        Digital,
        StgWaveform,
        AcquisitionInfo,
        // names other parts use for the same types
        ElectrodeRaw = Electrode,
        AuxiliaryRaw = Auxiliary, AnalogInput = Auxiliary,
        DigitalInput = Digital, AnalogInputDigital = Digital,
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
        Sweep,
        Average,
        // names other parts use for the same types
        Spikes = Spike, ElectrodeCutout = Spike,
        SweepsTimeBased = Sweep,
        Averages = Average,
    }

    /// <summary>
    /// Generic segment types
    /// </summary>
    public enum enSegmentType
    {
        Undefined = 0,
        Cutout,
        Average,
        Spike = Cutout, // name other parts use for spike cutouts
    }

    /// <summary>
    /// Flags that indicate and identify a event stream
    /// </summary>
    public enum enEventSubType
    {
        UserInput = 0,
        DigitalPort,
        DataBased,
        Timer,
        StgSideband,
        ScuStgSideband,
        Feedback,
        Acquisition,
        // names other parts use for the same types
        ManualTrigger = UserInput,
        Digital = DigitalPort, DigitalIn = DigitalPort, DigitalInputEvents = DigitalPort,
        AutomaticThresholdCrossingEvents = DataBased, GenericTrigger = DataBased, // triggers detected on electrode/analog data
    };

    /// <summary>
    /// Flags that indicate and identify a timestamps stream
    /// </summary>
    public enum enTimeStampSubType
    {
        NeuralSpike = 0,
        Spikes = NeuralSpike, ElectrodeCutoutTimestampTimeTick = NeuralSpike, // names other parts use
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
