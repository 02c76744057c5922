/*
 * Backs the main window: it finds recording files of several source programs in an input folder,
 * shows them as filterable rows, and exports or merges the selected ones. LoadFileListAsync calls
 * LoadDataFiles, which runs LoadDataFileList on a worker thread. That method searches by extension
 * for each source, reads each file into a DataManagerSettingsFileInfo wrapped in a row view model,
 * and adds the row to SettingsFileInfos through the dispatcher. Twelve filter properties each set
 * one predicate slot, and CompileFilter combines the slots with AND on the list's default view.
 * For export, ExportFile dispatches on a row's FileSourceProgram, EvaluateExportSettingsInfos
 * picks the selected streams, and CreateOutputDir mirrors the input subfolder below the output
 * path. After the MainWindow constructor, SetPaths must run: it supplies the settings object and
 * configuration folder that loading, exporting and the path commands read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;


using System.Reflection;


using BranelorDataTools;

using BranelorDataTools.EdfBdf;

using BranelorDataTools.HDF5;

using System.Threading;
using System.Threading.Tasks;
using DataManagerMain.SettingsDialog;
using DataManagerMain.MergeProgressDialog;
using DataManagerMain.ExportProgressDialog;


namespace DataManagerMain
{
  using System.Globalization;

  using CampdenDataHandling;

  using Branelor.DataInterface;

  using Branelor.RawDataFileIO;

  using Branelor.Tools;

  using BranelorDataTools.ASCII;

  using BranelorDataTools.CED;

  using BranelorDataTools.H5;

  using BranelorDataTools.Utilities;

  using Microsoft.Win32;

  using DataManagerMain.AutoCloseMessageBox;

  using Branelor.DataStream;

  using Branelor.WebUpdate;

  using NorneMex.Core.Streams;

  using BranelorWpfFolderBrowser;

  using MVVM;

  /// <summary>
    /// Holds the data and backing logic of the main program window.
    /// </summary>
    public class DataManagerViewModel : ViewModelBase
    {
        /// <summary>
        /// Window whose file list is filtered and sorted here, and which is passed to the export
        /// and merge progress dialogs. Only the MainWindow constructor sets it; the parameterless
        /// constructor leaves it null, so members that touch the window need the other constructor.
        /// </summary>
        private readonly MainWindow mainWindow;

        /// <summary>
        /// Folder handed to SettingsFileHandler and McdFileHandler. SetPaths sets it from
        /// ApplicationSettings.ConfigurationFilePath. Loading settings files and MCD files fails
        /// with a message when this folder does not exist.
        /// </summary>
        private string pathToConfigFiles;
        /// <summary>
        /// Input root. CreateOutputDir removes this prefix from a row's folder to find the relative
        /// subfolder that is mirrored under the output root.
        /// </summary>
        private string pathToDataFiles;
        /// <summary>
        /// Folder offered by CmdUseExperimenterPath. Only SetPaths sets it, and the command does
        /// nothing while it does not exist.
        /// </summary>
        private string pathToSuiteDataFiles;
        /// <summary>
        /// Output root below which CreateOutputDir recreates each input subfolder before a file is
        /// written.
        /// </summary>
        private string pathToOutputFiles;

        /// <summary>
        /// Settings object supplied by SetPaths. The H5FilterPipelineFactory property and every
        /// path command read or write it, so SetPaths must have run before any of them is used.
        /// </summary>
        private ApplicationSettings appSettings;

        /// <summary>
        /// Busy-state flags driven by LoadFileListAsync. loadingFinished and isCancelButtonVisible
        /// flip together at the start and end of a load, and isFirstUse becomes false after the
        /// first completed load.
        /// </summary>
        private bool loadingFinished = false;
        private bool isCancelButtonVisible = false;
        /// <summary>
        /// Caption of the refresh button. It starts as "Load File List" in the MainWindow
        /// constructor and becomes "Refresh File List" once a load finishes.
        /// </summary>
        private string refreshButtonText;
        private bool isFirstUse = false;

        #region Properties

        /// <summary>
        /// Gets or sets the collection of loaded data files shown in the file list.
        /// </summary>
        public ObservableCollection<DataManagerSettingsFileInfoViewModel> SettingsFileInfos { get; set; }
        /// <summary>
        /// Plain auto-property without change notification, so setting it from code does not update
        /// a bound view.
        /// </summary>
        public DataManagerSettingsFileInfoViewModel SelectedFileInfo { get; set; }

        /// <summary>
        /// Gets a collection of strings to fill the filter dropdown box.
        /// </summary>
        public Dictionary<BoolFilter.EnBoolFilter, string> AnalogFilterItems { get { return BoolFilter.BoolFilterValues; } }

        /// <summary>
        /// Source of the cancellation token for the current list load. LoadDataFiles replaces it
        /// before each load, so a cancel aimed at an earlier load cannot stop the new one.
        /// CmdCancelLoadFileList cancels whichever instance is current.
        /// </summary>
        private System.Threading.CancellationTokenSource tokenSource;

        #endregion

        #region Filter Functions

        /// <summary>
        /// One predicate per filter column, reached by the index stored in filterIndices.
        /// CompileFilter reads positions 0 to 11 by number, so this list and filterIndices must
        /// both keep exactly these twelve slots.
        /// </summary>
        private List<Predicate<object>> filterPredicates;
        /// <summary>
        /// Maps a short column key such as "E" or "Gyro" to its slot in filterPredicates. The
        /// filter properties look up their slot here, so InitializeFilter must have run before any
        /// of them is set.
        /// </summary>
        private Dictionary<string, int> filterIndices;

        #region Selected Filter Item Values

        /// <summary>
        /// Current dropdown choice for each column. The default enum value is All, the first member
        /// of EnBoolFilter, so every column starts unfiltered even where InitializeFilter does not
        /// assign the field.
        /// </summary>
        private BoolFilter.EnBoolFilter selectedElectrodeFilterItem;
        private BoolFilter.EnBoolFilter selectedAnalogFilterItem;
        private BoolFilter.EnBoolFilter selectedDigitalFilterItem;
        private BoolFilter.EnBoolFilter selectedFilterFilterItem;
        private BoolFilter.EnBoolFilter selectedSpikeCutoutFilterItem;
        private BoolFilter.EnBoolFilter selectedSpikeTimestampFilterItem;
        private BoolFilter.EnBoolFilter selectedSweepsFilterItem;
        private BoolFilter.EnBoolFilter selectedAverageFilterItem;
        private BoolFilter.EnBoolFilter selectedGyroFilterItem;
        private BoolFilter.EnBoolFilter selectedAccFilterItem;
        private BoolFilter.EnBoolFilter selectedXChannelFilterItem;
        private BoolFilter.EnBoolFilter selectedEvChannelFilterItem;

        #endregion

        #region Selected Filter Item Properties

        /// <summary>
        /// Setting a value rebuilds slot "E" from HasElectrodeRawData and reapplies the filter. For
        /// example, FalseOnly leaves only rows whose HasElectrodeRawData is false. The setter
        /// raises no change notification.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedElectrodeFilterItem
        {
            get { return selectedElectrodeFilterItem; }
            set
            {
                selectedElectrodeFilterItem = value;
                SetFilterPredicate(filterIndices["E"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasElectrodeRawData);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern as the electrode filter, on slot "A" (index 1) and HasAnalogRawData.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedAnalogFilterItem
        {
            get { return selectedAnalogFilterItem; }
            set
            {
                selectedAnalogFilterItem = value;
                SetFilterPredicate(filterIndices["A"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasAnalogRawData);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "D" (index 2) and HasDigitalRawData.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedDigitalFilterItem
        {
            get { return selectedDigitalFilterItem; }
            set
            {
                selectedDigitalFilterItem = value;
                SetFilterPredicate(filterIndices["D"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasDigitalRawData);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "F" (index 3) and HasFilterData.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedFilterFilterItem
        {
            get { return selectedFilterFilterItem; }
            set
            {
                selectedFilterFilterItem = value;
                SetFilterPredicate(filterIndices["F"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasFilterData);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "X" (index 4) and HasCrossChannelData.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedXChannelFilterItem
        {
            get { return selectedXChannelFilterItem; }
            set
            {
                selectedXChannelFilterItem = value;
                SetFilterPredicate(filterIndices["X"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasCrossChannelData);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "Ev" (index 5) and HasTriggerEvents.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedEvChannelFilterItem
        {
            get { return selectedEvChannelFilterItem; }
            set
            {
                selectedEvChannelFilterItem = value;
                SetFilterPredicate(filterIndices["Ev"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasTriggerEvents);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "ST" (index 6) and HasSpikeTimestamps.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedSpikeTimestampFilterItem
        {
            get { return selectedSpikeTimestampFilterItem; }
            set
            {
                selectedSpikeTimestampFilterItem = value;
                SetFilterPredicate(filterIndices["ST"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasSpikeTimestamps);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "SC" (index 7) and HasSpikeCutouts.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedSpikeCutoutFilterItem
        {
            get { return selectedSpikeCutoutFilterItem; }
            set
            {
                selectedSpikeCutoutFilterItem = value;
                SetFilterPredicate(filterIndices["SC"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasSpikeCutouts);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "SW" (index 8) and HasSweeps.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedSweepsFilterItem
        {
            get { return selectedSweepsFilterItem; }
            set
            {
                selectedSweepsFilterItem = value;
                SetFilterPredicate(filterIndices["SW"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasSweeps);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Backed by selectedAverageFilterItem and slot "AV". That slot is index 11, the last one
        /// in filterIndices, although this property is declared before Gyro and Acc.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedAveragesFilterItem
        {
            get { return selectedAverageFilterItem; }
            set
            {
                selectedAverageFilterItem = value;
                SetFilterPredicate(filterIndices["AV"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasAverages);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "Gyro" (index 9) and HasGyroscopeData.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedGyroFilterItem
        {
            get { return selectedGyroFilterItem; }
            set
            {
                selectedGyroFilterItem = value;
                SetFilterPredicate(filterIndices["Gyro"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasGyroscopeData);
                UpdateFilter();
            }
        }

        /// <summary>
        /// Same pattern, on slot "Acc" (index 10) and HasAccelerationData.
        /// </summary>
        public BoolFilter.EnBoolFilter SelectedAccFilterItem
        {
            get { return selectedAccFilterItem; }
            set
            {
                selectedAccFilterItem = value;
                SetFilterPredicate(filterIndices["Acc"], value, o => ((DataManagerSettingsFileInfoViewModel)o).HasAccelerationData);
                UpdateFilter();
            }
        }

        #endregion

        #region Filter Methods

        /// <summary>
        /// Predicate used for the All choice and for every slot at start: it accepts each row.
        /// </summary>
        private static bool FilterAll(object v)
        {
            return true;
        }

        /// <summary>
        /// Wraps a predicate so that it returns the opposite answer; FalseOnly uses it. The
        /// original delegate is captured, so each call evaluates the row's property again rather
        /// than a stored result.
        /// </summary>
        private static Predicate<T> Invert<T>(Predicate<T> predicate)
        {
            return delegate(T item) { return !predicate(item); };
        }

        /// <summary>
        /// Reapplies the combined filter to the view that WPF keeps for the file list's items
        /// source.
        /// </summary>
        private void UpdateFilter()
        {
            // GetDefaultView returns the view shared by all bindings to this same collection, so
            // the filter affects the list the window shows.
            ICollectionView compileListView =
                CollectionViewSource.GetDefaultView(mainWindow.FileListView.ItemsSource);

            // The view is null when ItemsSource is null, and then nothing is filtered. Assigning
            // Filter makes the view rerun the filter over all rows, even when the delegate is the
            // same CompileFilter as before; this is how a changed slot takes effect.
            if (compileListView != null)
                compileListView.Filter = CompileFilter;
        }


        /// <summary>
        /// Stores the predicate for one slot according to the dropdown choice. All accepts every
        /// row, TrueOnly accepts rows where the given property is true, and FalseOnly accepts rows
        /// where it is false.
        /// </summary>
        private void SetFilterPredicate(int index, BoolFilter.EnBoolFilter filter,
           Predicate<object> filterPredicate)
        {
            switch (filter)
            {
                case BoolFilter.EnBoolFilter.All:
                    filterPredicates[index] = FilterAll;
                    break;
                case BoolFilter.EnBoolFilter.TrueOnly:
                    filterPredicates[index] = filterPredicate;
                    break;
                case BoolFilter.EnBoolFilter.FalseOnly:
                    filterPredicates[index] = Invert(filterPredicate);
                    break;
                default:
                    // Any value outside the three declared members throws.
                    throw new ArgumentOutOfRangeException("f", filter, null);
            }
        }

        /// <summary>
        /// Three-way filter choice shared by all twelve columns, together with the display text for
        /// each choice.
        /// </summary>
        public static class BoolFilter
        {
            public enum EnBoolFilter { All, TrueOnly, FalseOnly }

            /// <summary>
            /// Display text for each choice, also exposed as AnalogFilterItems for the dropdowns.
            /// InitializeFilter takes the key of its first entry, All, as the starting choice.
            /// </summary>
            public static Dictionary<EnBoolFilter, string> BoolFilterValues = new Dictionary<EnBoolFilter, string>()
            {
                { EnBoolFilter.All, "All" },
                { EnBoolFilter.TrueOnly, "All True" },
                { EnBoolFilter.FalseOnly, "All False" },
            };
        }

        #endregion // Filter Methods

        #endregion // Filter Functions

        public string Culture { get; set; }

        #region Paths

        /// <summary>
        /// Gets or sets the absolute path to the folder containing the data files.
        /// </summary>
        public string PathToDataFiles
        {
            get
            {
                return pathToDataFiles;
            }
            set
            {
                // Raises the change notification so the bound path text updates. Nothing is
                // reloaded here; the callers start LoadFileListAsync themselves after changing the
                // path.
                pathToDataFiles = value;
                OnChanged("PathToDataFiles");
            }
        }


        /// <summary>
        /// Gets or sets the absolute path to the folder receiving the exported files.
        /// </summary>
        public string PathToOutputFiles
        {
            get
            {
                return pathToOutputFiles;
            }
            set
            {
                // Raises the change notification only. The new folder is first created on disk by
                // CreateOutputDir during an export.
                pathToOutputFiles = value;
                OnChanged("PathToOutputFiles");
            }
        }

        #endregion


        public H5FilterPipelineFactory H5FilterPipelineFactory
        {
            // Forwards to appSettings, so reading it before SetPaths supplied the settings throws
            // a null reference.
            get { return appSettings.H5FilterPipelineFactory; }
            set
            {
                // SetSettingsExecute writes through this setter to restore the snapshot when the
                // dialog is cancelled.
                appSettings.H5FilterPipelineFactory = value;
                OnChanged("H5FilterPipelineFactory");
            }
        }

        /// <summary>
        /// Gets or sets a flag that determines whether to search the folder containing the data files
        /// recursively.
        /// </summary>
        public bool RecursiveFileLoad { get; set; }

        public bool IsCancelButtonVisible { 
            get { return isCancelButtonVisible; } 
            set 
            { 
                // Shown while a list load runs. LoadFileListAsync sets it true at the start and
                // false at the end.
                isCancelButtonVisible = value; 
                OnChanged("IsCancelButtonVisible");
            } 
        }

        public bool LoadingFinished { 
            get { return loadingFinished; } 
            set 
            { 
                // Becomes false when a load starts and true after the load and its failure report
                // are done.
                loadingFinished = value;
                OnChanged("LoadingFinished");
            } 
        }

        public string RefreshButtonText { 
            get { return refreshButtonText; }
            set 
            {
                refreshButtonText = value;
                OnChanged("RefreshButtonText");
            }
        }

        public bool IsFirstUse
        {
            get { return isFirstUse; }
            set 
            { 
                // Starts true in the MainWindow constructor and becomes false after the first
                // completed load.
                isFirstUse = value;
                OnChanged("IsFirstUse");
            }
        }

        #region Command Declarations
        /// <summary>
        /// Commands bound by the window. InitializeCommands creates each one from a pair of execute
        /// and can-execute methods.
        /// </summary>
        public ICommand CmdSortColumn { get; set; }

        public ICommand CmdChangeInputPath { get; set; }
        public ICommand CmdChangeOutputPath { get; set; }

        public ICommand CmdUseExperimenterPath { get; set; }
        public ICommand CmdUseMcRackPath { get; set; }
       
        /// <summary>
        /// The export and merge commands receive the grid's selected rows as their parameter. Their
        /// can-execute methods decide from the rows' FileSourceProgram values.
        /// </summary>
        public ICommand CmdExportEdf { get; set; }
        public ICommand CmdMerge { get; set; }
        public ICommand CmdExportBdf { get; set; }
        public ICommand CmdExportHdf5New { get; set; }
        public ICommand CmdExportAscii { get; set; }
        public ICommand CmdExportHdf5 { get; set; }
        public ICommand CmdExportNex { get; set; }
        public ICommand CmdExportCED { get; set; }
        public ICommand CmdExportCED64 { get; set; }
        public ICommand CmdClose { get; set; }
        public ICommand CmdAboutDialog { get; set; }

        public ICommand CmdRefresh { get; set; }

        public ICommand CmdCancelLoadFileList { get; set; }

        public ICommand CmdSetSettings { get; set; }

        public ICommand CmdCheckForUpdates { get; set; }

        public ICommand CmdHelp { get; set; }

        #endregion

        /// <summary>
        /// Fixed text exposed for binding.
        /// </summary>
        public string Hdf5ExportSuccess { get { return "Export successful"; } }

        #region Constructor(s)

        public DataManagerViewModel()
        {
            // Sample-data constructor: it fills the list with three example rows, one each for
            // MCExperimenter, MCRack and CmosMeaControl, and leaves mainWindow null.
            SettingsFileInfos = new ObservableCollection<DataManagerSettingsFileInfoViewModel>();

            // MEA Experimenter
            var settingsFileInfo = new DataManagerSettingsFileInfo(Branelor.DataInterface.SettingsFileHandler.SettingsExtension, Branelor.DataInterface.StreamSettingsPersistent.SampledDataFileExtension);
            var info = new DataManagerSettingsFileInfoViewModel(settingsFileInfo);
            settingsFileInfo.BaseFileName = "Example Experimenter";
            settingsFileInfo.FileSourceProgram = FileSource.Type.MCExperimenter;
            settingsFileInfo.MeaName = "TestMeaName Exp";
            SettingsFileInfos.Add(info);

            // MC_Rack
            var settingsFileInfoRack = new DataManagerSettingsFileInfo(Branelor.DataInterface.SettingsFileHandler.SettingsExtension, Branelor.DataInterface.StreamSettingsPersistent.SampledDataFileExtension);
            info = new DataManagerSettingsFileInfoViewModel(settingsFileInfoRack);
            settingsFileInfoRack.BaseFileName = "Example MC_Rack";
            settingsFileInfoRack.HasElectrodeRawData = true;
            settingsFileInfoRack.FileSourceProgram = FileSource.Type.MCRack;
            settingsFileInfoRack.MeaName = "TestMeaName Rack";
            SettingsFileInfos.Add(info);

            // CMOS MEA
            var settingsFileInfoCmos = new DataManagerSettingsFileInfo(Branelor.DataInterface.SettingsFileHandler.SettingsExtension, Branelor.DataInterface.StreamSettingsPersistent.SampledDataFileExtension);
            info = new DataManagerSettingsFileInfoViewModel(settingsFileInfoCmos);
            settingsFileInfoCmos.BaseFileName = "Example CMOS-MEA";
            settingsFileInfoCmos.HasElectrodeRawData = true;
            settingsFileInfoCmos.FileSourceProgram = FileSource.Type.CmosMeaControl;
            settingsFileInfoCmos.MeaName = "TestMeaName Cmos";
            SettingsFileInfos.Add(info);

            // The token source, commands and filter slots must exist before the view binds.
            // InitializeFilter fills filterIndices, which every filter property setter needs.
            tokenSource = new CancellationTokenSource();
            InitializeCommands();
            InitializeFilter();
        }

        private void InitializeFilter()
        {
            // Only three of the twelve choice fields are set here. The others keep the default
            // enum value, which is also All, so all twelve agree with the FilterAll slots created
            // below.
            selectedAnalogFilterItem = BoolFilter.BoolFilterValues.First().Key;
            selectedDigitalFilterItem = BoolFilter.BoolFilterValues.First().Key;
            selectedFilterFilterItem = BoolFilter.BoolFilterValues.First().Key;

            // Each key maps to the position CompileFilter reads by number. "AV" takes index 11
            // even though "Gyro" and "Acc" come before it in this list.
            filterIndices = new Dictionary<string, int>();
            filterIndices.Add("E", 0);
            filterIndices.Add("A", 1);
            filterIndices.Add("D", 2);
            filterIndices.Add("F", 3);
            filterIndices.Add("X", 4);
            filterIndices.Add("Ev", 5);
            filterIndices.Add("ST", 6);
            filterIndices.Add("SC", 7);
            filterIndices.Add("SW", 8);
            filterIndices.Add("Gyro", 9);
            filterIndices.Add("Acc", 10);
            filterIndices.Add("AV", 11);

            filterPredicates = new List<Predicate<object>>();

            // Adds one FilterAll per key, so filterPredicates has as many entries as filterIndices
            // (twelve) and SetFilterPredicate can overwrite a slot by index.
            foreach (var item in filterIndices)
            {
                filterPredicates.Add(FilterAll);
            }
        }

        public DataManagerViewModel(MainWindow mainWindow)
        {
            // Runtime constructor. Paths and settings are still unknown here; the owner must call
            // SetPaths before loading, exporting or changing settings.
            this.mainWindow = mainWindow;
            SettingsFileInfos = new ObservableCollection<DataManagerSettingsFileInfoViewModel>();
            IsFirstUse = true;
            RefreshButtonText = "Load File List";
            // Gives CmdCancelLoadFileList a target before the first load. LoadDataFiles replaces
            // this source with a fresh one for each load.
            tokenSource = new CancellationTokenSource();
            InitializeCommands();
            InitializeFilter();
        }

        #endregion

        #region Command Methods

        private void InitializeCommands()
        {
            // Binds each command to its execute and can-execute pair.
            CmdChangeInputPath = new ActionCommand(ChangeInputPathExecute, CanChangeInputPathExecute);
            CmdChangeOutputPath = new ActionCommand(ChangeOutputPathExecute, CanChangeOutputPathExecute);

            CmdUseExperimenterPath = new ActionCommand(UseExperimenterPathExecute, CanUseExperimenterPathExecute);
            CmdUseMcRackPath = new ActionCommand(UseMcRackPathExecute, CanUseMcRackPathExecute);
            
            CmdMerge = new ActionCommand(MergeExecute, CanMergeExecute);
            CmdExportBdf = new ActionCommand(ExportBdfExecute, CanExportBdfExecute);
            CmdExportEdf = new ActionCommand(ExportEdfExecute, CanExportEdfExecute);
            CmdExportAscii = new ActionCommand(ExportAsciiExecute, CanExportAsciiExecute);
            CmdExportHdf5 = new ActionCommand(ExportHdf5Execute, CanExportHdf5Execute);
            CmdExportHdf5New = new ActionCommand(ExportHdf5NewExecute, CanExportHdf5NewExecute);
            CmdExportNex = new ActionCommand(ExportNexExecute, CanExportNexExecute);
            CmdExportCED = new ActionCommand(ExportCEDExecute, CanExportCEDExecute);
            CmdExportCED64 = new ActionCommand(ExportCED64Execute, CanExportCED64Execute);
            
            CmdClose = new ActionCommand(CloseExecute, CanCloseExecute);

            CmdSortColumn = new ActionCommand(SortColumnExecute, CanSortColumnExecute);

            CmdRefresh = new ActionCommand(RefreshExecute, CanRefreshExecute);
            // Cancels the load that is running through the current tokenSource.
            CmdCancelLoadFileList = new ActionCommand(CanelLoadFileListExecute, CanCanelLoadFileListExecute);

            CmdAboutDialog = new ActionCommand(OpenAboutBoxExecute, CanOpenAboutBoxExecute);
            CmdSetSettings = new ActionCommand(SetSettingsExecute, CanSetSettingsExecute);
            CmdCheckForUpdates = new ActionCommand(OpenCheckForUpdateBoxExecute, CanOpenCheckForUpdateBoxExecute);
            CmdHelp = new ActionCommand(OpenHelpFileExecute, CanOpenHelpFileExecute);
        }

        private bool CanOpenHelpFileExecute(object o)
        {
            return true;
        }

        /// <summary>
        /// Opens the online manual with the shell.
        /// </summary>
        private void OpenHelpFileExecute(object o)
        {
            // UseShellExecute must be true for Process.Start to hand a link to the shell instead
            // of trying to start it as a program.
            Process.Start(new ProcessStartInfo("http://www.vendor.example/manuals/DataManager_Manual.pdf") { UseShellExecute = true });
        }

        private bool CanOpenCheckForUpdateBoxExecute(object o)
        {
            return true;
        }

        /// <summary>
        /// Executed by the "Check for Update"-Button that calls a pop-up of the WebAccess
        /// </summary>
        /// <param name="o"></param>
        private async void OpenCheckForUpdateBoxExecute(object o)
        {
            try
            {
                // The executing assembly's version is passed to WebUpdate as the current product
                // version.
                var currentProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                var update = new Branelor.WebUpdate.WebUpdate(new Branelor.WebUpdate.WebUpdateSettings("MultiChannelDataManager")
                {
                    DialogStyle = Branelor.WebUpdate.WebUpdateSettings.enDialogStyle.ModalWithChoiceMinimizeToTray,
                }, currentProductVersion, true);
                // Shows the downloaded file's name when WebUpdate reports that a download
                // finished.
                update.EvtDownloadFinished += update_EvtDownloadFinished;
                // This handler is async void, so a failure during the await surfaces only through
                // the catch below, never to the command that started it.
                await update.ShowDialogAndCheck(null);
            }
            catch (Exception ex)
            {
                // Any failure of the update check is shown in a message box and does not reach the
                // command.
                System.Windows.MessageBox.Show("Error checking for update!\r\n\r\n" + ex.Message, "Error checking for update", MessageBoxButton.OK);
            }
        }

        void update_EvtDownloadFinished(object sender, Branelor.WebUpdate.Dialog.FileDownloadFinishedEventArgs e)
        {
            System.Windows.MessageBox.Show("Download finished: " + e.FileName);
        }

        private bool CanSetSettingsExecute(object o)
        {
            return true;
        }

        private void SetSettingsExecute(object o)
        {
            // The snapshot is taken before the dialog opens. The dialog view model receives the
            // same factory instance and edits it directly, so this clone is what Cancel restores.
            var oldFactory = ObjectCloner.Clone(H5FilterPipelineFactory);

            var settingsViewModel = new DlgSettingsViewModel(H5FilterPipelineFactory);

            var settingsDialog = new DlgSettings
            {
                DataContext = settingsViewModel
            };
            
           // ShowDialog returns bool?, so only an explicit true counts as OK. Closing the window
           // counts the same as Cancel.
           var okClicked = settingsDialog.ShowDialog();

           if (okClicked == true)
           {
               try
               {
                   // Save failures are ignored; the edited factory stays active for this session
                   // either way.
                   appSettings.SaveExportSettingsToIni();
               }
               catch (Exception)
               {
               }
           }
           else
           {
               // Restoring through the property writes the snapshot back into appSettings and
               // raises the change notification.
               H5FilterPipelineFactory = oldFactory;
           }
        }

        private bool CanOpenAboutBoxExecute(object o)
        {
            return true;
        }

        /// <summary>
        /// Turns the assembly's processor architecture into text for the about box. For example,
        /// Amd64 gives "64 Bit (Amd64)", and X86 gives "32 Bit (X86)". A value not listed here
        /// gives "NA".
        /// </summary>
        private static string getProcessorArchitectureString(ProcessorArchitecture processorArchitecture)
        {
            switch (processorArchitecture)
            {
                case ProcessorArchitecture.IA64:
                case ProcessorArchitecture.Amd64:
                    return "64 Bit (" + processorArchitecture + ")";
                case ProcessorArchitecture.X86:
                    return "32 Bit (" + processorArchitecture + ")";
                case ProcessorArchitecture.MSIL:
                    return "OS specific - 64 Bit on 64 OS, 32 Bit on 32 OS (" + processorArchitecture + ")";
                case ProcessorArchitecture.None:
                    return "Not available (" + processorArchitecture + ")";
                case ProcessorArchitecture.Arm:
                    return "ARM processor (" + processorArchitecture + ")";
            }
            return "NA";
        }

        /// <summary>
        /// Fills the about dialog with the executing assembly's name, architecture text and
        /// version, then shows the dialog modally.
        /// </summary>
        private void OpenAboutBoxExecute(object o)
        {
            var aboutDialog = new AboutDialog.DlgAbout();
            var viewModel = new AboutDialog.DlgAboutViewModel();
            viewModel.ProgramName = Assembly.GetExecutingAssembly().GetName().Name;
            viewModel.ProcessorArchitecture = getProcessorArchitectureString(Assembly.GetExecutingAssembly().GetName().ProcessorArchitecture);
            viewModel.ProgramVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            aboutDialog.DataContext = viewModel;
            aboutDialog.ShowDialog();
        }

        private bool CanSortColumnExecute(object o)
        {
            return true;
        }

        private void SortColumnExecute(object o)
        {
            // The command parameter is the column name as a string; the window does the sorting.
            mainWindow.SortColumn((string)o);
        }

        private bool CanCloseExecute(object o)
        {
            return true;
        }

        private void CloseExecute(object o)
        {
            // Closing the main window ends the session.
            mainWindow.Close();
        }


        /// <summary>
        /// HDF5 is enabled for any non-empty selection, because every source type handled in
        /// ExportFile has an HDF5 branch.
        /// </summary>
        private bool CanExportHdf5Execute(object o)
        {
            // The selection arrives as a list of row view models. Read as IEnumerable<object>, it
            // can be tested for content without knowing the element type; null or another
            // parameter type disables the command.
            IEnumerable<object> enumerable = o as IEnumerable<object>;
            if (enumerable != null && enumerable.Any())
                return true;

            return false;
        }

        /// <summary>
        /// Every export Execute method has this shape: cast the selected rows, refuse an empty
        /// selection with a message, then run a BackgroundFileExporter for one ExportType inside a
        /// modal progress dialog.
        /// </summary>
        private void ExportHdf5Execute(object o)
        {
            // The parameter must be an IList of DataManagerSettingsFileInfoViewModel. Any other
            // parameter makes this line throw.
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            { 
                MessageBox.Show("No files to export selected"); 
                return; 
            }

            // The exporter receives this view model and the format. ShowDialog blocks until the
            // progress dialog closes.
            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.HDF5);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }


        /// <summary>
        /// The new CMOS HDF5 format is offered only when every selected row comes from
        /// CmosMeaControl. A single row from another source disables it.
        /// </summary>
        private bool CanExportHdf5NewExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                // The selection is materialized once, so that Any and the cast below work on the
                // same snapshot.
                var array = enumerable.ToArray();

                if (array.Any())
                {
                    if (array.Cast<DataManagerSettingsFileInfoViewModel>().All(o1 => o1.FileSourceProgram == FileSource.Type.CmosMeaControl))
                        return true;
                }
            }

            return false;
        }

        private void ExportHdf5NewExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            // HDF5New output is written by ExportCmosMeaFile as a ".cmcr" file; the other sources
            // refuse it with a message.
            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.HDF5New);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// NEX is disabled as soon as any selected row comes from Cardio2D or CmosMeaControl,
        /// because neither of those export paths writes NEX output. Otherwise any non-empty
        /// selection enables it.
        /// </summary>
        private bool CanExportNexExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                var selectedItems = enumerable.ToList();

                bool conditionHasS2500 = AnySelectedIsFrom(selectedItems, FileSource.Type.Cardio2D);
                bool conditionHasCmosMea = AnySelectedIsFrom(selectedItems, FileSource.Type.CmosMeaControl);
                
                if (conditionHasS2500 || conditionHasCmosMea)
                { 
                    return false;
                }

                return selectedItems.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// True when at least one selected row has the given source. The Any check first makes an
        /// empty list return false without casting.
        /// </summary>
        private static bool AnySelectedIsFrom(List<object> selectedItems, FileSource.Type sourceType)
        {
            return selectedItems.Any() && selectedItems.Cast<DataManagerSettingsFileInfoViewModel>().Any(vm => vm.FileSourceProgram == sourceType);
        }

        /// <summary>
        /// Same shape as the HDF5 execute method, with ExportType.NEX.
        /// </summary>
        private void ExportNexExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.NEX);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// CED has the same exclusions as NEX: any Cardio2D or CmosMeaControl row disables it.
        /// </summary>
        private bool CanExportCEDExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                var selectedItems = enumerable.ToList();

                bool conditionHasS2500 = AnySelectedIsFrom(selectedItems, FileSource.Type.Cardio2D);
                bool conditionHasCmosMea = AnySelectedIsFrom(selectedItems, FileSource.Type.CmosMeaControl);

                if (conditionHasS2500 || conditionHasCmosMea)
                {
                    return false;
                }

                return selectedItems.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Writes a ".smr" file through CED64RawDataFile in each export path that supports CED.
        /// </summary>
        private void ExportCEDExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.CED);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// CED64 writes a ".smrx" file through the same CED64RawDataFile class. Selections
        /// containing Cardio2D or CmosMeaControl rows are refused, because neither
        /// ExportCardio2DFile nor ExportCmosMeaFile has a CED64 branch.
        /// </summary>
        private bool CanExportCED64Execute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                var selectedItems = enumerable.ToList();

                bool conditionHasS2500 = AnySelectedIsFrom(selectedItems, FileSource.Type.Cardio2D);
                bool conditionHasCmosMea = AnySelectedIsFrom(selectedItems, FileSource.Type.CmosMeaControl);

                if (conditionHasS2500 || conditionHasCmosMea)
                {
                    return false;
                }

                return selectedItems.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Same shape as the HDF5 execute method, with ExportType.CED64.
        /// </summary>
        private void ExportCED64Execute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.CED64);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Returns a pair: Item1 is mcdName with originalExtension, which is the settings file, and
        /// Item2 is branelorName with newExtension, which is the raw data file. For example, the
        /// bases "D:\in\rec" and "D:\in\rec_A1" yield "D:\in\rec." plus the settings extension and
        /// "D:\in\rec_A1." plus the raw extension.
        /// </summary>
        private Tuple<string, string> BuildMcdFileName(string mcdName, string branelorName, string originalExtension, string newExtension)
        {
            string path1 = BuildFileName(mcdName, originalExtension);
            string path2 = BuildFileName(branelorName, newExtension);

            return Tuple.Create(path1, path2);
        }

        /// <summary>
        /// Removes the first extension listed in FileSource.Extensions that the name ends with, and
        /// only that one suffix. A name without a listed extension comes back unchanged. The dot is
        /// added here, so the entries are bare extensions.
        /// </summary>
        private string RemoveKnownFileExtensions(string resultFile)
        {
            foreach (var value in FileSource.Extensions.Values)
            {
                foreach (var extension in value)
                {
                    string ext = "." + extension;
                    // The comparison ignores case under the invariant culture, so an upper-case
                    // suffix matches a lower-case entry.
                    if (resultFile.EndsWith(ext, true, CultureInfo.InvariantCulture))
                        return resultFile.Remove(resultFile.Length - ext.Length);
                }
            }
            return resultFile;
        }

        /// <summary>
        /// Swaps a listed extension for newExtension. A name with no listed extension just gets "."
        /// plus newExtension appended: for example, "rec_mwd" with "csv" gives "rec_mwd.csv".
        /// </summary>
        private string BuildFileName(string rawDataFile, string newExtension)
        {
            var editedName = RemoveKnownFileExtensions(rawDataFile);
            return editedName + "." + newExtension;
        }

        /// <summary>
        /// Exports one file in the given format and returns OK or a failure carrying all collected
        /// messages. MCRack files take their own path, because their streams are read from the MCD
        /// file during export. All other sources first work out which streams are selected and then
        /// dispatch on FileSourceProgram.
        /// </summary>
        public ResultTuple ExportFile(DataManagerSettingsFileInfo info, BackgroundWorker worker, ExportType exportType)
        {
            string errorMessage = string.Empty;

            // ExportFile_Rack returns an empty string on success and the message otherwise.
            if (info.FileSourceProgram == FileSource.Type.MCRack)
            {
                errorMessage = ExportFile_Rack(info, exportType);

                if (errorMessage != string.Empty)
                {
                    return ResultTuple.CreateFailTuple(errorMessage);
                }

                return ResultTuple.CreateOkTuple();
            }

            // Item1 lists the selected stream Guids and Item2 the matching export settings. An
            // empty Item1 means no stream in this file is both present and selected.
            var exportSelection = EvaluateExportSettingsInfos(info);

            if (exportSelection.Item1.Count == 0)
            {
                errorMessage = info.BaseFileName + ":\nNo streams to export found";
                return ResultTuple.CreateFailTuple(errorMessage);
            }

            // Stays empty for a source type that none of the branches below handles. Such a file
            // falls through with no message and is reported as OK.
            string pathToDataFile = string.Empty;

            if (info.FileSourceProgram == FileSource.Type.MCExperimenter)
            {
                pathToDataFile = Path.Combine(info.PathToDataFiles, info.BaseFileName);

                try
                {
                    List<Tuple<string, string>> tupleList = new List<Tuple<string, string>>();

                    // Three layouts: multi-array recordings write one raw file per array name,
                    // multi-linear layouts one raw file per serial number, and all others a single
                    // raw file.
                    if (info.IsMultiFile)
                    {
                        #region Multi file

                        foreach (string arrayName in info.ArrayNames)
                        {
                            string pathToDataFileMultiArray;

                            pathToDataFileMultiArray = pathToDataFile + "_" + arrayName;

                            // Array names starting with "?" are skipped. A pair is used only when
                            // both the settings file and the raw file exist, so missing arrays are
                            // left out without a message.
                            if (!arrayName.StartsWith("?"))
                            {
                                Tuple<string, string> paths = BuildMcdFileName(pathToDataFile, pathToDataFileMultiArray, SettingsFileHandler.SettingsExtension, info.FileExtensionRawData);

                                if (File.Exists(paths.Item1) && File.Exists(paths.Item2))
                                {

                                    tupleList.Add(paths);
                                }
                            }
                        }

                        #endregion
                    }

                    else if (info.IsMultiLinearLayout())
                    {
                        #region Linear multi electrode recorders

                        // Unlike the multi-array case, these pairs are added without checking that
                        // the files exist.
                        foreach (string snr in info.MultiLinearLayoutInfo.GetSerialNumbers())
                        {
                            string pathToDataFileMultiArray = pathToDataFile + "_" + snr;

                            Tuple<string, string> paths = BuildMcdFileName(pathToDataFile, pathToDataFileMultiArray,
                                SettingsFileHandler.SettingsExtension, info.FileExtensionRawData);

                            tupleList.Add(paths);
                        }

                        #endregion
                    }

                    else
                    {
                        #region Single file  

                        // The settings file and the raw file share one base name and differ only
                        // in extension.
                        Tuple<string, string> paths = BuildMcdFileName(pathToDataFile, pathToDataFile, SettingsFileHandler.SettingsExtension, info.FileExtensionRawData);
                        tupleList.Add(paths);

                        #endregion
                    }
                    
                    #region Export the files with Mcd Content
                    foreach (var filePathTuple in tupleList)
                    {
                        // Item2, the raw file path, is the file to read; Item1, the settings file
                        // path, is passed as the settings name. Each part's messages are appended
                        // to errorMessage in order.
                        var result = ExportExperimenterRawData(info, filePathTuple.Item2, filePathTuple.Item1, exportSelection.Item2, exportType);
                        // BuildErrorMessages updates errorMessage through ref and also returns it,
                        // so this assignment keeps the same accumulated text.
                        errorMessage = BuildErrorMessages(result, ref errorMessage);
                    }
                    #endregion
                    // Raised once per Experimenter file after all its parts were exported, but not
                    // when an exception jumps to the catch. The other sources do not raise it
                    // here.
                    mainWindow.RaiseExportFinishedEvent();

                }
                catch (Exception ex)
                {
                    // Replaces any messages gathered from earlier parts with the exception text.
                    errorMessage = "Error exporting file: " + ex.Message;
                }
            }
            else if (info.FileSourceProgram == FileSource.Type.CmosMeaControl)
            {
                pathToDataFile = Path.Combine(info.PathToDataFiles, info.BaseFileName);
                // CMOS MEA export reports a single message string rather than a result and list.
                errorMessage = ExportCmosMeaFile(info, pathToDataFile, exportSelection.Item2, exportType);
            }
            else if (info.FileSourceProgram == FileSource.Type.MultiwellScreen)
            {
                pathToDataFile = Path.Combine(info.PathToDataFiles, info.BaseFileName);
                // Multiwell export returns a result and a message list. Messages from a successful
                // conversion are appended as well, so they alone make this file count as failed.
                var tupleResult = ExportMultiwellScreenFile(info, pathToDataFile, exportSelection.Item2, exportType);
                errorMessage = BuildErrorMessages(tupleResult, ref errorMessage);
            }
            else if (info.FileSourceProgram == FileSource.Type.Cardio2D)
            {
                pathToDataFile = Path.Combine(info.PathToDataFiles, info.BaseFileName);
                // Cardio2D export reports a single message string as well.
                errorMessage = ExportCardio2DFile(info, pathToDataFile, exportSelection.Item2, exportType);
            }

            // The data file path is put in front of the accumulated text so that the user sees
            // which file the messages belong to.
            if (errorMessage != string.Empty)
            {
                return ResultTuple.CreateFailTuple(pathToDataFile + ": " + errorMessage);
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Exports an MCD file: it opens the file, copies its stream layout into info, evaluates
        /// the selection again on that layout, creates the mirrored output folder and writes one
        /// file in the chosen format. Returns an empty string on success and the message otherwise.
        /// </summary>
        private string ExportFile_Rack(DataManagerSettingsFileInfo info, ExportType exportType)
        {
            string errorMessage = string.Empty;

            // HDF5New is refused before the file is opened.
            if (exportType == ExportType.HDF5New)
            {
                errorMessage = "Cannot convert data to Cmos Mea Hdf5 format";
                return errorMessage;
            }

            McdFileHandler fileHandler = new McdFileHandler(pathToConfigFiles);
            // manualSelection is false here, while list loading passes true. The out file info is
            // not used further.
            ResultTuple result = fileHandler.OpenMcdFile(info.GetExperimentFileInfo(), false, out var tmpFileInfo);

            // MCD conversions use 16-bit ADC resolution by default.
            AdditionalConversionInfo conversionInfo = new AdditionalConversionInfo() { DefaultAdcBits = 16 };


            if (!result.IsOK())
            {
                errorMessage = "Could not load MCD file: " + info.BaseFileName + "\n" + result.Message;
            }
            else
            {
                // MakeSettingsFileInfo fills info from the opened file's stream settings, so the
                // selection evaluated next is based on the streams in this MCD file.
                fileHandler.GetStreamSettings(out var streamSettings);
                streamSettings.MakeSettingsFileInfo(info, false);
                var tuple = EvaluateExportSettingsInfos(info);

                if (tuple.Item1.Count == 0)
                {
                    errorMessage = info.BaseFileName + ":\nNo streams to export found";
                    return errorMessage;
                }

                // When the result is OK, its Message carries the output folder path. Otherwise
                // Message holds the failure text, which is returned at the end.
                ResultTuple resultTmp = CreateOutputDir(info.PathToDataFiles);
                if (resultTmp.IsOK())
                {
                    var outputPath = resultTmp.Message;
                    if (exportType == ExportType.HDF5)
                    {
                        // For rows built by LoadMcdFile_McRack, BaseFileName is the MCD file name
                        // with its extension. BuildFileName swaps a listed extension for "h5".
                        string fileName = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "h5");

                        // The pipeline configured in the settings dialog decides the HDF5
                        // filtering for this file.
                        var filters = this.H5FilterPipelineFactory.GetConfiguredH5FilterPipeline();

                        try
                        {
                            // The writer metadata records this program's assembly name and version
                            // in the output file.
                            H5RawDataFile.MetaData metaData = new H5RawDataFile.MetaData(Assembly.GetExecutingAssembly().GetName().Name,
                            Assembly.GetExecutingAssembly().GetName().Version.ToString());

                            using (H5RawDataFile rawDataFile = new H5RawDataFile(fileName, filters, metaData))
                            {
                                // isFromRack is false on this path, while
                                // ExportExperimenterRawData passes true.
                                rawDataFile.ConvertData(fileHandler, conversionInfo, tuple.Item2, isFromRack: false, dataManagerDataFileSoftwareVersion: info.SoftwareVersion);
                            }
                        }
                        catch (HDF5DotNet.H5FcreateException ex)
                        {
                            // Only HDF5 file-creation failures are caught here. Other exceptions
                            // from the conversion propagate out of ExportFile to its caller.
                            errorMessage = "Could not export to HDF5: " + ex.Message;
                        }
                    }
                    else if (exportType == ExportType.NEX)
                    {
                        string fileName = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "nex");

                        try
                        {
                            using (var rawDataFile = new BranelorDataTools.Nex.NexRawDataFile(fileName))
                            {
                                rawDataFile.ConvertData(fileHandler, tuple.Item2);
                            }

                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Could not export to NEX: " + ex.Message;
                        }
                    }
                    else if (exportType == ExportType.CED)
                    {
                        // CED writes ".smr" and CED64 writes ".smrx" through the same class. A
                        // not-OK conversion result is reported with its message.
                        var ced64File = new CED64RawDataFile(BuildFileName(Path.Combine(outputPath, info.BaseFileName), "smr"));

                        try
                        {
                            var cedResult = ced64File.ConvertData(fileHandler, conversionInfo, tuple.Item2);
                            if(!cedResult.IsOK())
                            {
                                errorMessage = "Some streams could not be exported to CED format: " + cedResult.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Could not export to CED: " + ex.Message;
                        }

                    }
                    else if (exportType == ExportType.CED64)
                    {
                        var ced64File = new CED64RawDataFile(BuildFileName(Path.Combine(outputPath, info.BaseFileName), "smrx"));

                        try
                        {
                            var cedResult = ced64File.ConvertData(fileHandler, conversionInfo, tuple.Item2);
                            if (!cedResult.IsOK())
                            {
                                errorMessage = "Some streams could not be exported to CED format: " + cedResult.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Could not export to CED: " + ex.Message;
                        }

                    }
                    else if (exportType == ExportType.ASCII)
                    {
                        string fileName = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "csv");

                        try
                        {
                            // Only exceptions count as failure here; the ASCII conversion on this
                            // path returns no result that is checked.
                            var rawDataFile = new ASCIIRawDataFile(fileName);
                            rawDataFile.ConvertData(fileHandler, conversionInfo, tuple.Item2);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Could not export to ASCII: " + ex.Message;
                        }
                    }
                    else if (exportType == ExportType.EDF)
                    {
                        string filename = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "edf");

                        try
                        {
                            // The EDF and BDF writers receive info.TimeRecorderStart and all of
                            // info.StreamIDs besides the selected export settings. The first
                            // argument is false on this path and true in
                            // ExportExperimenterRawData.
                            var edfFile = new EdfBdfRawDataFile(EdfBdfExportType.Edf, filename, info.TimeRecorderStart);
                            edfFile.ConvertData(false, info.StreamIDs, fileHandler, conversionInfo, tuple.Item2);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Could not export to Edf+: " + ex.Message;
                        }
                    }
                    else if (exportType == ExportType.BDF)
                    {
                        string filename = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "bdf");

                        try
                        {
                            var edfFile = new EdfBdfRawDataFile(EdfBdfExportType.Bdf, filename, info.TimeRecorderStart);
                            edfFile.ConvertData(false, info.StreamIDs, fileHandler, conversionInfo, tuple.Item2);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Could not export to Bdf+: " + ex.Message;
                        }
                    }
                }
                else
                {
                    // The folder could not be created, so its failure text becomes the result.
                    errorMessage = resultTmp.Message;
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// Exports a CMOS MEA file read through Reader. HDF5 uses H5RawDataFile, HDF5New writes a
        /// ".cmcr" file through H5RawDataFileNew, NEX and CED are refused with a message, and ASCII
        /// writes CSV. CED64, EDF and BDF have no branch; their can-execute methods disable them
        /// when a CmosMeaControl row is selected.
        /// </summary>
        private string ExportCmosMeaFile(DataManagerSettingsFileInfo info, string rawDataFile, ExportSettingsInfos exportSettingsInfos, ExportType exportType)
        {
            string errorMessage = string.Empty;        

            Reader rawFile = new Reader();
            AdditionalConversionInfo conversionInfo = new AdditionalConversionInfo();
            // CMOS MEA data uses 16-bit ADC resolution by default.
            conversionInfo.DefaultAdcBits = 16;

            try
            {
                // A failing FileOpen or any later exception becomes the message built in the catch
                // below.
                rawFile.FileOpen(rawDataFile);

                ResultTuple resultTmp = CreateOutputDir(info.PathToDataFiles);
                if (resultTmp.IsOK())
                {
                    var outputPath = resultTmp.Message;
                    if (exportType == ExportType.HDF5)
                    {
                        string fileName = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "h5");

                        var filters = this.H5FilterPipelineFactory.GetConfiguredH5FilterPipeline();

                        H5RawDataFile.MetaData metaData = new H5RawDataFile.MetaData(Assembly.GetExecutingAssembly().GetName().Name,
                        Assembly.GetExecutingAssembly().GetName().Version.ToString());

                        // The converter's return value is not inspected on this path, so only
                        // exceptions mark the export as failed.
                        using (H5RawDataFile h5rdf = new H5RawDataFile(fileName, filters, metaData))
                        {
                            h5rdf.ConvertData(rawFile, conversionInfo, exportSettingsInfos, isFromRack: false, dataManagerDataFileSoftwareVersion: info.SoftwareVersion);
                        }
                    }
                    else if (exportType == ExportType.HDF5New)
                    {
                        // The new format's file name is the base name with a listed extension
                        // swapped for "cmcr".
                        var newPath = Path.Combine(outputPath, info.BaseFileName);
                        string fileNameNew = BuildFileName(newPath, "cmcr");

                        var filters = this.H5FilterPipelineFactory.GetConfiguredH5FilterPipeline();

                        var h5rdf = new H5RawDataFileNew(fileNameNew, filters);

                        h5rdf.ConvertData(rawFile, conversionInfo);
                    }
                    else if (exportType == ExportType.NEX)
                    {
                        errorMessage = "Cannot convert CMOS MEA data to NEX format";
                    }
                    else if (exportType == ExportType.CED)
                    {
                        errorMessage = "Cannot convert CMOS MEA data to CED format";
                    }
                    else if (exportType == ExportType.ASCII)
                    {
                        var rawDataFileOut = new ASCIIRawDataFile(BuildFileName(Path.Combine(outputPath, info.BaseFileName), "csv"));

                        rawDataFileOut.ConvertData(rawFile, conversionInfo, exportSettingsInfos);
                    }
                }
                else
                {
                    errorMessage = resultTmp.Message;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Failed to read CMOS mea file: " + rawDataFile + "\nError: " + ex.Message;
            }

            return errorMessage;
        }


        /// <summary>
        /// Exports a Multiwell file and returns a result plus the converter's message list. Output
        /// names keep the input extension as a suffix through BuildNewPath, so "plate.wmc" and
        /// "plate.mwd" in one folder become "plate_wmc.h5" and "plate_mwd.h5" rather than sharing
        /// one name.
        /// </summary>
        private (ResultTuple, IEnumerable<string>) ExportMultiwellScreenFile(DataManagerSettingsFileInfo info, string rawDataFile, ExportSettingsInfos exportSettingsInfos, ExportType exportType)
        {
            Reader rawFile = new Reader();
            AdditionalConversionInfo conversionInfo = new AdditionalConversionInfo();
            // Starts as OK with no messages, so a branch that assigns nothing, such as NEX,
            // reports success.
            var returnValue = (ResultTuple.CreateOkTuple(), new List<string>() as IEnumerable<string>);

            // Multiwell data uses 24-bit ADC resolution by default.
            conversionInfo.DefaultAdcBits = 24;
            
            try
            {
                rawFile.FileOpen(rawDataFile);

                // The extension keeps its dot, for example ".wmc"; BuildNewPath turns the dot into
                // an underscore.
                var fileExtension = Path.GetExtension(rawDataFile);

                ResultTuple resultTmp = CreateOutputDir(info.PathToDataFiles);
                if (resultTmp.IsOK())
                {
                    var outputPath = resultTmp.Message;
                    var inputFileName = Path.GetFileName(rawDataFile);

                    if (exportType == ExportType.HDF5)
                    {
                        #region HDF5 export
                        string fileName = BuildNewPath(inputFileName, outputPath, fileExtension, "h5");

                        var filters = this.H5FilterPipelineFactory.GetConfiguredH5FilterPipeline();

                        H5RawDataFile.MetaData metaData = new H5RawDataFile.MetaData(Assembly.GetExecutingAssembly().GetName().Name,
                        Assembly.GetExecutingAssembly().GetName().Version.ToString());

                        using (H5RawDataFile h5rdf = new H5RawDataFile(fileName, filters, metaData))
                        {
                            returnValue = h5rdf.ConvertData(rawFile, conversionInfo, exportSettingsInfos, isFromRack: false, dataManagerDataFileSoftwareVersion: info.SoftwareVersion);

                            if (!returnValue.Item1.IsOK())
                            {
                                // On failure, the input file name is put in front of the message;
                                // the converter's message list is kept.
                                returnValue = (ResultTuple.CreateFailTuple(Path.GetFileName(rawDataFile) + "\n" + returnValue.Item1.Message), returnValue.Item2);
                            }
                        }
                        #endregion
                    }
                    else if (exportType == ExportType.HDF5New)
                    {
                        // HDF5New is refused for Multiwell data.
                        returnValue = (ResultTuple.CreateFailTuple("Cannot convert data to Cmos Mea Hdf5 format"), new List<string>());
                    }
                    else if (exportType == ExportType.NEX)
                    {
                        using (var rawDataFileNex = new BranelorDataTools.Nex.NexRawDataFile(BuildNewPath(inputFileName, outputPath, fileExtension, "nex")))
                        {
                            rawDataFileNex.ConvertData(rawFile, exportSettingsInfos);
                        }
                    }
                    else if (exportType == ExportType.CED)
                    {
                        var ced64File = new CED64RawDataFile(BuildNewPath(inputFileName, outputPath, fileExtension, "smr"));

                        var result = ced64File.ConvertData(rawFile, conversionInfo, exportSettingsInfos);

                        returnValue = (result, new List<string>());
                    }
                    else if (exportType == ExportType.CED64)
                    {
                        var ced64File = new CED64RawDataFile(BuildNewPath(inputFileName, outputPath, fileExtension, "smrx"));

                        var tupleResult = ced64File.ConvertData(rawFile, conversionInfo, exportSettingsInfos);

                        returnValue = (tupleResult, new List<string>());
                    }
                    else if (exportType == ExportType.ASCII)
                    {
                        string newPath = BuildNewPath(inputFileName, outputPath, fileExtension, "csv");
                        var rawDataFileOut = new ASCIIRawDataFile(newPath);

                        var result = rawDataFileOut.ConvertData(rawFile, conversionInfo, exportSettingsInfos);

                        // ASCII conversion yields only messages. It is treated as OK and the
                        // messages are passed on; BuildErrorMessages still turns any of them into
                        // failure text.
                        returnValue = (ResultTuple.CreateOkTuple(), result);
                    }
                }
                else
                {
                    returnValue = (ResultTuple.CreateFailTuple(resultTmp.Message), new List<string>());
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failing FileOpen, replaces the result with a failure
                // that names the input file.
                returnValue = (ResultTuple.CreateFailTuple("Failed to convert Multiwell-Screen file: " + rawDataFile + "\nError: " + ex.Message), new List<string>());
            }

            return returnValue;
        }

        /// <summary>
        /// Exports a Cardio2D file and returns an empty string on success. Only HDF5 and ASCII
        /// produce output; HDF5New is refused, and NEX, CED, CED64, EDF and BDF have no branch
        /// here, which matches their can-execute methods refusing Cardio2D rows.
        /// </summary>
        private string ExportCardio2DFile(DataManagerSettingsFileInfo info, string rawDataFile, ExportSettingsInfos exportSettingsInfos, ExportType exportType)
        {
            string errorMessage = string.Empty;

            Reader rawFile = new Reader();
            AdditionalConversionInfo conversionInfo = new AdditionalConversionInfo();

            // Cardio2D data uses 24-bit ADC resolution by default.
            conversionInfo.DefaultAdcBits = 24;

            try
            {
                rawFile.FileOpen(rawDataFile);

                // Files older than version 7 get their stream list rebuilt from the recording
                // headers, and the selection is evaluated again on that list, replacing the
                // exportSettingsInfos passed in. For version 7 and later, the passed selection is
                // used unchanged.
                if (rawFile.FileHdr.FileVersion < 7)
                {
                    this.Add_StreamInfo_CopyParams(rawFile, info);
                    exportSettingsInfos = this.EvaluateExportSettingsInfos(info).Item2;
                }

                var fileExtension = Path.GetExtension(rawDataFile);

                ResultTuple resultTmp = CreateOutputDir(info.PathToDataFiles);
                if (resultTmp.IsOK())
                {
                    var outputPath = resultTmp.Message;
                    var inputFileName = Path.GetFileName(rawDataFile);

                    if (exportType == ExportType.HDF5)
                    {
                        // HDF5 output is named from BaseFileName, while the ASCII branch below
                        // uses BuildNewPath and keeps the input extension as a suffix. For
                        // example, "heart.c2d" gives "heart_c2d.csv" there.
                        string fileName = BuildFileName(Path.Combine(outputPath, info.BaseFileName), "h5");

                        var filters = this.H5FilterPipelineFactory.GetConfiguredH5FilterPipeline();

                        H5RawDataFile.MetaData metaData = new H5RawDataFile.MetaData(Assembly.GetExecutingAssembly().GetName().Name,
                        Assembly.GetExecutingAssembly().GetName().Version.ToString());

                        using (H5RawDataFile h5rdf = new H5RawDataFile(fileName, filters, metaData))
                        {
                            var result = h5rdf.ConvertData(rawFile, conversionInfo, exportSettingsInfos, isFromRack: false, dataManagerDataFileSoftwareVersion: info.SoftwareVersion);

                            if (!result.Item1.IsOK())
                            {
                                // On failure, the converter's message is returned with its message
                                // list, joined by line breaks, appended to it.
                                errorMessage = result.Item1.Message;
                                if (result.Item2.Any())
                                {
                                    errorMessage += string.Join("\r\n", result.Item2);
                                }
                            }
                        }
                    }
                    else if (exportType == ExportType.HDF5New)
                    {
                        // HDF5New is refused for Cardio2D data.
                        errorMessage = "Cannot convert data to Cmos Mea Hdf5 format";
                    }
                    else if (exportType == ExportType.ASCII)
                    {
                        var rawDataFileOut = new ASCIIRawDataFile(BuildNewPath(inputFileName, outputPath, fileExtension, "csv"));

                        rawDataFileOut.ConvertData(rawFile, conversionInfo, exportSettingsInfos);
                    }
                }
                else
                {
                    errorMessage = resultTmp.Message;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failing FileOpen, becomes a message naming the file.
                errorMessage = "Failed to read C2D file: " + rawDataFile + "\nError: " + ex.Message;
            }

            return errorMessage;
        }

        /// <summary>
        /// Maps a row's input folder to the matching folder under the output root and creates it.
        /// Example: input root "D:\in", row folder "D:\in\day1" and output root "D:\out" give the
        /// relative part "day1", the path "D:\out\day1", which is created and returned.
        /// </summary>
        private ResultTuple CreateOutputDir(string pathOfRawDataFile)
        {
            // Replace removes every occurrence of PathToDataFiles, leaving the part of the path
            // below the input root; the leading separator is trimmed next so that Path.Combine
            // does not treat the rest as rooted.
            var fileName = pathOfRawDataFile.Replace(PathToDataFiles, string.Empty);
            fileName = fileName.TrimStart(Path.DirectorySeparatorChar);

            var tmp = Path.Combine(pathToOutputFiles, fileName);

            // A separator is appended before GetDirectoryName so that the last folder is kept;
            // without it, "D:\out\day1" would be cut to "D:\out".
            var tmp1 = tmp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            tmp = Path.GetDirectoryName(tmp1);

            try
            {
                // GetDirectoryName returns null for a root path, and the input folder is then used
                // as output. CreateDirectory does nothing when the folder already exists.
                if (tmp != null) Directory.CreateDirectory(tmp);
                else { tmp = this.PathToDataFiles; }

                // The OK result carries the folder path, and callers read it from Message.
                return ResultTuple.Create(Tuple.Create(true, tmp));
            }
            catch (UnauthorizedAccessException uae)
            {
                // Each expected directory failure is traced and returned as a failed result naming
                // the folder. Other exception types propagate to the caller.
                string msg = string.Format("CreateDirectory {0} failed. No access rights. {1}", tmp, uae.Message);
                System.Diagnostics.Trace.TraceInformation(msg);
                return ResultTuple.CreateFailTuple(msg);
            }
            catch (PathTooLongException ple)
            {
                string msg = string.Format("CreateDirectory {0} failed. Path too long. {1}", tmp, ple.Message);
                System.Diagnostics.Trace.TraceInformation(msg);
                return ResultTuple.CreateFailTuple(msg);
            }
            catch (IOException e)
            {
                string msg = string.Format("CreateDirectory {0} failed. IO exception. {1}", tmp, e.Message);
                System.Diagnostics.Trace.TraceInformation(msg);
                return ResultTuple.CreateFailTuple(msg);
            }
        }

        /// <summary>
        /// Builds an output path that keeps the input extension in the name. For example, "rec.mwd"
        /// with splitString ".mwd", the folder "D:\out" and "csv" gives "D:\out\rec_mwd.csv".
        /// </summary>
        private string BuildNewPath(string rawDataFile, string newPath, string splitString, string newFileExtension)
        {
            string newFileName = Path.GetFileNameWithoutExtension(rawDataFile) + splitString.Replace(".", "_");
            string fileName = BuildFileName(newFileName, newFileExtension);
            return Path.Combine(newPath, fileName);
        }

        /// <summary>
        /// Checks which streams of the current file are selected
        /// and creates according export settings.
        /// </summary>
        /// <param name="info">the file info object corresponding to the current file</param>
        /// <returns>a list of streams and the export settings</returns>
        private (List<Guid>, ExportSettingsInfos) EvaluateExportSettingsInfos(SettingsFileInfo info)
        {
            // For each stream, a fresh ExportSettingsInfo is built. The stream is accepted when
            // its type and specific type match a category whose Is...Selected flag is set, and the
            // matching branch also sets the sub-type that the writers use.
            ExportSettingsInfos exportSettingsInfos = new ExportSettingsInfos();
            List<Guid> filteredStreamIDs = new List<Guid>();
            
            foreach (StreamID streamID in info.StreamIDs)
            {
                List<Guid> tmpListOfFilteredStreamIDs = new List<Guid>();
                List<ExportSettingsInfo> tmpListOfFilteredExportInfos = new List<ExportSettingsInfo>();

                ExportSettingsInfo esinfo =
                    new ExportSettingsInfo(streamID.Guid, streamID.Name, String.Empty, streamID.StreamType, streamID.SpecificType) { 
                        SourceInstrumentID = streamID.SourceInstrumentID
                    };
        
                // Example: a SampledData stream of specific type ElectrodeRawData, with electrode
                // data selected, has its Guid collected and is tagged as Electrode.
                if (info.IsElectrodeRawDataSelected && (streamID.StreamType == EnStreamType.SampledData) && (streamID.SpecificType == EnStreamSpecificType.ElectrodeRawData))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.AnalogSubType = enAnalogSubType.Electrode;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsAnalogRawDataSelected && (streamID.StreamType == EnStreamType.AnalogData) && (streamID.SpecificType == EnStreamSpecificType.AnalogData))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.AnalogSubType = enAnalogSubType.AnalogInput;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsGyroscopeDataSelected && (streamID.StreamType == EnStreamType.AnalogData) && (streamID.SpecificType == EnStreamSpecificType.GyroData))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.AnalogSubType = enAnalogSubType.AnalogInput;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                // Acceleration streams are accepted without an AnalogSubType being set.
                if (info.IsAccelerationDataSelected && (streamID.StreamType == EnStreamType.AnalogData) && (streamID.SpecificType == EnStreamSpecificType.ACCData))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                // Temperature info streams are exported whenever present; no selection flag gates
                // them.
                if (streamID.StreamType == EnStreamType.AnalogData && (streamID.SpecificType == EnStreamSpecificType.InfoTemperature))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.AnalogSubType = enAnalogSubType.AnalogInput;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsDigitalRawDataSelected && (streamID.StreamType == EnStreamType.DigitalData) && (streamID.SpecificType == EnStreamSpecificType.DigitalData))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsQualityDataSelected && (streamID.StreamType == EnStreamType.DigitalData) && (streamID.SpecificType == EnStreamSpecificType.InfoArtifactRemoval))
                {          
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsTbsiQualityDataSelected && (streamID.StreamType == EnStreamType.DigitalData) && (streamID.SpecificType == EnStreamSpecificType.InfoTbsi))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsCrossChannelDataSelected && (streamID.StreamType == EnStreamType.SampledData) && (streamID.SpecificType == EnStreamSpecificType.CrossChannelData))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.AnalogSubType = enAnalogSubType.Electrode;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                // Filter data may be of sampled or analog type; either way it is tagged as
                // electrode data.
                if (info.IsFilterDataSelected)
                {
                    if ((streamID.StreamType == EnStreamType.SampledData) || (streamID.StreamType == EnStreamType.AnalogData))
                    {
                        if (streamID.SpecificType == EnStreamSpecificType.FilterData)
                        {
                            tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                            esinfo.AnalogSubType = enAnalogSubType.Electrode;
                            tmpListOfFilteredExportInfos.Add(esinfo);
                        }
                    }
                }
                // Spike cutouts are tagged as spike segments, and detected spike timestamps below
                // as spike time stamps.
                if (info.IsSpikeCutoutsSelected && (streamID.StreamType == EnStreamType.Spikes) && (streamID.SpecificType == EnStreamSpecificType.Spike))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.SegmentSubType = enSegmentSubType.Spikes;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsSpikeTimestampsSelected && (streamID.StreamType == EnStreamType.DetectedSpikes) && (streamID.SpecificType == EnStreamSpecificType.DetectedT))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.TimeStampSubType = enTimeStampSubType.Spikes;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                // Three event kinds count as trigger events: digital events and asynchronous and
                // synchronous info events. All are tagged as digital input.
                if (info.IsTriggerEventsSelected && (streamID.StreamType == EnStreamType.Events))
                {
                    if (streamID.SpecificType == EnStreamSpecificType.DigitalEvent || streamID.SpecificType ==  EnStreamSpecificType.InfoAsyncEvents || streamID.SpecificType == EnStreamSpecificType.InfoSyncEvents)
                    {
                        tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                        esinfo.EventSubType = enEventSubType.DigitalIn;
                        tmpListOfFilteredExportInfos.Add(esinfo);
                    }
                }
                // Trend streams are exported as time-based sweeps.
                if (info.IsSweepsSelected && (streamID.StreamType == EnStreamType.Trends) && (streamID.SpecificType == EnStreamSpecificType.Trend))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.SegmentSubType = enSegmentSubType.SweepsTimeBased;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }
                if (info.IsAveragesSelected && (streamID.StreamType == EnStreamType.Average) && (streamID.SpecificType == EnStreamSpecificType.AverageSegment))
                {
                    tmpListOfFilteredStreamIDs.Add(streamID.Guid);
                    esinfo.SegmentSubType = enSegmentSubType.Averages;
                    tmpListOfFilteredExportInfos.Add(esinfo);
                }

                // The Guids and export infos of one stream are added only after all checks for
                // that stream have run.
                filteredStreamIDs.AddRange(tmpListOfFilteredStreamIDs);

                foreach (var exportInfo in tmpListOfFilteredExportInfos)
                {
                    exportSettingsInfos.AddExportSettingsInfo(exportInfo);
                }
            }

            // Callers treat an empty Guid list as nothing to export.
            return (filteredStreamIDs, exportSettingsInfos);
        }

        /// <summary>
        /// Exports an Experimenter .raw file.
        /// </summary>
        /// <param name="info"> Info corresponding to the .raw file. </param>
        /// <param name="rawDataFile"> Name without extension of the .raw file </param>
        /// <param name="settingsWithoutExtension"> Name without extension of the .msd file</param>
        /// <returns>the export result and the messages of the export</returns>
        private (ResultTuple, IEnumerable<string>) ExportExperimenterRawData(DataManagerSettingsFileInfo info, string rawDataFile, string settingsWithoutExtension, ExportSettingsInfos exportSettingsInfos, ExportType exportType)
        {
            IRawDataReader rawFileReader;

            var exportResult = (ResultTuple.CreateOkTuple(), new List<string>() as IEnumerable<string>);

            // Files matched to an Abet event file read their events through AbetEventDataReader,
            // using the stored start and stop trigger stream Guids. All other files use the plain
            // Reader.
            if (info.HasAbetEvents)
            {
                rawFileReader = new AbetEventDataReader(info.AbetEventFilePath, info.StartTriggerStreamGuid, info.StopTriggerStreamGuid);
            }
            else
            {
                rawFileReader = new Reader();
            }

            // rawDataFile already carries the raw extension from BuildMcdFileName.
            rawFileReader.FileOpen(rawDataFile);
            AdditionalConversionInfo conversionInfo = new AdditionalConversionInfo();

            #region Set resolution depending on the hardware

            // ADC resolution depends on the device. For W2100 devices it also depends on the
            // recording software version; the other devices in this first group always get 16
            // bits.
            if (info.DeviceID.IsCampdenDevice() || info.DeviceID.IsW2100Device() || info.DeviceID.IsWirelessDevice())
            {
                // SoftwareVersion must have at least two numeric, dot-separated parts. For
                // example, "2.19.4" gives 2 and 19, so a W2100 device gets 24 bits; "2.18" gives
                // 16 bits, and any major version above 2 gives 24 bits.
                string[] versionParts = info.SoftwareVersion.Split('.');
                int firstTwoVersionParts = int.Parse(versionParts[0]);
                int secondTwoVersionParts = int.Parse(versionParts[1]);

                if (info.DeviceID.IsW2100Device() && (firstTwoVersionParts > 2 || (firstTwoVersionParts == 2 && secondTwoVersionParts >= 19)))
                {
                    conversionInfo.DefaultAdcBits = 24;
                }
                else
                {
                    conversionInfo.DefaultAdcBits = 16;
                }
               
            }
            else if (info.DeviceID.IsMcCardDevice())
            {
                conversionInfo.DefaultAdcBits = 16;
            }
            else if (info.DeviceID.IsUsbMeDevice())
            {
                conversionInfo.DefaultAdcBits = 16;
            }
            else if (info.DeviceID.IsMea256Device())
            {
                conversionInfo.DefaultAdcBits = 16;
            }
            else if (info.DeviceID.IsMea21Device() || info.DeviceID.IsMea21LiteDevice() ||
                        info.DeviceID.IsMea21_256Device() || info.DeviceID.IsMe2100Device() || info.DeviceID.IsBetaScreenDevice() || info.DeviceID.IsTbsiDevice() || info.DeviceID.IsMea2100LpDevice() || info.DeviceID.IsGe2100Device())
            {
                // Devices that match none of these checks keep the default of
                // AdditionalConversionInfo.
                conversionInfo.DefaultAdcBits = 24;
            }

            #endregion

            // Output files are named after the raw file's base name, so multi-array parts such as
            // "rec_A1" each get their own output file.
            var rawDataFileName = Path.GetFileNameWithoutExtension(rawDataFile) ??
                                     throw new ArgumentNullException("rawDataFile", "Path.GetFileNameWithoutExtension(rawDataFile)");

            ResultTuple resultTmp = CreateOutputDir(info.PathToDataFiles);
            if (resultTmp.IsOK())
            {
                var outputPath = resultTmp.Message;
                if (exportType == ExportType.HDF5)
                {
                    string fileName = BuildFileName(Path.Combine(outputPath, rawDataFileName), "h5");

                    var filters = this.H5FilterPipelineFactory.GetConfiguredH5FilterPipeline();

                    H5RawDataFile.MetaData metaData = new H5RawDataFile.MetaData(Assembly.GetExecutingAssembly().GetName().Name,
                        Assembly.GetExecutingAssembly().GetName().Version.ToString());

                    using (H5RawDataFile rawDataFile1 = new H5RawDataFile(fileName, filters, metaData))
                    {
                        // Serial numbers are passed only for multi-linear layouts; otherwise this
                        // is null.
                        var serialNmubers = info.MultiLinearLayoutInfo?.GetSerialNumbers();

                        try
                        {
                          exportResult = rawDataFile1.ConvertData(rawFileReader, conversionInfo, exportSettingsInfos, isFromRack: true, dataManagerDataFileSoftwareVersion: info.SoftwareVersion, serialNumbers: serialNmubers);

                            if (!exportResult.Item1.IsOK())
                            {
                                exportResult = (ResultTuple.CreateFailTuple(Path.GetFileName(rawDataFile) + "\n" + exportResult.Item1.Message), exportResult.Item2);
                            }
                        }
                        catch (FormatException fe)
                        {
                           // A FormatException from the converter becomes a failure for this part;
                           // other exceptions reach the catch in ExportFile.
                           exportResult = (ResultTuple.CreateFailTuple(Path.GetFileName(rawDataFile) + "\n" + fe.Message), exportResult.Item2);
                        }
                    }
                }
                else if (exportType == ExportType.NEX)
                {
                    // The NEX converter returns nothing, so this part keeps its initial OK result.
                    using (var rawDataFileNex = new BranelorDataTools.Nex.NexRawDataFile(BuildFileName(Path.Combine(outputPath, rawDataFileName), "nex")))
                    {
                        rawDataFileNex.ConvertData(rawFileReader, exportSettingsInfos);
                    }
                }
                else if (exportType == ExportType.CED)
                {
                    var ced64File = new CED64RawDataFile(BuildFileName(Path.Combine(outputPath, rawDataFileName), "smr"));
                    var cedResult = ced64File.ConvertData(rawFileReader, conversionInfo, exportSettingsInfos);

                    // Converters other than HDF5 and ASCII report no message list.
                    exportResult = (cedResult, new List<string>());
                }
                else if (exportType == ExportType.CED64)
                {
                    var ced64File = new CED64RawDataFile(BuildFileName(Path.Combine(outputPath, rawDataFileName), "smrx"));
                    var cedResult = ced64File.ConvertData(rawFileReader, conversionInfo, exportSettingsInfos);

                    exportResult = (cedResult, new List<string>());
                }
                else if (exportType == ExportType.ASCII)
                {
                    ASCIIRawDataFile rawDataFileOut = new ASCIIRawDataFile(BuildFileName(Path.Combine(outputPath, rawDataFileName), "csv"));
                    var result = rawDataFileOut.ConvertData(rawFileReader, conversionInfo, exportSettingsInfos);
                    exportResult = (ResultTuple.CreateOkTuple(), result);
                }
                else if (exportType == ExportType.EDF)
                {
                    string filename = BuildFileName(Path.Combine(outputPath, rawDataFileName), "edf");
                    var edfFile = new EdfBdfRawDataFile(EdfBdfExportType.Edf, filename, info.TimeRecorderStart);

                    // true is passed as the first argument on this path, while ExportFile_Rack
                    // passes false.
                    var edfResult = edfFile.ConvertData(true, info.StreamIDs, rawFileReader, conversionInfo, exportSettingsInfos);

                    exportResult = (edfResult, new List<string>());
                }
                else if (exportType == ExportType.BDF)
                {
                    string filename = BuildFileName(Path.Combine(outputPath, rawDataFileName), "bdf");
                    var bdfFile = new EdfBdfRawDataFile(EdfBdfExportType.Bdf, filename, info.TimeRecorderStart);

                    var bdfResult = bdfFile.ConvertData(true, info.StreamIDs, rawFileReader, conversionInfo, exportSettingsInfos);

                    exportResult = (bdfResult, new List<string>());
                }
            }
            else
            {
                // A folder failure is returned as this part's result.
                exportResult = (resultTmp, new List<string>());
            }

            return exportResult;
        }

        #region File Export Methods
        /// <summary>
        /// Same shape as the HDF5 execute method, with ExportType.EDF.
        /// </summary>
        private void ExportEdfExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.EDF);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Besides Cardio2D and CmosMeaControl, EDF also excludes MultiwellScreen, because
        /// ExportMultiwellScreenFile has no EDF branch.
        /// </summary>
        private bool CanExportEdfExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                var selectedItems = enumerable.ToList();

                bool conditionHasS2500 = AnySelectedIsFrom(selectedItems, FileSource.Type.Cardio2D);
                bool conditionHasCmosMea = AnySelectedIsFrom(selectedItems, FileSource.Type.CmosMeaControl);
                bool conditionHasMultiwell = AnySelectedIsFrom(selectedItems, FileSource.Type.MultiwellScreen);

                if (conditionHasS2500 || conditionHasCmosMea || conditionHasMultiwell)
                {
                    return false;
                }

                return selectedItems.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Merging runs a BackgroundFileMerger inside its own modal progress dialog; the
        /// empty-selection message is the same as for the exports.
        /// </summary>
        private void MergeExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileMerger(selectedItems, this);

            DlgMergeProgress dlg = new DlgMergeProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Merge needs at least two rows, all from MCExperimenter and each with electrode, analog
        /// or digital data. For example, two Experimenter rows where one has only trigger events
        /// leave it disabled.
        /// </summary>
        private bool CanMergeExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                var selectedItems = enumerable.ToList();

                // A single selected row is not enough to merge.
                if (selectedItems.Count() > 1)
                {
                    return selectedItems.Cast<DataManagerSettingsFileInfoViewModel>().All(item => item.FileSourceProgram == FileSource.Type.MCExperimenter &&
                        (item.HasElectrodeRawData || item.HasAnalogRawData || item.HasDigitalRawData));
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Same shape as the HDF5 execute method, with ExportType.BDF.
        /// </summary>
        private void ExportBdfExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.BDF);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// BDF has the same exclusions as EDF: Cardio2D, CmosMeaControl and MultiwellScreen rows
        /// disable it.
        /// </summary>
        private bool CanExportBdfExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null)
            {
                var selectedItems = enumerable.ToList();

                bool conditionHasS2500 = AnySelectedIsFrom(selectedItems, FileSource.Type.Cardio2D);
                bool conditionHasCmosMea = AnySelectedIsFrom(selectedItems, FileSource.Type.CmosMeaControl);
                bool conditionHasMultiwell = AnySelectedIsFrom(selectedItems, FileSource.Type.MultiwellScreen);

                if (conditionHasS2500 || conditionHasCmosMea || conditionHasMultiwell)
                {
                    return false;
                }

                return selectedItems.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Same shape as the HDF5 execute method, with ExportType.ASCII.
        /// </summary>
        private void ExportAsciiExecute(object o)
        {
            var selectedItems = (o as IList).Cast<DataManagerSettingsFileInfoViewModel>().ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("No files to export selected");
                return;
            }

            var worker = new BackgroundFileExporter(selectedItems, this, ExportType.ASCII);

            DlgExportProgress dlg = new DlgExportProgress(mainWindow, worker);
            dlg.ShowDialog();
        }

        /// <summary>
        /// ASCII is enabled for any non-empty selection, because every source type handled in
        /// ExportFile has an ASCII branch.
        /// </summary>
        private bool CanExportAsciiExecute(object o)
        {
            var enumerable = o as IEnumerable<object>;

            if (enumerable != null && enumerable.Any())
            {
                return true;
            }

            return false;
        }

        #endregion

        private bool CanUseExperimenterPathExecute(object o)
        {
            return true;
        }

        private void UseExperimenterPathExecute(object o)
        {
            // Does nothing when the folder given by SetPaths does not exist.
            if (Directory.Exists(pathToSuiteDataFiles))
            {
                PathToDataFiles = pathToSuiteDataFiles;
                this.appSettings.InputDataPath = this.PathToDataFiles;
                try
                {
                    // Failure to save the paths is ignored; the new input folder is still used for
                    // this session.
                    this.appSettings.SavePathsToIni();
                }
                catch (Exception)
                {

                }
                
                // Reloads the list from the new folder. The call returns at its first await, so
                // this command does not wait for the load.
                LoadFileListAsync();
            }
        }

        private bool CanUseMcRackPathExecute(object o)
        {
            return true;
        }

        private void UseMcRackPathExecute(object o)
        {
            // Registry key read for the data folder recorded by the MCRack source program.
            var mcRackRegPath = "HKEY_LOCAL_MACHINE\\Software\\Multi Channel Systems\\MC_Rack";
            // Registry.GetValue returns null when the key does not exist and the given default ""
            // when only the value is missing. Directory.Exists is false for both, so the command
            // then does nothing.
            string tmp = (string)Registry.GetValue(mcRackRegPath, "DataDirectory", string.Empty);

            if (Directory.Exists(tmp))
            {
                PathToDataFiles = tmp;
                this.appSettings.InputDataPath = this.PathToDataFiles;

                try
                {
                    this.appSettings.SavePathsToIni();
                }
                catch (Exception)
                {
                }

                // Reloads the list from the folder read from the registry.
                LoadFileListAsync();
            }
        }

        private bool CanChangeInputPathExecute(object o)
        {
            return true;
        }

        private void ChangeInputPathExecute(object o)
        {
            WPFFolderBrowserDialog openDirDialog = new WPFFolderBrowserDialog();
            // Only an existing folder is offered as the dialog's starting point.
            if (Directory.Exists(PathToDataFiles))
            {
                openDirDialog.InitialDirectory = PathToDataFiles;
            }
            openDirDialog.Title = @"Choose  Data File Directory";
            var selection = openDirDialog.ShowDialog();
            if (selection == true)
            {
                // A chosen folder that no longer exists is ignored without a message.
                if (Directory.Exists(openDirDialog.FileName))
                {
                    PathToDataFiles = openDirDialog.FileName;
                    this.appSettings.InputDataPath = this.PathToDataFiles;
                    try
                    {
                        this.appSettings.SavePathsToIni();
                    }
                    catch (Exception)
                    {
                    }
                    // Reloads the list from the chosen folder after the path has been stored.
                    LoadFileListAsync();
                }
            }
        }

        private bool CanChangeOutputPathExecute(object o)
        {
            return true;
        }

        private void ChangeOutputPathExecute(object o)
        {
            WPFFolderBrowserDialog openDirDialog = new WPFFolderBrowserDialog();
            if (Directory.Exists(PathToOutputFiles))
            {
                openDirDialog.InitialDirectory = PathToOutputFiles;
            }
            openDirDialog.Title = @"Choose  Output File Directory";
            var selection = openDirDialog.ShowDialog();
            if (selection == true)
            {
                if (Directory.Exists(openDirDialog.FileName))
                { 
                    // Unlike the input path, changing the output path does not reload the list; it
                    // only affects later exports.
                    PathToOutputFiles = openDirDialog.FileName;
                    this.appSettings.OutputDataPath = this.PathToOutputFiles;
                    try
                    {
                        this.appSettings.SavePathsToIni();
                    }
                    catch (Exception)
                    {
                    }           
                }
            }
        }

        /// <summary>
        /// Sets the folders for input and output
        /// </summary>
        /// <param name="pathDataFiles">The path given to MC_Rack or Experimenter</param>
        /// <param name="pathToRecorderDataFilesSuite">The last input path</param>
        /// <param name="applicationSettings">The current settings given as a object</param>
        public void SetPaths(string pathDataFiles, string pathToRecorderDataFilesSuite, ApplicationSettings applicationSettings)
        {
            // The default output folder is derived from this first data path and created on disk,
            // even when a saved OutputDataPath replaces it below. Exceptions from CreateDirectory
            // are not caught here.
            PathToDataFiles = pathDataFiles;

            // set path to output files
            // output files go into folder "Multi Channel DataManager" in input data files folder

            PathToOutputFiles = Path.Combine(pathToDataFiles, "Multi Channel DataManager");

            if (!Directory.Exists(PathToOutputFiles))
            {
                Directory.CreateDirectory(PathToOutputFiles);
            }

            // Point to files required for importing MC_Card stream structure information
            pathToSuiteDataFiles = pathToRecorderDataFilesSuite;

            // The configuration folder comes from the static
            // ApplicationSettings.ConfigurationFilePath, not from the passed object.
            pathToConfigFiles = ApplicationSettings.ConfigurationFilePath;
            
            // Stored before the saved paths are read, and kept for the path commands, the settings
            // dialog and H5FilterPipelineFactory.
            this.appSettings = applicationSettings;

            // Saved paths take precedence over the passed data path and the derived output folder;
            // null or empty saved values leave those in place.
            if (!String.IsNullOrEmpty(applicationSettings.InputDataPath))
            {
                PathToDataFiles = applicationSettings.InputDataPath;
            }
            if (!String.IsNullOrEmpty(applicationSettings.OutputDataPath))
            {
                PathToOutputFiles = applicationSettings.OutputDataPath;
            }
        }

        /// <summary>
        /// Runs a full reload with the busy state shown: it sets the flags and the wait cursor,
        /// awaits the background load, lists the files that failed, then switches to the loaded
        /// state. Being async void, it cannot be awaited by callers.
        /// </summary>
        public async void LoadFileListAsync()
        {
            try
            {
                LoadingFinished = false;
                IsCancelButtonVisible = true;
                Mouse.OverrideCursor = Cursors.Wait;
                // The await resumes on the UI thread, so the message box and flag updates below
                // run there.
                var fileList = await LoadDataFiles();

                if (fileList.Count > 0)
                {
                    // Example: two failures give this header followed by lines such as "rec:
                    // message", one per failed file.
                    string loadedFilesString = "The following file(s) could not be loaded:\n";
                    foreach (var nonLoadedFile in fileList)
                    {
                        loadedFilesString += nonLoadedFile;
                        loadedFilesString += "\n";
                    }
                    MessageBox.Show(loadedFilesString);
                }

                LoadingFinished = true;
                IsCancelButtonVisible = false;
                IsFirstUse = false;
                RefreshButtonText = "Refresh File List";
            }
            finally
            {
                // Runs whatever happens above, so the wait cursor is always reset.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Loads the data files found in the *input* folder. The input folder can be specified in the config file
        /// "settings.ini" with the property "InputDataPath". If it is null or empty the last input path will be
        /// taken as input folder. 
        /// </summary>
        /// <returns>List of files, which could not be loaded</returns>
        public async Task<List<string>> LoadDataFiles()
        {
            // Clearing happens on the calling UI thread before the background load starts adding
            // rows.
            this.SettingsFileInfos.Clear();

            // A fresh source for each load, so an earlier cancel does not carry over.
            tokenSource = new System.Threading.CancellationTokenSource();

            var token = tokenSource.Token;
            try
            {
                // LoadDataFileList runs on the thread pool. Passing the token also cancels the
                // task if it has not started yet; a cancellation thrown inside surfaces here as
                // OperationCanceledException.
                return await Task.Run(() => this.LoadDataFileList(token), token);
            }
            catch (OperationCanceledException)
            {
                // The notice closes by itself after 3000 ms. A cancelled load reports no failed
                // files, and rows already added stay in the list.
                AutoClosingMessageBox.Show("Loading of the file list has been canceled", "Operation Canceled", 3000, MessageBoxButton.OK, MessageBoxResult.None);
                return new List<string>();
            }
            catch (Exception)
            {
                // Other exceptions end the load with an empty failure list, and rows added before
                // the exception stay.
                return new List<string>();
            }
        }


        /// <summary>
        /// Scans for each source's files in a fixed order: settings files, "ncd", "c2d" and "c2s",
        /// "wmc" and "mwd", then "mcd". It reads each file into a row and collects one message per
        /// file that failed. Runs on a worker thread.
        /// </summary>
        private List<string> LoadDataFileList(CancellationToken token)
        {
            List<string> listOfErrors = new List<string>();

            // Only Item2 is used, so a missing folder or a search without hits yields no rows and
            // no message.
            foreach (ExperimentFileInfo fileInfo in GetSettingsFiles(token).Item2)
            {
                // Throwing on cancellation ends the whole load; LoadDataFiles catches it.
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                // Messages for settings files use the bare name without folder or extension, while
                // the other sources report the full path.
                string bareFileName = Path.GetFileNameWithoutExtension(fileInfo.FileName); 
                var lResult = LoadMctFile(fileInfo, out var info);

                // A loader can produce its view model and still fail afterwards, in which case the
                // row is added and also reported.
                if(info != null)
                {
                    // The collection is bound to the UI, so rows are added on the UI thread
                    // through the dispatcher; Invoke waits until the add is done.
                    Application.Current.Dispatcher.Invoke(() => this.SettingsFileInfos.Add(info));
                }

                if (!lResult.IsOK())
                {   
                    listOfErrors.Add(bareFileName + ": " + lResult.Message);
                }
            }

            foreach (ExperimentFileInfo fileInfo in GetCmosMeaSettingsFiles(token).Item2)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                // From here on, messages name the full path of the file.
                string bareFileName = Path.Combine(fileInfo.FileDirectory, fileInfo.FileName); 
                var lResult = LoadNcdFile_CmosMea(fileInfo, out var info);

                if (info != null)
                {
                    Application.Current.Dispatcher.Invoke(() => this.SettingsFileInfos.Add(info));
                }

                if (!lResult.IsOK())
                {
                    listOfErrors.Add(bareFileName + ": " + lResult.Message);
                }
            }

            // Look for Cardio2D hdf5 and raw data files and show in the data grid view
            foreach (ExperimentFileInfo fileInfo in GetCardio2DHdf5File(token).Item2)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                string bareFileName = Path.Combine(fileInfo.FileDirectory, fileInfo.FileName);
                var lResult = LoadHdf5File(fileInfo, out var info);
                if (info != null)
                {
                    Application.Current.Dispatcher.Invoke(() => this.SettingsFileInfos.Add(info));
                }

                if (!lResult.IsOK())
                {
                    listOfErrors.Add(bareFileName + ": " + lResult.Message);
                }
            }

            // Look for Multiwell-MEA data files and show in the data grid view
            foreach (ExperimentFileInfo fileInfo in GetMultiwellScreenFile(token).Item2)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                string bareFileName = Path.Combine(fileInfo.FileDirectory, fileInfo.FileName);
                var lResult = LoadMultiwellScreenFile(fileInfo, out var info);
                if (info != null)
                {
                    Application.Current.Dispatcher.Invoke(() => this.SettingsFileInfos.Add(info));
                }

                if (!lResult.IsOK())
                {
                    listOfErrors.Add(bareFileName + ": " + lResult.Message);
                }
            }

            // Look for Cmos mea data files and show in the data grid view
            foreach (ExperimentFileInfo fileInfo in GetMcRackDataFiles(token).Item2)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                string bareFileName = Path.Combine(fileInfo.FileDirectory, fileInfo.FileName);

                // MCD loading also catches file-not-found and null-reference exceptions for each
                // file, so one bad file does not end the load; other exceptions do.
                try
                {
                    var lResult = LoadMcdFile_McRack(fileInfo, true, out var info);
                    if (info != null)
                    {
                        Application.Current.Dispatcher.Invoke(() => this.SettingsFileInfos.Add(info));
                    }

                    if (!lResult.IsOK())
                    {
                        listOfErrors.Add(bareFileName + ": " + lResult.Message);
                    }
                }
                catch (FileNotFoundException fe)
                {
                    listOfErrors.Add(bareFileName + ": " + fe.Message);
                }
                catch (NullReferenceException ne)
                {
                    listOfErrors.Add(bareFileName + ": " + ne.Message);
                }
            }
            return listOfErrors;
        }

        private void Add_StreamInfo_CopyParams(Reader reader, DataManagerSettingsFileInfo settingsFileInfo)
        {
            // Rebuilds the stream list of settingsFileInfo from the reader's recording headers and
            // marks each category found as present and selected; Cardio2D export uses it for files
            // older than version 7.
            settingsFileInfo.ResetStreamIDs();

            foreach (var recordingHeader in reader.RecordingHdr)
            {
                // With several recordings, duration and start time end up taken from the last
                // header processed.
                settingsFileInfo.CmosMeaDuration = recordingHeader.Value.Duration;

                if (recordingHeader.Value.AnalogStreams.Count > 0)
                {
                    settingsFileInfo.CmosMeaDuration = recordingHeader.Value.Duration;
                    settingsFileInfo.TimeRecorderStart = reader.FileHdr.Date;

                    // Look for Electrode, Analog and Digital data
                    var resultInfo = recordingHeader.Value.AnalogStreams.ToList();

                    foreach (var resultInfoTmp in resultInfo)
                    {
                        if (resultInfoTmp.Value.DataSubType == enAnalogSubType.Electrode)
                        {
                            settingsFileInfo.HasElectrodeRawData = true;
                            settingsFileInfo.IsElectrodeRawDataSelected = true;
                            SampledDataStreamSettings settingsElectrode = new SampledDataStreamSettings(EnStreamType.SampledData,
                                EnStreamSpecificType.ElectrodeRawData,
                                "Electrode Raw Data",
                                true);
                            settingsElectrode.StreamID.Guid = resultInfoTmp.Key;
                            settingsFileInfo.StreamIDs.Add(settingsElectrode.StreamID);
                        }

                        // Electrode streams are checked separately; analog and digital are
                        // exclusive sub-types of the same stream.
                        if (resultInfoTmp.Value.DataSubType == enAnalogSubType.AnalogInput)
                        {
                            settingsFileInfo.HasAnalogRawData = true;
                            settingsFileInfo.IsAnalogRawDataSelected = true;
                            SampledDataStreamSettings settingsAnalog = new SampledDataStreamSettings(EnStreamType.AnalogData,
                                EnStreamSpecificType.AnalogData,
                                "Analog Raw Data",
                                true);
                            settingsAnalog.StreamID.Guid = resultInfoTmp.Key;
                            settingsFileInfo.StreamIDs.Add(settingsAnalog.StreamID);
                        }
                        else if (resultInfoTmp.Value.DataSubType == enAnalogSubType.AnalogInputDigital)
                        {
                            settingsFileInfo.HasDigitalRawData = true;
                            settingsFileInfo.IsDigitalRawDataSelected = true;
                            SampledDataStreamSettings settingsDigital = new SampledDataStreamSettings(EnStreamType.DigitalData,
                                EnStreamSpecificType.DigitalData,
                                "Digital Data",
                                true);
                            settingsDigital.StreamID.Guid = resultInfoTmp.Key;
                            settingsFileInfo.StreamIDs.Add(settingsDigital.StreamID);
                        }
                    }
                }

                // Look for Sweeps
                var resultSweeps = recordingHeader.Value.SegmentStreams.ToList();

                // Every segment stream is treated as a sweep here, whatever its sub-type.
                if (resultSweeps.Count > 0)
                {
                    settingsFileInfo.HasSweeps = true;
                    settingsFileInfo.IsSweepsSelected = true;

                    foreach (var resultSweepTmp in resultSweeps)
                    {
                        SampledDataStreamSettings settingsSweeps = new SampledDataStreamSettings(EnStreamType.Trends,
                            EnStreamSpecificType.Trend,
                            "Sweep Data",
                            true);
                        settingsSweeps.StreamID.Guid = resultSweepTmp.Key;
                        settingsFileInfo.StreamIDs.Add(settingsSweeps.StreamID);
                    }
                }

                // Look for Triggers
                var resultTriggers = recordingHeader.Value.EventStreams.ToList();
                if (resultTriggers.Count > 0)
                {
                    settingsFileInfo.HasTriggerEvents = true;
                    settingsFileInfo.IsTriggerEventsSelected = true;

                    foreach (var resultTrigger in resultTriggers)
                    {
                        // Events are registered as asynchronous info events, which
                        // EvaluateExportSettingsInfos accepts as trigger events.
                        SampledDataStreamSettings settingsEvent = new SampledDataStreamSettings(EnStreamType.Events,
                            EnStreamSpecificType.InfoAsyncEvents,
                            "Event Data",
                            true);
                        settingsEvent.StreamID.Guid = resultTrigger.Key;
                        settingsFileInfo.StreamIDs.Add(settingsEvent.StreamID);
                    }
                }
            }
        }

        /// <summary>
        /// Reads an Experimenter settings file through SettingsFileHandler into a row. The row gets
        /// the stream layout, the raw file size and, for devices matching IsCampdenDevice, a
        /// matching Abet event file. Returns the handler's result; the out view model is set only
        /// when that result is OK.
        /// </summary>
        private ResultTuple LoadMctFile(ExperimentFileInfo fileInfo, out DataManagerSettingsFileInfoViewModel viewModel)
        {
            viewModel = null;

            SettingsFileHandler fileHandler = new SettingsFileHandler(fileInfo.FileDirectory, pathToConfigFiles);

            // The settings file is opened by its base name without extension.
            var baseName = Path.GetFileNameWithoutExtension(fileInfo.FileName);

            // Without the configuration folder nothing is read, and a failure naming that folder
            // is returned.
            if (Directory.Exists(pathToConfigFiles))
            {
                ResultTuple result = fileHandler.OpenSettingsFile(baseName, out var streamSettings, true, out var exportSettingsInfo);

                if (result.IsOK())
                {
                    // Create the settings file info, which will be used for the file list
                    DataManagerSettingsFileInfo settingsFileInfo = new DataManagerSettingsFileInfo(SettingsFileHandler.SettingsExtension, StreamSettingsPersistent.SampledDataFileExtension);
                    settingsFileInfo.PathToDataFiles = fileInfo.FileDirectory;
                    settingsFileInfo.BaseFileName = baseName;
                    settingsFileInfo.FileName = baseName;

                    // Fills the row's stream flags and IDs from the opened settings file.
                    streamSettings.MakeSettingsFileInfo(settingsFileInfo, true);

                    settingsFileInfo.ExperimentSettingsInfo = exportSettingsInfo;

                    viewModel = new DataManagerSettingsFileInfoViewModel(settingsFileInfo);

                    // Get file size of the rawdata file
                    var pathToDataFiles = Path.Combine(settingsFileInfo.PathToDataFiles, baseName);
                    // File size: for multi-array recordings, the size of the last existing array
                    // file wins, and FileSize is left untouched when none exists. For multi-linear
                    // layouts, the first serial number's file is used, and for single files the
                    // one raw file; a missing file there gives 0.
                    if (settingsFileInfo.IsMultiFile)
                    {
                        foreach (var arrayName in settingsFileInfo.ArrayNames)
                        {
                            var pathToDataFile = pathToDataFiles + "_" + arrayName;
                            var newFilePath = BuildFileName( pathToDataFile, settingsFileInfo.FileExtensionRawData);
                            if (!arrayName.StartsWith("?") && File.Exists(newFilePath))
                            {
                                FileInfo fi = new FileInfo(newFilePath);
                                settingsFileInfo.FileSize = fi.Length;
                            }
                        }
                    }
                    else if (settingsFileInfo.IsMultiLinearLayout())
                    {
                        // Needs at least one serial number for a multi-linear layout.
                        string pathToDataFile = pathToDataFiles + "_" + settingsFileInfo.GetMultiLinearSerialNumbers()[0];
                        var newFilePath = BuildFileName(pathToDataFile, settingsFileInfo.FileExtensionRawData);

                        if (File.Exists(newFilePath))
                        {
                            FileInfo fi = new FileInfo(newFilePath);
                            settingsFileInfo.FileSize = fi.Length;
                        }
                        else
                        {
                            settingsFileInfo.FileSize = 0;
                        }
                    }
                    else
                    {
                        var newFilePath = BuildFileName(pathToDataFiles, settingsFileInfo.FileExtensionRawData);

                        if (File.Exists(newFilePath))
                        {
                            FileInfo fi = new FileInfo(newFilePath);
                            settingsFileInfo.FileSize = fi.Length;
                        }
                        else
                        {
                            settingsFileInfo.FileSize = 0;
                        }
                    }

                    // check wether current mea is a Campden-Mea and has abet-II behaviorial chamber data
                    // if yes, set the HasAbetEvents to true
                    if (settingsFileInfo.DeviceID.IsCampdenDevice())
                    {
                        // Errors while listing Abet files are ignored; HasAbetEvents is then left
                        // as it was.
                        var abetErrorFile = AbetFileHandling.ListAbetFiles(settingsFileInfo.PathToDataFiles);

                        // no errors found, then we are ok, else we ignore the error here and we will see if we have issues when parsing the actual events		
                        if (abetErrorFile.Item1.IsOK())
                        {
                            string abetFileName;
                            CampdenSessionIdentifier sessionId;

                            // check if we have a corresponding abet file
                            if (AbetFileHandling.IsCorrespondingAbetFile(abetErrorFile.Item2, settingsFileInfo.FileGuid, out abetFileName, out sessionId, true))
                            {					
                                // The Guids are read first, so if the file has vanished none of
                                // the flags below is set.
                                try
                                {
                                    // read guids for abet trigger events
                                    var guids = AbetFileHandling.GetGuidsForEventsInFile(abetFileName);
                                    
                                    // if corresponding, set path, set flags
                                    settingsFileInfo.AbetEventFilePath = abetFileName;
                                    // With a matching Abet file, the row gets trigger events and
                                    // one asynchronous event stream per Guid, each named with a
                                    // running index. ExportExperimenterRawData then reads through
                                    // AbetEventDataReader.
                                    settingsFileInfo.HasTriggerEvents = true;
                                    settingsFileInfo.HasAbetEvents = true;

                                    // setup events streamIDs from abet guids
                                    int itmp = 0;
                                    foreach (var guid in guids)
                                    {
                                        var streamId = new StreamID(EnStreamType.Events, EnStreamSpecificType.InfoAsyncEvents, "TestAbetStreamID_" + itmp);
                                        streamId.Guid = guid;
                                        settingsFileInfo.StreamIDs.Add(streamId);
                                        itmp++;
                                    }
                                }
                                catch (FileNotFoundException fnfe)
                                {
                                    // A vanished Abet file only traces a warning and clears
                                    // HasAbetEvents.
                                    Trace.TraceWarning("Campden device: File not found exception:" + fnfe.Message);
                                    settingsFileInfo.HasAbetEvents = false;
                                }
                            }
                            else
                            {
                                // No matching Abet file means this row is read with the plain
                                // Reader on export.
                                settingsFileInfo.HasAbetEvents = false;
                            }
                        }
                    }
                }

                return result;
            }

            return ResultTuple.CreateFailTuple(string.Format("Failed to load data files: Configuration file directory does not exist: {0}", pathToConfigFiles));
        }

        private Tuple<ResultTuple, List<ExperimentFileInfo>> GetSettingsFiles(CancellationToken token)
        {
            // Searches for the Experimenter settings extension.
            return GetDataFiles(SettingsFileHandler.SettingsExtension, token);
        }

        private Tuple<ResultTuple, List<ExperimentFileInfo>> GetCmosMeaSettingsFiles(CancellationToken token)
        {
            // Searches for "ncd" files, which LoadNcdFile_CmosMea reads.
            return GetDataFiles("ncd", token);
        }

        private Tuple<ResultTuple, List<ExperimentFileInfo>> GetMcRackDataFiles(CancellationToken token)
        {
            // Searches for "mcd" files, which LoadMcdFile_McRack reads.
            return GetDataFiles("mcd", token);
        }

        private Tuple<ResultTuple, List<ExperimentFileInfo>> GetCardio2DHdf5File(CancellationToken token)
        {
            // Combines the "c2d" and "c2s" searches. If the "c2d" search failed because the folder
            // is missing or has no "c2d" file, the "c2s" result is returned as it is. Otherwise
            // the "c2s" files are appended when any were found; for example, 2 "c2d" and 1 "c2s"
            // files give 3 entries.
            var returnValue = GetDataFiles("c2d", token);
            var returnValue1 = GetDataFiles("c2s", token);

            // without c2d files, return the c2a result
            if (!returnValue.Item1.IsOK())
            {
                return returnValue1;
            }

            // else add the c2a files
            if (returnValue1.Item1.IsOK())
            {
                returnValue.Item2.AddRange(returnValue1.Item2);
            }

            return returnValue;
        }

        private Tuple<ResultTuple, List<ExperimentFileInfo>> GetMultiwellScreenFile(CancellationToken token)
        {
            // Same combination for "wmc" and "mwd": the "mwd" result alone when no "wmc" file was
            // found, otherwise both lists joined.
            var returnValue = GetDataFiles("wmc", token);
            var returnValue1 = GetDataFiles("mwd", token);

            // without mwc files, return the mwd result
            if (!returnValue.Item1.IsOK())
            {
                return returnValue1;
            }

            // else add the mwd files
            if (returnValue1.Item1.IsOK())
            {
                returnValue.Item2.AddRange(returnValue1.Item2);
            }

            return returnValue;
        }

        private Tuple<ResultTuple, List<ExperimentFileInfo>> GetDataFiles(string fileExtension, CancellationToken token)
        {
            // Searches PathToDataFiles, and its subfolders when RecursiveFileLoad is set, for one
            // extension. The result is a failure with an empty list when the folder is missing or
            // nothing matched.
            var foundFiles = new List<ExperimentFileInfo>();

            ResultTuple resultTuple;

            DirectoryInfo dirInfo = new DirectoryInfo(PathToDataFiles);
            if (!dirInfo.Exists)
            {
                resultTuple = ResultTuple.CreateFailTuple("directory does not exist");
            }
            else
            {
                GetDataFiles(foundFiles, fileExtension, PathToDataFiles, RecursiveFileLoad, token);
                if (foundFiles.Count == 0)
                {
                    resultTuple = ResultTuple.CreateFailTuple("no " + fileExtension + " data files found");
                }
                else
                {
                    resultTuple = ResultTuple.CreateOkTuple();
                }
            }

            return Tuple.Create(resultTuple, foundFiles);
        }

        private void GetDataFiles(List<ExperimentFileInfo> foundFiles, string fileExtension, string directory, bool recursive, CancellationToken token)
        {
            // Depth-first search. On cancellation it simply returns what was collected so far; the
            // per-file check in LoadDataFileList turns that into OperationCanceledException.
            if (token.IsCancellationRequested)
            {
                return;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(directory);
            if (dirInfo.Exists)
            {
                // REM: if trying to copy hidden files or files without "View" user access rights, an exception is thrown
                FileInfo[] fileInfos = null;

                // A folder whose listing is denied contributes no files. Because fileInfos then
                // stays null, its subfolders are not searched either.
                try
                {
                    fileInfos = dirInfo.GetFiles("*." + fileExtension);
                }
                catch (UnauthorizedAccessException)
                {
                    // access denied issues are detected later on to send the right messages to the user
                }

                if (fileInfos != null)
                {
                    foreach (FileInfo fileInfo in fileInfos)
                    {
                        // The search pattern can also match longer extensions that start with the
                        // same three letters, so the extension is compared exactly. This
                        // comparison is case-sensitive, so an upper-case extension is not listed.
                        if (fileInfo.Extension == "." + fileExtension)
                        {
                            var experimentFileInfo = CreateExperimentFileInfo(fileInfo);
                            if (experimentFileInfo != null)
                            {
                                foundFiles.Add(experimentFileInfo);
                            }
                        }
                    }

                    if (recursive)
                    {
                        // An UnauthorizedAccessException from GetDirectories is not caught in this
                        // method.
                        foreach (DirectoryInfo di in dirInfo.GetDirectories())
                        {
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }

                            try
                            {
                                DirectoryInfo tmpDirInfo = new DirectoryInfo(di.FullName);
                                if (tmpDirInfo.Exists)
                                {
                                    GetDataFiles(foundFiles, fileExtension, di.FullName, true, token);
                                }
                            }
                            catch (DirectoryNotFoundException de)
                            {
                                // A subfolder removed during the scan is skipped with a traced
                                // warning.
                                Trace.TraceWarning("Exception getting directories in " + dirInfo.FullName + ": " + de.Message);
                            }
                         }
                    }
                }
            }
        }

        private ExperimentFileInfo CreateExperimentFileInfo(FileInfo fileInfo)
        {
            // FileName holds only the name with its extension, and FileDirectory holds the
            // containing folder.
            string path = Path.GetFileName(fileInfo.FullName);
            return new ExperimentFileInfo() { FileName = path, FileDirectory = fileInfo.DirectoryName };
        }
        
        private ResultTuple LoadNcdFile_CmosMea(ExperimentFileInfo fileInfo, out DataManagerSettingsFileInfoViewModel viewModel)
        {
            viewModel = null;

            // Both the settings extension and the raw extension are "ncd", because one file holds
            // everything.
            var settings = new DataManagerSettingsFileInfo("ncd", "ncd");

            settings.PathToDataFiles = fileInfo.FileDirectory;
            // BaseFileName includes the extension, and the full path is rebuilt from it below.
            settings.BaseFileName = fileInfo.FileName;
            settings.FileSourceProgram = FileSource.Type.CmosMeaControl;

            settings.StreamIDs = new List<StreamID>();

            var pathToDataFile = Path.Combine(settings.PathToDataFiles, settings.BaseFileName);

            Reader reader = new Reader();
            try
            {
                reader.FileOpen(pathToDataFile);

                FileInfo tmpFileInfo = new FileInfo(pathToDataFile);
                // The size, MEA layout, MEA name and program version come from the file itself and
                // its header.
                settings.FileSize = tmpFileInfo.Length;
                settings.MeaID = reader.FileHdr.MeaLayout;
                settings.MeaName = reader.FileHdr.MeaName.Trim();
                settings.SoftwareVersion = reader.FileHdr.ProgramVersion.Trim();

                // Created before the streams are read. If a later step throws, the out parameter
                // still holds this view model, so the caller adds the row and also records the
                // error.
                viewModel = new DataManagerSettingsFileInfoViewModel(settings);

                // Only the first recording header is read.
                if (reader.RecordingHdr.Count > 0)
                {
                    // add set of datastreams
                    var electrodeStreams = reader.RecordingHdr[0].FrameStreams.ToList();

                    if (electrodeStreams.Count > 0)
                    {
                        settings.HasElectrodeRawData = true;
                        settings.CmosMeaDuration = reader.RecordingHdr[0].Duration;

                        if (electrodeStreams.Count > 0)
                        {
                            settings.HasElectrodeRawData = true;
                            settings.IsElectrodeRawDataSelected = true;
                        }

                        // One electrode stream ID is registered for each frame stream, keyed by
                        // the stream's Guid.
                        for (int i = 0; i < electrodeStreams.Count; i++)
                        {
                            SampledDataStreamSettings electrodeDataStreamSettings = new SampledDataStreamSettings(EnStreamType.SampledData,
                                EnStreamSpecificType.ElectrodeRawData,
                                "Electrode Raw Data",
                                true);
                            electrodeDataStreamSettings.StreamID.Guid = electrodeStreams[i].Key;
                            settings.StreamIDs.Add(electrodeDataStreamSettings.StreamID);

                            var serieElements = electrodeStreams[i].Value.Entities.GetItems();
                            // get the sample rate from the tick of the first frame
                            int itmp = 0;

                            // Only the first entity's Tick sets the sample rate, computed as
                            // 1000000 divided by the tick. For example, a tick of 50 gives 20000.
                            // A tick of 0 throws, and the catch below turns that into a failure.
                            foreach (var serieElement in serieElements)
                            {
                                long t2 = serieElement.Value.Tick;

                                if (itmp == 0)
                                {
                                    settings.ElectrodeDataSampleRate = new decimal(1000000) / (decimal)t2;
                                }

                                itmp++;
                            }
                        }

                        // Look for Analog/Digital-Timed data

                        var analogStreams = reader.RecordingHdr[0].AnalogStreams.ToList();

                        // Analog and digital streams are looked for only when the recording has
                        // frame streams.
                        foreach (var analogStream in analogStreams)
                        {

                            if (analogStream.Value.DataSubType == enAnalogSubType.AnalogInput)
                            {
                                settings.HasAnalogRawData = true;
                                settings.IsAnalogRawDataSelected = true;
                                SampledDataStreamSettings analogDataStreamSettings = new SampledDataStreamSettings(EnStreamType.AnalogData,
                                    EnStreamSpecificType.AnalogData,
                                    "Analog Raw Data",
                                    true);
                                analogDataStreamSettings.StreamID.Guid = analogStream.Key;
                                settings.StreamIDs.Add(analogDataStreamSettings.StreamID);
                            }
                            else if (analogStream.Value.DataSubType == enAnalogSubType.AnalogInputDigital)
                            {
                                settings.HasDigitalRawData = true;
                                settings.IsDigitalRawDataSelected = true;
                                SampledDataStreamSettings digitalDataStreamSettings = new SampledDataStreamSettings(EnStreamType.DigitalData,
                                    EnStreamSpecificType.DigitalData,
                                    "Digital Data",
                                    true);
                                digitalDataStreamSettings.StreamID.Guid = analogStream.Key;
                                settings.StreamIDs.Add(digitalDataStreamSettings.StreamID);
                            }
                        }
                    }

                    // add (Digital) Trigger Event Stream
                    var triggerStreams = reader.RecordingHdr[0].EventStreams.ToList();
                    // Trigger streams are read from the first recording whether or not it has
                    // frame streams.
                    if (triggerStreams.Count > 0)
                    {
                        settings.HasTriggerEvents = true;
                        settings.IsTriggerEventsSelected = true;

                        foreach (var triggerResult in triggerStreams)
                        {
                            SampledDataStreamSettings triggerStreamSetting = new SampledDataStreamSettings(
                                EnStreamType.Events,
                                EnStreamSpecificType.InfoAsyncEvents,
                                "Event Data",
                                true);
                            triggerStreamSetting.StreamID.Guid = triggerResult.Key;
                            settings.StreamIDs.Add(triggerStreamSetting.StreamID);
                        }
                    }
                }

                // The row is complete; any exception above instead returns a failure naming the
                // file.
                return ResultTuple.CreateOkTuple();
            }
            catch (Exception ex)
            {
                return ResultTuple.CreateFailTuple("Failed to read CMOS mea file: " + pathToDataFile + "\nError: " + ex.Message);
            }
        }

        private ResultTuple LoadHdf5File(ExperimentFileInfo fileInfo, out DataManagerSettingsFileInfoViewModel viewModel)
        {
            viewModel = null;

            // Settings extension "c2s" and raw extension "c2d".
            var settings = new DataManagerSettingsFileInfo("c2s", "c2d");
            settings.PathToDataFiles = fileInfo.FileDirectory;
            settings.BaseFileName = fileInfo.FileName;
            settings.FileSourceProgram = FileSource.Type.Cardio2D;

            settings.StreamIDs = new List<StreamID>();

            var pathToDataFile = Path.Combine(settings.PathToDataFiles, settings.BaseFileName);

            Reader reader = new Reader();
            try
            {
                reader.FileOpen(pathToDataFile);

                // get the information about the data file
                FileInfo tmpFileInfo = new FileInfo(pathToDataFile);
                settings.FileSize = tmpFileInfo.Length;
                settings.MeaID = reader.FileHdr.MeaLayout;
                settings.MeaName = reader.FileHdr.MeaName.Trim();
                settings.SoftwareVersion = reader.FileHdr.ProgramVersion.Trim();

                viewModel = new DataManagerSettingsFileInfoViewModel(settings);

                // Look for Analog and Digital data (if analog has digital, we need the digital signal as well)
                foreach(var headerKVP in reader.RecordingHdr)
                {
                    // All recording headers are scanned; duration and start time end up taken from
                    // the last one.
                    settings.CmosMeaDuration = headerKVP.Value.Duration;
                    if (headerKVP.Value.AnalogStreams.Count > 0)
                    {
                        settings.CmosMeaDuration = headerKVP.Value.Duration;
                        settings.TimeRecorderStart = reader.FileHdr.Date;
                        var resultInfoList = headerKVP.Value.AnalogStreams.ToList();

                        foreach (var info in resultInfoList)
                        {
                            // An Electrode stream is registered as electrode raw data, and an
                            // analog or digital stream by its own sub-type below.
                            if (info.Value.DataSubType == enAnalogSubType.Electrode)
                            {
                                settings.HasElectrodeRawData = true;
                                settings.IsElectrodeRawDataSelected = true;
                                SampledDataStreamSettings settingsAnalog = new SampledDataStreamSettings(EnStreamType.SampledData,
                                    EnStreamSpecificType.ElectrodeRawData,
                                    "Electrode Raw Data",
                                    true);
                                settingsAnalog.StreamID.Guid = info.Key;
                                settings.StreamIDs.Add(settingsAnalog.StreamID);
                            }

                            if (info.Value.DataSubType == enAnalogSubType.AnalogInput)
                            {
                                settings.HasAnalogRawData = true;
                                settings.IsAnalogRawDataSelected = true;
                                SampledDataStreamSettings settingsAnalog = new SampledDataStreamSettings(EnStreamType.AnalogData,
                                    EnStreamSpecificType.AnalogData,
                                    "Analog Raw Data",
                                    true);
                                settingsAnalog.StreamID.Guid = info.Key;
                                settings.StreamIDs.Add(settingsAnalog.StreamID);
                            }
                            else if (info.Value.DataSubType == enAnalogSubType.AnalogInputDigital)
                            {
                                settings.HasDigitalRawData = true;
                                settings.IsDigitalRawDataSelected = true;
                                SampledDataStreamSettings settingsDigital = new SampledDataStreamSettings(EnStreamType.DigitalData,
                                    EnStreamSpecificType.DigitalData,
                                    "Digital Data",
                                    true);
                                settingsDigital.StreamID.Guid = info.Key;
                                settings.StreamIDs.Add(settingsDigital.StreamID);
                            }
                        }
                    }

                    // Look for Sweeps
                    var resultSweeps = headerKVP.Value.SegmentStreams.ToList();

                    // Only Averages and time-based sweep segments become streams; segments of
                    // other sub-types are skipped.
                    if (resultSweeps.Count > 0)
                    {


                        foreach (var resultSweepTmp in resultSweeps)
                        {
                            SampledDataStreamSettings settingsSegStreams = null;

                            if (resultSweepTmp.Value.DataSubType == enSegmentSubType.Averages)
                            {
                                settingsSegStreams = new SampledDataStreamSettings(EnStreamType.Average,
                                EnStreamSpecificType.AverageSegment,
                                "Averages",
                                true);
                                settings.HasAverages = true;
                                settings.IsAveragesSelected = true;
                            }
                            else if (resultSweepTmp.Value.DataSubType == enSegmentSubType.SweepsTimeBased)
                            {
                                settingsSegStreams = new SampledDataStreamSettings(EnStreamType.Trends,
                                EnStreamSpecificType.Trend,
                                "Sweep Data",
                                true);
                                settings.HasSweeps = true;
                                settings.IsSweepsSelected = true;
                            }

                            if (settingsSegStreams != null)
                            {
                                settingsSegStreams.StreamID.Guid = resultSweepTmp.Key;
                                settings.StreamIDs.Add(settingsSegStreams.StreamID);
                            }
                        }
                    }

                    // Look for Triggers
                    var resultTriggers = headerKVP.Value.EventStreams.ToList();
                    if (resultTriggers.Count > 0)
                    {
                        settings.HasTriggerEvents = true;
                        settings.IsTriggerEventsSelected = true;

                        foreach (var resultTrigger in resultTriggers)
                        {
                            SampledDataStreamSettings settingsEvent = new SampledDataStreamSettings(EnStreamType.Events,
                                EnStreamSpecificType.InfoAsyncEvents,
                                "Event Data",
                                true);
                            settingsEvent.StreamID.Guid = resultTrigger.Key;
                            settings.StreamIDs.Add(settingsEvent.StreamID);
                        }
                    }
                }

                // Any exception above returns a failure naming the file, while a view model
                // created earlier stays in the out parameter.
                return ResultTuple.CreateOkTuple();
            }
            catch (Exception ex)
            {
                return ResultTuple.CreateFailTuple("Failed to read Cardio2D file: " + pathToDataFile + "\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a Multiwell file into a row, marked as a multiwell layout with the data source
        /// text "Multiwell-MEA". Stream IDs are added through Add_StreamId, so a Guid that appears
        /// in several recording headers is listed once.
        /// </summary>
        private ResultTuple LoadMultiwellScreenFile(ExperimentFileInfo fileInfo, out DataManagerSettingsFileInfoViewModel viewModel)
        {
            viewModel = null;

            // The raw extension text "wmc,mwd" names both accepted extensions; the settings
            // extension is empty.
            var settings = new DataManagerSettingsFileInfo(string.Empty, "wmc,mwd");
            settings.PathToDataFiles = fileInfo.FileDirectory;
            settings.BaseFileName = fileInfo.FileName;
            settings.FileSourceProgram = FileSource.Type.MultiwellScreen;

            settings.StreamIDs = new List<StreamID>();
            settings.IsMultiwellLayout = true;
            settings.DataSource = "Multiwell-MEA";

            var pathToDataFile = Path.Combine(settings.PathToDataFiles, settings.BaseFileName);

            Reader reader = new Reader();
            try
            {
                reader.FileOpen(pathToDataFile);

                // get the information about the data file

                FileInfo tmpFileInfo = new FileInfo(pathToDataFile);
                settings.FileSize = tmpFileInfo.Length;
                settings.MeaID = reader.FileHdr.MeaLayout;
                settings.MeaName = reader.FileHdr.MeaName.Trim();
                settings.SoftwareVersion = reader.FileHdr.ProgramVersion.Trim();
                // Unlike the Cardio2D loader, the start time is taken from the file header
                // unconditionally.
                settings.TimeRecorderStart = reader.FileHdr.Date;

                viewModel = new DataManagerSettingsFileInfoViewModel(settings);

                // Look for Analog and Digital data (if analog has digital, we need the digital signal as well)
                foreach (var headerKVP in reader.RecordingHdr)
                {
                    // Duration ends up taken from the last recording header.
                    settings.CmosMeaDuration = headerKVP.Value.Duration;
                    if (headerKVP.Value.AnalogStreams.Count > 0)
                    {
                        settings.CmosMeaDuration = headerKVP.Value.Duration;
                        var resultInfoList = headerKVP.Value.AnalogStreams.ToList();

                        foreach (var info in resultInfoList)
                        {
                            if (info.Value.DataSubType == enAnalogSubType.Electrode)
                            {
                                settings.HasElectrodeRawData = true;
                                settings.IsElectrodeRawDataSelected = true;
                                Add_StreamId(info.Key, EnStreamType.SampledData, EnStreamSpecificType.ElectrodeRawData, "Electrode Raw Data", settings);
                            }

                            if (info.Value.DataSubType == enAnalogSubType.AnalogInput)
                            {
                                settings.HasAnalogRawData = true;
                                settings.IsAnalogRawDataSelected = true;
                                Add_StreamId(info.Key, EnStreamType.AnalogData, EnStreamSpecificType.AnalogData, "Analog Raw Data", settings);
                            }
                            else if (info.Value.DataSubType == enAnalogSubType.AnalogInputDigital)
                            {
                                settings.HasDigitalRawData = true;
                                settings.IsDigitalRawDataSelected = true;
                                Add_StreamId(info.Key, EnStreamType.DigitalData, EnStreamSpecificType.DigitalData, "Digital Data", settings);
                            }
                        }
                    }

                    // Look for Spikes, Averages and Sweeps
                    var resultSweeps = headerKVP.Value.SegmentStreams.ToList();

                    if (resultSweeps.Count > 0)
                    {
                        foreach (var streamInfo in resultSweeps)
                        {
                            // Spike segments become spike cutouts here, while LoadHdf5File skips
                            // them.
                            if (streamInfo.Value.DataSubType == enSegmentSubType.Spikes)
                            {
                                settings.HasSpikeCutouts = true;
                                settings.IsSpikeCutoutsSelected = true;
                                Add_StreamId(streamInfo.Key, EnStreamType.Spikes, EnStreamSpecificType.Spike, "Spikes", settings);
                            }
                            else if (streamInfo.Value.DataSubType == enSegmentSubType.Averages)
                            {
                                settings.HasAverages = true;
                                settings.IsAveragesSelected = true;
                                Add_StreamId(streamInfo.Key, EnStreamType.Average, EnStreamSpecificType.AverageSegment, "Averages", settings);
                            }
                            else if (streamInfo.Value.DataSubType == enSegmentSubType.SweepsTimeBased)
                            {
                                settings.HasSweeps = true;
                                settings.IsSweepsSelected = true;
                                Add_StreamId(streamInfo.Key, EnStreamType.Trends, EnStreamSpecificType.Trend, "Sweep", settings);
                            }
                        }
                    }

                    // Look for Triggers
                    var resultTriggers = headerKVP.Value.EventStreams.ToList();
                    if (resultTriggers.Count > 0)
                    {
                        settings.HasTriggerEvents = true;
                        settings.IsTriggerEventsSelected = true;

                        foreach (var resultTrigger in resultTriggers)
                        {
                            // Every event stream is registered as an asynchronous info event.
                            Add_StreamId(resultTrigger.Key, EnStreamType.Events, EnStreamSpecificType.InfoAsyncEvents, "Event Data", settings);
                        }
                    }
                }

                return ResultTuple.CreateOkTuple();
            }
            catch (Exception ex)
            {
                return ResultTuple.CreateFailTuple("Failed to read Multiwell Screen file: " + pathToDataFile + "\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a stream ID unless one with the same Guid is already listed, so the first type and
        /// name registered for a Guid win. For example, a Guid seen as analog in recording 1 and
        /// again in recording 2 stays one entry.
        /// </summary>
        private static void Add_StreamId(Guid guid, EnStreamType streamType, EnStreamSpecificType streamSpecificType, string name, DataManagerSettingsFileInfo settings)
        {
            var streamId = new StreamID(streamType, streamSpecificType, name);
            streamId.Guid = guid;

            var streamIdTmp = settings.StreamIDs.Find(x => x.Guid == guid);
            if(streamIdTmp == null)
            {
                settings.StreamIDs.Add(streamId);
            }
        }

        private ResultTuple LoadMcdFile_McRack(ExperimentFileInfo fileInfo, bool manualSelection, out DataManagerSettingsFileInfoViewModel viewModel)
        {
            viewModel = null;

            // The handler is built before the folder check, and only the check decides failure
            // here.
            McdFileHandler fileHandler = new McdFileHandler(pathToConfigFiles);
            if (!Directory.Exists(pathToConfigFiles))
            {
                return ResultTuple.CreateFailTuple("Directory of configuration files not found: " + pathToConfigFiles);
            }

            // manualSelection is true when the method is called from the list load.
            ResultTuple result = fileHandler.OpenMcdFile(fileInfo, manualSelection, out var fileInfoMcd);

            if (result.IsOK())
            {
                // Create the settings file info, which is used for the file list
                DataManagerSettingsFileInfo settingsFileInfo = new DataManagerSettingsFileInfo("mcd", "mcd");
                settingsFileInfo.PathToDataFiles = fileInfo.FileDirectory;
                settingsFileInfo.BaseFileName = fileInfo.FileName;

                // Created before the flags are copied in, and left null when opening fails.
                viewModel = new DataManagerSettingsFileInfoViewModel(settingsFileInfo);

                // Each Has flag and its Is...Selected flag get the same value, so every category
                // present starts selected.
                settingsFileInfo.HasElectrodeRawData = fileInfoMcd.HasElectrodeRawData();
                settingsFileInfo.IsElectrodeRawDataSelected = fileInfoMcd.HasElectrodeRawData();

                settingsFileInfo.HasAnalogRawData = fileInfoMcd.HasAnalogRawData();
                settingsFileInfo.IsAnalogRawDataSelected = fileInfoMcd.HasAnalogRawData();

                settingsFileInfo.HasDigitalRawData = fileInfoMcd.HasDigitalRawData();
                settingsFileInfo.IsDigitalRawDataSelected = fileInfoMcd.HasDigitalRawData();

                settingsFileInfo.IsFilterDataSelected = fileInfoMcd.HasFilterData();
                settingsFileInfo.HasFilterData = fileInfoMcd.HasFilterData();

                settingsFileInfo.HasCrossChannelData = fileInfoMcd.HasCrossChannelData();
                settingsFileInfo.IsCrossChannelDataSelected = fileInfoMcd.HasCrossChannelData();

                settingsFileInfo.HasTriggerEvents = fileInfoMcd.HasTriggerEvents;
                settingsFileInfo.IsTriggerEventsSelected = fileInfoMcd.HasTriggerEvents;

                settingsFileInfo.HasSpikeCutouts = fileInfoMcd.HasSpikeCutoutData();
                settingsFileInfo.IsSpikeCutoutsSelected = fileInfoMcd.HasSpikeCutoutData();
                settingsFileInfo.SpikeCutoutToolTip = fileInfoMcd.SpikeCutoutToolTip;

                // Spike timestamps take the spike cutout flag as well, each with its own tooltip.
                settingsFileInfo.HasSpikeTimestamps = fileInfoMcd.HasSpikeCutoutData();
                settingsFileInfo.IsSpikeTimestampsSelected = fileInfoMcd.HasSpikeCutoutData();
                settingsFileInfo.SpikeTimestampToolTip = fileInfoMcd.SpikeTimestampToolTip;

                // MCD rows are always listed without sweeps.
                settingsFileInfo.HasSweeps = false;
                settingsFileInfo.IsSweepsSelected = false;
                settingsFileInfo.SweepsToolTip = string.Empty;

                settingsFileInfo.HasTriggeredDataStreams = fileInfoMcd.IsTriggeredFile;

                // Start and stop times, channel counts and sample rates come from the opened MCD
                // file info.
                settingsFileInfo.TimeRecorderStart = fileInfoMcd.GetStartTime();
                settingsFileInfo.TimeRecorderStop = fileInfoMcd.GetStopTime();

                settingsFileInfo.TotalElectrodeChannels = fileInfoMcd.TotalElectrodeChannels;
                settingsFileInfo.SelectedElectrodeChannels = fileInfoMcd.SelectedElectrodeChannels;
                settingsFileInfo.ElectrodeDataSampleRate = fileInfoMcd.ElectrodeSampleRate;

                settingsFileInfo.TotalAnalogChannels = fileInfoMcd.TotalAnalogChannels;
                settingsFileInfo.SelectedAnalogChannels = fileInfoMcd.SelectedAnalogChannels;
                settingsFileInfo.AnalogDataSampleRate = fileInfoMcd.AnalogSampleRate;

                settingsFileInfo.TotalDigitalChannels = fileInfoMcd.TotalDigitalChannels;
                settingsFileInfo.SelectedDigitalChannels = fileInfoMcd.SelectedDigitalChannels;
                settingsFileInfo.DigitalDataSampleRate = fileInfoMcd.DigitalSampleRate;

                settingsFileInfo.SoftwareVersion = fileInfoMcd.SwVersion;
                settingsFileInfo.DataSource = fileInfoMcd.DataSource;

                settingsFileInfo.MeaName = fileInfoMcd.MeaName;

                // Marks the row so that ExportFile routes it to ExportFile_Rack.
                settingsFileInfo.FileSourceProgram = FileSource.Type.MCRack;
                settingsFileInfo.IsMultiwellLayout = false;

                FileInfo fi = new FileInfo(Path.Combine(fileInfo.FileDirectory, fileInfo.FileName));
                // Size is that of the MCD file itself.
                settingsFileInfo.FileSize = fi.Length;
            }

            // Returned whether or not opening succeeded; the out view model is null on failure.
            return result;
        }

        private bool CanRefreshExecute(object o)
        {
            // green light for refresh
            return true;
        }

        /// <summary>
        /// Refresh reloads the whole list from the current input folder.
        /// </summary>
        private void RefreshExecute(object o)
        {
            LoadFileListAsync();
        }

        private bool CanCanelLoadFileListExecute(object o)
        {
            // green light
            return true;
        }

        /// <summary>
        /// Requests cancellation of the most recently started load; LoadDataFileList notices it at
        /// its next per-file check. Before any load, this cancels the constructor's source, which
        /// the next load replaces, so it has no effect.
        /// </summary>
        private void CanelLoadFileListExecute(object o)
        {
            this.tokenSource.Cancel();
        }

        #endregion

        #region Filter Functions

        /// <summary>
        /// A row stays visible only if all twelve slot predicates accept it; evaluation stops at
        /// the first slot that rejects it. For example, electrode set to TrueOnly and gyro set to
        /// FalseOnly keep only rows with electrode data and no gyroscope data.
        /// </summary>
        private bool CompileFilter(object aFile)
        {
             return filterPredicates[0].Invoke(aFile) && filterPredicates[1].Invoke(aFile) && filterPredicates[2].Invoke(aFile) &&
                    filterPredicates[3].Invoke(aFile) && filterPredicates[4].Invoke(aFile) && filterPredicates[5].Invoke(aFile) &&
                    filterPredicates[6].Invoke(aFile) && filterPredicates[7].Invoke(aFile) && filterPredicates[8].Invoke(aFile) &&
                    filterPredicates[9].Invoke(aFile) && filterPredicates[10].Invoke(aFile) && filterPredicates[11].Invoke(aFile);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Builds a cumulating error message and returns it if any errors occured
        /// </summary>
        /// <param name="resultTuple">the result tuple which contains the possible error messages</param>
        /// <param name="errorMessage">the varibale which stores the cumulated error massages</param>
        /// <returns></returns>
        private static string BuildErrorMessages((ResultTuple, IEnumerable<string>) resultTuple, ref string errorMessage)
        {
            // On failure, the result message and a line break are appended, then the message list
            // joined by line breaks. For example, "X" with messages "a" and "b" gives
            // "X\r\na\r\nb".
            if (!resultTuple.Item1.IsOK())
            {
                errorMessage += resultTuple.Item1.Message;
                errorMessage += "\r\n";
                if (resultTuple.Item2.Any())
                {
                    errorMessage += string.Join("\r\n", resultTuple.Item2);
                }
            }
            else
            {
                // On success, only the message list is appended, so any message from a successful
                // conversion still leaves errorMessage non-empty.
                if (resultTuple.Item2.Any())
                {
                    errorMessage += string.Join("\r\n", resultTuple.Item2);
                }
            }

            return errorMessage;
        }

        #endregion
    }
}
