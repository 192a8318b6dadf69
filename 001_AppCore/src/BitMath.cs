/*
 * Bit helpers that round a 32-bit value up to a 4096-byte boundary and count trailing zero bits of
 * 32- or 64-bit values by scanning upward from bit zero.
 */
namespace App.Core
{
    public static class BitMath
    {
        public static uint AlignToPage(uint value)
        {
            // Addition binds tighter than &, so 0x1001 becomes 0x2000 and an already aligned
            // 0x1000 stays 0x1000.
            return value + 0xFFF & 0xFFFFF000;
        }

        public static uint CountTrailingZeros32(uint value)
        {
            // The scan stops at 32 bits, so zero gives 32, which fits the uint cast.
            return (uint)CountZeroBits(value, 0x20);
        }

        public static ulong CountTrailingZeros64(ulong value)
        {
            return CountZeroBits(value, 0x40);
        }

        /// <summary>
        /// Counts zeros from bit 0 up to the lowest set bit: 0x10 gives 4, and zero gives bitCount.
        /// </summary>
        private static ulong CountZeroBits(ulong value, int bitCount)
        {
            ulong count = 0L;
            for (int i = 0; i < bitCount; i++)
            {
                if ((((long)value) & (1L << i)) == 0L)
                {
                    count += 1L;
                }
                else
                {
                    break;
                }
            }
            return count;
        }
    }
}
