// The namespaces BranelorWpfTools and BranelorWpfTools.UI, which the DataManager's main window imports;
// the tools it uses from this library are in BranelorWpfFolderBrowser and BranelorWpfSpinningBranelorLogo.
namespace BranelorWpfTools
{
    internal static class NamespaceInfo
    {
    }
}

namespace BranelorWpfTools.UI
{
    internal static class NamespaceInfo
    {
    }
}
