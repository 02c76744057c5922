using System;

using Branelor.DeviceTools;

using NorneMex.Core.Instruments.Accessories;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// An out port that only outputs data
  /// </summary>
  public class DataOutPort : Port, IDataOutPort
  {
    /// <summary>
    /// Reason handed to EvtDataAcquisitionCanceled subscribers so they can tell a manual stop from
    /// a hardware error.
    /// </summary>
    public enum EnCancelReason { ManualStop, HardwareError };

    #region Data

    /// <summary>
    /// Gets and sets the stream settings of this port
    /// </summary>
    public Streams.StreamSettings OutPortStreamSettings { get; set; }

    #endregion Data

    #region ctor

    /// <summary>
    /// The constructor
    /// </summary>
    /// <param name="portID">The port ID</param>
    /// <param name="multiplicity">The port multiplicity</param>
    /// <param name="streamSettings">The port's stream settings</param>
    public DataOutPort(PortID portID, EnPortMultiplicity multiplicity, Streams.StreamSettings streamSettings)
    {
      // Port's constructor sets neither ID nor multiplicity, so they are set here. A port left at
      // Unknown multiplicity is refused by CanConnectToOutPort. streamSettings must not be null,
      // because its StreamID name becomes the description.
      ID = portID;
      PortMultiplicity = multiplicity;

      // Initialize the port description
      Description = streamSettings.StreamID.Name;

      OutPortStreamSettings = streamSettings;
    }


    #endregion ctor

    #region Methods

    /// <summary>
    /// Lowers the NumberOfConnections property by one
    /// </summary>
    public void RemoveOutgoingConnection()
    {
      // The matching increase is done by whoever makes the connection. For a Single port, a new
      // connection is accepted again only once this brings the count back to 0.
      this.NumberOfConnections--;
    }

    /// <summary>
    /// Sends an event information to subscribers about new data that have become available 
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewData(DataPacketEventArgs args)
    {
      // With no subscribers nothing happens. Handlers run synchronously on the caller's thread, in
      // subscription order. An exception from a handler reaches the caller and skips the handlers
      // after it.
      EvtData?.Invoke(args);
    }

    /// <summary>
    /// Sends an event information to subscribers about new stop packet data that have become available 
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtStopPacket(StopPacketEventsArgs args)
    {
      // Same raise pattern as EvtData, for stop packets.
      EvtStopPacket?.Invoke(args);
    }

    /// <summary>
    /// Sends an event information to subscribers about new data that have become available 
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtExplorerDatapacket(DataEventArgs args)
    {
      // Same raise pattern, for data packets delivered by the Explorer.
      this.EvtExplorerDataPacket?.Invoke(args);
    }

    /// <summary>
    /// Sends an event information to subscribers about new event data that have become available 
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtExplorerEventDataFromFile(EventBundlesFromFileEventArgs args)
    {
      this.EvtExplorerEventBundlesFromFile?.Invoke(args);
    }

    /// <summary>
    /// Sends an event information to subscribers about the start time of a
    /// data file that has been loaded by the Explorer 
    /// </summary>
    /// <param name="startTime">The start time</param>
    public void SendEvtExplorerStarted(long startTime)
    {
      // The start time is passed through unchanged to subscribers.
      this.EvtExplorerStarted?.Invoke(startTime);
    }

    /// <summary>
    /// Sends an event information to subscribers about the finished loading
    /// of a data file by the Explorer 
    /// </summary>
    public void SendEvtExplorerFinished()
    {
      // Carries no arguments; it only signals that loading finished.
      this.EvtExplorerFinished?.Invoke();
    }

    /// <summary>
    /// Sends an event with spike timestamps
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewSpikeTimestamps(SpikeTimestampsEventArgs args)
    {
      EvtSpikeTimestamps?.Invoke(args);
    }

    /// <summary>
    /// Sends an event with event timestamps
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewEventTimestamps(EventTimestampsEventArgs args)
    {
      EvtEventTimestamps?.Invoke(args);
    }

    /// <summary>
    /// Sends an event with trigger timestamps
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewTriggerTimestamps(TriggerTimestampsEventArgs args)
    {
      EvtTriggerTimestamps?.Invoke(args);
    }

    /// <summary>
    /// Sends an event with data segments
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewDataSegments(DataSegmentEventArgs args)
    {
      EvtDataSegments?.Invoke(args);
    }

    /// <summary>
    /// Sends an event with data sweeps
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewDataSweeps(DataSweepsEventArgs args)
    {
      EvtDataSweeps?.Invoke(args);
    }

    /// <summary>
    /// Sends an event with average data
    /// </summary>
    /// <param name="args">The event arguments</param>
    public void SendEvtNewDataAverage(DataAverageEventArgs args)
    {
      EvtDataAverage?.Invoke(args);
    }

    /// <summary>
    /// Same raise pattern, so subscribers can react to new stream settings.
    /// </summary>
    public void SendEvtStreamSettingsChanged(StreamSettingsChangedEventArgs args)
    {
      EvtStreamSettingsChanged?.Invoke(args);
    }

    /// <summary>
    /// The reason is forwarded unchanged to every subscriber.
    /// </summary>
    public void SendEvtDataAcquisitionCanceled(EnCancelReason cancelReason)
    {
      EvtDataAcquisitionCanceled?.Invoke(cancelReason);
    }

    /// <summary>
    /// Virtual so a derived port can intercept first data. An override that does not call the base
    /// method suppresses the event.
    /// </summary>
    public virtual void SendEvtFirstData(ProgressEventArgs obj)
    {
      EvtFirstData?.Invoke(obj);
    }

    /// <summary>
    /// Virtual like SendEvtFirstData; an override that skips the base method stops progress
    /// reaching subscribers.
    /// </summary>
    public virtual void SendEvtProgress(ProgressEventArgs obj)
    {
      EvtProgress?.Invoke(obj);
    }

    /// <summary>
    /// Virtual; an override that skips the base method stops x-axis updates reaching subscribers.
    /// </summary>
    public virtual void SendEvtExplorerXAxisPosition(ExplorerXAxisPositionEventArgs obj)
    {
      EvtExplorerXAxisPosition?.Invoke(obj);
    }

    #endregion Methods

    #region Events

    /// <summary>
    /// Delegate method that handles incoming data
    /// </summary>
    public event Action<DataPacketEventArgs> EvtData;

    /// <summary>
    /// Delegate method that handles incoming stop packets data
    /// </summary>
    public event Action<StopPacketEventsArgs> EvtStopPacket;
    /// <summary>
    /// Delegate method that handles incoming data from Explorer
    /// </summary>
    public event Action<DataEventArgs> EvtExplorerDataPacket;
    /// <summary>
    /// Delegate method that handles incoming event data from Explorer
    /// </summary>
    public event Action<EventBundlesFromFileEventArgs> EvtExplorerEventBundlesFromFile;

    /// <summary>
    /// Delegate method that handles the information about the start time
    /// of a data file that has been loaded by the Explorer 
    /// </summary>
    public event Action<long> EvtExplorerStarted;

    /// <summary>
    /// Delegate method that handles the information about the finished
    /// loading of a data file by the Explorer 
    /// </summary>
    public event Action EvtExplorerFinished;

    /// <summary>
    /// Delegate method that handles incoming spike timestamps
    /// </summary>
    public event Action<SpikeTimestampsEventArgs> EvtSpikeTimestamps;
    /// <summary>
    /// Delegate method that handles incoming event timestamps
    /// </summary>
    public event Action<EventTimestampsEventArgs> EvtEventTimestamps;
    /// <summary>
    /// Delegate method that handles incoming trigger timestamps
    /// </summary>
    public event Action<TriggerTimestampsEventArgs> EvtTriggerTimestamps;

    /// <summary>
    /// Delegate method that handles incoming data segments
    /// </summary>
    public event Action<DataSegmentEventArgs> EvtDataSegments;
    /// <summary>
    /// Delegate method that handles incoming data sweeps
    /// </summary>
    public event Action<DataSweepsEventArgs> EvtDataSweeps;
    /// <summary>
    /// Delegate method that handles incoming average data
    /// </summary>
    public event Action<DataAverageEventArgs> EvtDataAverage;

    /// <summary>
    /// Delegate method that handles incoming changes of stream settings
    /// </summary>
    public event Action<StreamSettingsChangedEventArgs> EvtStreamSettingsChanged;

    /// <summary>
    /// Is raised when data acquisition is canceled
    /// </summary>
    public event Action<EnCancelReason> EvtDataAcquisitionCanceled;

    /// <summary>
    /// Is raised, when the first data is available
    /// </summary>
    public event Action<ProgressEventArgs> EvtFirstData;

    /// <summary>
    /// Is raised, when a progress update is available
    /// </summary>
    public event Action<ProgressEventArgs> EvtProgress;

    /// <summary>
    /// Event handler for the updated x axis during data exploration
    /// </summary>
    public event Action<ExplorerXAxisPositionEventArgs> EvtExplorerXAxisPosition;


    #endregion Events

  }
}
