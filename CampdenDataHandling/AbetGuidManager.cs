using System;

namespace CampdenDataHandling
{
  /// <summary>
  /// Stream GUIDs of the ABET II markers: one fixed GUID per marker index.
  /// </summary>
  public static class AbetGuidManager
  {
    private static readonly Guid abetBaseGuid = new Guid("7a1c3e52-4b0d-4f6e-9a2b-000000000000");

    public static Guid GetGuidForAbetChannel(int index)
    {
      byte[] bytes = abetBaseGuid.ToByteArray();
      BitConverter.GetBytes(index).CopyTo(bytes, 12);
      return new Guid(bytes);
    }
  }
}
