using App.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fatx
{
    /// <summary>
    /// Wraps a content package file, plus its separate data files when the package uses SVOD. The
    /// package is read once and then queried.
    /// </summary>
    public sealed class ContentDevice : IDisposable
    {
        private DiskStreamBase device;

        private List<FileSystemItem> rootItems;

        private bool isOpen;

        private bool isDisposed;

        private bool hasBeenRead;

        private XContentPackage package;

        private List<DiskStreamBase> externalDataFiles;

        /// <summary>
        /// Data blocks covered per hash level: 170, then 170 squared (28900), then 170 cubed
        /// (4913000).
        /// </summary>
        private readonly uint[] hashBlockCounts = { 170u, 28900u, 4913000u };

        /// <summary>
        /// Remains -1 until Read runs, and is set back to -1 on dispose. It is 0 or 1 for STFS,
        /// depending on the read-only flag.
        /// </summary>
        private int blockShift = -1;

        /// <summary>
        /// The file is opened read-write, so read-only files make this constructor throw.
        /// </summary>
        public ContentDevice(string path) : this(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        {
        }

        public ContentDevice(Stream stream)
        {
            if (!stream.CanRead || !stream.CanWrite)
            {
                throw new Exception("ContentDevice: Invalid STFS device specified. It doesn't support reading/writing.");
            }
            device = new DiskStreamBase(stream, EndianTypes.BigEndian);
            if (PeekFileSystem(device.Stream) != XContentMetadata.XContentFileSystems.STFS)
            {
                throw new Exception("ContentDevice: Specified STFS device does not utilize the required file system. Make sure you are using the proper constructor.");
            }
            IsOpen = true;
        }

        public ContentDevice(string path, DirectoryInfo dataFolder)
        {
            if (!dataFolder.Exists)
            {
                throw new Exception("ContentDevice: Invalid SVOD data folder specified. It doesn't exist.");
            }
            device = new DiskStreamBase(path, EndianTypes.BigEndian, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            if (!device.Stream.CanRead || !device.Stream.CanWrite)
            {
                throw new Exception("ContentDevice: Failed to create a usable IO.");
            }
            if (PeekFileSystem(device.Stream) != XContentMetadata.XContentFileSystems.SVOD)
            {
                throw new Exception("ContentDevice: Specified SVOD device does not utilize the required file system. Make sure you are using the proper constructor.");
            }
            // Data files are sorted by name, so their order sets their index; this matters because
            // size is checked by position.
            ExternalDataFiles = new List<DiskStreamBase>();
            foreach (FileInfo current in dataFolder.GetFiles().OrderBy(GetFileName))
            {
                ExternalDataFiles.Add(new DiskStreamBase(current.FullName, EndianTypes.BigEndian, FileMode.Open, FileAccess.ReadWrite, FileShare.Read));
            }
            IsOpen = true;
        }

        public ContentDevice(Stream stream, List<DiskStreamBase> dataFiles)
        {
            if (!stream.CanRead || !stream.CanWrite)
            {
                throw new Exception("ContentDevice: Invalid SVOD device specified. It doesn't support reading/writing.");
            }
            if (dataFiles.Count <= 0)
            {
                throw new Exception("ContentDevice: Invalid SVOD data file IO list specified. There are no IOs in the list.");
            }
            device = new DiskStreamBase(stream, EndianTypes.BigEndian);
            if (PeekFileSystem(device.Stream) != XContentMetadata.XContentFileSystems.SVOD)
            {
                throw new Exception("ContentDevice: Specified SVOD device does not utilize the required file system. Make sure you are using the proper constructor.");
            }
            ExternalDataFiles = dataFiles;
            IsOpen = true;
        }

        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
            private set
            {
                isOpen = value;
            }
        }

        public bool IsDisposed
        {
            get
            {
                return isDisposed;
            }
            private set
            {
                isDisposed = value;
            }
        }

        public bool HasBeenRead
        {
            get
            {
                return hasBeenRead;
            }
            private set
            {
                hasBeenRead = value;
            }
        }

        public XContentPackage Package
        {
            get
            {
                return package;
            }
            private set
            {
                package = value;
            }
        }

        internal List<DiskStreamBase> ExternalDataFiles
        {
            get
            {
                return externalDataFiles;
            }
            private set
            {
                externalDataFiles = value;
            }
        }

        /// <summary>
        /// Reads the big-endian file-system type at byte 937; the stream must be at least 941 bytes
        /// so all four bytes fit.
        /// </summary>
        public static XContentMetadata.XContentFileSystems PeekFileSystem(Stream stream)
        {
            if (stream.Length < 941L)
            {
                throw new Exception("ContentDevice.PeekFileSystem: Invalid content device specified. It is too small.");
            }
            // Moves the stream position and does not restore it; callers seek again before
            // reading.
            stream.Position = 937L;
            byte[] array = new byte[4];
            stream.Read(array, 0, array.Length);
            Array.Reverse(array);
            return (XContentMetadata.XContentFileSystems)BitConverter.ToUInt32(array, 0);
        }

        public static XContentPackage.XContentSignatureTypes PeekMagic(Stream stream)
        {
            if (stream.Length < 4L)
            {
                throw new Exception("ContentDevice.PeekMagic: Invalid content device specified. It is too small.");
            }
            stream.Position = 0L;
            byte[] array = new byte[4];
            stream.Read(array, 0, array.Length);
            Array.Reverse(array);
            // The four bytes are reversed before conversion because the field is big-endian and
            // BitConverter here reads little-endian.
            return (XContentPackage.XContentSignatureTypes)BitConverter.ToUInt32(array, 0);
        }

        /// <summary>
        /// May run only once per instance; a second call throws rather than parsing again.
        /// </summary>
        public void Read()
        {
            if (IsOpen && !IsDisposed)
            {
                if (HasBeenRead)
                {
                    throw new Exception("ContentDevice.Read: The content device has already been read.");
                }
                device.Seek(0L);
                Package = new XContentPackage(this);
                Package.Read(device.Reader);
                if (Package.Metadata.FileSystem == XContentMetadata.XContentFileSystems.SVOD)
                {
                    ValidateDataFiles();
                }
                // The shift is 1 when the volume is not read-only and 0 when it is, so each hash
                // step takes up one or two backing blocks.
                this.blockShift = ((Package.Metadata.FileSystem != XContentMetadata.XContentFileSystems.SVOD) ? (Package.Metadata.STFSVolumeDescriptor.Features.IsReadOnly ? 0 : 1) : -1);
                HasBeenRead = true;
                return;
            }
            throw new Exception("ContentDevice.Read: The content device is not open.");
        }

        public void Write()
        {
            if (!IsOpen || IsDisposed)
            {
                throw new Exception("ContentDevice.Write: The content device is not open.");
            }
            if (!HasBeenRead)
            {
                throw new Exception("ContentDevice.Write: The content device has not been read.");
            }
            device.Seek(0L);
            // Writes the header data back at offset 0 and flushes; it needs a prior Read so that
            // Package exists.
            Package.Write(device.Writer);
            device.Stream.Flush();
        }

        public override string ToString()
        {
            return Package.Metadata.FileSystem.ToString();
        }

        /// <summary>
        /// Closes the streams but keeps the object; Dispose also clears the cached state.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            if (device != null)
            {
                device.Close();
            }
            if (ExternalDataFiles != null)
            {
                ExternalDataFiles.ForEach(CloseDataFile);
            }
            IsOpen = false;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            if (device != null)
            {
                device.Dispose();
            }
            device = null;
            if (ExternalDataFiles != null)
            {
                ExternalDataFiles.ForEach(DisposeDataFile);
            }
            ExternalDataFiles = null;
            rootItems = null;
            Package = null;
            blockShift = -1;
            IsOpen = false;
            IsDisposed = true;
        }

        ~ContentDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Lists root entries only from a single 4096-byte block of up to 64 entries, and caches
        /// the list after the first call.
        /// </summary>
        public List<FileSystemItem> GetRootItems()
        {
            if (!IsOpen || IsDisposed)
            {
                throw new Exception("ContentDevice.STFSGetRootFileSystemItems: The content device is not open.");
            }
            if (!HasBeenRead)
            {
                throw new Exception("ContentDevice.STFSGetRootFileSystemItems: The content device has not been read.");
            }
            if (Package.Metadata.FileSystem == XContentMetadata.XContentFileSystems.SVOD)
            {
                throw new Exception("ContentDevice.STFSGetRootFileSystemItems: Invalid operation for SVOD volumes.");
            }
            if (rootItems != null)
            {
                return rootItems;
            }
            rootItems = new List<FileSystemItem>();
            device.Seek(GetBlockOffset(Package.Metadata.STFSVolumeDescriptor.DirectoryFirstBlockNumber));
            using (DiskStreamBase streamIO = new DiskStreamBase(device.Reader.ReadBytes(4096), EndianTypes.BigEndian))
            {
                for (int i = 0; i < 64; i++)
                {
                    FileSystemItem item = new FileSystemItem();
                    item.Read(streamIO.Reader);
                    // An entry with an empty name ends the listing.
                    if (string.IsNullOrEmpty(item.Name))
                    {
                        break;
                    }
                    rootItems.Add(item);
                }
            }
            return rootItems;
        }

        /// <summary>
        /// Turns a logical data-block number into its physical block by skipping the hash blocks
        /// placed between data blocks at each level.
        /// </summary>
        private uint ComputeBackingBlockNumber(uint blockNumber)
        {
            // With shift 1, block 0 maps to 0 + 2 = 2, and block 170 maps to 2*2 + 170 = 174
            // before the next level is added.
            uint result = ((blockNumber + hashBlockCounts[0]) / hashBlockCounts[0] << blockShift) + blockNumber;
            if (blockNumber < hashBlockCounts[0])
            {
                return result;
            }
            result = ((blockNumber + hashBlockCounts[1]) / hashBlockCounts[1] << blockShift) + result;
            if (blockNumber < hashBlockCounts[1])
            {
                return result;
            }
            // Blocks past the second level also skip the one top-level hash block.
            return result + (uint)(1 << blockShift);
        }

        private uint GetBlockOffset(uint blockNumber)
        {
            // Blocks are 4096 bytes, hence the shift by 12, and they start after the package
            // headers.
            return Package.SwappedSizeOfHeaders + (ComputeBackingBlockNumber(blockNumber) << 12);
        }

        public byte[] ReadFileBytes(string fileName)
        {
            if (!IsOpen || IsDisposed)
            {
                throw new Exception("ContentDevice.STFSReadFileBytes: The content device is not open.");
            }
            if (!HasBeenRead)
            {
                throw new Exception("ContentDevice.STFSReadFileBytes: The content device has not been read.");
            }
            if (Package.Metadata.FileSystem == XContentMetadata.XContentFileSystems.SVOD)
            {
                throw new Exception("ContentDevice.STFSReadFileBytes: Invalid operation for SVOD volumes.");
            }
            FileSystemItem foundItem = null;
            // When several names match, the last one wins; matching ignores case.
            foreach (FileSystemItem current in GetRootItems().Where(new FileNameMatcher { fileName = fileName }.MatchesName))
            {
                foundItem = current;
            }
            if (foundItem == null)
            {
                throw new Exception(string.Format("ContentDevice.ReadFileBytes: {0} not found.", fileName));
            }
            if (foundItem.Attribute == FileSystemItem.ItemKind.Folder)
            {
                throw new Exception(string.Format("ContentDevice.ReadFileBytes: {0} is not a file.", foundItem.Name));
            }
            // Only the first block is read, so files larger than one 4 KB block are refused.
            if (foundItem.Bounds.Size > 4096u)
            {
                throw new Exception("ContentDevice.ReadFileBytes: Invalid operation for files over 4 KB in size.");
            }
            device.Seek(GetBlockOffset(foundItem.FirstBlockNumber));
            return device.Reader.ReadBytes((int)foundItem.Bounds.Size);
        }

        private void ValidateDataFiles()
        {
            int i = 0;
            while (i < ExternalDataFiles.Count)
            {
                if (i >= Package.Metadata.DataFileCount)
                {
                    throw new Exception("ContentDevice.SVODValidateDataFiles: Too many data files.");
                }
                DiskStreamBase dataFile = ExternalDataFiles[i];
                string text = i.ToString();
                if (text.Length < 4)
                {
                    text = text.PadLeft(4, '0');
                }
                if (dataFile.GetLength() < 0L)
                {
                    throw new Exception(string.Format("ContentDevice.SVODValidateDataFiles: Data{0} is an invalid size.", text));
                }
                // Every data file except the last must be exactly 170459136 bytes; the last may be
                // shorter.
                if (dataFile.GetLength() != 170459136L && i != ExternalDataFiles.Count - 1)
                {
                    throw new Exception(string.Format("ContentDevice.SVODValidateDataFiles: Data{0} is an invalid size.", text));
                }
                i++;
            }
            // The number of files must equal the count in the metadata; too many fail inside the
            // loop, too few fail here.
            if (i != Package.Metadata.DataFileCount)
            {
                throw new Exception("ContentDevice.SVODValidateDataFiles: Not enough data files.");
            }
        }

        private static string GetFileName(FileInfo file)
        {
            return file.Name;
        }

        private static void CloseDataFile(DiskStreamBase dataFile)
        {
            dataFile.Close();
        }

        private static void DisposeDataFile(DiskStreamBase dataFile)
        {
            dataFile.Dispose();
        }

        private sealed class FileNameMatcher
        {
            public string fileName;

            public bool MatchesName(FileSystemItem item)
            {
                return string.Compare(item.Name, this.fileName, StringComparison.OrdinalIgnoreCase) == 0;
            }
        }
    }
}
