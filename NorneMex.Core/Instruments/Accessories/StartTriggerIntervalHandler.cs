/*
 * Turns queued start-trigger timestamps into working intervals that begin at the first trigger and
 * then continue with no end. AddTriggerEvent queues triggers until one is consumed. After that,
 * each GetIntervalsUpTo call yields the span from the previous call's limit up to the new one.
 * FindTrigger reports only the opening interval. lastStartTimestamp holds the latest limit, so
 * calls must use increasing limits. ClearEvents and Reset rearm the handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NorneMex.Core.Instruments.Accessories
{
    public class StartTriggerIntervalHandler : TriggerIntervalHandler
    {
        /// <summary>
        /// Holds pairs of trigger timestamp and optional event-info Guid, oldest first.
        /// </summary>
        private ConcurrentQueue<(long, Guid?)> startTriggerEventQueue;

        private bool isStarted;
        private object syncLock;

        /// <summary>
        /// The queue and the lock are created here, so Init has to run before any triggers are
        /// added.
        /// </summary>
        public override void Init()
        {
            this.isStarted = false;
            this.syncLock = new object();
            this.startTriggerEventQueue = new ConcurrentQueue<(long, Guid?)>();
            this.lastStartTimestamp = 0;
        }

        /// <summary>
        /// A limit at or below the previous one returns null. Example with a trigger at 150: to=100
        /// gives an empty list. to=200 gives [150,200] with TriggerStart 150. to=300 then gives
        /// [200,300] with TriggerStart -1.
        /// </summary>
        public override List<WorkingInterval> GetIntervalsUpTo(long to)
        {
            if (to <= this.lastStartTimestamp)
            {
                return null;
            }

            var intervals = new List<WorkingInterval>();
            if (!isStarted)
            {
                (long start, _) = GetStartTimestamp(to );
                if (start != -1)
                {
                    this.isStarted = true;

                    var wi = new WorkingInterval
                    {
                        CurrentStart = start,
                        TriggerStart = start,
                        CurrentStop = to,
                        TriggerStop = -1
                    };
                    intervals.Add(wi);
                }
            }
            else
            {
                var wi = new WorkingInterval
                {
                    TriggerStart = -1,
                    TriggerStop = -1,
                    CurrentStart = this.lastStartTimestamp,
                    CurrentStop = to
                };
                intervals.Add(wi);
            }

            // Advanced even when no trigger was found, so the next call starts from here.
            this.lastStartTimestamp = to;
            return intervals;
        }

        /// <summary>
        /// Triggers that arrive after the start are dropped.
        /// </summary>
        public override void AddTriggerEvent(long timestamp, Guid? guidFromEventInfo = null)
        {
            if (!this.isStarted)
            {
                lock (this.syncLock)
                {
                    this.startTriggerEventQueue.Enqueue((timestamp, guidFromEventInfo));
                }
            }
        }

        private void RemoveStartEventsBefore(long timestamp)
        {
            while (this.startTriggerEventQueue.TryPeek(out var ts) && ts.Item1 < timestamp)
            {
                this.startTriggerEventQueue.TryDequeue(out ts);
            }
        }

        /// <summary>
        /// Empties the queue and rearms the handler. lastStartTimestamp is kept.
        /// </summary>
        public override void ClearEvents()
        {
            (long, Guid?) item;
            do
            {
            } while (startTriggerEventQueue.TryDequeue(out item));

            isStarted = false;
        }

        /// <summary>
        /// Works like GetIntervalsUpTo but returns only the opening interval, which carries the
        /// trigger's Guid. Once started, it returns null.
        /// </summary>
        public override WorkingInterval FindTrigger(long to)
        {
            if (to <= this.lastStartTimestamp)
            {
                return null;
            }

            WorkingInterval wi = null;
            if (!isStarted)
            {
                (long start, Guid? guidFromEventInfo) = GetStartTimestamp(to);
                if (start != -1)
                {
                    this.isStarted = true;

                    wi = new WorkingInterval();
                    wi.CurrentStart = start;
                    wi.TriggerStart = start;
                    wi.CurrentStop = to;
                    wi.TriggerStop = -1;
                    wi.GuidFromEventInfo = guidFromEventInfo;
                }
            }

            this.lastStartTimestamp = to;

            return wi;
        }

        /// <summary>
        /// Rearms the handler without dropping queued triggers.
        /// </summary>
        public override void Reset()
        {
            this.isStarted = false;
        }

        /// <summary>
        /// Takes the oldest trigger only if it lies before the limit. Otherwise it returns -1 with
        /// Guid.Empty and leaves the queue untouched.
        /// </summary>
        private (long, Guid?) GetStartTimestamp(long to)
        {
            (long, Guid?) retval = (-1L, Guid.Empty);
            if (this.startTriggerEventQueue.TryPeek(out var ts) && ts.Item1 < to)
            {
                this.startTriggerEventQueue.TryDequeue(out ts);
                retval = ts;
            }

            return retval;
        }
    }
}
