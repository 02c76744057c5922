/*
 * Chooses the data template for each filter entry in the settings dialog by its view model type.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataManagerMain.SettingsDialog
{
    public class H5FilterTemplateSelector : DataTemplateSelector
    {

        public DataTemplate H5FilterTemplate { get; set; }
        public DataTemplate GzipDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Gzip is tested first because GzipFilterViewModel derives from H5FilterViewModel and
            // would otherwise get the plain template; other items get null.
            if (item is GzipFilterViewModel)
                return GzipDataTemplate;

            if (item is H5FilterViewModel)
                return H5FilterTemplate;

            return null;
        }
    }
}
