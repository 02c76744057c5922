using System;

using YAXLib;

using NorneMex.Core.Instruments.Contracts;
using NorneMex.Utilities;
using Branelor.Tools;

namespace NorneMex.Core.Ports
{
  /// <summary>
  /// Class for identifying ports
  /// </summary>
  public class PortID : IEquatable<PortID>
  {
    #region Properties

    /// <summary>
    /// Gets or sets the name of the port
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets the parent instrument of the port
    /// </summary>
    [YAXDontSerialize]
    public IMultichannelSuiteInstrument ParentInstrument { get; private set; }

    /// <summary>
    /// Gets the stream type of this port
    /// </summary>
    public Streams.EnStreamType StreamType { get; private set; }

    /// <summary>
    /// Gets the specific stream type of this port
    /// </summary>
    public Streams.EnStreamSpecificType StreamSpecificType { get; private set; }

    /// <summary>
    /// The type of this port (input/output)
    /// </summary>
    public Port.EnPortType PortType { get; private set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Constructs a new PortID instance without setting the mandatory fields.
    /// (Default constructor is necessary for deserialization)
    /// </summary>
    public PortID()
    {
    }

    /// <summary>
    /// Constructs a new port ID
    /// </summary>
    /// <param name="parentInstrument">The parent instrument</param>
    /// <param name="streamType">The port's stream type</param>
    /// <param name="specificType">The port's specific stream type</param>
    /// <param name="portType">The port's type</param>
    public PortID(IMultichannelSuiteInstrument parentInstrument, Streams.EnStreamType streamType, Streams.EnStreamSpecificType specificType, Port.EnPortType portType)
    {
      // Name is not set here and stays null unless assigned.
      this.ParentInstrument = parentInstrument;
      this.StreamType = streamType;
      this.StreamSpecificType = specificType;
      this.PortType = portType;
    }

    /// <summary>
    /// Overwrites the port's stream specific type
    /// </summary>
    /// <param name="specificType">The port's new specific stream type</param>
    public void OverWriteStreamSpecificType(Streams.EnStreamSpecificType specificType)
    {
      // Changing the specific type changes both Equals results and the outcome of
      // CanConnectToOutPort for this port.
      StreamSpecificType = specificType;
    }

    /// <summary>
    /// Gets the xml string of this port id
    /// </summary>
    /// <returns>The xml string of this port id</returns>
    public string GetXmlString()
    {
      // ParentInstrument is excluded, so the XML carries no parent. An id read back from it has a
      // null parent and so equals no id, not even itself.
      return YaxSerialization.ToXmlString(this);
    }

    /// <summary>
    /// Attempts to create a port id from given xml string
    /// </summary>
    /// <param name="xmlString">The source xml string</param>
    /// <param name="portID">Returns the port id that has been built or null in an error case</param>
    /// <returns>Returns ok if the port id could be built, otherwise fail</returns>
    public static ResultTuple FromXmlString(string xmlString, out PortID portID)
    {
      // Both warnings and errors from YAXLib count under this policy. The result is passed
      // straight through.
      return YaxSerialization.FromXmlString(xmlString, out portID, YAXExceptionHandlingPolicies.ThrowWarningsAndErrors);
    }

    #endregion Methods

    #region IEquatable implementation

    public bool Equals(PortID other)
    {
      // This makes Equals non-reflexive for default-constructed or deserialized ids: such an id is
      // not equal to itself.
      if (ParentInstrument == null)
      {
        // This portID should always have a parent
        return false;
      }

      if (other == null || other.ParentInstrument == null)
      {
        // We can only be equal, if the other id has a parent
        return false;
      }

      // Instruments are compared by their ID, not by reference. Name is not compared, so ids
      // differing only in Name are equal.
      return ParentInstrument.ID.Equals(other.ParentInstrument.ID) &&
        StreamType == other.StreamType &&
        StreamSpecificType == other.StreamSpecificType &&
        PortType == other.PortType;
    }

    public string ToDebugString()
    {
      // Requires ParentInstrument; on an id without a parent this throws. StreamSpecificType and
      // Name are not shown.
      return string.Format("PortType: {0}, Stream: {1}, Parent: {2} ({3})",
        PortType, StreamType, ParentInstrument.ID.UniqueName, ParentInstrument.ID.Instance);
    }

    #endregion IEquatable implementation
  }


}
