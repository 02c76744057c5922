/*
 * Hosts the main file-list window. At construction it reads the command-line options, the data
 * manager's own settings ini and the experimenter's ini, and tells the view model where the data
 * files live. On Loaded it restores the window geometry, binds the view model, starts or skips the
 * file-list load, sets the title and checks for updates in the background; on Closed it writes the
 * geometry back. SortColumn is public and keeps one sort header, its adorner and the view's sort
 * description in step. The ExportFinished routed event lets child controls report finished exports
 * up the element tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

using Branelor.Tools;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Threading.Tasks;
using BranelorWpfTools.UI;
using System.Windows.Input;
using H5FileInfo = DataManagerMain.Persistence.SettingsFileInfoViewModel;
using System.Diagnostics;
using Microsoft.Win32;
using BranelorWpfTools;

namespace DataManagerMain
{

    /// <summary>
    /// Main window of the datamanager application
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both experimenter constants locate the other application's ini file, whose data path
        /// this window reuses.
        /// </summary>
        private const string IniFileNameExperimenter = "Multi Channel Experimenter.ini";
        private const string ProductNameExperimenter = "Multi Channel Experimenter"; // GetProductName() is not availabe within unit-tests
        private const string AppIniFileName = "Multi Channel DataManager.ini";

        /// <summary>
        /// Routed Event can be used by other controls
        /// This methods raises the export finished event to the parent container.
        /// The ExportControls class uses this to inform the main class, that an export was done, eventhough, the main window is
        /// not responsible to handle this event itself.
        /// </summary>
        public event RoutedEventHandler ExportFinished
        {
            add { AddHandler(ExportFinishedEvent, value); }
            remove { RemoveHandler(ExportFinishedEvent, value); }
        }

        /// <summary>
        /// Registered with Bubble routing, so a raise from a nested control travels up through its
        /// parents to this window, where handlers attached through ExportFinished receive it.
        /// </summary>
        public static readonly RoutedEvent ExportFinishedEvent = EventManager.RegisterRoutedEvent("ExportFinished",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindow));

        public void RaiseExportFinishedEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(MainWindow.ExportFinishedEvent);
            RaiseEvent(newEventArgs);
        }

        private DataManagerViewModel viewModel;
        /// <summary>
        /// currentSortCol and currentAdorner are set together by SortColumn and stay null until the
        /// first sort; the adorner's Direction is read back to decide whether a repeated click
        /// flips the order.
        /// </summary>
        private GridViewColumnHeader currentSortCol;
        private SortAdorner currentAdorner;
       private ApplicationSettings appSettings;
        private CommandLineOptions cmdLineOptions;

        public MainWindow()
        {
            InitializeComponent();
            // Parsed in the constructor so that MainWindow_Loaded can later check
            // FileListOnStartUp.
            this.cmdLineOptions = new CommandLineOptions(Environment.GetCommandLineArgs());
            this.viewModel = new DataManagerViewModel(this);

            // Getting the personal folder and the path to the data files from experimenter ini  file.
            // If no path is configured in that ini file, then the experimenter's folder below the personal documents folder
            // will be used.

            string experimenterConfigIniFileName = new ConfigFileHelper(IniFileNameExperimenter,
                ProductNameExperimenter).GetUserAppDataIniFileName(true);
            // The experimenter ini is only read here, while the data manager ini also receives the
            // window geometry on close.
            string datamanagerConfigIniFileName = new ConfigFileHelper(AppIniFileName, GeneralTools.GetProductName()).GetUserAppDataIniFileName(true);

            this.appSettings = new ApplicationSettings(datamanagerConfigIniFileName);
            // Reads PathToRecorderDataFiles from the experimenter's Config section; if the key is
            // absent, it falls back to the product folder under the personal documents folder.
            string userStoragePath = new IniFileHandler(experimenterConfigIniFileName, false)["Config"].GetString("PathToRecorderDataFiles",
                ConfigFileHelper.GetSpecialFolderCompanyProductPath(Environment.SpecialFolder.Personal, ProductNameExperimenter));
            string specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // Paths are handed over here, before Loaded can start a file-list load.
            this.viewModel.SetPaths(specialFolder, userStoragePath, appSettings);
            // Copied here so that Loaded can decide whether to group the list by directory.
            this.viewModel.RecursiveFileLoad = appSettings.RecursiveFileLoad;
        }

        #region private events handling

        /// <summary>
        /// This handler restores window position and - size
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetupInitialPosition();

            // DataContext is set only here, after the geometry is restored, so bindings attach to
            // a view model whose paths are already set.
            this.DataContext = this.viewModel;

            // When the start-up file-list option was given, the list is loaded asynchronously;
            // otherwise nothing is loaded and LoadingFinished is set straight away.
            if (cmdLineOptions.FileListOnStartUp.IsMatched)
            {
                this.CreateH5FileListFromSharedFile();
            }
            else
            {
                this.viewModel.LoadingFinished = true;
            }

            AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
            this.Title = productAttribute.Product;
            this.Title += ( " - " + GetVersion() );

            if (this.viewModel.RecursiveFileLoad)
            {
                // With recursive loading the files come from subfolders, so the list is grouped by
                // each file's directory.
                this.FileListView.Items.GroupDescriptions.Add(new PropertyGroupDescription(nameof(H5FileInfo.FileDirectory)));
            }

            // The update check runs on a thread-pool task so the window stays responsive; its
            // result is only logged unless a newer version exists.
            try {
                // check for updates
                Task.Run(async () =>
                {
                    Trace.TraceInformation("Checking for Software Update");

                    // No dialog style is set for the updater, and the current assembly version is
                    // passed in for comparison; this window shows its own message instead.
                    var webUpdate = new Branelor.WebUpdate.WebUpdate(new Branelor.WebUpdate.WebUpdateSettings("MultiChannelDataManager")
                    {
                        DialogStyle = Branelor.WebUpdate.WebUpdateSettings.enDialogStyle.NONE

                    }, this.GetVersion(), false);

                    var updateInfo = await webUpdate.CheckForUpdate();
                    if (updateInfo.HasNewerVersion())
                    {
                        Trace.TraceInformation("Software Update is available: " + updateInfo.NewestVersion.Version);
                        // This runs on the background task, so ShowUpdateAvailable has to marshal
                        // to the UI thread.
                        ShowUpdateAvailable(updateInfo.NewestVersion.Version.ToString());
                    }
                    else
                    {
                        Trace.TraceInformation("No Software Update: " + updateInfo.NewestVersion.Version);
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.TraceInformation($"Failed to run CheckForUpdate Task: {ex.Message}");
            }
        }

        public void ShowUpdateAvailable(string v)
        {
            // BeginInvoke queues the message box on the window's dispatcher without blocking the
            // caller, which is needed because the caller is the update task.
            this.Dispatcher.BeginInvoke(new Action(() => {
                    System.Windows.MessageBox.Show($"A software update is available: {v}");
                }));
        }

        /// <summary>
        /// Returns the executing assembly's four-part version, which both the title and the update
        /// check use.
        /// </summary>
        private string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Loads the file list asynchronously
        /// </summary>
        private void CreateH5FileListFromSharedFile()
        {
            // The call is not awaited, so Loaded goes on to set the title and start the update
            // check while loading runs.
            viewModel.LoadFileListAsync();
        }

        /// <summary>
        /// Doubleclick on a listview entry
        /// </summary>
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Sorting operation of filelist view by header click
        /// </summary>
        public void SortColumn(string columnTag)
        {
            // The previous header's adorner and all sort descriptions are removed first, so at
            // most one column is sorted and marked.
            if (currentSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(currentSortCol).Remove(currentAdorner);
                this.FileListView.Items.SortDescriptions.Clear();
            }

            // These defaults also hold for RecordingTypeColumn and for unknown tags, which sort by
            // file name ascending.
            GridViewColumnHeader newSortCol = this.FilenameHeader;
            string sortBy = nameof(H5FileInfo.BaseFileName);
            ListSortDirection newSortDir = ListSortDirection.Ascending;

            switch (columnTag)
            {
                case "FilenameColumn":
                    newSortCol = this.FilenameHeader;
                    sortBy = nameof(H5FileInfo.BaseFileName);
                    newSortDir = ListSortDirection.Ascending;
                    break;

                case "MeaNameColumn":
                    newSortCol = this.MeaNameHeader;
                    sortBy = nameof(H5FileInfo.MeaName);
                    newSortDir = ListSortDirection.Ascending;
                    break;

                // Time, duration and size start descending, so the latest, longest or largest
                // files come first.
                case "StartTimeColumn":
                    newSortCol = this.StartTimeHeader;
                    sortBy = nameof(H5FileInfo.Start);
                    newSortDir = ListSortDirection.Descending;
                    break;

                case "DurationColumn":
                    newSortCol = this.DurationHeader;
                    sortBy = nameof(H5FileInfo.Duration);
                    newSortDir = ListSortDirection.Descending;
                    break;

                case "FileSizeColumn":
                    newSortCol = this.FileSizeHeader;
                    sortBy = nameof(H5FileInfo.FileSize);
                    newSortDir = ListSortDirection.Descending;
                    break;

                case "RecordingTypeColumn":
                    break;
            }

            //if same column is clicked again --> change sortdirection
            // iff the new direction is also the current direction of the adorner
            if (currentSortCol != null && currentSortCol.Equals(newSortCol) && currentAdorner.Direction == newSortDir)
            {
                // Example for StartTimeColumn: the first click sorts descending. The second click
                // finds the same header with a descending adorner and flips to ascending. On the
                // third click the adorner is ascending, which differs from the default, so the
                // sort returns to descending. Repeated clicks therefore toggle the order.
                if (newSortDir == ListSortDirection.Ascending)
                {
                    newSortDir = ListSortDirection.Descending;
                }
                else if (newSortDir == ListSortDirection.Descending)
                {
                    newSortDir = ListSortDirection.Ascending;
                }
            }

            this.currentSortCol = newSortCol;
            // The new adorner is stored so that the next call can remove it and read its
            // direction.
            this.currentAdorner = new SortAdorner(this.currentSortCol, newSortDir);

            AdornerLayer.GetAdornerLayer(this.currentSortCol).Add(this.currentAdorner);
            // The collection view sorts on the named view model property.
            this.FileListView.Items.SortDescriptions.Add(new SortDescription(sortBy, newSortDir));
        }

        private void SetupInitialPosition()
        {
            // Only when the settings ask for it; otherwise the window keeps the size and position
            // it was given before this call.
            if (appSettings.RestoreMainWindow)
            {
                this.Width = appSettings.WindowWidth;
                this.Height = appSettings.WindowHeight;

                // VirtualScreenWidth spans all monitors. A stored left edge at or past it is off
                // screen, for example 2000 on a 1920-wide desktop, so the window is moved to 0,0.
                double minLeft = SystemParameters.VirtualScreenWidth;

                if (appSettings.WindowLeft >= minLeft)
                {
                    // in case that the previously positioned window is not available due to multiple monitor-usage:
                    Top = 0;
                    Left = 0;
                }
                else
                {
                    // -4 is windows 7 appearance-issue: even if window is maximized, top gets value -4, left gets value -4 on 2nd monitor
                    Top = appSettings.WindowTop > -5 ? appSettings.WindowTop : 0;
                    // Values above -5 are kept and others become 0, so -4 stays -4 while -8
                    // becomes 0.
                    Left = appSettings.WindowLeft > -5 ? appSettings.WindowLeft : 0;
                }
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Size and position are truncated to int, so a width of 812.6 is saved as 812. They
            // are stored whether or not restoring is enabled.
            appSettings.WindowWidth = (int)this.Width;
            appSettings.WindowHeight = (int)this.Height;
            appSettings.WindowTop = (int)this.Top;
            appSettings.WindowLeft = (int)this.Left;

            try
            {
                // Access-denied and I/O errors while writing the ini are swallowed so that closing
                // goes on; other exceptions still propagate.
                appSettings.SaveGuiToIni();
            }
            catch (UnauthorizedAccessException)
            {
                // Do nothing since DataManager can continue to work
            }
            catch (IOException)
            {
                // Do nothing since DataManager can continue to work
            }
        }

        #endregion private rEvents handling


    }
}
