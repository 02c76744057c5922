/*
 * Holds the bindable state of the merge progress window and updates it from the operation's
 * events. The constructor subscribes to progress and completion and seeds the "1 /n" fraction when
 * there are several files. Progress events refresh the file name and fraction. Cancel and
 * completion both set the spinner state to 0. On completion the result message is shown over the
 * dialog before it is closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DataManagerMain.MVVM;

namespace DataManagerMain.MergeProgressDialog
{
    /// <summary>
    /// View Model of the MergeProgress dialog
    /// </summary>
    public class DlgMergeProgressViewModel : ViewModelBase
    {
        readonly DlgMergeProgress dlgMerge;
        readonly IMergeProgressOperation operation;

        string currentFilename;
        /// <summary>
        /// Becomes 1 when the merge starts, and 0 on cancel or completion.
        /// </summary>
        int branelorSpinnerState;
        string currentFractionString;

        /// <summary>
        /// The spinner state
        /// </summary>
        public int BranelorSpinnerState
        {
            get => branelorSpinnerState;
            set
            {
                branelorSpinnerState = value;
                this.OnChanged( );
            }
        }

        /// <summary>
        /// Actions command
        /// </summary>
        public ICommand CmdCancel { get; set; }

        /// <summary>
        /// The file currently being merged
        /// </summary>
        public string CurrentFilename 
        {
            // Null stays null. Each underscore is doubled, which WPF access-key parsing renders as
            // one literal underscore, so "a_b" becomes "a__b".
            get => this.currentFilename?.Replace( "_", "__" );
            set
            {
                this.currentFilename = value;
                this.OnChanged( );
            }
        }

        /// <summary>
        /// The current progress x/n
        /// </summary>
        public string CurrentFractionString
        {
            get
            {
                // An empty fraction reads ":", and a stored "3/4" reads "(3/4):".
                return ( String.IsNullOrEmpty( this.currentFractionString ) ) ? ":" : "(" + this.currentFractionString + "):";
            }
            set
            {
                this.currentFractionString = value;
                this.OnChanged( );
            }
        }
        /// <summary>
        /// Default c'tor
        /// </summary>
        public DlgMergeProgressViewModel( )
        {
            this.BranelorSpinnerState = 1;
        }

        public DlgMergeProgressViewModel( DlgMergeProgress dlg, IMergeProgressOperation operation )
        {
            this.dlgMerge = dlg;
            this.operation = operation;
            this.operation.EvtProgressChanged += this.OnProgressChanged;
            this.operation.EvtComplete += this.OnCompleted;

            this.CmdCancel = new ActionCommand( this.OnCancel, this.CanCancel );

            // With 4 files this stores "1 /4". With 0 or 1 file it stays empty.
            this.CurrentFractionString = ( this.operation.NumberOfFiles > 1 ) ? "1 /" + this.operation.NumberOfFiles.ToString() : "";
        }

        private bool CanCancel( object p )
        {
            // Always true, so cancelling is always allowed.
            return true;
        }

        private void OnCancel( object obj )
        {
            this.BranelorSpinnerState = 0;
            this.operation.CancelAsync( );
        }

        private void OnCompleted( MergeCompletedEventArgs mecea )
        {
            this.BranelorSpinnerState = 0;

            // Blocks until the message is dismissed, so the dialog closes only afterwards.
            MessageBox.Show( this.dlgMerge, mecea.MergeCompletedMessage );

            this.dlgMerge.Close( );
        }

        void OnProgressChanged( object sender, EventArgs e )
        {
            this.CurrentFilename = this.operation.CurrentFilename;
            // With ExportedFiles 2 and 4 files, this gives "3/4". Single-file merges keep the
            // empty fraction.
            if( this.operation.NumberOfFiles > 1 )
                this.CurrentFractionString = ( this.operation.ExportedFiles + 1 ).ToString( ) + "/" + this.operation.NumberOfFiles.ToString( );
        }
    }
}
