/*
 * Converts 32-bit and 16-bit integers to and from little-endian bytes in any byte list. The reader
 * uses it for the 4-byte length prefix, and message parsing uses it for the header fields.
 */
using System;
using System.Collections.Generic;

namespace BasicCard.Terminals.VirtRdr
{
    static class NativeTool
    {
        /// <summary>
        /// Writes the low byte first into four slots from offset. Example: 0x0102 becomes 02 01 00
        /// 00.
        /// </summary>
        public static void CopyIntNative(int val, IList<byte> target, int offset)
        {
            target[offset] = (byte)(val & 0x000000FF);
            target[1 + offset] = (byte)((val >> 8) & 0x000000FF);
            target[2 + offset] = (byte)((val >> 16) & 0x000000FF);
            target[3 + offset] = (byte)((val >> 24) & 0x000000FF);
        }

        public static void CopyWordNative(int val, IList<byte> target, int offset)
        {
            target[offset] = (byte)(val & 0x000000FF);
            target[1 + offset] = (byte)((val >> 8) & 0x000000FF);
        }

        /// <summary>
        /// Example: 0B 00 00 00 parses to 11. A top byte of 0x80 or more yields a negative int,
        /// which the length range check in ReceiveMessage rejects.
        /// </summary>
        public static int ParseNativeInt(IList<byte> source, int offset)
        {
            return source[offset] + (source[offset + 1] << 8) + (source[offset + 2] << 16) + (source[offset + 3] << 24);
        }

        /// <summary>
        /// Example: 03 00 parses to 3.
        /// </summary>
        public static UInt16 ParseNativeWord(IList<byte> source, int offset)
        {
            return (UInt16)(source[offset] + (source[offset + 1] << 8));
        }
    }
}
