/*
 * Reads a recorder settings XML file, found by joining a base name and the "msrs" extension onto
 * the recording folder, and turns it into header, stream settings, trigger and experiment data.
 * Both public methods load the whole document and require a RecorderSettingsHeader element under
 * the root. They parse that element into the shared recorderSettingsHeader field before reading
 * anything else. GetOriginalFileName then reads only Experiment/OriginalFileName. OpenSettingsFile
 * goes on to parse StreamSettingsPersistent, assign mea layouts to version 1 streams, copy header
 * values into the file settings, read the recorder trigger setup and, on request, experiment
 * instrument details. Exceptions raised while loading or parsing are caught and returned as fail
 * tuples, while problems in the optional experiment parts only produce trace warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;

using NorneMex.Core.Streams;
using NorneMex.Core.Data;
using NorneMex.Core.Instruments.TriggerHandling;

using Branelor.Tools;

namespace Branelor.DataInterface
{
  /// <summary>
  /// Loading and storing data of recorder data file. This is a xml file with the extension
  /// *.msrs
  /// </summary>
  public class SettingsFileHandler
  {
    #region Member Variables
    /// <summary>
    /// Stored without a leading dot, so the methods below insert the "." themselves, for example
    /// "Run1" becomes "Run1.msrs".
    /// </summary>
    public static readonly string SettingsExtension = "msrs";

    /// <summary>
    /// Folder holding the settings files; each base name is combined with it, so it must not
    /// already contain a file name.
    /// </summary>
    private string recordingFilePath;
    /// <summary>
    /// Passed through unchanged to StreamSettingsPersistent.FromXmlString when stream settings are
    /// parsed.
    /// </summary>
    private string configFilePath;

    /// <summary>
    /// Overwritten through the out parameter on every header parse in either public method, so it
    /// reflects the most recently opened file.
    /// </summary>
    private RecorderSettingsXmlHeader recorderSettingsHeader;

    #endregion

    #region Properties

    public RecorderSettingsXmlHeader RecorderSettingsHeader
    {
      get { return recorderSettingsHeader; }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// The header starts as an empty instance so RecorderSettingsHeader is not null before any file
    /// has been opened.
    /// </summary>
    public SettingsFileHandler(string filePath, string cfgFilePath)
    {
      recordingFilePath = filePath;
      configFilePath = cfgFilePath;
      recorderSettingsHeader = new RecorderSettingsXmlHeader();
    }
   
    #endregion

    #region Public Methods

    /// <summary>
    /// Only the data file name is parsed from the data file without analyzing the whole data 
    /// file.
    /// </summary>
    /// <param name="baseFileName">Data file basename</param>
    /// <param name="originalFileName">Original data file name</param>
    /// <returns>
    /// OK tuple or fail tuple with error description if something went wrong.
    /// </returns>
    public ResultTuple GetOriginalFileName(string baseFileName, out string originalFileName)
    {
      ResultTuple result;

      string fileName = baseFileName + "." + SettingsExtension;

      string path = Path.Combine(recordingFilePath, fileName);

      // Assigned before the try block so the out parameter has a value on every path, including
      // each early return from the handlers.
      originalFileName = string.Empty;
      try
      {
        XDocument document = XDocument.Load(path);

        // A document without this element is reported as a failure instead of throwing, and the
        // stored header is left unchanged.
        if (document.Root.Element("RecorderSettingsHeader") == null)
        {
          result = ResultTuple.CreateFailTuple("XML element RecorderSettingsHeader not found");
        }
        else
        {
          // The element is serialized back to text and reparsed; a failed header parse skips the
          // file name lookup, and that fail tuple is returned.
          result = RecorderSettingsXmlHeader.FromXmlString(document.Root.Element("RecorderSettingsHeader").ToString(), out recorderSettingsHeader);

          if (result.IsOK())
          {
            // An Experiment element without OriginalFileName throws here; catching it keeps the OK
            // result and leaves the name empty.
            try
            {
              originalFileName = LoadOriginalFilename(document.Root);
            }
            catch (NullReferenceException ex)
            {
              Trace.TraceWarning("LoadOriginalFilename failed: " + ex.Message);
            }
          }
        }
      }
      catch (XmlException ex)
      {
        // Malformed XML lands here, and the message carries the full path so the caller can see
        // which file was bad.
        result = ResultTuple.CreateFailTuple("Invalid settings file data format in file: " + path + "\n" + ex.Message);
        originalFileName = string.Empty;
        return result;
      }
      catch (NullReferenceException ex)
      {
        result = ResultTuple.CreateFailTuple("Null reference in file: " + path + "\n" + ex.Message);
        originalFileName = string.Empty;
        return result;
      }
      catch (Exception ex)
      {
        // Any other failure lands here, such as a missing file or folder thrown by XDocument.Load,
        // and only the exception message is kept.
        result = ResultTuple.CreateFailTuple(ex.Message);
        originalFileName = string.Empty;
        return result;
      }

      return result;
    }
    
    /// <summary>
    /// Loads all settings and data from the recorder xml file.
    /// </summary>
    /// <param name="baseFileName">Data file basename</param>
    /// <param name="streamSettingsPersistent">Recording settings information</param>
    /// <param name="doLoadExperiment">Flag to enable Experiment Summary tab, for R2R only</param>
    /// <param name="esi">R2R Only. Contains info used to populate the Experiment Summary Tab.
    /// Should be null if doLoadExperiment is false.</param>
    /// <returns>
    /// OK tuple or fail tuple with error description if something went wrong.
    /// </returns>
    public ResultTuple OpenSettingsFile(string baseFileName, out StreamSettingsPersistent streamSettingsPersistent, bool doLoadExperiment, out ExperimentSettingsInfo esi)
    {
      // Stays null unless doLoadExperiment is true and the file has an Experiment element.
      esi = null;

      ResultTuple result;

      string fileName = baseFileName + "." + SettingsExtension;

      string path = Path.Combine(recordingFilePath, fileName);

      streamSettingsPersistent = null;

      try
      {
        XDocument document = XDocument.Load(path);

        if (document.Root.Element("RecorderSettingsHeader") == null)
        {
          result = ResultTuple.CreateFailTuple("XML element RecorderSettingsHeader not found");
        }
        else
        {
          result = RecorderSettingsXmlHeader.FromXmlString(document.Root.Element("RecorderSettingsHeader").ToString(), out recorderSettingsHeader);

          if (result.IsOK())
          {
            // A missing StreamSettingsPersistent element makes the ToString call throw
            // NullReferenceException, which the outer handler turns into a fail tuple with null
            // settings. The parse result itself is only checked further down.
            ResultTuple settingsResult = StreamSettingsPersistent.FromXmlString(document.Root.Element("StreamSettingsPersistent").ToString(), out streamSettingsPersistent, configFilePath);

            // Version 1 streams get a layout chosen by stream and specific type: event, spike,
            // activity scan and quality streams use the analog layout, raw data uses the raw
            // layout, and the filtered kinds use the filtered layout. Any other pairing keeps its
            // parsed layout.
            if (streamSettingsPersistent.Version == 1) // includes old recordings
            {
              foreach (StreamSettings ss in streamSettingsPersistent.AllSettings)
              {
                EnStreamType streamType = ss.StreamID.StreamType;
                EnStreamSpecificType specificType = ss.StreamID.SpecificType;
                if ((streamType == EnStreamType.EventRaw && (specificType == EnStreamSpecificType.TemperatureRecord
                  || specificType == EnStreamSpecificType.RecorderOperationRecord || specificType == EnStreamSpecificType.BoardWarningRecord))
                  || (streamType == EnStreamType.EventSpikeCutouts && specificType == EnStreamSpecificType.SpikeCutouts)
                  || (streamType == EnStreamType.EventSpikeTimeStamps && specificType == EnStreamSpecificType.SpikeTimeStamps))
                {
                  // these event streams use the same meta data for the analog event and aux analog stream
                  ss.MeaLayout = streamSettingsPersistent.RecorderDataFileSettings.GetMeaLayoutAnalog();
                }
                else if (streamType == EnStreamType.RawData)
                {
                  ss.MeaLayout = streamSettingsPersistent.RecorderDataFileSettings.GetMeaLayoutRaw();
                }
                else if (streamType == EnStreamType.FilteredData
                  && (specificType == EnStreamSpecificType.FilteredData || specificType == EnStreamSpecificType.Snippet
                  || specificType == EnStreamSpecificType.SingleTransient))
                {
                  ss.MeaLayout = streamSettingsPersistent.RecorderDataFileSettings.GetMeaLayoutFiltered();
                }
                else if (streamType == EnStreamType.CrossChannelEvent && specificType == EnStreamSpecificType.ActivityScan)
                {
                  ss.MeaLayout = streamSettingsPersistent.RecorderDataFileSettings.GetMeaLayoutAnalog();
                }
                else if (streamType == EnStreamType.Quality && specificType == EnStreamSpecificType.Quality)
                {
                  ss.MeaLayout = streamSettingsPersistent.RecorderDataFileSettings.GetMeaLayoutAnalog();
                }
              }
            }
            
            // read recorder header for backward compatibility
            streamSettingsPersistent.RecorderDataFileSettings.FileGuid = recorderSettingsHeader.Guid;
            // These copies run before settingsResult is checked, so the header values overwrite
            // the stream settings even when that parse reported failure.
            streamSettingsPersistent.RecorderDataFileSettings.FileDate = recorderSettingsHeader.FileDate;
            streamSettingsPersistent.RecorderDataFileSettings.CultureName = recorderSettingsHeader.CultureName;
            streamSettingsPersistent.RecorderDataFileSettings.Description = recorderSettingsHeader.Description;

            // On this failure path streamSettingsPersistent is still assigned, unlike the
            // exception paths below, which null it.
            if (!settingsResult.IsOK())
            {
              result = ResultTuple.CreateFailTuple("Failed to serialize XML: " + settingsResult.Message);
            }
            else
            {
              result = ResultTuple.CreateOkTuple();
            }

            // Trigger loading can only downgrade to a trace warning for null references; the
            // result chosen above is kept.
            try
            {
              XElement experiment = document.Root.Element("Experiment");
              if (experiment != null)
              {
                LoadRecorderSettings(experiment, streamSettingsPersistent);
              }
            }
            catch (NullReferenceException ex)
            {
              Trace.TraceWarning("LoadRecorderSettings for " + path + " failed: " + ex.Message);
            }

            // The Experiment element is looked up again, so esi is filled only when both the flag
            // is set and the element exists.
            if (doLoadExperiment)
            {
              try
              {
                XElement experiment = document.Root.Element("Experiment");
                if (experiment != null)
                {
                  // Exceptions other than NullReferenceException thrown inside, such as from
                  // int.Parse, escape this block and make the whole open fail through the generic
                  // handler.
                  LoadExperimentSettings(experiment, out esi);
                }
              }
              catch (NullReferenceException ex)
              {
                Trace.TraceWarning("LoadExperimentSettings for " + path + " failed: " + ex.Message);
              }
            }
          }
        }
      }
      catch (XmlException ex)
      {
        // The handlers null the out settings so a fail tuple caused by an exception never comes
        // with a partly parsed object.
        result = ResultTuple.CreateFailTuple("Invalid settings file data format in file: " + path + "\n" + ex.Message);
        streamSettingsPersistent = null;
        return result;
      }
      catch (NullReferenceException ex)
      {
        result = ResultTuple.CreateFailTuple("Null reference in file: " + path + "\n" + ex.Message);
        streamSettingsPersistent = null;
        return result;
      }
      catch (Exception ex)
      {
        result = ResultTuple.CreateFailTuple(ex.Message);
        streamSettingsPersistent = null;
        return result;
      }
      return result;
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Returns an empty string when there is no Experiment element, but throws
    /// NullReferenceException when Experiment exists without OriginalFileName; the caller catches
    /// that.
    /// </summary>
    private string LoadOriginalFilename(XElement root)
    {
      XElement experiment = root.Element("Experiment");
      if (experiment != null)
      {
        return experiment.Element("OriginalFileName").Value;
      }
      else
      {
        return String.Empty;
      }
    }

    /// <summary>
    /// Only instruments whose UniqueName is exactly "Recorder" are used. If several match, later
    /// ones overwrite the trigger values set by earlier ones. A missing Instruments, ID, Settings
    /// or RecorderSettings element throws NullReferenceException, which the caller logs.
    /// </summary>
    private void LoadRecorderSettings(XElement root, StreamSettingsPersistent recorderSettings)
    {
      foreach (XElement instr in root.Element("Instruments").Elements("Instrument"))
      {
        if (instr.Element("ID").Element("UniqueName").Value == "Recorder")
        {
          XElement recorder = instr.Element("Settings").Element("RecorderSettings").Element("TriggerSetup");
          // Start and stop are read from the same TriggerSetup element and write separate fields,
          // so their order does not matter.
          LoadStartTrigger(recorderSettings, recorder);
          LoadStopTrigger(recorderSettings, recorder);
        }
      }
    }

    /// <summary>
    /// Builds one InstrumentInfo per Instrument element and adds each to a new
    /// ExperimentSettingsInfo. Without an Instruments element, esi is returned empty rather than
    /// null.
    /// </summary>
    private void LoadExperimentSettings(XElement root, out ExperimentSettingsInfo esi)
    {
      esi = new ExperimentSettingsInfo();

      IEnumerable<XElement> instruments = root.Element("Instruments")?.Elements("Instrument");

      if (instruments == null)
      {
        return;
      }

      foreach (XElement instr in instruments)
      {
        ExperimentSettingsInfo.InstrumentInfo instInfo = new ExperimentSettingsInfo.InstrumentInfo();
        XElement element;

        element = instr.Element("ID").Element("UniqueName");
        // ID and UniqueName are required here; DisplayName below may be absent and then stays
        // null.
        instInfo.UniqueName = element.Value;

        element = instr.Element("ID").Element("DisplayName");
        instInfo.DisplayName = element?.Value;

        element = instr.Element("ID").Element("Instance");
        // int.Parse rejects a null string, so a missing Instance element throws instead of
        // defaulting to zero.
        instInfo.Instance = int.Parse(element?.Value);

        XElement instrumentData = instr.Element("InstrumentData");
        // IsEmpty is true for a self-closing element with no content, so such an element is
        // treated as having no instrument data.
        if (instrumentData != null && !instrumentData.IsEmpty)
        {
          XElement dataSourceElt = instrumentData.Element("DataSource");
          if (dataSourceElt != null)
          {
            instInfo.IsDataSource = true;

            ExperimentSettingsInfo.DataSourceInfo dataSourceInfo = new ExperimentSettingsInfo.DataSourceInfo();

            dataSourceInfo.DeviceName = dataSourceElt.Element("DeviceID").Element("DeviceName").Value;
            dataSourceInfo.SerialNumber = dataSourceElt.Element("DeviceID").Element("SerialNumber").Value;

            // The null-conditional lets a missing PropertyDataSource skip the sample rate instead
            // of throwing.
            XElement prop = dataSourceElt.Element("PropertyDataSource")?.Element("SampleRateElectrodes");

            if (prop != null)
            {
              // decimal.Parse uses the current culture, so a value such as "20000.5" depends on
              // the decimal separator of the machine reading the file.
              dataSourceInfo.SampleRateElectrodes = decimal.Parse(prop.Value);
            }

            prop = dataSourceElt.Element("PropertyDataSource")?.Element("Tick");
            if (prop != null)
            {
              dataSourceInfo.Tick = int.Parse(prop.Value);
            }

            instInfo.DataSourceInfo = dataSourceInfo;
          }
        }

        XElement settings = instr.Element("Settings");
        if (settings != null)
        {
          XElement elem = settings.Element("DataAcquisitionSettings");
          if (elem != null)
          {
            ExperimentSettingsInfo.DataAcquisitionSettingsInfo das = new ExperimentSettingsInfo.DataAcquisitionSettingsInfo();

            XElement vssElem = elem.Element("VideoSyncSettings");
            if (vssElem != null)
            {
              // bool.Parse accepts "True" or "False" in any letter case, and throws on anything
              // else.
              das.VideoSyncEnabled = bool.Parse(vssElem.Element("IsEnabled").Value);
            }
            element = elem.Element("UserDefinedName");
            instInfo.UserDefinedName = element?.Value;

            instInfo.DataAcquisitionSettingsInfo = das;
          }
          else
          {
            // Without a DataAcquisitionSettings element the first UserDefinedName anywhere below
            // Settings is used; First throws when there is none, which fails the whole open
            // through the generic handler.
            instInfo.UserDefinedName = settings.Descendants("UserDefinedName").First().Value;
          }
        }

        esi.AddInstrumentSettingsInfo(instInfo);
      }
    }

    /// <summary>
    /// An empty TriggerType leaves the previous start trigger type in place. Enum.Parse needs an
    /// exact, case-sensitive member name, and an unknown name or a malformed Guid throws, which the
    /// generic handler in OpenSettingsFile reports as a failed open.
    /// </summary>
    private void LoadStartTrigger(StreamSettingsPersistent recorderSettings, XElement rec)
    {
      XElement startTrigger = rec.Element("StartTriggerConfiguration");
      if (startTrigger != null)
      {
        XElement tt = startTrigger.Element("TriggerType");
        if (tt != null)
        {
          if (tt.Value != "")
          {
            EnTriggerType et = (EnTriggerType)Enum.Parse(typeof(EnTriggerType), tt.Value);
            recorderSettings.RecorderDataFileSettings.StartTriggerType = et;
          }
        }
        XElement guidElement = startTrigger.Element("EventStreamIDStart")?.Element("Guid");
        if (guidElement != null)
        {
          Guid guid = Guid.Parse(guidElement.Value);
          recorderSettings.RecorderDataFileSettings.StartTriggerStreamGuid = guid;
        }
      }
    }

    /// <summary>
    /// Mirrors LoadStartTrigger but reads StopTriggerConfiguration and EventStreamIDStop and writes
    /// the stop fields.
    /// </summary>
    private void LoadStopTrigger(StreamSettingsPersistent recorderSettings, XElement rec)
    {
      XElement stopTrigger = rec.Element("StopTriggerConfiguration");
      if (stopTrigger != null)
      {
        XElement tt = stopTrigger.Element("TriggerType");
        if (tt != null)
        {
          if (tt.Value != "")
          {
            EnTriggerType et = (EnTriggerType)Enum.Parse(typeof(EnTriggerType), tt.Value);
            recorderSettings.RecorderDataFileSettings.StopTriggerType = et;
          }
        }
        XElement guidElement = stopTrigger.Element("EventStreamIDStop")?.Element("Guid");
        if (guidElement != null)
        {
          Guid guid = Guid.Parse(guidElement.Value);
          recorderSettings.RecorderDataFileSettings.StopTriggerStreamGuid = guid;
        }
      }
    }

    #endregion
  }
}
