/*
 * Computes a 16-bit checksum over length bytes of buffer from start, feeding each byte through the
 * register one bit at a time, most significant bit first.
 */
using System;

namespace PelnoNor
{
    /// <summary>
    /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection, no final XOR.
    /// </summary>
    public class CRC16
    {
        /// <summary>
        /// The buffer is only read; a range running past its end throws, and a length of zero
        /// returns 0xFFFF.
        /// </summary>
        public static ushort Make(ref byte[] buffer, int start, int length)
        {
            ushort crc = 0xFFFF;

            for (int i = start; i < start + length; i++)
            {
                crc ^= (ushort)(buffer[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    // A set top bit is shifted out, so the polynomial is XORed in.
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc = (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
