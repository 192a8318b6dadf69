// Stand-in for the Windows raw-device calls (kernel32 CreateFile and the disk geometry and
// length queries). Paths open as ordinary files. \\.\PHYSICALDRIVEn opens the image file that
// entry n of the PHYSICAL_DRIVE_IMAGES environment variable names (entries separated by ';').
namespace App.Core
{
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;

    public static class DeviceInterop
    {
        public const string PhysicalDriveImagesVariable = "PHYSICAL_DRIVE_IMAGES";
        private const string PhysicalDrivePrefix = @"\\.\PHYSICALDRIVE";

        private static readonly ConditionalWeakTable<SafeFileHandle, FileStream> OpenFiles = new ConditionalWeakTable<SafeFileHandle, FileStream>();

        public enum FileAccessMode : uint
        {
            GenericAll = 0x10000000,
            GenericReadWrite = 0xC0000000
        }

        public enum FileShareMode : uint
        {
            Read = 1
        }

        public enum FileCreationMode : uint
        {
            OpenExisting = 3
        }

        [Flags]
        public enum FileFlags : uint
        {
            Normal = 0x80,
            RandomAccess = 0x10000000,
            NoBuffering = 0x20000000,
            WriteThrough = 0x80000000
        }

        public struct DiskGeometry
        {
            public uint BytesPerSector;
        }

        /// <summary>
        /// Both access modes grant reading and writing. A file that cannot be opened gives an
        /// invalid handle, as Windows does.
        /// </summary>
        public static SafeFileHandle CreateFile(string path, FileAccessMode access, FileShareMode share, IntPtr securityAttributes, FileCreationMode creation, FileFlags flags, IntPtr template)
        {
            string location = path;
            if (path.StartsWith(PhysicalDrivePrefix, StringComparison.OrdinalIgnoreCase))
            {
                string[] images = (Environment.GetEnvironmentVariable(PhysicalDriveImagesVariable) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                int drive;
                if (!int.TryParse(path.Substring(PhysicalDrivePrefix.Length), out drive) || drive < 0 || drive >= images.Length)
                {
                    return new SafeFileHandle(new IntPtr(-1), true);
                }
                location = images[drive];
            }
            FileStream file;
            try
            {
                FileOptions options = (flags & FileFlags.WriteThrough) != 0 ? FileOptions.WriteThrough : FileOptions.None;
                file = new FileStream(location, (FileMode)creation, FileAccess.ReadWrite, (FileShare)share, 4096, options);
            }
            catch (IOException)
            {
                return new SafeFileHandle(new IntPtr(-1), true);
            }
            // The returned handle owns the open file, as a Windows handle does: closing it closes
            // the file, and the stream it came from is never closed.
            GC.SuppressFinalize(file);
            SafeFileHandle handle = new SafeFileHandle(file.SafeFileHandle.DangerousGetHandle(), true);
            OpenFiles.Add(handle, file);
            return handle;
        }

        public static DiskGeometry GetDiskGeometry(SafeFileHandle handle)
        {
            return new DiskGeometry { BytesPerSector = 0x200 };
        }

        public static long GetDiskSize(SafeFileHandle handle)
        {
            FileStream file;
            return OpenFiles.TryGetValue(handle, out file) ? file.Length : 0L;
        }
    }
}
