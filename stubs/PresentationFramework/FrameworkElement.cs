// Stand-in for WPF's PresentationFramework assembly (Windows only) on other systems: only the type NorneMex.Core's
// InstrumentBase names for an instrument's UI. The assembly keeps WPF's name, so on Windows the real WPF type binds.
namespace System.Windows
{
    public class FrameworkElement
    {
    }
}
