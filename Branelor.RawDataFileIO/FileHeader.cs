using System;

namespace Branelor.RawDataFileIO
{
    /// <summary>
    /// Header of a raw data file: where, when and by which program it was written.
    /// </summary>
    public class FileHeader
    {
        public int CheckSum { get; set; }

        public string Comment { get; set; }

        public DateTime Date { get; set; }

        public long DateTicks { get; set; }

        public string FileType { get; set; }

        public int FileVersion { get; set; }

        public Guid Guid { get; set; }

        /// <summary>
        /// The magic string the file was written with (Writer.Magic).
        /// </summary>
        public string Magic { get; set; }

        public string MeaName { get; set; }

        /// <summary>
        /// The MEA layout ID.
        /// </summary>
        public string MeaLayout { get; set; }

        public string ProgramName { get; set; }

        public string ProgramVersion { get; set; }
    }
}
