/*
 * Extends the shared settings-file record with the source program, an optional duration in
 * microseconds and event-file details, and builds a display string for the duration. The Duration
 * getter uses CmosMeaDuration unless it still holds the -1 marker set in the constructor.
 * Otherwise it falls back to the recorder start and stop times from the base class. ResetStreamIDs
 * clears every stream availability and selection flag together with the stream ID collection, so
 * the flags and the IDs stay consistent.
 */
using System;
using Branelor.DataInterface;


namespace DataManagerMain
{
    public class DataManagerSettingsFileInfo : SettingsFileInfo
    {
        public FileSource.Type FileSourceProgram { get; set; }
        public long CmosMeaDuration { get; set; }

        public string AbetEventFilePath { get; set; }

        public bool HasAbetEvents { get; set; }

        public override string Duration
        {
            get
            {
                string strDuration;
                // A value of -1 means no duration was given. Otherwise the microseconds are shown
                // as seconds, so 2500000 becomes "2.5 s".
                if (CmosMeaDuration != -1)
                {
                    Decimal durationInSeconds = (Decimal)CmosMeaDuration / 1000000;
                    strDuration = string.Format("{0} s", durationInSeconds);
                }
                else
                {
                    TimeSpan zero = new TimeSpan(0);
                    // Only a positive span is formatted. Equal or reversed timestamps give "N/A".
                    // A span of 1 h 2 min 3 s shows as 01:02:03.
                    if (TimeRecorderStop - TimeRecorderStart > zero)
                    {
                        TimeSpan measureTime = TimeRecorderStop - TimeRecorderStart;
                        strDuration = string.Format("{0:00}:{1:00}:{2:00}",
                                                    measureTime.Hours,
                                                    measureTime.Minutes,
                                                    measureTime.Seconds);
                    }
                    else
                    {
                        strDuration = "N/A";
                    }
                }

                return strDuration;
            }
        }

        public DataManagerSettingsFileInfo(string settingsFileExtension, string rawDataFileExtension) : base(settingsFileExtension, rawDataFileExtension)
        {            
            // Starts as unknown, so Duration falls back to the recorder timestamps until a real
            // value is assigned.
            CmosMeaDuration = -1;
        }

        public void ResetStreamIDs()
        {
            HasElectrodeRawData = false;
            IsElectrodeRawDataSelected = false;

            HasAnalogRawData = false;
            IsAnalogRawDataSelected = false;

            HasDigitalRawData = false;
            IsDigitalRawDataSelected = false;

            HasSweeps = false;
            HasAverages = false;
            IsSweepsSelected = false;

            HasTriggerEvents = false;
            IsTriggerEventsSelected = false;

            StreamIDs.Clear();
        }
    }
}
