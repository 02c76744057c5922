/*
 * Replays recorded sensor frames and channel data from an opened file by raising events, paced
 * either by a one-shot timer or run flat out on a worker task. Open must succeed first, because
 * Replay and DispatchAsync both walk the file's acquisition dictionaries. advance moves every
 * stream's readers forward, and read then takes one block per stream, raises the matching event
 * and returns the block's span in microseconds, or -1 when the data ends. The timer path uses that
 * span, minus the time spent reading, to schedule its next callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Branelor.DataStream;


namespace Branelor.Hdf5.FileIO
{
    public class Replayer
    {
        public BranelorHdfFile File => m_reader.File;

        public class FrameDataEventArgs
        {
            public FrameDataEventArgs(Guid stream, long timeStamp, Dictionary<int, DataBlock<short>> dataPacket) {
                Stream = stream; TimeStamp = timeStamp; DataPacket = dataPacket;
            }

            public Guid Stream { get; private set; }
            public long TimeStamp { get; private set; }
            public Dictionary<int, DataBlock<short>> DataPacket { get; private set; }
        }

        public class ChannelDataEventArgs<T> where T : struct
        {
            public ChannelDataEventArgs(Guid stream, long timeStamp, RawDataPacket<T> dataPacket) {
                Stream = stream; TimeStamp = timeStamp; DataPacket = dataPacket;
            }

            public Guid Stream { get; private set; }
            public long TimeStamp { get; private set; }
            public RawDataPacket<T> DataPacket { get; private set; }
        }


        /// <summary>
        /// Raised once per sensor stream on each read, with that stream's blocks keyed by DataIO
        /// index; both events fire on a thread-pool thread.
        /// </summary>
        public event Action<FrameDataEventArgs> EvtFrameData;

        /// <summary>
        /// Raised once for each channel dataset that still yields data on a read.
        /// </summary>
        public event Action<ChannelDataEventArgs<int>> EvtChannelData;

        private Timer m_timer;
        private CancellationToken m_ct;
        private bool m_loop;

        private Stopwatch m_stopwatch = new Stopwatch();

        private List<Guid> m_streams = new List<Guid>();

        private Reader m_reader = new Reader();

        /// <summary>
        /// Selects which dataset inside each sensor DataIO is advanced and read; nothing here
        /// changes it.
        /// </summary>
        private int m_setID = 1;


        public Replayer() { }


        public bool Open(string fileName) {
            return m_reader.Open(fileName);
        }


        public void Close() {  m_reader.Close();  }


        /// <summary>
        /// Returns at once, and replay goes on in timer callbacks until the token is cancelled or,
        /// with loop false, the data runs out.
        /// </summary>
        public void Replay(CancellationToken cancellationToken, bool loop = true) {
            m_streams.Clear();
            m_streams.AddRange(m_reader.File.Acquisition.SensorData.Keys);
            m_streams.AddRange(m_reader.File.Acquisition.ChannelData.Keys);

            m_loop = loop;
            m_ct = cancellationToken;

            advance(m_streams);

            m_timer = new Timer(dispatchCallback);
            // A due time of 0 with an infinite period fires a single callback now, and each
            // callback then sets its own next due time.
            m_timer.Change(0, Timeout.Infinite);
        }
        

        private void dispatchCallback(object state)
        {
            // Cancellation is checked only here, so a read already under way still finishes and
            // raises its events.
            if (m_ct.IsCancellationRequested)  {  m_timer.Dispose();  return;  }

            m_stopwatch.Reset();
            m_stopwatch.Start();

            var nextFrameTimeUs = read(m_streams);

            m_stopwatch.Stop();

            if (nextFrameTimeUs == -1) {
                if (m_loop) {
                    advance(m_streams);
                    // At the end of the data the readers are advanced again, and the next pass
                    // starts after a 90 ms pause.
                    m_timer.Change(90,  Timeout.Infinite);
                }
                else {
                    m_timer.Dispose();
                }
                return;
            }

            var currFrameTimeMs = m_stopwatch.ElapsedMilliseconds;
            // Converts the span to milliseconds. For example, a 40000 µs span becomes 40 ms; after
            // a 7 ms read the next callback waits 33 ms, and after a 45 ms read it fires at once.
            nextFrameTimeUs /= 1000;

            if(currFrameTimeMs < nextFrameTimeUs) {
                m_timer.Change(nextFrameTimeUs - currFrameTimeMs,  Timeout.Infinite);
            }
            else {
                m_timer.Change(0,  Timeout.Infinite);
            }
        }



        /// <summary>
        /// Runs the same read loop with no pacing on a pool thread; the token also cancels the task
        /// if it hasn't started yet.
        /// </summary>
        public async Task DispatchAsync(List<Guid> streams, CancellationToken cancellationToken, IProgress<int> progressHandler)
        {
            Action dispatchAction =  () => { dispatchCallback( streams, cancellationToken, progressHandler); };
            await Task.Run(dispatchAction, cancellationToken);
        }


        // no timer dependent
        private void dispatchCallback(List<Guid> streams, CancellationToken cancellationToken, IProgress<int> progressHandler)
        {
            advance(streams);

            long nextFrameTimeUs = -1;
            // Stops on cancellation or when read reports -1.
            do {
                nextFrameTimeUs = read(streams);
            } while(!cancellationToken.IsCancellationRequested && nextFrameTimeUs != -1);
        }


        private void advance(List<Guid> streams)
        {
            foreach(Guid id in streams)
            {
                if(File.Acquisition.SensorData.ContainsKey(id))
                {
                    foreach(int idx in File.Acquisition.SensorData[id].DataIO.Keys)
                    {
                        // Sensor streams advance only the m_setID dataset of each index; channel
                        // streams advance each DataIO directly.
                        File.Acquisition.SensorData[id].DataIO[idx][m_setID].MoveNext();
                    }
                }

                if(!File.Acquisition.ChannelData.ContainsKey(id))
                {
                    continue;
                }

                foreach(int idx in File.Acquisition.ChannelData[id].DataIO.Keys)
                {
                    File.Acquisition.ChannelData[id].DataIO[idx].MoveNext();
                }
            }
        }


        private long read(List<Guid> streams)
        {
            long nextFrameTimeUs = -1;
            long timeStamp       = -1;
            foreach(Guid guid in streams)
            {
                if(File.Acquisition.SensorData.ContainsKey(guid))
                {
                    var dataBlockDict = new Dictionary<int, DataBlock<short>>();

                    foreach(int idx in File.Acquisition.SensorData[guid].DataIO.Keys)
                    {
                        var raw = File.Acquisition.SensorData[guid].DataIO[idx][m_setID].Read<short>();
                        // A single exhausted sensor index ends the whole read: no event is raised
                        // for this stream or for any stream after it.
                        if(raw == null) return -1;  // is end of file

                        timeStamp = raw.Meta.From;
                        // This value is overwritten for every index, so the last sensor block read
                        // sets the returned span.
                        nextFrameTimeUs = raw.Meta.To - raw.Meta.From;

                        dataBlockDict.Add(idx, raw);
                    }
                    EvtFrameData?.Invoke(new FrameDataEventArgs(guid, timeStamp, dataBlockDict));
                }

                if(File.Acquisition.ChannelData.ContainsKey(guid))
                {
                    foreach(DataIOChannels dataIO in File.Acquisition.ChannelData[guid].DataIO.Values)
                    {
                        var raw = dataIO.ReadEntityDataChunk<int>();
                        // Because finished datasets are skipped, a channel-only replay returns -1
                        // only after every channel dataset yields null.
                        if(raw == null) continue;  // this dataset is replayed completely

                        timeStamp = dataIO.From;
                        // Once a span is set, later channel datasets keep it, but a later sensor
                        // block would still overwrite it.
                        if(nextFrameTimeUs == -1) nextFrameTimeUs = dataIO.To - dataIO.From;  // frames keep their own pace

                        var chunks = new Dictionary<int, DataChunk<int>>();
                        foreach(KeyValuePair<int, int[]> channel in raw)
                        {
                            // Every channel is stamped with its dataset's start time.
                            chunks.Add(channel.Key, new DataChunk<int>(channel.Key, timeStamp, true, channel.Value));
                        }
                        EvtChannelData?.Invoke(new ChannelDataEventArgs<int>(guid, timeStamp, new RawDataPacket<int>(dataIO.From, dataIO.To, chunks)));
                    }
                }
            }

            return nextFrameTimeUs;
        }
    }
}
