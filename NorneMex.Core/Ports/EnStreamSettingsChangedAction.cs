namespace NorneMex.Core.Ports
{
  /// <summary>
  /// The action that has changed the stream settings of an out port or a connection
  /// </summary>
  public enum EnStreamSettingsChangedAction
  {
    /// <summary>
    /// TriggerInPort forwards actions outside its own list downstream as SettingsChanged.
    /// </summary>
    SettingsChanged,
    MeaLayoutChanged,
    DacqSettingsChanged,
    ChannelChanged,
    GainsChanged,
    OffsetCorrectionChanged,
    ArrayIndexChanged,
    MeaLayoutChangedStart,
    MeaLayoutChangedFinished,
    ConnectionAdded,
    ConnectionRemoved,
    EventChannelChanged
  }
}
