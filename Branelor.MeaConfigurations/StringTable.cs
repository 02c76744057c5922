using System.Collections.Generic;

namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// The strings of the MEA configurations by their id: electrode type names and XML tags of the layout files.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The ids are sparse and fixed. Callers look strings up by id, so a key must not be
        /// renumbered or reused for other text.
        /// </summary>
        private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 21519, "RecordingStimulation" },
            { 21528, "RecordingReference" },
            { 21537, "Unknown" },
            { 21542, "Ref" },
            { 21551, "Recording" },
            { 21557, "Reference" },
            { 21563, "Stimulation" },
            { 21568, "ID" },
            { 21583, "ArrayIndex" },
            { 21643, "0" },
            { 21665, "PosX" },
            { 21671, "Group" },
            { 21674, "PosY" },
            { 21680, "Diameter" },
            { 21687, "PosZ" },
            { 21689, "Type" },
            { 21702, "Column" },
            { 21716, "Row" },
            { 21744, "Electrode" },
            { 21751, "Void" },
            { 22091, "Name" },
        };

        /// <summary>
        /// Gets the string with the given id.
        /// </summary>
        public static string GetString(int id)
        {
            // Throws KeyNotFoundException for an id that isn't listed; there is no fallback text.
            return strings[id];
        }
    }
}
