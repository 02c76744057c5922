using System;
using System.Linq;

namespace Branelor.DataStream
{
    /// <summary>
    /// Provides access to meta and average data.
    /// </summary>
    /// <typeparam name="T">Sample value data type.</typeparam>
    public class DataAverage<T> where T : struct
    {
        /// <summary>
        /// Index of the owning data segment.
        /// </summary>
        public Int32 SegmentID { get; private set; }

        /// <summary>
        /// Time in µs, where this average data portion starts. This excludes 
        /// the data taken at this time in the sum and in the sum of squares.
        /// </summary>
        public Int64 From { get; private set; }

        /// <summary>
        /// Time in µs, where this average data portion ends. This includes
        /// the data taken at this time.
        /// </summary>
        public Int64 To { get; private set; }

        /// <summary>
        /// Returns true, if this is the last segment-entry released for this activation,
        /// especially if switched to unactive. As a result, the owning segment is not available
        /// anymore.
        /// </summary>
        public Boolean Last { get; private set; }

        /// <summary>
        /// Gets the mean (average) data, where the length is the number of channels in this data packet.
        /// </summary>
        public T[] Mean { get; private set; }

        /// <summary>
        /// Gets the standard deviation data, where the length is the number of channels in this data packet.
        /// </summary>
        public T[] StdDev { get; private set; }

        /// <summary>
        /// Gets the number of values averaged in the given time segment.
        /// </summary>
        public Int32 Samples { get; private set; }

        /// <summary>
        /// Sentinel values: -1 marks an unset segment, time range and sample count, and the arrays
        /// stay null; Last stays false.
        /// </summary>
        public DataAverage()
        {
            SegmentID = -1;
            From = -1;
            To = -1;
            Mean = null;
            StdDev = null;
            Samples = -1;
        }

        /// <summary>
        /// Constructor creating a new Segment-Data object.
        /// Segment data belongs to a specific segment id, but contains all channels belonging
        /// to that segment.
        /// 
        /// This instance is being created from internal code only and should not be instantiated
        /// by classes elsewhere.
        /// </summary>
        /// <param name="segmentID">Index of the owning data segment.</param>
        /// <param name="from">Start time of the data packet in microseconds.</param>
        /// <param name="to">End time of the data packet in microseconds.</param>
        /// <param name="last">Returns true, if this is the last segement-entry released for this 
        /// segment id, especially if the owning segment was switched to unactive.</param>
        /// <param name="mean">Mean (average) value data, where the length is the number of channels in this data packet.</param>
        /// <param name="stddev">Standard deviation value data, where the length is the number of channels in this data packet.</param>
        /// <param name="samples">Number of averaged samples in mean/variance.</param>
        public DataAverage(Int32 segmentID, Int64 from, Int64 to, Boolean last, T[] mean, T[] stddev, Int32 samples)
        {
            // The arrays are stored as given, not copied, so later writes by the caller show
            // through Mean and StdDev.
            SegmentID = segmentID;
            From = from;
            To = to;
            Last = last;
            Mean = mean;
            StdDev = stddev;
            Samples = samples;
        }

        /// <summary>
        /// One-way switch: nothing in this class sets Last back to false.
        /// </summary>
        public void SetLast()
        {
            Last = true;
        }
    }
}
