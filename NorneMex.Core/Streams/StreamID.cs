using System;
using Branelor.Tools;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Utilities;
using YAXLib;

namespace NorneMex.Core.Streams
{
    /// <summary>
    ///     A stream is a unidirectional data annotated communication channel between two co-located components. One
    ///     communication end is at the output port of an DAQ instrument, the other communication end is at the input port of
    ///     a component. A stream connects two ports. Stream transports data and automatically annotates the data with meta
    ///     information about this data.
    /// </summary>
    public class StreamID
    {
        /// <summary>
        /// The Guid is not part of Equals or GetHashCode, and neither is Name. Two StreamIDs with
        /// different Guids but the same source, type and specific type are equal.
        /// </summary>
        public Guid Guid { get; set; }

        public InstrumentIdentifier SourceInstrumentID { get; private set; }
        public EnStreamType StreamType { get; private set; }
        public EnStreamSpecificType SpecificType { get; private set; }
        /// <summary>
        ///     stream name for display of stream in screens of the software (i.e. AnalogOutScreen, AnalogRecordingScreen)
        /// </summary>
        public string Name { get; private set; }

        public StreamID(EnStreamType streamType, EnStreamSpecificType specificType, string name)
        {
            // Every construction draws a new Guid. The parameterless constructor leaves Guid empty
            // and SourceInstrumentID null.
            this.Guid = Guid.NewGuid();
            StreamType = streamType;
            SpecificType = specificType;
            Name = name;
        }

        public StreamID()
        {
        }

        public StreamID Copy()
        {
            // Keeps the same Guid, so the copy equals the original and shares its identity.
            return new StreamID() { Guid = this.Guid, SourceInstrumentID = this.SourceInstrumentID?.Copy(), StreamType = this.StreamType, SpecificType = this.SpecificType, Name = this.Name };
        }
        
        public static ResultTuple FromXmlString(string xmlString, out StreamID streamID)

        {
            return YaxSerialization.FromXmlString(xmlString, out streamID);
        }

        /// <summary>
        /// The source instrument is part of equality and of the hash. Changing it while this
        /// StreamID is a key in a dictionary or set leaves the entry unreachable.
        /// </summary>
        public void SetSourceInstrument(InstrumentIdentifier sourceID)
        {
            SourceInstrumentID = sourceID;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as StreamID;
            if (other == null)
            {
                return false;
            }

            // A null source instrument equals only another null source instrument.
            return (SourceInstrumentID == null ? other.SourceInstrumentID == null : SourceInstrumentID.Equals(other.SourceInstrumentID))
                && StreamType == other.StreamType
                && SpecificType == other.SpecificType;
        }

        protected bool Equals(StreamID other)
        {
            return Equals(SourceInstrumentID, other.SourceInstrumentID) && StreamType == other.StreamType && SpecificType == other.SpecificType;
        }

        /// <summary>
        /// Uses the same members as Equals, so equal StreamIDs hash alike. unchecked lets the
        /// multiplication by 397 wrap instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (SourceInstrumentID != null ? SourceInstrumentID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)StreamType;
                hashCode = (hashCode * 397) ^ (int)SpecificType;
                return hashCode;
            }
        }

        public string ToDebugString()
        {
            // Requires a source instrument; on a StreamID fresh from a constructor this throws
            // NullReferenceException.
            return $"StreamID: {SourceInstrumentID.UniqueName} {SourceInstrumentID.Guid} {Name} {StreamType} {SpecificType}";
        }

        public string GetXmlString()
        {
            return YaxSerialization.ToXmlString(this);
        }
    }

}
