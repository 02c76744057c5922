using System;

using NorneMex.Core.Streams;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Class returning progress information
  /// </summary>
  public class ProgressEventArgs : EventArgs
  {
    #region Properties

    /// <summary>
    /// The timestamps covered by the current progress in microseconds
    /// </summary>
    public Int64 TimestampTo { get; private set; }

    /// <summary>
    /// The stream ID that triggerd the event
    /// </summary>
    public StreamID StreamID { get; private set; }

    /// <summary>
    /// Indicates, whether this is the last progress notification
    /// </summary>
    public bool LastProgress { get; private set; }

    #endregion Properties


    #region Methods

    /// <summary>
    /// LastProgress is only assigned here, to false. Its setter is private, so every instance
    /// reports false.
    /// </summary>
    public ProgressEventArgs(Int64 tsTo, StreamID streamID)
    {
      TimestampTo = tsTo;
      StreamID = streamID;
      LastProgress = false;
    }

    #endregion Methods
  }
}
