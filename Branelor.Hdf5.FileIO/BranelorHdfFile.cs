using System;
using System.Collections.Generic;

using System.IO;

using HDF.PInvoke;
using Branelor.DataStream;




/*
 File Structure:
      BRANELOR.H5                                   : Non Hierarchical root H5D DataSet
         attributes                            : defining within the file the material stored
      /FileMeta                                : !ROOT GROUP            
      /LabBook                                 : H5G GROUP
         attributes                            : file info
      /Acquisition                             : H5G GROUP containing original generic acquisition information
         /DataSource                           : H5G GROUP containing Data Source Information
         /SensorData                           : H5G GROUP containing Sensors Data
            /<guid1>                           : MEA layout
            /<guid2>                           : ImagePoints layout
         /ChannelData
            /<guid1>
            /<guid2>
         /EventData
            <guid1>
            <guid2>
         /SpikeData
            <guid1>
            <guid2>
         /SegmentData
            <guid1>
            <guid2>
         /TimeValueData
            <guid1>
            <guid2>
      /CustomData                              : H5G GROUP containing additional custom data
         /<guid1>
         /<guid2>
*/
namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// Holds the file's meta, lab book, acquisition streams and custom groups. IsOpen reports
    /// whether the file is connected.
    /// </summary>
    public class BranelorHdfFile
    {
        private bool _IsOpen;
        private FileMeta _Meta;
        private LabBook _LabBook;
        private Acquisition _Acquisition;
        private Dictionary<Guid, Hdf5.FileIO.Hdf5Group> _CustomData;
        private Hdf5.FileIO.Identifier _FileID;

        //
        // flag if file is connected and open
        //
        public bool IsOpen
        {
            get { return _IsOpen; }
            internal set { _IsOpen = value; }
        }
        //
        // hold the file info, located in root like anm branelor general file
        //
        public FileMeta Meta
        {
            get { return _Meta; }
            internal set { _Meta = value; }
        }
        //
        // hold unit meta info 
        //
        public LabBook LabBook
        {
            get { return _LabBook; }
            internal set { _LabBook = value; }
        }
        //
        // hold acquistion data
        //
        public Acquisition Acquisition
        {
            get { return _Acquisition; }
            internal set { _Acquisition = value; }
        }
        //
        // hold additional custon type data, it is organized in groups
        public Dictionary<Guid, Hdf5.FileIO.Hdf5Group> CustomData
        {
            get { return _CustomData; }
            internal set { _CustomData = value; }
        }

        //
        // Constructor
        //
        public BranelorHdfFile()
        {
            IsOpen = false;
            Meta = new Branelor.Hdf5.FileIO.FileMeta();
            LabBook = new Branelor.Hdf5.FileIO.LabBook();
            Acquisition = new Branelor.Hdf5.FileIO.Acquisition();
            // Everything starts empty and non-null, so Close works on a file that was never
            // opened. Its loops then do nothing.
            CustomData = new Dictionary<Guid, Hdf5Group>();
        }

        //
        // The global active file id;
        //
        public Hdf5.FileIO.Identifier FileID
        {
            get { return _FileID; }
            internal set { _FileID = value; }
        }

        //
        // close all streams and connections
        //
        public void Close()
        {

            // flag the file as closed
            IsOpen = false;

            // clean up sensor stuff
            foreach (Guid Id in Acquisition.SensorData.Keys)
            {
                // Sensor IO is nested two levels deep, first by cell reference and then by stream
                // reference. Only the innermost objects get closed.
                foreach (int CellRef in Acquisition.SensorData[Id].DataIO.Keys)
                {
                    foreach (int StreamRef in Acquisition.SensorData[Id].DataIO[CellRef].Keys)
                    {
                        Acquisition.SensorData[Id].DataIO[CellRef][StreamRef].Close();
                    }
                }
            }
            // Clear must come after the loop, because changing a dictionary inside a foreach over
            // it throws InvalidOperationException.
            Acquisition.SensorData.Clear();

            // clean up channel stuff
            foreach (Guid StreamId in Acquisition.ChannelData.Keys)
            {
                // Channel IO holds one object per cell reference.
                foreach (int CellRef in Acquisition.ChannelData[StreamId].DataIO.Keys)
                {
                    Acquisition.ChannelData[StreamId].DataIO[CellRef].Close();
                }
            }
            Acquisition.ChannelData.Clear();


            // clean up event stuff
            foreach (Guid StreamId in Acquisition.EventData.Keys)
            {
                // Event, time-value and spike streams each own a single DataIO.
                Acquisition.EventData[StreamId].DataIO.Close();
            }
            Acquisition.EventData.Clear();

            // clean up Time Data
            foreach (Guid StreamId in Acquisition.TimeValueData.Keys)
            {
                Acquisition.TimeValueData[StreamId].DataIO.Close();
            }
            Acquisition.TimeValueData.Clear();

            // clean up Spike Data
            foreach (Guid StreamId in Acquisition.SpikeData.Keys)
            {
                Acquisition.SpikeData[StreamId].DataIO.Close();
            }
            Acquisition.SpikeData.Clear();

            // clean up Segment Data
            foreach (Guid StreamId in Acquisition.SegmentData.Keys)
            {
                // Segment IO is a dictionary too. Only its values are needed for closing.
                foreach (DataIOSegment io in Acquisition.SegmentData[StreamId].DataIO.Values)
                {
                    io.Close();
                }
            }
            Acquisition.SegmentData.Clear();

            //clean up Custom Data
            CustomData.Clear();
        }
    }

}
