/*
 * Exports a list of settings files one after another on a BackgroundWorker thread, handing each
 * file to the view model's ExportFile with the chosen export type. Start wires the worker events
 * and runs DoWork, which sets CurrentFilename and the exported count for each file and appends the
 * message of each failed result. CancelAsync only sets a flag that DoWork checks after each file
 * finishes. RunWorkerCompleted turns cancellation, a thrown exception or the collected messages
 * into ExportCompletedEventArgs and raises EvtComplete.
 */
using Branelor.Tools;
using BranelorDataTools.HDF5;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DataManagerMain
{
    public class BackgroundFileExporter : IExportProgressOperation
    {
        #region constructor
        public BackgroundFileExporter(List<DataManagerSettingsFileInfoViewModel> fileInfos, DataManagerViewModel vm, ExportType exportType)
        {
            this.settingsFileInfos = fileInfos;
            this.viewModel = vm;
            this.exportType = exportType;
            this.isCancellationPending = false;
            // Fixed at construction from the list size.
            this.numberOfFiles = fileInfos.Count;
        }
        #endregion constructor

        #region Private data members
        private readonly List<DataManagerSettingsFileInfoViewModel> settingsFileInfos;
        private readonly DataManagerViewModel viewModel;
        /// <summary>
        /// Set by CancelAsync on the caller's thread and read in DoWork on the worker thread.
        /// </summary>
        private bool isCancellationPending;
        private string currentFilename;
        /// <summary>
        /// Holds one message line per failed file; an empty value is what counts as no per-file
        /// errors.
        /// </summary>
        private string errorMessage;
        private ExportType exportType;
        /// <summary>
        /// Counts files processed so far, including ones whose export failed.
        /// </summary>
        private int exportedFiles;
        private int numberOfFiles;
        #endregion Private data members

        #region public functions
        /// <summary>
        /// Starts exporting the specified filenames
        /// using the background worker from the framework
        /// in a separate thread
        /// </summary>
        public void Start()
        {
            // Reset so a repeated Start does not carry earlier messages into the success test.
            errorMessage = string.Empty;
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            // Required because ReportProgress throws when the worker does not report progress.
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerAsync();
        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            BackgroundFileExporterProgress progress = (BackgroundFileExporterProgress)e.UserState;
        }

        /// <summary>
        /// Cancels the asynchronous export operation
        /// in the backgroundWorker. Immediately returns
        /// and leaves it to the DoWork thread to finish.
        /// </summary>
        public void CancelAsync()
        {
            // The flag takes effect only after the file currently being exported completes.
            this.isCancellationPending = true;
        }
        #endregion public functions

        #region public properties

        public string CurrentFilename
        {
            get { return currentFilename; }
            // Assigned from DoWork, so EvtProgressChanged is raised on the worker thread and
            // subscribers must marshal to the UI themselves.
            set
            {
                currentFilename = value;
                OnEvtProgressChanged();
            }
        }

        public int ExportedFiles { get { return exportedFiles; } }
        public int NumberOfFiles { get { return numberOfFiles; } }
        #endregion public properties

        #region events
        public event EventHandler EvtProgressChanged;

        protected virtual void OnEvtProgressChanged()
        {
            EvtProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public event Action<ExportCompletedEventArgs> EvtComplete;

        protected virtual void OnEvtComplete(ExportCompletedEventArgs args)
        {
            EvtComplete?.Invoke(args);
        }
        #endregion events

        #region private functions

        /// <summary>
        /// The DoWork handler for the background worker
        /// Performs the asynchronous export operation
        /// </summary>
        /// <param name="sender">Sender is the background worker</param>
        /// <param name="e"></param>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // One-based so the last file reports 100; with 4 files the reported values are 25, 50,
            // 75 and 100, each sent before that file is exported.
            int fileIndex = 1;
            foreach (var fileInfo in settingsFileInfos)
            {
                int totalNumberOfFiles = settingsFileInfos.Count();
                int progress = (fileIndex * 100) / totalNumberOfFiles;
                worker.ReportProgress(progress, new BackgroundFileExporterProgress(totalNumberOfFiles, fileIndex));
                CurrentFilename = fileInfo.BaseFileName;
                ResultTuple result = viewModel.ExportFile(fileInfo.SettingsFileInfo, worker, exportType);
                // Set after the export returns, so the count already includes the file just
                // handled.
                exportedFiles = fileIndex;
                ++fileIndex;
                if (!result.IsOK())
                {
                    errorMessage += result.Message;
                    errorMessage += "\n";
                }

                // Checked after the file is processed, so its error message is already collected
                // when the loop stops.
                if (isCancellationPending)
                {
                    // Setting Cancel makes RunWorkerCompleted see Cancelled as true.
                    e.Cancel = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Handler for the export completed event
        /// Called by the Background Worker from the frameword
        /// when the export is completed.
        /// </summary>
        /// <param name="sender">Sender is the background worker</param>
        /// <param name="e"></param>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Success requires no cancellation, no exception from DoWork and no per-file error
            // message.
            ExportCompletedEventArgs args = new ExportCompletedEventArgs()
            {
                ExportSuccessful = !e.Cancelled && e.Error == null && errorMessage == string.Empty,
                ExportWasCanceled = e.Cancelled,
                ExportException = e.Error != null
            };

            // Cancellation wins over an exception, which wins over per-file errors; only when all
            // three are absent is success reported.
            if (e.Cancelled)
            {
                args.ExportCompletedMessage = "Export was cancelled\n" + errorMessage;
            }
            else if (e.Error != null)
            {
                // e.Error holds an exception thrown out of DoWork; per-file messages gathered
                // before it are listed first.
                args.ExportCompletedMessage = "The following errors occured during export:\n" + errorMessage + e.Error.Message;
            }
            else if (errorMessage == string.Empty)
            {
                string exportTypeString;
                // Uses the enum member's Description attribute when present, so a member carrying
                // a Description text is shown by that text, otherwise by its member name.
                var attr = exportType.GetType().GetField(exportType.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
                if ((null != attr) && (attr.Length > 0))
                {
                    exportTypeString = attr[0].Description;
                }
                else
                {
                    exportTypeString = exportType.ToString();
                }
                args.ExportCompletedMessage = "Export to " + exportTypeString + " completed successfully";
            }
            else
            {
                args.ExportCompletedMessage = "The following errors occured during export:\n";
                args.ExportCompletedMessage += errorMessage;
            }
            OnEvtComplete(args);
        }

        #endregion Priavte functions

    }
    //helper class
    public class BackgroundFileExporterProgress
    {
        /// <summary>
        /// Progress payload sent with ReportProgress; CurrentNumberOfFiles is the one-based index
        /// of the file about to be exported.
        /// </summary>
        public int TotalNumberOfFiles { get; private set; }
        public int CurrentNumberOfFiles { get; private set; }

        public BackgroundFileExporterProgress(int totalNumberOfFiles, int currentNumberOfFiles)
        {
            this.CurrentNumberOfFiles = currentNumberOfFiles;
            this.TotalNumberOfFiles = totalNumberOfFiles;
        }
    }
}
