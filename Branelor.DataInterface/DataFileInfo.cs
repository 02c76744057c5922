/*
 * Holds a recording's metadata and converts it to and from XML with YAXLib: time offsets,
 * electrode and channel layouts, trigger settings, and device and software details. The YAX
 * attributes tell the deserializer which members may be absent and what default to use then, so
 * files written before a member existed still load. Members marked YAXDontSerialize are neither
 * written nor read and must be filled by code. New instances carry Version 2, whereas a file with
 * no Version attribute loads as 1.
 */
using System;
using System.Collections.Generic;

using YAXLib;
using NorneMex.Core.Instruments.TriggerHandling;
using Branelor.MeaConfigurations;
using Branelor.Tools;
using Branelor.DeviceTools;

#pragma warning disable 1591
namespace Branelor.DataInterface
{
  public class DataFileInfo
  {
    private const int firstVersion = 1;
    private const int currentVersion = 2;

    public DataFileInfo()
    {
      // New objects are stamped with the current version; a loaded file without the attribute gets
      // firstVersion through the DefaultValue on Version.
      Version = currentVersion;
    }

    /// <summary>
    /// Left null when the element is missing from the XML.
    /// </summary>
    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = null)]
    public List<ReRecordingInfo> ReRecordingInfos { get; set; }

    [YAXAttributeForClassAttribute]
    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = firstVersion)]
    public int Version { get; private set; }

    private MeaLayout meaLayoutElectrode;
    private MeaLayout meaLayoutAnalog;
    private MeaLayout meaLayoutDigital;


    public bool AllInOneFile { get; set; }

    public int MultiwellType { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
    public int MultiLinearType { get; set; }

    [YAXAttributeForClassAttribute]
    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = false)]
    public bool W2100MultiWell { get; set; }

    /// <summary>
    /// This value can be set but is read back only through GetMeaLayoutElectrode, GetMeaLayoutRaw
    /// and GetMeaLayoutFiltered, which all return the same layout.
    /// </summary>
    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Warning)]
    public MeaLayout MeaLayoutElectrode
    {
      set { this.meaLayoutElectrode = value; }
    }

    internal MeaLayout GetMeaLayoutElectrode()
    {
      return this.meaLayoutElectrode;
    }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Warning)]
    public MeaLayout MeaLayoutAnalog
    {
      set { meaLayoutAnalog = value; }
    }

    internal MeaLayout GetMeaLayoutAnalog()
    {
      return meaLayoutAnalog;
    }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Warning)]
    public MeaLayout MeaLayoutDigital
    {
      set { meaLayoutDigital = value; }
    }

    internal MeaLayout GetMeaLayoutDigital()
    {
      return meaLayoutDigital;
    }

    // version 1 files: raw and filtered data streams share the electrode layout
    internal MeaLayout GetMeaLayoutRaw()
    {
      return this.meaLayoutElectrode;
    }

    internal MeaLayout GetMeaLayoutFiltered()
    {
      return this.meaLayoutElectrode;
    }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Warning)]
    public MeaLayout MeaLayoutSideband { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Warning)]
    public MeaLayout MeaLayoutQuality { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Warning)]
    public MeaLayout MeaLayoutTbsiQuality { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = null)]
    public MultiLinearLayoutInfo MultiLinearLayoutInfo { get; set; }

    /// <summary>
    /// The "O" round-trip format keeps the full tick precision and the DateTimeKind.
    /// </summary>
    [YAXFormat("O")]
    public DateTime DateTimeRecorderStart { get; set; }

    [YAXFormat("O")]
    public DateTime DateTimeRecorderStop { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
    public Int64 FirstTimeStamp { get; set; }

    public Int64 TimeOffsetFirstRecordedData { get; set; }

    /// <summary>
    /// -1 is the default when the element is missing, as for ExplorerTimeWindowStop.
    /// </summary>
    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = -1)]
    public Int64 ExplorerTimeWindowStart { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = -1)]
    public Int64 ExplorerTimeWindowStop { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = false)]
    public bool IsExplorerTimeWindowUsed {  get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
    public Int64 TriggerStart { get; set; }

    [YAXErrorIfMissedAttribute(YAXExceptionTypes.Ignore, DefaultValue = 0)]
    public Int64 TriggerStop { get; set; }

    [YAXDontSerialize]
    public DateTime DateTimeFirstRecordedData
    {
      get
      {
        // A TimeSpan tick is 100 ns, so the factor 10 reads the offset as microseconds: an offset
        // of 1,500,000 gives 15,000,000 ticks, 1.5 s after DateTimeRecorderStart.
        return this.DateTimeRecorderStart + new TimeSpan(this.TimeOffsetFirstRecordedData * 10);
      }
    }

    [YAXDontSerialize]
    public Int64 Duration
    {
      get
      {
        // Uses the same units as the offsets: with a last offset of 2,000,000 and a first of
        // 500,000 the duration is 1,500,000.
        return this.TimeOffsetLastRecordedData - this.TimeOffsetFirstRecordedData;
      }
    }

    public Int64 TimeOffsetLastRecordedData { get; set; }

    [YAXDontSerialize]
    public DateTime DateTimeLastRecordedData
    {
      get
      {
        return this.DateTimeRecorderStart + new TimeSpan(this.TimeOffsetLastRecordedData * 10);
      }
    }

    public String SwVersion { get; set; }

    public String DataSource { get; set; }

    public DeviceID DeviceID { get; set; }

    [YAXDontSerialize]
    public Guid FileGuid { get; set; }

    [YAXDontSerialize]
    public DateTime FileDate { get; set; }

    [YAXDontSerialize]
    public string CultureName { get; set; }

    [YAXDontSerialize]
    public string Description { get; set; }

    [YAXDontSerialize]
    public EnTriggerType StartTriggerType { get; set; }

    [YAXDontSerialize]
    public EnTriggerType StopTriggerType { get; set; }

    [YAXDontSerialize]
    public Guid StartTriggerStreamGuid { get; set; }

    [YAXDontSerialize]
    public Guid StopTriggerStreamGuid { get; set; }

    public string GetXmlString()
    {
      return YaxSerialization.ToXmlString(this); 
    }

    public static ResultTuple FromXmlString(string xmlString, out DataFileInfo settings)
    {
      // Under ThrowErrorsOnly, missing members marked Ignore or Warning raise no exception; the
      // parsed object comes back through settings and the outcome through the returned
      // ResultTuple.
      return YaxSerialization.FromXmlString(xmlString, out settings, YAXExceptionHandlingPolicies.ThrowErrorsOnly);
    }

    public bool IsMultiLinearLayout()
    {
      // Any positive type counts as multi-linear; files without the element default to 0 and so
      // count as not multi-linear.
      return (this.MultiLinearType > 0);
    }
  }
}
#pragma warning restore 1591
