namespace NorneMex.Core.Ports
{
  /// <summary>
  /// The action a synchronization message asks for (carried by <see cref="SyncMessageEventArgs"/>)
  /// </summary>
  public enum EnSyncMessageAction
  {
  }
}
