using System;
using System.Collections.Generic;
using System.Threading;


namespace Branelor.DataStream
{
    /// <summary>
    /// Threadsafe queue. Data added to the queue is dispatched into a callback (dispatch thread)
    /// </summary>
    public class DataQueue<T>
    {
        /// <summary>
        /// Delegate for passing data from the queue to the callback
        /// </summary>
        /// <param name="sender">Object that invokes the callback</param>
        /// <param name="data">Data that are passed to the callback</param>
        public delegate void DataEventHandler(object sender, T data);

        /// <summary>
        /// Event that is invoked for each data that are in the queue (data are removed from queue)
        /// </summary>
        public event DataEventHandler EvtData;

        /// <summary>
        /// Event that is invoked periodically
        /// </summary>
        public event DataQueueWatchdogEventHandler EvtWatchdog;

        /// <summary>
        /// Event that is invoked when the DataQueue is started or stopped
        /// </summary>
        public event DataQueueStateEventHandler EvtState;


        private Queue<T> dataQueue = new Queue<T>();

        private volatile bool finish;
        private volatile bool halt;

        private Thread dispatchThread;

        private Timer watchdogTimer;
        private long watchdogTimerOffset = 10 * 1000; // 10ms

        /// <summary>
        /// Name of this DataQueue instance that appears on the log watchdog messages
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Period of watchdog event in microseconds
        /// </summary>
        public long WatchdogTick
        {
            get;
            set;
        }

        /// <summary>
        /// Runs true if the thread that dispatches the data queue is running
        /// </summary>
        public bool Running
        {
            get;
            private set;
        }


        /// <summary>
        /// Constructs DataQueue
        /// </summary>
        public DataQueue()
        {
            Name = "Branelor.DataQueue";
            WatchdogTick = 1000 * 1000; // 1s
        }

        /// <summary>
        /// Starts thread that dispatches the DataQueue
        /// </summary>
        public void Start()
        {
            if (!Running)
            {
                finish = false;
                halt = false;
                Running = true;

                dataQueue.Clear();

                watchdogTimeStamp = watchdogTimerOffset;
                watchdogTimer = new Timer(WatchdogTimerCondition);
                watchdogTimer.Change((long)(watchdogTimerOffset / 1000.0), (long)(WatchdogTick / 1000.0));

                dispatchThread = new Thread(DispatchThreadStartCondition);
                dispatchThread.Name = Name;
                dispatchThread.Start();
            }
        }

        private void DispatchThreadStartCondition()
        {
            if (EvtState != null)
            {
                EvtState(this, new DataQueueState(0, enDataQueueState.Started));
            }

            int count = 0;

            while (!halt)
            {
                lock (dataQueue)
                {
                    count = dataQueue.Count;
                }

                if (count > 0)
                {
                    T data;
                    lock (dataQueue)
                    {
                        data = dataQueue.Dequeue();
                    }

                    if (EvtData != null)
                    {
                        EvtData(this, data);
                    }
                }
                else
                {
                    Thread.Sleep(25);

                    if (finish && dataQueue.Count == 0) // last chance after all data in queue are processed (also those added while sleeping)
                    {
                        halt = true;
                    }
                }
            }

            lock (dataQueue)
            {
                dataQueue.Clear();
            }

            watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
            watchdogTimer.Dispose();
            watchdogTimer = null;

            if (EvtState != null)
            {
                EvtState(this, new DataQueueState(0, enDataQueueState.Finished));
            }
            Running = false;
        }

        long watchdogTimeStamp = 0;

        private void WatchdogTimerCondition(object state)
        {
            if (EvtWatchdog != null)
            {
                EvtWatchdog(this, new DataQueueWatchdog(Name, watchdogTimeStamp, dataQueue.Count));

                watchdogTimeStamp += WatchdogTick;
            }
        }

        /// <summary>
        /// Stops thread that dispatches the DataQueue (willfully)
        /// </summary>
        public void Break()
        {
            halt = true;
        }

        /// <summary>
        /// Clears all data in the DataQueue
        /// </summary>
        public void Clear()
        {
            lock (dataQueue)
            {
                dataQueue.Clear();
            }
        }

        /// <summary>
        /// Stops thread that dispatches the DataQueue after all data that are already in the queue have been dispatched
        /// </summary>
        public void Finish()
        {
            finish = true;
            if (dispatchThread != null)
            {
                dispatchThread.Join();
                dispatchThread = null;
            }
        }

        /// <summary>
        /// Adds data to the DataQueue
        /// </summary>
        /// <param name="data">Data that shell be dispatched</param>
        public void Add(T data)
        {
            lock (dataQueue)
            {
                dataQueue.Enqueue(data);
            }
        }
    }

    /// <summary>
    /// Represents the state of a DataQueue
    /// </summary>
    public class DataQueueState : EventArgs
    {
        /// <summary>
        /// Timestamp of state change
        /// </summary>
        public long TimeStamp
        {
            get;
            private set;
        }

        /// <summary>
        /// State of the DataQueue
        /// </summary>
        public enDataQueueState State
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructs DataQueueState
        /// </summary>
        /// <param name="timeStamp">Time stamp of state change</param>
        /// <param name="state">State flag</param>
        public DataQueueState(long timeStamp, enDataQueueState state)
        {
            TimeStamp = timeStamp;
            State = state;
        }
    }

    /// <summary>
    /// Reports watchdog information about ta DataQueue
    /// </summary>
    public class DataQueueWatchdog : EventArgs
    {
        /// <summary>
        /// Name of the DataQueue for which watchdog information are provided
        /// </summary>
        public string DataQueueName
        {
            get;
            private set;
        }

        /// <summary>
        /// Timestamp of watchdog time
        /// </summary>
        public long TimeStamp
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of elements currently in the DataQueue (number of states)
        /// </summary>
        public long DataQueueSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructs DataQueueWatchdog
        /// </summary>
        /// <param name="dataQueueName">Name of the DataQueue</param>
        /// <param name="timeStamp">Timestamp of watchdog time</param>
        /// <param name="dataQueueSize">Number of states currently in the DataQueue</param>
        public DataQueueWatchdog(string dataQueueName, long timeStamp, long dataQueueSize)
        {
            DataQueueName = dataQueueName;
            TimeStamp = timeStamp;
            DataQueueSize = dataQueueSize;
        }
    }

    /// <summary>
    /// Delegate for reporting the state of a DataQueue
    /// </summary>
    /// <param name="sender">DataQueue that reports its state</param>
    /// <param name="state">State of the DataQueue</param>
    public delegate void DataQueueStateEventHandler(object sender, DataQueueState state);

    /// <summary>
    /// Delegate for reporting watchdog information of a DataQueue
    /// </summary>
    /// <param name="sender">DataQueue that reports the watchdog information</param>
    /// <param name="watchdog">Watchdog information</param>
    public delegate void DataQueueWatchdogEventHandler(object sender, DataQueueWatchdog watchdog);
}
