/*
 * Abstract base for device instrument settings, adding nothing to InstrumentSettings.
 */
namespace NorneMex.Core.Instruments.Accessories
{
    public abstract class DeviceInstrumentSettings : InstrumentSettings
    {
        protected DeviceInstrumentSettings()
        {
        }
    }
}
