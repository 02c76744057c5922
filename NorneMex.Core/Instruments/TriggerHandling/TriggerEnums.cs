namespace NorneMex.Core.Instruments.TriggerHandling
{
    /// <summary>
    /// The kind of trigger a recorder's start or stop trigger configuration uses (TriggerType of the recorder settings)
    /// </summary>
    public enum EnTriggerType
    {
        /// <summary>Start or stop at a time after the start of data acquisition</summary>
        Timer,
        /// <summary>Start or stop on an event of an event stream</summary>
        Event
    }

    /// <summary>
    /// How an instrument waits for a trigger: by the progress of time or for a trigger event
    /// </summary>
    public enum EnTriggerMode
    {
        /// <summary>
        /// TriggerConfiguration.GetTriggerMode maps the trigger type Timer to Timer and every other
        /// type to Event.
        /// </summary>
        Timer,
        Event
    }
}
