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
        String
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
        Average
    }

    /// <summary>
    /// Generic segment types
    /// </summary>
    public enum enSegmentType
    {
        Undefined = 0,
        Cutout,
        Average,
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
        Acquisition
    };

    /// <summary>
    /// Flags that indicate and identify a timestamps stream
    /// </summary>
    public enum enTimeStampSubType
    {
        NeuralSpike = 0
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
