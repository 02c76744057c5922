using System.Collections.Generic;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// The headers of a raw data file, read without keeping the file open.
    /// </summary>
    public class InfoFile
    {
        public InfoFile(FileHeader fileHdr, Dictionary<int, RecordingHeader> recordingHdr)
        {
            FileHdr = fileHdr;
            RecordingHdr = recordingHdr;
        }

        public FileHeader FileHdr { get; }

        public Dictionary<int, RecordingHeader> RecordingHdr { get; }
    }
}
