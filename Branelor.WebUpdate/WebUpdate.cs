using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Branelor.WebUpdate.Dialog;

namespace Branelor.WebUpdate
{
    /// <summary>
    /// Asks the update server for the newest version of a product and, if wanted, lets the user download it.
    /// The server answers GET &lt;ServerAddress&gt;/&lt;product&gt; with {"Version": "...", "DownloadUrl": "..."}.
    /// </summary>
    public class WebUpdate
    {
        private const uint MB_OK = 0x0, MB_YESNO = 0x4, MB_ICONINFORMATION = 0x40;
        private const int IDYES = 6;

        private static readonly HttpClient httpClient = new HttpClient();

        private readonly WebUpdateSettings settings;
        private readonly Version currentVersion;
        private readonly bool reportNoUpdate;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        /// <param name="settings">product, server and dialog style</param>
        /// <param name="currentVersion">the installed version</param>
        /// <param name="reportNoUpdate">the dialog also tells when there is no newer version</param>
        public WebUpdate(WebUpdateSettings settings, string currentVersion, bool reportNoUpdate)
        {
            this.settings = settings;
            this.currentVersion = Version.Parse(currentVersion);
            this.reportNoUpdate = reportNoUpdate;
        }

        /// <summary>
        /// Raised when the update has been downloaded.
        /// </summary>
        public event EventHandler<FileDownloadFinishedEventArgs> EvtDownloadFinished;

        /// <summary>
        /// Asks the update server for the newest version.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate()
        {
            string url = settings.ServerAddress.TrimEnd('/') + "/" + Uri.EscapeDataString(settings.Product);
            var newest = JsonSerializer.Deserialize<VersionInfo>(await httpClient.GetStringAsync(url));
            return new UpdateInfo(currentVersion, newest);
        }

        /// <summary>
        /// Checks for an update and asks the user (Windows message box) whether to download it;
        /// the download, only from the update server's own address, goes to the temp folder and raises EvtDownloadFinished.
        /// </summary>
        /// <param name="owner">the owner window (unused)</param>
        public async Task ShowDialogAndCheck(object owner)
        {
            UpdateInfo updateInfo = await CheckForUpdate();
            if (settings.DialogStyle == WebUpdateSettings.enDialogStyle.NONE)
                return;

            if (!updateInfo.HasNewerVersion())
            {
                if (reportNoUpdate)
                    MessageBox(IntPtr.Zero, "Version " + currentVersion + " is up to date.", settings.Product, MB_OK | MB_ICONINFORMATION);
                return;
            }

            string question = string.Format("Version {0} is available (installed: {1}).\nDownload it now?", updateInfo.NewestVersion.Version, currentVersion);
            if (MessageBox(IntPtr.Zero, question, settings.Product, MB_YESNO | MB_ICONINFORMATION) != IDYES)
                return;

            var downloadUri = new Uri(updateInfo.NewestVersion.DownloadUrl);
            if (!new Uri(settings.ServerAddress).IsBaseOf(downloadUri))
                throw new InvalidDataException("The update server offers the download from another address: " + downloadUri);
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(downloadUri.LocalPath));
            File.WriteAllBytes(fileName, await httpClient.GetByteArrayAsync(downloadUri));
            EvtDownloadFinished?.Invoke(this, new FileDownloadFinishedEventArgs(fileName));
        }
    }
}
