using System;
using System.Collections.Generic;

namespace NorneMex.Core.Instruments.Accessories
{
    /// <summary>
    /// An interval of data to be processed: the current part [CurrentStart, CurrentStop) and, where the interval
    /// begins or ends in it, the trigger times. A time that is not (yet) known is -1.
    /// </summary>
    public class WorkingInterval
    {
        /// <summary>
        /// All four times start at -1, so any time not set stays recognisable as unknown.
        /// </summary>
        public long CurrentStart { get; set; } = -1;
        public long CurrentStop { get; set; } = -1;
        public long TriggerStart { get; set; } = -1;
        public long TriggerStop { get; set; } = -1;

        /// <summary>
        /// The trigger ID carried by the info of the event that started the interval
        /// </summary>
        public Guid? GuidFromEventInfo { get; set; }
    }

    /// <summary>
    /// Turns trigger events into the intervals of data that an instrument processes.
    /// </summary>
    public abstract class TriggerIntervalHandler
    {
        protected long lastStartTimestamp;  // the progress up to which intervals have been given out
        protected long preTrigger;          // time taken before a trigger event
        protected bool lastIntervalWasOpen; // the last interval given out has not reached its stop yet

        /// <summary>
        /// The pre-trigger span in timestamp units. It stays 0 unless a derived handler sets it.
        /// </summary>
        public long PreTrigger
        {
            get { return preTrigger; }
        }

        /// <summary>
        /// Resets the progress and the event queue. SweepTriggerIntervalHandler calls it from its
        /// constructor.
        /// </summary>
        public abstract void Init();

        /// <summary>
        /// Returns the intervals (or their parts) up to the given progress, null if there is no new progress.
        /// </summary>
        public abstract List<WorkingInterval> GetIntervalsUpTo(long to);

        /// <summary>
        /// Queues a trigger event for later interval searches. A handler may ignore it, for example
        /// after its interval has started.
        /// </summary>
        public abstract void AddTriggerEvent(long timestamp, Guid? guidFromEventInfo = null);

        /// <summary>
        /// Drops the queued events that have not been used yet.
        /// </summary>
        public abstract void ClearEvents();

        /// <summary>
        /// Returns the interval started by a trigger event before the given progress, else null.
        /// </summary>
        public abstract WorkingInterval FindTrigger(long to);

        /// <summary>
        /// Forgets the open interval but keeps the queued events.
        /// </summary>
        public abstract void Reset();
    }
}
