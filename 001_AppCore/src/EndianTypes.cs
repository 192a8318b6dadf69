/*
 * Byte-order selector passed to the binary reader and writer; LittleEndian is the zero default.
 */
namespace App.Core
{
    public enum EndianTypes : byte
    {
        BigEndian = 1,
        LittleEndian = 0
    }
}
