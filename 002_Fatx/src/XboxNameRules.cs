namespace Fatx
{
    internal static class XboxNameRules
    {
        /// <summary>
        /// One little-endian bit for each character from 0 to 127 that a FATX name may not hold:
        /// the control characters and " * / : &lt; &gt; ? \ |.
        /// </summary>
        internal static readonly byte[] XboxIllegalNameTable =
        {
            0xFF, 0xFF, 0xFF, 0xFF,
            0x04, 0x84, 0x00, 0xD4,
            0x00, 0x00, 0x00, 0x10,
            0x00, 0x00, 0x00, 0x10
        };
    }
}
