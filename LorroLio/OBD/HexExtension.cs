/*
 * Parses hexadecimal characters and even-length hex strings into integers.
 */
using System;

namespace LorroLio.OBD
{
    public static class HexExtension
    {
        public static int GetHexVal(this char hex)
        {
            int val = hex;
            // Digits subtract 48, 'A' to 'F' subtract 55 and 'a' to 'f' subtract 87, so both 'B'
            // and 'b' give 11; other characters are not rejected.
            return val - (val < 58 ? 48 : val < 97 ? 55 : 87);
        }

        public static int GetHexVal(this string hex)
        {
            if (hex.Length % 2 == 1)
            {
                throw new ArgumentException("The binary key cannot have an odd number of digits");
            }

            int val = 0;
            foreach (var c in hex)
            {
                val <<= 4;
                val += c.GetHexVal();
            }

            return val;
        }
    }
}
