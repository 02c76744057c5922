using System;

namespace DataManagerMain
{
    /// <summary>
    /// A merge running in the background, as the merge progress dialog shows and cancels it.
    /// </summary>
    public interface IMergeProgressOperation
    {
        /// <summary>
        /// The file currently being merged
        /// </summary>
        string CurrentFilename { get; }

        /// <summary>
        /// Number of files done so far
        /// </summary>
        int ExportedFiles { get; }

        /// <summary>
        /// Number of files to merge
        /// </summary>
        int NumberOfFiles { get; }

        /// <summary>
        /// Carries no data; the merge dialog reads CurrentFilename and ExportedFiles back from the
        /// operation when it fires.
        /// </summary>
        event EventHandler EvtProgressChanged;

        event Action<MergeCompletedEventArgs> EvtComplete;

        void Start();

        /// <summary>
        /// The merge dialog stops its spinner on cancel but closes only when EvtComplete is raised.
        /// </summary>
        void CancelAsync();
    }
}
