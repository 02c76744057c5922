/*
 * Holds the scaling that turns raw ADC values into physical units and stores it as XML.
 * PhysicalUnitConversionFactors keeps a decimal factor, a unit string and a power-of-ten exponent,
 * and can split the factor into a long mantissa plus an exponent. PhysicalUnitInfoHandler owns one
 * instance of it and adds sample rate, user gain and ADC range data. The handler's setters compute
 * the factor in one of two ways and push it into the owned factors object: from ADC bits, range
 * and gain, or from a per-digit resolution divided by the user gain. Write and Read must keep the
 * same element order, because reading takes elements one after another rather than by name.
 */
using System;
using System.Xml;
using Branelor.Tools;

namespace Branelor.DeviceTools
{
    public class PhysicalUnitConversionFactors
    {
        /// <summary>
        /// Only settable inside this assembly through SetConversionFactor, or by Read and Copy, so
        /// outside callers change it through the handler's setters.
        /// </summary>
        public decimal ConversionFactor { get; private set; }

        public string Unit { get; set; }

        /// <summary>
        /// Power of ten that GetConversionFactorAsLongIntegralWithExp adds to the exponent it
        /// returns; stays 0 until set.
        /// </summary>
        public int Exponent { get; private set; }

        public PhysicalUnitConversionFactors()
        {
            Unit = "unknown";
        }

        /// <summary>
        /// Returns a new instance with the same three values, so the copy and the source can be
        /// changed independently.
        /// </summary>
        public static PhysicalUnitConversionFactors Copy(PhysicalUnitConversionFactors puc)
        {
            return new PhysicalUnitConversionFactors
            {
                ConversionFactor = puc.ConversionFactor,
                Unit = puc.Unit,
                Exponent = puc.Exponent
            };
        }

        internal void SetConversionFactor(decimal conversionFactor)
        {
            ConversionFactor = conversionFactor;
        }

        internal void SetExponent(int exponent)
        {
            Exponent = exponent;
        }

        /// <summary>
        /// Splits the factor into a whole-number mantissa and an exponent, then adds Exponent.
        /// Example: ConversionFactor 125000 with Exponent -12 takes the whole-number branch and
        /// yields (125000, -12, Unit).
        /// </summary>
        public (long longValue, int exp, string unit) GetConversionFactorAsLongIntegralWithExp()
        {
            long longValue;
            int exp = 0;

            // decimal % 1 is zero only for whole values, which convert directly with exponent 0.
            if (this.ConversionFactor % 1 == 0)
            {
                try
                {
                    longValue = decimal.ToInt64(this.ConversionFactor);
                }
                catch (OverflowException e)
                {
                    // Writes the overflow to the console and rethrows, so callers still receive
                    // the OverflowException.
                    Console.WriteLine(e);
                    throw;
                }
            }
            else
            {
                try
                {
                    Tuple<long, int> longExp;
                    // Factors above one million pass 9 as the second argument to
                    // DecimalFractionToLongExp; smaller ones use its default.
                    if (this.ConversionFactor > 1000000)
                    {
                        longExp = Branelor.Tools.Convert.DecimalFractionToLongExp(this.ConversionFactor, 9);
                    }
                    else
                    {
                        longExp = Branelor.Tools.Convert.DecimalFractionToLongExp(this.ConversionFactor);
                    }

                    longValue = longExp.Item1;
                    exp = longExp.Item2;
                }
                catch (OverflowException e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }

            return (longValue, exp + this.Exponent, Unit);
        }

        /// <summary>
        /// Writes a ConversionFactors element whose children are ConversionFactor, Unit and
        /// Exponent, in the order Read expects.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement("ConversionFactors");

            writer.WriteStartElement("ConversionFactor");
            writer.WriteValue(this.ConversionFactor);
            writer.WriteEndElement();

            writer.WriteElementString("Unit", this.Unit);

            writer.WriteStartElement("Exponent");
            writer.WriteValue(this.Exponent);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// The reader must be positioned on the ConversionFactors start element. Each
        /// ReadElementContentAs call consumes one child in written order and throws if the name, in
        /// the empty namespace, does not match.
        /// </summary>
        public void Read(XmlReader reader)
        {
            reader.ReadStartElement("ConversionFactors");

            this.ConversionFactor = reader.ReadElementContentAsDecimal("ConversionFactor", "");
            this.Unit = reader.ReadElementContentAsString("Unit", "");
            this.Exponent = reader.ReadElementContentAsInt("Exponent", "");

            reader.ReadEndElement();
        }
    }

    public class PhysicalUnitInfoHandler
    {
        /// <summary>
        /// Owned by this handler; Copy gives the copy its own instance rather than sharing this
        /// one.
        /// </summary>
        public PhysicalUnitConversionFactors ConversionFactors { get; private set; }

        public decimal SampleRate { get; set; }

        /// <summary>
        /// Defaults to 1 and is the divisor of the per-digit resolution in UpdateConversionFactor.
        /// </summary>
        public decimal UserDefinedGain { get; private set; }

        /// <summary>
        /// The zero voltage value.
        /// </summary>
        public int AdcZero { get; set; }

        /// <summary>
        /// Number of bits of the A/D converter.
        /// </summary>
        public int NumberOfAdcBits { get; set; }

        /// <summary>
        /// Minimum voltage range in micro Volt. ADC digital output for this voltage range
        /// </summary>
        public decimal VoltageRangeMinimumInMicroVolt { get; set; }

        /// <summary>
        /// Maximum voltage range in micro Volt. ADC digital output for this voltage range
        /// </summary>
        public decimal VoltageRangeMaximumInMicroVolt { get; set; }

        /// <summary>
        /// Data range maximum, equals 2*(2^NumberOfAdcBits - AdcZero)
        /// </summary>
        public decimal RangeMaximum { get; set; }

        /// <summary>
        /// Data range minimum, equals 2*(AdcZero – 2^NumberOfAdcBits)
        /// </summary>
        public decimal RangeMinimum { get; set; }

        /// <summary>
        /// Physical unit (mV, µV, pA, V, µA...)
        /// </summary>
        public string RangeUnit { get; set; }

        public PhysicalUnitInfoHandler()
        {
            ConversionFactors = new PhysicalUnitConversionFactors();
            UserDefinedGain = 1;
        }

        /// <summary>
        /// Copies every property except RangeUnit, which stays null in the new handler.
        /// </summary>
        public static PhysicalUnitInfoHandler Copy(PhysicalUnitInfoHandler puih)
        {
            return new PhysicalUnitInfoHandler
            {
                ConversionFactors = PhysicalUnitConversionFactors.Copy(puih.ConversionFactors),
                SampleRate = puih.SampleRate,
                UserDefinedGain = puih.UserDefinedGain,
                AdcZero = puih.AdcZero,
                NumberOfAdcBits = puih.NumberOfAdcBits,
                VoltageRangeMinimumInMicroVolt = puih.VoltageRangeMinimumInMicroVolt,
                VoltageRangeMaximumInMicroVolt = puih.VoltageRangeMaximumInMicroVolt,
                RangeMaximum = puih.RangeMaximum,
                RangeMinimum = puih.RangeMinimum,
                RangeUnit = puih.RangeUnit
            };
        }

        /// <summary>
        /// Return default handler to make sure there is no inconsistent data.
        /// </summary>
        /// <returns></returns>
        public static PhysicalUnitInfoHandler GetDummyHandler()
        {
            // The initializer swaps in a second fresh factors object in place of the one the
            // constructor made. Exponent stays 0 and UserDefinedGain stays 1.
            PhysicalUnitInfoHandler physUnitInfo = new PhysicalUnitInfoHandler
            {
                ConversionFactors = new PhysicalUnitConversionFactors()
            };
            physUnitInfo.SetConversionFactor(1);
            physUnitInfo.SampleRate = 10000;
            physUnitInfo.ConversionFactors.Unit = "V";

            return physUnitInfo;
        }

        public decimal GetConversionFactor()
        {
            return ConversionFactors.ConversionFactor;
        }

        /// <summary>
        /// Unit and Exponent forward to the owned ConversionFactors; the Exponent setter goes
        /// through SetExponent because that property's own setter is private.
        /// </summary>
        public string Unit
        {
            get => ConversionFactors.Unit;
            set => ConversionFactors.Unit = value;
        }

        public int Exponent
        {
            get => ConversionFactors.Exponent;
            set => ConversionFactors.SetExponent(value);
        }

        public decimal GetSampleRate()
        {
            return SampleRate;
        }

        /// <summary>
        /// Leaves UserDefinedGain untouched; the gain passed here is used only for this one
        /// calculation.
        /// </summary>
        public void SetConversionFactor(int resolution, long voltageRange, decimal gain)
        {
            decimal conversionFactor = CalculateConversionFactor(resolution, voltageRange, gain);

            ConversionFactors.SetConversionFactor(conversionFactor);
        }

        public void SetSampleRate(decimal sampleRate)
        {
            SampleRate = sampleRate;
        }

        public (long longValue, int exp, string unit) GetConversionFactorAsLongIntegralWithExp()
        {
            return ConversionFactors.GetConversionFactorAsLongIntegralWithExp();
        }

        /// <summary>
        /// Divides twice the range, scaled by 10^9, by the gain and by 2^numberOfBits. Example: 16
        /// bits, range 4 and gain 1 give 8,000,000,000 / 65536 = 122070.3125.
        /// </summary>
        private decimal CalculateConversionFactor(int numberOfBits, long voltageRange, decimal gain)
        {
            int maxNumberOfBits = (int) (1L << numberOfBits);

            // Create the conversion factor - pico volts per ADC bit
            decimal calcConversionFactor = ((decimal) (voltageRange * 2 * 1000 * 1000 * 1000)) /
                                           gain / maxNumberOfBits;

            return calcConversionFactor;
        }

        /// <summary>
        /// Always writes Version 3 and every field Read accepts for that version; RangeUnit is not
        /// written.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement("PhysicalUnitInfoHandler");
            writer.WriteAttributeString("Version", "3");

            ConversionFactors.Write(writer);

            writer.WriteElementString("SampleRate", XmlConvert.ToString(SampleRate));

            writer.WriteElementString("UserDefinedGain", XmlConvert.ToString(UserDefinedGain));

            writer.WriteElementString("AdcZero", XmlConvert.ToString(AdcZero));

            writer.WriteElementString("NumberOfAdcBits", XmlConvert.ToString(NumberOfAdcBits));

            writer.WriteElementString("VoltageRangeMinimumInMicroVolt", XmlConvert.ToString(VoltageRangeMinimumInMicroVolt));

            writer.WriteElementString("VoltageRangeMaximumInMicroVolt", XmlConvert.ToString(VoltageRangeMaximumInMicroVolt));
            
            writer.WriteElementString("RangeMaximum", XmlConvert.ToString(RangeMaximum));

            writer.WriteElementString("RangeMinimum", XmlConvert.ToString(RangeMinimum));


            writer.WriteEndElement();
        }

        public void Read(XmlReader reader)
        {
            int version = 0;
            // The Version attribute is read before ReadStartElement, so the reader must sit on the
            // PhysicalUnitInfoHandler start element. A missing attribute leaves version 0.
            int count = reader.AttributeCount;
            if (count > 0)
            {
                string temp = reader.GetAttribute("Version");

                if (temp != null)
                {
                    version = int.Parse(temp);
                }
            }

            reader.ReadStartElement("PhysicalUnitInfoHandler");

            ConversionFactors.Read(reader);

            SampleRate = reader.ReadElementContentAsDecimal("SampleRate", string.Empty);

            UserDefinedGain = reader.ReadElementContentAsDecimal("UserDefinedGain", string.Empty);

            // Each version step adds elements: 1 adds AdcZero and NumberOfAdcBits, 2 the voltage
            // range pair, 3 RangeMaximum and RangeMinimum. When older data is read, fields from
            // newer steps keep their current values.
            if (version > 0)
            {
                AdcZero = reader.ReadElementContentAsInt("AdcZero", string.Empty);
                NumberOfAdcBits = reader.ReadElementContentAsInt("NumberOfAdcBits", string.Empty);
            }

            if (version > 1)
            {
                VoltageRangeMinimumInMicroVolt = reader.ReadElementContentAsDecimal("VoltageRangeMinimumInMicroVolt", string.Empty);
                VoltageRangeMaximumInMicroVolt = reader.ReadElementContentAsDecimal("VoltageRangeMaximumInMicroVolt", string.Empty);
            }

            if (version > 2)
            {
                RangeMaximum = reader.ReadElementContentAsDecimal("RangeMaximum", string.Empty);
                RangeMinimum = reader.ReadElementContentAsDecimal("RangeMinimum", string.Empty);
            }


            reader.ReadEndElement();
        }

        /// <summary>
        /// Stores the gain first, because UpdateConversionFactor divides by the stored value.
        /// </summary>
        public void SetUserDefinedGainAndUpdateConversionFactor(decimal gain, int resolutionPerDigitInPicoVolt)
        {
            UserDefinedGain = gain;
            UpdateConversionFactor(resolutionPerDigitInPicoVolt);
        }

        private void UpdateConversionFactor(int resolutionPerDigitInPicoVolt)
        {
            // An int divided by a decimal yields a decimal. Example: 100000 at gain 10 gives
            // 10000. A gain of 0 throws DivideByZeroException.
            ConversionFactors.SetConversionFactor(resolutionPerDigitInPicoVolt / UserDefinedGain);
        }

        /// <summary>
        /// No Gain
        /// </summary>
        /// <param name="conversionFactor"></param>
        public void SetConversionFactor(decimal conversionFactor)
        {
            ConversionFactors.SetConversionFactor(conversionFactor);
        }
    }
}
