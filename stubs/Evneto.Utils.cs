// Stand-in for the outside Evneto.Utils library's byte helpers, written from what GSDItemHeader calls.
using System;
using System.Linq;

namespace Evneto.Utils
{
    public static class ByteExtensions
    {
        /// <summary>
        /// One byte a character (the low byte of each).
        /// </summary>
        public static byte[] ToByteArray(this char[] chars)
        {
            return chars.Select(c => (byte)c).ToArray();
        }

        /// <summary>
        /// In BitConverter's byte order.
        /// </summary>
        public static byte[] ToBytes(this UInt16 value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
