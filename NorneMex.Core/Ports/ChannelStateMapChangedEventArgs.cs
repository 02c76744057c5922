using System;

namespace NorneMex.Core.Ports
{
    /// <summary>
    /// Eventargs containing information about changed electrodestates as well as the base reference
    /// to the sourceport of this event
    /// </summary>
    public class ChannelStateMapChangedEventArgs : EventArgs
    {
        public DataOutPort SourcePort { get; set; }
        public int HwId { get; set; }
        public bool Enabled { get; set; }

        public ChannelStateMapChangedEventArgs(DataOutPort sourcePort, int hwid, bool enabled)
        {
            SourcePort = sourcePort;
            HwId = hwid;
            Enabled = enabled;
        }

        /// <summary>
        /// SourcePort is dereferenced without a check, so this throws when SourcePort is null.
        /// </summary>
        public string ToDebugString()
        {
            return String.Format("ChannelStateMapChangedEvent: source port: {0}, HwId: {1}, Enabled: {2}",
                SourcePort.ID.ToDebugString(), HwId, Enabled);
        }
    }
}
