/*
 * Holds a summary of one recording for display in a file list: identity, which stream kinds exist
 * and are selected, sample rates, channel counts, timing, triggers, size and array layout.
 * GetSettingsFileInfoForFileList fills an instance by opening the settings file through
 * SettingsFileHandler and then handing it to the parsed StreamSettingsPersistent. Derived
 * properties format the file size and the duration. GetAllFilesBelongingToBaseName lists the paths
 * of all files that make up the recording, leaving out files of other recordings whose base names
 * merely start with this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using Branelor.Tools;
using NorneMex.Core.Instruments.TriggerHandling;
using NorneMex.Core.Streams;

namespace Branelor.DataInterface
{
  public class SettingsFileInfo
  {
    #region Nested types

    public enum EnDataFileErrorType
    {
      Unknown,
      NoError,
      NoRawDataFile,
      NoRecordingHeader,
    }

    #endregion
    
    #region Fields

    private int selectedArrayIndex;
    /// <summary>
    /// Both extensions come only from the constructor; the settings one may lack a leading dot,
    /// which Path.ChangeExtension accepts and TrimStart removes for search patterns.
    /// </summary>
    protected string SettingsExtension;
    protected string RawDataExtension;

    #endregion
    
    #region Properties

    public string BaseFileName { get; set; }
    
    public string PathToDataFiles { get; set; }
    
    /// <summary>
    /// Contains name to deembed if it exists in filename
    /// </summary>
    public string FileName { get; set; }
    
    public string FileExtensionRawData
    {
      get
      {
        return RawDataExtension;
      }
    }
    
    public Guid FileGuid { get; set; }
    public DateTime FileDate { get; set; }
    public string CultureName { get; set; }

    public string Description { get; set; }

    public ExperimentSettingsInfo ExperimentSettingsInfo { get; set; }
    
    public string MeaName { get; set; }

    public string MeaID { get; set; }
    
    public bool IsMultiwellLayout { get; set; }
    
    public bool IsMultiFile { get; set; }
    
    public string SoftwareVersion { get; set; }
    
    public bool HasElectrodeRawData { get; set; }

    public bool IsElectrodeRawDataSelected { get; set; }
    
    public bool HasAnalogRawData { get; set; }
    public bool IsAnalogRawDataSelected { get; set; }
    public bool HasGyroscopeData { get; set; }
    public bool IsGyroscopeDataSelected { get; set; }
    public bool HasAccelerationData { get; set; }
    public bool IsAccelerationDataSelected { get; set; }

    public bool HasOptoStimData { get; set; }
    public bool IsOptoStimDataSelected { get; set; }
    
    public bool HasDigitalRawData { get; set; }
    public bool HasQualityData { get; set; }
    public bool HasTbsiQualityData { get; set; }

    public bool IsDigitalRawDataSelected { get; set; }
    public bool IsQualityDataSelected { get; set; }
    public bool IsTbsiQualityDataSelected { get; set; }

    public bool HasTriggerEvents { get; set; }
    public bool IsTriggerEventsSelected { get; set; }
    
    public bool HasSpikeTimestamps { get; set; }
    public bool IsSpikeTimestampsSelected { get; set; }
    public string SpikeTimestampToolTip { get; set; }
    
    public bool HasSpikeCutouts { get; set; }
    public bool IsSpikeCutoutsSelected { get; set; }
    public string SpikeCutoutToolTip { get; set; }

    public bool HasSweeps { get; set; }
    public bool IsSweepsSelected { get; set; }
    public bool HasAverages { get; set; }
    public bool IsAveragesSelected { get; set; }
    public string SweepsToolTip { get; set; }
    public string AveragesToolTip { get; set; }
    
    public bool HasFilterData { get; set; }
    public bool HasCrossChannelData { get; set; }
    public bool IsFilterDataSelected { get; set; }
    public string FilterToolTip { get; set; }
    public bool IsCrossChannelDataSelected { get; set; }
    public string TriggerEventToolTip { get; set; }
    public List<StreamID> StreamIDs { get; set; }

    public bool HasTriggeredDataStreams { get; set; }
    
    public decimal ElectrodeDataSampleRate { get; set; }
    public decimal AnalogDataSampleRate { get; set; }
    public decimal GyroscopeDataSampleRate { get; set; }
    public decimal AccelerationDataSampleRate { get; set; }
    public decimal OptoStimDataSampleRate { get; set; }
    public decimal DigitalDataSampleRate { get; set; }
    public decimal QualityDataSampleRate { get; set; }
    public decimal TbsiQualityDataSampleRate { get; set; }

    public int TotalElectrodeChannels { get; set; }
    public int SelectedElectrodeChannels { get; set; }

    public int TotalAnalogChannels { get; set; }
    public int SelectedAnalogChannels { get; set; }

    public int TotalGyroscopeChannels { get; set; }
    public int SelectedGyroscopeChannels { get; set; }
    
    public int TotalAccelerationChannels { get; set; }
    public int SelectedAccelerationChannels { get; set; }

    public int TotalOptoStimChannels { get; set; }
    public int SelectedOptoStimChannels { get; set; }
    
    public int TotalDigitalChannels { get; set; }
    public int SelectedDigitalChannels { get; set; }
    
    public int TotalSpikeTimestampChannels { get; set; }
    public int SelectedSpikeTimestampChannels { get; set; }
    
    public int TotalSpikeCutoutChannels { get; set; }
    public int SelectedSpikeCutoutChannels { get; set; }
    
    public int TotalQualityChannels { get; set; }
    public int TotalTbsiQualityChannels { get; set; }
    public int SelectedQualityChannels { get; set; }
    public int SelectedTbsiQualityChannels { get; set; }

    public DateTime TimeRecorderStart { get; set; }
    public DateTime TimeRecorderStop { get; set; }
    public DateTime TimeFirstRecordedData { get; set; }

    public EnTriggerType StartTriggerType { get; set; }
    public EnTriggerType StopTriggerType { get; set; }

    public Guid StartTriggerStreamGuid { get; set; }
    public Guid StopTriggerStreamGuid { get; set; }
    
    public long FileSize { get; set; }
    
    public string FileSizeString
    {
      get
      {
        // Integer division truncates toward the lower unit: 1536 bytes gives "1 kB", and 5000000
        // bytes gives 5000000 / 1048576 = 4, shown as "4 MB".
        if (FileSize < 1024)
        {
          return string.Format("{0} Byte", FileSize);
        }

        if (FileSize < 1024 * 1024)
        {
          return string.Format("{0} kB", FileSize / 1024);
        }

        return string.Format("{0} MB", FileSize / (1024 * 1024));
      }
    }

    public EnDataFileErrorType DataFileErrorType { get; set; }
    
    public string DataSource { get; set; }
    
    public List<string> ArrayNames { get; set; }

    public string SelectedArrayName
    {
      get
      {
        // Without a layout there is no way to map the index to a name, so an empty string is
        // returned.
        if (MeaLayout == null)
        {
          return string.Empty;
        }

        return MeaLayout.GetArrayNameFromArrayIndex(SelectedArrayIndex);
      }
    }

    public int SelectedArrayIndex
    {
      get
      {
        return selectedArrayIndex;
      }

      set
      {
        selectedArrayIndex = value;
      }
    }

    public MeaLayout MeaLayout { get; set; }

    public MultiLinearLayoutInfo MultiLinearLayoutInfo { get; set; }

    public int MultiLinearType { get; set; }

    public int MultiwellType { get; set; }

    public bool W2100MultiWell { get; set; }

    public string ThirdPartyVendor { get; set; }

    #endregion

    #region Virtual Properties for R2R and MCRack/MCData
    /// <summary>
    /// Prefers RecordingDuration, divided by 1000 and used as milliseconds: 3723000000 becomes
    /// 3723000 ms, shown as "01:02:03". Otherwise it uses the recorder stop minus start when
    /// positive, and "N/A" when neither is available. Only the hour, minute and second components
    /// are printed, so whole days do not appear.
    /// </summary>
    public virtual string Duration
    {
      get
      {
        string duration;

        if (RecordingDuration > 0)
        {
          TimeSpan durationTimeSpan = new TimeSpan(0, 0, 0, 0, (int)(RecordingDuration / 1000));

          duration = string.Format("{0:00}:{1:00}:{2:00}", durationTimeSpan.Hours, durationTimeSpan.Minutes, durationTimeSpan.Seconds);
        }
        else
        {
          TimeSpan noDuration = new TimeSpan(0);

          if ((TimeRecorderStop - TimeRecorderStart) > noDuration)
          {
            TimeSpan durationTimeSpan = TimeRecorderStop - TimeRecorderStart;
                    
            duration = string.Format("{0:00}:{1:00}:{2:00}", durationTimeSpan.Hours, durationTimeSpan.Minutes, durationTimeSpan.Seconds);
          }
          else
          {
            duration = "N/A";
          }
        }
        return duration;
      }
    }

    #endregion

    #region VDR Specific

    /// <summary>
    /// Divided by 1000 and used as milliseconds in Duration; zero or less makes Duration fall back
    /// to the recorder start and stop times.
    /// </summary>
    public long RecordingDuration { get; set; }
    public DeviceID DeviceID { get; set; }
    public bool AllInOneFile { get; set; }


    #endregion
    #region File Methods

    /// <summary>
    /// Load info for creating a List of recorder data file names.
    /// </summary>
    /// <param name="dataFilePath">Path to data file.</param>
    /// <param name="cfgFilePath">Path to installed configuration files</param>
    /// <param name="info">SettingsFileInfo object to store information</param>
    /// <param name="doLoadExperimentInfo">Flag to enable Experiment Summary tab, for R2R only</param>
    /// <returns>
    /// OK tuple or fail tuple with error description if something went wrong.
    /// </returns>
    public static ResultTuple GetSettingsFileInfoForFileList(string dataFilePath, string cfgFilePath, out SettingsFileInfo info, bool doLoadExperimentInfo)
    {
      // The extension of dataFilePath is dropped, so any file of the recording selects it:
      // "rec/Run1.raw" gives base name "Run1" in folder "rec". On failure info is null and the
      // handler's fail tuple is returned.
      StreamSettingsPersistent tempRecorderSettings;

      string baseFileName = Path.GetFileNameWithoutExtension(dataFilePath);
      string pathToFile = Path.GetDirectoryName(dataFilePath);

      SettingsFileHandler sfh = new SettingsFileHandler(pathToFile, cfgFilePath);

      ResultTuple result = sfh.OpenSettingsFile(baseFileName, out tempRecorderSettings, doLoadExperimentInfo, out ExperimentSettingsInfo esi);
      if (result.IsOK())
      {
        // Created only after the file opened successfully, with the handler's settings extension
        // and the stream settings' raw data extension.
        info = new SettingsFileInfo(SettingsFileHandler.SettingsExtension, StreamSettingsPersistent.SampledDataFileExtension);

        info.ExperimentSettingsInfo = esi;
        info.FileGuid = tempRecorderSettings.RecorderDataFileSettings.FileGuid;
        info.FileDate = tempRecorderSettings.RecorderDataFileSettings.FileDate;
        info.CultureName = tempRecorderSettings.RecorderDataFileSettings.CultureName;
        info.Description = tempRecorderSettings.RecorderDataFileSettings.Description;
        info.PathToDataFiles = pathToFile;
        info.BaseFileName = baseFileName;
        // FileName starts equal to the base name and is kept as a separate property from
        // BaseFileName.
        info.FileName = baseFileName;

        tempRecorderSettings.MakeSettingsFileInfo(info, true);

        info.DataFileErrorType = EnDataFileErrorType.NoError;
        info.SelectedArrayIndex = 0; // at first load use index 0 for loaded array

        // meaLayout is used for deembedding
        info.MeaLayout = StreamSettings.GetMeaLayout(tempRecorderSettings.AllSettings);

        // The multi-linear values are copied here because IsMultiLinearLayout and
        // GetAllFilesBelongingToBaseName depend on MultiLinearType.
        info.MultiLinearLayoutInfo = tempRecorderSettings.RecorderDataFileSettings.MultiLinearLayoutInfo;
        info.MultiLinearType = tempRecorderSettings.RecorderDataFileSettings.MultiLinearType;
        info.MultiwellType = tempRecorderSettings.RecorderDataFileSettings.MultiwellType;
        
        // Runs last, after the folder and base name of info have been set.
        StreamSettingsPersistent.GetRawDataFileSize(info);

        return result;
      }
      else
      {
        info = null;
        return result;
      }
    }

    #endregion
    
    /// <summary>
    /// ArrayNames starts as an empty list rather than null, and SelectedArrayIndex starts at zero.
    /// </summary>
    public SettingsFileInfo(string settingsFileExtension, string rawDataFileExtension)
    {
      SettingsExtension = settingsFileExtension;
      RawDataExtension = rawDataFileExtension;

      ArrayNames = new List<string>();

      DataFileErrorType = EnDataFileErrorType.NoError;
    }
    
    public ExperimentFileInfo GetExperimentFileInfo()
    {
      // Uses BaseFileName for the file name, not the FileName property.
      return new ExperimentFileInfo
      {
        FileName = BaseFileName,
        FileDirectory = PathToDataFiles,
        Description = Description,
        FileDate = FileDate,
      };
    }

    public bool IsMultiLinearLayout()
    {
      // Any positive type counts as multi-linear; zero or negative does not.
      return MultiLinearType > 0;
    }
    
    /// <summary>
    /// Returns null rather than an empty list when no multi-linear layout info is set.
    /// </summary>
    public List<string> GetMultiLinearSerialNumbers()
    {
      if (MultiLinearLayoutInfo != null)
      {
        return MultiLinearLayoutInfo.GetSerialNumbers();
      }
      return null;
    }

    /// <summary>
    /// Checks whether a file belongs to a recording whose base name is longer than this one and is
    /// a prefix of the file name, ignoring case. With base "Run1", settings file "Run1_b.msrs"
    /// claims "Run1_b_0001.raw". The recording's own settings file never matches because its base
    /// name is not longer.
    /// </summary>
    private bool BelongsToOtherRecording(string fileName, FileInfo[] settingsFiles)
    {
      foreach (FileInfo sf in settingsFiles)
      {
        string otherBaseName = Path.GetFileNameWithoutExtension(sf.Name);
        if (otherBaseName.Length > BaseFileName.Length && fileName.StartsWith(otherBaseName, StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }
      return false;
    }

    public List<string> GetAllFilesBelongingToBaseName()
    {
      List<string> fileNames = new List<string>();

      string basePath = Path.Combine(PathToDataFiles, BaseFileName);

      string settingsFile = Path.ChangeExtension(basePath, SettingsExtension);
     
      // The settings, single raw and html paths are added whether or not those files exist on
      // disk.
      fileNames.Add(settingsFile);

      DirectoryInfo di = new DirectoryInfo(PathToDataFiles);
      // Matches this recording's own settings file and those of any recording whose name extends
      // it, for example "Run1*.msrs".
      FileInfo[] otherSettingsFiles = di.GetFiles(BaseFileName + "*." + SettingsExtension.TrimStart('.'));

      // A single-file recording has exactly one raw file named after the base name.
      if (!IsMultiFile && !IsMultiLinearLayout())
      {
        string rawData = Path.ChangeExtension(basePath, RawDataExtension);
        fileNames.Add(rawData);
      } 
      else
      {
        // is multi file, looking for files with matching basename
        string matchBaseName = BaseFileName + "_" + "*." + RawDataExtension;
        // Multi-file raw data uses an underscore suffix after the base name, so files named
        // "Run1_" followed by anything are candidates.
        FileInfo[] files = di.GetFiles(matchBaseName);

        foreach (FileInfo file in files)
        {
          // Without this check, files from a recording such as "Run1_b" would be listed as part of
          // "Run1".
          if (BelongsToOtherRecording(file.Name, otherSettingsFiles))
          {
            continue;
          }
          string fileName = file.Name;
          string postfix = Path.ChangeExtension(Path.Combine(PathToDataFiles, fileName), RawDataExtension);
          fileNames.Add(postfix);
        }
      }

      string html = Path.ChangeExtension(basePath, "html");
      fileNames.Add(html);

      FileInfo[] metaDataFile = di.GetFiles(BaseFileName + "*.xml");
      foreach (FileInfo fi in metaDataFile)
      {
        // The exact case-sensitive ".xml" comparison drops matches the search pattern can return
        // with longer extensions, and the prefix check again excludes other recordings.
        if(fi.Extension == ".xml" && !BelongsToOtherRecording(fi.Name, otherSettingsFiles))
        {
          fileNames.Add(fi.FullName);
        }
      }

      return fileNames;
    }
  }
}
