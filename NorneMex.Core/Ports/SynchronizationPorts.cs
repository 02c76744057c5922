using System;
using System.Collections.Generic;

using NorneMex.Core.Instruments;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Streams;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Manages all synchronization ports of an instrument.
  /// </summary>
  public class SynchronizationPorts
  {
    #region Data

    /// <summary>
    /// Both directions share one list in insertion order. The "first found" getters return the
    /// earliest added port of a direction.
    /// </summary>
    private List<SyncPort> SyncPorts;

    #endregion Data

    #region ctor

    public SynchronizationPorts()
    {
      SyncPorts = new List<SyncPort>();
    }

    #endregion ctor

    #region Methods

    /// <summary>
    /// Adds a synchronization output port
    /// </summary>
    /// <param name="instr">The corresponding instrument</param>
    /// <param name="syncChannelSettings">The corresponding sync channel settings</param>
    public void AddSyncOutPort(IMultichannelSuiteInstrument instr, SyncChannelSettings syncChannelSettings,
      SyncPort.EnSyncChannelType syncChannelType, SyncPort.EnSyncPortType syncPortType)
    {
      // The object initializer runs after the SyncPortID constructor. The final SyncPortType is
      // therefore Output whatever syncPortType was passed. Out ports allow multiple connections.
      SyncPort syncOutPort = new SyncPort(new SyncPortID(instr, syncChannelType, syncPortType)
      { SyncPortType = SyncPort.EnSyncPortType.Output }, EnPortMultiplicity.Multiple, syncChannelSettings);

      // There is no duplicate check. Adding equal settings twice keeps both, and the
      // settings-based getter returns the first.
      SyncPorts.Add(syncOutPort);
    }

    /// <summary>
    /// Adds a sync in port
    /// </summary>
    public void AddSyncInPort(IMultichannelSuiteInstrument instr, SyncChannelSettings syncChannelSettings,
      SyncPort.EnSyncChannelType syncChannelType, SyncPort.EnSyncPortType syncPortType)
    {
      // As with out ports, the initializer forces Input. In ports accept only one connection.
      SyncPort syncInport = new SyncPort(new SyncPortID(instr, syncChannelType, syncPortType)
      { SyncPortType = SyncPort.EnSyncPortType.Input }, EnPortMultiplicity.Single, syncChannelSettings);

      SyncPorts.Add(syncInport);
    }

    /// <summary>
    /// Returns the first found synchronization out port
    /// </summary>
    public SyncPort GetSyncOutPort()
    {
      foreach (SyncPort syncPort in SyncPorts)
      {
        if (syncPort.SyncPortID.SyncPortType == SyncPort.EnSyncPortType.Output)
          return syncPort;
      }
      return null;
    }

    /// <summary>
    /// Returns the synchronization out port with given channelsettings
    /// </summary>
    public SyncPort GetSyncOutPort(SyncChannelSettings syncChannelSettings)
    {
      foreach (SyncPort syncPort in SyncPorts)
      {
        // Matching uses SyncChannelSettings.Equals together with the direction. The result is null
        // when nothing matches.
        if (syncPort.SyncChannelSettings.Equals(syncChannelSettings) && syncPort.SyncPortID.SyncPortType == SyncPort.EnSyncPortType.Output)
          return syncPort;
      }
      return null;
    }

    /// <summary>
    /// Returns the first found sync in port
    /// </summary>
    public SyncPort GetSyncInPort()
    {
      foreach (SyncPort syncPort in SyncPorts)
      {
        if (syncPort.SyncPortID.SyncPortType == SyncPort.EnSyncPortType.Input)
          return syncPort;
      }
      return null;
    }

    /// <summary>
    /// Returns the sync in port with given channelsettings
    /// </summary>
    public SyncPort GetSyncInPort(SyncChannelSettings syncChannelSettings)
    {
      foreach (SyncPort syncInPort in SyncPorts)
      {
        if (syncInPort.SyncChannelSettings.Equals(syncChannelSettings) && syncInPort.SyncPortID.SyncPortType == SyncPort.EnSyncPortType.Input)
          return syncInPort;
      }
      return null;
    }

    /// <summary>
    /// Returns all the sync out ports
    /// </summary>
    public IEnumerable<SyncPort> GetSyncOutPorts()
    {
      // A new list is built on each call, so changing it does not affect the stored ports.
      List<SyncPort> syncOutPorts = new List<SyncPort>();
      foreach (SyncPort syncPort in SyncPorts)
      {
        if (syncPort.SyncPortID.SyncPortType == SyncPort.EnSyncPortType.Output)
          syncOutPorts.Add(syncPort);
      }
      return syncOutPorts;
    }

    /// <summary>
    /// Returns all the sync in ports
    /// </summary>
    public IEnumerable<SyncPort> GetSyncInPorts()
    {
      List<SyncPort> syncInPorts = new List<SyncPort>();
      foreach (SyncPort syncPort in SyncPorts)
      {
        if (syncPort.SyncPortID.SyncPortType == SyncPort.EnSyncPortType.Input)
          syncInPorts.Add(syncPort);
      }
      return syncInPorts;
    }

    #endregion Methods

  }
}
