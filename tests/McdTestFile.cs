using System;
using System.Collections.Generic;
using System.IO;
using Branelor.DataInterface;
using Xunit;

namespace DataManager.Tests
{
    /// <summary>
    /// Writes an .mcd file in the MC_StreamNetLib stand-in's layout (see stubs/MC_StreamNetLib): a 60 electrode MEA
    /// recorded from start to stop; the test adds the rest of the layout and the streams.
    /// </summary>
    internal class McdTestFile
    {
        private readonly List<string> lines = new List<string> { "MC_StreamNetLib .mcd" };

        public McdTestFile(DateTime start, DateTime stop, int totalChannels)
        {
            // Fields go in this order, tab-separated; start and stop are written as DateTime ticks
            // (100 ns units), followed by the total channel count and the 60 electrodes.
            Add("FILE", 1, 1, 0, 1, (4 << 16) | 6, 2 << 16, start.Ticks, stop.Ticks, totalChannels, 60);
            Add("SOURCE", "MC_Card");
            Add("MEA", "MEA 8x8 200/30");
            // One HWID line per electrode, 0 to 59, matching the 60 in the FILE line.
            for (int hwid = 0; hwid < 60; hwid++)
                Add("HWID", hwid, "ElectrodeTrigger", 0);
        }

        /// <summary>
        /// Each call becomes one tab-joined line, so the order of Add calls is the line order of
        /// the file.
        /// </summary>
        public void Add(params object[] fields) => lines.Add(string.Join("\t", fields));

        public string Write(string dir, string name)
        {
            File.WriteAllLines(Path.Combine(dir, name), lines);
            return name;
        }

        /// <summary>
        /// Writes the file and opens it as DataManagerViewModel.ExportFile_Rack does: the reader and the list row.
        /// </summary>
        public (McdFileHandler, SettingsFileInfo) Open(string dir)
        {
            var fileHandler = new McdFileHandler(TestPaths.ConfigFiles);
            // The file name is fixed, so a second Open in the same directory overwrites the first
            // file.
            Assert.True(fileHandler.OpenMcdFile(new ExperimentFileInfo { FileName = Write(dir, "rack.mcd"), FileDirectory = dir }, false, out _).IsOK());
            fileHandler.GetStreamSettings(out StreamSettingsPersistent streamSettings);
            var info = new SettingsFileInfo("mcd", "mcd");
            // The list row is filled from the stream settings, so OpenMcdFile must succeed first.
            streamSettings.MakeSettingsFileInfo(info, false);
            return (fileHandler, info);
        }
    }
}
