namespace Fatx.Validation
{
    public static class XuidValidator
    {
        /// <summary>
        /// Offline XUIDs have 0xE as their top nibble.
        /// </summary>
        public static bool IsOfflineXuid(ulong xuid)
        {
            return (xuid >> 60) == 0xE;
        }

        /// <summary>
        /// Online XUIDs have 0x0009 as their top 16 bits.
        /// </summary>
        public static bool IsOnlineXuid(ulong xuid)
        {
            return (xuid >> 48) == 0x0009;
        }

        /// <summary>
        /// Team XUIDs have 0xFE as their top byte.
        /// </summary>
        public static bool IsTeamXuid(ulong xuid)
        {
            return (xuid >> 56) == 0xFE;
        }
    }
}
