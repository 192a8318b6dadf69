/*
 * Validates FATX names and cluster values, sizes a partition's allocation table and data area, and
 * detects what kind of storage a raw drive, image file or directory holds. GetDevices enumerates
 * WMI disk drives and passes each raw drive path to DetectStorageMedium. It then does the same for
 * the fixed-named folder at the root of each FAT32 volume on that drive. DetectStorageMedium sends
 * raw drives and files to IdentifyStorageMedium, which classifies them from marker values at fixed
 * offsets, and sends directories to GetUsbInfo, which validates a numbered set of DataNNNN files.
 * Results come back as DeviceInfo values whose DeviceSpecificInformation carries an
 * XdkDeviceDetails or ContentVolumeInfo where one applies.
 */
using App.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Fatx
{
    /// <summary>
    /// Holds no state: every member is static or a nested type, so calls need no setup and no
    /// particular order.
    /// </summary>
    public static class FatxUtilities
    {
        /// <summary>
        /// Accepts a name of 1 to 42 characters that is not "." or ".." and whose every character
        /// has a clear bit in XboxNameRules.XboxIllegalNameTable. Null, empty or longer names,
        /// characters past the end of the table, and any exception all yield false.
        /// </summary>
        public static bool IsXboxLegalName(string name)
        {
            if (!string.IsNullOrEmpty(name) && name.Length <= 42)
            {
                int tableOffset;
                try
                {
                    if (name[0] == '.')
                    {
                        if (name.Length == 1)
                        {
                            return false;
                        }
                        if ((name.Length == 2) && (name[1] == '.'))
                        {
                            return false;
                        }
                    }
                    foreach (char ch in name.ToCharArray())
                    {
                        // The table is a bitmap of 32-bit words with one bit per character code.
                        // ch >> 3 with the low two bits cleared is the byte offset of the word
                        // holding ch's bit, and ch & 0x1f picks the bit. For 'A' (65) that is byte
                        // offset 8 and bit 1, since the word at offset 8 covers codes 64 to 95.
                        tableOffset = (ch >> 3) & 0x1ffffffc;
                        // A character whose word would lie past the end of the table is treated as
                        // illegal instead of being read out of range.
                        if ((tableOffset + 4) > XboxNameRules.XboxIllegalNameTable.Length)
                        {
                            return false;
                        }
                        // A set bit marks the character as illegal.
                        if (((BitConverter.ToUInt32(XboxNameRules.XboxIllegalNameTable, tableOffset) & (1 << (ch & 0x1f))) != 0L))
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A cluster is valid when it is nonzero, lies within minCluster..maxCluster, and is below
        /// the top eight values of its entry width.
        /// </summary>
        internal static bool IsValidClusterNumber(uint cluster, uint maxCluster, uint minCluster, AllocationTable.AllocationTypes allocationType)
        {
            if ((cluster != 0) && (cluster <= maxCluster) && (cluster >= minCluster))
            {
                // Casting -8 to uint gives 0xFFFFFFF8, so FATX32 rejects 0xFFFFFFF8 and up while
                // FATX16 rejects 0xFFF8 and up. Any other allocation type gets the 32-bit limit.
                return (cluster < (uint)((allocationType == AllocationTable.AllocationTypes.FATX16) ? 0xfff8 : -8));
            }
            return false;
        }

        /// <summary>
        /// Sectors per cluster must be a power of two from 2 to 128. With the 512-byte sectors the
        /// sizing methods below assume, that means clusters of 1 KB to 64 KB.
        /// </summary>
        internal static bool IsValidClusterSize(uint sectorsPerCluster)
        {
            switch (sectorsPerCluster)
            {
                case 2:
                case 4:
                case 8:
                case 0x10:
                case 0x20:
                case 0x40:
                case 0x80:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the upper bound is checked, so negative values also return true.
        /// </summary>
        public static bool FitsIn32Bits(long value)
        {
            return (value <= uint.MaxValue);
        }

        /// <summary>
        /// Returns how many whole clusters fit in the data area after the reserved bytes and the
        /// allocation table, and reports through allocationType which entry width the table uses.
        /// CalculatePartitionAllocationTableSize repeats the same sizing steps, so the two methods
        /// must change together to stay in agreement.
        /// </summary>
        internal static long CalculatePartitionClusterCount(uint sectorsPerCluster, long partitionSize, bool forceFatx32, out AllocationTable.AllocationTypes allocationType)
        {
            // Reserved space starts at 4096 bytes and is capped at the alignment that
            // BitMath.AlignToPage returns for one 512-byte sector.
            long reservedBytes = 0x1000L;
            uint alignment = BitMath.AlignToPage(0x200);
            if (reservedBytes > alignment)
            {
                reservedBytes = alignment;
            }
            // Shifting left by 9 multiplies by 512. For a power-of-two size the trailing-zero
            // count is log2, so later right shifts divide by the cluster size. Example: 32 sectors
            // give 16384 bytes and a shift of 14.
            uint clusterSize = sectorsPerCluster << 9;
            byte clusterShift = (byte)((clusterSize == 0) ? 0u : BitMath.CountTrailingZeros32(clusterSize));
            if (clusterSize < alignment)
            {
                throw new Exception("FATXUtilities.CalculatePartitionClusterCount: Cluster size is too small.");
            }
            // Allows one entry per cluster of the whole partition plus one, an upper bound since
            // the table and reserved area are not yet subtracted. Example: a 1 GiB partition with
            // 16 KB clusters gives 65536 + 1 = 65537 entries.
            long clusterCount = (partitionSize >> clusterShift) + 1L;
            long tableSize;
            // Below 0xFFF0 (65520) entries the table uses 2-byte FATX16 entries unless FATX32 is
            // forced. The example's 65537 entries need 4 bytes each, 262148 bytes in all.
            if ((clusterCount < 0xfff0L) && !forceFatx32)
            {
                tableSize = clusterCount * 2L;
                allocationType = AllocationTable.AllocationTypes.FATX16;
            }
            else
            {
                tableSize = clusterCount * 4L;
                allocationType = AllocationTable.AllocationTypes.FATX32;
            }
            // Rounds the table up to a multiple of alignment and keeps the low 32 bits. This mask
            // trick holds only when alignment is a power of two. With a 4096-byte alignment,
            // 262148 becomes 266240.
            tableSize = ((tableSize + (alignment - 1)) & ~((alignment - 1)) & (0xffffffffL));
            long availableBytes = partitionSize - reservedBytes;
            // The table must leave at least one byte after the reserved area, otherwise nothing
            // remains for data.
            if (tableSize >= availableBytes)
            {
                throw new Exception("FATXUtilities.CalculatePartitionClusterCount: Partition is too small to hold the FAT.");
            }
            long dataBytes = availableBytes - tableSize;
            // Reserved space and cluster size must both be whole 512-byte sectors.
            if (((reservedBytes % 512L) != 0L) || ((clusterSize % 512) != 0))
            {
                throw new Exception("FATXUtilities.CalculatePartitionClusterCount: Calculation failure.");
            }
            // The shift drops any partial cluster at the end of the data area.
            return (dataBytes >> clusterShift);
        }

        /// <summary>
        /// Runs the same sizing as CalculatePartitionClusterCount, then also requires the data
        /// cluster count to fit in 32 bits and the data area to start on a 512-byte boundary of the
        /// disk. That boundary check is why partitionOffset is needed.
        /// </summary>
        internal static long CalculatePartitionAllocationTableSize(uint sectorsPerCluster, long partitionOffset, long partitionSize, bool forceFatx32)
        {
            long reservedBytes = 0x1000L;
            uint alignment = BitMath.AlignToPage(0x200);
            if (reservedBytes > alignment)
            {
                reservedBytes = alignment;
            }
            uint clusterSize = sectorsPerCluster << 9;
            byte clusterShift = (byte)((clusterSize == 0) ? 0u : BitMath.CountTrailingZeros32(clusterSize));
            if (clusterSize < alignment)
            {
                throw new Exception("FATXUtilities.CalculatePartitionAllocationTableSize: Cluster size is too small.");
            }
            long clusterCount = (partitionSize >> clusterShift) + 1L;
            // Makes the same FATX16/FATX32 choice as CalculatePartitionClusterCount, without
            // reporting the type.
            long tableSize = ((clusterCount >= 0xfff0L) || forceFatx32) ? (clusterCount * 4L) : (clusterCount * 2L);
            tableSize = ((tableSize + (alignment - 1)) & ~((alignment - 1)) & (0xffffffffL));
            long availableBytes = partitionSize - reservedBytes;
            if (tableSize >= availableBytes)
            {
                throw new Exception("FATXUtilities.CalculatePartitionAllocationTableSize: Partition is too small to hold the FAT.");
            }
            // Counts the clusters in the data area; this must fit in a uint, the type cluster
            // numbers have elsewhere in this file.
            long dataClusters = (availableBytes - tableSize) >> clusterShift;
            if (dataClusters > uint.MaxValue)
            {
                throw new Exception("FATXUtilities.CalculatePartitionAllocationTableSize: Too many clusters.");
            }
            // Absolute disk position where cluster data begins: the partition start, then the
            // reserved bytes, then the table.
            long dataOffset = partitionOffset + (reservedBytes + tableSize);
            if (((((reservedBytes % 512L) != 0L) || ((clusterSize % 512) != 0))) || ((dataOffset % 512L) != 0L))
            {
                throw new Exception("FATXUtilities.CalculatePartitionAllocationTableSize: Calculation failure.");
            }
            // Equals reservedBytes + tableSize - 4096. So when reservedBytes keeps its 4096 value
            // the result is the rounded table size, for example 266240 in the example above.
            return (dataOffset - partitionOffset) - 0x1000L;
        }

        /// <summary>
        /// Validates a content partition's file area size and derives how many files the volume
        /// spans and how large its allocation file must be. GetUsbInfo compares both values against
        /// what is on disk.
        /// </summary>
        public static void GetPartitionFileVolumeInfo(long fileAreaSize, out short fileCount, out long allocationFileSize)
        {
            // The size must be positive, a multiple of 16 KB (0x4000) and no more than 2 TB
            // (0x20000000000 bytes).
            if (((fileAreaSize <= 0L) || ((fileAreaSize % 0x4000L) != 0L)) || (fileAreaSize > 0x20000000000L))
            {
                throw new Exception("FATXUtilities.GetPartitionFileVolumeInfo: Invalid Content Partition file area size specified. It must be in multiples of 16 KB and less than 2 TB.");
            }
            long roundingMask = 0x3fffffffL;
            // One 4-byte table entry per 16 KB block.
            long blockCount = fileAreaSize >> 14;
            long roundedSize = fileAreaSize + roundingMask;
            long tableBytes = blockCount << 2;
            // Adding 0x3FFFFFFF before shifting right by 30 rounds up to whole 1 GiB data files.
            long dataFileCount = roundedSize >> 30;
            // (x + 0x1003) & 0xFFFFF000 rounds tableBytes + 4 up to a multiple of 4096.
            long alignedTableBytes = (tableBytes + 0x1003L) & 0xfffff000L;
            // Two files come before the data files. Example: a 1 GiB area gives 65536 blocks,
            // 262144 table bytes, one data file and 266240 aligned bytes, so fileCount is 3 and
            // allocationFileSize is 270336. The largest allowed area needs 2050 files, which fits
            // in a short.
            fileCount = (short)(dataFileCount + 2L);
            allocationFileSize = alignedTableBytes + 0x1000L;
        }

        /// <summary>
        /// Walks path\Data0000, Data0001 and onward in order, checking each file's size, and
        /// returns a ContentVolumeInfo plus the sum of all file lengths. Data0000 must be 512 MiB
        /// and supplies the configuration, and Data0001 is checked only against the allocation file
        /// size. From Data0002 on, every file must be a multiple of 16 KB, and only the final file
        /// may be shorter than 1 GiB. Any break in the numbering or sizes throws.
        /// </summary>
        private static void GetUsbInfo(string path, out object info, out long size)
        {
            info = null;
            size = 0L;
            ConfigurationFile configuration = new ConfigurationFile();
            List<string> dataFiles = new List<string>();
            int index = 0;
            bool lastFileFound = false;
            while (true)
            {
                // Names use four-digit, zero-padded numbers; for example, index 7 gives Data0007.
                string number = index.ToString();
                number = number.PadLeft(4, '0');
                FileInfo file = new FileInfo(string.Format(@"{0}\Data{1}", path, number));
                // A missing file ends the walk only after a short final file; any other gap
                // throws. So Data0000 through Data0002 must all exist.
                if (!file.Exists)
                {
                    if (!lastFileFound)
                    {
                        throw new Exception(string.Format("FATXUtilities.GetUSBInfo: {0} is missing.", file.Name));
                    }
                    break;
                }
                // A file that exists after a short one means the short one was not last, so its
                // size is reported as bad.
                if (lastFileFound)
                {
                    string previousNumber = (index - 1).ToString();
                    previousNumber = previousNumber.PadLeft(4, '0');
                    throw new Exception(string.Format("FATXUtilities.GetUSBInfo: {0} has a bad size.", previousNumber));
                }
                if (index == 0)
                {
                    // 0x20000000 bytes is 512 MiB.
                    if (file.Length != 0x20000000L)
                    {
                        throw new Exception("FATXUtilities.GetUSBInfo: The reservation volume (Data0000) has a bad size.");
                    }
                    using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Only the first 1024 bytes are parsed, as big-endian data.
                        byte[] buffer = new byte[0x400];
                        stream.Read(buffer, 0, 0x400);
                        using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(buffer), EndianTypes.BigEndian))
                        {
                            configuration.Read(reader);
                        }
                    }
                }
                if (index > 1)
                {
                    // Data0001 skips these checks; its size is compared with the computed
                    // allocation file size after the walk.
                    if ((file.Length % 0x4000L) != 0L)
                    {
                        throw new Exception(string.Format("FATXUtilities.GetUSBInfo: {0} has a bad size.", file.Name));
                    }
                    // Anything under 1 GiB (0x40000000) must be the last file, and the next
                    // iteration enforces this.
                    if (file.Length != 0x40000000L)
                    {
                        lastFileFound = true;
                    }
                    else
                    {
                        string nextNumber = (index + 1).ToString();
                        nextNumber = nextNumber.PadLeft(4, '0');
                        FileInfo nextFile = new FileInfo(string.Format(@"{0}\Data{1}", path, nextNumber));
                        // A full file with no successor ends the set. It is added here because the
                        // break skips the shared add below.
                        if (!nextFile.Exists)
                        {
                            dataFiles.Add(file.FullName);
                            size += file.Length;
                            break;
                        }
                    }
                }
                dataFiles.Add(file.FullName);
                size += file.Length;
                index++;
            }
            short fileCount;
            long allocationFileSize;
            GetPartitionFileVolumeInfo(configuration.ContentPartitionFileAreaSize, out fileCount, out allocationFileSize);
            // The walk guarantees that Data0001 exists, so dataFiles[1] is present. Example: a
            // configured 1 GiB area expects exactly 3 files and a Data0001 of 270336 bytes.
            if ((fileCount != dataFiles.Count) || (allocationFileSize != new FileInfo(dataFiles[1]).Length))
            {
                throw new Exception("FATXUtilities.GetUSBInfo: Corrupt partition file volume.");
            }
            // info is assigned only after every check has passed, so a throw leaves it null.
            info = new ContentVolumeInfo { ConfigurationData = configuration, DataFiles = dataFiles };
        }

        /// <summary>
        /// Computes a SHA-1 hash (20 bytes) over two seed values and the USB device and string
        /// descriptors of the drive at driveLetter. The device descriptor's length byte must be 18
        /// (0x12), the standard USB device descriptor size.
        /// </summary>
        public static byte[] ConstructMassDeviceSerial(string driveLetter, uint firstValue, uint secondValue)
        {
            if (driveLetter.Length != 1)
            {
                throw new Exception("FATXUtilities.ConstructMassDeviceSerial: Invalid drive letter specified.");
            }
            // A letter such as "E" becomes "E:" for the lookup.
            DeviceManager.DeviceEntry device = DeviceManager.GetDeviceByDriveLetter(driveLetter.Insert(1, ":"));
            if (device == null)
            {
                throw new Exception(string.Format("FATXUtilities.ConstructMassDeviceSerial: Mass storage device not found at letter {0}.", driveLetter));
            }
            if (device.DeviceDescriptor.Length != 0x12)
            {
                throw new Exception(string.Format("FATXUtilities.ConstructMassDeviceSerial: Unsupported device descriptor: {0}.", ByteHelpers.ToHexString(device.DeviceDescriptor.Length)));
            }
            using (SHA1Managed sha = new SHA1Managed())
            {
                List<byte> seedBytes = new List<byte>(8);
                // BitConverter uses host byte order, so reversing yields big-endian bytes on a
                // little-endian host: each value contributes its most significant byte first.
                byte[] bytes = BitConverter.GetBytes(firstValue);
                Array.Reverse(bytes);
                seedBytes.AddRange(bytes);
                bytes = BitConverter.GetBytes(secondValue);
                Array.Reverse(bytes);
                seedBytes.AddRange(bytes);
                byte[] seed = seedBytes.ToArray();
                // Hashing is incremental. TransformBlock feeds each part in order, and exactly one
                // TransformFinalBlock, on whichever part comes last, must run before Hash can be
                // read.
                sha.TransformBlock(seed, 0, seed.Length, seed, 0);
                // The descriptor is rebuilt field by field in descriptor order, with multi-byte
                // fields written through BitConverter in host byte order.
                List<byte> descriptorBytes = new List<byte>(0x12) {
                    device.DeviceDescriptor.Length,
                    device.DeviceDescriptor.DescriptorType
                };
                descriptorBytes.AddRange(BitConverter.GetBytes(device.DeviceDescriptor.UsbVersion));
                descriptorBytes.Add(device.DeviceDescriptor.DeviceClass);
                descriptorBytes.Add(device.DeviceDescriptor.DeviceSubClass);
                descriptorBytes.Add(device.DeviceDescriptor.DeviceProtocol);
                descriptorBytes.Add(device.DeviceDescriptor.MaxPacketSize);
                descriptorBytes.AddRange(BitConverter.GetBytes(device.DeviceDescriptor.VendorId));
                descriptorBytes.AddRange(BitConverter.GetBytes(device.DeviceDescriptor.ProductId));
                descriptorBytes.AddRange(BitConverter.GetBytes(device.DeviceDescriptor.DeviceVersion));
                descriptorBytes.Add(device.DeviceDescriptor.ManufacturerIndex);
                descriptorBytes.Add(device.DeviceDescriptor.ProductIndex);
                descriptorBytes.Add(device.DeviceDescriptor.SerialNumberIndex);
                descriptorBytes.Add(device.DeviceDescriptor.ConfigurationCount);
                byte[] descriptor = descriptorBytes.ToArray();
                sha.TransformBlock(descriptor, 0, descriptor.Length, descriptor, 0);
                // A string descriptor is hashed only when its index is nonzero, as its length
                // byte, its type byte and its UTF-16LE text.
                if (device.DeviceDescriptor.ManufacturerIndex != 0)
                {
                    List<byte> manufacturerBytes = new List<byte>();
                    manufacturerBytes.Add(device.ManufacturerString.Length);
                    manufacturerBytes.Add(device.ManufacturerString.DescriptorType);
                    manufacturerBytes.AddRange(Encoding.Unicode.GetBytes(device.ManufacturerString.Text));
                    byte[] manufacturer = manufacturerBytes.ToArray();
                    // When no product or serial string follows, the manufacturer string is the
                    // last part and finishes the hash.
                    if ((device.DeviceDescriptor.ProductIndex == 0) && (device.DeviceDescriptor.SerialNumberIndex == 0))
                    {
                        sha.TransformFinalBlock(manufacturer, 0, manufacturer.Length);
                        return sha.Hash;
                    }
                    sha.TransformBlock(manufacturer, 0, manufacturer.Length, manufacturer, 0);
                }
                if (device.DeviceDescriptor.ProductIndex != 0)
                {
                    List<byte> productBytes = new List<byte>();
                    productBytes.Add(device.ProductString.Length);
                    productBytes.Add(device.ProductString.DescriptorType);
                    productBytes.AddRange(Encoding.Unicode.GetBytes(device.ProductString.Text));
                    byte[] product = productBytes.ToArray();
                    // Without a serial string, the product string finishes the hash.
                    if (device.DeviceDescriptor.SerialNumberIndex == 0)
                    {
                        sha.TransformFinalBlock(product, 0, product.Length);
                        return sha.Hash;
                    }
                    sha.TransformBlock(product, 0, product.Length, product, 0);
                }
                if (device.DeviceDescriptor.SerialNumberIndex != 0)
                {
                    List<byte> serialNumberBytes = new List<byte>();
                    serialNumberBytes.Add(device.SerialNumberString.Length);
                    serialNumberBytes.Add(device.SerialNumberString.DescriptorType);
                    serialNumberBytes.AddRange(Encoding.Unicode.GetBytes(device.SerialNumberString.Text));
                    byte[] serialNumber = serialNumberBytes.ToArray();
                    sha.TransformFinalBlock(serialNumber, 0, serialNumber.Length);
                }
                else
                {
                    // Reached only when all three string indexes are zero, since every other case
                    // has already finished the hash. An empty final block completes the hash over
                    // the seed and device descriptor alone.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                }
                return sha.Hash;
            }
        }

        /// <summary>
        /// Gives display text for a medium; Unknown and any undefined value fall through to the
        /// default text.
        /// </summary>
        public static string GetStorageMediumDescription(StorageMedium medium)
        {
            switch (medium)
            {
                case StorageMedium.Hdd:
                    return "Xbox 360 HDD";

                case StorageMedium.XdkHdd:
                    return "Xbox 360 XDK HDD";

                case StorageMedium.InternalMemoryUnit:
                    return "Xbox 360 Internal MU";

                case StorageMedium.MemoryUnit:
                    return "Xbox 360 MU";

                case StorageMedium.UsbDevice:
                    return "Xbox 360 USB Device";

                case StorageMedium.PartitionFile:
                    return "Partition File";
            }
            return "Unknown Device/Not Set";
        }

        /// <summary>
        /// Classifies a path by a case-sensitive search for the \\.\PHYSICALDRIVE prefix anywhere
        /// in it; a null path throws.
        /// </summary>
        internal static DriveKind IsPhysicalDrivePath(string path)
        {
            if (!path.Contains(@"\\.\PHYSICALDRIVE"))
            {
                return DriveKind.NotPhysical;
            }
            return DriveKind.PhysicalDrive;
        }

        /// <summary>
        /// Sends a path to the probe that fits it: raw physical drives and ordinary files go to
        /// IdentifyStorageMedium, directories go to GetUsbInfo, and anything else is Unknown.
        /// Exceptions from the probes, such as GetUsbInfo rejecting a bad file layout, pass up to
        /// the caller.
        /// </summary>
        private static StorageMedium DetectStorageMedium(string path, out long size, out object details)
        {
            size = 0L;
            details = null;
            if (IsPhysicalDrivePath(path) == DriveKind.PhysicalDrive)
            {
                // Raw drives are opened with write-through and no buffering, and the stream is
                // disposed once classification returns.
                using (RawDiskStream physicalDevice = new RawDiskStream(path, EndianTypes.BigEndian, DeviceInterop.FileAccessMode.GenericAll, DeviceInterop.FileShareMode.Read, DeviceInterop.FileCreationMode.OpenExisting, DeviceInterop.FileFlags.WriteThrough | DeviceInterop.FileFlags.NoBuffering | DeviceInterop.FileFlags.Normal))
                {
                    return IdentifyStorageMedium(physicalDevice, out size, out details);
                }
            }
            // Any existing directory is reported as UsbDevice once GetUsbInfo accepts its Data
            // files.
            if (Directory.Exists(path))
            {
                GetUsbInfo(path, out details, out size);
                return StorageMedium.UsbDevice;
            }
            if (!File.Exists(path))
            {
                return StorageMedium.Unknown;
            }
            // Image files are opened read-write with read sharing and disposed in the finally
            // block whatever the outcome.
            DiskStreamBase device = new DiskStreamBase(path, EndianTypes.BigEndian, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            try
            {
                return IdentifyStorageMedium(device, out size, out details);
            }
            finally
            {
                if (device != null)
                {
                    device.Dispose();
                }
            }
        }

        /// <summary>
        /// Classifies a disk or image from values at fixed offsets. The first read uses the
        /// stream's current position, which is the start for the freshly opened streams that
        /// DetectStorageMedium passes. size starts as the device or stream length and is replaced
        /// by the security sector's DriveSize when that sector is valid. Each probe at offset N
        /// first requires the length to be at least N + 0x2400.
        /// </summary>
        private static StorageMedium IdentifyStorageMedium(DiskStreamBase device, out long size, out object details)
        {
            RawDiskStream physicalDevice = device as RawDiskStream;
            size = (physicalDevice != null) ? DeviceInterop.GetDiskSize(physicalDevice.Handle) : device.GetLength();
            details = null;
            // 0x2400 bytes is the least any layout here needs, so shorter input is Unknown.
            if (device.GetLength() < 0x2400L)
            {
                return StorageMedium.Unknown;
            }
            // The first eight bytes are read as a 32-bit marker followed by two 16-bit numbers,
            // which only the first branch uses.
            int magic = device.Reader.ReadInt32();
            short buildNumber = device.Reader.ReadInt16();
            short revision = device.Reader.ReadInt16();
            // Marker 0x20000 with a build of at least 0x5F5 (1525) and a revision of at least 1
            // means XdkHdd. The same marker with lower numbers means Unknown.
            if (magic == 0x20000)
            {
                if ((buildNumber >= 0x5f5) && (revision >= 1))
                {
                    // Parses 0xE00 bytes from offset 0x2000 as the security sector.
                    device.SetPosition(0x2000L);
                    using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(device.Reader.ReadBytes(0xe00)), EndianTypes.BigEndian))
                    {
                        bool valid;
                        SecuritySectorData securitySector = new SecuritySectorData();
                        securitySector.Read(reader, out valid);
                        if (valid)
                        {
                            size = securitySector.DriveSize;
                        }
                        // The version is recorded as 2.0.build.revision, and SecuritySector is
                        // null when parsing reported the sector invalid.
                        details = new XdkDeviceDetails { SecuritySector = valid ? securitySector : null, XDKVersion = new Version(2, 0, buildNumber, revision) };
                    }
                    return StorageMedium.XdkHdd;
                }
                return StorageMedium.Unknown;
            }
            // Marker 0x58544146 at offset 0: a second copy at 0x7FF000 means MemoryUnit, and
            // copies at both 0x8000000 and 0x20E30000 mean InternalMemoryUnit. Otherwise,
            // including when the input is too short to probe, the result is PartitionFile.
            if (magic == 0x58544146)
            {
                if (device.GetLength() < 0x801400L)
                {
                    return StorageMedium.PartitionFile;
                }
                device.SetPosition(0x7ff000L);
                if (device.Reader.ReadInt32() == 0x58544146)
                {
                    return StorageMedium.MemoryUnit;
                }
                if (device.GetLength() < 0x8002400L)
                {
                    return StorageMedium.PartitionFile;
                }
                device.SetPosition(0x8000000L);
                if (device.Reader.ReadInt32() == 0x58544146)
                {
                    if (device.GetLength() < 0x20e32400L)
                    {
                        return StorageMedium.PartitionFile;
                    }
                    device.SetPosition(0x20e30000L);
                    if (device.Reader.ReadInt32() != 0x58544146)
                    {
                        return StorageMedium.PartitionFile;
                    }
                    return StorageMedium.InternalMemoryUnit;
                }
                return StorageMedium.PartitionFile;
            }
            // Without the marker at offset 0, copies at both 0x8000000 and 0x20E30000 mean
            // InternalMemoryUnit. Failing that, a copy at 0x130EB0000 means Hdd, and every other
            // case is Unknown.
            if (device.GetLength() < 0x8002400L)
            {
                return StorageMedium.Unknown;
            }
            device.SetPosition(0x8000000L);
            if (device.Reader.ReadInt32() == 0x58544146)
            {
                if (device.GetLength() < 0x20e32400L)
                {
                    return StorageMedium.Unknown;
                }
                device.SetPosition(0x20e30000L);
                if (device.Reader.ReadInt32() != 0x58544146)
                {
                    return StorageMedium.Unknown;
                }
                return StorageMedium.InternalMemoryUnit;
            }
            // This check is reached only when no marker was found at 0x8000000.
            if (device.GetLength() < 0x130eb2400L)
            {
                return StorageMedium.Unknown;
            }
            device.SetPosition(0x130eb0000L);
            if (device.Reader.ReadInt32() == 0x58544146)
            {
                // Uses the same security sector parse as the XdkHdd branch, but XDKVersion stays
                // null.
                device.SetPosition(0x2000L);
                using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(device.Reader.ReadBytes(0xe00)), EndianTypes.BigEndian))
                {
                    bool valid;
                    SecuritySectorData securitySector = new SecuritySectorData();
                    securitySector.Read(reader, out valid);
                    if (valid)
                    {
                        size = securitySector.DriveSize;
                    }
                    details = new XdkDeviceDetails { SecuritySector = valid ? securitySector : null };
                }
                return StorageMedium.Hdd;
            }
            return StorageMedium.Unknown;
        }

        /// <summary>
        /// Lists recognised devices through WMI Win32_DiskDrive. Each loaded drive with 512-byte
        /// sectors is first probed as a raw device, then each FAT32 volume on it is probed for a
        /// USB content folder, so one drive can yield several entries. Failures while probing one
        /// drive are logged and skipped so that enumeration continues.
        /// </summary>
        public static List<DeviceInfo> GetDevices()
        {
            List<DeviceInfo> devices = new List<DeviceInfo>();
            // Diagnostic logging is on only when a file named DDDiagnosticsFlag exists in the
            // current directory. The log goes to DDDiagnostics.txt in that directory and is
            // overwritten on each run.
            bool logging = File.Exists("DDDiagnosticsFlag");
            StreamWriter writer = null;
            // writer stays null when logging is off, which is why every write below is guarded by
            // logging.
            if (logging)
            {
                writer = new StreamWriter(new FileStream("DDDiagnostics.txt", FileMode.Create, FileAccess.Write, FileShare.Read));
                writer.WriteLine("This file was generated by FATXplorer because you have diagnostic logging enabled. This file contains technical information to help FATXplorer support diagnose device detection problems. Make sure to send this file to FATXplorer support.");
                writer.WriteLine("Diagnostic logging may slow down device detection. If you have no use for it, turn it off by deleting this file: DDDiagnosticsFlag.");
                writer.WriteLine("Code revision: 2013.1.1");
                writer.WriteLine();
                writer.WriteLine("GetDevices started: " + DateTime.Now);
                writer.WriteLine();
            }
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                foreach (ManagementBaseObject drive in searcher.Get())
                {
                    // Drives lacking an interface type, model or name are skipped.
                    if (((drive["InterfaceType"] == null) || (drive["Model"] == null)) || (drive["Name"] == null))
                    {
                        if (logging)
                        {
                            writer.Write("Found an unknown device, skipping");
                        }
                    }
                    else
                    {
                        if (logging)
                        {
                            writer.WriteLine("Found {0} device \"{1}\" @ \"{2}\"", drive["InterfaceType"], drive["Model"], drive["Name"]);
                        }
                        // Drives with no media loaded get no probing and fall through to the "not
                        // loaded" log lines.
                        if ((drive["MediaLoaded"] != null) && Convert.ToBoolean(drive["MediaLoaded"]))
                        {
                            // Only drives with 512-byte sectors are probed; others skip both
                            // passes, including the USB pass.
                            if ((drive["BytesPerSector"] != null) && (Convert.ToUInt32(drive["BytesPerSector"]) == 0x200))
                            {
                                if (logging)
                                {
                                    writer.WriteLine("Checking device for HDD or MU content storage...");
                                }
                                try
                                {
                                    long size;
                                    object details;
                                    StorageMedium medium = DetectStorageMedium(drive["Name"].ToString(), out size, out details);
                                    DeviceInfo item = new DeviceInfo {
                                        Name = drive["Model"].ToString(),
                                        Location = drive["Name"].ToString(),
                                        Type = medium,
                                        Size = size,
                                        DeviceSpecificInformation = details
                                    };
                                    // From the raw pass only Hdd, XdkHdd, MemoryUnit and
                                    // InternalMemoryUnit results are listed; PartitionFile and
                                    // Unknown results are dropped.
                                    if ((((item.Type == StorageMedium.Hdd) || (item.Type == StorageMedium.XdkHdd)) || (item.Type == StorageMedium.MemoryUnit)) || (item.Type == StorageMedium.InternalMemoryUnit))
                                    {
                                        devices.Add(item);
                                        if (logging)
                                        {
                                            writer.WriteLine("Device recognized as valid Xbox 360 storage medium for device type: " + GetStorageMediumDescription(item.Type));
                                            if ((item.Type == StorageMedium.Hdd) || (item.Type == StorageMedium.XdkHdd))
                                            {
                                                // For these two types DeviceSpecificInformation
                                                // holds a boxed XdkDeviceDetails, so this unbox
                                                // succeeds.
                                                SecuritySectorData securitySector = ((XdkDeviceDetails) item.DeviceSpecificInformation).SecuritySector;
                                                writer.WriteLine((securitySector != null) ? ("The HDD has a valid Security Sector: " + securitySector.DriveSize) : "The HDD does not have a valid Security Sector");
                                            }
                                        }
                                    }
                                    else if (logging)
                                    {
                                        writer.WriteLine("Device not recognized as valid Xbox 360 storage medium for HDD or MU content storage");
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // The error is logged and swallowed so that the USB pass below
                                    // and the remaining drives still run.
                                    ByteHelpers.LogException(exception);
                                    if (logging)
                                    {
                                        writer.WriteLine("Error while checking device for HDD or MU content storage: " + exception.Message);
                                    }
                                }
                            }
                            else
                            {
                                if (logging)
                                {
                                    writer.WriteLine("The device does not have a supported sector size");
                                    writer.WriteLine("Finished with above device");
                                    writer.WriteLine();
                                }
                                continue;
                            }
                            if (logging)
                            {
                                writer.WriteLine("Finished checking for HDD or MU content storage");
                            }
                            if (logging)
                            {
                                writer.WriteLine("Checking device for USB content storage...");
                            }
                            bool partitioned = false;
                            try
                            {
                                // The USB pass follows WMI associations from the disk to its
                                // partitions, then from each partition to its logical disks.
                                if ((drive["Partitions"] != null) && (Convert.ToUInt32(drive["Partitions"]) > 0))
                                {
                                    ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", drive["DeviceID"]));
                                    try
                                    {
                                        foreach (ManagementBaseObject partition in partitionSearcher.Get())
                                        {
                                            // partitioned only records whether the "Device is
                                            // partitioned" line was written, so it affects log
                                            // output and nothing else.
                                            if (logging && !partitioned)
                                            {
                                                partitioned = true;
                                                writer.WriteLine("Device is partitioned");
                                            }
                                            ManagementObjectSearcher logicalDiskSearcher = new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", partition["DeviceID"]));
                                            try
                                            {
                                                foreach (ManagementBaseObject logicalDisk in logicalDiskSearcher.Get())
                                                {
                                                    DriveInfo driveInfo = new DriveInfo(logicalDisk["Name"].ToString());
                                                    if (logging)
                                                    {
                                                        writer.WriteLine(driveInfo.IsReady ? ("Usable partition found: " + (string.IsNullOrEmpty(driveInfo.VolumeLabel) ? driveInfo.RootDirectory.FullName : driveInfo.VolumeLabel)) : ("Unusable partition found: " + driveInfo.RootDirectory.FullName));
                                                    }
                                                    // A volume qualifies when it is ready, formatted as
                                                    // FAT32 and has the fixed-named folder at its root.
                                                    // That folder is the directory DetectStorageMedium
                                                    // then validates.
                                                    if (driveInfo.IsReady && (string.CompareOrdinal(driveInfo.DriveFormat, "FAT32") == 0) && Directory.Exists(driveInfo.RootDirectory.FullName + @"Xbox360"))
                                                    {
                                                        long usbSize;
                                                        object usbDetails;
                                                        StorageMedium usbMedium = DetectStorageMedium(driveInfo.RootDirectory.FullName + @"Xbox360", out usbSize, out usbDetails);
                                                        if (usbMedium == StorageMedium.UsbDevice)
                                                        {
                                                            // The entry is named after the drive model, with the
                                                            // volume label added in parentheses when one is set.
                                                            devices.Add(new DeviceInfo {
                                                                Type = usbMedium,
                                                                Name = string.Concat(drive["Model"], !string.IsNullOrEmpty(driveInfo.VolumeLabel) ? string.Format(" ({0})", driveInfo.VolumeLabel) : string.Empty),
                                                                Location = driveInfo.RootDirectory.FullName + @"Xbox360",
                                                                Size = usbSize,
                                                                DeviceSpecificInformation = usbDetails
                                                            });
                                                            if (logging)
                                                            {
                                                                writer.WriteLine("Partition recognized as valid Xbox 360 storage medium for device type: " + GetStorageMediumDescription(usbMedium));
                                                            }
                                                        }
                                                        else if (logging)
                                                        {
                                                            writer.WriteLine("Partition not recognized as valid Xbox 360 storage medium for USB storage (1)");
                                                        }
                                                        // Skips the "(0)" log line, which is written only
                                                        // for volumes that did not qualify.
                                                        continue;
                                                    }
                                                    if (logging)
                                                    {
                                                        writer.WriteLine("Partition not recognized as valid Xbox 360 storage medium for USB storage (0)");
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                if (logicalDiskSearcher != null)
                                                {
                                                    logicalDiskSearcher.Dispose();
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        if (partitionSearcher != null)
                                        {
                                            partitionSearcher.Dispose();
                                        }
                                    }
                                }
                                if (logging && !partitioned)
                                {
                                    writer.WriteLine("Not partitioned");
                                }
                            }
                            catch (Exception usbException)
                            {
                                // As in the raw pass, a failure is logged and swallowed.
                                ByteHelpers.LogException(usbException);
                                if (logging)
                                {
                                    writer.WriteLine("Error while checking device for USB content storage: " + usbException.Message);
                                }
                            }
                            if (logging)
                            {
                                writer.WriteLine("Finished checking for USB content storage");
                            }
                            if (logging)
                            {
                                writer.WriteLine("Finished with above device");
                                writer.WriteLine();
                            }
                            continue;
                        }
                        if (logging)
                        {
                            writer.WriteLine("The device is not loaded");
                            writer.WriteLine("Finished with above device");
                            writer.WriteLine();
                        }
                    }
                }
            }
            // The log is flushed and closed only after all drives have been processed.
            if (logging)
            {
                writer.WriteLine("GetDevices finished: " + DateTime.Now);
                writer.Flush();
                writer.Dispose();
            }
            return devices;
        }

        /// <summary>
        /// Builds a DeviceInfo for a chosen file or directory. Unlike GetDevices, it returns
        /// whatever type is detected, Unknown included, and lets probe exceptions reach the caller.
        /// </summary>
        public static DeviceInfo GetDeviceInfoFromFile(string path)
        {
            FileInfo file = new FileInfo(path);
            DirectoryInfo directory = new DirectoryInfo(path);
            if (!file.Exists && !directory.Exists)
            {
                throw new Exception("FATXUtilities.GetDeviceCharacteristicsFromFile: Invalid device specified. It does not exist.");
            }
            // Files under 0x2400 bytes are rejected here, matching the minimum in
            // IdentifyStorageMedium.
            if (file.Exists && (file.Length < 0x2400L))
            {
                throw new Exception("FATXUtilities.GetDeviceCharacteristicsFromFile: Invalid file specified. It is too small to be a FATX formatted image.");
            }
            long size;
            object details;
            // Name is taken from the last component of the path.
            return new DeviceInfo { Name = Path.GetFileName(path), Location = path, Type = DetectStorageMedium(path, out size, out details), Size = size, DeviceSpecificInformation = details };
        }

        /// <summary>
        /// A value type describing one detected device. Its setters are internal, so code outside
        /// the assembly can only read it.
        /// </summary>
        public struct DeviceInfo
        {
            private string name;
            private string location;
            private FatxUtilities.StorageMedium type;
            private long size;
            private object deviceSpecificInformation;
            public string Name
            {
                get
                {
                    return this.name;
                }
                internal set
                {
                    this.name = value;
                }
            }
            public string Location
            {
                get
                {
                    return this.location;
                }
                internal set
                {
                    this.location = value;
                }
            }
            public FatxUtilities.StorageMedium Type
            {
                get
                {
                    return this.type;
                }
                internal set
                {
                    this.type = value;
                }
            }
            public long Size
            {
                get
                {
                    return this.size;
                }
                internal set
                {
                    this.size = value;
                }
            }
            /// <summary>
            /// Holds a boxed XdkDeviceDetails for Hdd and XdkHdd, a boxed ContentVolumeInfo for
            /// UsbDevice, and null for the other types.
            /// </summary>
            internal object DeviceSpecificInformation
            {
                get
                {
                    return this.deviceSpecificInformation;
                }
                set
                {
                    this.deviceSpecificInformation = value;
                }
            }
            /// <summary>
            /// Converting the value to a string gives its Name.
            /// </summary>
            public override string ToString()
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Extra data kept for Hdd and XdkHdd devices.
        /// </summary>
        internal struct XdkDeviceDetails
        {
            /// <summary>
            /// Null when the sector at offset 0x2000 failed validation.
            /// </summary>
            private SecuritySectorData securitySector;
            /// <summary>
            /// Set to 2.0.build.revision for XdkHdd and left null for Hdd.
            /// </summary>
            private Version xdkVersion;
            public SecuritySectorData SecuritySector
            {
                get
                {
                    return this.securitySector;
                }
                set
                {
                    this.securitySector = value;
                }
            }
            public Version XDKVersion
            {
                get
                {
                    return this.xdkVersion;
                }
                set
                {
                    this.xdkVersion = value;
                }
            }
        }

        /// <summary>
        /// Extra data for a USB content volume, built by GetUsbInfo.
        /// </summary>
        internal struct ContentVolumeInfo
        {
            /// <summary>
            /// Parsed from the first 1024 bytes of Data0000.
            /// </summary>
            private ConfigurationFile configurationData;
            /// <summary>
            /// Full paths in numbering order, starting with Data0000.
            /// </summary>
            private List<string> dataFiles;
            public ConfigurationFile ConfigurationData
            {
                get
                {
                    return this.configurationData;
                }
                set
                {
                    this.configurationData = value;
                }
            }
            public List<string> DataFiles
            {
                get
                {
                    return this.dataFiles;
                }
                set
                {
                    this.dataFiles = value;
                }
            }
        }

        /// <summary>
        /// A pair of uint bounds that sorts by its beginning.
        /// </summary>
        public struct AddressRange : IComparable
        {
            private uint rangeBeginning;
            private uint rangeEnd;
            public uint RangeBeginning
            {
                get
                {
                    return this.rangeBeginning;
                }
                set
                {
                    this.rangeBeginning = value;
                }
            }
            public uint RangeEnd
            {
                get
                {
                    return this.rangeEnd;
                }
                set
                {
                    this.rangeEnd = value;
                }
            }
            /// <summary>
            /// Orders by RangeBeginning alone, so ranges with equal beginnings compare equal
            /// whatever their ends. obj must be a boxed AddressRange, or the cast throws.
            /// </summary>
            public int CompareTo(object obj)
            {
                FatxUtilities.AddressRange other = (FatxUtilities.AddressRange)obj;
                if (other.RangeBeginning < this.RangeBeginning)
                {
                    return 1;
                }
                if (other.RangeBeginning != this.RangeBeginning)
                {
                    return -1;
                }
                return 0;
            }
            public override string ToString()
            {
                return string.Format("B: {0}, E: {1}", this.RangeBeginning, this.RangeEnd);
            }
        }

        /// <summary>
        /// The result type of IsPhysicalDrivePath.
        /// </summary>
        public enum DriveKind : byte
        {
            NotPhysical = 0,
            PhysicalDrive = 1
        }

        /// <summary>
        /// The kinds of storage the probes can report, with explicit values stored as 16-bit
        /// numbers.
        /// </summary>
        public enum StorageMedium : short
        {
            Unknown = 0,
            Hdd = 1,
            XdkHdd = 2,
            InternalMemoryUnit = 3,
            MemoryUnit = 4,
            UsbDevice = 5,
            PartitionFile = 6
        }
    }
}
