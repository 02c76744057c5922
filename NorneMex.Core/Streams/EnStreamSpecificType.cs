namespace NorneMex.Core.Streams
{
    /// <summary>
    ///     Specific kind of a stream within its <see cref="EnStreamType" />. As there, names of different product
    ///     generations that denote the same kind of data share one value; streams are persisted by name.
    /// </summary>
    public enum EnStreamSpecificType
    {
        // Within a group the names are ordered so that ToString(), and so the name written to files, gives the
        // recorder settings file's name (Voltage, FilterRaw, NotchFilter, Cutout, SpikeTimestamps, ...).

        // instrument ports that accept any specific type
        DontCare = 0,

        // raw electrode data
        ElectrodeData = 1,
        /// <summary>
        /// All aliases share value 1, so Enum.Parse on any of these names gives the same member.
        /// </summary>
        ElectrodeRawData = ElectrodeData,
        Voltage = ElectrodeData,
        ContinuousRawElectrodeDataStream = ElectrodeData,
        RawData = ElectrodeData,

        // filtered electrode or analog data
        FilteredData = 2,
        FilterRaw = FilteredData,
        FilterData = FilteredData,
        ContinuousFilterDataStream = FilteredData,

        // cross channel (notch filtered) data
        CrossChannelData = 3,
        NotchFilter = CrossChannelData,

        // spike cutouts
        SpikeCutouts = 4,
        ElectrodeCutoutDataStream = SpikeCutouts,
        Spike = SpikeCutouts,
        Cutout = SpikeCutouts,

        // spike timestamps
        ElectrodeCutoutTimestampStream = SpikeTimestamps,
        SpikeTimeStamps = SpikeTimestamps,
        DetectedT = SpikeTimestamps,
        /// <summary>
        /// Aliases above refer to SpikeTimestamps before its declaration, which C# allows in an
        /// enum; moving these lines does not change any value.
        /// </summary>
        SpikeTimestamps = 5,

        // sweeps
        ConstantSweeps = 6,
        SweepVoltage = ConstantSweeps,
        Trend = ConstantSweeps,

        // sweep averages
        AverageVoltage = SweepAverage,
        SweepAverage = 7,
        AverageSegment = SweepAverage,

        // auxiliary analog data
        AnalogData = AnalogVoltage,
        AnalogVoltage = 8,
        ContinuousRawAuxiliaryAnalogDataStream = AnalogVoltage,

        // gyroscope
        Angle = GyroData,
        GyroData = 9,

        // accelerometer
        Acceleration = AccData,
        ACCData = AccData,
        AccData = 10,

        OptoStim = 11,

        // digital inputs
        DigitalLogic = 12,
        DigitalData = DigitalLogic,
        ContinuousRawDigitalDataStream = DigitalLogic,

        // sideband (housekeeping) data
        SidebandData = 13,
        Housekeeping = SidebandData,
        /// <summary>
        /// Value 14 is separate from SidebandData, so the Housekeeping alias does not match it.
        /// </summary>
        ScuSidebandData = 14,

        // signal quality
        QualityData = 15,
        InfoArtifactRemoval = QualityData,
        QualityValues = QualityData,
        Quality = QualityData,
        /// <summary>
        /// Value 16 is separate from QualityData and its aliases.
        /// </summary>
        TbsiQualityValues = 16,
        InfoTbsi = TbsiQualityValues,

        // temperature
        InfoTemperature = 17,
        TemperatureRecord = InfoTemperature,

        // events
        DigitalEvent = 18,
        DigitalInputChannelEventStream = DigitalEvent,
        InfoAsyncEvents = 19,
        ElectrodeTriggerEventStream = InfoAsyncEvents,
        AbetEvent = InfoAsyncEvents,
        /// <summary>
        /// Maps to InfoSyncEvents (20), not to DigitalEvent.
        /// </summary>
        AnalogInputDataChannelEventStream = InfoSyncEvents,
        InfoSyncEvents = 20,

        // version 1 streams without a counterpart
        RecorderOperationRecord = 21,
        BoardWarningRecord = 22,
        Snippet = 23,
        SingleTransient = 24,
        ActivityScan = 25,
        HardwareThreshold = 26,
        /// <summary>
        /// A member added below without an initializer takes 28, the previous value plus one; a
        /// member placed inside a group without one would collide with the next group's value.
        /// </summary>
        SoftwareThreshold = 27
    }
}
