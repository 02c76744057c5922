using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Branelor.DataInterface;
using Branelor.DataStream;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using Branelor.RawDataFileIO;
using Branelor.Tools;
using NorneMex.Core.Streams;

namespace DataManagerMain
{
    /// <summary>
    /// Performs background file merging.
    /// </summary>
    public class BackgroundFileMerger : IMergeProgressOperation
    {
        private List<Reader> readers;              // A list of opened Raw Data File readers
        private List<long> readerStartTimes;       // A list of start times for each of the readers containing the first non-MinValue timestamp of any stream
        private Branelor.RawDataFileIO.IWriter[] writers;          // A list of opened Raw Data File writers
        private long[] writerStopTimes;            // A list of stop times for each of the writers containing the time of the last valid data point written to the respective writer
        private long[] totalDurations;             // A list of cumulated time durations of the written data up to that file block
        private RecordingHeader[] recordingHeaders;// A list of recording headers of the output files

        private bool isMultiFile = false;               // Will be true, if one merged raw data stream exists for each headstage
        private MeaLayout meaLayout = null;
        private MultiLinearLayoutInfo multiLinearLayoutInfo = null;
        // parameters for the output files
        private string programName;
        private string programVersion;
        private DateTime dateTimeRecorderStart;

        /// <summary>
        /// List of file names added to the merge service.
        /// </summary>
        private readonly List<DataManagerSettingsFileInfoViewModel> settingsFileInfos;

        /// <summary>
        /// Reference to the parent view model to which this View Model should connect.
        /// </summary>
        private readonly DataManagerViewModel viewModel;

        private bool isCancellationPending = false;

        private string currentFilename;         // The file name, that is currently being processed.

        /// <summary>
        /// The file name, that is currently being processed.
        /// </summary>
        public string CurrentFilename
        {
            get { return currentFilename; }
            private set { currentFilename = value; NotifyProgressChanged(); }
        }

        private string errorMessage;            // Contains error message in case of failure.

        private int exportedFiles = 0;          // Contains amount of successfully processed files.

        /// <summary>
        /// Amount of successfully processed files.
        /// </summary>
        public int ExportedFiles => exportedFiles;

        /// <summary>
        /// Total amount of processed files.
        /// </summary>
        public int NumberOfFiles { get; }

        /// <summary>
        /// The list containing Stream names which will be merged.
        /// </summary>
        private readonly List<Tuple<EnStreamType, EnStreamSpecificType>> mergeStreamTypes =
            new List<Tuple<EnStreamType, EnStreamSpecificType>>
            {
                Tuple.Create(EnStreamType.HardwareThreshold, EnStreamSpecificType.HardwareThreshold),
                Tuple.Create(EnStreamType.SoftwareThreshold, EnStreamSpecificType.SoftwareThreshold),
                Tuple.Create(EnStreamType.RawData, EnStreamSpecificType.RawData)
            };

        /// <summary>
        /// Create a new instance of the class.
        /// </summary>
        /// <param name="fileInfos">List of files containing Data Records to be merged.</param>
        /// <param name="vm">Reference to the parent view model to which this View Model should connect.</param>
        public BackgroundFileMerger(List<DataManagerSettingsFileInfoViewModel> fileInfos, DataManagerViewModel vm)
        {
            settingsFileInfos = fileInfos;
            viewModel = vm;
            isCancellationPending = false;
            NumberOfFiles = fileInfos.Count;
        }

        /// <summary>
        /// Starts merging of highpass filter files.
        /// </summary>
        public void Start()
        {
            errorMessage = string.Empty;

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += DoWork;
            backgroundWorker.RunWorkerCompleted += RunWorkerCompleted;
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.ProgressChanged += MergeProgressChanged;
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Reports progress.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MergeProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var result = (BackgroundFileMergerProgress)e.UserState;
        }

        /// <summary>
        /// Stops processing and returns immediately. If processing 
        /// has been started, it will be cancelled.
        /// The calling thread is not blocked and the next attempt to check for busy is possible
        /// after this method call.
        /// </summary>
        public void CancelAsync()
        {
            isCancellationPending = true;
        }

        /// <summary>
        /// The handler, which processes progress events:
        /// </summary>
        public event EventHandler EvtProgressChanged;

        /// <summary>
        /// Raises progress events.
        /// </summary>
        private void NotifyProgressChanged()
        {
            EvtProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fires when merging completed. Notifies either successful or unsuccessful.
        /// </summary>
        public event Action<DataManagerMain.MergeCompletedEventArgs> EvtComplete;

        /// <summary>
        /// Raises complete events.
        /// </summary>
        /// <param name="args">Arguments to pass to GUI.</param>
        private void NotifyMergeCompleted(MergeCompletedEventArgs args)
        {
            EvtComplete?.Invoke(args);
        }

        /// <summary>
        /// Finds the number of the latest version of a file with the name provided.
        /// </summary>
        /// <param name="filename">The name of the file.</param>
        /// <param name="directory">The directory where to look for the merged file.</param>
        /// <returns>the number of the latest version of a file with the name provided</returns>
        private int GetVersion(string filename, string directory)
        {
            int version = -1;
            if (File.Exists(Path.Combine(directory, filename + "." + SettingsFileHandler.SettingsExtension)))
            {
                // the original file is considered to be version 0, but it will not necessarily be called 'Merge_<...>.msd' but <...>.msd, thus version already has to be set to 0 if the file exists
                version = 0;
            }

            foreach (var fileNameWithPath in Directory.GetFiles(directory))
            {
                var fileName = Path.GetFileName(fileNameWithPath);
                var versionLess = new Regex(Regex.Escape(filename) + "_\\d\\d\\d\\d\\." + SettingsFileHandler.SettingsExtension + "$");
                var matches = versionLess.Match(fileName);
                if (matches.Success)
                {
                    matches.Value.Replace(filename, string.Empty);
                    var fileVersion = int.Parse(matches.Value.Substring(filename.Length, matches.Value.Length - filename.Length).Trim(new[] {'_'}).Replace("." + SettingsFileHandler.SettingsExtension, string.Empty));
                    if (fileVersion > version)
                    {
                        version = fileVersion;
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Called by the BackgroundWorker. Merges datasets.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="evtArgs"></param>
        private void DoWork(object sender, DoWorkEventArgs evtArgs)
        {
            var worker = sender as BackgroundWorker;

            List<DataManagerSettingsFileInfo> fileInfos = settingsFileInfos.Select(model => model.SettingsFileInfo).ToList();

            errorMessage = string.Empty;

            if (!HasValidParametersForMerge(fileInfos))
            {
                evtArgs.Cancel = true;
                return;
            }

            // determine the parameters for the output file
            RetrieveInfoFromHighPassSettingsFile(fileInfos.First());

            string outputFileDir = viewModel.PathToOutputFiles;
            string outputFilename = "Merge_" + fileInfos.First().FileName;
            int version = GetVersion(outputFilename, outputFileDir);
            if (version != -1)
            {
                version++;
                outputFilename = outputFilename + "_" + version.ToString("0000");
            }

            Guid outputFileRecordingID = Guid.NewGuid();

            prepareOutputFile(outputFileDir, outputFilename, outputFileRecordingID);

            // process all files
            for (var fileCounter = 0; fileCounter < fileInfos.Count; ++fileCounter)
            {
                // set UI parameters
                int fileTotalCount =
                    fileInfos.Count;
                int percentage =
                    ((fileCounter + 1)*100)/fileTotalCount;
                worker.ReportProgress(percentage, new BackgroundFileMergerProgress(fileCounter + 1, fileTotalCount));
                CurrentFilename = fileInfos[fileCounter].BaseFileName;

                // opens the RawDataFiles for reading
                openInputFiles(fileInfos[fileCounter]);

                // copy recording header for when writing the high-pass filt data to the output file
                if (fileCounter == 0)
                {
                    copyRecordingHeader();
                }

                // read the settings and prepare the lookup dictionaries
                Dictionary<int, Dictionary<Guid, ValueTuple<List<int>, int>>> readSamplingFrequencyDependentChannelsToBeMerged =
                    getSamplingFrequencyDependentChannels(fileInfos[fileCounter]);

                Dictionary<Guid, Guid> readerToWriterStreamIdMap =
                    getReferenceStreamIdMapping(fileInfos[fileCounter], fileInfos.First());

                // load the channels from all input files
                for (int readerIndex = 0; readerIndex < readers.Count; ++readerIndex)
                {
                    writerStopTimes[readerIndex] =
                        Int64.MinValue; // the end time of the streams of the current file, used to calculate the total duration

                    foreach (KeyValuePair<Guid, ValueTuple<List<int>, int>> streamIdAndChannelMapPair in
                        readSamplingFrequencyDependentChannelsToBeMerged[readerIndex])
                    {
                        foreach (int channelId in streamIdAndChannelMapPair.Value.Item1)
                        {
                            bool isFirst = true;
                            // read the data from the input file
                            DataChunk<int> dataBlock;
                            do
                            {
                                dataBlock = readers[readerIndex]
                                    .ReadNextAnalog<int>(streamIdAndChannelMapPair.Key, channelId);
                                if (dataBlock != null)
                                {
                                    // the first time a new block of data is read, the reader information is updated
                                    // this is done for every LSB stream of every input file (each file has one per reader)
                                    if (readerStartTimes[readerIndex] == Int64.MinValue)
                                    {
                                        // set the start time of the file according to the first timestamp of any regular LSB stream
                                        readerStartTimes[readerIndex] = dataBlock.TimeStamp;
                                        isFirst = false;
                                    }
                                    else if (isFirst)
                                    {
                                        isFirst = false;
                                    }

                                    // write the data until the input file is empty
                                    writers[readerIndex].WriteAnalog<int>(
                                        readerToWriterStreamIdMap[streamIdAndChannelMapPair.Key], channelId,
                                        dataBlock.TimeStamp - readerStartTimes[readerIndex] + totalDurations[readerIndex],
                                        dataBlock.Data);

                                    // update the info when the hardware threshold stream ends, so it's the last valid data point so far
                                    if (dataBlock.Last &&
                                        writerStopTimes[readerIndex] == Int64.MinValue
                                    ) // if the calculation of the stream end has already been done, don't recalculate but use the old value
                                    {
                                        // calculate end time of stream: start time of last block + duration of last data block
                                        writerStopTimes[readerIndex] = dataBlock.TimeStamp +
                                                                      dataBlock.Data.Length*1000000L/
                                                                      streamIdAndChannelMapPair.Value.Item2;
                                    }
                                }
                            } while (dataBlock != null && !dataBlock.Last);
                        }
                    }

                    // cumulate all previous recording durations in this output file to get a correct timestamp mapping with the next recording
                    totalDurations[readerIndex] += writerStopTimes[readerIndex] - readerStartTimes[readerIndex];
                }

                // the input files of this recording are read completely
                readers.ForEach(reader => reader.FileClose());

                exportedFiles = fileCounter + 1;

                if (isCancellationPending)
                {
                    evtArgs.Cancel = true;
                    break;
                }
            }

            for (int readerIndex = 0; readerIndex < readers.Count; ++readerIndex)
            {
                if (writers[readerIndex] != null)
                {
                    writers[readerIndex].FinishRecording(totalDurations[readerIndex]);
                    writers[readerIndex].Close();
                }
            }

            setSettingsParametersAfterSuccessfullyMerging(outputFileDir, outputFilename, outputFileRecordingID, fileInfos.First(), totalDurations.First());
        }

        /// <summary>
        /// Get the mapping between the file id's (first parameter) and the reference id's (second parameter) based on the reader and writer stream settings (Most important is thereby the enums StreamType and StreamSpecificType that need to fit)
        /// </summary>
        /// <param name="readerDataManagerSettingsFileInfo">Current info of the reader</param>
        /// <param name="writerDataManagerSettingsFileInfo">Current info of the writer</param>
        /// <returns>The Guid of the streams from the reader and the writer as a dictionary with the first one being the key</returns>
        private Dictionary<Guid, Guid> getReferenceStreamIdMapping(DataManagerSettingsFileInfo readerDataManagerSettingsFileInfo, DataManagerSettingsFileInfo writerDataManagerSettingsFileInfo)
        {
            // first get both stream settings
            var result = new Dictionary<Guid, Guid>();
            SettingsFileHandler readerSettingsFileHandler;
            StreamSettingsPersistent readerStreamSettingsPersistent;
            readSettingsFile(readerDataManagerSettingsFileInfo, out readerSettingsFileHandler, out readerStreamSettingsPersistent);
            
            SettingsFileHandler writerSettingsFileHandler;
            StreamSettingsPersistent writerStreamSettingsPersistent;
            readSettingsFile(writerDataManagerSettingsFileInfo, out writerSettingsFileHandler, out writerStreamSettingsPersistent);
            
            // iterate only over files that have a combined output
            var readerStreamsToMergeSettings = readerStreamSettingsPersistent.AllSettings.Where(setting => mergeStreamTypes.Contains(new Tuple<EnStreamType, EnStreamSpecificType>(setting.StreamID.StreamType, setting.StreamID.SpecificType)));
            var writerStreamsToMergeSettings = writerStreamSettingsPersistent.AllSettings.Where(setting => mergeStreamTypes.Contains(new Tuple<EnStreamType, EnStreamSpecificType>(setting.StreamID.StreamType, setting.StreamID.SpecificType)));

            foreach (StreamSettings setting in readerStreamsToMergeSettings)
            {
                result.Add(setting.StreamID.Guid, writerStreamsToMergeSettings.Where(readerSetting => readerSetting.StreamID.StreamType == setting.StreamID.StreamType && readerSetting.StreamID.SpecificType == setting.StreamID.SpecificType).First().StreamID.Guid);
            }

            return result;
        }


        /// <summary>
        /// Get the sampling frequency dependent channels contained in the files that need to be merged
        /// </summary>
        /// <param name="fileInfo">The current file that is being merged</param>
        /// <returns>a list for every file of the file id's by the sampling frequency</returns>
        private Dictionary<int, Dictionary<Guid, ValueTuple<List<int>, int>>> getSamplingFrequencyDependentChannels(DataManagerSettingsFileInfo fileInfo)
        {
            var result = new Dictionary<int, Dictionary<Guid, ValueTuple<List<int>, int>>>();
            StreamSettingsPersistent settings;

            SettingsFileHandler fileHandler;
            readSettingsFile(fileInfo, out fileHandler, out settings);
            // iterate only over files that have a combined output
            var streamsToMergeSettings = settings.AllSettings.Where(setting => mergeStreamTypes.Contains(new Tuple<EnStreamType, EnStreamSpecificType>(setting.StreamID.StreamType, setting.StreamID.SpecificType)));

            for (int readerIndex = 0; readerIndex < getNumberOfSingleWells(); ++readerIndex)
            {
                result[readerIndex] =
                    new Dictionary<Guid, (List<int>, int)>();
                var valueTemp =
                    default((List<int>, int));

                foreach (var setting in streamsToMergeSettings)
                {
                    valueTemp.Item1 = new List<int>();
                    valueTemp.Item2 = (int) ((SampledDataStreamSettings) setting).PhysicalUnitInfoHandler.SampleRate;
                    // find channels used in "Raw", "HardwareThreshold", or "SoftwareThreshold" stream
                    foreach (var hardwareId in setting.MeaLayout.GetHardwareIDsForArray(Math.Min(readerIndex, setting.MeaLayout.GetNumberOfArrays()-1)))
                    {
                        if (setting.ChannelStateMap.ChannelIDs[hardwareId] == ChannelStateMap.EnChannelState.Selected)
                            valueTemp.Item1.Add(hardwareId);
                    }

                    result[readerIndex].Add(setting.StreamID.Guid, valueTemp);
                }
            }

            return result;
        }

        /// <summary>
        /// Populate series of fields used for merge process
        /// </summary>
        private void copyRecordingHeader()
        {
            for (int writerIndex = 0; writerIndex < writers.Length; ++writerIndex)
            {
                if (writers[writerIndex] != null && readers[writerIndex] != null)
                {
                    // clone Recording Headers from readers
                    RecordingHeader baseRecordingHeader = readers[writerIndex].RecordingHdr.Values.First();

                    recordingHeaders[writerIndex] = new RecordingHeader()
                    {
                        RecordingID = baseRecordingHeader.RecordingID,
                        RecordingType = baseRecordingHeader.RecordingType,
                        TimeStamp = baseRecordingHeader.TimeStamp,
                        Duration = baseRecordingHeader.Duration,
                        Label = baseRecordingHeader.Label,
                        Comment = baseRecordingHeader.Comment
                    };

                    foreach (KeyValuePair<Guid, InfoStreamAnalog> analogStreamPair in baseRecordingHeader
                        .AnalogStreams)
                    {
                        recordingHeaders[writerIndex].AddAnalogStream(analogStreamPair.Key,
                            baseRecordingHeader.AnalogStreams[analogStreamPair.Key].SourceStream,
                            baseRecordingHeader.AnalogStreams[analogStreamPair.Key].DataSubType,
                            baseRecordingHeader.AnalogStreams[analogStreamPair.Key].Label);

                        foreach (InfoChannel channel in baseRecordingHeader.AnalogStreams[analogStreamPair.Key].Entities)
                        {
                            recordingHeaders[writerIndex].AddAnalogStreamChannel(analogStreamPair.Key,
                                channel.Copy());
                        }
                    }

                    // write settings to file
                    writers[writerIndex].WriteRecordingHdr(recordingHeaders[writerIndex]);
                }
            }
        }

        private bool HasValidParametersForMerge(List<DataManagerSettingsFileInfo> fileInfos)
        {
            DataManagerSettingsFileInfo baseSettingsFileInfo = fileInfos.First();
            SettingsFileHandler baseSettingsFileHandler;
            StreamSettingsPersistent baseStreamSettingsPersistent;
            if (!readSettingsFile(baseSettingsFileInfo, out baseSettingsFileHandler, out baseStreamSettingsPersistent))
            {
                errorMessage = "Cannot read settings file " + baseSettingsFileInfo.FileName;
                return false;
            }


            foreach (var fileInfo in fileInfos)
            {
                if (fileInfo.IsMultiFile != baseSettingsFileInfo.IsMultiFile)
                {
                    errorMessage = "Multifile property in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                SettingsFileHandler settingsFileHandler;
                StreamSettingsPersistent streamSettingsPersistent;
                if (!readSettingsFile(fileInfo, out settingsFileHandler, out streamSettingsPersistent))
                {
                    errorMessage = "Cannot read settings file " + fileInfo.FileName;
                    return false;
                }

                if (!streamSettingsPersistent.RecorderDataFileSettings.DeviceID.Equals(baseStreamSettingsPersistent.RecorderDataFileSettings.DeviceID))
                {
                    errorMessage = "Device in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                if (settingsFileHandler.RecorderSettingsHeader.ProgramName != baseSettingsFileHandler.RecorderSettingsHeader.ProgramName)
                {
                    errorMessage = "Program name in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                if (settingsFileHandler.RecorderSettingsHeader.ProgramVersion != baseSettingsFileHandler.RecorderSettingsHeader.ProgramVersion)
                {
                    errorMessage = "Program version in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                if (streamSettingsPersistent.RecorderDataFileSettings.AllInOneFile != baseStreamSettingsPersistent.RecorderDataFileSettings.AllInOneFile)
                {
                    errorMessage = "AllInOneFile in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                IEnumerable<StreamSettings> baseSampledStreamSettings =
                    baseStreamSettingsPersistent.AllSettings.Where(setting =>
                        mergeStreamTypes.Contains(new Tuple<EnStreamType, EnStreamSpecificType>(setting.StreamID.StreamType,
                            setting.StreamID.SpecificType)));
                foreach (var streamSetting in streamSettingsPersistent.AllSettings.Where(setting =>
                    mergeStreamTypes.Contains(new Tuple<EnStreamType, EnStreamSpecificType>(setting.StreamID.StreamType,
                        setting.StreamID.SpecificType))))
                {
                    var baseSampledStreamSetting = baseSampledStreamSettings.Where(setting =>
                        setting.StreamID.StreamType == streamSetting.StreamID.StreamType &&
                        setting.StreamID.SpecificType == streamSetting.StreamID.SpecificType);
                    if (baseSampledStreamSetting.Count() != 1)
                    {
                        errorMessage = "Raw data streams in file " + fileInfo.FileName + " are different from preceding file(s)";
                        return false;
                    }

                    StreamSettings baseStreamSetting = baseSampledStreamSetting.First();

                    if (streamSetting is SampledDataStreamSettings)
                    {
                        PhysicalUnitInfoHandler puh = (streamSetting as SampledDataStreamSettings).PhysicalUnitInfoHandler;
                        PhysicalUnitInfoHandler basePuh = (baseStreamSetting as SampledDataStreamSettings).PhysicalUnitInfoHandler;
                        if (puh.SampleRate != basePuh.SampleRate)
                        {
                            errorMessage =  "Sample rate in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }
                        if (puh.AdcZero != basePuh.AdcZero)
                        {
                            errorMessage = "AdcZero in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }
                        if (puh.Exponent != basePuh.Exponent)
                        {
                            errorMessage = "Exponent in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }
                        if (puh.NumberOfAdcBits != basePuh.NumberOfAdcBits)
                        {
                            errorMessage = "NumberOfAdcBits in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }
                        if (puh.RangeMaximum != basePuh.RangeMaximum ||
                            puh.RangeMinimum != basePuh.RangeMinimum)
                        {
                            errorMessage =
                               "Voltage Range in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }
                        if (puh.UserDefinedGain != basePuh.UserDefinedGain)
                        {
                            errorMessage = "UserDefinedGain in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }
                    }
                    
                    var channels = streamSetting.ChannelStateMap.ChannelIDs.Keys.ToList();
                    channels.Sort();
                    var baseChannels = baseStreamSetting.ChannelStateMap.ChannelIDs.Keys.ToList();
                    baseChannels.Sort();

                    // this should actually not occur, since we check for the same StreamSettings
                    if (!baseChannels.SequenceEqual(channels))
                    {
                        errorMessage =  "Number of channels in file " + fileInfo.FileName + " are different from preceding file(s)";
                        return false;
                    }

                    foreach (var channelId in channels)
                    {
                        if (streamSetting.ChannelStateMap.ChannelIDs[channelId] !=
                            baseStreamSetting.ChannelStateMap.ChannelIDs[channelId])
                        {
                            errorMessage =
                                "Selected channels in file " + fileInfo.FileName + " are different from preceding file(s)";
                            return false;
                        }
                    }


                    if (streamSetting.MeaLayout.HasValidMultiWellInfo != baseStreamSetting.MeaLayout.HasValidMultiWellInfo)
                    {
                        errorMessage =
                            "HasValidMultiWellInfo in file " + fileInfo.FileName + " is different from preceding file(s)";
                        return false;
                    }

                    if (streamSetting.MeaLayout.IsSingleWellFromMultiWell != baseStreamSetting.MeaLayout.IsSingleWellFromMultiWell)
                    {
                        errorMessage =
                            "IsSingleWellFromMultiWell in file " + fileInfo.FileName + " is different from preceding file(s)";
                        return false;
                    }

                    if (streamSetting.MeaLayout.IsW2100Multiwell != baseStreamSetting.MeaLayout.IsW2100Multiwell)
                    {
                        errorMessage =
                            "IsW2100Multiwell in file " + fileInfo.FileName + " is different from preceding file(s)";
                        return false;
                    }

                    if (streamSetting.MeaLayout.MultiWellInfo?.MultiLinearLayoutInfo != null) // multi linear uses "mea layout" to save different headstage serial numbers per array
                    {
                        // check if multi well info contains different ME2100 systems
                        if (
                            baseStreamSetting.MeaLayout.MultiWellInfo?.MultiLinearLayoutInfo == null)
                        {
                            errorMessage =
                                "Layout in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }

                        if (streamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear.Count != baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear.Count)
                        {
                            errorMessage =
                                "Number of headstages in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }

                        foreach (KeyValuePair<string, List<MultiLinearLayoutInfo.MultiLinearChannel>> multiLinearEntry in streamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear)
                        {
                            if (!baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear.ContainsKey(multiLinearEntry.Key))
                            {
                                errorMessage = "Headstages serial numbers in file " + fileInfo.FileName + " are different from preceding file(s)";
                                return false;
                            }

                            if (multiLinearEntry.Value.Count != baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear[multiLinearEntry.Key].Count)
                            {
                                errorMessage = "Number of channels for headstage(s) in file " + fileInfo.FileName + " is(are) different from preceding file(s)";
                                return false;
                            }

                            for (int index = 0; index < multiLinearEntry.Value.Count; ++index)
                            {
                                if (multiLinearEntry.Value[index].ChannelName != baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear[multiLinearEntry.Key][index].ChannelName ||
                                    multiLinearEntry.Value[index].EnElectrodeType != baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear[multiLinearEntry.Key][index].EnElectrodeType ||
                                    multiLinearEntry.Value[index].HwID != baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear[multiLinearEntry.Key][index].HwID ||
                                    multiLinearEntry.Value[index].Offset != baseStreamSetting.MeaLayout.MultiWellInfo.MultiLinearLayoutInfo.MultiLinear[multiLinearEntry.Key][index].Offset)
                                {
                                    errorMessage =
                                        "Channels for headstage(s) in file " + fileInfo.FileName + " is(are) different from preceding file(s)";
                                    return false;
                                }
                            }
                        }
                    }
                    // check if W2100 or ME1000 with multiple arrays (see: ME2100_28Channels_64k_2Arrays.mea). Check also is not invoked when multilinear is setup (in this case, it might be true that HasMaxOneArray gets true, which is compared with the comparison of electrode types and positions command which results in a false claim 
                    else if (streamSetting.MeaLayout.GetNumberOfArrays() > 1)
                    {
                        if (streamSetting.MeaLayout.GetNumberOfArrays() != baseStreamSetting.MeaLayout.GetNumberOfArrays())
                        {
                            errorMessage = "Number of arrays in file " + fileInfo.FileName + " is different from preceding file(s)";
                            return false;
                        }

                        for (int arrayIndex = 0; arrayIndex < streamSetting.MeaLayout.GetNumberOfArrays(); ++arrayIndex)
                        {
                            if (streamSetting.MeaLayout.GetArrayNameFromArrayIndex(arrayIndex) !=
                                baseStreamSetting.MeaLayout.GetArrayNameFromArrayIndex(arrayIndex))
                            {
                                errorMessage = "Array names in file " + fileInfo.FileName + " are different from preceding file(s)";
                                return false;
                            }

                            var hardwareIds = streamSetting.MeaLayout.GetHardwareIDsForArray(arrayIndex);
                            var baseHardwareIds =
                                baseStreamSetting.MeaLayout.GetHardwareIDsForArray(arrayIndex);
                            if (!hardwareIds.SequenceEqual(baseHardwareIds))
                            {
                                errorMessage = "Channels in file " + fileInfo.FileName + " are different from preceding file(s)";
                                return false;
                            }

                            foreach (var hardwareId in hardwareIds)
                            {
                                MeaElectrode meaElectrode =
                                    streamSetting.MeaLayout.GetElectrodeFromHardwareID(hardwareId);
                                MeaElectrode baseElectrode =
                                    baseStreamSetting.MeaLayout.GetElectrodeFromHardwareID(hardwareId);
                                if (meaElectrode.ElectrodeType != baseElectrode.ElectrodeType ||
                                    meaElectrode.GridColumn != baseElectrode.GridColumn ||
                                    meaElectrode.GridRow != baseElectrode.GridRow ||
                                    meaElectrode.Name != baseElectrode.Name)
                                {
                                    errorMessage = "Channels in file " + fileInfo.FileName + " are different from preceding file(s)";
                                    return false;
                                }
                            }

                        }
                    }
                    // check also for different ME2100 systems (and exclude multilinear case from above)
                    else if (baseStreamSetting.MeaLayout.MultiWellInfo?.MultiLinearLayoutInfo != null || // base is multi linear and merge file is not.
                             baseStreamSetting.MeaLayout.GetNumberOfArrays() > 1 || // merge file has multi linear or multi arrays activated.
                             streamSetting.MeaLayout.MeaID != baseStreamSetting.MeaLayout.MeaID) // ID is different (this might occur in single ME1000/ME2100/W2100)
                    {
                        errorMessage = "Layout in file " + fileInfo.FileName + " is different from preceding file(s)";
                        return false;
                    }
                }

                if (baseStreamSettingsPersistent.RecorderDataFileSettings.MultiLinearType !=
                    streamSettingsPersistent.RecorderDataFileSettings.MultiLinearType)
                {
                    errorMessage =
                        "MultiLinearType in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                if (baseStreamSettingsPersistent.RecorderDataFileSettings.MultiwellType !=
                    streamSettingsPersistent.RecorderDataFileSettings.MultiwellType)
                {
                    errorMessage =
                        "MultiwellType in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }

                if (baseStreamSettingsPersistent.RecorderDataFileSettings.W2100MultiWell !=
                    streamSettingsPersistent.RecorderDataFileSettings.W2100MultiWell)
                {
                    errorMessage =
                        "W2100MultiWell in file " + fileInfo.FileName + " is different from preceding file(s)";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Read a settings file for this model.
        /// This method is used to read the settings information from the file.
        /// </summary>
        /// <param name="fileInfo">The file name to load.</param>
        /// <param name="settingsFileHandler">The settings file handler which has been used to read the file</param>
        /// <param name="streamSettingsPersistentSettings">The settings that were read.</param>
        /// <returns>true, if the file could be read, false otherwise.</returns>
        private bool readSettingsFile(DataManagerSettingsFileInfo fileInfo, out SettingsFileHandler settingsFileHandler, out StreamSettingsPersistent streamSettingsPersistentSettings)
        {
            settingsFileHandler = new SettingsFileHandler(fileInfo.PathToDataFiles, ApplicationSettings.ConfigurationFilePath);

            ExperimentSettingsInfo experimentSettingsInfo;
            ResultTuple result = settingsFileHandler.OpenSettingsFile(fileInfo.FileName,
                out streamSettingsPersistentSettings, false, out experimentSettingsInfo);
            if (!result.IsOK())
            {
                errorMessage += result.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Actions to perform when merge is finished.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="evtArgs"></param>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs evtArgs)
        {
            var mergeCompletedEventArgs =
                new MergeCompletedEventArgs()
                {
                    MergeSuccessful = !evtArgs.Cancelled && evtArgs.Error == null && errorMessage == string.Empty, 
                    MergeWasCanceled = evtArgs.Cancelled,
                    MergeException = evtArgs.Error != null
                };

            if (evtArgs.Error != null)
            {
                errorMessage += evtArgs.Error.Message;
            }

            if (evtArgs.Cancelled && errorMessage == string.Empty)
            {
                mergeCompletedEventArgs.MergeCompletedMessage = "Merge was cancelled";
            }
            else if (errorMessage == string.Empty)
            {
                mergeCompletedEventArgs.MergeCompletedMessage = "Merge completed successfully";
            }
            else
            {
                mergeCompletedEventArgs.MergeCompletedMessage = "Cannot merge the files:\n";
                mergeCompletedEventArgs.MergeCompletedMessage += errorMessage;
            }

            NotifyMergeCompleted(mergeCompletedEventArgs);
        }

        private void RetrieveInfoFromHighPassSettingsFile(DataManagerSettingsFileInfo fileInfo)
        {
            isMultiFile = fileInfo.IsMultiFile;

            SettingsFileHandler settingsFileHandler;
            StreamSettingsPersistent streamSettingsPersistentSettings;

            // read settings from the first file
            readSettingsFile(fileInfo, out settingsFileHandler, out streamSettingsPersistentSettings);

            programName = settingsFileHandler.RecorderSettingsHeader.ProgramName;
            programVersion = settingsFileHandler.RecorderSettingsHeader.ProgramVersion;

            // number of recording arrays
            meaLayout = StreamSettings.GetMeaLayout(
                streamSettingsPersistentSettings.AllSettings);
            multiLinearLayoutInfo = meaLayout.GetMultiLinearLayoutInfo();


            dateTimeRecorderStart = streamSettingsPersistentSettings.RecorderDataFileSettings.DateTimeRecorderStart;
        }

        private void setSettingsParametersAfterSuccessfullyMerging(string outputFileDir, string outputFilename, Guid outputFileRecordingID, DataManagerSettingsFileInfo fileInfo, long prefixSumsDurations)
        {
            SettingsFileHandler settingsFileHandler;
            StreamSettingsPersistent streamSettingsPersistentSettings;

            // read settings from the first file
            readSettingsFile(fileInfo, out settingsFileHandler, out streamSettingsPersistentSettings);

            string allSettingsNode = getAllSettingsNode(streamSettingsPersistentSettings.AllSettings);

            var settingsExtension = SettingsFileHandler.SettingsExtension;

            // copy the settings file of the first file to the output directory
            var xdoc = XElement.Load(Path.Combine(fileInfo.PathToDataFiles, fileInfo.BaseFileName) + "." + settingsExtension);

            // new recording id and start/end times
            XElement element = xdoc.Element("RecorderSettingsHeader").Element("Guid");
            element.Value = outputFileRecordingID.ToString();

            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("DateTimeRecorderStart");
            DateTime recorderStart = DateTime.Parse(element.Value);
            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("DateTimeRecorderStop");
            element.Value = recorderStart.AddTicks(prefixSumsDurations*10).ToString("o");

            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("FirstTimeStamp");
            if (element != null)
                element.Value = "0";
            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("TimeOffsetFirstRecordedData");
            element.Value = "0";
            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("TriggerStart");
            if (element != null)
            element.Value = "0";
            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("TriggerStop");
            if (element != null)
            element.Value = prefixSumsDurations.ToString();
            element = xdoc.Element("StreamSettingsPersistent").Element("DataFileInfo").Element("TimeOffsetLastRecordedData");
            element.Value = prefixSumsDurations.ToString();

            // all settings node - with mea layout as string
            element = xdoc.Element("StreamSettingsPersistent").Element("AllSettings");  
            element.ReplaceWith(XElement.Parse(allSettingsNode));

            var settingsFilePath = Path.Combine(outputFileDir, outputFilename) + "." + settingsExtension;

            xdoc.Save(settingsFilePath);
        }

        private string getAllSettingsNode(List<StreamSettings> settingsToMergeList)
        {
            // only for output files of interest - see list of merged file settings 
            var settingsWithInterest = settingsToMergeList.Where(x => mergeStreamTypes.Contains(Tuple.Create(x.StreamID.StreamType, x.StreamID.SpecificType)));

            // create file writer
            StringWriter stringWriter = new StringWriter();
            var writer = System.Xml.XmlWriter.Create(stringWriter);

            writer.WriteStartElement("AllSettings");

            foreach (var settings in settingsWithInterest)
            {
                settings.Write(writer);
            }
            writer.WriteEndElement();
            writer.Flush();

            return stringWriter.ToString();
        }

        private int getNumberOfSingleWells()
        {
            if (!isMultiFile)
                return 1;
            else
                if (!meaLayout.IsW2100Multiwell)
                    return multiLinearLayoutInfo == null ? meaLayout.GetNumberOfArrays() : multiLinearLayoutInfo.MultiLinear.Count;
                else
                    return meaLayout.GetNumberOfArrays();               
        }

        private void prepareOutputFile(string outputFileDir, string outputFilename, Guid outputFileRecordingID)
        {
            var numSingleWells = getNumberOfSingleWells();

            if (numSingleWells == 1)
            {
                writers = new IWriter[1];
                writerStopTimes = new long[1];
                totalDurations = new long[1];
                recordingHeaders = new RecordingHeader[1];
                // create one new output file
                string outputFileName = outputFilename + "." + StreamSettingsPersistent.SampledDataFileExtension;
                string outputFilePath = Path.Combine(outputFileDir, outputFileName);

                // open file 
                writers[0] = OpenOutputFile(outputFilePath, outputFileRecordingID, programName, programVersion);
                writerStopTimes[0] = Int64.MinValue;
                totalDurations[0] = 0;
            }
            else if (numSingleWells > 1)
            {
                // create x new output file
                writers = new IWriter[numSingleWells];
                writerStopTimes = new long[numSingleWells];
                totalDurations = new long[numSingleWells];
                recordingHeaders = new RecordingHeader[numSingleWells];
                for (var singleWellIndex = 0; singleWellIndex < numSingleWells; ++singleWellIndex)
                {
                    string serialNumber =
                         multiLinearLayoutInfo == null
                            ? meaLayout.GetArrayNameFromArrayIndex(singleWellIndex)
                            : multiLinearLayoutInfo.GetSerialNumbers()[singleWellIndex];

                    if (Me2100HeadstageSetting.IsValidMe2100HeadstageSerialNumber(serialNumber))
                    {
                        string outputFileName = outputFilename + "_" + serialNumber + "." +
                                                StreamSettingsPersistent.SampledDataFileExtension;
                        string outputFilePath = Path.Combine(outputFileDir, outputFileName);

                        // open file 
                        writers[singleWellIndex] = OpenOutputFile(outputFilePath, outputFileRecordingID, programName,
                            programVersion);
                        writerStopTimes[singleWellIndex] = Int64.MinValue;
                        totalDurations[singleWellIndex] = 0;
                    }
                }
            }
        }

        private Branelor.RawDataFileIO.IWriter OpenOutputFile(string path, Guid id, string name, string version)
        {
            Branelor.RawDataFileIO.Writer writer = new Branelor.RawDataFileIO.Writer();
            writer.Magic = "MULTI_CHANNEL_SUITE";
            writer.Open(path);

            // file header
            FileHeader fileHeader = new FileHeader
            {
                Date = dateTimeRecorderStart,
                DateTicks = dateTimeRecorderStart.Ticks,
                Guid =  id,
                MeaName = meaLayout.MeaName,
                MeaLayout = meaLayout.MeaID,
                ProgramName = name,
                ProgramVersion = version,
            };
            writer.WriteFileHdr(fileHeader);

            return writer;
        }

        private void openInputFiles(DataManagerSettingsFileInfo fileInfo)
        {
            if (!isMultiFile)
            {
                readers = new List<Reader>();
                readerStartTimes = new List<long>();

                string filename = fileInfo.BaseFileName + "." + StreamSettingsPersistent.SampledDataFileExtension;
                string filePath = Path.Combine(fileInfo.PathToDataFiles, filename);

                readers.Add(new Reader());
                readers[0].FileOpen(filePath);
                readerStartTimes.Add(Int64.MinValue);
            }
            else
            {
                int numArrayWells;
                if (!meaLayout.IsW2100Multiwell)
                    numArrayWells = multiLinearLayoutInfo == null
                        ? meaLayout.GetNumberOfArrays()
                        : multiLinearLayoutInfo.MultiLinear.Count;
                else
                    numArrayWells = meaLayout.GetNumberOfArrays();
                readers = new List<Reader>(numArrayWells);
                readerStartTimes = new List<long>(numArrayWells);

                for (var arrayIndex = 0; arrayIndex < numArrayWells; ++arrayIndex)
                {
                    readers.Add(new Reader());
                    readerStartTimes.Add(0);
                }

                for (var fileCounter = 0; fileCounter < numArrayWells; ++fileCounter)
                {
                    // get serial number of the single Wells in multi Wells, note: W2100 does not have serialnumber but always just two arrays (with index 0 and 1)
                    string serialNumber =
                        (multiLinearLayoutInfo == null
                            ? meaLayout.GetArrayNameFromArrayIndex(fileCounter)
                            : multiLinearLayoutInfo.GetSerialNumbers()[fileCounter]);

                    if (Me2100HeadstageSetting.IsValidMe2100HeadstageSerialNumber(serialNumber))
                    {
                        string filename = fileInfo.BaseFileName + "_" + serialNumber + "." +
                                          StreamSettingsPersistent.SampledDataFileExtension;
                        string filePath = Path.Combine(fileInfo.PathToDataFiles, filename);

                        readers[fileCounter].FileOpen(filePath);
                        readerStartTimes[fileCounter] = Int64.MinValue;
                    }
                }
            }

            // select every LSB stream from the file for reading
            foreach (Reader reader in readers)
            {
                foreach (int recordingIndex in reader.Recordings)
                {
                    foreach (Guid streamID in reader.RecordingHdr[recordingIndex]
                        .AnalogStreams.Keys)
                    {
                        reader.SetReaderPosition(recordingIndex, streamID);
                    }
                }
            }
        }
    }
}
