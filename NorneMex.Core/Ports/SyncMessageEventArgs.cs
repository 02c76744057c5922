using System;

using NorneMex.Core.Streams;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Arguments delegate method for sync message related Events
  /// </summary>
  public class SyncMessageEventArgs : EventArgs
  {
    /// <summary>
    /// Only the source port and action are set here. MessageName and Filename stay null, and
    /// TimeRelative and TimeCode stay 0, until a caller assigns them through their public setters.
    /// </summary>
    public SyncMessageEventArgs(SyncPort sourcePort, EnSyncMessageAction syncMessageAction)
    {
      SourcePort = sourcePort;
      SyncMessageAction = syncMessageAction;
    }

    /// <summary>
    /// The source synchronization port
    /// </summary>
    public SyncPort SourcePort { get; set; }

    /// <summary>
    /// The synchronization message action
    /// </summary>
    public EnSyncMessageAction SyncMessageAction { get; set; }

    /// <summary>
    /// Name of the incoming synchronization message
    /// </summary>
    public string MessageName { get; set; }

    /// <summary>
    /// The filename of the synchronization message
    /// </summary>
    public string Filename { get; set; }

    /// <summary>
    /// The relative timestamp of the synchronization message (stopwatch time in µs)
    /// </summary>
    public Int64 TimeRelative { get; set; }

    /// <summary>
    /// The instrument time code of the synchronization message
    /// </summary>
    public Int32 TimeCode { get; set; }
  }
}
