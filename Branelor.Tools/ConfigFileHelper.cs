/*
 * Builds the path of a product's ini file inside a per-user special folder, under a fixed company
 * folder and then the product folder; the caller gives the ini file name and the product once, in
 * the constructor, and may ask for the folder to be created.
 */
using System;
using System.IO;

namespace Branelor.Tools
{
    /// <summary>
    /// Locates a product's configuration (ini) file below the user's folders: &lt;folder&gt;/&lt;company&gt;/&lt;product&gt;.
    /// </summary>
    public class ConfigFileHelper
    {
        private const string CompanyName = "Branelor";

        private readonly string iniFileName;
        private readonly string productName;

        public ConfigFileHelper(string iniFileName, string productName)
        {
            this.iniFileName = iniFileName;
            this.productName = productName;
        }

        public string GetUserAppDataIniFileName(bool createDirectory)
        {
            string path = GetSpecialFolderCompanyProductPath(Environment.SpecialFolder.ApplicationData, productName);
            if (createDirectory)
            {
                // Creates every missing level of the path and does nothing if the folder already
                // exists.
                Directory.CreateDirectory(path);
            }
            return Path.Combine(path, iniFileName);
        }

        public static string GetSpecialFolderCompanyProductPath(Environment.SpecialFolder specialFolder, string productName)
            => Path.Combine(Environment.GetFolderPath(specialFolder), CompanyName, productName);
    }
}
