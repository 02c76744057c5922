namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Marks a port that receives data streams
  /// </summary>
  public interface IDataInPort
  {
  }

  /// <summary>
  /// Marks a port that sends a data stream
  /// </summary>
  public interface IDataOutPort
  {
  }
}
