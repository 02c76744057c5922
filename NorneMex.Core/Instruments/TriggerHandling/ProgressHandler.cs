/*
 * Tracks three things for each stream: its last reported progress timestamp, whether it has
 * finished, and whether it reports progress at all. AddStream and RemoveStream keep the three
 * dictionaries in step. GetMinimalProgress and StreamsFinished summarize all streams, so a caller
 * can tell how far every progress-sending stream has got and whether all are done. The reset
 * methods clear timestamps or finished flags and keep the streams registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorneMex.Core.Ports;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Instruments.TriggerHandling
{
    public class ProgressHandler
    {
        /// <summary>
        /// Holds the latest TimestampTo received for each stream, which starts at 0 when the stream
        /// is added.
        /// </summary>
        private readonly Dictionary<StreamID, long> progressDictionary;

        private readonly Dictionary<StreamID, bool> streamFinished;
        /// <summary>
        /// True for streams whose progress must be left out of the minimum.
        /// </summary>
        private readonly Dictionary<StreamID, bool> doesNotSendProgress;
        /// <summary>
        /// Lock object shared by every method that takes a lock.
        /// </summary>
        private readonly object syncLock;

        public ProgressHandler()
        {
            progressDictionary = new Dictionary<StreamID, long>();
            streamFinished = new Dictionary<StreamID, bool>();
            doesNotSendProgress = new Dictionary<StreamID, bool>();
            syncLock = new object();
        }

        /// <summary>
        /// A stream that is already registered is ignored, so its progress, finished flag and
        /// progress setting stay as they were.
        /// </summary>
        public void AddStream(StreamSettings streamSettings)
        {
            if (!StreamIsInDictionary(streamSettings.StreamID))
            {
                progressDictionary.Add(streamSettings.StreamID, 0);
                streamFinished.Add(streamSettings.StreamID, false);
                doesNotSendProgress.Add(streamSettings.StreamID, streamSettings.DoesNotSendProgress);
            }
        }

        public void RemoveStream(StreamID streamID)
        {
            if (StreamIsInDictionary(streamID))
            {
                progressDictionary.Remove(streamID);
                streamFinished.Remove(streamID);
                doesNotSendProgress.Remove(streamID);
            }
        }

        /// <summary>
        /// Changes whether the stream counts in GetMinimalProgress and leaves its stored timestamp
        /// untouched.
        /// </summary>
        public void UpdateDoesNotSendProgress(StreamID streamID, bool doesNotSend)
        {
            doesNotSendProgress[streamID] = doesNotSend;
        }

        /// <summary>
        /// Membership is tested against the keys of the progress dictionary only, comparing each
        /// key with Equals.
        /// </summary>
        private bool StreamIsInDictionary(StreamID streamID)
        {
            return progressDictionary.Keys.Any(id => id.Equals(streamID));
        }

        /// <summary>
        /// Updates for streams that were never added, or that were already removed, are dropped.
        /// </summary>
        public void SetProgress(ProgressEventArgs progressEventArgs)
        {
            lock (syncLock)
            {
                if (StreamIsInDictionary(progressEventArgs.StreamID))
                {
                    // The new value overwrites the old one rather than keeping the larger, so an
                    // update with a smaller TimestampTo moves the stream's progress back.
                    progressDictionary[progressEventArgs.StreamID] = progressEventArgs.TimestampTo;
                }
            }
        }

        public void SetStreamFinished(StreamID streamID)
        {
            lock (syncLock)
            {
                var streamsToFinish = streamFinished.Keys.Where(id => id.Equals(streamID)).ToList();
                // The flag is set only when exactly one key matches, so an unknown stream changes
                // nothing.
                if (streamsToFinish.Count == 1)
                {
                    streamFinished[streamsToFinish.First()] = true;
                }
            }
        }

        public bool IsStreamFinished(StreamID streamID)
        {
            lock (syncLock)
            {
                var streamsToFinish = streamFinished.Keys.Where(id => id.Equals(streamID)).ToList();
                if (streamsToFinish.Count == 1)
                {
                    return streamFinished[streamsToFinish.First()];
                }
            }
            // Unknown streams read as not finished.
            return false;
        }

        /// <summary>
        /// Returns true when at least one registered stream sends progress, and false when no
        /// streams are registered.
        /// </summary>
        public bool DoesAnyStreamSendProgress()
        {
            return doesNotSendProgress.Any(dnsp => !dnsp.Value);
        }

        /// <summary>
        /// Returns the smallest timestamp among the streams that send progress. For example, A at
        /// 500 and B at 300 with B not sending gives 500. With no streams, or with none that send,
        /// it returns 0.
        /// </summary>
        public long GetMinimalProgress()
        {
            long minOfAllProgresses = long.MaxValue;
            lock (syncLock)
            {
                if (progressDictionary.Count > 0)
                {
                    //select all that do send progress
                    var dict = progressDictionary.Where(pair => !doesNotSendProgress[pair.Key]).ToDictionary(item => item.Key, item => item.Value);
                    if (dict.Count > 0)
                    {
                        var min = dict.Values.Min();
                        if (min < minOfAllProgresses)
                            minOfAllProgresses = min;
                    }
                    else
                    {
                        System.Diagnostics.Trace.TraceWarning(
                        "GetMinimalProgress called with no valid stream, progress keeps being 0");
                    }
                }
            }
            // long.MaxValue means no minimum was found, and it is mapped to 0.
            if (minOfAllProgresses == long.MaxValue)
                minOfAllProgresses = 0;
            return minOfAllProgresses;
        }

        public void ResetProgressTimestamps()
        {
            ResetProgressTimestamps(0);
        }

        /// <summary>
        /// Sets every registered stream's timestamp to the given value and keeps the streams and
        /// their flags.
        /// </summary>
        public void ResetProgressTimestamps(long currentTimeStampInMicroSeconds)
        {
            lock (syncLock)
            {
                // The keys are copied first so that the dictionary is not written to while its own
                // key collection is being enumerated.
                foreach (var streamID in progressDictionary.Keys.ToList())
                {
                    progressDictionary[streamID] = currentTimeStampInMicroSeconds;
                }
            }
        }

        public void ResetStreamsFinished()
        {
            lock (syncLock)
            {
                foreach (var streamID in streamFinished.Keys.ToArray())
                {
                    streamFinished[streamID] = false;
                }
            }
        }

        public bool StreamsFinished()
        {
            lock (syncLock)
            {
                // All returns true on an empty set, so with no streams registered this reports
                // that all streams are finished.
                return streamFinished.Values.All(finished => finished);
            }
        }
    }
}
