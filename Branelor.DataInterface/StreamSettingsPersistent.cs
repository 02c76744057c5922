/*
 * Holds a recording's list of stream settings together with its data-file information. It answers
 * which kinds of stream the recording contains and converts both parts to and from an XML string.
 * The query methods pick entries from AllSettings by StreamType and SpecificType and return the
 * first match, all matches or a flag; each MeaLayout getter calls its Has method first and yields
 * null when that is false. MakeSettingsFileInfo builds on these queries to fill a SettingsFileInfo
 * summary, and the static GetRawDataFileSize then uses such a summary to find the raw data file on
 * disk and record its size. ToXmlString writes the version, the raw data-file XML and each setting
 * in order; FromXmlString reads that layout back and rebuilds electrode multiwell information for
 * version 1 data files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Diagnostics;

using Branelor.Tools;
using Branelor.MeaConfigurations;
using NorneMex.Core.Streams;

namespace Branelor.DataInterface
{
    /// <summary>
    /// Every query scans AllSettings, which both constructors set to an empty list, so queries on a
    /// new instance find nothing. RecorderDataFileSettings must be non-null before GetDataFileName,
    /// MakeSettingsFileInfo or ToXmlString is called, since each of them dereferences it.
    /// </summary>
    public class StreamSettingsPersistent
    {
        /// <summary>
        /// Format version written as the root attribute by ToXmlString. Both constructors set it to
        /// 2, and FromXmlString overwrites it with the value read from the XML.
        /// </summary>
        public int Version { get; private set; }

        // Contains all StreamSettings objects
        public List<StreamSettings> AllSettings { get; private set; }

        // Contains settings and infos about the data file.
        public DataFileInfo RecorderDataFileSettings { get; private set; }

		/// <summary>
		/// Public, static and not readonly, so assigning it changes the extension that
		/// GetDataFileName appends for every instance.
		/// </summary>
		public static string SampledDataFileExtension = "msrd";
        /// <summary>
        /// Builds the name from the base name and at most one selection. With AllInOneFile set, or
        /// with neither selection given, the result is base plus extension. With only an array
        /// name, for example base "rec" and array "A1", the result is "rec_A1.msrd". With only a
        /// serial number, the serial takes the array's place. If AllInOneFile is false and both
        /// selections are non-empty, no branch matches.
        /// </summary>
        public string GetDataFileName(string baseFileName, string selectedArrayName, string selectedSerialNumber)
        {
            // AllInOneFile is tested first, so a single-file recording ignores both selections
            // even when they are given.
            if (RecorderDataFileSettings.AllInOneFile ||
                (string.IsNullOrEmpty(selectedArrayName) && string.IsNullOrEmpty(selectedSerialNumber)))
            {
                return baseFileName + "." + SampledDataFileExtension;
            }
            if (!string.IsNullOrEmpty(selectedArrayName) && string.IsNullOrEmpty(selectedSerialNumber))
            {
                return baseFileName + "_" + selectedArrayName + "." + SampledDataFileExtension;
            }
            if (string.IsNullOrEmpty(selectedArrayName) && !string.IsNullOrEmpty(selectedSerialNumber))
            {
                return baseFileName + "_" + selectedSerialNumber + "." + SampledDataFileExtension;
            }
			// should never happen
            return null;
        }
        /// <summary>
        /// Returns the first SampledDataStreamSettings whose ID is Electrode/Voltage, or null when
        /// there is none. OfType skips plain StreamSettings entries, so a non-sampled entry with
        /// the same IDs is never returned. HasElectrodeRawData and GetElectrodeMeaLayout are both
        /// built on this lookup.
        /// </summary>
        public SampledDataStreamSettings GetElectrodeRawDataSettings()
        {
            return AllSettings.OfType<SampledDataStreamSettings>().FirstOrDefault(dsi => dsi.StreamID.StreamType == EnStreamType.Electrode && dsi.StreamID.SpecificType == EnStreamSpecificType.Voltage);
        }
        public bool HasElectrodeRawData()
        {
            return GetElectrodeRawDataSettings() != null;
        }
        /// <summary>
        /// Runs the lookup twice, once through HasElectrodeRawData and once to read the layout. A
        /// null result means there is no electrode raw stream.
        /// </summary>
        public MeaLayout GetElectrodeMeaLayout()
        {
            if (!HasElectrodeRawData())
                return null;
            else
                return GetElectrodeRawDataSettings().MeaLayout;
        }


        /// <summary>
        /// Delegates to the static StreamSettings.GetMeaLayout over the whole list.
        /// MakeSettingsFileInfo makes the same call to choose between the global layout and its
        /// analog or digital fallbacks.
        /// </summary>
        public MeaLayout GetGlobalMeaLayout()
        {
            return StreamSettings.GetMeaLayout(AllSettings);
        }
        /// <summary>
        /// Unlike the single-stream lookups, this keeps every entry, sampled or not, whose stream
        /// type is Electrode or CMOSAnalog and whose specific type is FilterRaw. It can therefore
        /// hold one filter stream per source, and the list is rebuilt on each call.
        /// </summary>
        public List<StreamSettings> GetFilterDataSettings()
        {
            return AllSettings.Where(dsi => (dsi.StreamID.StreamType == EnStreamType.Electrode ||
                                                                dsi.StreamID.StreamType == EnStreamType.CMOSAnalog) &&
                                                                dsi.StreamID.SpecificType == EnStreamSpecificType.FilterRaw).ToList();
        }
        public bool HasFilterData()
        {
            // Rebuilds the whole filter list only to count it, so any FilterRaw entry of the two
            // stream types makes this true.
            return GetFilterDataSettings().Count > 0;
        }
        /// <summary>
        /// Takes the layout of the first filter stream only. First cannot throw here, because
        /// HasFilterData has just confirmed the list is non-empty.
        /// </summary>
        internal MeaLayout GetFilterMeaLayout()
        {
            if (!HasFilterData())
                return null;
            else
                return GetFilterDataSettings().First().MeaLayout;
        }
        /// <summary>
        /// Analog raw data is the CMOSAnalog/AnalogVoltage sampled stream. The gyroscope,
        /// acceleration and opto-stimulation lookups below share the CMOSAnalog type and differ
        /// only in the specific type, so the SpecificType alone tells them apart.
        /// </summary>
        public SampledDataStreamSettings GetAnalogRawDataSettings()
        {
            return AllSettings.OfType<SampledDataStreamSettings>().FirstOrDefault(dsi => dsi.StreamID.StreamType == EnStreamType.CMOSAnalog && dsi.StreamID.SpecificType == EnStreamSpecificType.AnalogVoltage);
        }
        public bool HasAnalogRawData()
        {
            return GetAnalogRawDataSettings() != null;
        }
        /// <summary>
        /// This layout is the first fallback that MakeSettingsFileInfo uses for the MEA name and ID
        /// when no global layout exists.
        /// </summary>
        internal MeaLayout GetAnalogRawMeaLayout()
        {
            if (!HasAnalogRawData())
                return null;
            else
                return GetAnalogRawDataSettings().MeaLayout;
        }
        public bool HasGyroscopeData()
        {
            return GetGyroscopeDataSettings() != null;
        }
        /// <summary>
        /// Returns the first sampled stream of type CMOSAnalog with specific type Angle, or null.
        /// HasGyroscopeData and GetGyroscopeMeaLayout both depend on it.
        /// </summary>
        public SampledDataStreamSettings GetGyroscopeDataSettings()
        {
            return AllSettings.OfType<SampledDataStreamSettings>().FirstOrDefault(dsi => dsi.StreamID.StreamType == EnStreamType.CMOSAnalog && dsi.StreamID.SpecificType == EnStreamSpecificType.Angle);
        }
        internal MeaLayout GetGyroscopeMeaLayout()
        {
            if (!HasGyroscopeData())
                return null;
            else
                return GetGyroscopeDataSettings().MeaLayout;
        }
        public bool HasAccelerationData()
        {
            return GetAccelerationDataSettings() != null;
        }
        /// <summary>
        /// Acceleration data is the first sampled CMOSAnalog stream whose specific type is
        /// Acceleration, or null when there is none.
        /// </summary>
        public SampledDataStreamSettings GetAccelerationDataSettings()
        {
            return AllSettings.OfType<SampledDataStreamSettings>().FirstOrDefault(dsi => dsi.StreamID.StreamType == EnStreamType.CMOSAnalog && dsi.StreamID.SpecificType == EnStreamSpecificType.Acceleration);
        }
        public bool HasOptoStimData()
        {
            return GetOptoStimDataSettings() != null;
        }
        /// <summary>
        /// Opto-stimulation data is the first sampled CMOSAnalog stream whose specific type is
        /// OptoStim, or null when there is none.
        /// </summary>
        public SampledDataStreamSettings GetOptoStimDataSettings()
        {
            return AllSettings.OfType<SampledDataStreamSettings>().FirstOrDefault(dsi => dsi.StreamID.StreamType == EnStreamType.CMOSAnalog && dsi.StreamID.SpecificType == EnStreamSpecificType.OptoStim);
        }
        internal MeaLayout GetAccelerationMeaLayout()
        {
            if (!HasAccelerationData())
                return null;
            else
                return GetAccelerationDataSettings().MeaLayout;
        }
        /// <summary>
        /// Returns null when HasOptoStimData is false; otherwise it returns the layout of the same
        /// stream that GetOptoStimDataSettings finds.
        /// </summary>
        internal MeaLayout GetOptoStimMeaLayout()
        {
            if (!HasOptoStimData())
                return null;
            else
                return GetOptoStimDataSettings().MeaLayout;
        }
        /// <summary>
        /// Digital raw data comes from the Housekeeping stream type with the DigitalLogic specific
        /// type. The sideband and quality lookups further down use the same Housekeeping type with
        /// other specific types.
        /// </summary>
        public SampledDataStreamSettings GetDigitalRawDataSettings()
        {
            return AllSettings.OfType<SampledDataStreamSettings>().FirstOrDefault(dsi => dsi.StreamID.StreamType == EnStreamType.Housekeeping && dsi.StreamID.SpecificType == EnStreamSpecificType.DigitalLogic);
        }
        public bool HasDigitalRawData()
        {
            return GetDigitalRawDataSettings() != null;
        }
        /// <summary>
        /// MakeSettingsFileInfo takes the MEA name and ID from this layout when there is neither a
        /// global layout nor analog raw data.
        /// </summary>
        internal MeaLayout GetDigitalRawMeaLayout()
        {
            if (!HasDigitalRawData())
                return null;
            else
                return GetDigitalRawDataSettings().MeaLayout;
        }
        /// <summary>
        /// Returns null without a quality stream; otherwise it returns the layout of the first
        /// Housekeeping/QualityValues sampled stream, found by a second scan of AllSettings.
        /// </summary>
        internal MeaLayout GetQualityMeaLayout()
        {
            if (!HasQualityData())
                return null;
            else
                return GetQualityDataSettings().MeaLayout;
        }
        /// <summary>
        /// Uses the TbsiQualityValues lookup, which is kept separate from the QualityValues lookup
        /// behind GetQualityMeaLayout.
        /// </summary>
        internal MeaLayout GetTbsiQualityMeaLayout()
        {
            if (!HasTbsiQualityData())
                return null;
            else
                return GetTbsiQualityDataSettings().MeaLayout;
        }
        /// <summary>
        /// Cross-channel data is a sampled stream of type Electrode or CMOSAnalog with the
        /// NotchFilter specific type. The scan returns on the first match, so it costs at most one
        /// pass over AllSettings.
        /// </summary>
        public bool HasCrossChannelData()
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Electrode || sds.StreamID.StreamType == EnStreamType.CMOSAnalog)
                    {
                        if (sds.StreamID.SpecificType == EnStreamSpecificType.NotchFilter)
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Matches only a sampled stream whose stream type and specific type are both Housekeeping.
        /// This keeps the DigitalLogic, QualityValues and TbsiQualityValues housekeeping streams
        /// out of the sideband result.
        /// </summary>
        public bool HasSidebandData() // only housekeeping can be used as a pure sideband stream
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Housekeeping && sds.StreamID.SpecificType == EnStreamSpecificType.Housekeeping)
                            return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Applies the same test as GetQualityDataSettings but returns a flag instead of the
        /// stream. The two must stay in step, because GetQualityMeaLayout calls the getter whenever
        /// this returns true.
        /// </summary>
        public bool HasQualityData()
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Housekeeping && sds.StreamID.SpecificType == EnStreamSpecificType.QualityValues)
                            return true;
                }
            }
            return false;
        }
        /// <summary>
        /// TbsiQualityValues is checked separately from QualityValues, so a recording can report
        /// either kind of quality data without the other.
        /// </summary>
        public bool HasTbsiQualityData()
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Housekeeping && sds.StreamID.SpecificType == EnStreamSpecificType.TbsiQualityValues)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the same stream that HasSidebandData detects, which is the first sampled
        /// Housekeeping/Housekeeping entry, or null when there is none.
        /// </summary>
        public SampledDataStreamSettings GetSidebandDataSettings()
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings dsi = (SampledDataStreamSettings)item;
                    if (dsi.StreamID.StreamType == EnStreamType.Housekeeping && dsi.StreamID.SpecificType == EnStreamSpecificType.Housekeeping)
                        return dsi;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the stream that HasQualityData detects. MakeSettingsFileInfo reads its sample
        /// rate and channel state map.
        /// </summary>
        public SampledDataStreamSettings GetQualityDataSettings()
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Housekeeping && sds.StreamID.SpecificType == EnStreamSpecificType.QualityValues)
                            return sds;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first sampled Housekeeping/TbsiQualityValues entry, the one
        /// HasTbsiQualityData detects, or null.
        /// </summary>
        public SampledDataStreamSettings GetTbsiQualityDataSettings()
        {
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Housekeeping && sds.StreamID.SpecificType == EnStreamSpecificType.TbsiQualityValues)
                        return sds;
                }
            }
            return null;
        }

        /// <summary>Returns all sampled data streams</summary>
        /// <returns>list with SampledDataStreamSettings objects</returns>
        public List<SampledDataStreamSettings> GetSampledDataStreamSettings()
        {
            // Filters by runtime type alone, so every SampledDataStreamSettings appears whatever
            // its stream type, in AllSettings order. A list with no sampled entries gives an empty
            // result, not null.
            List<SampledDataStreamSettings> list = new List<SampledDataStreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    list.Add((SampledDataStreamSettings)item);
                }
            }
            return list;
        }

        /// <summary>
        /// Gets the settings of the sample rate stream with the specified stream ID.
        /// </summary>
        /// <returns>the matching SampledDataStreamSettings object or null</returns>
        public SampledDataStreamSettings GetSampledDataStreamSettings(StreamID streamID)
        {
            // Stops at the first entry whose StreamID equals the argument. The as cast then yields
            // null if that entry is a plain StreamSettings, even when a later sampled entry has an
            // equal ID.
            foreach (var item in AllSettings)
            {
                if (item.StreamID.Equals(streamID))
                {
                    return item as SampledDataStreamSettings;
                }
            }
            return null;
        }

        /// <summary>Returns true if the settings contain trigger event information</summary>
        /// <returns>true if trigger information is there</returns>
        public bool HasTriggerEvents()
        {
            // Any entry of type Event counts, whatever its specific type and whether or not it is
            // sampled. GetTriggerEventSettings gathers exactly the entries this test finds.
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Event)
                    return true;
            }
            return false;
        }

        /// <summary>Returns true if the settings contain segment information</summary>
        /// <returns>true if segment information is there</returns>
        public bool HasSegments()
        {
            // Requires a sampled entry of type Segment with any specific type; a non-sampled
            // Segment entry does not count.
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings && (item.StreamID.StreamType == EnStreamType.Segment))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if the settings contain spike timestamps as a sample rate stream
        /// </summary>
        /// <returns>true if spike stream is there</returns>
        public bool HasSpikeTimestamps()
        {
            // Matches any Spike/SpikeTimestamps entry, sampled or not. GetTimestampSettings()
            // collects the same set, which MakeSettingsFileInfo uses for the tooltip and the
            // stream IDs.
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Spike && item.StreamID.SpecificType == EnStreamSpecificType.SpikeTimestamps)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the list of settings that contain trigger event information.
        /// </summary>
        /// <returns>list with StreamSettings objects</returns>
        public List<StreamSettings> GetTriggerEventSettings()
        {
            List<StreamSettings> list = new List<StreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Event)
                    list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Returns true if the settings contain spike cutout information.
        /// </summary>
        /// <returns>true if spike cutout stream is there</returns>
        public bool HasSpikeCutouts()
        {
            // Accepts cutouts from either Segment or Sweep streams, as long as the entry is
            // sampled and its specific type is Cutout.
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Segment || sds.StreamID.StreamType == EnStreamType.Sweep)
                    {
                        if (sds.StreamID.SpecificType == EnStreamSpecificType.Cutout)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the settings for the spike time stamps.
        /// </summary>
        /// <returns>List with StreamSettings objects</returns>
        public List<StreamSettings> GetTimestampSettings()
        {
            // Collects every Spike/SpikeTimestamps entry in list order, and MakeSettingsFileInfo
            // adds their StreamIDs and tooltip lines in that same order.
            List<StreamSettings> list = new List<StreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Spike && item.StreamID.SpecificType == EnStreamSpecificType.SpikeTimestamps)
                    list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Gets the settings for the given stream ID's StreamSettings.
        /// </summary>
        public StreamSettings GetTimestampSettings(StreamID streamID)
        {
            // Matches on StreamID alone, without checking stream or specific type, so it returns
            // the first entry with that ID, or null.
            foreach (var item in AllSettings)
            {
                if (item.StreamID.Equals(streamID))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// The list of settings that contain cutout information about the extracted spikes.
        /// </summary>
        /// <returns>List with StreamSettings objects</returns>
        public List<StreamSettings> GetCutoutSettings()
        {
            // Collects only entries of type Segment with the Cutout specific type, sampled or not,
            // in AllSettings order.
            List<StreamSettings> list = new List<StreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Segment && item.StreamID.SpecificType == EnStreamSpecificType.Cutout)
                    list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Gets the settings for the given stream ID's StreamSettings.
        /// </summary>
        public StreamSettings GetCutoutSettings(StreamID streamID)
        {
            // Performs the same ID-only search as GetTimestampSettings(StreamID): the first equal
            // StreamID wins, whatever kind of entry it is.
            foreach (var item in AllSettings)
            {
                if (item.StreamID.Equals(streamID))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns true if the settings contain sweep information.
        /// </summary>
        /// <returns>true if sweep information is available</returns>
        public bool HasSweeps()
        {
            // Sweeps are sampled entries of type Sweep with the SweepVoltage specific type. Sweep
            // streams with the Cutout specific type are not counted here.
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Sweep && sds.StreamID.SpecificType == EnStreamSpecificType.SweepVoltage)
                            return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the settings contain average sweep information.
        /// </summary>
        /// <returns>true if average information is there</returns>
        public bool HasAverages()
        {
            // Averages require a sampled entry of type Average with the AverageVoltage specific
            // type.
            foreach (var item in AllSettings)
            {
                if (item is SampledDataStreamSettings)
                {
                    SampledDataStreamSettings sds = (SampledDataStreamSettings)item;
                    if (sds.StreamID.StreamType == EnStreamType.Average && sds.StreamID.SpecificType == EnStreamSpecificType.AverageVoltage)
                            return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the list of settings that contain sweep information.
        /// </summary>
        /// <returns>list of StreamSettings objects</returns>
        public List<StreamSettings> GetSweepsSettings()
        {
            // Unlike HasSweeps, this does not require a sampled entry; only the Sweep/SweepVoltage
            // pair is checked.
            List<StreamSettings> list = new List<StreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Sweep && item.StreamID.SpecificType == EnStreamSpecificType.SweepVoltage)
                    list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Gets the list of settings that contain average sweep information.
        /// </summary>
        /// <returns>list of StreamSettings objects</returns>
        public List<StreamSettings> GetAveragesSettings()
        {
            // Uses the same Average/AverageVoltage pair as HasAverages, but any StreamSettings
            // entry qualifies.
            List<StreamSettings> list = new List<StreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Average && item.StreamID.SpecificType == EnStreamSpecificType.AverageVoltage)
                    list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Gets the list of settings that contain cross channel (notch filter) information.
        /// </summary>
        /// <returns>list of StreamSettings objects</returns>
        public List<StreamSettings> GetCrossChannelDataSettings()
        {
            // Collects entries of type Electrode or CMOSAnalog with the NotchFilter specific type,
            // sampled or not, in AllSettings order.
            List<StreamSettings> list = new List<StreamSettings>();
            foreach (var item in AllSettings)
            {
                if (item.StreamID.StreamType == EnStreamType.Electrode || item.StreamID.StreamType == EnStreamType.CMOSAnalog)
                {
                    if (item.StreamID.SpecificType == EnStreamSpecificType.NotchFilter)
                        list.Add(item);
                }
            }
            return list;
        }


        /// <summary>
        /// Constructs a new StreamSettingsPersistent object.
        /// Version is set to 2, the data file info is new and the settings list is empty.
        /// </summary>
        public StreamSettingsPersistent()
        {
            // ToXmlString writes version 2 for any instance not created by FromXmlString.
            // FromXmlString also starts from this constructor and then overwrites the value.
            Version = 2;
            // A fresh DataFileInfo keeps RecorderDataFileSettings non-null, which GetDataFileName
            // and MakeSettingsFileInfo both need.
            RecorderDataFileSettings = new DataFileInfo();
            AllSettings = new List<StreamSettings>();
        }
        /// <summary>
        /// Stores the given data-file info as passed. If dfi is null, any later member that reads
        /// RecorderDataFileSettings fails with a NullReferenceException.
        /// </summary>
        public StreamSettingsPersistent(DataFileInfo dfi)
        {
			Version = 2;
            RecorderDataFileSettings = dfi;
            AllSettings = new List<StreamSettings>();
        }
        /// <summary>
        /// Fills a SettingsFileInfo summary in this order: file fields copied from the data-file
        /// info, one Has flag per stream kind, the MEA name and ID with the array names, recording
        /// times and triggers, and then each present stream's sample rate, channel counts, tooltip
        /// text and StreamIDs. When setSelection is true, each selection flag is set to its Has
        /// flag, so present kinds are selected and absent kinds are not.
        /// </summary>
        public void MakeSettingsFileInfo(SettingsFileInfo info, bool setSelection)
        {
            info.AllInOneFile = RecorderDataFileSettings.AllInOneFile;
            info.FileGuid = this.RecorderDataFileSettings.FileGuid;
            info.FileDate = this.RecorderDataFileSettings.FileDate;
            info.Description = this.RecorderDataFileSettings.Description;
            // Each flag runs its own scan of AllSettings, and the same queries run again further
            // down. The cost therefore grows with the list length times the number of stream
            // kinds.
            info.HasElectrodeRawData = HasElectrodeRawData();
            info.HasAnalogRawData = HasAnalogRawData();
            info.HasGyroscopeData = HasGyroscopeData();
            info.HasAccelerationData = HasAccelerationData();
            info.HasOptoStimData = HasOptoStimData();
            info.HasDigitalRawData = HasDigitalRawData();
            info.HasQualityData = HasQualityData();
            info.HasTbsiQualityData = HasTbsiQualityData();
            info.HasTriggerEvents = HasTriggerEvents();
			info.HasSpikeTimestamps = HasSpikeTimestamps();
			info.HasSpikeCutouts = HasSpikeCutouts();
			info.HasSweeps = HasSweeps();
            info.HasAverages = HasAverages();
            info.HasFilterData = HasFilterData();
            info.HasCrossChannelData = HasCrossChannelData();
            info.MultiLinearType = this.RecorderDataFileSettings.MultiLinearType;
            info.MultiLinearLayoutInfo = this.RecorderDataFileSettings.MultiLinearLayoutInfo;
            info.W2100MultiWell = this.RecorderDataFileSettings.W2100MultiWell;

            // When setSelection is false, the selection flags already in info are left as they
            // were while everything else is refreshed.
            if (setSelection)
            {
                info.IsElectrodeRawDataSelected = HasElectrodeRawData();
                info.IsAnalogRawDataSelected = HasAnalogRawData();
                info.IsGyroscopeDataSelected = HasGyroscopeData();
                info.IsAccelerationDataSelected = HasAccelerationData();
                info.IsOptoStimDataSelected = HasOptoStimData();
                info.IsDigitalRawDataSelected = HasDigitalRawData();
                info.IsQualityDataSelected = HasQualityData();
                info.IsTbsiQualityDataSelected = HasTbsiQualityData();
                info.IsTriggerEventsSelected = HasTriggerEvents();
                info.IsSpikeTimestampsSelected = HasSpikeTimestamps();
                info.IsSpikeCutoutsSelected = HasSpikeCutouts();
                info.IsSweepsSelected = HasSweeps();
                info.IsAveragesSelected = HasAverages();
                info.IsFilterDataSelected = HasFilterData();
                info.IsCrossChannelDataSelected = HasCrossChannelData();
            }
            // When a global layout exists, it supplies the MEA name and ID and the array names.
            // For example, a layout reporting 4 arrays sets IsMultiwellLayout and appends the
            // names for indices 0 to 3.
            MeaLayout m = StreamSettings.GetMeaLayout(AllSettings);
            if (m != null)
            {
                info.MeaName = m.MeaName;
                info.MeaID = m.MeaID;
                // IsMultiwellLayout is true only with more than one array. A single array leaves
                // it false but still adds that one name below.
                info.IsMultiwellLayout = m.GetNumberOfArrays() > 1;
                int j = m.GetNumberOfArrays();
                for (int i = 0; i < j; i++)
                {
                    string arrayName = m.GetArrayNameFromArrayIndex(i);
                    // info.ArrayNames is appended to, not replaced, so any names it already held
                    // stay in front of these.
                    info.ArrayNames.Add(arrayName);
                }
            }
            else
            {
                // Without a global layout, analog raw data supplies the name and ID first, then
                // digital raw data; with neither, both become empty strings, and the layout is
                // never marked multiwell.
                if (HasAnalogRawData())
                {
                    info.MeaName = GetAnalogRawMeaLayout().MeaName;
                    info.MeaID = GetAnalogRawMeaLayout().MeaID;
                }
                else if (HasDigitalRawData())
                {
                    info.MeaName = GetDigitalRawMeaLayout().MeaName;
                    info.MeaID = GetDigitalRawMeaLayout().MeaID;
                }
                else
                {
                    info.MeaName = string.Empty;
                    info.MeaID = string.Empty;
                }
                info.IsMultiwellLayout = false;
            }

            // The timing, trigger, software and source fields are copied straight from the
            // data-file info without conversion.
            info.TimeRecorderStart = this.RecorderDataFileSettings.DateTimeRecorderStart;
            info.TimeRecorderStop = this.RecorderDataFileSettings.DateTimeRecorderStop;
            info.TimeFirstRecordedData = this.RecorderDataFileSettings.DateTimeFirstRecordedData;
            info.RecordingDuration = this.RecorderDataFileSettings.Duration;
            info.StartTriggerStreamGuid = this.RecorderDataFileSettings.StartTriggerStreamGuid;
            info.StopTriggerStreamGuid = this.RecorderDataFileSettings.StopTriggerStreamGuid;
            info.StartTriggerType = this.RecorderDataFileSettings.StartTriggerType;
            info.StopTriggerType = this.RecorderDataFileSettings.StopTriggerType;
            info.SoftwareVersion = this.RecorderDataFileSettings.SwVersion;
            info.DataSource = this.RecorderDataFileSettings.DataSource;
            info.DeviceID = this.RecorderDataFileSettings.DeviceID;

            // Separate files per array are expected only when the data is not in one file and
            // MultiwellType is above zero. GetRawDataFileSize reads this flag to choose how it
            // looks for the file.
            info.IsMultiFile = !RecorderDataFileSettings.AllInOneFile && RecorderDataFileSettings.MultiwellType > 0;
            // StreamIDs is replaced, so it holds only the IDs this call gathers. They follow the
            // fixed block order below: electrode, analog, gyroscope, acceleration, opto-stim,
            // digital, quality, TBSI quality, timestamps, cutouts, sweeps, averages, filter,
            // cross-channel and trigger events.
            info.StreamIDs = new List<StreamID>();

            // Each single-stream block reads the sample rate from the stream, the total from its
            // layout's recording electrodes and the selected count from its channel state map. For
            // example, a 60-electrode layout with 52 channels selected gives totals of 60 and 52.
            if (HasElectrodeRawData())
            {
                SampledDataStreamSettings sdsi = GetElectrodeRawDataSettings();
                info.ElectrodeDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalElectrodeChannels = GetElectrodeMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedElectrodeChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasAnalogRawData())
            {
                SampledDataStreamSettings sdsi = GetAnalogRawDataSettings();
                info.AnalogDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalAnalogChannels = GetAnalogRawMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedAnalogChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasGyroscopeData())
            {
                SampledDataStreamSettings sdsi = this.GetGyroscopeDataSettings();
                info.GyroscopeDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalGyroscopeChannels = GetGyroscopeMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedGyroscopeChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasAccelerationData())
            {
                SampledDataStreamSettings sdsi = this.GetAccelerationDataSettings();
                info.AccelerationDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalAccelerationChannels = GetAccelerationMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedAccelerationChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasOptoStimData())
            {
                SampledDataStreamSettings sdsi = this.GetOptoStimDataSettings();
                info.OptoStimDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalOptoStimChannels = GetOptoStimMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedOptoStimChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasDigitalRawData())
            {
                SampledDataStreamSettings sdsi = GetDigitalRawDataSettings();
                info.DigitalDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalDigitalChannels = GetDigitalRawMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedDigitalChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasQualityData())
            {
                SampledDataStreamSettings sdsi = this.GetQualityDataSettings();
                info.QualityDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalQualityChannels = GetQualityMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedQualityChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            if (HasTbsiQualityData())
            {
                SampledDataStreamSettings sdsi = this.GetTbsiQualityDataSettings();
                info.TbsiQualityDataSampleRate = sdsi.PhysicalUnitInfoHandler.GetSampleRate();
                info.TotalTbsiQualityChannels = GetTbsiQualityMeaLayout().GetNumberOfRecordingElectrodes();
                info.SelectedTbsiQualityChannels = sdsi.ChannelStateMap.GetNumberOfSelectedChannels();
                info.StreamIDs.Add(sdsi.StreamID);
            }
            // Builds one "Name: DisplayName-Instance" line for each timestamp stream that has a
            // source instrument. An entry without one adds no text but still adds its StreamID.
            if (HasSpikeTimestamps())
            {
                List<StreamSettings> ssList = GetTimestampSettings();
                info.SpikeTimestampToolTip = string.Empty;
                // The newline separator is appended only when IsLast is false, so two streams with
                // source instruments give "A: B-1\nC: D-2".
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    if ((ss.StreamID.SourceInstrumentID != null))
                    {
                        info.SpikeTimestampToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                        if (!ssListItem.IsLast)
                            info.SpikeTimestampToolTip += "\n";
                    }
                    info.StreamIDs.Add(ss.StreamID);
                }
            }
            // The cutout tooltip is built the same way from GetCutoutSettings, so only
            // Segment/Cutout streams add lines and IDs here.
            if (HasSpikeCutouts())
            {
                List<StreamSettings> ssList = GetCutoutSettings();
                info.SpikeCutoutToolTip = string.Empty;
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    if ((ss.StreamID.SourceInstrumentID != null))
                    {
						info.SpikeCutoutToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                        if (!ssListItem.IsLast)
                            info.SpikeCutoutToolTip += "\n";
                    }
                    info.StreamIDs.Add(ss.StreamID);
                }
            }

            // Sweeps and averages format every stream without testing SourceInstrumentID, so each
            // of these streams is expected to carry one; a null would throw inside the format
            // call.
            if (HasSweeps())
            {
                List<StreamSettings> ssList = GetSweepsSettings();
                info.SweepsToolTip = string.Empty;
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    info.SweepsToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                    if (!ssListItem.IsLast)
                        info.SweepsToolTip += "\n";
                    info.StreamIDs.Add(ss.StreamID);
                }
            }
            if (HasAverages())
            {
                List<StreamSettings> ssList = GetAveragesSettings();
                info.AveragesToolTip = string.Empty;
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    info.AveragesToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                    if (!ssListItem.IsLast)
                        info.AveragesToolTip += "\n";
                    info.StreamIDs.Add(ss.StreamID);
                }
            }
            // Lists each FilterRaw stream that has a source instrument, and adds every filter
            // StreamID whether or not it has one.
            if (HasFilterData())
            {
                List<StreamSettings> ssList = GetFilterDataSettings();
                info.FilterToolTip = string.Empty;
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    if (ss.StreamID.SourceInstrumentID != null)
                    {
                        info.FilterToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                        if (!ssListItem.IsLast)
                            info.FilterToolTip += "\n";
                    }
                    info.StreamIDs.Add(ss.StreamID);
                }
            }
            // Notch-filter StreamIDs are added after the filter IDs, and their tooltip lines use
            // the same format as the other loops.
            if (HasCrossChannelData())
            {
                List<StreamSettings> ssList = GetCrossChannelDataSettings();
                info.FilterToolTip = string.Empty;
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    if (ss.StreamID.SourceInstrumentID != null)
                    {
                        info.FilterToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                        if (!ssListItem.IsLast)
                            info.FilterToolTip += "\n";
                    }
                    info.StreamIDs.Add(ss.StreamID);
                }
            }
            // Trigger events cover every Event entry, sampled or not, and their IDs come last in
            // StreamIDs.
            if (HasTriggerEvents())
			{
                List<StreamSettings> ssList = GetTriggerEventSettings();
                info.TriggerEventToolTip = string.Empty;
                foreach (Branelor.Tools.ForeachHelper.Item<NorneMex.Core.Streams.StreamSettings> ssListItem in Branelor.Tools.ForeachHelper.WithIndex<NorneMex.Core.Streams.StreamSettings>(ssList))
                {
                    StreamSettings ss = ssListItem.Value;
                    if (ss.StreamID.SourceInstrumentID != null)
                    {
                        info.TriggerEventToolTip += string.Format("{0}: {1}-{2}", ss.StreamID.Name, ss.StreamID.SourceInstrumentID.DisplayName, ss.StreamID.SourceInstrumentID.Instance);
                        if (!ssListItem.IsLast)
                            info.TriggerEventToolTip += "\n";
                    }
                    info.StreamIDs.Add(ss.StreamID);
                }
            }
        }
        /// <summary>
        /// Static, so it reads only the info passed in: IsMultiFile, ArrayNames, the path, base
        /// name, extension and multilinear serial numbers. It records the raw file size in
        /// FileSize, or 0 together with NoRawDataFile when the file is absent.
        /// </summary>
        public static void GetRawDataFileSize(SettingsFileInfo info)
        {
            // Path.Combine joins the folder and base name with the platform separator. For
            // example, folder "data" and base "rec" give "data" plus separator plus "rec", and the
            // suffix and extension are appended below.
            string pathedDirAndFilename = Path.Combine(info.PathToDataFiles, info.BaseFileName);

            if (info.IsMultiFile)
            {
                // search files for all expected arrays:
                foreach (string arrayName in info.ArrayNames)
				{
                    // Array names starting with "?" are skipped, so no file is checked for them.
                    // For any other name, such as "A1" with extension "ext", the file
                    // "data/rec_A1.ext" is checked.
                    if (!arrayName.StartsWith("?"))
					{
                        // Standard
                        string filePath = pathedDirAndFilename + "_" + arrayName + "." + info.FileExtensionRawData;
                        if (File.Exists(filePath))
                        {
                            FileInfo fi = new FileInfo(filePath);
                            // FileSize is overwritten for each array, so after the loop it holds
                            // the size of the last checked file, or 0 if that file was absent.
                            // NoRawDataFile, once set by any absent file, is not cleared by a
                            // later file that is found.
                            info.FileSize = fi.Length;
                        }
                        else
                        { 
                            info.FileSize = 0;
                            info.DataFileErrorType = SettingsFileInfo.EnDataFileErrorType.NoRawDataFile;
                        }
                    }
				}
			}
			else
			{
                // Only the first serial number's file, base_serial.ext, is checked.
                // GetMultiLinearSerialNumbers must return at least one entry, or indexing [0]
                // throws.
                if (info.IsMultiLinearLayout())
                {	// multilinear multi files, check the first only
                    string filePath = pathedDirAndFilename + "_" + info.GetMultiLinearSerialNumbers()[0] + "." + info.FileExtensionRawData;
                    if (File.Exists(filePath))
                    {
                        FileInfo fi = new FileInfo(filePath);
                        info.FileSize = fi.Length;
                    }
                    else
                    {
                        info.FileSize = 0;
                        info.DataFileErrorType = SettingsFileInfo.EnDataFileErrorType.NoRawDataFile;
                    }
                }
				else
				{
                    // AllInOne
                    string filePath = pathedDirAndFilename + "." + info.FileExtensionRawData;
                    // In the single-file case the name is the base name plus extension with no
                    // suffix, for example "data/rec.ext".
                    if (File.Exists(filePath))
                    {
                        FileInfo fi = new FileInfo(filePath);
                        info.FileSize = fi.Length;
                    }
                    else
                    {
                        info.FileSize = 0;
                        info.DataFileErrorType = SettingsFileInfo.EnDataFileErrorType.NoRawDataFile;
                    }
				}
            }
        }

        /// <summary>
        /// Returns an XML string that contains the serialized content of this StreamSettingsPersistent object.
        /// </summary>
        /// <returns>An XML string with the current content of this object</returns>
        public string ToXmlString()
        {
            // The XmlWriter writes into an in-memory StringWriter, so the result is a string and
            // no file is touched.
            StringWriter stringWriter = new StringWriter();
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter);
            // The root element carries the Version attribute, which FromXmlString reads before
            // anything else.
            xmlWriter.WriteStartElement("StreamSettingsPersistent");            
            xmlWriter.WriteAttributeString("Version", Version.ToString());

            // WriteRaw inserts the data-file XML without escaping, so it must be one complete
            // element. FromXmlString takes the first child of the root as this element.
            string valueString = RecorderDataFileSettings.GetXmlString();
            xmlWriter.WriteRaw(valueString);
            
            // Each setting writes its own element inside AllSettings. FromXmlString accepts only
            // children named SampledDataStreamSettings or StreamSettings.
            xmlWriter.WriteStartElement("AllSettings");
            foreach (var item in AllSettings)
                item.Write(xmlWriter);
            xmlWriter.WriteEndElement();
            
            xmlWriter.WriteEndElement();
            // Flush pushes the writer's buffered output into the StringWriter; reading the string
            // before it could return incomplete XML.
            xmlWriter.Flush();
            string xmlOutput = stringWriter.ToString();
            return xmlOutput;
        }

        /// <summary>
        /// Creates a StreamSettingsPersistent object based on the information that is read from a XML string.
        /// </summary>
        /// <param name="xmlString">The XML string with serialized settings and data file information</param>
        /// <param name="streamSettingsPersistent">the output object</param>
        /// <param name="pathToConfigFiles">The folder with the MEA configuration files</param>
        /// <returns>the result of reading the stream settings</returns>
        public static ResultTuple FromXmlString(string xmlString, out StreamSettingsPersistent streamSettingsPersistent, string pathToConfigFiles)
        {
            // IgnoreWhitespace keeps indentation text nodes out of the stream, which the name
            // checks and Read calls below depend on.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;
            // Starts from the default constructor, so Version 2 and an empty list are in place
            // before the values from the XML replace them.
            StreamSettingsPersistent sdi = new StreamSettingsPersistent();


            ResultTuple ret;
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString), readerSettings))
            {            
				// moves to the root node i.e. <StreamSettingsPersistent ...>
				xmlReader.MoveToContent();
                // Anything other than a StreamSettingsPersistent root element throws a
                // FieldAccessException instead of returning a failed result.
                if (xmlReader.NodeType != XmlNodeType.Element || xmlReader.Name != "StreamSettingsPersistent")
                    throw new FieldAccessException("Cannot read " + xmlReader.Name);
            
				// read the attributes:
				xmlReader.MoveToAttribute("Version");
				// ReadContentAsInt parses the attribute value, so a non-numeric Version throws
				// instead of producing a failed tuple.
				sdi.Version = xmlReader.ReadContentAsInt();
            
				// read dataFileInfo as a string and create a new instance
				xmlReader.Read();
                // The earlier Read moves from the root to its first child, which is taken as the
                // data-file info. ReadOuterXml returns that element's markup and leaves the reader
                // on the next node, expected to be AllSettings.
                DataFileInfo.FromXmlString(xmlReader.ReadOuterXml(), out DataFileInfo dfi);
				// A null here only logs a warning. The check after the settings loop then throws,
				// so the settings are still parsed first.
				if (dfi == null)
					Trace.TraceWarning("DataFileInfo could not be read from XML string");
				sdi.RecorderDataFileSettings = dfi;
            
				// read all elements of AllSettings
				xmlReader.ReadStartElement("AllSettings");
                // Each pass reads one child of AllSettings, chosen by its element name, and the
                // loop ends when the reader is on the closing AllSettings tag. Because the body
                // runs before the test, an AllSettings element with no children reaches the else
                // branch and throws.
                do
                {
					if ("SampledDataStreamSettings" == xmlReader.Name)
                    {
                        SampledDataStreamSettings sfdi = new SampledDataStreamSettings();

                        // A missing Version attribute means version 1. A value that int.TryParse
                        // rejects stops the loop with a failed result instead of throwing.
                        string verString = xmlReader.GetAttribute("Version");
                        if (verString == null)
                            sfdi.SetVersion(1);
                        else
                        {
                            if(int.TryParse(verString, out int version))
                                sfdi.SetVersion(version);
                            else
                            {
                                ret = ResultTuple.CreateFailTuple("Could not read SampledDataStreamSettings Version attribute");
                                break;
                            }
                        }
                        // Read must consume the whole element and leave the reader on the next
                        // sibling or the closing AllSettings tag, because the loop condition is
                        // tested right after. A failed result stops the loop and becomes the
                        // returned value.
                        ret = sfdi.Read(xmlReader);
                        if (!ret.IsOK())
                            break;
                        sdi.AllSettings.Add(sfdi);
                    }
                    else if ("StreamSettings" == xmlReader.Name)
                    {
                        // Plain StreamSettings entries get the same version handling and Read call
                        // as sampled ones.
                        StreamSettings sfdi = new StreamSettings();
                        string verString = xmlReader.GetAttribute("Version");
                        if (verString == null)
                            sfdi.SetVersion(1);
                        else
                        {
                            if(int.TryParse(verString, out int version))
                                sfdi.SetVersion(version);
                            else
                            {
                                ret = ResultTuple.CreateFailTuple("Could not read StreamSettings Version attribute");
                                break;
                            }
                        }
                        ret = sfdi.Read(xmlReader);
                        if (!ret.IsOK())
                            break;
                        sdi.AllSettings.Add(sfdi);
                    }
                    else
                        throw new FieldAccessException("Expected field SampledDataStreamSettings or StreamSettings.");
                }
                while (xmlReader.NodeType != XmlNodeType.EndElement || xmlReader.Name != "AllSettings");
                // Consumes the closing AllSettings tag; nothing after it inside the root is read.
                xmlReader.ReadEndElement();

                // This check runs only after the settings are read, so an unreadable data-file
                // info ends the whole call with an exception rather than a failed result.
                if (sdi.RecorderDataFileSettings == null)
                    throw new FieldAccessException("Cannot read " + xmlReader.Name);
                
				// Only version 1 data-file info has its electrode layout's multiwell information
				// rebuilt; layouts from later versions are used as read.
				if (sdi.RecorderDataFileSettings.Version == 1)
				{
					if (sdi.RecorderDataFileSettings.GetMeaLayoutElectrode() != null)
					{
                        if (sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().HasValidMultiWellInfo)
                        {
                            // restore the recorded relative channel routing per electrode using the recorded 
                            // electrode positions
                            sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo.RecreateChannelRoutingFromElectrodes(sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().electrodes);
                            // Attaches the data file's multilinear layout info to the rebuilt
                            // multiwell information.
                            sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo.MultiLinearLayoutInfo = sdi.RecorderDataFileSettings.MultiLinearLayoutInfo;
                        }
                        else 
                        {
                            // MultiwellInfo is not initialized
							if (sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().ArrayTypeName == "MEA")
							{
                                // For "MEA" arrays with MultiwellType 6, the layout named "MEA_"
                                // plus the MeaID is loaded from the configuration folder, and its
                                // multiwell info is taken; MeaID "X1", for example, looks up
                                // "MEA_X1". Any other MultiwellType gets dummy info instead.
                                if (sdi.RecorderDataFileSettings.MultiwellType == 6)
                                {
                                    // retrieve layout from configuration
                                    DataSourceMeaConfiguration.LoadMeaLayoutFromConfigFiles(pathToConfigFiles, "MEA_" + sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MeaID, out MeaLayout layout);
                                    sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo = layout.MultiWellInfo;
                                }
                                else
                                { 
                                    // The dummy info is built from the count of all electrodes, 0
                                    // and the array type name, which is "MEA" here.
                                    sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo =
                                        MultiWellInfo.GetDummyInfo(sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().GetNumberOfAllElectrodes(),
                                                                   0,
                                                                   sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().ArrayTypeName);
                                }
							}
                            else if (sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().ArrayTypeName == "Wireless")
                            {
                                // Wireless layouts are rebuilt as a linear layout over all
                                // electrodes. Like the valid-info case, they also receive the data
                                // file's multilinear layout info.
                                sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo=
                                    MultiWellInfo.GetLinearLayoutInfo(sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().GetNumberOfAllElectrodes(),
                                                                      "Wireless");
                                sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo.MultiLinearLayoutInfo = sdi.RecorderDataFileSettings.MultiLinearLayoutInfo;
                            }
                            else if (sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().ArrayTypeName == "Linear")
                            {
                                // Linear arrays get a linear layout over all electrodes but no
                                // multilinear layout info.
                                sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().MultiWellInfo = MultiWellInfo.GetLinearLayoutInfo(sdi.RecorderDataFileSettings.GetMeaLayoutElectrode().GetNumberOfAllElectrodes(), "Linear");
                            }
						}
					}
                }

                // The out value is set only at the end of the using block, so an exception above
                // means the call hands back no object. A failed ret still returns the partly
                // filled object.
                streamSettingsPersistent = sdi;
            }
            // ret holds the result of the last Read call or the version failure, so callers check
            // IsOK before using the object.
            return ret;
        }
    }
}
