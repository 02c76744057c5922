namespace Branelor.DataInterface
{
  /// <summary>
  /// Entry of DataFileInfo.ReRecordingInfos, read with the data file info; its content is used nowhere here.
  /// </summary>
  public class ReRecordingInfo
  {
  }
}
