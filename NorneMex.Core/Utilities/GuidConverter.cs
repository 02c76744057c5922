/*
 * Converts a Guid to the 16 values of its byte array as ints, and converts such an array back. The
 * reverse conversion keeps only the low 8 bits of each int and returns null unless exactly 16
 * values are given.
 */
using System;
using System.Collections.Generic;

namespace NorneMex.Utilities
{
    public static class GuidConverter
    {
        public static System.Int32[] GuidToIntArray(System.Guid guid)
        {
            List<Int32> list = new List<int>();
            foreach (byte b in guid.ToByteArray())
            {
                list.Add(b);
            }

            return list.ToArray();
        }

        public static Guid? GuidFromIntArray(int[] array)
        {
            List<byte> list = new List<byte>();
            foreach (int num in array)
            {
                list.Add((byte) num);
            }

            if (list.Count != 16)
            {
                return null;
            }
            return new Guid(list.ToArray());
        }
    }
}
