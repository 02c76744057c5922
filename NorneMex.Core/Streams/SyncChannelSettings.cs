/*
 * Holds a reference to the owning SyncPort, which is set through SetOwnPort and left out of YAXLib
 * serialization.
 */
using NorneMex.Core.Ports;
using YAXLib;

namespace NorneMex.Core.Streams
{
    public class SyncChannelSettings
    {
        [YAXDontSerialize]
        public SyncPort OwnPort { get; private set; }

        public void SetOwnPort(SyncPort getSyncOutPort)
        {
            OwnPort = getSyncOutPort;
        }
    }
}
