/*
 * Uses the entry assembly's simple name as the product name. Path.GetFileName keeps only the part
 * after the last directory separator.
 */
using System.IO;
using System.Reflection;

namespace DataManagerMain
{
    public static class GeneralTools
    {
        public static string GetProductName()
        {
            return Path.GetFileName(Assembly.GetEntryAssembly()
                                                   .GetName()
                                                   .Name);
        }
    }
}
