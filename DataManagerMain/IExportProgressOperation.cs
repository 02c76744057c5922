using System;

namespace DataManagerMain
{
    /// <summary>
    /// An export running in the background, as the export progress dialog shows and cancels it.
    /// </summary>
    public interface IExportProgressOperation
    {
        /// <summary>
        /// The file currently being exported
        /// </summary>
        string CurrentFilename { get; }

        /// <summary>
        /// Number of files done so far
        /// </summary>
        int ExportedFiles { get; }

        /// <summary>
        /// Number of files to export
        /// </summary>
        int NumberOfFiles { get; }

        /// <summary>
        /// Carries no data; handlers read CurrentFilename, ExportedFiles and NumberOfFiles back
        /// from the operation.
        /// </summary>
        event EventHandler EvtProgressChanged;

        /// <summary>
        /// The outcome of the export arrives here, in ExportCompletedEventArgs.
        /// </summary>
        event Action<ExportCompletedEventArgs> EvtComplete;

        void Start();

        void CancelAsync();
    }
}
