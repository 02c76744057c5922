/*
 * Presents one DataManagerSettingsFileInfo to the UI as bindable properties. Most getters read
 * straight through to the wrapped info. Others turn its flags into Visibility values, its sample
 * rates into Hz or kHz text, and its channel counts into "selected/total" text. Still others turn
 * its error type, times and device into display strings. The Is...Selected, SelectedArrayIndex and
 * MeaLayout setters write straight back into the wrapped info. None of the properties raise
 * OnChanged, so bindings see changes only when they read again. The constructor is protected, so
 * only derived classes create instances.
 */
using System;
using System.ComponentModel;
using System.Windows;

using Branelor.DataInterface;
using Branelor.MeaConfigurations;
using DataManagerMain.MVVM;

namespace DataManagerMain.Persistence
{
    public class SettingsFileInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// Stores info without checking it. Every property below reads or writes through it, so it
        /// must not be null when any of them is used.
        /// </summary>
        protected SettingsFileInfoViewModel( DataManagerSettingsFileInfo info )
        {
            this.SettingsFileInfo = info;
        }

        /// <summary>
        /// The setter is protected, so only this class and derived classes can replace the wrapped
        /// info. Properties read the current one on each access and cache nothing.
        /// </summary>
        public DataManagerSettingsFileInfo SettingsFileInfo { get; protected set; }

        /// <summary>
        /// BaseFileName, FileName and FileDirectory pass straight through; FileDirectory comes from
        /// the info's PathToDataFiles.
        /// </summary>
        public string BaseFileName
        {
            get { return this.SettingsFileInfo.BaseFileName; }
        }

        public string FileName
        {
            get { return this.SettingsFileInfo.FileName; }
        }

        public string FileDirectory
        {
            get { return this.SettingsFileInfo.PathToDataFiles; }
        }

        /// <summary>
        /// Puts the base name and the description on two lines. Base "rec01" with description
        /// "baseline" gives "rec01", a newline, then "baseline". A null or empty description gives
        /// "rec01" alone.
        /// </summary>
        public string FilenameToolTip
        {
            get
            {
                if( !String.IsNullOrEmpty( this.Description ) )
                    return this.BaseFileName + "\n" + this.Description;

                return this.BaseFileName;
            }
        }

        /// <summary>
        /// Reads the same info field as Description, without the base name that FilenameToolTip
        /// adds.
        /// </summary>
        public string DescriptionToolTip
        {
            get
            {
                return this.SettingsFileInfo.Description;
            }
        }

        /// <summary>
        /// True for every error type except NoError, so Unknown also counts as an error.
        /// </summary>
        public bool HasErrors
        {
            get 
            {
                return this.SettingsFileInfo.DataFileErrorType != Branelor.DataInterface.SettingsFileInfo.EnDataFileErrorType.NoError;
            }
        }

        /// <summary>
        /// Maps the info's error type to display text; NoError gives "OK".
        /// </summary>
        public string ErrorString
        {
            get
            {
                // Preset to "Unknown" so that any error type without a case below also yields
                // "Unknown".
                string result = "Unknown";
                switch( this.SettingsFileInfo.DataFileErrorType )
                {
                    case Branelor.DataInterface.SettingsFileInfo.EnDataFileErrorType.Unknown:
                        result = "Unknown";
                        break;
                    case Branelor.DataInterface.SettingsFileInfo.EnDataFileErrorType.NoError:
                        result = "OK";
                        break;
                    case Branelor.DataInterface.SettingsFileInfo.EnDataFileErrorType.NoRawDataFile:
                        result = "No raw data file found";
                        break;
                    case Branelor.DataInterface.SettingsFileInfo.EnDataFileErrorType.NoRecordingHeader:
                        result = "No recording header found in raw data file";
                        break;
                }

                return result;
            }
        }

        public string Description
        {
            get { return this.SettingsFileInfo.Description;  }
        }

        /// <summary>
        /// MeaName, MeaID and SoftwareVersion are passed through unchanged from the info.
        /// </summary>
        public string MeaName
        {
            get { return this.SettingsFileInfo.MeaName; }
        }

        public string MeaID
        {
            get { return this.SettingsFileInfo.MeaID; }
        }

        public bool IsMultiwellLayout
        {
            get { return this.SettingsFileInfo.IsMultiwellLayout; }
        }

        public bool IsMultiFile
        {
            get { return this.SettingsFileInfo.IsMultiFile; }
        }        

        public string SoftwareVersion
        {
            get { return this.SettingsFileInfo.SoftwareVersion; }
        }

        public bool HasElectrodeRawData
        {
            get { return this.SettingsFileInfo.HasElectrodeRawData; }
        }
        
        /// <summary>
        /// Collapsed rather than Hidden, so a missing stream takes no layout space. Each Visibility
        /// property below uses the same mapping: true gives Visible, false gives Collapsed.
        /// </summary>
        public Visibility ElectrodeRawDataVisibilty
        {
            get 
            {
                if( this.SettingsFileInfo.HasElectrodeRawData == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// The Has... flags are read-only views of the info. The matching Is...Selected properties
        /// further down are separate, writable flags.
        /// </summary>
        public bool HasAnalogRawData
        {
            get { return this.SettingsFileInfo.HasAnalogRawData; }
        }

        public Visibility AnalogRawDataVisibilty
        {
            get 
            {
                if( this.SettingsFileInfo.HasAnalogRawData == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public bool HasGyroscopeData
        {
            get { return this.SettingsFileInfo.HasGyroscopeData; }
        }

        public Visibility GyroscopeDataVisibilty
        {
            get
            {
                // Goes through HasGyroscopeData rather than the info directly. The result is the
                // same, because that property is a plain pass-through.
                return ( this.HasGyroscopeData == true ) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool HasAccelerationData
        {
            get { return this.SettingsFileInfo.HasAccelerationData; }
        }

        public Visibility AccelerationDataVisibilty
        {
            get
            {
                return ( this.HasAccelerationData == true ) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool HasDigitalRawData
        {
            get { return this.SettingsFileInfo.HasDigitalRawData; }
        }

        public Visibility DigitalRawDataVisibility
        {
            get
            {
                if( this.SettingsFileInfo.HasDigitalRawData == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Like the gyroscope and acceleration variants, FilterDataVisibility below tests the
        /// Has... property rather than the info, with the same outcome.
        /// </summary>
        public bool HasFilterData
        {
            get { return this.SettingsFileInfo.HasFilterData; }
        }
        public Visibility FilterDataVisibility
        {
            get
            {
                if( this.HasFilterData == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public bool HasCrossChannelData
        {
            get { return this.SettingsFileInfo.HasCrossChannelData; }
        }
        public Visibility CrossChannelDataVisibility
        {
            get
            {
                if( this.HasCrossChannelData == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public bool HasTriggerEvents
        {
            get { return this.SettingsFileInfo.HasTriggerEvents; }
        }

        public Visibility TriggerEventsVisibility
        {
            get
            {
                return ( this.HasTriggerEvents == true ) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool HasSpikeTimestamps
        {
            get { return this.SettingsFileInfo.HasSpikeTimestamps; }
        }
        public Visibility SpikeTimestampsVisibility
        {
            get
            {
                if( this.SettingsFileInfo.HasSpikeTimestamps == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        /// <summary>
        /// Tool-tip texts for spike, sweep and average data come ready-made from the info; nothing
        /// is formatted here.
        /// </summary>
        public string SpikeTimestampToolTip
        {
            get { return this.SettingsFileInfo.SpikeTimestampToolTip; }
        }
              

        public bool HasSpikeCutouts
        {
            get { return this.SettingsFileInfo.HasSpikeCutouts; }
        }
        public Visibility SpikeCutoutsVisibility
        {
            get
            {
                if( this.SettingsFileInfo.HasSpikeCutouts == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public string SpikeCutoutToolTip
        {
            get { return this.SettingsFileInfo.SpikeCutoutToolTip;  }
        }

        public bool HasSweeps
        {
            get { return this.SettingsFileInfo.HasSweeps; }
        }
        public bool HasAverages
        {
            get { return this.SettingsFileInfo.HasAverages; }
        }
        /// <summary>
        /// Sweeps and averages are checked separately, so either can be shown without the other.
        /// </summary>
        public Visibility SweepsVisibility
        {
            get
            {
                if( this.SettingsFileInfo.HasSweeps == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public Visibility AveragesVisibility
        {
            get
            {
                if( this.SettingsFileInfo.HasAverages == false )
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public string SweepsToolTip
        {
            get { return this.SettingsFileInfo.SweepsToolTip; }
        }
        public string AveragesToolTip
        {
            get { return this.SettingsFileInfo.AveragesToolTip; }
        }

        /// <summary>
        /// Drives RecordingTypeAbbrevation and RecordingTypeToolTip below.
        /// </summary>
        public bool HasTriggeredDataStreams
        {
            get { return this.SettingsFileInfo.HasTriggeredDataStreams; }
        }

        /// <summary>
        /// All five SampleRateString properties share GetSampleRateString, so electrode, analog,
        /// digital, gyroscope and acceleration rates are formatted alike.
        /// </summary>
        public string ElectrodeDataSampleRateString
        {
            get
            {
                return GetSampleRateString( this.SettingsFileInfo.ElectrodeDataSampleRate );
            }
        }

        /// <summary>
        /// Chooses the unit in three steps. Zero returns empty text. Rates below 1000 are cut to a
        /// whole number of Hz, so 999.9 gives "999 Hz". Rates of 1000 or more stay in Hz unless
        /// they divide evenly by 1000: 1500 gives "1500 Hz", while 25000 gives "25 kHz".
        /// </summary>
        private string GetSampleRateString( decimal sampleRate )
        {
            // Tested first; otherwise a zero rate would fall into the next branch and read "0 Hz".
            if( sampleRate == 0m)
                return String.Empty;

            if( sampleRate < 1000 )
                return String.Format( "{0} Hz", (int)sampleRate );

            // Here the decimal is printed unrounded, with its own scale. So 1250.5 gives "1250.5
            // Hz", and a stored 1250.0 gives "1250.0 Hz".
            if( sampleRate % 1000 != 0 )
                return String.Format( "{0} Hz", sampleRate );

            // The remainder is zero here, so the cast drops nothing: 48000 gives "48 kHz".
            return String.Format( "{0} kHz", (int)( sampleRate / 1000m ) );
        }
        public string AnalogDataSampleRateString
        {
            get
            {
                return GetSampleRateString( this.SettingsFileInfo.AnalogDataSampleRate );
            }
        }

        public string DigitalDataSampleRateString
        {
            get
            {
                return GetSampleRateString( this.SettingsFileInfo.DigitalDataSampleRate );
            }
        }

        public string GyroscopeDataSampleRateString
        {
            get
            {
                return GetSampleRateString( this.SettingsFileInfo.GyroscopeDataSampleRate );
            }
        }

        public string AccelerationDataSampleRateString
        {
            get
            {
                return GetSampleRateString( this.SettingsFileInfo.AccelerationDataSampleRate );
            }
        }

        /// <summary>
        /// Empty only when both counts are zero. 0 selected of 60 still gives "0/60", and 12 of 60
        /// gives "12/60".
        /// </summary>
        public string ElectrodeChannelInfo
        {
            get
            {
                if( this.SelectedElectrodeChannels == 0 && this.TotalElectrodeChannels == 0 )
                    return string.Empty;

                return string.Format( "{0}/{1}", this.SelectedElectrodeChannels, this.TotalElectrodeChannels );
            }
        }

        /// <summary>
        /// Unlike the electrode, gyroscope and acceleration variants, both counts at zero return
        /// null, not an empty string. Otherwise 4 of 8 gives "4/8".
        /// </summary>
        public string AnalogChannelInfo
        {
            get
            {
                if( this.SelectedAnalogChannels == 0 && this.TotalAnalogChannels == 0 )
                    return null;

                return string.Format( "{0}/{1}", this.SelectedAnalogChannels, this.TotalAnalogChannels );
            }
        }

        /// <summary>
        /// Empty when both gyroscope counts are zero; otherwise, for example, "3/3".
        /// </summary>
        public string GyroChannelInfo
        {
            get
            {
                if( this.SelectedGyroscopeChannels == 0 && this.TotalGyroscopeChannels == 0 )
                    return string.Empty;

                return string.Format( "{0}/{1}", this.SelectedGyroscopeChannels, this.TotalGyroscopeChannels );
            }
        }

        public string AccelerationChannelInfo
        {
            get
            {
                if( this.SelectedAccelerationChannels == 0 && this.TotalAccelerationChannels == 0 )
                    return string.Empty;

                return string.Format( "{0}/{1}", this.SelectedAccelerationChannels, this.TotalAccelerationChannels );
            }
        }

        /// <summary>
        /// Same rule as AnalogChannelInfo: null when both counts are zero, otherwise
        /// "selected/total".
        /// </summary>
        public string DigitalChannelInfo
        {
            get
            {
                if( this.SelectedDigitalChannels == 0 && this.TotalDigitalChannels == 0 )
                    return null;

                return string.Format( "{0}/{1}", this.SelectedDigitalChannels, this.TotalDigitalChannels );
            }
        }


        /// <summary>
        /// "T" when the info has triggered data streams, otherwise "C". RecordingTypeToolTip gives
        /// the matching full wording.
        /// </summary>
        public string RecordingTypeAbbrevation
        {
            get
            {
                return ( this.HasTriggeredDataStreams == true ) ? "T" : "C";
            }
        }

        public string RecordingTypeToolTip
        {
            get
            {
                return ( this.HasTriggeredDataStreams == true ) ? "Triggered Recording" : "Continuous Recording";
            }
        }

        /// <summary>
        /// Builds "name (serial) Adapter: type, Virtual Device: value" from the info's DeviceID and
        /// its PropDeviceConfig. Without a DeviceID the tool tip reads "N/A".
        /// </summary>
        public string DataSourceToolTip 
        { 
            get 
            {
                if( this.SettingsFileInfo.DeviceID != null )
                {
                    string deviceIDString = string.Format(
                                         "{0} ({1}) Adapter: {2}, Virtual Device: {3}",
                                         this.SettingsFileInfo.DeviceID.DeviceName,
                                         this.SettingsFileInfo.DeviceID.SerialNumber,
                                         this.SettingsFileInfo.DeviceID.PropDeviceConfig.GetAdapterTypeString( ),
                                         this.SettingsFileInfo.DeviceID.PropDeviceConfig.VirtualDevice );
                    return deviceIDString;
                }
                else
                    return "N/A"; 
            } 
        }
        
        /// <summary>
        /// Duration is already text in the info and is returned unchanged.
        /// </summary>
        public string Duration
        {
            get { return this.SettingsFileInfo.Duration; }
        }

        /// <summary>
        /// Raw channel counts behind the ChannelInfo strings. Spike timestamp and spike cutout
        /// counts are exposed here but not formatted by this class.
        /// </summary>
        public int TotalElectrodeChannels
        {
            get { return this.SettingsFileInfo.TotalElectrodeChannels; }
        }

        public int SelectedElectrodeChannels
        {
            get { return this.SettingsFileInfo.SelectedElectrodeChannels; }
        }

        public int TotalAnalogChannels
        {
            get { return this.SettingsFileInfo.TotalAnalogChannels; }
        }

        public int SelectedAnalogChannels
        {
            get { return this.SettingsFileInfo.SelectedAnalogChannels;  }
        }

        public int TotalGyroscopeChannels
        {
            get { return this.SettingsFileInfo.TotalGyroscopeChannels; }
        }

        public int SelectedGyroscopeChannels
        {
            get { return this.SettingsFileInfo.SelectedGyroscopeChannels; }
        }

        public int TotalAccelerationChannels
        {
            get { return this.SettingsFileInfo.TotalAccelerationChannels; }
        }

        public int SelectedAccelerationChannels
        {
            get { return this.SettingsFileInfo.SelectedAccelerationChannels; }
        }

        public int TotalDigitalChannels
        {
            get { return this.SettingsFileInfo.TotalDigitalChannels; }
        }

        public int SelectedDigitalChannels
        {
            get { return this.SettingsFileInfo.SelectedDigitalChannels; }
        }

        public int TotalSpikeTimestampChannels
        {
            get { return this.SettingsFileInfo.TotalSpikeTimestampChannels; }
        }

        public int SelectedSpikeTimestampChannels
        {
            get { return this.SettingsFileInfo.SelectedSpikeTimestampChannels; }
        }

        public int TotalSpikeCutoutChannels
        {
            get { return this.SettingsFileInfo.TotalSpikeCutoutChannels; }
        }

        public int SelectedSpikeCutoutChannels
        {
            get { return this.SettingsFileInfo.SelectedSpikeCutoutChannels; }
        }

        /// <summary>
        /// Start and Stop return the raw times; StartString and StopString turn them into text.
        /// </summary>
        public DateTime Start
        {
            get { return this.SettingsFileInfo.TimeRecorderStart; }
        }

        public string StartString
        {
            get
            {
                // DateTime.MinValue is treated as no recorded time and shown as "N/A". Any other
                // value uses the "G" pattern: the current culture's short date with long time.
                if( this.SettingsFileInfo.TimeRecorderStart == DateTime.MinValue )
                    return "N/A";

                return this.SettingsFileInfo.TimeRecorderStart.ToString( "G" );
            }
        }

        public DateTime Stop
        {
            get { return this.SettingsFileInfo.TimeRecorderStop; }
        }

        public string StopString
        {
            get
            {
                // Same MinValue test as StartString, applied to the stop time.
                if( this.SettingsFileInfo.TimeRecorderStop == DateTime.MinValue )
                    return "N/A";

                return this.SettingsFileInfo.TimeRecorderStop.ToString( "G" );
            }
        }

        

        public long FileSize
        {
            get { return this.SettingsFileInfo.FileSize; }
        }

        /// <summary>
        /// The text comes preformatted from the info; FileSize is the raw number.
        /// </summary>
        public string FileSizeString
        {
            get { return this.SettingsFileInfo.FileSizeString; }
        }

        /// <summary>
        /// Has three outcomes. With electrode raw data present, the stored source is returned, and
        /// null becomes empty. Otherwise, when experiment settings exist and report data source
        /// info, the electrode sample rate divided by 1000 is appended: source "Input A" at 20000
        /// gives "Input A (20 kHz)". With neither, the stored source or empty text is returned.
        /// </summary>
        public string DataSource
        {
            get 
            {
                if( this.HasElectrodeRawData == true )
                    return this.SettingsFileInfo.DataSource ?? "";

                // Checks ExperimentSettingsInfo for null before asking it for data source info, so
                // a file without experiment settings takes the plain branch.
                if( ( this.SettingsFileInfo.ExperimentSettingsInfo != null ) &&
                    ( this.SettingsFileInfo.ExperimentSettingsInfo.HasDataSourceInfo( ) ) )
                {
                    ExperimentSettingsInfo.DataSourceInfo dataSource = this.SettingsFileInfo.ExperimentSettingsInfo.GetDataSourceInfo( );
                    return String.Format( "{0} ({1} kHz)", this.SettingsFileInfo.DataSource, dataSource.SampleRateElectrodes / 1000 );
                }
                else
                    return this.SettingsFileInfo.DataSource ?? "";
            }
        }

        /// <summary>
        /// SelectedArrayName is read-only here, while SelectedArrayIndex below can be written.
        /// </summary>
        public string SelectedArrayName 
        {
            get 
            {
                return this.SettingsFileInfo.SelectedArrayName;
            }
        }

        /// <summary>
        /// The setter writes straight into the wrapped info and raises no change notification.
        /// </summary>
        public int SelectedArrayIndex
        { 
            get 
            {
                return this.SettingsFileInfo.SelectedArrayIndex;
            }
            set
            {
                this.SettingsFileInfo.SelectedArrayIndex = value;
            }
        }

        /// <summary>
        /// MeaLayout is both read and replaced on the info. A layout assigned here is what the info
        /// holds afterwards.
        /// </summary>
        public MeaLayout MeaLayout
        {
            get
            {
                return this.SettingsFileInfo.MeaLayout;
            }
            set
            {
                this.SettingsFileInfo.MeaLayout = value;
            }
        }

        /// <summary>
        /// This and each Is...Selected property below read and write the matching flag on the
        /// wrapped info. A check box bound here changes the shared info object directly, and none
        /// of these properties raise PropertyChanged.
        /// </summary>
        public bool IsElectrodeRawDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsElectrodeRawDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsElectrodeRawDataSelected = value;
            }
        }

        public bool IsAnalogRawDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsAnalogRawDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsAnalogRawDataSelected = value;
            }
        }

        public bool IsGyroscopeDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsGyroscopeDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsGyroscopeDataSelected = value;
            }
        }

        public bool IsAccelerationDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsAccelerationDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsAccelerationDataSelected = value;
            }
        }

        public bool IsDigitalRawDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsDigitalRawDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsDigitalRawDataSelected = value;
            }
        }

        public bool IsQualityDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsQualityDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsQualityDataSelected = value;
            }
        }

        public bool IsTbsiQualityDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsTbsiQualityDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsTbsiQualityDataSelected = value;
            }
        }

        public bool IsTriggerEventsSelected
        {
            get
            {
                return this.SettingsFileInfo.IsTriggerEventsSelected;
            }
            set
            {
                this.SettingsFileInfo.IsTriggerEventsSelected = value;
            }
        }

        public bool IsSpikeTimestampsSelected
        {
            get
            {
                return this.SettingsFileInfo.IsSpikeTimestampsSelected;
            }
            set
            {
                this.SettingsFileInfo.IsSpikeTimestampsSelected = value;
            }
        }

        public bool IsSpikeCutoutsSelected
        {
            get
            {
                return this.SettingsFileInfo.IsSpikeCutoutsSelected;
            }
            set
            {
                this.SettingsFileInfo.IsSpikeCutoutsSelected = value;
            }
        }

        public bool IsSweepsSelected
        {
            get
            {
                return this.SettingsFileInfo.IsSweepsSelected;
            }
            set
            {
                this.SettingsFileInfo.IsSweepsSelected = value;
            }
        }

        public bool IsAveragesSelected
        {
            get
            {
                return this.SettingsFileInfo.IsAveragesSelected;
            }
            set
            {
                this.SettingsFileInfo.IsAveragesSelected = value;
            }
        }

        public bool IsFilterDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsFilterDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsFilterDataSelected = value;
            }
        }

        /// <summary>
        /// Reads and writes IsCrossChannelDataSelected on the info, despite the longer name used
        /// here.
        /// </summary>
        public bool IsCrossChannelDataDataSelected
        {
            get
            {
                return this.SettingsFileInfo.IsCrossChannelDataSelected;
            }
            set
            {
                this.SettingsFileInfo.IsCrossChannelDataSelected = value;
            }
        }
    }
}
