/*
 * Holds the hardware IDs added to and removed from a channel selection. It stores the given lists
 * by reference, without copying them.
 */
using System.Collections.Generic;

namespace NorneMex.Core.Ports
{
    public class ChannelChangedActionInfo
    {
        public List<int> SelectedChannelsAdded { get; private set; }
        public List<int> SelectedChannelsRemoved { get; private set; }

        public ChannelChangedActionInfo(List<int> selectedChannelsAdded, List<int> selectedChannelsRemoved)
        {
            SelectedChannelsAdded = selectedChannelsAdded;
            SelectedChannelsRemoved = selectedChannelsRemoved;
        }
    }
}
