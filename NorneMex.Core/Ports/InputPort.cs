using Branelor.DeviceTools;
using NorneMex.Core.Instruments.Contracts;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Describes an input port of an instrument
  /// </summary>
  public abstract class InputPort : Port
  {
    /// <summary>
    /// Connects with a given out port
    /// </summary>
    /// <param name="inInstrument">Instrument of the port</param>
    /// <param name="outPort">The port to be connected</param>
    /// <param name="isFromDeserialize">True, if called from deserialize</param>
    /// <param name="deviceID">The device ID of the device</param>
    public abstract void HandleConnectToOutPort(IMultichannelSuiteInstrument inInstrument, DataOutPort outPort, bool isFromDeserialize, DeviceID deviceID);

    /// <summary>
    /// Disconnects from a given port
    /// </summary>
    /// <param name="outPortID">The port's id to be disconnected</param>
    public abstract void HandleDisconnectFromOutPort(PortID outPortID);

  }
}
