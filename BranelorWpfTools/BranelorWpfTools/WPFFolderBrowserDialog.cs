using Microsoft.Win32;

namespace BranelorWpfFolderBrowser
{
    /// <summary>
    /// Dialog to choose a folder, over the folder dialog of WPF.
    /// </summary>
    public class WPFFolderBrowserDialog
    {
        /// <summary>
        /// The folder the dialog opens in.
        /// </summary>
        public string InitialDirectory { get; set; }

        /// <summary>
        /// The title of the dialog window.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The chosen folder (full path).
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Shows the dialog modally.
        /// </summary>
        /// <returns>true if a folder was chosen</returns>
        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog { InitialDirectory = InitialDirectory, Title = Title };
            bool? result = dialog.ShowDialog();
            if (result == true)
                FileName = dialog.FolderName;
            return result;
        }
    }
}
