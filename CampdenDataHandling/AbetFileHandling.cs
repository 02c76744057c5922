using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Branelor.Tools;

namespace CampdenDataHandling
{
  /// <summary>
  /// Reads the event files of a Campden ABET II behavioural chamber session. Such a file is a plain CSV:
  /// <code>
  /// ABET II,&lt;session GUID&gt;,&lt;session length in µs&gt;
  /// Name,Time,Duration
  /// Lever Press,1500000,200000
  /// </code>
  /// The first line identifies the session: its GUID is the GUID of the recording (.msrs) made during the
  /// session, its length is the time between the session's start and stop triggers on the ABET II clock.
  /// Then one row per event: event name, time from the session start and duration, both in µs.
  /// The event names, in the order of their first appearance, are the markers (one event stream each).
  /// </summary>
  public class AbetFileHandling
  {
    public static readonly string AbetFileExtension = "csv";

    private readonly CampdenSessionIdentifier sessionId;
    private readonly List<string> eventNames = new List<string>();
    private readonly List<Tuple<string, long, long>> events = new List<Tuple<string, long, long>>();
    private long correctionDuration;

    public AbetFileHandling(string abetFilePath)
    {
      string[] lines = File.ReadAllLines(abetFilePath);
      if (!CampdenSessionIdentifier.TryParse(lines.FirstOrDefault(), out sessionId))
      {
        throw new FormatException("Not an ABET II event file: " + abetFilePath);
      }

      foreach (string line in lines.Skip(2).Where(l => l.Trim().Length > 0))
      {
        string[] fields = line.Split(',');
        events.Add(Tuple.Create(fields[0], long.Parse(fields[1], CultureInfo.InvariantCulture), long.Parse(fields[2], CultureInfo.InvariantCulture)));
        if (!eventNames.Contains(fields[0]))
        {
          eventNames.Add(fields[0]);
        }
      }
    }

    /// <summary>
    /// The event names (markers) of the file; a name's index is its marker index.
    /// </summary>
    public List<string> GetCampdenEventNames()
    {
      return new List<string>(eventNames);
    }

    /// <summary>
    /// Sets the time between the session's start and stop triggers as the recorder measured it (µs).
    /// </summary>
    public void SetCorrectionDuration(long duration)
    {
      correctionDuration = duration;
    }

    /// <summary>
    /// All events of a marker as (time stamp, duration) in µs. With <paramref name="shift"/> the time stamps
    /// are moved from the ABET II clock to the recorder's clock: stretched by the recorder's trigger distance
    /// (SetCorrectionDuration) over the session length.
    /// </summary>
    public List<Tuple<long, long>> GetAllEventsForMarkerIndex(int markerIndex, bool shift)
    {
      string name = eventNames[markerIndex];
      return events.Where(e => e.Item1 == name)
        .Select(e => Tuple.Create(shift ? (long)((decimal)e.Item2 * correctionDuration / sessionId.Duration) : e.Item2, e.Item3))
        .ToList();
    }

    /// <summary>
    /// Lists the ABET II event files in a folder.
    /// </summary>
    /// <returns>OK tuple or fail tuple with the error, and the paths of the files found</returns>
    public static (ResultTuple, List<string>) ListAbetFiles(string directory)
    {
      var files = new List<string>();
      try
      {
        foreach (string file in Directory.GetFiles(directory, "*." + AbetFileExtension))
        {
          if (CampdenSessionIdentifier.TryParse(File.ReadLines(file).FirstOrDefault(), out _))
          {
            files.Add(file);
          }
        }
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
      {
        return (ResultTuple.CreateFailTuple(ex.Message), files);
      }
      return (ResultTuple.CreateOkTuple(), files);
    }

    /// <summary>
    /// Finds the ABET II file of the session that the recording with the given GUID belongs to.
    /// </summary>
    /// <param name="abetFiles">paths of ABET II files (ListAbetFiles)</param>
    /// <param name="recordingGuid">GUID of the recording (.msrs)</param>
    /// <param name="abetFileName">the file found, or null</param>
    /// <param name="sessionId">the session of the file found, or null</param>
    /// <param name="fullPath">true: abetFileName is the full path, else the file name only</param>
    /// <returns>true if a file was found</returns>
    public static bool IsCorrespondingAbetFile(List<string> abetFiles, Guid recordingGuid, out string abetFileName,
      out CampdenSessionIdentifier sessionId, bool fullPath)
    {
      foreach (string file in abetFiles)
      {
        if (CampdenSessionIdentifier.TryParse(File.ReadLines(file).FirstOrDefault(), out sessionId) && sessionId.Guid == recordingGuid)
        {
          abetFileName = fullPath ? file : Path.GetFileName(file);
          return true;
        }
      }
      abetFileName = null;
      sessionId = null;
      return false;
    }

    /// <summary>
    /// The stream GUIDs of the file's markers, in marker order (the streams AbetEventDataReader serves).
    /// </summary>
    public static List<Guid> GetGuidsForEventsInFile(string abetFilePath)
    {
      return Enumerable.Range(0, new AbetFileHandling(abetFilePath).eventNames.Count)
        .Select(AbetGuidManager.GetGuidForAbetChannel).ToList();
    }
  }
}
