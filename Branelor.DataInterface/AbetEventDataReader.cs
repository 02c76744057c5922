/*
 * Wraps a raw data file reader and adds one digital event stream for each event name found in an
 * Abet event file, so callers read both through one IRawDataReader. FileOpen opens the inner
 * reader and builds each Abet stream with a single channel and event entity. It registers each
 * stream in recording 0's header and loads each stream's event tuples, which may be shifted by a
 * correction taken from start and stop trigger streams. GetDataEvents, ReadNextEvent and GetEvents
 * answer Abet stream guids from these in-memory lists. Most other members forward to the inner
 * reader unchanged. FileOpen must run before any read, because the inner reader and the maps are
 * null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CampdenDataHandling;
using Branelor.DataStream;
using Branelor.MeaConfigurations;
using Branelor.RawDataFileIO;
using NorneMex.Core.Instruments.TriggerHandling;
using NorneMex.Core.Streams;
using static NorneMex.Core.Streams.ChannelStateMap;
using Tuple = System.Tuple;

namespace Branelor.DataInterface
{
  public class AbetEventDataReader : IRawDataReader
  {
    /// <summary>
    /// Inner reader created in FileOpen; forwarded calls and the trigger lookup go through it, so
    /// it is null until FileOpen runs.
    /// </summary>
    private Reader rawDataReader;

    public List<DataEvent<int>> GetDataEvents(int recording, Guid stream, int eventID, long from, long to, long dispatchTo, bool stopAtDispatchTo)
    {
      // Abet streams are filtered from the full list GetEvents builds, keeping time stamps in the
      // half-open range [from, end); other streams go to the inner reader with all arguments
      // unchanged.
      if (mapEventIdToChannelId.ContainsKey(stream))
      {
        // Example: from 0, to 100, dispatchTo 60: with stopAtDispatchTo the end is 60 and an event
        // at 60 is dropped; without it the end is 100.
        long end = stopAtDispatchTo ? Math.Min(to, dispatchTo) : to;
        return GetEvents<int>(recording, stream, eventID).Where(dataEvent => dataEvent.TimeStamp >= from && dataEvent.TimeStamp < end).ToList();
      }

      return rawDataReader.GetDataEvents(recording, stream, eventID, from, to, dispatchTo, stopAtDispatchTo);
    }

    private readonly string abetEventFilePath;

    /// <summary>
    /// Outer keys are the Abet stream guids and serve as the test for whether a call is answered
    /// locally; each inner map goes from event entity id to channel id.
    /// </summary>
    private Dictionary<Guid, Dictionary<int, int>> mapEventIdToChannelId;
    /// <summary>
    /// Per Abet stream, the event tuples loaded from the Abet file, in the order
    /// GetAllEventsForMarkerIndex returns them.
    /// </summary>
    private Dictionary<Guid, List<Tuple<long, long>>> allAbetEvents;
    /// <summary>
    /// Per Abet stream, the index of the next tuple ReadNextEvent returns; it is set to zero only
    /// in FileOpen, and the SetReaderPosition overloads do not touch it.
    /// </summary>
    private Dictionary<Guid, int> currentReadingIndices;


    public FileHeader FileHdr { get; private set; }
    public Dictionary<int, RecordingHeader> RecordingHdr { get; private set; }

    /// <summary>
    /// Builds a new list on each call; throws if FileOpen has not yet set RecordingHdr.
    /// </summary>
    public List<int> Recordings => new List<int>(RecordingHdr.Keys);

    private readonly Guid startTriggerGuid;
    private readonly Guid stopTriggerGuid;

    // Start and Stop triggers might be empty (e.g. if Micromed is used)
    public AbetEventDataReader(string abetEventFilePath,
      Guid startTriggerGuid, Guid stopTriggerGuid)
    {
      // The trigger guids are only read by TryExtractTimeCorrection during FileOpen.
      this.abetEventFilePath = abetEventFilePath;
      this.startTriggerGuid = startTriggerGuid;
      this.stopTriggerGuid = stopTriggerGuid;
    }

    public void FileOpen(string fileName)
    {
      rawDataReader = new Reader();
      rawDataReader.FileOpen(fileName);

      // RecordingHdr[0] is later extended with the Abet streams, which needs a recording with key
      // 0.
      FileHdr = rawDataReader.FileHdr;
      RecordingHdr = rawDataReader.RecordingHdr;

      AbetFileHandling abetFileHandler = new AbetFileHandling(abetEventFilePath);

      // 1. this projects indices to event names
      List<string> abetEventNames = abetFileHandler.GetCampdenEventNames();

      // 2. create a data stream list
      List<StreamSettings> listOfStreams = new List<StreamSettings>();
      // Must exist before GenerateStreamSettings runs, since that adds an entry per stream.
      mapEventIdToChannelId = new Dictionary<Guid, Dictionary<int, int>>();

      // The counter is the marker index: it picks the stream guid here and the event list in step
      // 3, so both loops must walk the names in the same order.
      int i = 0;
      foreach (string abetEventName in abetEventNames)
      {
        StreamSettings newStreamSettings = GenerateStreamSettings(i, abetEventName);
        listOfStreams.Add(newStreamSettings);
        i++;
      }

      foreach (StreamSettings streamSettings in listOfStreams)
      {
        GenerateFileHeaderInfo(streamSettings);
      }

      // 3. get all Abet events
      allAbetEvents = new Dictionary<Guid, List<Tuple<long, long>>>();

      // Runs after the header is set and before the events are loaded, so a correction set on the
      // handler is in place for every GetAllEventsForMarkerIndex call.
      bool shiftTimeStamps = TryExtractTimeCorrection(abetFileHandler);

      i = 0;
      foreach (StreamSettings streamSettings in listOfStreams)
      {
        allAbetEvents[streamSettings.StreamID.Guid] = new List<Tuple<long, long>>();
        allAbetEvents[streamSettings.StreamID.Guid] = abetFileHandler.GetAllEventsForMarkerIndex(i, shiftTimeStamps);
        i++;
      }

      // 4. reset the reader
      currentReadingIndices = new Dictionary<Guid, int>();
      foreach (StreamSettings streamSettings in listOfStreams)
      {
        currentReadingIndices[streamSettings.StreamID.Guid] = 0;
      }
    }



    /// <summary>
    /// Correction is on only when both trigger guids are non-empty and both streams in recording 0
    /// are digital and yield a first event. The duration passed to the handler is stop minus start:
    /// for example, start 1000 and stop 5000 give 4000. Returns whether correction is on.
    /// </summary>
    private bool TryExtractTimeCorrection(AbetFileHandling abetFileHandler)
    {
      long triggerStartTimeStamp = -1;
      long triggerStopTimeStamp = -1;
      if (startTriggerGuid != Guid.Empty && stopTriggerGuid != Guid.Empty)
      {
        foreach (KeyValuePair<Guid, InfoStreamEvent> eventStream in RecordingHdr[0].EventStreams.ToList())
        {
          if (eventStream.Value != null)
          {
            if (eventStream.Value.DataSubType == enEventSubType.Digital &&
                eventStream.Key == startTriggerGuid)
            {
              triggerStartTimeStamp = GetTimeStampOfFirstEvent(eventStream);
            }

            if (eventStream.Value.DataSubType == enEventSubType.Digital &&
                eventStream.Key == stopTriggerGuid)
            {
              triggerStopTimeStamp = GetTimeStampOfFirstEvent(eventStream);
            }
          }
        }
      }

      // -1 is the not-found value from the initial values and from GetTimeStampOfFirstEvent, so a
      // missing trigger turns correction off.
      if (triggerStartTimeStamp != -1 && triggerStopTimeStamp != -1)
      {
        long timeCorrection = triggerStopTimeStamp - triggerStartTimeStamp;
        abetFileHandler.SetCorrectionDuration(timeCorrection);
        return true;
      }

      return false; // deactivates correction
    }

    private long GetTimeStampOfFirstEvent(KeyValuePair<Guid, InfoStreamEvent> e)
    {
      // Rewinds the inner reader on this stream in recording 0, then scans its entity ids in order
      // and returns the time stamp of the first event of the first id that has any, or -1 if none
      // do.
      rawDataReader.SetReaderPosition(0, e.Key);
      int[] ids = e.Value.Entities.GetIDs().ToArray();
      foreach (var id in ids)
      {
        List<DataEvent<int>> dataEvents = rawDataReader.GetEvents<int>(0, e.Key, id);
        if (dataEvents.Count > 0)
        {
          return dataEvents[0].TimeStamp;
        }
      }

      return -1;
    }

    /// <summary>
    /// Registers the stream, its event entities from group 0, and a size of 1 in recording 0's
    /// header.
    /// </summary>
    private void GenerateFileHeaderInfo(StreamSettings streamSettings)
    {
      //generate stream
      RecordingHdr[0].AddEventStream(streamSettings.StreamID.Guid,
        streamSettings.InfoStream.SourceStream,
        ((InfoStreamEvent) streamSettings.InfoStream).DataSubType,
        streamSettings.InfoStream.Label);
      //generate stream event
      foreach (InfoEvent infoevent in ((InfoStreamEvent) streamSettings.InfoStream).Entities.GetItems(0))
      {
        RecordingHdr[0].AddEventStreamEntity(streamSettings.StreamID.Guid, infoevent);
      }

      //use size 1 - an abet event does not have any length
      RecordingHdr[0].SetSize(streamSettings.StreamID.Guid, 0, 1);
    }

    /// <summary>
    /// Each active channel of the stream's channel map becomes one event entity labelled with the
    /// event name; entity ids count up from 0 and are recorded against the channel id.
    /// </summary>
    private StreamSettings GenerateStreamSettings(int index, string abetEventName)
    {
      // This call also creates the stream's entry in mapEventIdToChannelId, which the Add below
      // relies on.
      StreamSettings newStreamSettings = this.GetDigitalEventStreamSettings(index, abetEventName);

      if (newStreamSettings.ChannelStateMap != null && newStreamSettings.MeaLayout != null)
      {
        int eventId = 0;
        foreach (KeyValuePair<int, EnChannelState> channel in newStreamSettings.ChannelStateMap.ChannelIDs)
        {
          if (channel.Value == EnChannelState.Active)
          {
            InfoEvent infoEvent = new InfoEvent
            {
              Label = abetEventName,
              ID = eventId,
              GroupID = 0
            };
            infoEvent.SourceChannels[channel.Key] = new InfoChannel
            {
              ID = channel.Key,
              Label = "AbetEvent",
            };
            ((InfoStreamEvent) newStreamSettings.InfoStream).Entities.Add(infoEvent);

            // fill abet event id to linear layout id map
            mapEventIdToChannelId[newStreamSettings.InfoStream.Stream].Add(eventId, channel.Key);

            eventId++;
          }
        }
      }

      return newStreamSettings;
    }

    private StreamSettings GetDigitalEventStreamSettings(int index, string name)
    {
      StreamSettings settings = new StreamSettings(EnStreamType.EventStream, EnStreamSpecificType.AbetEvent, "Digital Events", false);
      // This guid identifies the stream everywhere: header, event map, event lists and reading
      // indices.
      Guid streamGuid = AbetGuidManager.GetGuidForAbetChannel(index);
      settings.InfoStream = new InfoStreamEvent
      {
        Label = name,
        Stream = streamGuid,
        SourceStream = Guid.Empty,
        StreamType = enStreamType.DigitalEvent
      };
      settings.StreamID.Guid = streamGuid;
      ((InfoStreamEvent) settings.InfoStream).DataSubType = enEventSubType.Digital;

      // Dictionary.Add throws if two indices yield the same guid, so the guids must differ per
      // index.
      mapEventIdToChannelId.Add(settings.InfoStream.Stream, new Dictionary<int, int>());


      // A single hardware id 0 serves as both lists, giving a one-channel map and a one-channel
      // linear layout.
      List<int> hwIds = new List<int> {0};
      settings.ChannelStateMap = new ChannelStateMap();
      settings.ChannelStateMap.GenerateMapFromHwIDs(hwIds, hwIds);

      settings.MeaLayout = MeaLayout.GetStandardValidLinearLayout(hwIds, "Abet", "Single", 1);

      return settings;
    }

    /// <summary>
    /// Closes only the inner reader; the Abet lists and maps stay in memory until the next FileOpen
    /// replaces them.
    /// </summary>
    public void FileClose()
    {
      rawDataReader.FileClose();
    }

    public InfoFile GetFileInfo(string fileName)
    {
      return rawDataReader.GetFileInfo(fileName);
    }

    public bool SetReaderPosition(int recording, Guid stream, int id)
    {
      return rawDataReader.SetReaderPosition(recording, stream, id);
    }

    public bool SetReaderPosition(int recording, Guid stream)
    {
      return rawDataReader.SetReaderPosition(recording, stream);
    }

    public bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp)
    {
      return rawDataReader.SetReaderPosition(recording, stream, id, timeStamp);
    }

    public bool SetReaderPosition(int recording, Guid stream, List<int> channelIDs, long timeStamp)
    {
      return rawDataReader.SetReaderPosition(recording, stream, channelIDs, timeStamp);
    }

    public bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp, bool forward)
    {
      return rawDataReader.SetReaderPosition(recording, stream, id, timeStamp);
    }

    public bool SetReaderPosition(int recording, Guid stream, long timeStamp)
    {
      return rawDataReader.SetReaderPosition(recording, stream, timeStamp);
    }

    /// <summary>
    /// Analog, frame, segment, average and time stamp reads go straight to the inner reader for
    /// every stream, Abet guids included.
    /// </summary>
    public DataChunk<T> ReadNextAnalog<T>(Guid stream, int id, int typeSize) where T : struct
    {
      return rawDataReader.ReadNextAnalog<T>(stream, id, typeSize);
    }

    public DataChunk<T> ReadNextAnalogForTheSameID<T>(Guid stream, int id, int typeSize) where T : struct
    {
      return rawDataReader.ReadNextAnalogForTheSameID<T>(stream, id, typeSize);
    }

    public DataChunk<T> ReadNextFrame<T>(Guid stream, int id, int typeSize) where T : struct
    {
      return rawDataReader.ReadNextFrame<T>(stream, id, typeSize);
    }

    public DataEvent<T> ReadNextEvent<T>(Guid stream, int eventID, int typeSize) where T : struct
    {
      // For an Abet stream, returns the tuple at the stream's cursor and advances it, flagging the
      // last one; typeSize is not used. Example: with 3 events the reads return indices 0, 1 and
      // 2, the third marked last, and a fourth read returns null.
      if (mapEventIdToChannelId.ContainsKey(stream))
      {
        int index = currentReadingIndices[stream];
        if (index >= allAbetEvents[stream].Count)
        {
          return null;
        }
        Tuple<long, long> currentEvent = allAbetEvents[stream][index];
        currentReadingIndices[stream]++;
        bool isLast = index == allAbetEvents[stream].Count - 1;
        return CreateDataEvent<T>(eventID, currentEvent, isLast);
      }

      return rawDataReader.ReadNextEvent<T>(stream, eventID, typeSize);
    }

    /// <summary>
    /// Events are always built as DataEvent&lt;int&gt;, with Item1 and Item2 passed in that order
    /// and a null final argument. The as cast gives that object when T is int and null for any
    /// other T.
    /// </summary>
    private DataEvent<T> CreateDataEvent<T>(int id, Tuple<long, long> currentEvent, bool last) where T : struct
    {
      return new DataEvent<int>(id, currentEvent.Item1, currentEvent.Item2, last, null) as DataEvent<T>;
    }

    public DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int typeSize) where T : struct
    {
      return rawDataReader.ReadNextSegment<T>(stream, segmentID, typeSize);
    }

    public DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int unit, int typeSize) where T : struct
    {
      return rawDataReader.ReadNextSegment<T>(stream, segmentID, unit, typeSize);
    }

    public List<DataSegment<T>> ReadSegments<T>(Guid stream, int segmentID, int typeSize, int numberOfSegments,
      bool forward) where T : struct
    {
      return rawDataReader.ReadSegments<T>(stream, segmentID, typeSize, numberOfSegments, forward);
    }

    public DataAverage<T> ReadNextAverage<T>(Guid stream, int averageID, int typeSize) where T : struct
    {
      return rawDataReader.ReadNextAverage<T>(stream, averageID, typeSize);
    }

    public List<DataAverage<T>> ReadAverages<T>(Guid stream, int averageID, int typeSize, int numberOfSegments,
      bool forward) where T : struct
    {
      return rawDataReader.ReadAverages<T>(stream, averageID, typeSize, numberOfSegments, forward);
    }

    public DataTimeStamp ReadNextTimeStamp(Guid stream, int timeStampID)
    {
      return rawDataReader.ReadNextTimeStamp(stream, timeStampID);
    }

    public List<DataEvent<T>> GetEvents<T>(int recording, Guid stream, int eventID) where T : struct
    {
      // For an Abet stream, builds a fresh list of every loaded event, all carrying the given
      // eventID and only the final one flagged last; it neither reads nor moves the ReadNextEvent
      // cursor.
      if (mapEventIdToChannelId.ContainsKey(stream))
      {
        List<DataEvent<T>> dataEvent = new List<DataEvent<T>>();
        int i = 0;
        int c = allAbetEvents[stream].Count;
        foreach (Tuple<long, long> currentEvent in allAbetEvents[stream])
        {
          bool isLast = i == c - 1;
          dataEvent.Add(CreateDataEvent<T>(eventID, currentEvent, isLast));
          i++;
        }

        return dataEvent;
      }

      return rawDataReader.GetEvents<T>(recording, stream, eventID);
    }

    public TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID)
    {
      return rawDataReader.GetTimeStamps(recording, stream, timeStampID);
    }

    public TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID, long from, long to)
    {
      return rawDataReader.GetTimeStamps(recording, stream, timeStampID, from, to);
    }

    public Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID) where T : struct
    {
      return rawDataReader.GetChannelData<T>(recording, stream, channelID);
    }

    public Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID, long from, long to)
      where T : struct
    {
      return rawDataReader.GetChannelData<T>(recording, stream, channelID, from, to);
    }

    public RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID) where T : struct
    {
      return rawDataReader.GetFrameData<T>(recording, stream, frameID);
    }

    public RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID, long from, long to)
      where T : struct
    {
      return rawDataReader.GetFrameData<T>(recording, stream, frameID, from, to);
    }

    public Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID, int frameChannelIndex)
      where T : struct
    {
      return rawDataReader.GetFrameChannelData<T>(recording, stream, frameID, frameChannelIndex);
    }

    public Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID, int frameChannelIndex,
      long from, long to) where T : struct
    {
      return rawDataReader.GetFrameChannelData<T>(recording, stream, frameID, frameChannelIndex, from, to);
    }

    public DataTimeStamp GetDataTimeStamp(int recording, Guid stream, int timeStampID, long from, long to,
      long dispatchTo, bool stopAtDispatchTo)
    {
      return rawDataReader.GetDataTimeStamp(recording, stream, timeStampID, from, to, dispatchTo, stopAtDispatchTo);
    }

    public (bool, List<DataSegment<int>>) GetDataSegment(int recording, Guid stream, int segmentID, long from, long to,
      long dispatchTo, bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits)
    {
      return rawDataReader.GetDataSegment(recording, stream, segmentID, from, to, dispatchTo, stopAtDispatchTo,
        out segmentWithTimestampLargerThanToExits);
    }

    public (bool, List<DataAverage<int>>) GetDataAverage(int recording, Guid stream, int segmentID, long from, long to,
      long dispatchTo, bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits)
    {
      segmentWithTimestampLargerThanToExits = false;
      return (true, null);
    }
  }
}
