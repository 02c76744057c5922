/*
 * Holds file-level metadata and moves it to and from attributes of an HDF5 file: two format
 * numbers, a program name and version, and a creation time. Write adds six attributes. Read takes
 * back five of them: it skips the Date text and rebuilds the time from DateTicks alone. Copy moves
 * only the program and time fields and leaves FileVersion at whatever the target already held.
 */
using System;
using System.Linq;

using Branelor.Hdf5.FileIO;
using Branelor.DataStream;



namespace Branelor.Hdf5.FileIO
{
    public class FileMeta
    {
        /// <summary>
        /// Written as the FileID attribute. It is separate from FileVersion, which defaults to 2
        /// and is written as FileMetaVersion.
        /// </summary>
        private int fileVersion = 1;           // File format version
        private int _FileVersion;
        public int FileVersion
        {
            get { return _FileVersion; }
            set { _FileVersion = value; }
        }

        private long _DateTime;
        public long DateTimeTicks
        {
            get { return _DateTime; }
            set { _DateTime = value; }
        }
        /// <summary>
        /// Computed from the tick count, so a DateTimeTicks of 0 gives DateTime.MinValue.
        /// </summary>
        public DateTime Date
        {
            get { return new DateTime(DateTimeTicks); }
            set { DateTimeTicks = value.Ticks; }
        }

        private string _ProgramName;
        public string ProgramName
        {
            get { return _ProgramName; }
            set { _ProgramName = value; }
        }

        private string _ProgramVersion;
        public string ProgramVersion
        {
            get { return _ProgramVersion; }
            set { _ProgramVersion = value; }
        }

        public FileMeta()
        {
            FileVersion = 2;
            ProgramName = "";
            ProgramVersion = "";
            DateTimeTicks = 0;
        }


        //
        // copy the identical content from source
        //
        public void Copy(FileMeta source)
        {
            ProgramName = source.ProgramName;
            ProgramVersion = source.ProgramVersion;
            DateTimeTicks = source.DateTimeTicks;
        }

        //
        // write the data to the given hdf5 file
        //
        public void Write(Hdf5File file)
        {
            file.Attributes.Add<Int32>("FileID", fileVersion);

            Hdf5Attribute attrib;
            attrib = file.Attributes.Add<Int32>("FileMetaVersion", FileVersion);
            file.Attributes.Add<String>("ProgramName", ProgramName);
            file.Attributes.Add<String>("ProgramVersion", ProgramVersion);
            // ToString without a culture uses the current culture, so this text can differ between
            // machines; Read ignores it and uses DateTicks.
            file.Attributes.Add<String>("Date", Date.ToString());
            file.Attributes.Add<Int64>("DateTicks", DateTimeTicks);
        }
        //
        // read the data from the given hdf5 file
        //
        public void Read(Hdf5File file)
        {
            // A missing attribute or a wrong cast in any of these reads ends in one generic
            // exception. Fields assigned before the failing read keep their new values.
            try
            {
                int fileId = (int)file.Attributes["FileID"].Value;
                FileVersion = (int)file.Attributes["FileMetaVersion"].Value;
                ProgramName = (string)file.Attributes["ProgramName"].Value;
                ProgramVersion = (string)file.Attributes["ProgramVersion"].Value;
                DateTimeTicks = (long)file.Attributes["DateTicks"].Value;
            }
            catch (Exception)
            {
                throw new Exception("Could not find all required Meta elements in file.");
            }
        }

    }
}
