/*
 * Hosts the progress window for an export. The constructor wraps the operation in a view model,
 * which subscribes to the operation's progress and completion events. Only once the window has
 * loaded does it hide the close button and start the operation. The view model closes this window
 * when the export completes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DataManagerMain.ExportProgressDialog
{
    public partial class DlgExportProgress : Window
    {
        private readonly IExportProgressOperation operation;
        private DlgExportProgressViewModel viewModel;

        #region styles
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;

        [DllImport( "user32.dll", SetLastError = true )]
        static extern int GetWindowLong( IntPtr hWnd, int nIndex );

        [DllImport( "user32.dll" )]
        static extern int SetWindowLong( IntPtr hWnd, int nIndex, int dwNewLong );
#endregion

        public DlgExportProgress( Window mainWindow, IExportProgressOperation operation)
        {
            this.operation = operation;

            // Runs before the spinner's DataContext is set, because it creates ProgressSpinnerCtrl
            // from the markup.
            this.InitializeComponent();

            this.viewModel = new DlgExportProgressViewModel( this, operation );
            this.DataContext = this.viewModel;
            this.Owner = mainWindow;
            this.ProgressSpinnerCtrl.DataContext = this.viewModel;
        }

        /// <summary>
        /// Runs an export operation when the dialog window is loaded
        /// </summary>
        private void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            // remove the 'close' button on the window
            IntPtr hwnd = new WindowInteropHelper( this ).Handle;
            // The window handle exists only once the window is loaded. Masking out WS_SYSMENU
            // keeps every other style bit as it was.
            SetWindowLong( hwnd, GWL_STYLE, GetWindowLong( hwnd, GWL_STYLE ) & ~WS_SYSMENU );

            this.viewModel.BranelorSpinnerState = 1;
            
            this.operation.Start();
        }
    }
}
