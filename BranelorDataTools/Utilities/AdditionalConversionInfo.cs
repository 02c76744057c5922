namespace BranelorDataTools.Utilities
{
    /// <summary>
    /// Conversion parameters that the raw data files don't carry.
    /// </summary>
    public class AdditionalConversionInfo
    {
        /// <summary>
        /// ADC resolution used where a stream doesn't name its own.
        /// </summary>
        public int DefaultAdcBits { get; set; }
    }
}
