/*
 * Cuts sweeps around queued trigger timestamps. Each trigger yields a window running from
 * preTrigger before it to postTrigger after it. GetIntervalsUpTo is called with increasing limits.
 * A sweep that ends beyond the limit is returned open up to that limit and finished on later
 * calls, tracked by lastIntervalWasOpen and stopTriggerTime. Triggers that fall inside a sweep are
 * discarded, so sweeps never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NorneMex.Core.Instruments.Accessories
{
    public class SweepTriggerIntervalHandler : TriggerIntervalHandler
    {
        private ConcurrentQueue<long> startTriggerEventQueue;
        private readonly object syncLock;

        private long stopTriggerTime;
        private readonly long postTrigger;

        /// <summary>
        /// Both lengths are multiplied by 1000, so callers pass them in a unit 1000 times larger
        /// than the timestamps.
        /// </summary>
        public SweepTriggerIntervalHandler(long postTrigger, long preTrigger)
        {
            this.preTrigger = preTrigger * 1000;
            this.postTrigger = postTrigger * 1000;

            this.syncLock = new object();
            this.Init();
        }

        public override void Init()
        {
            this.lastStartTimestamp = -1;
            lastIntervalWasOpen = false;
            this.startTriggerEventQueue = new ConcurrentQueue<long>();
        }

        /// <summary>
        /// Loops so that one call can close an open sweep and then emit further complete sweeps.
        /// Example with pre=1 and post=2 (1000 and 2000) and a trigger at 5000: to=6000 gives an
        /// open [4000,6000]. to=8000 then gives a closed [6000,7000] and looks for more triggers
        /// before 8000.
        /// </summary>
        public override List<WorkingInterval> GetIntervalsUpTo(long to)
        {
            if (to <= this.lastStartTimestamp)
            {
                return null;
            }

            var intervals = new List<WorkingInterval>();
            while (true)
            {
                if (!lastIntervalWasOpen)
                {
                    //we need to find new interval
                    var start = GetStartTimestamp(to);

                    if (start == -1)
                    {
                        break;
                    }

                    stopTriggerTime = start + postTrigger;

                    var wi = new WorkingInterval();
                    // A trigger whose pre-trigger window would reach 0 or below is already
                    // dequeued and yields no interval. The loop then moves on to the next trigger.
                    if (start - preTrigger > 0)
                    {
                        wi.TriggerStart = start;
                        wi.CurrentStart = start - preTrigger;

                        if (stopTriggerTime <= to)
                        {
                            // The minimum here is always stopTriggerTime, so triggers inside the
                            // finished sweep are dropped. In the open case below, every trigger up
                            // to the limit is dropped instead.
                            RemoveStartEventsBefore(Math.Min(stopTriggerTime, to));
                            this.lastIntervalWasOpen = false;

                            wi.TriggerStop = stopTriggerTime;
                            wi.CurrentStop = stopTriggerTime;

                            intervals.Add(wi);
                        }
                        else
                        {
                            //stop trigger time is greater in current packet, than lastStartedTimeStamp
                            RemoveStartEventsBefore(to);
                            this.lastIntervalWasOpen = true;

                            wi.TriggerStop = -1;
                            wi.CurrentStop = to;
                            intervals.Add(wi);
                            break;
                        }
                    }
                }
                else
                {
                    // Continues the open sweep from the previous call's limit. It closes the sweep
                    // at stopTriggerTime if that falls within this call.
                    var wi = new WorkingInterval();
                    wi.CurrentStart = this.lastStartTimestamp;
                    wi.TriggerStart = -1;

                    if (stopTriggerTime <= to)
                    {
                        RemoveStartEventsBefore(Math.Min(stopTriggerTime, to));
                        this.lastIntervalWasOpen = false;

                        wi.TriggerStop = stopTriggerTime;
                        wi.CurrentStop = stopTriggerTime;
                        intervals.Add(wi);
                    }
                    else
                    {
                        RemoveStartEventsBefore(to);
                        this.lastIntervalWasOpen = true;

                        wi.TriggerStop = -1;
                        wi.CurrentStop = to;
                        intervals.Add(wi);
                        break;
                    }
                }
            }

            // Set after the loop, so an open sweep continues from here on the next call.
            this.lastStartTimestamp = to;

            return intervals;
        }

        /// <summary>
        /// Dequeues every trigger earlier than the given timestamp.
        /// </summary>
        private void RemoveStartEventsBefore(long timestamp)
        {
            long last;
            do
            {
                last = GetStartTimestamp(timestamp);
            } while (last != -1);
        }

        private long GetStartTimestamp(long to)
        {
            long retval = -1;
            if (this.startTriggerEventQueue.TryPeek(out var ts) && ts < to)
            {
                this.startTriggerEventQueue.TryDequeue(out ts);
                retval = ts;
            }

            return retval;
        }

        /// <summary>
        /// The Guid is not stored; only the timestamp is queued.
        /// </summary>
        public override void AddTriggerEvent(long timestamp, Guid? guidFromEventInfo)
        {
            lock (this.syncLock)
            {
                this.startTriggerEventQueue.Enqueue(timestamp);
            }
        }

        public override WorkingInterval FindTrigger(long minimalProgress)
        {
            return null;
        }

        /// <summary>
        /// Empties the queue but leaves lastIntervalWasOpen unchanged, since Reset is what clears
        /// that flag.
        /// </summary>
        public override void ClearEvents()
        {
            long item;
            do
            {
            } while (startTriggerEventQueue.TryDequeue(out item));
        }

        public override void Reset()
        {
            lastIntervalWasOpen = false;
        }
    }
}
