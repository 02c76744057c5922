/*
 * Collects instrument entries and answers two queries about them: their names, and the data source
 * details of the first entry flagged as a data source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.DataInterface
{
  public class ExperimentSettingsInfo
  {
    public ExperimentSettingsInfo()
    {
      InstrumentSettingsInfos = new List<InstrumentInfo>();
    }

    public ExperimentSettingsInfo(ExperimentSettingsInfo esi)
    {
      // Shares the same list instance rather than copying it, so an entry added to either object
      // shows up in both.
      InstrumentSettingsInfos = esi.InstrumentSettingsInfos;
    }

    public struct InstrumentInfo
    {
      public string UniqueName { get; set; }
      public string DisplayName { get; set; }
      public int Instance { get; set; }
      public string UserDefinedName { get; set; }
      public bool IsDataSource { get; set; }
      public DataSourceInfo DataSourceInfo { get; set; }
      public DataAcquisitionSettingsInfo DataAcquisitionSettingsInfo { get; set; }
    }

    public struct DataSourceInfo
    {
      public string DeviceName { get; set; }
      public string SerialNumber { get; set; }
      public decimal SampleRateElectrodes { get; set; }
      public int Tick { get; set; }
    }

    public struct DataAcquisitionSettingsInfo
    {
      public bool VideoSyncEnabled { get; set; }
    }
    
    private List<InstrumentInfo> InstrumentSettingsInfos { get; set; } 

    public void AddInstrumentSettingsInfo(InstrumentInfo isi)
    {
      InstrumentSettingsInfos.Add(isi);
    }

    public List<(string UniqueName, string DisplayName)> GetInstrumentNames()
    {
      var instrumentNames = new List<(string UniqueName, string DisplayName)>();

      foreach (var info in InstrumentSettingsInfos)
      {
        instrumentNames.Add((info.UniqueName, info.DisplayName));
      }

      return instrumentNames;
    }

    /// <summary>
    /// True when at least one entry has IsDataSource set.
    /// </summary>
    public bool HasDataSourceInfo()
    { return InstrumentSettingsInfos.Count(x => x.IsDataSource) > 0; }

    public DataSourceInfo GetDataSourceInfo()
    {
      var dsi = new DataSourceInfo();
      if (HasDataSourceInfo())
      {
        // Takes the first flagged entry in insertion order; with none flagged the caller gets a
        // default struct with null strings and zero values.
        dsi = InstrumentSettingsInfos.Where(x => x.IsDataSource).Select(x => x.DataSourceInfo).First();
      }
      return dsi;
    }

  }
}
