using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace App.Core
{
    public static class ByteHelpers
    {
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Decodes a FAT-style packed time: bits 25-31 year - 1980, 21-24 month, 16-20 day, 11-15
        /// hour, 5-10 minute, 0-4 seconds / 2. A value that names no real time gives
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(int fatTime)
        {
            int year = 1980 + ((fatTime >> 25) & 0x7F);
            int month = (fatTime >> 21) & 0xF;
            int day = (fatTime >> 16) & 0x1F;
            int hour = (fatTime >> 11) & 0x1F;
            int minute = (fatTime >> 5) & 0x3F;
            int second = (fatTime & 0x1F) * 2;
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
            {
                return DateTime.MinValue;
            }
            return new DateTime(year, month, day, hour, minute, second);
        }

        public static int ToFatTime(DateTime time)
        {
            return ((time.Year - 1980) << 25) | (time.Month << 21) | (time.Day << 16) | (time.Hour << 11) | (time.Minute << 5) | (time.Second / 2);
        }

        public static double CalculatePercentage(long part, long whole)
        {
            return (double)part / whole * 100.0;
        }

        /// <summary>
        /// 16384 gives "16 KB" and 1610612736 gives "1.5 GB".
        /// </summary>
        public static string FormatSize(long size)
        {
            double value = size;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < SizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return string.Format("{0:0.##} {1}", value, SizeUnits[unit]);
        }

        public static byte[] GenerateRandomByteArray(int length)
        {
            byte[] data = new byte[length];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(data);
            }
            return data;
        }

        public static string ToHexString(long value)
        {
            return "0x" + value.ToString("X");
        }

        public static void LogException(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }

        /// <summary>
        /// Fills the whole array with value and returns it.
        /// </summary>
        public static byte[] Fill(this byte[] array, byte value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
            return array;
        }

        /// <summary>
        /// Total size of the files in a folder and its subfolders; each file adds one to
        /// itemCount.
        /// </summary>
        public static long GetFolderSize(DirectoryInfo directory, ref long itemCount)
        {
            long size = 0L;
            foreach (FileInfo file in directory.GetFiles("*", SearchOption.AllDirectories))
            {
                size += file.Length;
                itemCount++;
            }
            return size;
        }
    }
}
