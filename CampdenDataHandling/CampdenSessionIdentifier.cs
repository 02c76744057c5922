using System;
using System.Globalization;

namespace CampdenDataHandling
{
  /// <summary>
  /// Identifies an ABET II session: the first line of its event file, "ABET II,&lt;GUID&gt;,&lt;length in µs&gt;".
  /// </summary>
  public class CampdenSessionIdentifier
  {
    private const string Marker = "ABET II";

    public CampdenSessionIdentifier(Guid guid, long duration)
    {
      Guid = guid;
      Duration = duration;
    }

    /// <summary>
    /// GUID of the recording made during the session.
    /// </summary>
    public Guid Guid { get; }

    /// <summary>
    /// Time between the session's start and stop triggers on the ABET II clock (µs).
    /// </summary>
    public long Duration { get; }

    public static bool TryParse(string line, out CampdenSessionIdentifier sessionId)
    {
      sessionId = null;
      string[] fields = line?.Split(',');
      if (fields == null || fields.Length != 3 || fields[0] != Marker || !Guid.TryParse(fields[1], out Guid guid)
          || !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long duration))
      {
        return false;
      }
      sessionId = new CampdenSessionIdentifier(guid, duration);
      return true;
    }
  }
}
