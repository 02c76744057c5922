/*
 * Builds a lookup from ten adapter types to their enum member names, made with ToString, so
 * renaming a member changes its string. The lookup is created once, when the static field is
 * initialized. Its indexer throws KeyNotFoundException for any adapter type outside the list.
 */
using System.Collections.Generic;
using System.Linq;
using Branelor.DeviceTools;

namespace Branelor.MeaConfigurations
{
    /// <summary>
    /// Names of the adapter types as the electrode types in MeaConfigurations.xml name them.
    /// </summary>
    internal static class DeviceStateHelper
    {
        internal static readonly IDictionary<DeviceID.EnAdapterType, string> adapterType = new[]
        {
            DeviceID.EnAdapterType.Mea21_256_Adapter1, DeviceID.EnAdapterType.Mea21_256_Adapter2, DeviceID.EnAdapterType.Mea21_256_Adapter3,
            DeviceID.EnAdapterType.Mea21_256_Adapter4, DeviceID.EnAdapterType.Mea21_256_Adapter5, DeviceID.EnAdapterType.VirtualAdapter,
            DeviceID.EnAdapterType.eAdapter, DeviceID.EnAdapterType.USB_Link1, DeviceID.EnAdapterType.USB_Link2, DeviceID.EnAdapterType.USB_Link3,
        }.ToDictionary(t => t, t => t.ToString());
    }
}
