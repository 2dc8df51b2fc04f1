using System.Collections;

namespace Tellera.Common {
    /// <summary>
    /// Moves bits between a BitArray and a number; bit i of the array is 2^i.
    /// </summary>
    public static class BitArrayConverter {
        public static byte ToByte(BitArray bits) {
            byte value = 0;
            for (int i = 0; i < 8 && i < bits.Length; i++)
                if (bits[i]) value |= (byte)(1 << i);
            return value;
        }

        /// <summary>
        /// Writes the low count bits of value into bits, from start on.
        /// </summary>
        public static void Set(BitArray bits, int start, int count, uint value) {
            for (int i = 0; i < count; i++)
                bits[start + i] = ((value >> i) & 1) != 0;
        }
    }
}
