using System;
using System.Linq;

using System.Globalization;

using Branelor.DataStream;




namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Recording-level attributes stored on an HDF5 group.
    /// </summary>
    public class DataSourceMeta
    {
        private int _Version;   // Version of the DataSourceMeta layout

        public int Version
        {
            get { return _Version; }
            set { _Version = value; }
        }


        // added by Branelor Hdf5 Lib

        private long _DateTicks;  // Date & Time of the DataSource start recording or creating
        public long DateTicks
        {
            get { return _DateTicks; }
            set { _DateTicks = value; }
        }
        public DateTime Date
        {
            // A DateTicks of 0 gives DateTime.MinValue.
            get { return new DateTime(DateTicks); }
            set { DateTicks = value.Ticks; }
        }

        //
        //added by branelor hdf5 lib, we add these optionally to support the regions on a data set
        //

        private long _From;
        public long From
        {
            get { return _From; }
            set { _From = value; }
        }
        //
        private long _To;
        public long To
        {
            get { return _To; }
            set { _To = value; }
        }



        //
        // constructor
        public DataSourceMeta()
        {
            DateTicks = 0;
            // -1 is the value of From and To when no region is given.
            From = -1;
            To = -1;

        }


        //
        // write the data to the given hdf5 file
        //
        public void Write(Hdf5Group group)
        {
            Hdf5Attribute attrib;

            attrib = group.Attributes.Add<Int32>("DataSourceVer", Version);

            // The date is written twice. Read restores it only from DateTicks; the
            // invariant-culture string is there for other readers.
            attrib = group.Attributes.Add<String>("Date", Date.ToString(CultureInfo.InvariantCulture));
            attrib = group.Attributes.Add<Int64>("DateTicks", DateTicks);

            attrib = group.Attributes.Add<Int64>("From", From);
            attrib = group.Attributes.Add<Int64>("To", To);
        }
        //
        // read the data from the given hdf5 file
        //
        public void Read(Hdf5Group group)
        {
            // The casts require the attributes to hold Int32 and Int64, as Write stored them.
            Version = (int)group.Attributes["DataSourceVer"].Value;

            DateTicks = (long)group.Attributes["DateTicks"].Value;

            From = (long)group.Attributes["From"].Value;
            To = (long)group.Attributes["To"].Value;

        }


    }
}
