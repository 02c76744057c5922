/*
 * Scans one directory for XML layout files and keeps those that report themselves compatible with
 * a given device. For each file it reads the custom info first, and loads the full layout only
 * when that read succeeds and reports compatibility. Each accepted layout gets usage Release plus
 * the adapter type, connector name and channel count from that info. The directory must be set
 * before loading, and DataSourceMeaConfiguration.AddCustomLayouts does this before inserting the
 * results into its registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Branelor.DeviceTools;
using Branelor.Tools;
using static Branelor.MeaConfigurations.DataSourceMeaConfiguration;

namespace Branelor.MeaConfigurations
{
    public class CustomLayouts
    {
        /// <summary>
        /// Directory read by LoadFilesForDevice; while it is null, loading fails with an empty
        /// list.
        /// </summary>
        private string _fileDirectory;

        public void SetCustomFileDirectory(string dir)
        {
            _fileDirectory = dir;
        }

        public (ResultTuple resultTuple, List<(MeaLayout meaLayout, (DeviceID.EnAdapterType adapterType, string electrodeType, int numberChannels, EnLayoutUsage usage))>) LoadFilesForDevice(DeviceID deviceID)
        {
            List<(MeaLayout meaLayout, (DeviceID.EnAdapterType adapterType, string electrodeType, int numberChannels, EnLayoutUsage usage))> list = new List<(MeaLayout meaLayout, (DeviceID.EnAdapterType adapterType, string electrodeType, int numberChannels, EnLayoutUsage usage))>();

            string fileDirectory = _fileDirectory;
            // Both loops run at most once, and their breaks act as exits from a single pass rather
            // than as repetition.
            while (fileDirectory != null)
            {
                DirectoryInfo di = new DirectoryInfo(_fileDirectory);
                
                bool dirExists = di.Exists;
                while (dirExists)
                {
                    FileInfo[] files = null;
                    try
                    {
                        files = di.GetFiles("*.xml");
                    }
                    catch (UnauthorizedAccessException)
                    { }

                    // An access-denied directory ends the scan with an empty list, so the call
                    // returns the failure result.
                    if (files == null)
                    {
                        break;
                    }

                    foreach (var file in files)
                    {
                        MeaLayout layout = new MeaLayout();
                        try
                        {
                            var customInfo = layout.LoadCustomInfo(file.FullName);
                            if (customInfo.Item2.IsOK())
                            {
                                if (customInfo.Item1.IsCompatible(deviceID))
                                {
                                    var tup = layout.Load(file.FullName);
                                    if (tup.IsOK())
                                    {
                                        list.Add((layout, (customInfo.Item1.AdapterType, customInfo.Item1.ConnectorName,
                                            customInfo.Item1.ConnectorNumberOfChannels, EnLayoutUsage.Release)));
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A file that throws is skipped, so one unreadable file does not stop
                            // the others from loading.
                            continue;
                        }
                    }

                    break;

                }

                // Success needs at least one loaded layout, so an existing directory with no
                // usable files still reports failure.
                if (list.Count > 0)
                {
                    return (ResultTuple.CreateOkTuple(), list);
                }
                break;
            }
            
            return (ResultTuple.CreateFailTuple("no files loaded"), list);

        }
    }
}
