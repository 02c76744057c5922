/*
 * Declares the reading side of the raw data file API. FileOpen loads a file and fills FileHdr,
 * RecordingHdr and Recordings; data are then fetched in one of two ways. Sequential reads need a
 * SetReaderPosition call first, which picks the recording and the starting block for a stream or
 * entity. Each ReadNext* call then returns one data block and moves on; in Reader it returns null
 * after the last block. The Get* methods take the recording as an argument and return everything
 * within a µs range. In Reader they do not touch the sequential position, so both styles can be
 * mixed on one open file.
 */
using System;
using System.Collections.Generic;
using Branelor.DataStream;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// Reads the recordings of a data file: headers, and the data of each stream entity (channel, frame,
    /// segment, average, event, time stamp) one after the other (ReadNext*, from SetReaderPosition on)
    /// or by time range (Get*). Times are µs.
    /// </summary>
    public interface IRawDataReader
    {
        FileHeader FileHdr { get; }

        Dictionary<int, RecordingHeader> RecordingHdr { get; }

        /// <summary>
        /// Recording numbers are the keys of RecordingHdr, so each entry can be used directly to
        /// look up its header; in Reader a new list is built on each access.
        /// </summary>
        List<int> Recordings { get; }

        void FileOpen(string fileName);

        void FileClose();

        /// <summary>
        /// Reads only the headers of the named file; Reader uses a separate instance for this, so
        /// the file already open here and its reader positions are left as they are.
        /// </summary>
        InfoFile GetFileInfo(string fileName);

        bool SetReaderPosition(int recording, Guid stream);

        bool SetReaderPosition(int recording, Guid stream, int id);

        bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp);

        /// <summary>
        /// True only when every listed channel could be positioned; in Reader all channels are
        /// positioned even if one fails, and an empty list gives true.
        /// </summary>
        bool SetReaderPosition(int recording, Guid stream, List<int> channelIDs, long timeStamp);

        bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp, bool forward);

        bool SetReaderPosition(int recording, Guid stream, long timeStamp);

        /// <summary>
        /// In Reader typeSize is ignored by every ReadNext* and Read* method, because the file
        /// itself records the sample type.
        /// </summary>
        DataChunk<T> ReadNextAnalog<T>(Guid stream, int id, int typeSize) where T : struct;

        DataChunk<T> ReadNextAnalogForTheSameID<T>(Guid stream, int id, int typeSize) where T : struct;

        DataChunk<T> ReadNextFrame<T>(Guid stream, int id, int typeSize) where T : struct;

        DataEvent<T> ReadNextEvent<T>(Guid stream, int eventID, int typeSize) where T : struct;

        DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int typeSize) where T : struct;

        DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int unit, int typeSize) where T : struct;

        /// <summary>
        /// numberOfSegments is an upper bound; read backwards, these are the blocks just before the
        /// reader position, which is then left at the first of them.
        /// </summary>
        List<DataSegment<T>> ReadSegments<T>(Guid stream, int segmentID, int typeSize, int numberOfSegments, bool forward) where T : struct;

        DataAverage<T> ReadNextAverage<T>(Guid stream, int averageID, int typeSize) where T : struct;

        List<DataAverage<T>> ReadAverages<T>(Guid stream, int averageID, int typeSize, int numberOfSegments, bool forward) where T : struct;

        DataTimeStamp ReadNextTimeStamp(Guid stream, int timeStampID);

        List<DataEvent<T>> GetEvents<T>(int recording, Guid stream, int eventID) where T : struct;

        /// <summary>
        /// dispatchTo shortens the range only when stopAtDispatchTo is set and it is earlier than
        /// to.
        /// </summary>
        List<DataEvent<int>> GetDataEvents(int recording, Guid stream, int eventID, long from, long to, long dispatchTo, bool stopAtDispatchTo);

        TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID);

        TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID, long from, long to);

        Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID) where T : struct;

        Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID, long from, long to) where T : struct;

        RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID) where T : struct;

        RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID, long from, long to) where T : struct;

        Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID, int frameChannelIndex) where T : struct;

        Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID, int frameChannelIndex, long from, long to) where T : struct;

        DataTimeStamp GetDataTimeStamp(int recording, Guid stream, int timeStampID, long from, long to, long dispatchTo, bool stopAtDispatchTo);

        (bool, List<DataSegment<int>>) GetDataSegment(int recording, Guid stream, int segmentID, long from, long to, long dispatchTo,
            bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits);

        (bool, List<DataAverage<int>>) GetDataAverage(int recording, Guid stream, int segmentID, long from, long to, long dispatchTo,
            bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits);
    }
}
