using System;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Class describing an explorer's x axis
  /// </summary>
  public class ExplorerXAxisPositionEventArgs : EventArgs
  {
    /// <summary>
    /// Gets the x axis positional offset
    /// </summary>
    public Int64 Offset { get; }

    /// <summary>
    /// Gets the x axis range
    /// </summary>
    public Int64 Range { get; }

    /// <summary>
    /// Gets the x axis when there is also a recording bar that has its own independent offset
    /// </summary>
    public Int64? RecordingOffset { get; }

    /// <summary>
    /// Gets the recording bar duration when there is also a recording bar that has its own independent duration
    /// </summary>
    public Int64? RecordingDuration { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="offset">The offset</param>
    /// <param name="range">The range</param>
    public ExplorerXAxisPositionEventArgs(Int64 offset, Int64 range)
    {
      // This constructor leaves RecordingOffset and RecordingDuration null. Subscribers tell from
      // HasValue whether a recording bar exists.
      this.Offset = offset;
      this.Range = range;
    }

    /// <summary>
    /// Constructor when there is also a recording bar
    /// </summary>
    /// <param name="offset">The offset</param>
    /// <param name="range">The range</param>
    /// <param name="recordingOffset">The recording bar offset</param>
    /// <param name="recordingDuration">The recording bar range</param>
    public ExplorerXAxisPositionEventArgs(Int64 offset, Int64 range, Int64 recordingOffset, Int64 recordingDuration) : this(offset, range)
    {
      // Chains to the two-argument constructor first, so Offset and Range are set the same way.
      // Both recording values are non-null only through this constructor.
      this.RecordingOffset = recordingOffset;
      this.RecordingDuration = recordingDuration;
    }
  }
}
