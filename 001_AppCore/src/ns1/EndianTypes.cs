namespace ns1
{
    public enum EndianTypes : byte
    {
        BigEndian = 1,
        LittleEndian = 0
    }
}
