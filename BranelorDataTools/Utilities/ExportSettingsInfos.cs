using System;
using System.Collections.Generic;

namespace BranelorDataTools.Utilities
{
    /// <summary>
    /// The streams of one file that are selected for export, by stream guid.
    /// </summary>
    public class ExportSettingsInfos
    {
        private readonly Dictionary<Guid, ExportSettingsInfo> infos = new Dictionary<Guid, ExportSettingsInfo>();

        public void AddExportSettingsInfo(ExportSettingsInfo info)
        {
            infos[info.StreamGuid] = info;
        }

        public bool IsSelected(Guid streamGuid)
        {
            return infos.ContainsKey(streamGuid);
        }

        public ExportSettingsInfo GetExportSettingsInfo(Guid streamGuid)
        {
            return infos.TryGetValue(streamGuid, out var info) ? info : null;
        }
    }
}
