using System;

namespace Branelor.DataInterface
{
    /// <summary>
    /// Contains the experiment description with file name and a date when experiment was recorded.
    /// </summary>
    public class ExperimentFileInfo
    {
        /// <summary>
        /// Experiment filename without the experiment path
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Short user defined experiment description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Date when the experiment was recorded
        /// </summary>
        public DateTime FileDate { get; set; }

        /// <summary>
        /// Directory where the experiment file is located
        /// </summary>
        public string FileDirectory { get; set; }
    }
}
