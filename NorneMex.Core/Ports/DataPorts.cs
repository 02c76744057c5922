using System;
using System.Collections.Generic;
using NorneMex.Core.Instruments.Contracts;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Manages all data ports
  /// </summary>
  public class DataPorts
  {
    #region data

    /// <summary>
    /// Holds in and out ports in one list; the Find and Get methods tell them apart by runtime
    /// type.
    /// </summary>
    private List<Port> ports;

    #endregion data

    #region constructor

    /// <summary>
    /// The constructor
    /// </summary>
    public DataPorts()
    {
      ports = new List<Port>();
    }

    #endregion constructor

    #region methods

    /// <summary>
    /// Adds a new out port
    /// </summary>
    /// <param name="parentInstrument">The parent instrument that will own the port</param>
    /// <param name="multiplicity">The port's multiplicity</param>
    /// <param name="streamSettings">The port's stream settings</param>
    public void AddOutPort(IMultichannelSuiteInstrument parentInstrument, EnPortMultiplicity multiplicity, Streams.StreamSettings streamSettings)
    {
      // The port ID takes its stream type and specific type from the settings' StreamID; only out
      // ports keep the settings themselves.
      DataOutPort newPort = new DataOutPort(new PortID(parentInstrument, streamSettings.StreamID.StreamType, streamSettings.StreamID.SpecificType, Port.EnPortType.Output), multiplicity, streamSettings);
      ports.Add(newPort);
    }

    /// <summary>
    /// Adds a new in port
    /// </summary>
    /// <param name="parentInstrument">The parent instrument that will own the port</param>
    /// <param name="multiplicity">The port's multiplicity</param>
    /// <param name="streamSettings">The port's stream settings</param>
    public void AddInPort(IMultichannelSuiteInstrument parentInstrument, EnPortMultiplicity multiplicity, Streams.StreamSettings streamSettings)
    {
      // In ports take the stream type for their ID but keep no stream settings.
      DataInPort newPort = new DataInPort(new PortID(parentInstrument, streamSettings.StreamID.StreamType, streamSettings.StreamID.SpecificType, Port.EnPortType.Input), multiplicity);
      ports.Add(newPort);
    }

    /// <summary>
    /// Adds a multiplexing in port for continuous data types
    /// </summary>
    /// <param name="parentInstrument">The parent instrument that will own the port</param>
    /// <param name="multiplicity">The port's multiplicity</param>
    /// <param name="allStreamSettings">Does not have any meaning</param>
    public void AddContinuousDataInPort(IMultichannelSuiteInstrument parentInstrument, EnPortMultiplicity multiplicity, List<Streams.StreamSettings> allStreamSettings)
    {
      // Dual gives a combined timestamps-and-segments port; every other multiplicity, not only
      // Single, gives a generic continuous port.
      if (multiplicity == EnPortMultiplicity.Dual)
      {
        // The instrument needs: timestamps and segments at the same time
        MultiDataInPort newPort = new MultiDataInPort(new PortID(parentInstrument, Streams.EnStreamType.CombinedTimestampsAndSegments, Streams.EnStreamSpecificType.DontCare, Port.EnPortType.Input), multiplicity);
        ports.Add(newPort);
      }
      else // EnPortMultiplicity.Single
      {
        MultiDataInPort newPort = new MultiDataInPort(new PortID(parentInstrument, Streams.EnStreamType.GenericContinuous, Streams.EnStreamSpecificType.DontCare, Port.EnPortType.Input), multiplicity);
        ports.Add(newPort);
      }
    }

    /// <summary>
    /// Adds a multiplexing in port for triggered data types
    /// </summary>
    /// <param name="parentInstrument">The parent instrument that will own the port</param>
    /// <param name="multiplicity">The port's multiplicity</param>
    /// <param name="allStreamSettings">Does not have any meaning</param>
    public void AddTriggeredDataInPort(IMultichannelSuiteInstrument parentInstrument, EnPortMultiplicity multiplicity, List<Streams.StreamSettings> allStreamSettings)
    {
      // Always a generic triggered port, whatever the multiplicity.
      TriggeredDataInPort newPort = new TriggeredDataInPort(new PortID(parentInstrument, Streams.EnStreamType.GenericTriggered, Streams.EnStreamSpecificType.DontCare, Port.EnPortType.Input), multiplicity);
      ports.Add(newPort);
    }

    /// <summary>
    /// Removes an out port from this instrument
    /// </summary>
    /// <param name="portToRemove">The port that will be removed</param>
    public void RemoveOutPort(Port portToRemove)
    {
      Port foundPort = null;

      // First find the out port with the same ID instance
      foreach (var port in ports)
      {
        // With several matches the last one is removed; with none the list stays unchanged.
        if (port.ID == portToRemove.ID)
        {
          foundPort = port;
        }
      }

      // If found, remove it
      if (foundPort != null)
      {
        ports.Remove(foundPort);
      }
    }

    /// <summary>
    /// Returns the first data out port of given type
    /// </summary>
    /// <param name="portStreamType">The port's stream type</param>
    /// <returns>Returns the found port, otherwise, null</returns>
    public DataOutPort FindOutPort(Streams.EnStreamType portStreamType)
    {
      Port port;
      
      // Why we are matching this case get explained in the method FindInPort(Streams.EnStreamType)
      if (portStreamType == Streams.EnStreamType.GenericContinuous)
        port = ports.Find(p => p is DataOutPort);
      else
        port = ports.Find(p => p is DataOutPort && p.ID.StreamType == portStreamType);

      if (port != null)
      {
        return (DataOutPort)port;
      }

      return null;
    }

    /// <summary>
    /// Returns the first out port with given specifications
    /// </summary>
    /// <param name="portStreamType">The port's stream type</param>
    /// <param name="portStreamSpecificType">The port's specific stream type</param>
    /// <returns>Returns the found port, otherwise null</returns>
    public DataOutPort FindOutPort(Streams.EnStreamType portStreamType, Streams.EnStreamSpecificType portStreamSpecificType)
    {
      Port port;

      // Why we are matching this case get explained in the method FindInPort(Streams.EnStreamType)
      if (portStreamType == Streams.EnStreamType.GenericContinuous)
        port = ports.Find(p => p is DataOutPort);
      else
        port = ports.Find(p => p is DataOutPort && p.ID.StreamType == portStreamType && p.ID.StreamSpecificType == portStreamSpecificType);

      // Casting null yields null, so no match returns null.
      return (DataOutPort)port;
    }

    /// <summary>
    /// Returns the first data in port of given type
    /// </summary>
    /// <param name="portStreamType">The port's stream type</param>
    /// <returns>Returns the found port, otherwise, null</returns>
    public DataInPort FindInPort(Streams.EnStreamType portStreamType)
    {
      List<Port> additionalPorts = ports.FindAll(p => p is DataInPort);

      if (additionalPorts.Count > 0)
      {
        // A MultiDataInPort wins over a TriggeredDataInPort, and both over a typed port; in those
        // cases the arguments are not used.
        if (additionalPorts.Find(p => p is MultiDataInPort) != null)
        {
          return (DataInPort)additionalPorts.Find(p => p is MultiDataInPort);
        }
        else if (additionalPorts.Find(p => p is TriggeredDataInPort) != null)
        {
          return (DataInPort)additionalPorts.Find(p => p is TriggeredDataInPort);
        }

        // Multiplexing in ports are preferred, because the stream type is often not yet known (e.g. while the setup is being loaded)
        return (DataInPort)ports.Find(p => p is DataInPort && p.ID.StreamType == portStreamType);
      }
      return null;
    }

    /// <summary>
    /// Returns the first data in port of given type
    /// </summary>
    /// <param name="portStreamType">The port's stream type</param>
    /// <param name="portStreamSpecificType">The port's specific stream type</param>
    /// <returns>Returns the found port, otherwise, null</returns>
    public DataInPort FindInPort(Streams.EnStreamType portStreamType, Streams.EnStreamSpecificType portStreamSpecificType)
    {
      List<Port> additionalPorts = ports.FindAll(p => p is DataInPort);

      if (additionalPorts.Count > 0)
      {
        if (additionalPorts.Find(p => p is MultiDataInPort) != null)
        {
          return (DataInPort)additionalPorts.Find(p => p is MultiDataInPort);
        }
        else if (additionalPorts.Find(p => p is TriggeredDataInPort) != null)
        {
          return (DataInPort)additionalPorts.Find(p => p is TriggeredDataInPort);
        }

        return (DataInPort)ports.Find(p => p is DataInPort && p.ID.StreamType == portStreamType && p.ID.StreamSpecificType == portStreamSpecificType);
      }
      return null;
    }


    /// <summary>
    /// Returns the first triggered data in port, if no trigger is inside the output will be null
    /// </summary>
    /// <returns>Returns the found triggered data in port, otherwise, null</returns>
    public DataInPort FindTriggeredDataInPort()
    {
      List<Port> additionalPorts = ports.FindAll(p => p is DataInPort);
      if (additionalPorts.Count > 0)
      {
        // The triggered port is returned only when it is the sole in port; any other in port
        // present gives null.
        if (additionalPorts.Count == 1 && additionalPorts[0] is TriggeredDataInPort)
          return (DataInPort)additionalPorts[0];
      }
      return null;
    }

    private List<Port> FindAll(Streams.EnStreamType portStreamType)
    {
      return ports.FindAll(p => p is DataOutPort && p.ID.StreamType == portStreamType);
    }

    /// <summary>
    /// Returns collection of all Input Ports
    /// </summary>
    /// <returns></returns>
    public List<DataInPort> GetDataInPorts()
    {
      // Each call builds a new list, so changing it does not change the managed ports.
      List<DataInPort> portsList = new List<DataInPort>();

      foreach (Port port in ports)
      {
        if (port is DataInPort)
        {
          portsList.Add(port as DataInPort);
        }
      }
      return portsList;
    }

    /// <summary>
    /// Returns collection of all Output Ports
    /// </summary>
    /// <returns></returns>
    public List<DataOutPort> GetDataOutPorts()
    {
      List<DataOutPort> portsList = new List<DataOutPort>();

      foreach (Port port in ports)
      {
        if (port is DataOutPort)
        {
          portsList.Add(port as DataOutPort);
        }
      }
      return portsList;
    }


    #endregion methods

  }
}
