using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

using NorneMex.Core.Streams;

namespace Branelor.DataInterface
{
    /// <summary>
    /// Stream GUIDs of MC_Rack files: one fixed GUID per buffer ID ("elec0001", "spks0001", ...), so that a file
    /// gets the same stream GUIDs each time it is opened.
    /// </summary>
    public static class McdGuidManager
    {
        /// <summary>
        /// The GUIDs handed out, by buffer ID; "dig_evt1" is the digital events stream made from digital data.
        /// </summary>
        public static readonly IDictionary<string, Guid> McdGuids = new ConcurrentDictionary<string, Guid> { ["dig_evt1"] = GuidFromBufferId("dig_evt1") };

        public static Guid GetGuidForStream(EnStreamType streamType, EnStreamSpecificType specificType, string bufferId)
        {
            // Each call stores the derived GUID again, so repeated calls give the same GUID, and
            // the dictionary holds every buffer ID asked for.
            return McdGuids[bufferId] = GuidFromBufferId(bufferId);
        }

        /// <summary>
        /// Buffer ID of the spike time stamp stream that is made from a spike stream ("spks0001" gives "spkt0001").
        /// </summary>
        public static string GetTimestampBufferIdFromSpikeBufferId(string spikeBufferId)
        {
            // Keeps everything after the first four characters; an ID shorter than four characters
            // throws.
            return "spkt" + spikeBufferId.Substring(4);
        }

        private static Guid GuidFromBufferId(string bufferId)
        {
            var bytes = new byte[16] { 0x4d, 0x43, 0x5f, 0x52, 0x61, 0x63, 0x6b, 0x00, 0, 0, 0, 0, 0, 0, 0, 0 };
            // At most the first eight characters of the ID fill the last eight bytes, so IDs that
            // share those eight characters share a GUID. Shorter IDs leave zero bytes.
            Encoding.ASCII.GetBytes(bufferId, 0, Math.Min(bufferId.Length, 8), bytes, 8);
            return new Guid(bytes);
        }
    }
}
