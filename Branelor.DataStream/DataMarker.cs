using System;

namespace Branelor.DataStream
{
    /// <summary>
    /// Single training data marker.
    /// </summary>
    public class DataMarker
    {
        /// <summary>
        /// ID of marker, i.e. the i'th marker added in this recording.
        /// </summary>
        public int MarkerID { get; private set; }

        /// <summary>
        /// The Timestamp is the microseconds after the recording started.
        /// </summary>
        public long TimeStamp { get; private set; }

        /// <summary>
        /// Source itself is not used any longer. 
        /// Corresponding command is in label as string.
        /// </summary>
        public EnMarkerSource Source { get; private set; }

        /// <summary>
        /// Type of this marker.
        /// </summary>
        public EnMarkerType Type { get; set; }

        /// <summary>
        /// The label of this data marker.
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataMarker"/> class.
        /// </summary>
        /// <param name="id">Identifier of this marker (0..count of markers) in this stream</param>
        /// <param name="timeStamp">Timestamp in microseconds after this recording started</param>
        /// <param name="source">Source itself is not used any longer.</param>
        /// <param name="type">Type the type of this marker</param>
        /// <param name="label">String label of this marker</param>
        public DataMarker(int id, long timeStamp, EnMarkerSource source, EnMarkerType type, string label)
        {
            // Markers are numbered in the order they are added, starting at 0.
            MarkerID = id;
            TimeStamp = timeStamp;
            // Kept only for completeness. The command it stood for is carried in Label.
            Source = source;
            // Type is the only property with a public setter, so it may change after construction.
            // All other values stay fixed.
            Type = type;
            Label = label;
        }
    }
}
