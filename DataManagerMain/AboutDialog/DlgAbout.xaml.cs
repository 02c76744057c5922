/*
 * Defines the About window, whose markup InitializeComponent loads, and a view model that holds
 * the program name, version and processor architecture as plain settable strings.
 */
using System.Windows;
using DataManagerMain.MVVM;

namespace DataManagerMain.AboutDialog
{
    /// <summary>
    /// Interaction logic for DlgAbout.xaml
    /// </summary>
    public partial class DlgAbout : Window
    {
        public DlgAbout()
        {
            InitializeComponent();
        }
    }

    public class DlgAboutViewModel : ViewModelBase
    {
        public string ProgramName { get; set; }

        public string ProgramVersion { get; set; }

        public string ProcessorArchitecture { get; set; }
    }
}
