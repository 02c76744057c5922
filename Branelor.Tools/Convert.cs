using System;

namespace Branelor.Tools
{
    public static class Convert
    {
        /// <summary>
        /// Splits a decimal into an integral mantissa and a power of ten (value = mantissa * 10^exp),
        /// keeping at most <paramref name="digits"/> fractional digits.
        /// </summary>
        public static Tuple<long, int> DecimalFractionToLongExp(decimal value, int digits = 12)
        {
            int exp = 0;
            for (value = decimal.Round(value, digits); value % 1 != 0; exp--)
            {
                value *= 10;
            }
            return Tuple.Create(decimal.ToInt64(value), exp);
        }
    }
}
