/*
 * Base class for instruments that take stream packets, buffer them and process them on background
 * tasks, either continuously or inside intervals defined by triggers. The OnEvt handlers route
 * each packet either into a shared blocking queue or into triggered queues kept per setup. Trigger
 * events feed interval handlers, and progress events feed a progress handler. StartDataProcessing
 * and ResumeDataProcessing call Init, which resets that state and normally starts two tasks. One
 * is a consumer loop that hands queued packets to DoContinuousWork and DoTriggeredWork; the other
 * is a trigger loop that turns the minimal stream progress into start and stop callbacks. The two
 * loops share minimalProgressGlobal, and they end when StopDataProcessing or SuspendDataProcessing
 * completes the queue and waits for them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Branelor.DeviceTools;
using Branelor.Tools;

using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Instruments.TriggerHandling;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.Contracts
{
    /// <summary>
    /// Derived instruments supply the Do* steps for start, stop, suspend and resume, plus the
    /// per-packet work; the public methods here wrap those steps with queue and task management.
    /// </summary>
    public abstract class DataProcessingInstrument : InstrumentBase, IDataProcessingInstrument
    {
        #region Private fields
        private const int ConsumerSleepTime = 50; // [msec] - time for continuousDataQueue thread to sleep in case of no data

        /// <summary>
        /// Replaced with a new token in each Init; Take in the consumer loop observes it, and an
        /// OperationCanceledException from it is swallowed there.
        /// </summary>
        private CancellationToken cancelToken;          // if tasks should be cancelled
        /// <summary>
        /// Volatile because StopConsumerTask clears it on the caller's thread while both background
        /// loops read it as their run condition.
        /// </summary>
        private volatile bool consumeWorkRunning;       // if continuous consumers should work
        private Task consumerTask;                      // consumers - threads for handling data - continuous
        private Task startStopTriggerTask;              // start and stop trigger handler
        // ReSharper disable once InconsistentNaming
        private readonly object syncLockEvents = new object(); // for locking on events, when event handlers are not thread-safe (eg. one analog out port for several subscriptions)
        /// <summary>
        /// Set from the derived start result; SuspendDataProcessing does nothing unless it is true.
        /// </summary>
        private bool isDataProcessingRunning;       // only after start is it necessary to stop task queue execution
        private bool isDataProcessingSuspended;
        /// <summary>
        /// Written through Interlocked under lockAdvanceMinimalProgress by Init, the trigger loop
        /// and StopDataProcessing, and read with Interlocked.Read by the consumer loop, so the
        /// 64-bit value is never seen half-written.
        /// </summary>
        protected long minimalProgressGlobal;       // [usec] - the minimal progress from all streams
        /// <summary>
        /// Saved by StartDataProcessing so that ResumeDataProcessing re-runs Init with the same
        /// setting for whether the queue is enabled.
        /// </summary>
        private bool wasTaskQueueStarted;           // if task queue was started on start and if we wait for the one of the tasks queue to finish on stop
        // they are event handlers executed in different, sometimes same threads,they can appropriately lock for particular part necessary
        protected List<TriggeredDataQueue> triggeredDataQueues1, triggeredDataQueues2;  // queues for subscriber with several triggers
        /// <summary>
        /// Receives every progress packet through OnEvtProgress; the trigger loop polls its minimal
        /// progress, and Init and StopDataProcessing reset it.
        /// </summary>
        protected ProgressHandler progressHandler = new ProgressHandler();  // analyses and combines progress from given streams and determines producing a progress packet
        #endregion

        /// <summary>
        /// Set by HandleDataAcquisitionCanceled and cleared again by each StartDataProcessing.
        /// </summary>
        protected bool IsDataAcquisitionCanceled { get; private set; }              // indicates whether editor stops data acquisition

        #region Fields for subscriber with trigger
        /// <summary>
        /// Trigger interval handler for timer trigger
        /// </summary>
        protected List<TriggerIntervalHandler> TriggerIntervalHandlers1, TriggerIntervalHandlers2;          // for timer trigger
        /// <summary>
        /// Both collect recording start or stop events from OnEvtTriggerEvent; the trigger loop
        /// queries them with FindTrigger, using the current minimal progress on each pass.
        /// </summary>
        protected TriggerIntervalHandler TriggerIntervalHandlerStart = new StartTriggerIntervalHandler();   // for event trigger
        protected TriggerIntervalHandler TriggerIntervalHandlerStop = new StartTriggerIntervalHandler();    // for event trigger
        /// <summary>
        /// Init sets exactly one of these two flags to true, depending on whether the first setup's
        /// start mode is Timer; the trigger loop then flips them as start and stop triggers fire.
        /// </summary>
        protected bool waitForStartTrigger; // if the first recording is done we wait for start trigger, otherwise we recognize it immediately
        protected bool waitForStopTrigger;  // if timer stop trigger is used to end the recording
        #endregion

        /// <summary>
        /// Only Init assigns this, and only for instruments whose unique name ends in Recorder.
        /// When true, the consumer loop takes a continuous packet only once its timestamp is more
        /// than 200000 microseconds behind the minimal progress.
        /// </summary>
        protected bool delayQueue;          // if the queue is used to delay continuous streams so that the trigger events are processed

        /// <summary>
        /// The trigger setup read from the device settings.
        /// </summary>
        protected List<TriggerSetup> triggerSetups;

        /// <summary>
        /// When true, Init bounds ContinuousWorkItems to 10 items, so Add blocks the producer while
        /// 10 are pending. Init also returns before starting either task if no stream sends
        /// progress.
        /// </summary>
        protected bool isOfflineInstrument = false;

        /// <summary>
        /// Both values are in microseconds, like the progress values they are compared with; -1 in
        /// either one disables the matching timer check in the trigger loop.
        /// </summary>
        protected long recorderStartTime;   // start time of a recording (if recorder subscriber was triggered)
        protected long recorderStopTime;    // stop time of the recording (if the recorder subscriber was triggered)

        /// <summary>
        /// Serializes Init, each pass of the trigger loop and the progress reset in
        /// StopDataProcessing. Trigger callbacks therefore do not run while Init or the reset is
        /// part-way through.
        /// </summary>
        protected object lockAdvanceMinimalProgress = new object();

        /// <summary>
        /// if true new data can be added to the queue for further processing
        /// </summary>
        protected volatile bool IsAddToDataQueueAllowed;

        /// <summary>
        /// StartDataProcessing calls DoStartDataProcessing before Init and runs Init only on
        /// success. Stop and Suspend call their hooks before stopping the tasks. Resume calls
        /// DoResumeDataProcessing after Init and clears the suspended flag only on success.
        /// </summary>
        protected abstract ResultTuple DoStartDataProcessing(StartDataProcessingEventArgs args);
        protected abstract ResultTuple DoStopDataProcessing(bool miniRecordingFinished);
        protected abstract ResultTuple DoSuspendDataProcessing();
        protected abstract ResultTuple DoResumeDataProcessing(long currentTimeStampInNanoSeconds);
        /// <summary>
        /// Runs on the consumer task, one packet at a time in queue order. It gets every continuous
        /// packet and every stop packet that does not come from the first setup's event start
        /// stream.
        /// </summary>
        protected abstract void DoContinuousWork(DataEventArgs dataArgs);
        public abstract void HandleInPortStreamSettingsChanged(StreamSettingsChangedEventArgs streamSettingsChangedEventArgs, EnStreamSettingsChangedAction changedAction, out bool notifyOutPort, bool isFromDeserialize, DeviceID deviceID);

        #region Public and protected methods
        /// <summary>
        /// Runs on the consumer task with id as the index of the trigger setup. It is called once
        /// per packet inside each working interval, and with id 0 for stop packets from the first
        /// setup's event start stream.
        /// </summary>
        protected virtual void DoTriggeredWork(int id, DataEventArgs dataArgs) { }
        /// <summary>
        /// Called before the interval's packets go to DoTriggeredWork, and only when TriggerStart
        /// is not -1; triggerTimeStamp is that TriggerStart and intervalCurrentStart is its
        /// CurrentStart.
        /// </summary>
        protected virtual void TriggerIntervalIsStarted(int id, long triggerTimeStamp, long intervalCurrentStart)
        { }
        /// <summary>
        /// Called after the interval's packets, and only when its TriggerStop is not -1.
        /// </summary>
        protected virtual void TriggerIntervalIsStopped(int id, long timeStamp)
        { }

        /// <summary>
        /// Both are invoked on the trigger task while lockAdvanceMinimalProgress is held.
        /// waitForStopTrigger is already true when HandleStartTrigger runs, and already false when
        /// HandleStopTrigger runs.
        /// </summary>
        protected virtual void HandleStartTrigger(WorkingInterval wi) { }
        protected virtual void HandleStopTrigger(WorkingInterval wi) { }

        /// <summary>
        /// Adds a data out port with multiple multiplicity and sets it as own and origin port of the stream settings.
        /// </summary>
        /// <param name="streamSettings"></param>
        protected void AddDataOutPort(StreamSettings streamSettings)
        {
            // The out port found by stream type and specific type becomes both the own port and
            // the origin port. The lookup must therefore return the port just added for that pair.
            Ports.AddDataOutPort(this, EnPortMultiplicity.Multiple, streamSettings);
            streamSettings.SetOwnPort(Ports.GetDataOutPort(streamSettings.StreamID.StreamType, streamSettings.StreamID.SpecificType));
            streamSettings.SetOriginPort(Ports.GetDataOutPort(streamSettings.StreamID.StreamType,
                streamSettings.StreamID.SpecificType));
        }

        protected void RemoveDataOutPort(Port outPort)
        {
            Ports.RemoveDataOutPort(outPort);
        }

        protected void AddDataInPort(StreamSettings streamSettings)
        {
            // Defaults to an in port with single multiplicity.
            AddDataInPort(streamSettings, EnPortMultiplicity.Single);
        }

        protected void AddDataInPort(StreamSettings streamSettings, EnPortMultiplicity multiplicity)
        {
            Ports.AddDataInPort(this, multiplicity, streamSettings);
            streamSettings.SetOwnPort(Ports.GetDataInPort(streamSettings.StreamID.StreamType, streamSettings.StreamID.SpecificType));
        }

        protected void AddContinuousDataInPort(List<StreamSettings> streamSettings, EnPortMultiplicity multiplicity)
        {
            // One registration covers the whole list; each settings object then receives the in
            // port found for its own stream type and specific type.
            Ports.AddContinuousDataInPort(this, multiplicity, streamSettings);
            foreach (StreamSettings oneStreamSettings in streamSettings)
            {
                oneStreamSettings.SetOwnPort(Ports.GetDataInPort(oneStreamSettings.StreamID.StreamType,
                    oneStreamSettings.StreamID.SpecificType));
            }
        }

        protected void AddTriggeredDataInPort(List<StreamSettings> streamSettings, EnPortMultiplicity multiplicity)
        {
            // Every settings object in the list shares the one triggered in port.
            Ports.AddTriggeredDataInPort(this, multiplicity, streamSettings);
            foreach (StreamSettings oneStreamSettings in streamSettings)
            {
                oneStreamSettings.SetOwnPort(Ports.GetTriggeredDataInPort());
            }
        }

        protected void AddTriggerInPort(StreamSettings streamSettings, EnPortMultiplicity multiplicity)
        {
            Ports.AddTriggerInPort(this, streamSettings, multiplicity);
            // Like the triggered port, the trigger in port is looked up without any stream type.
            streamSettings.SetOwnPort(Ports.GetTriggerInPort());
        }

        /// <summary>
        /// Active data (continuous queue) is initialized for processing - called by device start (DoStartDataProcessing)
        /// </summary>
        /// <param name="isDeviceRunning"> </param>
        /// <param name="timeStampInNanoSeconds"></param>
        private void Init(bool isDeviceRunning, long timeStampInNanoSeconds)
        {
            // The whole reset runs under the progress lock, so a trigger loop that is still
            // finishing its pass cannot interleave with it.
            lock (lockAdvanceMinimalProgress)
            {
                ID.UniqueName.EndsWith("Recorder");

                // A fresh source per Init gives the new consumer loop a token that is not tied to
                // any earlier run.
                var tokenSource2 = new CancellationTokenSource();
                cancelToken = tokenSource2.Token;

                // A new collection is made every time, because StopConsumerTask marks the old one
                // complete for adding, and a completed BlockingCollection rejects further Add
                // calls.
                ContinuousWorkItems = isOfflineInstrument ? new BlockingCollection<DataEventArgs>(10)
                    : new BlockingCollection<DataEventArgs>();

                consumeWorkRunning = true;

                // Packets are accepted only when the caller asked for a running queue;
                // StartDataProcessing forces this to true for Recorder instruments.
                IsAddToDataQueueAllowed = isDeviceRunning;

                // Buffered triggered packets from a previous run are discarded, and all interval
                // handlers are re-initialised, so the intervals start fresh.
                if (triggeredDataQueues1 != null)
                {
                    foreach (TriggeredDataQueue triggeredDataQueue in triggeredDataQueues1)
                    {
                        triggeredDataQueue.ClearAllData();
                    }
                }
                if (triggeredDataQueues2 != null)
                {
                    foreach (TriggeredDataQueue triggeredDataQueue in triggeredDataQueues2)
                    {
                        triggeredDataQueue.ClearAllData();
                    }
                }

                TriggerIntervalHandlers1?.ForEach(x => x.Init());
                TriggerIntervalHandlers2?.ForEach(x => x.Init());
                TriggerIntervalHandlerStart?.Init();
                TriggerIntervalHandlerStop?.Init();

                // Progress is kept in microseconds, so a start timestamp of 5,000,000 ns resets
                // the progress handler to 5000.
                progressHandler.ResetProgressTimestamps(timeStampInNanoSeconds / 1000);

                // Only the first setup chooses the trigger mode, the recorder window and
                // delayQueue.
                if (triggerSetups != null)
                {
                    // A timer start counts the recording as started at once, so only the stop is
                    // awaited; any other start mode waits for a start trigger first.
                    if (triggerSetups.First().StartTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Timer)
                    {
                        waitForStartTrigger = false;
                        waitForStopTrigger  = true;
                    }
                    else
                    {
                        waitForStartTrigger = true;
                        waitForStopTrigger  = false;
                    }

                    // Example: a timestamp of 5,000,000, a start time of 2,000,000 and a stop time
                    // of 10,000,000 give an event-mode window from 7000 to 17000. In timer mode
                    // the start time is ignored and the window runs from 5000 to 15000.
                    if (IsRecorderEnabled())
                    {
                        if (triggerSetups.First().StartTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Timer)
                        {
                            recorderStartTime = timeStampInNanoSeconds / 1000;
                            recorderStopTime  = recorderStartTime + triggerSetups.First().StopTriggerConfiguration.StopTime / 1000;
                        } 
                        else
                        {
                            recorderStartTime = timeStampInNanoSeconds / 1000 + triggerSetups.First().StartTriggerConfiguration.StartTime / 1000;
                            recorderStopTime = recorderStartTime + triggerSetups.First().StopTriggerConfiguration.StopTime / 1000;
                        }
                    }
                    else
                    {
                        // -1 marks both times unused, which turns off the timer start and stop
                        // checks in the trigger loop.
                        recorderStartTime = -1;
                        recorderStopTime = -1;
                    }
                    if (ID.UniqueName.EndsWith("Recorder"))
                    {
                        // we delay the task queue when the trigger is by events, maybe also when the trigger is time and the recorder event is stop
                        delayQueue = triggerSetups.First().StartTriggerConfiguration.GetTriggerMode() != EnTriggerMode.Timer ||
                                     triggerSetups.First().StopTriggerConfiguration.GetTriggerMode() != EnTriggerMode.Timer;
                    }
                }
                // Seeds the shared progress with the start time in microseconds before either task
                // runs.
                Interlocked.Exchange(ref minimalProgressGlobal, timeStampInNanoSeconds / 1000);

                // An offline instrument with no stream that sends progress returns here, before
                // either task is created.
                if (isOfflineInstrument && !progressHandler.DoesAnyStreamSendProgress())
                {
                    return;
                }

                // The tasks start only after all the state above is ready. Each loops until
                // consumeWorkRunning is cleared or the queue is completed and empty.
                consumerTask = Task.Factory.StartNew(StartConsumerLoop);
                startStopTriggerTask = Task.Factory.StartNew(TimerTrigger);
            }
        }

        /// <summary>
        /// Wait until start and/or stop trigger.
        /// </summary>
        private void TimerTrigger()
        {
            // BlockingCollection.IsCompleted becomes true only after CompleteAdding and once the
            // collection is empty, so queued packets keep this loop alive until StopConsumerTask
            // clears consumeWorkRunning.
            while (consumeWorkRunning && !ContinuousWorkItems.IsCompleted)
            {
                if (triggerSetups != null)
                {
                    lock (lockAdvanceMinimalProgress)
                    {
                        // the start trigger event we make when there is progress (we still don't have the data necessary - since data are going to be caught up - we can also set the trigger when we receive the first progress from the satisfying stream
                        long curProgress = progressHandler.GetMinimalProgress();
                        // The timer start fires once progress reaches recorderStartTime while a
                        // start is awaited. waitForStopTrigger is raised before the callback and
                        // waitForStartTrigger is cleared after it.
                        if (triggerSetups.First().StartTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Timer &&
                            recorderStartTime != -1 && curProgress >= recorderStartTime && waitForStartTrigger)
                        {
                            var workingInterval = new WorkingInterval
                            {
                                CurrentStart = recorderStartTime,
                                TriggerStart = recorderStartTime
                            };
                            waitForStopTrigger = true;
                            HandleStartTrigger(workingInterval);
                            waitForStartTrigger = false;
                        }
                        // The timer stop fires once progress reaches recorderStopTime; clearing
                        // waitForStopTrigger first keeps it from firing again on later passes.
                        if (triggerSetups.First().StopTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Timer &&
                            recorderStopTime != -1 && curProgress >= recorderStopTime && waitForStopTrigger)
                        {
                            var workingInterval = new WorkingInterval
                            {
                                CurrentStart = recorderStopTime,
                                TriggerStart = recorderStopTime
                            };
                            waitForStopTrigger = false;
                            HandleStopTrigger(workingInterval);
                        }
                        // Event-mode starts and stops are resolved from the buffered trigger
                        // events against the same progress value, and on every pass, whether or
                        // not a start or stop is awaited.
                        if (triggerSetups.First().StartTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Event)
                        {
                            TimerTriggerInterval(TriggerIntervalHandlerStart, curProgress);
                        }
                        if (triggerSetups.First().StopTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Event)
                        {
                            TimerTriggerIntervalStop(TriggerIntervalHandlerStop, curProgress);
                        }

                        // Publishing curProgress here is what advances the value the consumer loop
                        // reads. Without trigger setups, this loop never moves
                        // minimalProgressGlobal past its Init value.
                        Interlocked.Exchange(ref minimalProgressGlobal, curProgress);
                    }
                }

                // Polls every 50 ms while the continuous queue is empty and every 100 ms
                // otherwise.
                if (ContinuousWorkItems.Count == 0)
                    Thread.Sleep(ConsumerSleepTime);
                else
                    Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Prepare data for processing, when it's necessary to send data to task queue when the device is started.
        /// </summary>
        private void StartConsumerLoop()
        {
            // Each pass first serves the triggered queues against the delayed progress, then takes
            // at most one continuous packet.
            while (consumeWorkRunning && !ContinuousWorkItems.IsCompleted)
            {
                // from this delayed progress we read data
                long delayedProgress = delayQueue
                    ? Interlocked.Read(ref minimalProgressGlobal) - 200000L
                    : Interlocked.Read(ref minimalProgressGlobal);
                // Queues 1 and 2 are walked together by setup index. Each is paired with the
                // handler of the same index, or with null when that handler list is shorter.
                if (triggeredDataQueues1 != null)
                {
                    for (int id = 0; id < triggeredDataQueues1.Count; id++)
                    {
                        TriggerIntervalHandlerOperation(id, triggeredDataQueues1[id],
                            TriggerIntervalHandlers1 != null && id < TriggerIntervalHandlers1.Count ? TriggerIntervalHandlers1[id] : null,
                            delayedProgress);
                        TriggerIntervalHandlerOperation(id, triggeredDataQueues2[id],
                            TriggerIntervalHandlers2 != null && id < TriggerIntervalHandlers2.Count ? TriggerIntervalHandlers2[id] : null,
                            delayedProgress);
                    }
                }

                // With nothing continuous queued, the loop sleeps and retries, so the triggered
                // queues are still served about every 50 ms.
                if (ContinuousWorkItems.Count == 0)
                {
                    Thread.Sleep(ConsumerSleepTime);
                    continue;
                }
                DataEventArgs dataArg = null;
                try
                {
                    // Example: with delayedProgress at 800,000, a head packet stamped 750,000 is
                    // taken, but one stamped 900,000 stays queued. dataArg then remains null, so
                    // the loop sleeps; without the delay, the packet is taken at once.
                    if (delayQueue)
                    {
                        if (ContinuousWorkItems.First().GetTimestamp() < delayedProgress)
                            dataArg = ContinuousWorkItems.Take(cancelToken);
                    }
                    else
                    {
                        dataArg = ContinuousWorkItems.Take(cancelToken);
                    }
                }
                catch (InvalidOperationException e)
                {
                    // Take throws InvalidOperationException once the collection is completed and
                    // empty, which can happen between the Count check and Take during a stop.
                    Trace.TraceError("TaskQueue error: " + e.Message);
                }
                catch (OperationCanceledException)
                { }
                catch
                { }

                // A null dataArg covers both a failed Take and a head packet that is still newer
                // than delayedProgress.
                switch (dataArg)
                {
                    case StopPacketEventsArgs _:
                        if (triggerSetups != null)
                        {
                            // Stop packets from the first setup's event start stream go to the
                            // triggered path with id 0; all other stop packets are continuous
                            // work.
                            if (dataArg.StreamID.Equals(triggerSetups.First().TriggerConfig1.EventStreamIDStart))
                            {
                                DoTriggeredWork(0, dataArg);
                            }
                            else
                                DoContinuousWork(dataArg);
                        }
                        else
                            DoContinuousWork(dataArg);
                        break;
                    case null:
                        Thread.Sleep(ConsumerSleepTime);
                        break;
                    default:
                        DoContinuousWork(dataArg);
                        break;
                }
            }
            ID.UniqueName.EndsWith("Recorder");
        }

        /// <summary>
        /// Set the next start/stop interval.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="triggeredDataQueue"></param>
        /// <param name="triggerIntervalHandler"></param>
        /// <param name="delayedProgress"></param>
        private void TriggerIntervalHandlerOperation(int id, TriggeredDataQueue triggeredDataQueue, TriggerIntervalHandler triggerIntervalHandler, long delayedProgress)
        {
            // Proceeds only when the queue is not empty and reports that it has data.
            if (!(triggeredDataQueue.IsEmpty() || !triggeredDataQueue.HasData()))
            {
                // The largest PreTrigger over both handler lists sets how far behind progress old
                // data is kept when no interval is due.
                long maxPreTrigger = long.MinValue;
                if (TriggerIntervalHandlers1 != null)
                {
                    maxPreTrigger = TriggerIntervalHandlers1.Max(x => x.PreTrigger);
                }
                if (TriggerIntervalHandlers2 != null)
                {
                    maxPreTrigger = Math.Max(maxPreTrigger, TriggerIntervalHandlers2.Max(x => x.PreTrigger));
                }
                long triggerHandlerProgress = delayedProgress;
                // Intervals the handler reports up to the delayed progress are processed on this
                // pass.
                List<WorkingInterval> intervals = triggerIntervalHandler.GetIntervalsUpTo(triggerHandlerProgress);
                if (intervals != null && intervals.Count > 0)
                {
                    foreach (WorkingInterval wi in intervals)
                    {
                        // Packets from the interval's CurrentStart to its CurrentStop are fetched
                        // before the start callback. They are then passed in order to
                        // DoTriggeredWork and followed by the stop callback.
                        List<DataEventArgs> dataEventArgs = triggeredDataQueue.GetDataPacketsFromTo(wi.CurrentStart, wi.CurrentStop);
                        if (wi.TriggerStart != -1)
                        {
                            TriggerIntervalIsStarted(id, wi.TriggerStart, wi.CurrentStart);
                        }

                        foreach (ForeachHelper.Item<DataEventArgs> item in ForeachHelper.WithIndex(dataEventArgs))
                        {
                            DoTriggeredWork(id, item.Value);
                        }

                        if (wi.TriggerStop != -1)
                        {
                            TriggerIntervalIsStopped(id, wi.TriggerStop);
                        }
                    }
                    // cleanup old data
                    WorkingInterval lastWorkingInterval = intervals.Last();
                    // Catching up only to the last interval's CurrentStart, not to progress, keeps
                    // the packets from that point in the queue.
                    triggeredDataQueue.CatchUp(lastWorkingInterval.CurrentStart);
                }
                else
                {
                    // Example: progress at 1,000,000 with a maximal pre-trigger of 50,000 catches
                    // the queue up to 950,000, so that span stays buffered; derived classes
                    // receive the same value through HandleProgressForTriggeredInstrument.
                    long catchupTo = triggerHandlerProgress - maxPreTrigger;
                    triggeredDataQueue.CatchUp(catchupTo);
                    HandleProgressForTriggeredInstrument(catchupTo);
                }
            }
        }

        /// <summary>
        /// Called on the consumer task with the catch-up time of a triggered queue that had data
        /// but no due interval.
        /// </summary>
        protected virtual void HandleProgressForTriggeredInstrument(long progress) { }

        /// <summary>
        /// Find the next start interval.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="minimalProgress"></param>
        private void TimerTriggerInterval(TriggerIntervalHandler trigger, long minimalProgress)
        {
            // A null result means no start trigger has been found yet at this progress.
            WorkingInterval foundTrigger = trigger.FindTrigger(minimalProgress);
            if (foundTrigger != null)
            {
                // With a timer stop, the window is rebuilt from the trigger time: a TriggerStart
                // of 20,000 and a stop time of 5,000,000 put the stop at 25,000. With an event
                // stop, the stop handler is reset instead.
                if (triggerSetups.First().StopTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Timer)
                {
                    recorderStartTime = foundTrigger.TriggerStart;
                    recorderStopTime  = foundTrigger.TriggerStart + triggerSetups.First().StopTriggerConfiguration.StopTime / 1000;
                }
                else
                {
                    TriggerIntervalHandlerStop?.Reset();
                }

                waitForStopTrigger = true;
                HandleStartTrigger(foundTrigger);
                waitForStartTrigger = false;
            }
        }

        /// <summary>
        /// Find the next stop interval.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="minimalProgress"></param>
        private void TimerTriggerIntervalStop(TriggerIntervalHandler trigger, long minimalProgress)
        {
            // A found stop ends the recording. Afterwards a start trigger is awaited again, unless
            // the start mode is Timer, so another event start can begin a new recording.
            WorkingInterval foundTrigger = trigger.FindTrigger(minimalProgress);
            if (foundTrigger != null)
            {
                ID.UniqueName.EndsWith("Recorder");
                waitForStopTrigger = false;
                HandleStopTrigger(foundTrigger);
                if (triggerSetups.First().StartTriggerConfiguration.GetTriggerMode() != EnTriggerMode.Timer)
                    waitForStartTrigger = true;
            }
        }

        public ResultTuple StartDataProcessing(bool startQueue, StartDataProcessingEventArgs args)
        {
            triggerSetups?.ForEach(x => x?.DebugPrint());
            IsDataAcquisitionCanceled = false;
            // Init runs only after the derived start succeeds, and always with timestamp 0, so
            // progress and the recorder window begin at zero.
            ResultTuple result = DoStartDataProcessing(args);
            if (result.IsOK())
            {
                // Recorder instruments always accept queued packets, whatever the caller passed.
                if (ID.UniqueName.EndsWith("Recorder"))
                    startQueue = true;
                Init(startQueue, 0);
                wasTaskQueueStarted = startQueue;
            }
            // The running flag follows the result even on failure, so SuspendDataProcessing stays
            // a no-op after a failed start.
            isDataProcessingRunning = result.IsOK();
            isDataProcessingSuspended = false;

            return result;
        }

        public ResultTuple StopDataProcessing(bool miniRecordingFinished)
        {
            ID.UniqueName.EndsWith("Recorder");
            // The derived stop runs first, then both tasks are stopped and awaited, and only then
            // is progress reset under the lock.
            ResultTuple result = DoStopDataProcessing(miniRecordingFinished);
            StopConsumerTask();
            lock (lockAdvanceMinimalProgress)
            {
                progressHandler.ResetProgressTimestamps();
                Interlocked.Exchange(ref minimalProgressGlobal, 0);
                ID.UniqueName.EndsWith("Recorder");
            }
            
            // The finished flags of the streams are cleared so that
            // InstrumentFinishedInAnalyzerMode starts fresh on the next run.
            progressHandler.ResetStreamsFinished();

            return result;
        }

        /// <summary>
        /// Indicates whether the instrument has no more data to process in analyzer mode.
        /// </summary>
        /// <returns></returns>
        public bool InstrumentFinishedInAnalyzerMode()
        {
            // && binds tighter than ||, so the result is true when no stream sends progress at
            // all, or when StreamsFinished is true and the continuous queue is empty.
            if (!progressHandler.DoesAnyStreamSendProgress() || progressHandler.StreamsFinished() && ContinuousWorkItems.Count == 0)
                return true;

            return false;
        }

        public ResultTuple SuspendDataProcessing()
        {
            ResultTuple result = ResultTuple.CreateOkTuple();
            // A suspend before a successful start returns OK and changes nothing.
            if (isDataProcessingRunning)
            {
                ID.UniqueName.EndsWith("Recorder");
                result = DoSuspendDataProcessing();
                StopConsumerTask();
                isDataProcessingSuspended = true;
            }
            return result;
        }

        private void StopConsumerTask()
        {
            // Clearing the flag and completing the queue makes both loops exit, and a Take that
            // would wait for more data throws instead of blocking.
            consumeWorkRunning = false;
            ContinuousWorkItems?.CompleteAdding();

            try
            {
                // thread waits for data which are not to come and crashes
                if (consumerTask != null && !consumerTask.IsCompleted)
                {
                    // Task.Wait rethrows an exception from a loop as AggregateException, which is
                    // traced, not passed on. An exception from the consumer wait skips the wait
                    // for the trigger task.
                    consumerTask.Wait();
                }
                startStopTriggerTask?.Wait();
            }
            catch (AggregateException e)
            {
                Trace.TraceError(
                    "Task was probably ended because an exception was thrown, possibly in an instrument's DoContinuousWork(): " +
                    e.Message);
            }
        }

        public ResultTuple ResumeDataProcessing(long currentTimeStampInNanoSeconds)
        {
            var result = ResultTuple.CreateOkTuple();
            // Only a suspended instrument resumes. Init runs with the saved queue setting and the
            // resume time, so progress restarts at that time rather than at zero.
            if (isDataProcessingSuspended)
            {
                ID.UniqueName.EndsWith("Recorder");
                Init(wasTaskQueueStarted, currentTimeStampInNanoSeconds);
                result = DoResumeDataProcessing(currentTimeStampInNanoSeconds);
                if (result.IsOK())
                {
                    isDataProcessingSuspended = false;
                }
            }
            return result; // and don't suspend if resume wasn't OK
        }

        /// <summary>
        /// ContinuousWorkItems is shared thread-safe BlockingCollection that stores the continuous data to be processed in separate thread.
        /// </summary>
        protected BlockingCollection<DataEventArgs> ContinuousWorkItems { get; private set; }

        /// <summary>
        /// Needed by some instrument, that are not triggered by itself.
        /// </summary>
        /// <param name="dataEventArgs"></param>
        public void OnEvtData(DataEventArgs dataEventArgs)
        {
            // Packets that arrive before Init enables adding, or after a cancel, are dropped here.
            if (!IsAddToDataQueueAllowed)
            {
                return;
            }
            // Without trigger setups, every packet is continuous work.
            if (triggerSetups == null)
            {
                ContinuousWorkItems.Add(dataEventArgs);
            }
            else
            {
                // Each setup routes the packet on its own: triggered streams go to the queue of
                // the same index in list 1 or 2 according to the add flags, and continuous streams
                // go to ContinuousWorkItems. A packet is therefore queued once for each setup that
                // reports it as continuous.
                for (int i = 0; i < triggerSetups.Count; i++)
                {
                    if (triggerSetups[i].TriggerConfig1.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        bool add1, add2;
                        if (triggerSetups[i].IsTriggeredStreamID(dataEventArgs.StreamID, out add1, out add2))
                        {
                            if (add1)
                                triggeredDataQueues1?[i].AddData(dataEventArgs.StreamID, dataEventArgs);
                        }
                    }
                    if (triggerSetups[i].TriggerConfig2.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        bool add1, add2;
                        if (triggerSetups[i].IsTriggeredStreamID(dataEventArgs.StreamID, out add1, out add2))
                        {
                            if (add2)
                                triggeredDataQueues2?[i].AddData(dataEventArgs.StreamID, dataEventArgs);
                        }
                    }
                    // if we are removing data queues we need to know we are not
                    // here also these datapackets could be catched up for the recording to have complete data
                    if (triggerSetups[i].IsContinuousStream(dataEventArgs.StreamID) &&
                        !ContinuousWorkItems.IsAddingCompleted)
                    {
                        ContinuousWorkItems.Add(dataEventArgs);
                    }
                }
            }
        }

        public void OnEvtStopPacket(StopPacketEventsArgs stopPacketEventsArgs)
        {
            // Stop packets bypass the IsAddToDataQueueAllowed gate and the trigger routing; the
            // consumer loop chooses between triggered and continuous handling.
            ContinuousWorkItems.Add(stopPacketEventsArgs);
        }

        /// <summary>
        /// Needed by some instrument, that are not triggered by event data, and still want to use SpikeTimestamps (e.g. SpikeDetector)
        /// </summary>
        /// <param name="spikeTimestampsEventArgs"></param>
        public void OnEvtSpikeTimestamps(SpikeTimestampsEventArgs spikeTimestampsEventArgs)
        {
            // Uses the same per-setup routing as OnEvtData, applied to spike timestamp packets.
            if (!IsAddToDataQueueAllowed)
            {
                return;
            }
            if (triggerSetups == null)
            {
                ContinuousWorkItems.Add(spikeTimestampsEventArgs);
            }
            else
            {
                for (int i = 0; i < triggerSetups.Count; i++)
                {
                    if (triggerSetups[i].TriggerConfig1.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        bool add1, add2;
                        if (triggerSetups[i].IsTriggeredStreamID(spikeTimestampsEventArgs.StreamID, out add1, out add2))
                        {
                            if (add1)
                                triggeredDataQueues1?[i].AddData(spikeTimestampsEventArgs.StreamID, spikeTimestampsEventArgs);
                        }
                    }
                    if (triggerSetups[i].TriggerConfig2.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        bool add1, add2;
                        if (triggerSetups[i].IsTriggeredStreamID(spikeTimestampsEventArgs.StreamID, out add1, out add2))
                        {
                            if (add2)
                                triggeredDataQueues2?[i].AddData(spikeTimestampsEventArgs.StreamID, spikeTimestampsEventArgs);
                        }
                    }
                    // if we are removing data queues we need to know we are not
                    // here also these datapackets could be catched up for the recording to have complete data
                    if (triggerSetups[i].IsContinuousStream(spikeTimestampsEventArgs.StreamID) &&
                        !ContinuousWorkItems.IsAddingCompleted)
                    {
                        ContinuousWorkItems.Add(spikeTimestampsEventArgs);
                    }
                }
            }
        }

        public void OnEvtTimestamps(EventTimestampsEventArgs eventTimestampsEventArgs)
        {
            // This packet kind, like segments, sweeps and averages below, is always queued as
            // continuous work when adding is allowed, whatever the trigger setups.
            if (IsAddToDataQueueAllowed)
                ContinuousWorkItems.Add(eventTimestampsEventArgs);
        }

        public void OnEvtDataSegment(DataSegmentEventArgs dataSegmentEventArgs)
        {
            if (IsAddToDataQueueAllowed)
                ContinuousWorkItems.Add(dataSegmentEventArgs);
        }

        public void OnEvtDataSweeps(DataSweepsEventArgs dataSweepsEventArgs)
        {
            if (IsAddToDataQueueAllowed)
                ContinuousWorkItems.Add(dataSweepsEventArgs);
        }

        public void OnEvtDataAverage(DataAverageEventArgs dataAverageEventArgs)
        {
            if (IsAddToDataQueueAllowed)
                ContinuousWorkItems.Add(dataAverageEventArgs);
        }

        public void OnEvtTriggerEvent(TriggerEventArgs args)
        {
            if (triggerSetups == null)
                return;
            // The lock serializes calls from several threads into the interval handlers.
            lock (syncLockEvents)
            {
                for (int i = 0; i < triggerSetups.Count; i++)
                {
                    // A matching event is added to handler i of list 1 and/or list 2 by the add
                    // flags. The check repeats for TriggerConfig2, so an event that matches under
                    // both configurations is added under each.
                    if (triggerSetups[i].TriggerConfig1.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        bool add1, add2;
                        if (triggerSetups[i].IsTrigger(args.StreamID, args.EventID, out add1, out add2))
                        {
                            if (add1)
                            {
                                TriggerIntervalHandlers1[i].AddTriggerEvent(args.Timestamp, args.GuidFromEventInfo);
                            }
                            if (add2)
                            {
                                TriggerIntervalHandlers2[i].AddTriggerEvent(args.Timestamp, args.GuidFromEventInfo);
                            }
                        }
                    }
                    if (triggerSetups[i].TriggerConfig2.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        bool add1, add2;
                        if (triggerSetups[i].IsTrigger(args.StreamID, args.EventID, out add1, out add2))
                        {
                            if (add1)
                            {
                                TriggerIntervalHandlers1[i].AddTriggerEvent(args.Timestamp, args.GuidFromEventInfo);
                            }
                            if (add2)
                            {
                                TriggerIntervalHandlers2[i].AddTriggerEvent(args.Timestamp, args.GuidFromEventInfo);
                            }
                        }
                    }
                    // Recording start and stop events go to the single start and stop handlers
                    // that the trigger loop polls.
                    if (triggerSetups[i].StartTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        if (triggerSetups[i].IsStartTriggerStreamID(args.StreamID, args.EventID))
                        {
                            TriggerIntervalHandlerStart.AddTriggerEvent(args.Timestamp, args.GuidFromEventInfo);
                        }
                    }
                    if (triggerSetups[i].StopTriggerConfiguration.GetTriggerMode() == EnTriggerMode.Event)
                    {
                        if (triggerSetups[i].IsStopTriggerStreamID(args.StreamID, args.EventID))
                        {
                            TriggerIntervalHandlerStop.AddTriggerEvent(args.Timestamp, args.GuidFromEventInfo);
                        }
                    }
                }
            }
        }

        public void OnEvtFirstData(ProgressEventArgs progressEventArgs)
        {
            HandleEvtFirstData(progressEventArgs);
        }

        protected virtual void HandleEvtFirstData(ProgressEventArgs progressEventArgs)
        {
        }

        /// <summary>
        /// Needed for analysing progress of individual streams in triggered processing - and giving progress values to ContinuousWorkItems in separate thread.
        /// </summary>
        /// <param name="progressEventArgs"></param>
        public void OnEvtProgress(ProgressEventArgs progressEventArgs)
        {
            // The progress handler is updated before the derived hook, and the trigger loop reads
            // the new value on its next pass.
            progressHandler.SetProgress(progressEventArgs);
            HandleEvtProgress(progressEventArgs);
        }

        protected virtual void HandleEvtProgress(ProgressEventArgs progressEventArgs)
        {
        }

        public void OnEvtExplorerXAxisPosition(ExplorerXAxisPositionEventArgs evtExplorerXAxisPosition)
        {
            HandleEvtExplorerXAxisPosition(evtExplorerXAxisPosition);
        }

        protected virtual void HandleEvtExplorerXAxisPosition(ExplorerXAxisPositionEventArgs evtExplorerXAxisPosition)
        {

        }

        public virtual void HandleTriggerInPortStreamSettingsChanged(StreamSettingsChangedEventArgs args, EnStreamSettingsChangedAction changedAction, out bool notifyOutPorts, bool isFromDeserialize, DeviceID deviceID)
        {
            // By default, a change to a trigger in port's settings is not passed on to out ports.
            notifyOutPorts = false;
        }

        public virtual void HandleDataAcquisitionCanceled(DataOutPort.EnCancelReason cancelReason)
        {
            // Adding is turned off before the drain, so the gated OnEvt handlers stop refilling
            // the queue while TryTake empties it.
            IsDataAcquisitionCanceled = true;

            IsAddToDataQueueAllowed = false;
            while (ContinuousWorkItems.Count > 0)
            {
                ContinuousWorkItems.TryTake(out var item);
            }
        }

        /// <summary>
        /// Indicates whether Task queue is empty and there is nothing to process.
        /// </summary>
        /// <returns></returns>
        public bool IsDataQueueEmpty()
        {
            // Reads the collection created by the latest Init.
            return ContinuousWorkItems.Count == 0;
        }
        #endregion

        #region Virtual Public Methods
        // right now off-line instruments don't handle this
        public void HandleAddedDataInPortConnection(StreamSettings inPortStreamSettings)
        {

        }

        /// <summary>
        /// Empty, so removing a connection changes no state here.
        /// </summary>
        public void HandleRemovedDataInPortConnection(StreamSettings streamSettings)
        {
        }

        #endregion

        #region Explorer part
        /// <summary>
        /// The explorer entry points only forward to the virtual handlers on the caller's thread,
        /// without touching the queues or tasks.
        /// </summary>
        public void OnEvtExplorerData(DataEventArgs dataEventArgs)
        {
            HandleExplorerDataPacket(dataEventArgs);
        }

        public void OnEvtExplorerStarted(long startTime)
        {
            HandleExplorerStarted(startTime);
        }

        public void OnEvtExplorerFinished()
        {
            HandleExplorerFinished();
        }

        protected virtual void HandleExplorerStarted(long startTime)
        {
        }

        protected virtual void HandleExplorerFinished()
        {
        }

        protected virtual void HandleExplorerDataPacket(DataEventArgs dataEventArgs)
        {
            // i.e. Recording subscriber
        }

        protected DataProcessingInstrument()
        {
        }

        /// <summary>
        /// With the default false, Init sets both recorder times to -1, so the timer start and stop
        /// checks never fire.
        /// </summary>
        protected virtual bool IsRecorderEnabled()
        {
            // subscriber will override this method 
            return false;
        }

        #endregion


    }
}
