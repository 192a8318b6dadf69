/*
 * Compares the reported Windows version against fixed thresholds: XP is 5.1, Vista 6.0, Windows 7
 * 6.1 and Windows 8 6.2.
 */
using System;

namespace App.Core
{
    public static class WindowsVersionChecks
    {
        public static bool IsXPOrLater()
        {
            if (Environment.OSVersion.Version.Major > 5) return true;
            return Environment.OSVersion.Version.Major >= 5 && Environment.OSVersion.Version.Minor >= 1;
        }

        public static bool IsVistaOrLater()
        {
            if (Environment.OSVersion.Version.Major > 6) return true;
            return Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 0;
        }

        public static bool IsWindows7OrLater()
        {
            // A higher major version passes outright; the same major version must also reach the
            // minor number. Example: 10.0 passes because 10 > 6, while 6.0 fails because 0 < 1.
            if (Environment.OSVersion.Version.Major > 6) return true;
            return Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 1;
        }

        public static bool IsWindows8OrLater()
        {
            if (Environment.OSVersion.Version.Major > 6) return true;
            return Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2;
        }
    }
}
