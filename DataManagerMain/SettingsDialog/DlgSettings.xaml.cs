/*
 * Backs the settings dialog. The window closes with a true result on OK, and DlgSettingsViewModel
 * lists one view model per HDF5 filter, gzip first and shuffle second. Each filter view model
 * fetches its filter from the shared pipeline factory and reads and writes the enabled state
 * through that factory.
 */
using System;
using System.Windows;
using DataManagerMain.MVVM;
using BranelorDataTools.HDF5;

namespace DataManagerMain.SettingsDialog
{
    /// <summary>
    /// Interaction logic for DlgSettings.xaml
    /// </summary>
    public partial class DlgSettings : Window
    {
        public DlgSettings()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }
    }

    public class DlgSettingsViewModel : ViewModelBase
    {
        private H5FilterViewModel[] h5DataFilter;

        public DlgSettingsViewModel(H5FilterPipelineFactory h5FilterPipelineFactory)
        {
            // The array order fixes the display order: gzip, then shuffle.
            h5DataFilter = new H5FilterViewModel[]{
                new GzipFilterViewModel(h5FilterPipelineFactory),
                new H5FilterViewModel(h5FilterPipelineFactory,H5Filter.TypeId.Shuffle)
            };
        }

        public H5FilterViewModel[] H5DataFilter { get { return h5DataFilter; } }
    }

    public class GzipFilterViewModel : H5FilterViewModel
    {
        private GzipFilter gzipFilter;

        public GzipFilterViewModel(H5FilterPipelineFactory h5FilterPipelineFactory) : base(h5FilterPipelineFactory, H5Filter.TypeId.Gzip)
        {
            // Fetches the same filter as the base constructor, cast to GzipFilter to reach its
            // compression level; the cast throws if the factory returns a different filter type.
            gzipFilter = (GzipFilter)h5FilterPipelineFactory.GetH5Filter(H5Filter.TypeId.Gzip);
        }

        public int CompressionLevel
        {
            get { return gzipFilter.CompressionLevel; }
            set
            {
                // Writes straight into the factory's filter object, then notifies the binding.
                gzipFilter.CompressionLevel = value;
                OnChanged("CompressionLevel");
            }
        }
    }

    public class H5FilterViewModel : ViewModelBase
    {
        private H5FilterPipelineFactory h5FilterPipelineFactory;
        private H5Filter h5Filter;

        public H5FilterViewModel(H5FilterPipelineFactory h5FilterPipelineFactory, H5Filter.TypeId filterType)
        {
            this.h5FilterPipelineFactory = h5FilterPipelineFactory;
            h5Filter = h5FilterPipelineFactory.GetH5Filter(filterType);
        }

        public string Name
        {
            get { return h5Filter.Name; }
        }

        public string Category
        {
            get { return h5Filter.ProfileName; }
        }
        public string Description
        {
            get { return h5Filter.Description; }
        }

        public bool CanBeEnabled
        {
            // Read from the factory on every get rather than cached.
            get { return h5FilterPipelineFactory.CanEnableFilter(h5Filter.Type); }
        }

        public bool Enabled
        {
            get
            {
                return h5FilterPipelineFactory.IsFilterEnabled(h5Filter.Type);
            }
            set
            {
                // Routes to EnableFilter or DisableFilter. CanBeEnabled is raised as well, because
                // the factory may answer differently after the change.
                if (value)
                    h5FilterPipelineFactory.EnableFilter(h5Filter.Type);
                else
                    h5FilterPipelineFactory.DisableFilter(h5Filter.Type);

                OnChanged("Enabled");
                OnChanged("CanBeEnabled");
            }
        }
    }
}
