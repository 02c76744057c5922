using System;

using NorneMex.Core.Streams;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Event argument delegate method for stream settings changing notifications
  /// </summary>
  public class StreamSettingsChangedEventArgs : EventArgs
  {
    /// <summary>
    /// Gets and sets stream settings
    /// </summary>
    public StreamSettings StreamSettings { get; private set; }

    /// <summary>
    /// Gets and sets the action that has caused the stream settings change
    /// </summary>
    public EnStreamSettingsChangedAction ChangedAction { get; private set; }

    /// <summary>
    /// The constructor
    /// </summary>
    /// <param name="settings">The stream settings that have been changed</param>
    /// <param name="sourcePort">The port from which the settings have been sent</param>
    /// <param name="changedAction">The action that has been performed to change the settings</param>
    public StreamSettingsChangedEventArgs(StreamSettings settings, DataOutPort sourcePort, EnStreamSettingsChangedAction changedAction)
    {
      // Settings and action are fixed after construction; SourcePort and ChannelChangedActionInfo
      // stay settable.
      StreamSettings = settings;
      ChangedAction = changedAction;
      SourcePort = sourcePort;
    }

    /// <summary>
    /// The changed chanel information for when the setteings have been changed by removing a onlineChannel
    /// </summary>
    public ChannelChangedActionInfo ChannelChangedActionInfo { get; set; }

    /// <summary>
    /// The port which the stream settings have been sent from
    /// </summary>
    public DataOutPort SourcePort { get; set; }

    public string ToDebugString()
    {
      // Reads StreamSettings and SourcePort.ID, so both must be set before calling this.
      return string.Format("Streamsettings: {0}, source port: {1}",
        StreamSettings.ToDebugString(), SourcePort.ID.ToDebugString());
    }
  }
}
