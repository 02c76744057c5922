using System;

namespace Branelor.WebUpdate.Dialog
{
    public class FileDownloadFinishedEventArgs : EventArgs
    {
        public FileDownloadFinishedEventArgs(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// The downloaded file (full path).
        /// </summary>
        public string FileName { get; private set; }
    }
}
