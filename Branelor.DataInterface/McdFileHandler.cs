/*
 * Reads MC_Rack data files through the MC_StreamNetLib wrapper and serves them through
 * IRawDataReader. OpenMcdFile opens the file and picks a layout name, either from the channel
 * count or by translating the file's MEA name, and loads the matching XML layout. For each file
 * stream it then builds StreamSettings and InfoStream entities, adds RecordingHeader entries, and
 * registers the library stream under a Guid in streamNet; unless a file list is being loaded, it
 * also counts samples, spikes and events by reading all the data. After that, reads work through
 * cursors: SetReaderPosition marks a stream to restart, and ReadNextAnalog, ReadNextSegment and
 * ReadNextEvent advance per-stream cursors and flags held in dictionaries keyed by stream Guid.
 * Samples are de-interleaved from multiplexed 16-bit chunks with the AD zero subtracted, and
 * timestamps are reported relative to the file start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

using NorneMex.Core.Instruments;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Streams;
using Branelor.DataStream;
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using MC_StreamNetLib;
using Branelor.RawDataFileIO;
using Branelor.Tools;
using System.Runtime.CompilerServices;
using Convert = System.Convert;

namespace Branelor.DataInterface
{
    /// <summary>
    /// Implements data files for MC_Rack.
    /// </summary>
    public class McdFileHandler : IRawDataReader
    {
        /// <summary>
        /// Number of bit channels in one digital sample. It sizes the per-bit event lists (bits 0
        /// to 15), the bit loop in GetDigitalEventsFrom16bitValues, and the fixed hardware-ID range
        /// 0..15 used for the digital event stream. Half of it (8) is passed to the digital linear
        /// layouts.
        /// </summary>
        private const int BitCountOfDigitalAnalogChannel = 16;
        /// <summary>
        /// Per stream Guid, true means the next read must restart at the stream's first chunk or
        /// first event. SetReaderPosition sets it, and the read methods clear it once the cursor
        /// has been placed.
        /// </summary>
        private Dictionary<Guid, bool> readFirstChunk;
        /// <summary>
        /// Current chunk cursor for each sampled stream. ReadNextAnalog advances it as soon as a
        /// chunk is decoded, so it usually points one chunk past the data held in
        /// arrMultiplexedData.
        /// </summary>
        private Dictionary<Guid, CMC_ChunkNet> chunkNet;
        /// <summary>
        /// Maps each Guid handed out by this class to the library stream that supplies its data.
        /// Several Guids can share one library stream: the spike cutout Guid and its timestamp
        /// Guid, and the digital raw Guid and the digital event Guid.
        /// </summary>
        private Dictionary<Guid, CMC_StreamNet> streamNet;
        /// <summary>
        /// The open file. It is recreated on every OpenMcdFile call, and all later reads go through
        /// the streams obtained from it.
        /// </summary>
        private CMC_StreamFileNet fileNet;
        /// <summary>
        /// Last decoded chunk of each sampled stream, kept in interleaved channel order with the AD
        /// zero already subtracted. ReadNextAnalog reuses it for the remaining channels of the same
        /// chunk.
        /// </summary>
        private Dictionary<Guid, int[]> arrMultiplexedData;
        /// <summary>
        /// Per stream and hardware ID, true once that channel has been handed out from the current
        /// chunk. When every flag is true, ReadNextAnalog loads the next chunk.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, bool>> channelRead;
        /// <summary>
        /// Start of the current chunk in 100 ns ticks, relative to fileStartTimeStampTicks. It is
        /// divided by 10 when it is reported.
        /// </summary>
        private Dictionary<Guid, long> timeStampTicks;
        /// <summary>
        /// Per cutout stream, maps segment ID (0, 1, 2… in stored-channel order) to the hardware ID
        /// that ChannelStateMap keyed the channel by. ReadNextSegment uses it to filter spike
        /// events.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, int>> mapSegmentIdToChannelId;
        /// <summary>
        /// Current spike event cursor for each cutout stream. It is shared by all segment IDs of
        /// that stream, so reading another segment ID needs a new SetReaderPosition.
        /// </summary>
        private Dictionary<Guid, CMC_EvtSpikeNet> evtSpikeNet;
        /// <summary>
        /// Maps a spike timestamp stream Guid to its cutout stream Guid, because timestamps are
        /// produced by reading the cutout segments.
        /// </summary>
        private Dictionary<Guid, Guid> mapTimestampStreamGuidToCutoutStreamGuid;
        /// <summary>
        /// Per cutout stream, maps the channel ID reported by the file's channels (and by
        /// GetChannel on spike events) to that channel's hardware ID.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, int>> bufferIndexToHwid;
        /// <summary>
        /// Per event stream, maps event ID (0, 1, 2… in stored-channel order) to hardware ID. It is
        /// filled by SetInfoStreamForEventStreams and walked when events are counted.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, int>> mapEventIdToChannelId;
        /// <summary>
        /// Current trigger event cursor for each event stream. It is set by ResetNextTriggerEvent
        /// and advanced by MoveToNextTriggerEvent.
        /// </summary>
        private Dictionary<Guid, CMC_EvtTriggerNet> evtTriggerNet;
        /// <summary>
        /// Directory that holds the layout XML files. GetFileName joins it with the layout name.
        /// </summary>
        private readonly string configFilePath;
        /// <summary>
        /// All stream settings built for the open file. GetStreamSettings returns it, and
        /// SetFileHeader reads the MEA layout from it.
        /// </summary>
        private StreamSettingsPersistent streamSettingsPersistent;
        /// <summary>
        /// Names of the spike streams, joined with newlines into the cutout tool tip.
        /// </summary>
        private List<string> spikeBufferNames;
        /// <summary>
        /// Values compared with fileNet.GetSourceType(), which is cast to uint for the comparison.
        /// Only PlainLayout and DefinedLayout are tested in this class.
        /// </summary>
        private enum MeaSourceType
        {
            PlainLayout = 0,
            MeaLayout = 1,
            DoubleMeaLayout = 2,
            DefinedLayout = 3,
            UnknownSourceType = 4
        }
        /// <summary>
        /// File start time in ticks. It is subtracted from every chunk, spike and trigger
        /// timestamp, so reported times start near zero at the start of the file.
        /// </summary>
        private long fileStartTimeStampTicks;

        /// <summary>
        /// Averages are not read from these files: the method reports success, returns a null list,
        /// and sets the out flag to false.
        /// </summary>
        public (bool, List<DataAverage<int>>)
    GetDataAverage(int recording, Guid stream, int segmentID, long from, long to, long dispatchTo,
    bool stopAtDispatchTo, out bool segmentWithTimestampLargerThanToExits)
        {
            // Set before returning so the out parameter is definitely assigned, as C# requires.
            segmentWithTimestampLargerThanToExits = false;
            return (true, null);
        }

        /// <summary>
        /// Event ranges are not served here and the result is always null; events are read through
        /// GetEvents or ReadNextEvent.
        /// </summary>
        public List<DataEvent<int>> GetDataEvents(int recording, Guid stream, int eventID, long from, long to,
        long dispatchTo, bool stopAtDispatchTo)
        {
            return null;
        }

        /// <summary>
        /// Gets the file header.
        /// </summary>
        /// <value>The file header.</value>
        public FileHeader FileHdr { get; private set; }

        /// <summary>
        /// Gets the recording header.
        /// </summary>
        /// <value>The recording header.</value>
        public Dictionary<int, RecordingHeader> RecordingHdr { get; private set; }

        /// <summary>
        /// Gets the recordings.
        /// </summary>
        /// <value>The recordings.</value>
        public List<int> Recordings
        {
            // Returns a new list of the RecordingHdr keys, so callers cannot change the dictionary
            // through it. After OpenMcdFile this is always [0]; before it, RecordingHdr is null
            // and the access throws.
            get { return new List<int>(this.RecordingHdr.Keys); }
        }

        /// <summary>
        /// Next read index into digitalChannelBitEvents for each bit. SetReaderPosition resets it
        /// to 0, and ReadNextEvent increments it after each returned event.
        /// </summary>
        private readonly Dictionary<int, int> digitalChannelBitEventsCurrentPointer = new Dictionary<int, int>();
        /// <summary>
        /// Bit change events for bits 0..15, built once at open from the digital raw stream. They
        /// are replayed by ReadNextEvent for the digital event Guid.
        /// </summary>
        private Dictionary<int, List<DataEvent<int>>> digitalChannelBitEvents = new Dictionary<int, List<DataEvent<int>>>();


        /// <summary>
        /// Only stores the layout directory. No file is touched until OpenMcdFile is called.
        /// </summary>
        public McdFileHandler(string configFilePath)
        {
            this.configFilePath = configFilePath;
        }

        /// <summary>
        /// Opens the file and builds every stream description, returning OK, or a fail tuple with
        /// collected messages. With loadingFileList set it skips all full data passes (sample
        /// counts, spike counts, event counts and digital event extraction), so sizes stay unset.
        /// mcdFileInfo is null only when the file cannot be opened.
        /// </summary>
        public ResultTuple OpenMcdFile(ExperimentFileInfo info, bool loadingFileList, out McdFileInfo mcdFileInfo)
        {
            // Recreated on each open so tool tip names from an earlier file do not carry over.
            spikeBufferNames = new List<string>();

            //While Loading a full header is not needed. Only there are one recording. Thissis typically the entire file.
            //In cutout view a snippet is loaded and a different strategy are used: subsegment of the recording is loaded.
            //For file loading, only on recording is used and all information is in this.
            var rec1 = new RecordingHeader() { };
            // A single recording with ID 0 holds all streams. Every reader method checks recording
            // 0 or reads RecordingHdr[0] directly.
            this.RecordingHdr = new Dictionary<int, RecordingHeader>() { { 0, rec1 } };
            SetDefaultValuesForRecordingHeader(rec1);


            // All per-stream cursors and maps are rebuilt, so reopening drops every position and
            // mapping from the previous file.
            this.readFirstChunk = new Dictionary<Guid, bool>();
            this.chunkNet = new Dictionary<Guid, CMC_ChunkNet>();
            this.streamNet = new Dictionary<Guid, CMC_StreamNet>();
            this.fileNet = new CMC_StreamFileNet();
            this.channelRead = new Dictionary<Guid, Dictionary<int, bool>>();
            this.timeStampTicks = new Dictionary<Guid, long>();
            this.arrMultiplexedData = new Dictionary<Guid, int[]>();
            this.mapSegmentIdToChannelId = new Dictionary<Guid, Dictionary<int, int>>();
            this.evtSpikeNet = new Dictionary<Guid, CMC_EvtSpikeNet>();
            this.mapTimestampStreamGuidToCutoutStreamGuid = new Dictionary<Guid, Guid>();
            this.bufferIndexToHwid = new Dictionary<Guid, Dictionary<int, int>>();
            this.mapEventIdToChannelId = new Dictionary<Guid, Dictionary<int, int>>();
            this.evtTriggerNet = new Dictionary<Guid, CMC_EvtTriggerNet>();

            // A fresh settings container; each handled stream adds its settings to AllSettings
            // below.
            streamSettingsPersistent = new StreamSettingsPersistent();

            var fileName = info.FileName;
            var pathName = Path.Combine(info.FileDirectory, fileName);

            // On any result other than success, the else branch traces a warning and the method
            // returns "Failed to open mcd file." with mcdFileInfo set to null.
            var ret = fileNet.OpenFile(pathName);
            if(ret == FileOpenResultNet.FileOpenResultNetSuccess)
            {
                // The start time is read once into fileStartTimeStampTicks, the reference for all
                // relative timestamps, and the wrapper object is then disposed.
                var fileStartTimeStamp = fileNet.GetStartTime();
                this.fileStartTimeStampTicks = fileStartTimeStamp.GetLocalDateTimeTicks();
                fileStartTimeStamp.Dispose();
                var layoutNet = fileNet.GetLayout();
                var mcdInfo = new McdFileInfo();

                //Determine MEA name
                # region Determine MEA name
                string meaNameInternal;
                // Because && binds tighter than ||, this is true for a plain layout, or for a
                // defined layout whose first MEA configuration is named "Headstage". Those cases
                // are named from channel counts; all others translate the file's MEA name.
                if(fileNet.GetSourceType() == (uint)MeaSourceType.PlainLayout ||
                    fileNet.GetSourceType() == (uint)MeaSourceType.DefinedLayout &&
                    layoutNet.GetNameOfConfigMEA(0) == "Headstage")
                {
                    //Remember earlier versions of Pluronic MEAs reported the hardware IDs without the offset from the headstages   
                    var electrodeChannelCount = (short)fileNet.GetTotalChannels();
                    // Starts as the total channel count. The switch below keeps it only when it is
                    // one of the listed linear sizes.
                    var electrodeChannelHwidUnAdjustedForOlderPluronicMeasurementsCount = electrodeChannelCount;
                    var electrodeChannelsExcludingRTData = fileNet.GetElectrodeChannels();
                    // Known sizes (2, 4, 8, 16, 32, 34, 64, 128, 256) are kept; any other total
                    // falls back to the electrode channel count without real-time data. For
                    // example, a total of 68 with 64 electrode channels becomes 64.
                    switch(electrodeChannelCount)
                    {
                        case 2:
                        case 4:
                        case 8:
                        case 16:
                        case 32:
                        case 34:
                        case 64:
                        case 128:
                        case 256:
                            break;
                        default:
                            electrodeChannelHwidUnAdjustedForOlderPluronicMeasurementsCount =
                                electrodeChannelsExcludingRTData;
                            break;
                    }

                    // Maps the chosen count to a linear layout name, such as 64 to "Linear64". Any
                    // other count becomes "MEA_unknown", which later skips all stream setup.
                    switch(electrodeChannelHwidUnAdjustedForOlderPluronicMeasurementsCount)
                    {
                        case 256:
                            meaNameInternal = "Linear256";
                            break;
                        case 128:
                            meaNameInternal = "Linear128";
                            break;
                        case 64:
                            meaNameInternal = "Linear64";
                            break;
                        case 34:
                            meaNameInternal = "Linear34";
                            break;
                        case 32:
                            meaNameInternal = "Linear32";
                            break;
                        case 16:
                            meaNameInternal = "Linear16";
                            break;
                        case 8:
                            meaNameInternal = "Linear8";
                            break;
                        case 4:
                            meaNameInternal = "Linear4";
                            break;
                        case 2:
                            meaNameInternal = "Linear2";
                            break;
                        default:
                            meaNameInternal = "MEA_unknown";
                            break;
                    }
                } else
                {
                    // Translates the first configured MEA name into a layout file name; unlisted
                    // names become "MEA_unknown".
                    meaNameInternal = TranslateFromInternalMeaLayoutToStandardMeaLayout(layoutNet.GetNameOfConfigMEA(0));
                }
                #endregion
                var swVersionMajorHigh = fileNet.GetSoftwareVersionMajor() >> 16;
                var swVersionMajorLow = fileNet.GetSoftwareVersionMajor() & 0xffff;
                var swVersionMinorHigh = fileNet.GetSoftwareVersionMinor() >> 16;
                var swVersionMinorLow = fileNet.GetSoftwareVersionMinor() & 0xffff;
                // The same version string is stored in the info object and in the recorder
                // settings, and it is later passed to SetFileHeader as the program version.
                mcdInfo.SwVersion = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", swVersionMajorHigh, swVersionMajorLow,
                    swVersionMinorHigh, swVersionMinorLow);
                streamSettingsPersistent.RecorderDataFileSettings.SwVersion = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", swVersionMajorHigh, swVersionMajorLow,
                    swVersionMinorHigh, swVersionMinorLow);
                mcdInfo.DataSource = fileNet.GetDataSourceName();
                streamSettingsPersistent.RecorderDataFileSettings.DataSource = fileNet.GetDataSourceName();
                var start = fileNet.GetStartTime();
                var stop = fileNet.GetStopTime();
                mcdInfo.StartTime = start.GetLocalDateTime();
                mcdInfo.StopTime = stop.GetLocalDateTime();
                rec1.TimeStamp = start.GetLocalDateTimeTicks();
                // Start and stop ticks are in 100 ns units, so dividing their difference by 10
                // gives microseconds: 2 s is 20,000,000 ticks, or 2,000,000 µs.
                rec1.Duration = (stop.GetLocalDateTimeTicks() - start.GetLocalDateTimeTicks()) / 10;
                streamSettingsPersistent.RecorderDataFileSettings.DateTimeRecorderStart = start.GetLocalDateTime();
                streamSettingsPersistent.RecorderDataFileSettings.DateTimeRecorderStop = stop.GetLocalDateTime();
                streamSettingsPersistent.RecorderDataFileSettings.TimeOffsetFirstRecordedData = Int64.MinValue;
                streamSettingsPersistent.RecorderDataFileSettings.TimeOffsetLastRecordedData = Int64.MinValue;
                streamSettingsPersistent.RecorderDataFileSettings.DeviceID = DeviceID.CreateMC_Card("0001");

                // Mode 0 is continuous and counts as triggered only when there is more than one
                // sweep. Mode 1 is always triggered. Any other mode leaves IsTriggeredFile at its
                // default.
                var recordingMode = fileNet.GetRecordingMode();
                var sweepCount = fileNet.GetSweepCount();
                if(recordingMode == 0)
                {
                    //continuous
                    mcdInfo.IsTriggeredFile = sweepCount > 1;
                } else if(recordingMode == 1)
                {
                    //triggered
                    mcdInfo.IsTriggeredFile = true;
                }

                // Collects failure messages from the sample counting of each stream. Streams keep
                // being processed after a failure, and a non-empty text turns the final result
                // into a fail tuple.
                var errorMessages = string.Empty;
                MeaLayout layout = null;
                // Without a known layout no stream is set up at all, layout stays null, and
                // SetFileHeader then reports "Could not find MEA layout".
                if(meaNameInternal != "MEA_unknown")
                {
                    // The layout file is the translated name plus ".xml" inside configFilePath,
                    // such as "Linear64.xml".
                    var filenameGeneric = GetFileName(configFilePath, meaNameInternal);
                    layout = new MeaLayout();
                    layout.Load(filenameGeneric);
                    mcdInfo.MeaName = layout.MeaName;

                    // Each library stream is classified by the first four characters of its buffer
                    // ID. Buffer IDs that match none of the checked prefixes are ignored.
                    for(int streamIndex = 0; streamIndex < fileNet.GetStreamCount(); streamIndex++)
                    {
                        var streamNet1 = fileNet.GetStream(streamIndex);
                        var bufferId = streamNet1.GetBufferID();
                        // Substring(0, 4) throws if a buffer ID is shorter than four characters.
                        var typeId = bufferId.Substring(0, 4);
                        if(typeId == "elec")
                        {
                            //Setting up stream
                            var streamSettings = new SampledDataStreamSettings(
                                EnStreamType.ContinuousRawDataStream,
                                EnStreamSpecificType.ContinuousRawElectrodeDataStream,
                                "Electrode Raw Data", true)
                            {
                                StreamID =
                                {
                                    Guid = McdGuidManager.GetGuidForStream(EnStreamType.ContinuousRawDataStream,
                                        EnStreamSpecificType.ContinuousRawElectrodeDataStream, bufferId)
                                }
                            };
                            // The last four characters of the buffer ID must parse as an integer
                            // (int.Parse throws otherwise). That number identifies the source
                            // instrument.
                            var ii = new InstrumentIdentifier(int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                            streamSettings.StreamID.SetSourceInstrument(ii);
                            streamSettings.InfoStream = new InfoStreamAnalog();

                            // The mapping must exist before FindAndSetChunkCountInDatablocks and
                            // any read, since both look the library stream up by this Guid.
                            streamNet[streamSettings.StreamID.Guid] = streamNet1;

                            //Set up ChannelMaps
                            var hardwareIdsFromFile =
                                GetListOfHardwareIdsFromStream(streamNet1);
                            // The MEA number comes from the first stored hardware ID, so the
                            // stream must have at least one channel. All electrode HWIDs of that
                            // MEA form the full channel set, and the file's HWIDs mark which of
                            // them were stored.
                            var meaNumber = layoutNet.GetMeaNumber((ushort)hardwareIdsFromFile[0]);
                            var totalMeaHwids =
                                new List<int>(layoutNet.GetElectrodeChannelHWIDsForMea(meaNumber));
                            // The channel state map has to be built before
                            // SetInfoStreamForSampledStreams, which creates one InfoChannel for
                            // each channel marked Stored.
                            streamSettings.ChannelStateMap = new ChannelStateMap();
                            streamSettings.ChannelStateMap.GenerateMapFromHwIDs(totalMeaHwids,
                                hardwareIdsFromFile);

                            streamSettings.MeaLayout = layout;

                            //Conversion & PhysicalInfo file conversion
                            streamSettings.PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
                            streamSettings.PhysicalUnitInfoHandler.SetSampleRate((decimal)streamNet1.GetSampleRate());
                            var unitsPerAd = streamNet1.GetUnitsPerAD();
                            // Volts per AD step are scaled by 1e12 to give picovolts per step,
                            // matching Exponent -12. For example, 1e-7 V per step becomes a factor
                            // of 100000.
                            streamSettings.PhysicalUnitInfoHandler.SetConversionFactor((decimal)(unitsPerAd * 1e12));
                            streamSettings.PhysicalUnitInfoHandler.Unit = "V";
                            streamSettings.PhysicalUnitInfoHandler.Exponent = -12;
                            // The AD zero recorded here is later copied into InfoChannel but then
                            // replaced with 0 there; the readers subtract the stream's AD zero
                            // from each sample themselves.
                            streamSettings.PhysicalUnitInfoHandler.AdcZero = (int)streamNet1.GetADZero();
                            streamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits = (int)streamNet1.GetADBits();

                            // Order matters: the info entities need the layout and unit handler
                            // set above, and the next call reads those entities and the label to
                            // fill the recording header.
                            SetInfoStreamForSampledStreams(streamSettings, bufferId);

                            // Adds the analog stream and one channel entry per stored hardware ID
                            // to recording 0.
                            SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings, hardwareIdsFromFile, rec1);

                            streamSettingsPersistent.AllSettings.Add(streamSettings);

                            mcdInfo.TotalElectrodeChannels = totalMeaHwids.Count;
                            mcdInfo.SelectedElectrodeChannels = hardwareIdsFromFile.Count;
                            mcdInfo.ElectrodeSampleRate = (decimal)streamNet1.GetSampleRate();
                            mcdInfo.ElectrodeRawData = true;

                            // The full data pass is skipped when only a file list is being built.
                            if(!loadingFileList)
                            {
                                // Walks every chunk to total the samples per channel. A stream
                                // without a first chunk produces a message, but processing
                                // continues.
                                var resultTuple = FindAndSetChunkCountInDatablocks(hardwareIdsFromFile,
                                    streamSettings, rec1);
                                if(!resultTuple.IsOK())
                                {
                                    errorMessages += resultTuple.Message;
                                    errorMessages += "\n";
                                }
                            }
                        }
                        else if(typeId == "anlg")
                        {
                            var streamSettings = new SampledDataStreamSettings(
                                EnStreamType.AuxiliaryRawDataStream,
                                EnStreamSpecificType.ContinuousRawAuxiliaryAnalogDataStream,
                                "Auxiliary Analog Data", false)
                            {
                                StreamID =
                                {
                                    Guid = McdGuidManager.GetGuidForStream(EnStreamType.AuxiliaryRawDataStream,
                                        EnStreamSpecificType.ContinuousRawAuxiliaryAnalogDataStream, bufferId)
                                }
                            };
                            var ii = new InstrumentIdentifier(int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                            streamSettings.StreamID.SetSourceInstrument(ii);
                            streamSettings.InfoStream = new InfoStreamAnalog();

                            streamNet[streamSettings.StreamID.Guid] = streamNet1;

                            //Set up ChannelMaps
                            var hardwareIdsFromFile =
                                GetListOfHardwareIdsFromStream(streamNet1);
                            // Auxiliary channels use the layout's analog HWIDs as the full set
                            // instead of an MEA's electrodes.
                            var analogHwids = new List<int>(layoutNet.GetAnalogChannelHWIDs());
                            streamSettings.ChannelStateMap = new ChannelStateMap();
                            streamSettings.ChannelStateMap.GenerateMapFromHwIDs(analogHwids, hardwareIdsFromFile);

                            // Labels are A1, A2… in the order of the layout's analog HWIDs, with
                            // every channel enabled.
                            var analogHwidEnabledAndLabel = new Dictionary<int, Tuple<bool, string>>();
                            for(var i = 0; i < analogHwids.Count; i++)
                            {
                                var t = new Tuple<bool, string>(true, "A" + (i + 1));
                                analogHwidEnabledAndLabel.Add(analogHwids[i], t);
                            }

                            streamSettings.MeaLayout =
                                MeaLayout.GetAuxiliaryChannelsLinearLayout(analogHwidEnabledAndLabel);

                            //Conversion & PhysicalInfo file conversion
                            streamSettings.PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
                            streamSettings.PhysicalUnitInfoHandler.SetSampleRate((decimal)streamNet1.GetSampleRate());
                            var unitsPerAd = streamNet1.GetUnitsPerAD();
                            streamSettings.PhysicalUnitInfoHandler.SetConversionFactor((decimal)(unitsPerAd * 1e12));
                            streamSettings.PhysicalUnitInfoHandler.Unit = "V";
                            streamSettings.PhysicalUnitInfoHandler.Exponent = -12;
                            streamSettings.PhysicalUnitInfoHandler.AdcZero = (int)streamNet1.GetADZero();
                            streamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits = (int)streamNet1.GetADBits();


                            SetInfoStreamForSampledStreams(streamSettings, bufferId);

                            SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings, hardwareIdsFromFile, rec1);

                            streamSettingsPersistent.AllSettings.Add(streamSettings);

                            mcdInfo.TotalAnalogChannels = analogHwids.Count;
                            mcdInfo.SelectedAnalogChannels = hardwareIdsFromFile.Count;
                            mcdInfo.AnalogSampleRate = (decimal)streamNet1.GetSampleRate();
                            mcdInfo.AnalogRawData = true;

                            if(!loadingFileList)
                            {
                                var resultTuple = FindAndSetChunkCountInDatablocks(hardwareIdsFromFile,
                                    streamSettings, rec1);
                                if(!resultTuple.IsOK())
                                {
                                    errorMessages += resultTuple.Message;
                                    errorMessages += "\n";
                                }
                            }
                        }
                        else if(typeId == "digi")
                        {
                            var streamSettings = new SampledDataStreamSettings(
                                EnStreamType.DigitalInputsRawDataStream,
                                EnStreamSpecificType.ContinuousRawDigitalDataStream,
                                "Digital Data", false)
                            {
                                StreamID =
                                {
                                    Guid = McdGuidManager.GetGuidForStream(EnStreamType.DigitalInputsRawDataStream,
                                        EnStreamSpecificType.ContinuousRawDigitalDataStream, bufferId)
                                }
                            };
                            var ii = new InstrumentIdentifier(int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                            streamSettings.StreamID.SetSourceInstrument(ii);
                            streamSettings.InfoStream = new InfoStreamAnalog();

                            streamNet[streamSettings.StreamID.Guid] = streamNet1;

                            //Set up ChannelMaps
                            var hardwareIdsFromFile =
                                GetListOfHardwareIdsFromStream(streamNet1);
                            var digitalHwids = new List<int>(layoutNet.GetDigitalChannelHWIDs());
                            streamSettings.ChannelStateMap = new ChannelStateMap();
                            streamSettings.ChannelStateMap.GenerateMapFromHwIDs(digitalHwids, hardwareIdsFromFile);

                            // The digital channels get a linear layout named "Digital"/"Single"
                            // with 8 passed as the last argument.
                            streamSettings.MeaLayout =
                                MeaLayout.GetStandardValidLinearLayout(digitalHwids, "Digital", "Single",
                                    BitCountOfDigitalAnalogChannel / 2);

                            //Conversion & PhysicalInfo file conversion
                            streamSettings.PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
                            streamSettings.PhysicalUnitInfoHandler.SetSampleRate((decimal)streamNet1.GetSampleRate());
                            // Digital samples have no physical conversion: the factor is 0, the
                            // exponent 0 and the unit "unknown", which GetInfoChannel maps to a
                            // unit of None.
                            streamSettings.PhysicalUnitInfoHandler.SetConversionFactor(0);
                            streamSettings.PhysicalUnitInfoHandler.Unit = "unknown";
                            streamSettings.PhysicalUnitInfoHandler.Exponent = 0;
                            streamSettings.PhysicalUnitInfoHandler.AdcZero = (int)streamNet1.GetADZero();
                            streamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits = (int)streamNet1.GetADBits();

                            SetInfoStreamForSampledStreams(streamSettings, bufferId);

                            SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings, hardwareIdsFromFile, rec1);

                            streamSettingsPersistent.AllSettings.Add(streamSettings);

                            mcdInfo.TotalDigitalChannels = digitalHwids.Count;
                            mcdInfo.SelectedDigitalChannels = hardwareIdsFromFile.Count;
                            mcdInfo.DigitalSampleRate = (decimal)streamNet1.GetSampleRate();
                            mcdInfo.DigitalRawData = true;

                            if(!loadingFileList)
                            {
                                var resultTuple = FindAndSetChunkCountInDatablocks(hardwareIdsFromFile,
                                    streamSettings, rec1);
                                if(!resultTuple.IsOK())
                                {
                                    errorMessages += resultTuple.Message;
                                    errorMessages += "\n";
                                }
                            }

                            // Digital bit events are built only with a full load. When only a file
                            // list is loaded, no digital event stream is created.
                            if(!loadingFileList)
                            {
                                // Reads the whole digital raw stream now and turns changes between
                                // samples into per-bit events. This call resets this stream's read
                                // position as a side effect.
                                digitalChannelBitEvents =
                                    GetDigitalEventsFromDigitalRawData(streamSettings.StreamID.Guid, 4);
                                foreach(var i in digitalChannelBitEvents)
                                {
                                    digitalChannelBitEventsCurrentPointer[i.Key] = 0;
                                }
                                // Used only to select the event sub type for the digital event
                                // stream; SetInfoStreamForEventStreams maps it to
                                // DigitalInputEvents.
                                var digitalTriggerSubType = MeaSubTypeNet.DigitalTrigger;
                                {
                                    var streamSettingsDigitalEvents = new StreamSettings(
                                        EnStreamType.ElectrodeTriggerEventStream,
                                        EnStreamSpecificType.DigitalInputChannelEventStream, "Digital Events",
                                        false);
                                    {
                                        Guid digitalEvents0Guid;
                                        // The digital event stream uses a fixed Guid from
                                        // McdGuidManager under the key "dig_evt1". If that key is
                                        // absent, the Guid stays Guid.Empty.
                                        McdGuidManager.McdGuids.TryGetValue("dig_evt1",
                                            out digitalEvents0Guid);
                                        streamSettingsDigitalEvents.StreamID.Guid =
                                            digitalEvents0Guid;
                                        streamSettingsDigitalEvents.InfoStream = new InfoStreamEvent();

                                        // The event Guid points at the same library stream as the
                                        // digital raw data; SetReaderPosition and ReadNextEvent
                                        // recognise this Guid and serve the precomputed bit
                                        // events.
                                        streamNet[streamSettingsDigitalEvents.StreamID.Guid] =
                                            streamNet1;

                                        //Set up ChannelMaps
                                        var hardwareIdsFromFileDigitalEvents = digitalChannelBitEvents.Where(a => a.Value.Count > 0).Select(b => b.Key).ToList();
                                        streamSettingsDigitalEvents.ChannelStateMap = new ChannelStateMap();
                                        streamSettingsDigitalEvents.ChannelStateMap.GenerateMapFromHwIDs(
                                            hardwareIdsFromFileDigitalEvents, hardwareIdsFromFileDigitalEvents);

                                        streamSettingsDigitalEvents.MeaLayout =
                                            MeaLayout.GetStandardValidLinearLayout(
                                                hardwareIdsFromFileDigitalEvents, "Digital", "Single",
                                                BitCountOfDigitalAnalogChannel / 2);

                                        SetInfoStreamForEventStreams(
                                            streamSettingsDigitalEvents, bufferId,
                                            digitalTriggerSubType, "");

                                        // Uses the event overload: it registers an event stream
                                        // rather than an analog one.
                                        SetupStreamsAndDatablockSegmentsAndTimeStamp(
                                            streamSettingsDigitalEvents, rec1);

                                        streamSettingsPersistent.AllSettings.Add(
                                            streamSettingsDigitalEvents);

                                        foreach(var i in digitalChannelBitEvents)
                                        {
                                            // A size is set for all 16 bits, including bits with
                                            // no events, whose size is 0.
                                            rec1.SetSize(digitalEvents0Guid, i.Key, i.Value.Count);
                                        }
                                    }
                                }
                            }

                            // Set whenever a digital stream exists, even if events were not
                            // extracted because a file list is being loaded.
                            mcdInfo.HasTriggerEvents = true;
                        }    
                        else if(typeId == "filt")
                        {
                            var hardwareIdsFromFile = GetListOfHardwareIdsFromStream(streamNet1);
                            // The sub type of the first channel decides whether filter data
                            // belongs to electrodes or to auxiliary inputs; filter streams with
                            // any other sub type are ignored.
                            var meaSubType = layoutNet.GetMeaSubType((ushort)hardwareIdsFromFile[0]);
                            // Electrode filter data is set up like raw electrode data, but with
                            // the filter specific type so it gets its own Guid.
                            if(meaSubType == MeaSubTypeNet.ElectrodeTrigger)
                            {
                                var streamSettings = new SampledDataStreamSettings(
                                    EnStreamType.ContinuousRawDataStream,
                                    EnStreamSpecificType.ContinuousFilterDataStream,
                                    "Filter Data", true)
                                { StreamID = { Guid = McdGuidManager.GetGuidForStream(EnStreamType.ContinuousRawDataStream, EnStreamSpecificType.ContinuousFilterDataStream, bufferId) } };
                                var ii = new InstrumentIdentifier(
                                    int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                                streamSettings.StreamID.SetSourceInstrument(ii);
                                streamSettings.InfoStream = new InfoStreamAnalog();

                                streamNet[streamSettings.StreamID.Guid] = streamNet1;

                                //Set up ChannelMaps
                                var meaNumber = layoutNet.GetMeaNumber((ushort)hardwareIdsFromFile[0]);
                                var totalMeaHwids =
                                    new List<int>(layoutNet.GetElectrodeChannelHWIDsForMea(meaNumber));
                                streamSettings.ChannelStateMap = new ChannelStateMap();
                                streamSettings.ChannelStateMap.GenerateMapFromHwIDs(totalMeaHwids,
                                    hardwareIdsFromFile);

                                streamSettings.MeaLayout = layout;
                                //Conversion & PhysicalInfo file conversion
                                streamSettings.PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
                                streamSettings.PhysicalUnitInfoHandler.SetSampleRate(
                                    (decimal)streamNet1.GetSampleRate());
                                var unitsPerAd = streamNet1.GetUnitsPerAD();
                                streamSettings.PhysicalUnitInfoHandler.SetConversionFactor(
                                    (decimal)(unitsPerAd * 1e12));
                                streamSettings.PhysicalUnitInfoHandler.Unit = "V";
                                streamSettings.PhysicalUnitInfoHandler.Exponent = -12;
                                streamSettings.PhysicalUnitInfoHandler.AdcZero = (int)streamNet1.GetADZero();
                                streamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits =
                                    (int)streamNet1.GetADBits();

                                SetInfoStreamForSampledStreams(streamSettings, bufferId);

                                SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings,
                                    hardwareIdsFromFile, rec1);

                                streamSettingsPersistent.AllSettings.Add(streamSettings);

                                mcdInfo.FilterData = true;

                                if(!loadingFileList)
                                {
                                    var resultTuple = FindAndSetChunkCountInDatablocks(hardwareIdsFromFile,
                                        streamSettings, rec1);
                                    if(!resultTuple.IsOK())
                                    {
                                        errorMessages += resultTuple.Message;
                                        errorMessages += "\n";
                                    }
                                }
                            }
                            else if(meaSubType == MeaSubTypeNet.AnalogTrigger)
                            {
                                // Auxiliary filter data mirrors the auxiliary raw branch, except
                                // for its stream type and specific type.
                                var streamSettings = new SampledDataStreamSettings(
                                    EnStreamType.AuxiliaryRawDataStream,
                                    EnStreamSpecificType.ContinuousFilterDataStream,
                                    "Filter Data", true)
                                { StreamID = { Guid = McdGuidManager.GetGuidForStream(EnStreamType.AuxiliaryRawDataStream, EnStreamSpecificType.ContinuousFilterDataStream, bufferId) } };
                                var ii = new InstrumentIdentifier(
                                    int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                                streamSettings.StreamID.SetSourceInstrument(ii);
                                streamSettings.InfoStream = new InfoStreamAnalog();

                                streamNet[streamSettings.StreamID.Guid] = streamNet1;

                                //Set up ChannelMaps
                                var analogHwids = new List<int>(layoutNet.GetAnalogChannelHWIDs());
                                streamSettings.ChannelStateMap = new ChannelStateMap();
                                streamSettings.ChannelStateMap.GenerateMapFromHwIDs(analogHwids,
                                    hardwareIdsFromFile);

                                var analogHwidEnabledAndLabel = new Dictionary<int, Tuple<bool, string>>();
                                for(var i = 0; i < analogHwids.Count; i++)
                                {
                                    var t = new Tuple<bool, string>(true, "A" + (i + 1));
                                    analogHwidEnabledAndLabel.Add(analogHwids[i], t);
                                }

                                streamSettings.MeaLayout =
                                    MeaLayout.GetAuxiliaryChannelsLinearLayout(analogHwidEnabledAndLabel);

                                //Conversion & PhysicalInfo file conversion
                                streamSettings.PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
                                streamSettings.PhysicalUnitInfoHandler.SetSampleRate(
                                    (decimal)streamNet1.GetSampleRate());
                                var unitsPerAd = streamNet1.GetUnitsPerAD();
                                streamSettings.PhysicalUnitInfoHandler.SetConversionFactor(
                                    (decimal)(unitsPerAd * 1e12));
                                streamSettings.PhysicalUnitInfoHandler.Unit = "V";
                                streamSettings.PhysicalUnitInfoHandler.Exponent = -12;
                                streamSettings.PhysicalUnitInfoHandler.AdcZero = (int)streamNet1.GetADZero();
                                streamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits =
                                    (int)streamNet1.GetADBits();

                                SetInfoStreamForSampledStreams(streamSettings, bufferId);

                                SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings,
                                    hardwareIdsFromFile, rec1);

                                streamSettingsPersistent.AllSettings.Add(streamSettings);

                                mcdInfo.FilterData = true;

                                if(!loadingFileList)
                                {
                                    var resultTuple = FindAndSetChunkCountInDatablocks(hardwareIdsFromFile,
                                        streamSettings, rec1);
                                    if(!resultTuple.IsOK())
                                    {
                                        errorMessages += resultTuple.Message;
                                        errorMessages += "\n";
                                    }
                                }
                            }
                        }
                        else if(typeId == "spks")
                        {
                            // Spike stream names feed the cutout tool tip built after the loop.
                            spikeBufferNames.Add(streamNet1.GetName());

                            //Electrode Cutout Main Stream settings
                            var denormalizedSegmentStreamSettings = new SampledDataStreamSettings(
                                EnStreamType.ElectrodeCutoutDataStream,
                                EnStreamSpecificType.ElectrodeCutoutDataStream,
                                "Spike Data", true)
                            {
                                StreamID =
                                    {
                                        Guid = McdGuidManager.GetGuidForStream(EnStreamType.ElectrodeCutoutDataStream,
                                            EnStreamSpecificType.ElectrodeCutoutDataStream, bufferId)
                                    }
                            };
                            var ii = new InstrumentIdentifier(
                                int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                            denormalizedSegmentStreamSettings.StreamID.SetSourceInstrument(ii);
                            denormalizedSegmentStreamSettings.InfoStream = new InfoStreamSegment();

                            streamNet[denormalizedSegmentStreamSettings.StreamID.Guid] = streamNet1;

                            //Electrode Cutout Separate Timestamp Stream setings
                            var timeStampStreamSettings = new StreamSettings(
                                EnStreamType.ElectrodeCutoutTimestampStream,
                                EnStreamSpecificType.ElectrodeCutoutTimestampStream,
                                "Spike Timestamps", true)
                            {
                                StreamID =
                                    {
                                        Guid = McdGuidManager.GetGuidForStream(
                                            EnStreamType.ElectrodeCutoutTimestampStream,
                                            EnStreamSpecificType.ElectrodeCutoutTimestampStream, McdGuidManager.GetTimestampBufferIdFromSpikeBufferId(bufferId))
                                    }
                            };
                            // The timestamp stream's Guid is derived from a timestamp buffer ID
                            // made from the spike buffer ID, but it shares the spike buffer's
                            // library stream and instrument number.
                            ii = new InstrumentIdentifier(
                                int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                            timeStampStreamSettings.StreamID.SetSourceInstrument(ii);
                            timeStampStreamSettings.InfoStream = new InfoStreamTimeStamp();

                            // Both Guids map to the same library stream; timestamps are read back
                            // through the cutout segments.
                            streamNet[timeStampStreamSettings.StreamID.Guid] = streamNet1;

                            var hardwareIdsFromFile = GetListOfHardwareIdsFromStream(streamNet1);
                            var meaNumber = layoutNet.GetMeaNumber((ushort)hardwareIdsFromFile[0]);
                            var totalMeaHwids =
                                new List<int>(layoutNet.GetElectrodeChannelHWIDsForMea(meaNumber));
                            // Both maps are generated from the same lists, so the stored channels
                            // appear in the same order. This lets
                            // SetInfoStreamForSampledStreamsEcs number segment IDs and timestamp
                            // IDs identically.
                            denormalizedSegmentStreamSettings.ChannelStateMap = new ChannelStateMap();
                            denormalizedSegmentStreamSettings.ChannelStateMap.GenerateMapFromHwIDs(totalMeaHwids,
                                hardwareIdsFromFile);
                            timeStampStreamSettings.ChannelStateMap = new ChannelStateMap();
                            timeStampStreamSettings.ChannelStateMap.GenerateMapFromHwIDs(totalMeaHwids,
                                hardwareIdsFromFile);

                            denormalizedSegmentStreamSettings.MeaLayout = layout;
                            timeStampStreamSettings.MeaLayout = layout;

                            //Conversion & PhysicalInfo file conversion
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler.SetSampleRate((decimal)streamNet1.GetSampleRate());
                            var unitsPerAd = streamNet1.GetUnitsPerAD();
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler.SetConversionFactor((decimal)(unitsPerAd * 1e12));
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler.Unit = "V";
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler.Exponent = -12;
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler.AdcZero = (int)streamNet1.GetADZero();
                            denormalizedSegmentStreamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits = (int)streamNet1.GetADBits();

                            // Fills both info streams and the segment-ID and timestamp-to-cutout
                            // maps. These must exist before the spike counting below, which reads
                            // through them.
                            SetInfoStreamForSampledStreamsEcs(denormalizedSegmentStreamSettings, timeStampStreamSettings, bufferId);

                            // Registers the cutout stream under SegmentStreams and the timestamp
                            // stream under TimeStampStreams in recording 0. SetReaderPosition
                            // accepts the streams only after this.
                            SetupStreamAndDatablockSegmentsECS(denormalizedSegmentStreamSettings, rec1);
                            SetupStreamAndDatablockInfoTimeStampECS(timeStampStreamSettings, rec1);

                            streamSettingsPersistent.AllSettings.Add(denormalizedSegmentStreamSettings);
                            streamSettingsPersistent.AllSettings.Add(timeStampStreamSettings);

                            mcdInfo.SpikeCutoutData = true;

                            // Dictionary.Add throws if two spike buffers resolve to the same Guid.
                            // The map must be filled before any ReadNextSegment, because spike
                            // events are matched by translating their channel ID to a hardware ID.
                            bufferIndexToHwid.Add(denormalizedSegmentStreamSettings.StreamID.Guid, new Dictionary<int, int>());
                            for(var t = 0; t < streamNet1.GetChannelCount(); t++)
                            {
                                var channelNet = streamNet1.GetChannel((short)t);
                                var hwid = channelNet.GetHWID();
                                var id = channelNet.GetID();
                                bufferIndexToHwid[denormalizedSegmentStreamSettings.StreamID.Guid].Add(id, hwid);
                            }

                            // Counts spikes per segment ID by restarting the shared spike cursor
                            // and reading until a segment reports Last or null comes back.
                            if(!loadingFileList)
                            {
                                foreach(var idHwidPair in mapSegmentIdToChannelId[denormalizedSegmentStreamSettings.StreamID.Guid])
                                {
                                    SetReaderPosition(0, denormalizedSegmentStreamSettings.StreamID.Guid,
                                        idHwidPair.Key);
                                    DataSegment<int> data;
                                    long chunkCount = 0;
                                    // For example, if a channel has 3 spikes, the third read
                                    // returns Last and the count is 3; a channel with no spikes
                                    // returns null at once and the count is 0.
                                    do
                                    {
                                        data = this.ReadNextSegment<int>(
                                            denormalizedSegmentStreamSettings.StreamID.Guid,
                                            idHwidPair.Key, 0);
                                        if(data != null)
                                        {
                                            chunkCount++;
                                        }
                                    } while(data != null && !data.Last);

                                    // The same count is stored for the cutout stream and the
                                    // timestamp stream, since every spike has exactly one
                                    // timestamp.
                                    rec1.SetSize(
                                        denormalizedSegmentStreamSettings.StreamID.Guid, idHwidPair.Key,
                                        chunkCount);
                                    rec1.SetSize(
                                        timeStampStreamSettings.StreamID.Guid, idHwidPair.Key,
                                        chunkCount);
                                }
                            }
                        }
                        else if (typeId == "trig")
                        {
                            var hardwareIdsFromFile = GetListOfHardwareIdsFromStream(streamNet1);
                            var meaSubType = layoutNet.GetMeaSubType((ushort)hardwareIdsFromFile[0]);
                            var cnt = streamNet1.GetChannelCount();
                            // The decorated name of channel 0 decides the event sub type:
                            // "Automatic Trigger" and "Manual Trigger" override the sub type based
                            // on the hardware.
                            var triggerName = streamNet1.GetChannel((short)0).GetDecoratedName();
                            if (meaSubType == MeaSubTypeNet.ElectrodeTrigger)
                            {
                                //Electrode Events
                                var streamSettings = new StreamSettings(
                                    EnStreamType.ElectrodeTriggerEventStream,
                                    EnStreamSpecificType.ElectrodeTriggerEventStream,
                                    "Electrode Events", false)
                                { StreamID = { Guid = McdGuidManager.GetGuidForStream(EnStreamType.ElectrodeTriggerEventStream, EnStreamSpecificType.ElectrodeTriggerEventStream, bufferId) } };
                                var ii = new InstrumentIdentifier(
                                    int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                                streamSettings.StreamID.SetSourceInstrument(ii);
                                streamSettings.InfoStream = new InfoStreamEvent();

                                streamNet[streamSettings.StreamID.Guid] = streamNet1;

                                //Set up ChannelMaps
                                var meaNumber = layoutNet.GetMeaNumber((ushort)hardwareIdsFromFile[0]);
                                var totalMeaHwids =
                                    new List<int>(layoutNet.GetElectrodeChannelHWIDsForMea(meaNumber));
                                streamSettings.ChannelStateMap = new ChannelStateMap();
                                streamSettings.ChannelStateMap.GenerateMapFromHwIDs(totalMeaHwids,
                                    hardwareIdsFromFile);

                                streamSettings.MeaLayout = layout;

                                // Also assigns event IDs and fills mapEventIdToChannelId, which
                                // FindAndSetEventCountInDatablocks walks next.
                                SetInfoStreamForEventStreams(streamSettings, bufferId, meaSubType,
                                    triggerName);
                                SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings,
                                    rec1);

                                streamSettingsPersistent.AllSettings.Add(streamSettings);

                                // Event counting reads every trigger event once per event ID, so
                                // it is skipped when only a file list is loaded.
                                if(!loadingFileList)
                                {
                                    FindAndSetEventCountInDatablocks(streamSettings,
                                        rec1);
                                }
                            }
                            else if(meaSubType == MeaSubTypeNet.AnalogTrigger)
                            {
                                //Aux Analog Events
                                var streamSettings = new StreamSettings(
                                    EnStreamType.ElectrodeTriggerEventStream,
                                    EnStreamSpecificType.AnalogInputDataChannelEventStream,
                                    "Auxiliary Events", false)
                                { StreamID = { Guid = McdGuidManager.GetGuidForStream(EnStreamType.ElectrodeTriggerEventStream, EnStreamSpecificType.AnalogInputDataChannelEventStream, bufferId) } };
                                var ii = new InstrumentIdentifier(
                                    int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                                streamSettings.StreamID.SetSourceInstrument(ii);
                                streamSettings.InfoStream = new InfoStreamEvent();

                                streamNet[streamSettings.StreamID.Guid] = streamNet1;

                                //Set up ChannelMaps
                                var analogHwids = new List<int>(layoutNet.GetAnalogChannelHWIDs());
                                streamSettings.ChannelStateMap = new ChannelStateMap();
                                streamSettings.ChannelStateMap.GenerateMapFromHwIDs(analogHwids,
                                    hardwareIdsFromFile);

                                var analogHwidEnabledAndLabel = new Dictionary<int, Tuple<bool, string>>();
                                for(var i = 0; i < analogHwids.Count; i++)
                                {
                                    var t = new Tuple<bool, string>(true, "A" + (i + 1));
                                    analogHwidEnabledAndLabel.Add(analogHwids[i], t);
                                }

                                streamSettings.MeaLayout =
                                    MeaLayout.GetAuxiliaryChannelsLinearLayout(analogHwidEnabledAndLabel);

                                SetInfoStreamForEventStreams(streamSettings, bufferId, meaSubType,
                               triggerName);

                                SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings,
                                    rec1);

                                streamSettingsPersistent.AllSettings.Add(streamSettings);

                                if(!loadingFileList)
                                {
                                    FindAndSetEventCountInDatablocks(streamSettings,
                                        rec1);
                                }
                            }
                            else if(meaSubType == MeaSubTypeNet.DigitalTrigger)
                            {
                                //Digital Events
                                var streamSettings = new StreamSettings(
                                    EnStreamType.ElectrodeTriggerEventStream,
                                    EnStreamSpecificType.DigitalInputChannelEventStream,
                                    "Digital Events", false)
                                { StreamID = { Guid = McdGuidManager.GetGuidForStream(EnStreamType.ElectrodeTriggerEventStream, EnStreamSpecificType.DigitalInputChannelEventStream, bufferId) } };
                                var ii = new InstrumentIdentifier(
                                    int.Parse(bufferId.Substring(bufferId.Length - 4, 4)));
                                streamSettings.StreamID.SetSourceInstrument(ii);
                                streamSettings.InfoStream = new InfoStreamEvent();

                                streamNet[streamSettings.StreamID.Guid] = streamNet1;

                                //Set up ChannelMaps
                                var digitalHwids = new List<int>(layoutNet.GetDigitalChannelHWIDs());
                                streamSettings.ChannelStateMap = new ChannelStateMap();
                                streamSettings.ChannelStateMap.GenerateMapFromHwIDs(digitalHwids,
                                    hardwareIdsFromFile);

                                streamSettings.MeaLayout =
                                    MeaLayout.GetStandardValidLinearLayout(digitalHwids, "Digital", "Single",
                                        BitCountOfDigitalAnalogChannel / 2);

                                SetInfoStreamForEventStreams(streamSettings, bufferId, meaSubType,
                                    triggerName);

                                SetupStreamsAndDatablockSegmentsAndTimeStamp(streamSettings,
                                    rec1);

                                streamSettingsPersistent.AllSettings.Add(streamSettings);

                                if(!loadingFileList)
                                {
                                    FindAndSetEventCountInDatablocks(streamSettings,
                                        rec1);
                                }
                            }

                            // Set for any trig stream, even when the sub type matched none of the
                            // three branches and no stream was created.
                            mcdInfo.HasTriggerEvents = true;
                        }
                    }

                } else
                {
                    // With an unknown layout the info object only receives the name "MEA_unknown".
                    mcdInfo.MeaName = meaNameInternal;
                }

                // update info data
                mcdInfo.SpikeCutoutToolTip = string.Empty;
                // Joins the names with newlines; for example, ["spks0001", "spks0002"] gives
                // "spks0001\nspks0002".
                for(int i = 0; i < spikeBufferNames.Count; i++)
                {
                    if(i == 0)
                    {
                        mcdInfo.SpikeCutoutToolTip += spikeBufferNames[i];
                    } else
                    {
                        mcdInfo.SpikeCutoutToolTip = mcdInfo.SpikeCutoutToolTip + "\n" + spikeBufferNames[i];
                    }
                }

                // The info object is assigned before the error check, so the caller gets it even
                // when a fail tuple is returned.
                mcdFileInfo = mcdInfo;
                // On collected errors, FileHdr is not rebuilt and the messages are returned as the
                // failure.
                if(errorMessages != string.Empty)
                {
                    return ResultTuple.CreateFailTuple(errorMessages);
                }


                // A new header is created before SetFileHeader fills it, and SetFileHeader's
                // result becomes the method result.
                this.FileHdr = new FileHeader();
                return SetFileHeader(layout, start.GetLocalDateTime(), start.GetLocalDateTimeTicks(), mcdInfo.SwVersion);
            }
            else
            {
                // Only traced here; the caller receives the generic failure text below.
                Trace.TraceWarning(string.Format("OpenMcdFile for {0} failed: {1}", pathName, ret));
            }
            // Reached only when the file failed to open.
            mcdFileInfo = null;
            return ResultTuple.CreateFailTuple("Failed to open mcd file.");
        }

        /// <summary>
        /// Adds the cutout stream to recording 0, then each segment entity that the info stream
        /// returns per layout array index. The entities must already be built by
        /// SetInfoStreamForSampledStreamsEcs.
        /// </summary>
        private void SetupStreamAndDatablockSegmentsECS(
            StreamSettings streamSettings, RecordingHeader recordingHeader)
        {
            recordingHeader.AddSegmentStream(streamSettings.StreamID.Guid, 
                streamSettings.InfoStream.SourceStream, enSegmentSubType.ElectrodeCutout, 
                streamSettings.InfoStream.Label);
            
            // Array indices run from 0 to GetNumberOfArrays() - 1; only entities that GetItems
            // returns for those indices are added.
            for(int i = 0; i < streamSettings.MeaLayout.GetNumberOfArrays(); i++)
            {
                foreach(var item in ((InfoStreamSegment)streamSettings.InfoStream).Entities.GetItems(i))
                {
                    recordingHeader.AddSegmentStreamEntity(streamSettings.StreamID.Guid, item);
                }
            }
        }

        /// <summary>
        /// Same pattern as the segment setup, but for the timestamp stream and its InfoTimeStamp
        /// entities.
        /// </summary>
        private void SetupStreamAndDatablockInfoTimeStampECS(
           StreamSettings streamSettings, RecordingHeader recordingHeader)
        {
            recordingHeader.AddTimeStampStream(streamSettings.StreamID.Guid,
                streamSettings.InfoStream.SourceStream, enTimeStampSubType.ElectrodeCutoutTimestampTimeTick,
                streamSettings.InfoStream.Label);

            for(int i = 0; i < streamSettings.MeaLayout.GetNumberOfArrays(); i++)
            {
                foreach(var item in ((InfoStreamTimeStamp)streamSettings.InfoStream).Entities.GetItems(i))
                {
                    recordingHeader.AddTimeStampStreamEntity(streamSettings.StreamID.Guid, item);
                }
            }
        }

        /// <summary>
        /// Registers an event stream and its InfoEvent entities. The overload that takes hardware
        /// IDs registers analog streams instead.
        /// </summary>
        private void SetupStreamsAndDatablockSegmentsAndTimeStamp(StreamSettings streamSettings,
            RecordingHeader recordingHeader)

        {
            recordingHeader.AddEventStream(streamSettings.StreamID.Guid, streamSettings.InfoStream.SourceStream,
                ((InfoStreamEvent)streamSettings.InfoStream).DataSubType, streamSettings.InfoStream.Label);

            // InfoStream must be an InfoStreamEvent here; the casts throw for any other info
            // stream type.
            for(int i = 0; i < streamSettings.MeaLayout.GetNumberOfArrays(); i++)
            {
                foreach(var item in ((InfoStreamEvent)streamSettings.InfoStream).Entities.GetItems(i))
                {
                    recordingHeader.AddEventStreamEntity(streamSettings.StreamID.Guid, item);
                }
            }
        }

        /// <summary>
        /// Totals the samples per channel across all chunks and stores that size for every hardware
        /// ID of the stream. For example, a 2560-byte chunk with 64 channels holds 1280 samples, or
        /// 20 per channel.
        /// </summary>
        private ResultTuple FindAndSetChunkCountInDatablocks(List<int> hardwareIdsFromFile, SampledDataStreamSettings streamSettings, RecordingHeader recordingHeader)
        {
            long chunkCount = 0;
            var chunkNetFirst = streamNet[streamSettings.StreamID.Guid].GetFirstChunk();
            // A stream whose first chunk is null gives a fail tuple and sets no sizes.
            if(chunkNetFirst.IsNull())
            {
                return ResultTuple.CreateFailTuple("Could not read data chunk for stream " + streamSettings.StreamID.Name);
            }
            do
            {
                var sizeBytes1 = chunkNetFirst.GetSize();
                // Chunk sizes are byte counts: halving gives 16-bit samples, and dividing by the
                // channel count gives samples per channel. Integer division drops any partial
                // frame.
                chunkCount += (sizeBytes1 / 2) / hardwareIdsFromFile.Count;
                chunkNetFirst = streamNet[streamSettings.StreamID.Guid].GetNextChunk(chunkNetFirst);
            } while(!chunkNetFirst.IsNull());

            // Every channel receives the same total, since the channels are interleaved in the
            // same chunks.
            foreach(var hwid in hardwareIdsFromFile)
            {
                recordingHeader.SetSize(streamSettings.StreamID.Guid, hwid, chunkCount);
            }
            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// For each event ID, the stream is repositioned and events are counted until one reports
        /// Last or null comes back; that count becomes the size of the event ID.
        /// </summary>
        private void FindAndSetEventCountInDatablocks(StreamSettings streamSettings, RecordingHeader recordingHeader)
        {
            // Requires SetInfoStreamForEventStreams to have added this stream's map; otherwise the
            // indexer throws.
            foreach(var i in mapEventIdToChannelId[streamSettings.StreamID.Guid])
            {
                SetReaderPosition(0, streamSettings.StreamID.Guid,
                                        i.Key);
                DataEvent<int> data;
                long chunkCount = 0;
                do
                {
                    data = this.ReadNextEvent<int>(
                        streamSettings.StreamID.Guid,
                        i.Key, 0);
                    if(data != null)
                    {
                        chunkCount++;
                    }
                } while(data != null && !data.Last);

                recordingHeader.SetSize(
                    streamSettings.StreamID.Guid, i.Key,
                    chunkCount);
            }
        }

        /// <summary>
        /// Fills FileHdr from the open file and the chosen layout. It returns a fail tuple only
        /// when no layout was loaded, but still fills the remaining fields in that case.
        /// </summary>
        private ResultTuple SetFileHeader(MeaLayout layout, DateTime dt, long dtTicks, string swVersion)
        {
            var result = ResultTuple.CreateOkTuple();
            // The checksum is set to -1 and the header Guid (a few lines down) to Guid.Empty;
            // neither is read from the file.
            this.FileHdr.CheckSum = -1;
            this.FileHdr.Comment = fileNet.GetComment();
            this.FileHdr.Date = dt;
            this.FileHdr.DateTicks = dtTicks;
            var recordingMode = fileNet.GetRecordingMode();
            // Uses the same mode numbering as OpenMcdFile: 0 is continuous, 1 is triggered, and
            // anything else is "unknown".
            if(recordingMode == 0)
            {
                //continuous
                this.FileHdr.FileType = "continuous";
            } else if(recordingMode == 1)
            {
                //triggered
                this.FileHdr.FileType = "triggered";
            } else
            {
                this.FileHdr.FileType = "unknown";
            }

            this.FileHdr.FileVersion = (int)fileNet.GetHeaderVersion();
            this.FileHdr.Guid = Guid.Empty;
            this.FileHdr.Magic = "MC_Rack";

            // The layout ID comes from the electrode MEA layout if one is present, otherwise from
            // the global layout, and is "N/A" when neither exists.
            if(layout != null)
            {
                this.FileHdr.MeaName = layout.MeaName;
                if(streamSettingsPersistent.GetElectrodeMeaLayout() != null)
                {
                    this.FileHdr.MeaLayout = streamSettingsPersistent.GetElectrodeMeaLayout().MeaID;
                } else
                {
                    var x = streamSettingsPersistent.GetGlobalMeaLayout();
                    if(x != null)
                    {
                        this.FileHdr.MeaLayout = x.MeaID;
                    } else
                    {
                        this.FileHdr.MeaLayout = "N/A";
                    }
                }

            } else
            {
                // A missing layout is reported here, after the MEA name was set to "MEA_unknown"
                // by OpenMcdFile.
                result = ResultTuple.CreateFailTuple("Could not find MEA layout");
            }

            this.FileHdr.ProgramName = "MC_Rack";
            this.FileHdr.ProgramVersion = swVersion;
            return result;
        }
        
        /// <summary>
        /// Translate mcd internal MeaName that is used in config files into generic standard MeaName used by MC_Rack
        /// </summary>
        /// <returns>standard MeaName</returns>
        /// <param name="originalMcdMeaName">internal mcd MeaName</param>
        private string TranslateFromInternalMeaLayoutToStandardMeaLayout(string originalMcdMeaName)
        {
        // Exact, case-sensitive string match; any name not listed falls to the default.
        switch(originalMcdMeaName)
            {
                case "Mea60":
                case "MEA 8x8 100/10":
                    return "MEA_60MEA100_10";
                case "MEA 8x8 200/10":
                    return "MEA_60MEA200_10";
                case "MEA 8x8 200/30":
                    return "MEA_60MEA200_30";
                case "MEA 6x10 500/10":
                    return "MEA_60MEA500_10_iR";
                case "MEA 6x10 500/30":
                    return "MEA_60MEA500_30_iR";
                case "EcoMEA 8x8 700/100":
                    return "MEA_60EcoMEA";
                case "6-Well-MEA":
                    return "MEA_6Well_60MEA_200_30";
                case "pMEA 8x8 200/30":
                    return "MEA_60pMEA200_30_iR";
                case "pMEA 6x10 100/30":
                    return "MEA_60pMEA100_30_iR";
                case "4QMEA1000":
                    return "MEA_60-4QMEA1000";
                case "MEA120 200/30":
                    return "MEA_120MEA200_30_iR";
                case "3D MEA 8x8 200/40":
                    return "MEA_60_3DMEA_8x8_200_40";
                case "FlexMEA-36":
                    return "FlexMEA_36";
                case "pMEA-32S12-L1":
                    return "pMEA32S12_L1";
                case "pMEA-32S12-L2":
                    return "pMEA32S12_L2";
                case "pMEA-32S12-L3":
                    return "pMEA32S12_L3";
                case "pMEA-32S12-L4":
                    return "pMEA32S12_L4";
                case "HexaMEA 40/10":
                    return "MEA_60HexaMEA40_10";
                case "256MEA 100/30":
                    return "MEA_256MEA100_30_iR";
                // This hardware name is treated as a 32-channel linear layout.
                case "W2100":
                    return "Linear32";

                //---- Non MEA ---

                case "Linear64":
                    return "Linear64";
                case "Linear32":
                    return "Linear32";
                case "Linear16":
                    return "Linear16";
                case "Linear8":
                    return "Linear8";
                case "Linear4":
                    return "Linear4";
                case "Linear2":
                    return "Linear2";
                case "Linear60":
                    return "Linear60";

                case "FlexMEA72":
                    return "FlexMea72";
                case "9-Well-256MEA 300/30":
                    return "MEA_9Well_256MEA_300_30";
                // "MEA_unknown" is the sentinel OpenMcdFile checks to skip loading a layout.
                default:
                    return "MEA_unknown";
            }
        }


        /// <summary>
        /// Gets the stream settings of the opened file.
        /// </summary>
        /// <param name="ssp">The stream settings.</param>
        public void GetStreamSettings(out StreamSettingsPersistent ssp)
        {
            // Hands out the container itself, not a copy; it is null until OpenMcdFile has run.
            ssp = streamSettingsPersistent;
        }

        /// <summary>
        /// Returns hardware IDs in the file's channel order. This order is the interleaving order
        /// inside chunks, so a hardware ID's index in this list is its position in each sample
        /// frame.
        /// </summary>
        private List<int> GetListOfHardwareIdsFromStream(CMC_StreamNet stream)
        {
            var hardwareIdsFromFile = new List<int>();
            var chCount = (short)stream.GetChannelCount();
            // The count is cast to short because GetChannel takes a short index.
            for(short c = 0; c < chCount; c++)
            {
                var chnl = stream.GetChannel(c);
                hardwareIdsFromFile.Add(chnl.GetHWID());
            }

            return hardwareIdsFromFile;
        }

        /// <summary>
        /// For example, "Linear64" in the config directory gives that directory plus
        /// "Linear64.xml".
        /// </summary>
        private static string GetFileName(string configFilePath, string meaName)
        {
            return System.IO.Path.Combine(configFilePath, meaName + ".xml");
        }
        
        /// <summary>
        /// Fills the analog info stream: the label is the buffer ID, the sub type follows the
        /// stream type, and there is one InfoChannel per Stored channel. The ChannelStateMap,
        /// MeaLayout and unit handler must already be set.
        /// </summary>
        private void SetInfoStreamForSampledStreams(SampledDataStreamSettings dataStreamSettings, string bufferId)
        {
            dataStreamSettings.InfoStream.Label = bufferId;
            dataStreamSettings.InfoStream.Stream = dataStreamSettings.StreamID.Guid;
            dataStreamSettings.InfoStream.SourceStream = Guid.Empty;
            dataStreamSettings.InfoStream.StreamType = enStreamType.AnalogSignal;
            // Stream types other than the three listed leave DataSubType unchanged.
            switch(dataStreamSettings.StreamID.StreamType)
            {
                case EnStreamType.ContinuousRawDataStream:
                    ((InfoStreamAnalog)dataStreamSettings.InfoStream).DataSubType = enAnalogSubType.ElectrodeRaw;
                    break;
                case EnStreamType.AuxiliaryRawDataStream:
                    ((InfoStreamAnalog)dataStreamSettings.InfoStream).DataSubType = enAnalogSubType.AuxiliaryRaw;
                    break;
                case EnStreamType.DigitalInputsRawDataStream:
                    ((InfoStreamAnalog)dataStreamSettings.InfoStream).DataSubType = enAnalogSubType.DigitalInput;
                    break;
            }


            ((InfoStreamAnalog)dataStreamSettings.InfoStream).Entities.Clear();
            // Only channels marked Stored get entities; the others from the full MEA set are left
            // out.
            foreach(var item in dataStreamSettings.ChannelStateMap.ChannelIDs)
            {
                if(item.Value == ChannelStateMap.EnChannelState.Stored)
                {
                    var ic = GetInfoChannel(dataStreamSettings, item);
                    ((InfoStreamAnalog)dataStreamSettings.InfoStream).Entities.Add(ic);
                }
            }
        }

        /// <summary>
        /// Builds channel metadata from the unit handler and layout. Without a unit handler it uses
        /// zero conversion, zero tick, no unit and -1 AD bits.
        /// </summary>
        private static InfoChannel GetInfoChannel(SampledDataStreamSettings dataStreamSettings,
            KeyValuePair<int, ChannelStateMap.EnChannelState> item)
        {
            var ic = new InfoChannel() { ID = item.Key };
            if(dataStreamSettings.PhysicalUnitInfoHandler != null)
            {
                // The decimal factor is truncated to a long, so 122000.7 becomes 122000.
                ic.ConversionFactor = (long)dataStreamSettings.PhysicalUnitInfoHandler.GetConversionFactor();
                ic.ADCBits = dataStreamSettings.PhysicalUnitInfoHandler.NumberOfAdcBits;
                ic.ADZero = dataStreamSettings.PhysicalUnitInfoHandler.AdcZero;
                // The AD zero just copied is overwritten, so every InfoChannel carries 0; the
                // readers subtract the stream's AD zero from each sample before returning it.
                ic.ADZero = 0;
                // Sample period in microseconds, truncated by the cast: 25000 Hz gives 40, and
                // 30000 Hz gives 33.
                ic.Tick = (long)(1000000 / dataStreamSettings.PhysicalUnitInfoHandler.GetSampleRate());
                // "V" maps to Volt with the handler's exponent, "unknown" to None with the
                // handler's exponent, and any other unit text to None with exponent 0.
                var unit = dataStreamSettings.PhysicalUnitInfoHandler.Unit == "V"
                    ? new Unit(enUnit.Volt, dataStreamSettings.PhysicalUnitInfoHandler.Exponent)
                    : (dataStreamSettings.PhysicalUnitInfoHandler.Unit == "unknown")
                        ? new Unit(enUnit.None, dataStreamSettings.PhysicalUnitInfoHandler.Exponent)
                        : new Unit(enUnit.None, 0);
                ic.Unit = unit;
            } else
            {
                ic.ConversionFactor = 0;
                ic.Tick = 0;
                ic.Unit = new Unit(enUnit.None, 0);
                ic.ADZero = 0;
                ic.ADCBits = -1;
            }

            ic.HighPassFilterCutOffFrequency = -1;
            ic.HighPassFilterOrder = -1;
            ic.HighPassFilterType = String.Empty;

            ic.Label = string.Empty;
            // The group is the layout array that contains the hardware ID.
            ic.GroupID = dataStreamSettings.MeaLayout.GetArrayFromHardwareID(item.Key);
            var id = dataStreamSettings.MeaLayout.GetElectrodeIDForArray(ic.GroupID, item.Key);
            // -1 means the layout has no electrode for this hardware ID, so the label stays empty;
            // otherwise the electrode's name becomes the label.
            if(id == -1)
            {
                ic.Label = string.Empty;
            } else
            {
                var mea = dataStreamSettings.MeaLayout.GetElectrodeFromId(id, 0);
                ic.Label = mea.Name;
            }

            ic.LowPassFilterCutOffFrequency = -1;
            ic.LowPassFilterOrder = -1;
            ic.LowPassFilterType = String.Empty;
            ic.RawDataType = enRawDataType.Unknown;
            return ic;
        }

        /// <summary>
        /// Builds the entities for a spike cutout stream (segments) and its timestamp stream. Both
        /// are numbered 0, 1, 2… over Stored channels in map order, so timestamp ID n and segment
        /// ID n refer to the same hardware ID.
        /// </summary>
        private void SetInfoStreamForSampledStreamsEcs(SampledDataStreamSettings streamSettings, StreamSettings streamSettings2, string bufferId)
        {
            ((InfoStreamSegment)streamSettings.InfoStream).Entities.Clear();
            streamSettings2.InfoStream.Label = bufferId;
            streamSettings2.InfoStream.Stream = streamSettings2.StreamID.Guid;
            streamSettings2.InfoStream.SourceStream = Guid.Empty;
            streamSettings2.InfoStream.StreamType = enStreamType.TimeStamps;
            ((InfoStreamTimeStamp)streamSettings2.InfoStream).DataSubType =
                enTimeStampSubType.ElectrodeCutoutTimestampTimeTick;

            streamSettings.InfoStream.Label = bufferId;
            streamSettings.InfoStream.Stream = streamSettings.StreamID.Guid;
            streamSettings.InfoStream.SourceStream = Guid.Empty;
            streamSettings.InfoStream.StreamType = enStreamType.Segments;
            ((InfoStreamSegment)streamSettings.InfoStream).DataSubType =
                enSegmentSubType.ElectrodeCutout;

            // Lets timestamp reads be redirected to the cutout stream that actually holds the
            // spike events.
            mapTimestampStreamGuidToCutoutStreamGuid[streamSettings2.InfoStream.Stream] =
                streamSettings.InfoStream.Stream;

            // Add throws if the same cutout Guid is set up twice.
            mapSegmentIdToChannelId.Add(streamSettings.InfoStream.Stream, new Dictionary<int, int>());

            // Only the cutout settings are checked; the timestamp settings are assumed to have
            // their map and layout too.
            if(streamSettings.ChannelStateMap != null && streamSettings.MeaLayout != null)
            {
                var segmentId = 0;
                // Timestamp entities get IDs in the same order as the segment loop below. Each
                // carries the full channel info of its source hardware ID.
                foreach(var item in streamSettings2.ChannelStateMap.ChannelIDs)
                {
                    if(item.Value == ChannelStateMap.EnChannelState.Stored)
                    {
                        var ts = new InfoTimeStamp()
                        {
                            ID = segmentId,
                            GroupID = streamSettings2.MeaLayout.GetArrayFromHardwareID(item.Key)
                        };
                        var ic = GetInfoChannel(streamSettings, item);
                        ts.SourceChannels[item.Key] = ic;
                        ts.Label = ic.Label;
                        ((InfoStreamTimeStamp)streamSettings2.InfoStream).Entities.Add(ts);
                        segmentId++;
                    }
                }
                // Numbering restarts so that segment IDs line up with the timestamp IDs just
                // assigned.
                segmentId = 0;
                // Pre- and post-trigger windows come from the file's spike settings in
                // microseconds and are truncated to long.
                var infoSpikeNet = streamNet[streamSettings.StreamID.Guid].GetInfoSpike();
                foreach(var item in streamSettings.ChannelStateMap.ChannelIDs)
                {
                    if(item.Value == ChannelStateMap.EnChannelState.Stored)
                    {
                        var seg = new InfoSegment()
                        {
                            ID = segmentId,
                            GroupID = streamSettings.MeaLayout.GetArrayFromHardwareID(item.Key),
                            SegmentType = enSegmentType.Spike,
                            PostInterval = (long)infoSpikeNet.GetPostTrigger_us(),
                            PreInterval = (long)infoSpikeNet.GetPreTrigger_us()
                        };
                        var ic = GetInfoChannel(streamSettings, item);
                        seg.Label = ic.Label;
                        seg.SourceChannels[item.Key] = ic;
                        ((InfoStreamSegment)streamSettings.InfoStream).Entities.Add(seg);
                        // Records segment ID to hardware ID; for example, stored HWIDs 3, 7 and 9
                        // give {0:3, 1:7, 2:9}.
                        mapSegmentIdToChannelId[streamSettings.InfoStream.Stream].Add(segmentId,
                            item.Key);
                        segmentId++;
                    }
                }
            }
        }


        /// <summary>
        /// Fills an event info stream and assigns event IDs 0, 1, 2… to Stored channels. It also
        /// records the event-ID to hardware-ID map used when counting and reading events.
        /// </summary>
        private void SetInfoStreamForEventStreams(StreamSettings dataStreamSettings, string bufferId,
            MeaSubTypeNet meaSubType, string triggerName)
        {
            ((InfoStreamEvent)dataStreamSettings.InfoStream).Entities.Clear();
            dataStreamSettings.InfoStream.Label = bufferId;
            dataStreamSettings.InfoStream.Stream = dataStreamSettings.StreamID.Guid;
            dataStreamSettings.InfoStream.SourceStream = Guid.Empty;
            dataStreamSettings.InfoStream.StreamType = enStreamType.DataBlocks;

            enEventSubType enEventSubType;
            // The trigger name takes precedence; for example, "Manual Trigger" gives ManualTrigger
            // whatever the hardware sub type is.
            if(triggerName == "Automatic Trigger")
            {
                enEventSubType = enEventSubType.AutomaticThresholdCrossingEvents;
            } else if(triggerName == "Manual Trigger")
            {
                enEventSubType = enEventSubType.ManualTrigger;
            } else
            {
                // Only digital triggers get DigitalInputEvents; electrode, analog and any other
                // sub types all become GenericTrigger.
                switch(meaSubType)
                {
                    case MeaSubTypeNet.ElectrodeTrigger:
                        enEventSubType = enEventSubType.GenericTrigger;
                        break;
                    case MeaSubTypeNet.AnalogTrigger:
                        enEventSubType = enEventSubType.GenericTrigger;
                        break;
                    case MeaSubTypeNet.DigitalTrigger:
                        enEventSubType = enEventSubType.DigitalInputEvents;
                        break;
                    default:
                        enEventSubType = enEventSubType.GenericTrigger;
                        break;
                }
            }

            ((InfoStreamEvent)dataStreamSettings.InfoStream).DataSubType = enEventSubType;

            // Add throws if the same event stream Guid is set up twice.
            mapEventIdToChannelId.Add(dataStreamSettings.InfoStream.Stream, new Dictionary<int, int>());

            if(dataStreamSettings.ChannelStateMap != null && dataStreamSettings.MeaLayout != null)
            {
                var eventId = 0;
                // Each event entity has a single source channel whose label is the trigger name.
                foreach(var item in dataStreamSettings.ChannelStateMap.ChannelIDs)
                {
                    if(item.Value == ChannelStateMap.EnChannelState.Stored)
                    {
                        var ie = new InfoEvent()
                        {
                            Label = string.Empty,
                            ID = eventId,
                            GroupID = dataStreamSettings.MeaLayout.GetArrayFromHardwareID(item.Key),
                            SourceChannels = { [item.Key] = new InfoChannel() { ID = item.Key, Label = triggerName } }
                        };
                        ((InfoStreamEvent)dataStreamSettings.InfoStream).Entities.Add(ie);
                        mapEventIdToChannelId[dataStreamSettings.InfoStream.Stream].Add(eventId, item.Key);
                        eventId++;
                    }
                }
            }
        }

        /// <summary>
        /// Resets recording 0 to empty values before OpenMcdFile fills its timestamp and duration.
        /// </summary>
        private void SetDefaultValuesForRecordingHeader(RecordingHeader rec)
        {
            rec.RecordingID = 0;
            rec.RecordingType = string.Empty;
            rec.TimeStamp = 0;
            rec.Duration = 0;
            rec.Label = string.Empty;
            rec.Comment = string.Empty;
        }
        
        /// <summary>
        /// Registers an analog stream and adds one channel entry per stored hardware ID. The
        /// entities must already be built by SetInfoStreamForSampledStreams.
        /// </summary>
        private void SetupStreamsAndDatablockSegmentsAndTimeStamp(StreamSettings streamSettings, List<int> hardwareIdsFromFile, RecordingHeader recordingHeader)
        {
            var analogSubType = GetStreamTypeFromStreamID(streamSettings.StreamID.StreamType, streamSettings.StreamID.SpecificType);
            recordingHeader.AddAnalogStream(streamSettings.StreamID.Guid, streamSettings.InfoStream.SourceStream,
                analogSubType, streamSettings.InfoStream.Label);
            foreach(var hardwareId in hardwareIdsFromFile)
            {
                // Every file hardware ID must be a key of ChannelStateMap; the indexer throws
                // otherwise.
                if(streamSettings.ChannelStateMap.ChannelIDs[hardwareId] == ChannelStateMap.EnChannelState.Stored)
                {
                    // Entities are looked up by ID, which GetInfoChannel set to the hardware ID.
                    var channel = ((InfoStreamAnalog)streamSettings.InfoStream).Entities.GetItem(hardwareId);
                    recordingHeader.AddAnalogStreamChannel(streamSettings.StreamID.Guid, channel);
                }
            }
        }

        /// <summary>
        /// Maps the specific stream type to the analog sub type recorded in the header; any
        /// unlisted specific type gives ElectrodeRaw.
        /// </summary>
        private enAnalogSubType GetStreamTypeFromStreamID(EnStreamType streamType, EnStreamSpecificType specificType)
        {
            var analogSubType = enAnalogSubType.ElectrodeRaw;
            switch(specificType)
            {
                case EnStreamSpecificType.ContinuousRawElectrodeDataStream:
                    analogSubType = enAnalogSubType.ElectrodeRaw;
                    break;
                case EnStreamSpecificType.ContinuousRawAuxiliaryAnalogDataStream:
                    analogSubType = enAnalogSubType.AuxiliaryRaw;
                    break;
                case EnStreamSpecificType.ContinuousRawDigitalDataStream:
                    analogSubType = enAnalogSubType.DigitalInput;
                    break;
                case EnStreamSpecificType.ContinuousFilterDataStream:
                    // Filter data takes its sub type from the stream type; a filter stream of any
                    // other type keeps ElectrodeRaw.
                    if(streamType == EnStreamType.ContinuousRawDataStream)
                    {
                        analogSubType = enAnalogSubType.ElectrodeRaw;
                    } else if(streamType == EnStreamType.AuxiliaryRawDataStream)
                    {
                        analogSubType = enAnalogSubType.AuxiliaryRaw;
                    }
                    break;
            }
            return analogSubType;
        }
        #region IRawDataReader Members

        /// <summary>
        /// Opens the file and initializes the reader.
        /// </summary>
        /// <param name="fileName">Name of the opening file.</param>
        public void FileOpen(string fileName)
        {
            // Files are opened through OpenMcdFile, so this interface entry always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void FileClose()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the information about the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>InfoFile</returns>
        public InfoFile GetFileInfo(string fileName)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Sets the reader position to a given recording and stream.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <returns></returns>
        public bool SetReaderPosition(int recording, Guid stream)
        {
            // An id of -1 means that, for the digital event stream, every bit's read pointer is
            // reset.
            return SetReaderPosition(recording, stream, -1);
        }

        /// <summary>
        /// Marks a stream of recording 0 so the next read restarts from its beginning. Any other
        /// recording, or a Guid that is in none of the header's stream tables, throws
        /// ArgumentException.
        /// </summary>
        public bool SetReaderPosition(int recording, Guid stream, int id)
        {
            // The digital event stream is not an analog stream in the header, so it is matched
            // separately by its fixed Guid.
            McdGuidManager.McdGuids.TryGetValue("dig_evt1", out var digitalEvents0Guid);

            // Only recording 0 exists; all other values fall through to the exception.
            if(recording == 0)
            {
                if(this.RecordingHdr[0].AnalogStreams.ContainsKey(stream) || stream == digitalEvents0Guid)
                {
                    // For analog streams, every channel flag is set to true below, so
                    // ReadNextAnalog sees the chunk as fully consumed and loads the first chunk on
                    // the next call.
                    this.readFirstChunk[stream] = true;

                    this.channelRead[stream] = new Dictionary<int, bool>();

                    List<int> hwids;

                    // The digital event stream uses bits 0..15 as its channels and resets the
                    // per-bit replay pointers: all of them for -1, or just the given bit.
                    if(stream == digitalEvents0Guid)
                    {
                        hwids = System.Linq.Enumerable.ToList(Enumerable.Range(0, BitCountOfDigitalAnalogChannel));
                        // Reset read pointer for selected bit-channel or all bit-channels at this point
                        if(id == -1)
                        {
                            foreach(var el in hwids)
                            {
                                digitalChannelBitEventsCurrentPointer[el] = 0;
                            }
                        } else
                        {
                            digitalChannelBitEventsCurrentPointer[id] = 0;
                        }
                    } else
                    {
                        hwids = GetListOfHardwareIdsFromStream(streamNet[stream]);
                    }

                    // All flags start as true; that state tells ReadNextAnalog to load a new
                    // chunk.
                    foreach(var hwid in hwids)
                    {
                        this.channelRead[stream][hwid] = true;
                    }

                    return true;
                }

                // Segment streams only restart their spike cursor; the segment ID is chosen at the
                // next ReadNextSegment.
                if(this.RecordingHdr[0].SegmentStreams.ContainsKey(stream))
                {
                    this.readFirstChunk[stream] = true;
                    return true;
                }

                // A timestamp stream restarts the cutout stream it reads through.
                if(this.RecordingHdr[0].TimeStampStreams.ContainsKey(stream) && mapTimestampStreamGuidToCutoutStreamGuid.ContainsKey(stream))
                {
                    this.readFirstChunk[mapTimestampStreamGuidToCutoutStreamGuid[stream]] = true;
                    return true;
                }

                // Event streams restart their trigger cursor on the next ReadNextEvent.
                if(this.RecordingHdr[0].EventStreams.ContainsKey(stream))
                {
                    this.readFirstChunk[stream] = true;
                    return true;
                }
            }

            // Reached for unknown Guids and for recordings other than 0.
            throw new ArgumentException();
        }

        /// <summary>
        /// Sets the reader position to a given recording and stream. Reads analog
        /// channel data or event channel data.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="id">The id of the channel or event.</param>
        /// <param name="timeStamp">The timestamp in timestamp ticks.</param>
        /// <returns></returns>
        public bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp)
        {
            // The timestamp is not used; positioning always restarts at the first chunk or event.
            return SetReaderPosition(recording, stream, id);
        }
        /// <summary>
        /// Sets the reader position in a given stream to the smallest of the given channelIDs
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="channelIDs">The list of channelIDs.</param>
        /// <param name="timeStamp">The time stamp in time stamp ticks.</param>
        /// <returns>True if succesful</returns>
        public bool SetReaderPosition(int recording, Guid stream, List<int> channelIDs, long timeStamp)
        {
            // Tries every ID, even after one fails, and returns false if any ID is not an entity
            // of the stream or fails to position.
            var reply = true;
            foreach(var el in channelIDs)
            {
                // The recording index is not range-checked; a missing key throws from the
                // dictionary indexer.
                if(!this.RecordingHdr[recording].ContainsEntity(stream, el))
                {
                    reply = false;
                } else
                {
                    if(!this.SetReaderPosition(recording, stream, el, timeStamp))
                    {
                        reply = false;
                    }
                }
            }

            return reply;
        }

        /// <summary>
        /// Sets the reader position to a given recording and stream and time stamp. Reads 
        /// continuous data data or event data.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="id">The id of the channel.</param>
        /// <param name="timeStamp">The time stamp in time stamp ticks.</param>
        /// <param name="forward">If set to true the reader moves forward, else 
        /// it moves backwards.</param>
        /// <returns>True if successful</returns>
        public bool SetReaderPosition(int recording, Guid stream, int id, long timeStamp,
            bool forward)
        {
            // Positioning by time and direction always throws here.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets the reader position to a given recording and stream and time stamp. Reads 
        /// all segment data or event data. Channels are ignored.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="timeStamp">The time stamp in time stamp ticks.</param>
        /// <returns>True if successful</returns>
        public bool SetReaderPosition(int recording, Guid stream, long timeStamp)
        {
            // Positioning a whole stream by time always throws here.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the next analog data of a given analog channel.
        /// </summary>
        /// <typeparam name="T">The data type of the analog data.</typeparam>
        /// <param name="stream">The GUID of the stream containing the analog data.</param>
        /// <param name="id">The channel id.</param>
        /// <param name="typeSize">Size of the type.</param>
        /// <returns>The next analog data.</returns>
        public DataChunk<T> ReadNextAnalog<T>(Guid stream, int id, int typeSize) where T : struct
        {
            // ReadNextAnalog accepts the digital event Guid as well, treating bits 0..15 as its
            // channels.
            McdGuidManager.McdGuids.TryGetValue("dig_evt1", out var digitalEvents0Guid);

            if(this.RecordingHdr[0].AnalogStreams.ContainsKey(stream) || stream == digitalEvents0Guid)
            {
                // Only int samples are produced; any other T throws NotSupportedException.
                if(typeof(T) == typeof(int))
                {
                    // Hardware IDs come from the library stream in file order, and their index is
                    // the channel's slot within each frame.
                    var hwids = stream == digitalEvents0Guid ? System.Linq.Enumerable.ToList(Enumerable.Range(0, BitCountOfDigitalAnalogChannel)) : GetListOfHardwareIdsFromStream(streamNet[stream]);
                    if(hwids.Contains(id))
                    {
                        // SetReaderPosition must have been called first, or the flag lookup
                        // throws. For example, with HWIDs [10, 11]: reading 10 loads chunk 1,
                        // reading 11 reuses it, and the next read of 10 loads chunk 2.
                        var isLoaded = this.channelRead[stream][id];
                        // A new chunk is loaded only when every channel of the current one has
                        // been served. Reading a channel again before the others falls through to
                        // ArgumentException.
                        if(!isLoaded || this.IsEverythingLoaded(stream))
                        {
                            // After a reposition the cursor starts at the first chunk; otherwise
                            // chunkNet already holds the next chunk, which was advanced to below.
                            if(this.readFirstChunk[stream])
                            {
                                this.chunkNet[stream] = this.streamNet[stream].GetFirstChunk();
                                this.readFirstChunk[stream] = false;
                            }

                            // Decodes the chunk and records its start relative to the file start.
                            if(this.IsEverythingLoaded(stream))
                            {
                                this.arrMultiplexedData[stream] = UpdateArrMultiplexedData(this.chunkNet[stream], this.streamNet[stream].GetADZero());
                                var time = this.chunkNet[stream].GetTimeStampFrom().GetLocalDateTimeTicks();
                                this.timeStampTicks[stream] = time - fileStartTimeStampTicks;
                            }

                            // The channel's index in the hardware ID list selects its interleaved
                            // samples.
                            var i = hwids.IndexOf(id);
                            var data = GetMultiplexedData(i, this.streamNet[stream].GetChannelCount(), this.arrMultiplexedData[stream]);

                            //Only need to free the data if all others analog from this
                            //packet are freed.
                            if(this.IsEverythingLoaded(stream))
                            {
                                // The cursor moves on right after decoding, so chunkNet points one
                                // chunk ahead. All flags are then cleared, so the remaining
                                // channels of this chunk are served from arrMultiplexedData.
                                this.chunkNet[stream] = this.streamNet[stream].GetNextChunk(this.chunkNet[stream]);
                                this.channelRead[stream] = new Dictionary<int, bool>();
                                foreach(var el in hwids)
                                {
                                    this.channelRead[stream][el] = false;
                                }
                            }

                            // Marks this channel as served from the current chunk.
                            this.channelRead[stream][id] = true;

                            // Last is true when there is no following chunk, and every channel of
                            // the final chunk reports it. The timestamp is divided by 10 to
                            // convert 100 ns ticks to microseconds.
                            return new DataChunk<int>(id, this.timeStampTicks[stream] / 10, this.chunkNet[stream].IsNull(), data) as DataChunk<T>;
                        }
                    }

                    // Reached for a hardware ID not in the stream, or for a channel read twice
                    // before the other channels of the chunk.
                    throw new ArgumentException();
                }

                throw new NotSupportedException();
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Reads the next analog data for the same channel id.
        /// </summary>
        /// <typeparam name="T">The data type of the analog data.</typeparam>
        /// <param name="stream">The GUID of the stream containing the analog data.</param>
        /// <param name="id">The channel id.</param>
        /// <param name="typeSize">Size of the type.</param>
        /// <returns>The next analog data.</returns>
        public DataChunk<T> ReadNextAnalogForTheSameID<T>(Guid stream, int id, int typeSize) where T : struct
        {
            // Reads the requested channel from the next chunk on every call, without the
            // per-channel flags. It shares chunkNet with ReadNextAnalog, so mixing the two moves a
            // single shared position.
            if(this.RecordingHdr[0].AnalogStreams.ContainsKey(stream))
            {
                if(typeof(T) == typeof(int))
                {
                    var arrHwids = GetListOfHardwareIdsFromStream(streamNet[stream]);
                    if(arrHwids.Contains(id))
                    {
                        if(this.readFirstChunk[stream])
                        {
                            this.chunkNet[stream] = this.streamNet[stream].GetFirstChunk();
                            this.readFirstChunk[stream] = false;
                        }

                        // Every call decodes the whole chunk again, even though only one channel
                        // is returned.
                        this.arrMultiplexedData[stream] = UpdateArrMultiplexedData(this.chunkNet[stream], this.streamNet[stream].GetADZero());

                        var time = this.chunkNet[stream].GetTimeStampFrom().GetLocalDateTimeTicks();
                        this.timeStampTicks[stream] = time - fileStartTimeStampTicks;

                        var i = arrHwids.IndexOf(id);
                        var data = GetMultiplexedData(i, this.streamNet[stream].GetChannelCount(), this.arrMultiplexedData[stream]);

                        // Advances the cursor after each call, so Last in the result means this
                        // was the final chunk.
                        this.chunkNet[stream] = this.streamNet[stream].GetNextChunk(this.chunkNet[stream]);

                        // The relative chunk start in 100 ns ticks is divided by 10 to report
                        // microseconds.
                        return new DataChunk<int>(id, this.timeStampTicks[stream] / 10, this.chunkNet[stream].IsNull(), data) as DataChunk<T>;
                    }

                    throw new ArgumentException();
                }

                throw new NotSupportedException();
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Update multiplexed array with new data
        /// </summary>
        /// <param name="currentChunk">Current chunk</param>
        /// <param name="adZero">adZero parameter</param>
        /// <returns>Updated array</returns>
        private int[] UpdateArrMultiplexedData(CMC_ChunkNet currentChunk, int adZero)
        {
            // The size is a byte count. The buffer read is sized by it, and only the first size/2
            // values are converted as 16-bit samples.
            var addr = currentChunk.GetSize();
            var data = new short[addr];
            currentChunk.ReadData(data);
            addr /= 2;
            var toReturn = new int[addr];
            for(var i = 0; i < addr; i++)
            {
                // Raw values are read as unsigned 16-bit before the AD zero is subtracted: raw
                // 0x8000 becomes 32768, and with an AD zero of 32768 the sample is 0.
                toReturn[i] = (ushort)data[i] - adZero;
            }

            return toReturn;
        }

        /// <summary>
        /// De-interleaves channel i from frames of nChannel samples. For example, with 3 channels,
        /// [a0, b0, c0, a1, b1, c1] and i = 1 gives [b0, b1].
        /// </summary>
        private int[] GetMultiplexedData(int i, int nChannel, int[] arrMultiplexedData)
        {
            var data = new int[arrMultiplexedData.Length / nChannel];
            // Integer division drops a trailing partial frame, so each channel gets the same
            // number of samples.
            for(var j = 0; j < arrMultiplexedData.Length / nChannel; j++)
            {
                data[j] = arrMultiplexedData[i + j * nChannel];
            }

            return data;
        }

        /// <summary>
        /// True when every channel flag of the stream is set, and also when the stream has no
        /// channels.
        /// </summary>
        private bool IsEverythingLoaded(Guid stream)
        {
            var allChannels = channelRead[stream].Keys.ToList();
            foreach(int el in allChannels)
            {
                if(channelRead[stream][el] == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the next segment with a given segmentID.
        /// </summary>
        /// <typeparam name="T">Data type of the segment.</typeparam>
        /// <param name="stream">The stream GUID of the segment stream.</param>
        /// <param name="segmentID">The segment ID.</param>
        /// <param name="unit">The selected unit in case raw data should be converted.</param>
        /// <param name="typeSize">Size of the type.</param>
        /// <returns>The next datasegment.</returns>
        public DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int unit, int typeSize) where T : struct
        {
            // The unit argument is not used; samples are always returned raw, with the AD zero
            // subtracted.
            return this.ReadNextSegment<T>(stream, segmentID, typeSize);
        }

        /// <summary>
        /// Reads the <c>numberOfSegments</c> number of segments.
        /// </summary>
        /// <typeparam name="T">Data type of the segments</typeparam>
        /// <param name="stream">The stream GUID of the segment stream.</param>
        /// <param name="segmentID">The segment ID.</param>
        /// <param name="typeSize">Size of the type.</param>
        /// <param name="numberOfSegments">The number of segments to read.</param>
        /// <param name="forward">If set to <c>true</c> read segments in forward direction.</param>
        /// <returns>
        /// The datasegments
        /// </returns>
        /// <exception cref="NotSupportedException"></exception>
        public List<DataSegment<T>> ReadSegments<T>(Guid stream, int segmentID, int typeSize,
            int numberOfSegments, bool forward) where T : struct
        {
            // Reading several segments at once always throws here.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the next average.
        /// </summary>
        /// <typeparam name="T">Data type of the averages</typeparam>
        /// <param name="stream">The stream GUID of the averaging stream.</param>
        /// <param name="averageID">The average ID.</param>
        /// <param name="typeSize">Size of the type.</param>
        /// <returns>
        /// The data average.
        /// </returns>
        /// <exception cref="NotSupportedException"></exception>
        public DataAverage<T> ReadNextAverage<T>(Guid stream, int averageID, int typeSize) where T : struct
        {
            // Averages are not read from these files; this always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the next averages.
        /// </summary>
        /// <typeparam name="T">Data type of the averages</typeparam>
        /// <param name="stream">The stream GUID of the averaging stream.</param>
        /// <param name="averageID">The average ID.</param>
        /// <param name="typeSize">Size of the type.</param>
        /// <param name="numberOfSegments">The number of segments.</param>
        /// <param name="forward">If set to <c>true</c> [forward].</param>
        /// <returns>
        /// The data averages.
        /// </returns>
        /// <exception cref="NotSupportedException"></exception>
        public List<DataAverage<T>> ReadAverages<T>(Guid stream, int averageID, int typeSize,
            int numberOfSegments, bool forward) where T : struct
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the timestamps of the visualized elec cutouts. Reads all timestamps and then paginates them into DataTimeStamps.
        /// For the Layout Window.
        /// </summary>
        /// <param name="stream">The stream GUID of the timestamp stream.</param>
        /// <param name="timeStampID">The time stamp ID.</param>
        /// <returns>Returns the timestamp for the next index</returns>
        public DataTimeStamp ReadNextTimeStamp(Guid stream, int timeStampID)
        {
            // Groups up to 10 spike timestamps per call, continuing from the current cutout
            // cursor; the caller must position the timestamp stream first. The timestamp ID is
            // used directly as the segment ID, which works because both are numbered the same way.
            if(mapTimestampStreamGuidToCutoutStreamGuid.ContainsKey(stream))
            {
                // A fresh list on each call, so each returned page holds only the timestamps read
                // during this call.
                var chunksFromDBSegmentsToBeGrouped = new List<long>();
                DataSegment<int> data;
                do
                {
                    data =
                        this.ReadNextSegment<int>(
                            mapTimestampStreamGuidToCutoutStreamGuid[stream],
                            timeStampID, 0);
                    if(data != null)
                    {
                        chunksFromDBSegmentsToBeGrouped.Add(data.TimeStamp);
                        // A page is returned at 10 timestamps or at the channel's last spike, with
                        // its first and last times and the Last flag.
                        if(chunksFromDBSegmentsToBeGrouped.Count == 10 || data.Last)
                        {
                            TimeStamp[] timeStampToReturn = GetArrayOfTimestampsFromRaw(chunksFromDBSegmentsToBeGrouped);
                            return new DataTimeStamp(timeStampID, chunksFromDBSegmentsToBeGrouped[0],
                                chunksFromDBSegmentsToBeGrouped[chunksFromDBSegmentsToBeGrouped.Count - 1],
                                data.Last,
                                timeStampToReturn);
                        }
                    }
                } while(data != null && !data.Last);
                // Reached when the cursor was already exhausted. The page then has -1 for its
                // first and last times and is flagged Last, with whatever was collected (often
                // nothing).
                TimeStamp[] timeStampsFromRaw = GetArrayOfTimestampsFromRaw(chunksFromDBSegmentsToBeGrouped);
                return new DataTimeStamp(timeStampID, -1, -1, true, timeStampsFromRaw);
            }
            // Thrown for Guids that are not spike timestamp streams.
            throw new ArgumentException();
        }

        /// <summary>
        /// Gets array of timestamps from raw datafile
        /// </summary>
        /// <param name="timestampsReadFromStreamNet">already read timestamps</param>
        /// <returns>Timestamp array</returns>
        private static TimeStamp[] GetArrayOfTimestampsFromRaw(List<long> timestampsReadFromStreamNet)
        {
            // Pairs every timestamp with 0. For example, [5, 12] becomes TimeStamp(5, 0) and
            // TimeStamp(12, 0).
            var channelIds = new List<int>();
            channelIds.AddRange(Enumerable.Select(Enumerable.Range(0,
                    timestampsReadFromStreamNet.Count),
                x => 0));
            // Zip stops at the shorter list; both lists have the same length here.
            return timestampsReadFromStreamNet.Zip(channelIds, (l, i) => (new TimeStamp((long)l,i))).ToArray();
        }

        /// <summary>
        /// Reads the next segment data with a given ID in a given stream.
        /// </summary>
        /// <typeparam name="T">Type of the requested segment data</typeparam>
        /// <param name="stream">The GUID of the requested stream</param>
        /// <param name="segmentID">The ECS cutout ID</param>
        /// <param name="typeSize">Size of the requested type</param>
        /// <returns></returns>
        public DataSegment<T> ReadNextSegment<T>(Guid stream, int segmentID, int typeSize) where T : struct
        {
            // Returns the next spike of one segment ID from the stream's shared spike cursor, or
            // null when no spike is left.
            if(this.RecordingHdr[0].SegmentStreams.ContainsKey(stream))
            {
                if(typeof(T) == typeof(int))
                {
                    // The segment ID is translated to the hardware ID whose spikes are wanted; an
                    // unknown ID throws from the indexer.
                    var bufferID = this.mapSegmentIdToChannelId[stream][segmentID];
                    // After a reposition, the cursor is moved to the first spike of this hardware
                    // ID.
                    if(this.readFirstChunk[stream])
                    {
                        ResetNextSpikeEvent(stream, bufferID);
                        this.readFirstChunk[stream] = false;
                    }
                    // A null cursor means no spike is left for this channel, or none existed.
                    if(evtSpikeNet[stream].IsNull())
                    {
                        return null;
                    }
                    var dataWaveformLength = evtSpikeNet[stream].GetCount();
                    var data = new short[dataWaveformLength];
                    evtSpikeNet[stream].GetADDataArray(data);
                    var dataInt = new int[dataWaveformLength];
                    for(int j = 0; j < dataWaveformLength; j++)
                    {
                        // Samples are read as unsigned 16-bit and the AD zero is subtracted, as
                        // for continuous data.
                        dataInt[j] = (ushort)data[j] - streamNet[stream].GetADZero();
                    }
                    var t = evtSpikeNet[stream].GetTimeStamp();
                    // The spike time relative to the file start in 100 ns ticks; it is divided by
                    // 10 below to give microseconds.
                    var timestamp = t.GetLocalDateTimeTicks() - fileStartTimeStampTicks;
                    t.Dispose();
                    // Moves ahead now to the next spike of the same hardware ID; if there is none,
                    // this segment is flagged Last.
                    var segmentLast = !MoveToNextEmittingBufferId(stream, bufferID);
                    var chunkData = new Dictionary<int, int[]>(){{bufferID, dataInt}};
                    // The waveform is keyed by hardware ID inside the segment.
                    return new DataSegment<int>(segmentID, timestamp / 10, segmentLast, chunkData, 0) as DataSegment<T>;
                }

                throw new NotSupportedException();
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Puts the spike cursor on the first event of the stream, then steps forward until an
        /// event's channel ID maps to the wanted hardware ID.
        /// </summary>
        private void ResetNextSpikeEvent(Guid streamGuid, int buffer)
        {
            // The first event of the stream is cast to a spike event.
            evtSpikeNet[streamGuid] = (CMC_EvtSpikeNet)streamNet[streamGuid].GetFirstEvent();
            if(!evtSpikeNet[streamGuid].IsNull())
            {
                // The channel ID reported by the event is translated through bufferIndexToHwid
                // before the comparison.
                while(bufferIndexToHwid[streamGuid][evtSpikeNet[streamGuid].GetChannel()] != buffer)
                {
                    if(evtSpikeNet[streamGuid].Next())
                    {
                        continue;
                    }
                    // With no matching event, the cursor is replaced by a default-constructed
                    // event object, and ReadNextSegment then checks it with IsNull.
                    evtSpikeNet[streamGuid] = new CMC_EvtSpikeNet();
                    return;
                }
            }
        }

        /// <summary>
        /// Advances at least one event and skips events of other channels. It returns true when the
        /// next event of the hardware ID is found.
        /// </summary>
        private bool MoveToNextEmittingBufferId(Guid streamGuid, int bufferId)
        {
            do
            {
                // At the end of the events the cursor is replaced the same way as in
                // ResetNextSpikeEvent, and false is returned.
                if(!evtSpikeNet[streamGuid].Next())
                {
                    evtSpikeNet[streamGuid] = new CMC_EvtSpikeNet();
                    return false;
                }
            } while(bufferIndexToHwid[streamGuid][evtSpikeNet[streamGuid].GetChannel()] != bufferId);

            return true;
        }

        /// <summary>
        /// Gets the events.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="eventID">The event identifier.</param>
        /// <returns></returns>
        public List<DataEvent<T>> GetEvents<T>(int recording, Guid stream, int eventID) where T : struct
        {
            // Repositions first, then collects events until null or Last. The result is empty if
            // the first read returns null.
            this.SetReaderPosition(recording, stream, eventID);
            var dataEvents = new List<DataEvent<T>>();

            // A typeSize of 4 is passed to the reader, which does not use it for these streams.
            DataEvent<T> ev;
            do
            {
                ev = this.ReadNextEvent<T>(stream, eventID, 4);
                if(ev == null)
                {
                    break;
                }

                dataEvents.Add(ev);
            } while(!ev.Last);

            return dataEvents;
        }

        /// <summary>
        /// Puts the stream's trigger cursor at its first event; events are then read in file order
        /// without filtering by channel.
        /// </summary>
        private void ResetNextTriggerEvent(Guid streamGuid, int bufferID)
        {
            evtTriggerNet[streamGuid] = (CMC_EvtTriggerNet)streamNet[streamGuid].GetFirstEvent();
        }
        /// <summary>
        /// Returns false once the cursor has no further event, which makes the current event Last.
        /// </summary>
        private bool MoveToNextTriggerEvent(Guid streamGuid, int bufferID)
        {
            return evtTriggerNet[streamGuid].Next();
        }
        #region  Converting digital raw data into bit events

        /// <summary>
        /// Creates a list of data events from two 16bit values.
        /// Can create multiple events per 16bit sample because it's using the list of bits that were flipped
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <param name="sampleIndex"></param>
        /// <param name="samplesPerChannel"></param>
        /// <param name="lastValue"></param>
        /// <param name="currentValue"></param>
        /// <returns></returns>
        private static List<DataEvent<int>> GetDigitalEventsFrom16bitValues(long timeStamp, int sampleIndex, int samplesPerChannel, int lastValue, int currentValue)
        {
            // Returns one event per bit that differs between the two values. The event carries the
            // new bit state (0 or 1), a duration of 0 and Last set to false.
            var events = new List<DataEvent<int>>();
            // samplesPerChannel holds the sample period in microseconds here. For example, with a
            // 100 µs period, a chunk starting at 5000 and sampleIndex 3 gives 5300.
            long currentTimeStamp = timeStamp + (sampleIndex * samplesPerChannel);
            // XOR marks the changed bits: 0x0005 to 0x0006 gives a mask of 0x0003, so bit 0 falls
            // to 0 and bit 1 rises to 1.
            var changedBitMask = lastValue ^ currentValue;

            for (var channelNumber = 0; channelNumber < BitCountOfDigitalAnalogChannel; channelNumber++)
            {
                if ((changedBitMask & 1 << channelNumber) != 0) // If bit is flipped
                {
                    // The bit's new level becomes the single value in the event's data.
                    var activeBit = (currentValue & 1 << channelNumber) == 0 ? 0 : 1;
                    var chunkData = new int[] { activeBit };  
                    // The event ID is the bit number, so the lists are indexed by bit.
                    events.Add(new DataEvent<int>(channelNumber, currentTimeStamp, 0, false, chunkData)); // 0 duration means trigger event
                } 
            }
            return events;
        }

        /// <summary>
        /// Scans the first channel of a digital raw stream chunk by chunk and records per-bit
        /// change events. Changes across chunk boundaries are caught by keeping the last sample of
        /// each chunk.
        /// </summary>
        private Dictionary<int, List<DataEvent<int>>> GetDigitalEventsFromDigitalRawData(Guid streamGuid, int typeSize)
        {
            var channelEvents = new Dictionary<int, List<DataEvent<int>>>();
            // All 16 bit lists exist even if a bit never changes.
            foreach(var defaultIndex in Enumerable.Range(0, BitCountOfDigitalAnalogChannel))
            {
                channelEvents[defaultIndex] = new List<DataEvent<int>>();
            }

            // Resets the stream's chunk cursor and channel flags so the scan starts at the first
            // chunk.
            SetReaderPosition(0, streamGuid);
            DataChunk<int> data = null;
            
            var channelCount = streamNet[streamGuid].GetChannelCount();
            // The sample period in microseconds, converted to int: for example, 25000 Hz gives 40.
            var maxSamplesPerChannel = Convert.ToInt32(1000000 / streamNet[streamGuid].GetSampleRate());
            // Only the first channel's samples are inspected for bit changes.
            var firstHardwareId = streamNet[streamGuid].GetChannel(0).GetHWID();

            int currentValue = 0;
            bool isFirstChunk = true;

            do
            {
                // Each call returns the next chunk of that channel, with its start time in
                // microseconds.
                data = ReadNextAnalog<int>(streamGuid, firstHardwareId, typeSize);
                if(data == null)
                {
                    break;
                }
                
                // The very first sample is taken as the starting state, so no event is produced at
                // the start of the file.
                if(isFirstChunk)
                {
                    currentValue = data.Data[0];
                    isFirstChunk = false;
                }

                // Compares the chunk's first sample with the last sample of the previous chunk.
                if(data.Data[0] != currentValue)
                {
                    foreach(var newEvent in GetDigitalEventsFrom16bitValues(data.TimeStamp, 0, maxSamplesPerChannel, currentValue, data.Data[0]))
                    {
                        channelEvents[newEvent.EventID].Add(newEvent);
                    }
                }

                // Within a chunk, each sample is compared with the one before it, and the sample's
                // index sets its time offset.
                for(int dataIndex = 1; dataIndex < data.Data.Length; dataIndex++)
                {
                    if(data.Data[dataIndex] != data.Data[dataIndex - 1])
                        foreach(var newEvent in GetDigitalEventsFrom16bitValues(data.TimeStamp, dataIndex, maxSamplesPerChannel, data.Data[dataIndex - 1], data.Data[dataIndex]))
                        {
                            channelEvents[newEvent.EventID].Add(newEvent);
                        }
                }
                
                // Carries the last sample forward for the comparison at the next chunk boundary.
                currentValue = data.Data[data.Data.Length - 1];
            } while (!data.Last); // iterate over all data in file

            // The final event of each non-empty bit list is replaced by a copy with Last set to
            // true, so readers know where the bit's events end.
            foreach(var kpv in channelEvents)
            {
                var itemCount = kpv.Value.Count;
                if(kpv.Value.Count > 0)
                {
                    var lastEntry = kpv.Value[itemCount - 1];
                    kpv.Value.RemoveAt(itemCount - 1);
                    kpv.Value.Add(new DataEvent<int>(lastEntry.EventID, lastEntry.TimeStamp, lastEntry.Duration, true, lastEntry.Info));
                }
            }
            return channelEvents;
        }

        /// <summary>
        /// Serves digital bit events from the precomputed lists, and trigger events from the file
        /// through the stream's trigger cursor. It returns null when no event is left.
        /// </summary>
        public DataEvent<T> ReadNextEvent<T>(Guid stream, int eventID, int typeSize) where T : struct
        {
            McdGuidManager.McdGuids.TryGetValue("dig_evt1", out var digitalEvents0Guid_);
            McdGuidManager.McdGuids.TryGetValue("digi0001", out var digitalRaw0Guid);
            // The digital event Guid is handled first; eventID is the bit number and indexes the
            // replay pointer.
            if (stream == digitalEvents0Guid_)
            {
                // Returns the event at the pointer and moves the pointer on; once the list is used
                // up, null is returned.
                if (this.digitalChannelBitEvents[eventID].Count > this.digitalChannelBitEventsCurrentPointer[eventID])
                {
                    var reply = this.digitalChannelBitEvents[eventID][digitalChannelBitEventsCurrentPointer[eventID]];
                    digitalChannelBitEventsCurrentPointer[eventID]++;
                    return reply as DataEvent<T>;
                }
                return null;
            }

            // Other event streams must be registered in the header, and only int is supported.
            if(this.RecordingHdr[0].EventStreams.ContainsKey(stream))
            {
                if(typeof(T) == typeof(int))
                {
                    // An unknown event ID throws from the indexer.
                    var bufferID = this.mapEventIdToChannelId[stream][eventID];
                    // After a reposition the trigger cursor restarts at the stream's first event.
                    if(this.readFirstChunk[stream])
                    {
                        ResetNextTriggerEvent(stream, bufferID);
                        this.readFirstChunk[stream] = false;
                    }

                    // A null cursor means the stream has no further trigger event.
                    if(evtTriggerNet[stream].IsNull())
                    {
                        return null;
                    }
                    var t = evtTriggerNet[stream].GetTimeStamp();
                    var trial = evtTriggerNet[stream].GetTrialNumber();
                    var stimulus = evtTriggerNet[stream].GetStimulusNumber();
                    var eventTime = evtTriggerNet[stream].HasEventTimeData();
                    var timestamp = t.GetLocalDateTimeTicks() - fileStartTimeStampTicks;
                    // Moving ahead now lets this event carry Last when no event follows.
                    var segmentLast = !MoveToNextTriggerEvent(stream, bufferID);

                    int[] valueToReturn = null;
                    // With event time data the info is [1, trial, stimulus]; without it the info
                    // is null.
                    if(eventTime)
                    {
                        valueToReturn = new int[3];
                        valueToReturn[0] = 1;
                        valueToReturn[1] = trial;
                        valueToReturn[2] = stimulus;
                    }
                    // The relative time in 100 ns ticks is divided by 10 to give microseconds, and
                    // the duration is 0.
                    return new DataEvent<int>(eventID, timestamp / 10, 0, segmentLast, valueToReturn) as DataEvent<T>;
                }

                throw new NotSupportedException();
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Gets the time stamps.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="timeStampID">The time stamp identifier.</param>
        /// <returns></returns>
        public TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID)
        {
            // Reads every spike timestamp of one channel, repositioning the cutout stream first;
            // the timestamp ID is used as the segment ID.
            if(mapTimestampStreamGuidToCutoutStreamGuid.ContainsKey(stream))
            {
                // Repositioning the cutout stream restarts its shared spike cursor, so any ongoing
                // ReadNextSegment or ReadNextTimeStamp position on it is lost.
                SetReaderPosition(recording, mapTimestampStreamGuidToCutoutStreamGuid[stream]);
                var chunksFromDBSegmentsToBeGrouped = new List<long>();
                DataSegment<int> data;
                do
                {
                    data = this.ReadNextSegment<int>(mapTimestampStreamGuidToCutoutStreamGuid[stream],
                        timeStampID, 0);
                    if(data != null)
                    {
                        chunksFromDBSegmentsToBeGrouped.Add(data.TimeStamp);
                    }
                } while(data != null && !data.Last);
                // All collected times are paired with 0; the result is empty if the channel had no
                // spikes.
                return GetArrayOfTimestampsFromRaw(chunksFromDBSegmentsToBeGrouped);
            }
            throw new ArgumentException();
        }

        public TimeStamp[] GetTimeStamps(int recording, Guid stream, int timeStampID, long from, long to)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns every sample of one channel under key 0, walking all chunks from the first. It
        /// moves the shared chunkNet and arrMultiplexedData, so any ReadNextAnalog position on the
        /// stream is lost.
        /// </summary>
        public Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID) where T : struct
        {
            if(this.RecordingHdr[0].AnalogStreams.ContainsKey(stream))
            {
                if(typeof(T) == typeof(int))
                {
                    var arrHwids = GetListOfHardwareIdsFromStream(streamNet[stream]);
                    if(arrHwids.Contains(channelID))
                    {
                        var retData = new List<T>();
                        // Starts at the first chunk whatever the current read position is.
                        this.chunkNet[stream] = this.streamNet[stream].GetFirstChunk();
                        do
                        {
                            this.arrMultiplexedData[stream] = UpdateArrMultiplexedData(this.chunkNet[stream], this.streamNet[stream].GetADZero());
                            var i = arrHwids.IndexOf(channelID);

                            // The loop runs over whole frames: samples divided by channel count.
                            for(var j = 0; j < this.arrMultiplexedData[stream].Length / this.streamNet[stream].GetChannelCount(); j++)
                            {
                                // T is int here, so ChangeType yields the same value boxed and
                                // unboxed.
                                var val = (T)Convert.ChangeType(this.arrMultiplexedData[stream][i + j * this.streamNet[stream].GetChannelCount()], typeof(T));
                                retData.Add(val);
                            }

                            this.chunkNet[stream] = this.streamNet[stream].GetNextChunk(this.chunkNet[stream]);
                        } while(!this.chunkNet[stream].IsNull());

                        // Key 0 marks the data as starting at the beginning of the stream.
                        return new Dictionary<long, T[]> { [0] = retData.ToArray() };
                    }

                    throw new ArgumentException();
                }

                throw new NotSupportedException();
            }

            throw new ArgumentException();
        }
        
        /// <summary>
        /// Returns one channel's samples from time from up to, but not including, time to, both in
        /// microseconds from the stream's first chunk. The key is the time of the first returned
        /// sample.
        /// </summary>
        public Dictionary<long, T[]> GetChannelData<T>(int recording, Guid stream, int channelID, long from, long to) where T : struct
        {
            // An empty or reversed range is rejected.
            if(from >= to)
            {
                throw new ArgumentException();
            }

            if(this.RecordingHdr[0].AnalogStreams.ContainsKey(stream))
            {
                if(typeof(T) == typeof(int))
                {
                    var arrHwids = GetListOfHardwareIdsFromStream(streamNet[stream]);
                    if(arrHwids.Contains(channelID))
                    {
                        long time = -1;
                        var retData = new List<T>();
                        // Tracks each chunk's start in nanoseconds, counted from the first chunk
                        // by sample periods rather than taken from chunk timestamps.
                        var ticks1 = (long)0;
                        this.chunkNet[stream] = this.streamNet[stream].GetFirstChunk();
                        do
                        {
                            var addr = this.chunkNet[stream].GetSize();
                            // Bytes to 16-bit samples.
                            addr = addr >> 1;
                            // Finds the chunk holding from. For example, at 10 kHz (100000 ns per
                            // sample) with 20 samples per channel, each chunk spans 2,000,000 ns,
                            // so from = 3000 µs falls in the second chunk.
                            if(from * 1000 >= ticks1 && from * 1000 < ticks1 + 1000000000 / this.streamNet[stream].GetSampleRate() * (addr / this.streamNet[stream].GetChannelCount()))
                            {
                                var data = UpdateArrMultiplexedData(this.chunkNet[stream], this.streamNet[stream].GetADZero());

                                var i = arrHwids.IndexOf(channelID);
                                var modData = GetMultiplexedData(i, this.streamNet[stream].GetChannelCount(), data);

                                var timeCurrent = ticks1;
                                var count = 0;

                                // Skips to the first sample at or after from; in that example,
                                // (3,000,000 − 2,000,000) / 100,000 gives index 10.
                                for(; count < modData.Length; count++)
                                {
                                    if(from * 1000 <= timeCurrent)
                                    {
                                        break;
                                    }

                                    timeCurrent = timeCurrent + 1000000000 / this.streamNet[stream].GetSampleRate();
                                }

                                // Collects samples until to is reached, loading later chunks as
                                // each one runs out; the loop also stops once no next chunk
                                // exists.
                                while(timeCurrent < to * 1000 && !this.chunkNet[stream].IsNull())
                                {
                                    if(count < modData.Length)
                                    {
                                        var val = (T)Convert.ChangeType(modData[count], typeof(T));
                                        retData.Add(val);
                                        if(time == -1)
                                        {
                                            time = timeCurrent / 1000;
                                        }

                                        timeCurrent = timeCurrent + 1000000000 / this.streamNet[stream].GetSampleRate();
                                        count++;
                                    } else
                                    {
                                        // When a chunk is exhausted the next one is decoded, and
                                        // the index restarts at its first sample.
                                        this.chunkNet[stream] = this.streamNet[stream].GetNextChunk(this.chunkNet[stream]);
                                        if(!this.chunkNet[stream].IsNull())
                                        {
                                            data = UpdateArrMultiplexedData(this.chunkNet[stream], this.streamNet[stream].GetADZero());
                                            modData = GetMultiplexedData(i, this.streamNet[stream].GetChannelCount(), data);
                                            count = 0;
                                        }
                                    }
                                }

                                // The key is the first returned sample's time in microseconds, or
                                // -1 if nothing was collected.
                                return new Dictionary<long, T[]> { [time] = retData.ToArray() };
                            }

                            // Adds this chunk's span before moving to the next one.
                            ticks1 = ticks1 + 1000000000 / this.streamNet[stream].GetSampleRate() * (addr / this.streamNet[stream].GetChannelCount());
                            this.chunkNet[stream] = this.streamNet[stream].GetNextChunk(this.chunkNet[stream]);
                        } while(!this.chunkNet[stream].IsNull());
                    }

                    // Reached when from lies beyond the last chunk, or the channel is not in the
                    // stream.
                    throw new ArgumentException();
                }

                throw new NotSupportedException();
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Frame data does not exist in these files; this and the frame overloads below always
        /// throw.
        /// </summary>
        public RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID) where T : struct
        {
            throw new NotSupportedException();
        }

        public RawDataPacket<T> GetFrameData<T>(int recording, Guid stream, int frameID, long from, long to) where T : struct
        {
            throw new NotSupportedException();
        }

        public Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID,
            int frameChannelIndex) where T : struct
        {
            throw new NotSupportedException();
        }

        public Dictionary<long, T[]> GetFrameChannelData<T>(int recording, Guid stream, int frameID,
            int frameChannelIndex, long from, long to) where T : struct
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Timestamp ranges are not served here; use GetTimeStamps or ReadNextTimeStamp instead.
        /// </summary>
        public DataTimeStamp GetDataTimeStamp(int recording, Guid stream, int timeStampID,
            long from, long to, long dispatchTo, bool stopAtDispatchTo)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Segment ranges are not served here; segments are read one by one through
        /// ReadNextSegment.
        /// </summary>
        public (bool, List<DataSegment<int>>) GetDataSegment(int recording, Guid stream,
            int segmentID, long from, long to, long dispatchTo, bool stopAtDispatchTo,
            out bool segmentWithTimestampLargerThanToExits)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Frames are not read from these files; this always throws.
        /// </summary>
        public DataChunk<T> ReadNextFrame<T>(Guid stream, int id, int typeSize) where T : struct
        {
            throw new NotSupportedException();
        }

        #endregion
        #endregion
    }
}
