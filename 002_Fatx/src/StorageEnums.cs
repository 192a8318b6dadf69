namespace Fatx
{
    /// <summary>
    /// Named constants with numbered members; the members carry only their numeric values, so code
    /// should use the value, not the member name.
    /// </summary>
    public static class StorageEnums
    {
        public enum ClusterFlag : byte
        {
            Value0 = 0,
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7
        }
        /// <summary>
        /// Backed by long because several offsets exceed the Int32 range, for example 4295491584.
        /// </summary>
        public enum BlockOffset : long
        {
            Value0 = 524288L,
            Value1 = 2148007936L,
            Value2 = 4295491584L,
            Value3 = 4396154880L,
            Value4 = 4496818176L,
            Value5 = 4713021440L,
            Value6 = 4847239168L,
            Value7 = 5115674624L
        }
        /// <summary>
        /// Value0 and Value1 share 2147483648, so converting that number back to a member name will
        /// not reliably give either one.
        /// </summary>
        public enum FileAttribute : long
        {
            Value0 = 2147483648L,
            Value1 = 2147483648L,
            Value2 = 100663296L,
            Value3 = 33554432L,
            Value4 = 216203264L,
            Value5 = 134217728L,
            Value6 = 268435456L
        }
        public enum VolumeCode : byte
        {
            Value0 = 0,
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7,
            Value8 = 8,
            Value9 = 9,
            Value10 = 10
        }
        public enum ChecksumMode : byte
        {
            Value0 = 0,
            Value1 = 1
        }
        /// <summary>
        /// MarkerKind.Value1 and EndMarker.Value0 hold the same value, 8384512; keep them in step
        /// if either changes.
        /// </summary>
        public enum MarkerKind : long
        {
            Value0 = 0L,
            Value1 = 8384512L
        }
        public enum EndMarker : long
        {
            Value0 = 8384512L
        }
        public enum StatusCode : byte
        {
            Value0 = 0,
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5
        }
        public enum RegionOffset : long
        {
            Value0 = 0L,
            Value1 = 134217728L,
            Value2 = 201326592L,
            Value3 = 234881024L,
            Value4 = 335544320L,
            Value5 = 551747584L
        }
        public enum AreaOffset : long
        {
            Value0 = 134217728L,
            Value1 = 67108864L,
            Value2 = 33554432L,
            Value3 = 100663296L,
            Value4 = 216203264L
        }
        public enum HeaderVersion : byte
        {
            Value0 = 0,
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4
        }
        public enum PayloadOffset : long
        {
            Value0 = 1024L,
            Value1 = 134218752L,
            Value2 = 201327616L,
            Value3 = 301990912L,
            Value4 = 536870912L
        }
        public enum SectionOffset : long
        {
            Value0 = 134217728L,
            Value1 = 67108864L,
            Value2 = 100663296L,
            Value3 = 216203264L
        }
    }
}
