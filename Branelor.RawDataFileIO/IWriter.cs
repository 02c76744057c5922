using System;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// Writes recordings into a raw data file opened by the writer.
    /// </summary>
    public interface IWriter
    {
        void WriteRecordingHdr(RecordingHeader recordingHeader);

        void WriteAnalog<T>(Guid stream, int channel, long timeStamp, T[] data) where T : struct;

        void FinishRecording(long duration);

        void Close();
    }
}
