using Branelor.Tools;

// InstrumentPort abstract class
namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Describes an instrument port
  /// </summary>
  public abstract class Port
  {
    public enum EnPortType { Unknown, Input, Output, TriggerInput };

    #region Data

    /// <summary>
    /// Gets and sets the ID of this port
    /// </summary>
    public PortID ID { get; protected set; }

    /// <summary>
    /// Gets or sets the description of this port
    /// </summary>
    public string Description { get; protected set; }

    /// <summary>
    /// Gets the multiplicity - the amount of connections that are allowed - of this port
    /// </summary>
    public EnPortMultiplicity PortMultiplicity { get; protected set; }

    /// <summary>
    /// Gets and sets the number of connections that exist to/from this port
    /// </summary>
    public int NumberOfConnections { get; set; }

    #endregion Data

    #region ctor

    /// <summary>
    /// The constructor
    /// </summary>
    public Port()
    {
      // PortMultiplicity is initialized on construction of derived classes.
    }

    #endregion ctor

    #region Methods

    /// <summary>
    /// Checks if a port can connect with a given out port
    /// </summary>
    /// <param name="outPort">The other port</param>
    /// <returns>Returns ok, if the port is available for the given out port, otherwise fail</returns>
    public virtual ResultTuple CanConnectToOutPort(Port outPort)
    {
      // Multiplicity is checked first. If it fails, its message is returned and the stream types
      // are never compared.
      ResultTuple result = CheckStaticConnectionCondition();

      if (result.IsOK())
      {
        // The check is directional, with this port as the acceptor. Example: this ElectrodeData
        // accepts an out FilteredData, but this FilteredData with an out ElectrodeData fails.
        if (this.ID.StreamType == outPort.ID.StreamType)
        {
          // DontCare only counts on this side. An out port with DontCare is accepted only if this
          // port is also DontCare.
          if (this.ID.StreamSpecificType == Streams.EnStreamSpecificType.DontCare ||
            this.ID.StreamSpecificType == outPort.ID.StreamSpecificType)
          {
            result = ResultTuple.CreateOkTuple();

          }
          // Comparison for values of the PortStreamSpecificType enum that are compatible with each other: EnStreamSpecificType.ElectrodeData  and EnStreamSpecificType.FilteredData
          else if ((this.ID.StreamSpecificType == Streams.EnStreamSpecificType.ElectrodeData && outPort.ID.StreamSpecificType == Streams.EnStreamSpecificType.FilteredData))
          {
            result = ResultTuple.CreateOkTuple();
          }
          // Cross channel streams can be saved or piped
          else if (this.ID.StreamSpecificType == Streams.EnStreamSpecificType.ElectrodeData && outPort.ID.StreamSpecificType == Streams.EnStreamSpecificType.CrossChannelData)
          {
            result = ResultTuple.CreateOkTuple();
          }
          else
          {
            result = ResultTuple.CreateFailTuple("Cannot connect: Port stream specific types do not match");
          }
        }
        else
        {
          result = ResultTuple.CreateFailTuple("Cannot connect: Port stream types do not match");
        }
      }
      return result;
    }

    /// <summary>
    /// Checks this port's multiplicity
    /// </summary>
    /// <returns>Returns ok, if the port is available, otherwise fail</returns>
    private ResultTuple CheckStaticConnectionCondition()
    {
      ResultTuple result;

      switch (this.PortMultiplicity)
      {
        case EnPortMultiplicity.Single:
          // Example: with one connection already counted, a second is refused until the count
          // drops back to 0.
          result = (this.NumberOfConnections == 0) ?
            ResultTuple.CreateOkTuple() : ResultTuple.CreateFailTuple("Only one connection is allowed");
          break;

        case EnPortMultiplicity.Unknown:
          // Derived constructors must set the multiplicity, otherwise every connection is refused.
          result = ResultTuple.CreateFailTuple("Connection not allowed. Port is not initialized");
          break;

        case EnPortMultiplicity.Multiple:
          result = ResultTuple.CreateOkTuple();
          break;

        default:
          // Any other value, including an undefined cast, is refused.
          result = ResultTuple.CreateFailTuple("Connection not allowed.");
          break;
      }

      return result;
    }

    #endregion Methods
  }
}
