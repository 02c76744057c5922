using System;


namespace NorneMex.Core.Streams
{
    /// <summary>
    /// Base class for sampling parameters.
    /// Must not be an interface so that YAXLib serializer does not complain.
    /// </summary>
    public class SampledDataSettings
    {
        /// <summary>
        /// 25000 Hz gives one sample every 40 µs. UnitConversionFactor starts at 0 and SIUnit at
        /// null.
        /// </summary>
        public SampledDataSettings()
        {
            SampleRate = 25000;
            ADCZero = 0;
        }


        public SampledDataSettings(decimal sampleRate, Int32 adcZero, Int64 nanoVPerAD, string unit)
        {
            SampleRate = sampleRate;
            ADCZero = adcZero;
            this.UnitConversionFactor = nanoVPerAD;
            this.SIUnit = unit;
        }

        
        /// <summary>
        ///     sample rate in samples/s = Hz
        /// </summary>
        public decimal SampleRate { get; set; }

        /// <summary>
        ///     the zeropoint of the AD converter
        /// </summary>
        public Int32 ADCZero { get; set; }

        /// <summary>
        ///     The multiplication factor for turning raw chunk data into [1e-15 * SiUnit] (in old room temp rigs in nanoVolt).
        ///     Sometimes with a rounding error.
        /// </summary>
        public Int64 UnitConversionFactor { get; set; }

        /// <summary>
        ///     SI unit of data
        /// </summary>
        public string SIUnit { get; set; }
        
        /// <summary>
        ///     Creates a deep copy of this SampledDataSettings.
        /// </summary>
        public SampledDataSettings Copy()
        {
            // MemberwiseClone is shallow, but every member is a value type or a string, so the
            // copy shares nothing that can be changed.
            return (SampledDataSettings)MemberwiseClone();
        }

        private Int64 Power(Int32 b, UInt32 e)
        {
            Int64 result = 1;
            while (e != 0)
            {
                if ((e & 1) == 1)
                {
                    result *= b;
                }
                b *= b;
                e >>= 1;
            }
            return result;
        }
    }
}
