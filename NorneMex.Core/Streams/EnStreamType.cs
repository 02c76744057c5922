namespace NorneMex.Core.Streams
{
    /// <summary>
    ///     Kind of a stream. The names come from several product generations (recorder settings files, MC_Rack files,
    ///     the DataManager, instrument ports). Names that denote the same kind of stream share one value, so a stream
    ///     created under one name is found under the others. Streams are persisted by name: every name stays readable.
    /// </summary>
    public enum EnStreamType
    {
        // Within a group the names are ordered so that ToString(), and so the name written to files, gives the
        // recorder settings file's name (Electrode, CMOSAnalog, Housekeeping, Event, Segment, Spike, Sweep, Average).

        // multiplexing instrument ports
        GenericContinuous = 0,
        GenericTriggered = 1,
        CombinedTimestampsAndSegments = 2,

        // sampled electrode data (raw and filtered streams are told apart by the specific type)
        Electrode = 3,
        /// <summary>
        /// RawData, AnalogData, DigitalData, Quality and the threshold names also exist in
        /// EnStreamSpecificType with other values. For example, RawData is 3 here and 1 there, so
        /// casting between the two enums gives another member.
        /// </summary>
        SampledData = Electrode,
        ContinuousRawDataStream = Electrode,
        RawData = Electrode,

        // sampled auxiliary analog data
        CMOSAnalog = 4,
        AnalogData = CMOSAnalog,
        AuxiliaryRawDataStream = CMOSAnalog,

        // sampled digital and housekeeping data
        DigitalData = Housekeeping,
        Housekeeping = 5,
        DigitalInputsRawDataStream = Housekeeping,
        Quality = Housekeeping,

        // trigger and info events
        ElectrodeTriggerEventStream = Event,
        Events = Event,
        Event = 6,
        EventStream = Event,
        EventRaw = Event,

        // spike cutouts
        Spikes = Segment,
        Segment = 7,
        ElectrodeCutoutDataStream = Segment,
        EventSpikeCutouts = Segment,

        // spike timestamps
        ElectrodeCutoutTimestampStream = Spike,
        DetectedSpikes = Spike,
        Spike = 8,
        EventSpikeTimeStamps = Spike,

        // sweeps
        Sweep = 9,
        Trends = Sweep,

        // sweep averages
        Average = 10,

        // version 1 filtered data, told apart from raw data when the layout of old recordings is restored
        FilteredData = 11,
        CrossChannelEvent = 12,
        HardwareThreshold = 13,
        /// <summary>
        /// A member added below without an initializer takes 15.
        /// </summary>
        SoftwareThreshold = 14
    }
}
