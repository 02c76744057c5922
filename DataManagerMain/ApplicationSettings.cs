/*
 * Loads user settings from an INI file into properties when constructed, and writes selected
 * groups of them back on demand. The constructor creates the INI handler and immediately calls
 * InitIniSettings, which reads every key with a fallback default and builds the HDF5 filter
 * pipeline factory from three export keys. Three save methods each write one section (Config
 * paths, HDF5Export filter state, GUI window geometry) and then call Save on the same handler. The
 * static properties resolve a configuration directory beside the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Branelor.Tools;
using System.Windows;
using BranelorDataTools.HDF5;

namespace DataManagerMain
{
    public class ApplicationSettings
    {
        #region private constants

        /// <summary>
        /// Section names shared by the load and save methods; a key is only read back if both sides
        /// use the same section and key name.
        /// </summary>
        private const string ConfigSection = "Config";
        private const string HDF5ExportSection = "HDF5Export";
        private const string OptionsSection = "Options";
        private const string GuiSection = "GUI";
        private static readonly string ConfigurationFileDirectory = "ConfigFiles";

        #endregion

        /// <summary>
        /// Created once in the constructor and used by the initial load and by all three save
        /// methods.
        /// </summary>
        private readonly IniFileHandler iniFileHandler;

        #region Read-only properties
        
        public static string AssemblyDirectory
        {
            get 
            {
                // Uses the location of the assembly holding this class, not the process working
                // directory.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        public static string ConfigurationFilePath
        {
            get
            { 
                // For example, an assembly directory D gives D\ConfigFiles.
                return Path.Combine(ApplicationSettings.AssemblyDirectory, ApplicationSettings.ConfigurationFileDirectory); 
            }
        }

        #endregion Read-only properties

        #region settable properties

        public string PathToExperimenterDataFiles { get; set; }

        public string PathToUserConfigFiles { get; set; }

        public string InputDataPath { get; set; }

        public string OutputDataPath { get; set; }

        public bool RecursiveFileLoad { get; set; }

        /// <summary>
        /// Only set from the INI in InitIniSettings; SaveGuiToIni writes the loaded value back as
        /// is.
        /// </summary>
        public bool RestoreMainWindow { get; private set; }
        public int WindowHeight { get; set; }
        public int WindowWidth { get; set; }
        public int WindowTop { get; set; }
        public int WindowLeft { get; set; }

        /// <summary>
        /// Must hold a GzipFilter under the GZip type id, because SaveExportSettingsToIni casts the
        /// filter it returns to GzipFilter.
        /// </summary>
        public H5FilterPipelineFactory H5FilterPipelineFactory {get; set;}
        #endregion settable properties

        #region Constructor / Init
        public ApplicationSettings(String userIniFile)
        {
            this.iniFileHandler = new IniFileHandler(userIniFile, false);
            // All properties are populated before the constructor returns, so callers can read
            // them immediately.
            InitIniSettings();
        }
        #endregion Constructor / Init

        #region public functions
        public void SavePathsToIni()
        {
            // Writes only the input and output paths of the Config section.
            iniFileHandler[ApplicationSettings.ConfigSection].SetString("InputDataPath", this.InputDataPath);
            iniFileHandler[ApplicationSettings.ConfigSection].SetString("OutputDataPath", this.OutputDataPath);
            iniFileHandler.Save();
        }

        public void SaveExportSettingsToIni()
        {
            iniFileHandler[ApplicationSettings.HDF5ExportSection].SetBool("GzipFilterSelected", H5FilterPipelineFactory.IsFilterEnabled(H5Filter.TypeId.GZip));
            // The compression level is stored even when the gzip filter is disabled, so it
            // survives being switched off and on.
            iniFileHandler[ApplicationSettings.HDF5ExportSection].SetInt("GzipCompressionLevel", ((GzipFilter)H5FilterPipelineFactory.GetH5Filter(H5Filter.TypeId.GZip)).CompressionLevel);
            iniFileHandler[ApplicationSettings.HDF5ExportSection].SetBool("ShuffleFilterSelected", H5FilterPipelineFactory.IsFilterEnabled(H5Filter.TypeId.Shuffling));
            iniFileHandler.Save();
        }

        public void SaveGuiToIni()
        {
            iniFileHandler[ApplicationSettings.GuiSection].SetBool("RestoreMainWindow", RestoreMainWindow);
            iniFileHandler[ApplicationSettings.GuiSection].SetInt("WindowHeight", WindowHeight);
            iniFileHandler[ApplicationSettings.GuiSection].SetInt("WindowWidth", WindowWidth);
            iniFileHandler[ApplicationSettings.GuiSection].SetInt("WindowTop", WindowTop);
            iniFileHandler[ApplicationSettings.GuiSection].SetInt("WindowLeft", WindowLeft);
            iniFileHandler.Save();
        }
        #endregion public functions

        #region Private functions

        private void InitIniSettings()
        {
            // Each getter supplies the value used when the key is absent, so a fresh INI yields a
            // 1200 by 400 window at 0,0, recursive loading on, and gzip level 5 with shuffling
            // enabled.
            InputDataPath = this.iniFileHandler[ApplicationSettings.ConfigSection].GetString("InputDataPath", String.Empty);
            OutputDataPath = this.iniFileHandler[ApplicationSettings.ConfigSection].GetString("OutputDataPath", String.Empty);
            PathToExperimenterDataFiles = this.iniFileHandler[ApplicationSettings.ConfigSection].GetString("PathToExperimenterDataFiles", String.Empty);
            RecursiveFileLoad = this.iniFileHandler[ApplicationSettings.OptionsSection].GetBool("RecursiveFileLoad", true);
            RestoreMainWindow = this.iniFileHandler[ApplicationSettings.GuiSection].GetBool("RestoreMainWindow", true);
            WindowHeight = this.iniFileHandler[ApplicationSettings.GuiSection].GetInt("WindowHeight", 400);
            WindowWidth = this.iniFileHandler[ApplicationSettings.GuiSection].GetInt("WindowWidth", 1200);
            WindowTop = this.iniFileHandler[ApplicationSettings.GuiSection].GetInt("WindowTop", 0);
            WindowLeft = this.iniFileHandler[ApplicationSettings.GuiSection].GetInt("WindowLeft", 0);
            // The default user config path is a Personal-folder path built from the executing
            // assembly's name.
            PathToUserConfigFiles = this.iniFileHandler[ApplicationSettings.ConfigSection].GetValue<string>("PathToUserConfigFiles", ConfigFileHelper.GetSpecialFolderCompanyProductPath(Environment.SpecialFolder.Personal, Assembly.GetExecutingAssembly().GetName().Name));

            // Read into locals first because the gzip level configures the filter object while the
            // two flags go into the enable map.
            bool b = this.iniFileHandler[ApplicationSettings.HDF5ExportSection].GetBool("GzipFilterSelected", true);
            int i = this.iniFileHandler[ApplicationSettings.HDF5ExportSection].GetInt("GzipCompressionLevel", 5);
            bool s = this.iniFileHandler[ApplicationSettings.HDF5ExportSection].GetBool("ShuffleFilterSelected", true);
            // Both filters are always in the list; the dictionary only marks which are enabled, so
            // a disabled gzip filter still carries its level.
            H5FilterPipelineFactory = new H5FilterPipelineFactory(
                new List<H5Filter> { 
                    new GzipFilter() { CompressionLevel = i }, 
                    new ShufflingFilter()
                }, 
                new Dictionary<H5Filter.TypeId, bool> { { H5Filter.TypeId.GZip, b }, {H5Filter.TypeId.Shuffling, s }
            });
        }

        #endregion Private functions
    }
}
