namespace NorneMex.Core.Ports
{
  /// <summary>
  /// The number of connections a port allows
  /// </summary>
  public enum EnPortMultiplicity
  {
    /// <summary>Not initialized: no connection allowed</summary>
    Unknown,
    /// <summary>One connection</summary>
    Single,
    /// <summary>Any number of connections</summary>
    Multiple,
    /// <summary>An in port that takes timestamps and segments at the same time</summary>
    Dual
  }
}
