/*
 * Converts byte arrays to and from text of two-digit hex values, each followed by a space, so
 * {0x0A, 0xFF} becomes "0A FF ".
 */
using System;

namespace Sollanor.Hardware.Drivers
{
    class HexCon
    {
        public static string ByteToString(byte[] InBytes)
        {
            string OutString = "";
            foreach (Byte InByte in InBytes)
            {
                OutString = OutString + string.Format("{0:X2} ", InByte);
            }
            return OutString;
        }

        public static byte[] StringToByte(string InString)
        {
            string[] ByteStrings = InString.Split(" ".ToCharArray());
            // The piece after the final space is dropped, so input must end with a space, as
            // ByteToString produces.
            byte[] ByteOut = new byte[ByteStrings.Length - 1];

            for (int i = 0; i <= ByteStrings.Length - 2; i++)
            {
                ByteOut[i] = Convert.ToByte(("0x" + ByteStrings[i]), 16);
            }
            return ByteOut;
        }
    }
}
