using System.Windows;

namespace DataManagerMain
{
    public partial class App : Application
    {
    }
}
