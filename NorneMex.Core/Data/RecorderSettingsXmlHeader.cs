using System;
using Branelor.Tools;
using NorneMex.Utilities;
using YAXLib;

namespace NorneMex.Core.Data
{
    /// <summary>
    /// The header of a recorder settings file (element RecorderSettingsHeader): the recording's identity and the program that wrote it.
    /// </summary>
    [YAXSerializeAs("RecorderSettingsHeader")]
    public class RecorderSettingsXmlHeader
    {
        /// <summary>
        /// Identifies the recording the settings belong to.
        /// </summary>
        public Guid Guid { get; set; }

        public DateTime FileDate { get; set; }

        public string CultureName { get; set; }

        public string Description { get; set; }

        public string ProgramName { get; set; }

        public string ProgramVersion { get; set; }

        /// <summary>
        /// The parsed header comes back in the out parameter; the returned ResultTuple is whatever
        /// YaxSerialization.FromXmlString returns.
        /// </summary>
        public static ResultTuple FromXmlString(string xmlString, out RecorderSettingsXmlHeader header)
        {
            return YaxSerialization.FromXmlString(xmlString, out header);
        }
    }
}
