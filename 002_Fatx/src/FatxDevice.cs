/*
 * Opens a FATX-formatted storage device and lets callers browse and change it through location
 * strings such as "Content Partition:\dir\file". The device can be a hard disk, an XDK disk, a
 * memory unit, a USB content volume or a partition file. The constructor picks the underlying
 * stream from the medium type and location kind, then wraps it in a sector reader/writer.
 * ReadDevice must run once after that to build the directory cache and the list of mounted
 * partitions; until then Partitions and Cache are null and lookups fail. Path-based methods check
 * the location, resolve it to a FatxItem and forward to item-based overloads, which check the open
 * state and hand allocation, entry and listing work to the item's partition. File data moves
 * directly through DeviceStream in sector-aligned chunks that follow the file's cluster runs.
 */
using App.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Fatx
{
    /// <summary>
    /// Owns the device stream. Close only closes it and clears IsOpen, while Dispose also drops
    /// every reference the device holds, so Dispose is still needed after Close.
    /// </summary>
    public sealed class FatxDevice : IDisposable
    {
        #region Fields/Properties
        /// <summary>
        /// Backing value for SmallBufferSize; zero means the size has not been loaded yet.
        /// </summary>
        private uint _SmallBufferSize;
        internal uint SmallBufferSize
        {
            get
            {
                if (this._SmallBufferSize != 0)
                {
                    return this._SmallBufferSize;
                }
                // Loaded on first use from a file named CustomSmallBufferSize in the process's
                // current directory, taking its first four bytes in machine byte order; without
                // that file the size is 4096. A file holding zero leaves the field at zero, so the
                // file is read again on every access. A file shorter than four bytes makes
                // BitConverter throw.
                this._SmallBufferSize = !File.Exists("CustomSmallBufferSize") ? 4096U : BitConverter.ToUInt32(File.ReadAllBytes("CustomSmallBufferSize"), 0);
                return this._SmallBufferSize;
            }
        }

        /// <summary>
        /// Backing value for LargeBufferSize; zero means the size has not been loaded yet.
        /// </summary>
        private uint _LargeBufferSize;
        internal uint LargeBufferSize
        {
            get
            {
                if (this._LargeBufferSize != 0)
                {
                    return this._LargeBufferSize;
                }
                // Same lazy load as SmallBufferSize but from CustomLargeBufferSize, with a default
                // of 5242880 bytes, which is 5 × 1048576.
                this._LargeBufferSize = !File.Exists("CustomLargeBufferSize") ? 5242880U : BitConverter.ToUInt32(File.ReadAllBytes("CustomLargeBufferSize"), 0);
                return this._LargeBufferSize;
            }
        }

        public Version XdkVersion
        {
            get
            {
                // Only XdkHdd devices answer. Hdd devices also carry XdkDeviceDetails, but they
                // still throw here.
                if (this.Information.Type != FatxUtilities.StorageMedium.XdkHdd)
                {
                    throw new Exception("XDK Version is only available for XDK HDDs.");
                }
                return ((FatxUtilities.XdkDeviceDetails)this.Information.DeviceSpecificInformation).XDKVersion;
            }
        }

        /// <summary>
        /// Set true by the constructor and false by Close and Dispose. Nearly every public
        /// operation checks it and throws when it is false.
        /// </summary>
        private bool _IsOpen;
        public bool IsOpen
        {
            get
            {
                return this._IsOpen;
            }
            private set
            {
                this._IsOpen = value;
            }
        }

        private bool _IsDisposed;
        public bool IsDisposed
        {
            get
            {
                return this._IsDisposed;
            }
            private set
            {
                this._IsDisposed = value;
            }
        }

        /// <summary>
        /// Lets ReadDevice run once only; a second call throws.
        /// </summary>
        private bool _HasBeenRead;
        public bool HasBeenRead
        {
            get
            {
                return this._HasBeenRead;
            }
            private set
            {
                this._HasBeenRead = value;
            }
        }

        /// <summary>
        /// Created by ReadDevice. GetItemFromLocation and GetItemsFromParent index into its
        /// directory caches, so they need ReadDevice to have run.
        /// </summary>
        private DeviceCache _Cache;
        internal DeviceCache Cache
        {
            get
            {
                return this._Cache;
            }
            private set
            {
                this._Cache = value;
            }
        }

        public FatxUtilities.DriveKind LocationKind
        {
            get
            {
                // Recomputed from Location on every call. The constructor uses it to choose
                // between a raw disk stream and a file stream, and GetDeviceSize uses it to decide
                // whether to ask the disk handle for the size.
                return FatxUtilities.IsPhysicalDrivePath(this.Information.Location);
            }
        }

        /// <summary>
        /// Null until ReadDevice runs. Afterwards it holds only partitions that mounted, sorted by
        /// friendly name.
        /// </summary>
        private List<FatxPartition> _Partitions;
        public List<FatxPartition> Partitions
        {
            get
            {
                return this._Partitions;
            }
            private set
            {
                this._Partitions = value;
            }
        }

        /// <summary>
        /// A DeviceInfo is never edited in place here. SetName, SetSecuritySector, SetConfiguration
        /// and the name.txt load each build a new one that copies the untouched fields.
        /// </summary>
        private FatxUtilities.DeviceInfo _Information;
        public FatxUtilities.DeviceInfo Information
        {
            get
            {
                return this._Information;
            }
            private set
            {
                this._Information = value;
            }
        }

        /// <summary>
        /// Only assigned for Hdd and XdkHdd devices; it stays null for other media.
        /// </summary>
        private SecuritySectorData _SecuritySector;
        public SecuritySectorData SecuritySector
        {
            get
            {
                return this._SecuritySector;
            }
            private set
            {
                this._SecuritySector = value;
            }
        }

        /// <summary>
        /// Only assigned for UsbDevice devices. InitializePartitions needs it to size the USB
        /// Content Partition.
        /// </summary>
        private ConfigurationFile _ConfigurationData;
        public ConfigurationFile ConfigurationData
        {
            get
            {
                return this._ConfigurationData;
            }
            private set
            {
                this._ConfigurationData = value;
            }
        }

        /// <summary>
        /// ReadFileBytes and WriteFileBytes seek and transfer through this stream directly,
        /// bypassing ReadWrite.
        /// </summary>
        private DiskStreamBase _DeviceStream;
        public DiskStreamBase DeviceStream
        {
            get
            {
                return this._DeviceStream;
            }
            private set
            {
                this._DeviceStream = value;
            }
        }

        /// <summary>
        /// Sector-level reader/writer built on DeviceStream together with Information.Size. It is
        /// used for the partition table, partition headers and the fixed system areas.
        /// </summary>
        private DiskSectorAccess _ReadWrite;
        public DiskSectorAccess ReadWrite
        {
            get
            {
                return this._ReadWrite;
            }
            private set
            {
                this._ReadWrite = value;
            }
        }
        #endregion

        #region Constructors/Destructors
        /// <summary>
        /// Only opens streams and links the medium-specific metadata to this device. Partitions are
        /// not read until ReadDevice is called.
        /// </summary>
        public FatxDevice(FatxUtilities.DeviceInfo deviceInfo)
        {
            this.Information = deviceInfo;

            //Setup the file stream
            if (this.Information.Type == FatxUtilities.StorageMedium.UsbDevice)
            {
                // A USB content volume is stored as several data files, so a MultiFileStream
                // presents them as one big-endian stream. The volume's configuration data is then
                // linked back to this device.
                _DeviceStream = new MultiFileStream(((FatxUtilities.ContentVolumeInfo)this.Information.DeviceSpecificInformation).DataFiles, EndianTypes.BigEndian);
                ReadWrite = new DiskSectorAccess(_DeviceStream, this.Information.Size);

                //Setup the ConfigurationData
                this.ConfigurationData = ((FatxUtilities.ContentVolumeInfo)this.Information.DeviceSpecificInformation).ConfigurationData;
                this.ConfigurationData.Device = this;
            }
            else
            {
                // A physical drive path gets a raw stream opened with write-through and no
                // buffering. Any other location is opened as an ordinary file with read/write
                // access that lets other processes read.
                _DeviceStream = (LocationKind == FatxUtilities.DriveKind.PhysicalDrive) ? //If we open as physical device
                    new RawDiskStream(this.Information.Location, EndianTypes.BigEndian, DeviceInterop.FileAccessMode.GenericAll, DeviceInterop.FileShareMode.Read, DeviceInterop.FileCreationMode.OpenExisting, DeviceInterop.FileFlags.WriteThrough | DeviceInterop.FileFlags.NoBuffering | DeviceInterop.FileFlags.Normal) :
                    new DiskStreamBase(this.Information.Location, EndianTypes.BigEndian, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

                //Setup the ReadWrite Controller
                this.ReadWrite = new DiskSectorAccess(_DeviceStream, this.Information.Size);

                //Setup the SecuritySector
                if (this.Information.Type == FatxUtilities.StorageMedium.Hdd || this.Information.Type == FatxUtilities.StorageMedium.XdkHdd)
                {
                    // Hdd and XdkHdd both carry XdkDeviceDetails, so the same cast serves both. A
                    // null security sector is left as it is and not linked.
                    this.SecuritySector = ((FatxUtilities.XdkDeviceDetails)this.Information.DeviceSpecificInformation).SecuritySector;

                    if (this.SecuritySector != null)
                    {
                        this.SecuritySector.Device = this;
                    }
                }
            }
            this.IsOpen = true;
        }

        /// <summary>
        /// Passes false, which only reaches the IsDisposed check, because every release of
        /// resources happens in the disposing branch.
        /// </summary>
        ~FatxDevice()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its work at most once. IsDisposed is set only when disposing is true, so a
        /// finalizer call never marks the device disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.IsDisposed)
            {
                return;
            }
            if (disposing)
            {
                if (_DeviceStream != null)
                {
                    _DeviceStream.Dispose();
                }

                // Clearing the fields after the stream is disposed leaves no member pointing at
                // closed resources. With IsOpen false, guarded methods then throw instead of
                // touching them.
                this._DeviceStream = null;
                this._Cache = null;
                this._Partitions = null;
                this._Information = default(FatxUtilities.DeviceInfo);
                this._SecuritySector = null;
                this._ConfigurationData = null;
                this._ReadWrite = null;

                this.IsOpen = false;
                this.IsDisposed = true;
            }
        }
        #endregion

        #region Open/Close
        /// <summary>
        /// Must be called once after construction and before any lookup.
        /// </summary>
        public void ReadDevice()
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.Read: The FATX device is not open.");
            }
            if (this.HasBeenRead)
            {
                throw new Exception("FATXDevice.Read: The FATX device has already been read.");
            }
            // The cache must exist before InitializePartitions, because mounting the Content
            // Partition looks up name.txt through GetItemFromLocation, and that reads the cache.
            this._Cache = new DeviceCache();

            this.InitializePartitions();
            this.HasBeenRead = true;
        }

        /// <summary>
        /// Builds the candidate partition list from the medium's layout, mounts each partition and
        /// drops those that fail to mount. It may pick up the device name from name.txt on the
        /// Content Partition. It throws when nothing mounts, or when a USB volume lacks a Content
        /// Partition.
        /// </summary>
        private void InitializePartitions()
        {
            Partitions = new List<FatxPartition>();
            // A medium type without a case here adds no partitions, so the empty-list check
            // further down throws.
            switch (Information.Type)
            {
                case FatxUtilities.StorageMedium.Hdd:
                    // The fixed HDD partitions sit back to back: 4496818176 + 216203264 =
                    // 4713021440, 4713021440 + 134217728 = 4847239168, and 4847239168 + 268435456
                    // = 5115674624, where the Content Partition starts and runs to the device end.
                    this.Partitions.Add(new FatxPartition(this, "System Extended Partition", 4496818176L, 216203264L));
                    this.Partitions.Add(new FatxPartition(this, "System Auxiliary Partition", 4713021440L, 134217728L));
                    this.Partitions.Add(new FatxPartition(this, "Backwards Compatibility Partition", 4847239168L, 268435456L));
                    this.Partitions.Add(new FatxPartition(this, "Content Partition", 5115674624L, this.Information.Size - 5115674624L));
                    break;
                case FatxUtilities.StorageMedium.XdkHdd:
                    {
                        long contentOffset;
                        long contentSize;
                        long compatibilityOffset;
                        long compatibilitySize;
                        long systemOffset;
                        long systemSize;
                        long reservedOffset;
                        long reservedSize;
                        long flashOffset;
                        long flashSize;
                        long extraOffset1;
                        long extraSize1;
                        long extraOffset2;
                        long extraSize2;
                        long extendedOffset;
                        long auxiliaryOffset;
                        // The XDK partition table is read from sector 0. Each entry is a pair of
                        // big-endian 32-bit sector counts, offset then size, and both are
                        // multiplied by 512 to give bytes.
                        using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(ReadWrite.ReadSectors(0u, 1)), EndianTypes.BigEndian))
                        {
                            // The first 32-bit value must equal 131072 and the second must be at
                            // least 99942401; otherwise the table counts as corrupt and reading
                            // stops with an exception.
                            if (reader.ReadInt32() != 131072 || reader.ReadInt32() < 99942401)
                            {
                                throw new Exception("FATXDevice.InitializePartitions: Found corrupt XDK partition table.");
                            }
                            contentOffset = reader.ReadUInt32() * 512L;
                            contentSize = reader.ReadUInt32() * 512L;
                            // An entry smaller than 9216 bytes (18 sectors) or running past the
                            // device end is zeroed rather than rejected. For example, a size of 10
                            // sectors gives 5120 bytes, so the entry is zeroed and later skipped.
                            if (contentSize < 9216L || contentOffset + contentSize > this.Information.Size)
                            {
                                contentOffset = 0L;
                                contentSize = 0L;
                            }
                            compatibilityOffset = reader.ReadUInt32() * 512L;
                            compatibilitySize = reader.ReadUInt32() * 512L;
                            if (compatibilitySize < 9216L || compatibilityOffset + compatibilitySize > this.Information.Size)
                            {
                                compatibilityOffset = 0L;
                                compatibilitySize = 0L;
                            }
                            // Steps over eight bytes, two 32-bit values, between the compatibility
                            // entry and the system entry.
                            reader.BaseStream.Position += 8L;
                            systemOffset = reader.ReadUInt32() * 512L;
                            systemSize = reader.ReadUInt32() * 512L;
                            if (systemSize < 9216L || systemOffset + systemSize > this.Information.Size)
                            {
                                systemOffset = 0L;
                                systemSize = 0L;
                            }
                            reservedOffset = reader.ReadUInt32() * 512L;
                            reservedSize = reader.ReadUInt32() * 512L;
                            if (reservedSize < 9216L || reservedOffset + reservedSize > this.Information.Size)
                            {
                                reservedOffset = 0L;
                                reservedSize = 0L;
                            }
                            // Steps over sixteen bytes, four 32-bit values, before the flash
                            // entry.
                            reader.BaseStream.Position += 16L;
                            flashOffset = reader.ReadUInt32() * 512L;
                            flashSize = reader.ReadUInt32() * 512L;
                            if (flashSize < 9216L || flashOffset + flashSize > this.Information.Size)
                            {
                                flashOffset = 0L;
                                flashSize = 0L;
                            }
                            extraOffset1 = reader.ReadUInt32() * 512L;
                            extraSize1 = reader.ReadUInt32() * 512L;
                            if (extraSize1 < 9216L || extraOffset1 + extraSize1 > this.Information.Size)
                            {
                                extraOffset1 = 0L;
                                extraSize1 = 0L;
                            }
                            extraOffset2 = reader.ReadUInt32() * 512L;
                            extraSize2 = reader.ReadUInt32() * 512L;
                            if (extraSize2 < 9216L || extraOffset2 + extraSize2 > this.Information.Size)
                            {
                                extraOffset2 = 0L;
                                extraSize2 = 0L;
                            }
                        }
                        // The extended and auxiliary partitions are placed at fixed distances from
                        // the system entry, back to back: 201326592 + 216203264 = 417529856. If
                        // the system entry was zeroed, they land at those absolute offsets.
                        extendedOffset = systemOffset + 201326592L;
                        auxiliaryOffset = systemOffset + 417529856L;
                        // Only entries that passed the range check are added; a zeroed entry has
                        // both offset and size at zero.
                        if (contentOffset != 0L && contentSize != 0L)
                        {
                            this.Partitions.Add(new FatxPartition(this, "Content Partition", contentOffset, contentSize));
                        }
                        if (compatibilityOffset != 0L && compatibilitySize != 0L)
                        {
                            this.Partitions.Add(new FatxPartition(this, "Backwards Compatibility Partition", compatibilityOffset, compatibilitySize));
                        }
                        if (flashOffset != 0L && flashSize != 0L)
                        {
                            this.Partitions.Add(new FatxPartition(this, "Alternative Flash", flashOffset, flashSize));
                        }
                        // Both system partitions are always added for XDK disks. Any that fail to
                        // mount are removed after the mount loop.
                        this.Partitions.Add(new FatxPartition(this, "System Extended Partition", extendedOffset, 216203264L));
                        this.Partitions.Add(new FatxPartition(this, "System Auxiliary Partition", auxiliaryOffset, 134217728L));
                        break;
                    }
                case FatxUtilities.StorageMedium.InternalMemoryUnit:
                    // Internal memory unit layout: the cache partition follows the auxiliary one
                    // at 134217728. The extended partition starts at 335544320 and ends at
                    // 335544320 + 216203264 = 551747584, where the Content Partition begins.
                    this.Partitions.Add(new FatxPartition(this, "System Auxiliary Partition", 0L, 134217728L));
                    this.Partitions.Add(new FatxPartition(this, "System Cache Partition", 134217728L, 8384512L));
                    this.Partitions.Add(new FatxPartition(this, "System Extended Partition", 335544320L, 216203264L));
                    this.Partitions.Add(new FatxPartition(this, "Content Partition", 551747584L, this.Information.Size - 551747584L));
                    break;
                case FatxUtilities.StorageMedium.MemoryUnit:
                    // A memory unit has only the cache partition followed by the Content
                    // Partition, which fills the rest of the device.
                    this.Partitions.Add(new FatxPartition(this, "System Cache Partition", 0L, 8384512L));
                    this.Partitions.Add(new FatxPartition(this, "Content Partition", 8384512L, this.Information.Size - 8384512L));
                    break;
                case FatxUtilities.StorageMedium.UsbDevice:
                    // USB layout in the combined stream: auxiliary from 1024 to 134218752, cache
                    // to 201327616, extended from 301990912, and content from 536870912. The
                    // content size adds the configuration's file-area size to the length of the
                    // second data file, so ConfigurationData must be set.
                    this.Partitions.Add(new FatxPartition(this, "System Auxiliary Partition", 1024L, 134217728L));
                    this.Partitions.Add(new FatxPartition(this, "System Cache Partition", 134218752L, 67108864L));
                    this.Partitions.Add(new FatxPartition(this, "System Extended Partition", 301990912L, 216203264L));
                    this.Partitions.Add(new FatxPartition(this, "Content Partition", 536870912L, this.ConfigurationData.ContentPartitionFileAreaSize + new FileInfo(((FatxUtilities.ContentVolumeInfo)this.Information.DeviceSpecificInformation).DataFiles[1]).Length));
                    break;
                case FatxUtilities.StorageMedium.PartitionFile:
                    // A partition file is one partition covering the whole image.
                    this.Partitions.Add(new FatxPartition(this, "Data Partition", 0L, this.Information.Size));
                    break;
            }

            // Partitions that fail to mount are collected and removed only after the ForEach,
            // because List<T>.ForEach throws if the list changes while it runs.
            var invalidPartitions = new List<FatxPartition>();
            bool contentFound = false;

            this.Partitions.ForEach(delegate(FatxPartition partition)
            {
                bool mounted;
                // The header is eight 512-byte sectors read from the partition offset divided by
                // 512. For example, the USB auxiliary partition at 1024 starts at sector 2.
                using (BinaryReaderEx headerReader = new BinaryReaderEx(new MemoryStream(this.ReadWrite.ReadSectors((uint)(partition.Offset / 512L), 8)), EndianTypes.BigEndian))
                {
                    partition.Mount(headerReader, out mounted);
                }
                if (mounted)
                {
                    // The allocation table is scanned only for partitions that mounted; later file
                    // and directory work relies on that scan.
                    partition.AllocationTable.ScanAllocationTable();
                    // The name match ignores case, so "content partition" also counts as the
                    // Content Partition.
                    if (string.Compare(partition.FriendlyName, "Content Partition", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        contentFound = true;
                        try
                        {
                            // A missing name.txt leaves the device name unchanged. Any exception
                            // while reading it is swallowed, so a damaged name file never stops
                            // the device from opening.
                            FatxItem nameFile = this.GetItemFromLocation("Content Partition:\\name.txt");
                            if (nameFile != null)
                            {
                                using (DiskStreamBase nameReader = new DiskStreamBase(new FatxFileStream(this, nameFile, FileMode.Open, FileAccess.Read, FileShare.Read), EndianTypes.BigEndian))
                                {
                                    // The file must begin with the 16-bit value 65279 that SetName
                                    // writes. Only then is the name read, as big-endian UTF-16
                                    // with length 26, the same limit SetName enforces.
                                    if (nameReader.Reader.ReadUInt16() == 65279)
                                    {
                                        this.Information = new FatxUtilities.DeviceInfo
                                        {
                                            DeviceSpecificInformation = this.Information.DeviceSpecificInformation,
                                            Location = this.Information.Location,
                                            Name = nameReader.Reader.ReadFixedString(26, Encoding.BigEndianUnicode, true),
                                            Size = this.Information.Size,
                                            Type = this.Information.Type
                                        };
                                    }
                                }
                            }
                            // This return leaves only the delegate for the current partition;
                            // ForEach continues with the next one.
                            return;
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    invalidPartitions.Add(partition);
                }
            }
            );
            // Removal happens here, outside the ForEach, using the list collected above.
            invalidPartitions.ForEach(this.RemovePartition);
            // The device name in the message may already come from name.txt, if the Content
            // Partition mounted.
            if (this.Partitions.Count == 0)
            {
                throw new Exception(string.Format("FATXDevice.InitializePartitions: {0} contains no valid/browsable FATX formatted partitions. Make sure you loaded a correct device/backup.", this.Information.Name));
            }
            // Only USB volumes require a Content Partition; other media may open with only system
            // partitions.
            if (!contentFound && this.Information.Type == FatxUtilities.StorageMedium.UsbDevice)
            {
                throw new Exception(string.Format("FATXDevice.InitializePartitions: {0} is missing the required Content Partition.", this.Information.Name));
            }
            // The result is a new list sorted by friendly name with the default string comparer,
            // so the order no longer follows disk offsets.
            this.Partitions = (from p in Partitions orderby p.FriendlyName select p).ToList();
        }

        /// <summary>
        /// Calling it again is harmless because it returns early once IsOpen is false. The stream
        /// reference is kept, and a later Dispose still disposes it.
        /// </summary>
        public void Close()
        {
            if (!this.IsOpen)
            {
                return;
            }

            if (_DeviceStream != null)
            {
                _DeviceStream.Close();
            }

            this.IsOpen = false;
        }

        /// <summary>
        /// Stores the device name in name.txt on the Content Partition and updates Information.Name
        /// to match.
        /// </summary>
        public void SetName(string name)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.SetName: The FATX device is not open.");
            }
            // Accepts 1 to 26 characters. For example, a 27-character name throws, and a null or
            // empty name also throws.
            if (string.IsNullOrEmpty(name) || name.Length > 26)
            {
                throw new Exception("FATXDevice.SetName: Invalid name specified. It must be less than or equal to 26 characters in length.");
            }
            using (FatxFileStream nameStream = new FatxFileStream(this, "Content Partition:\\name.txt", FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                using (DiskStreamBase nameWriter = new DiskStreamBase(nameStream, EndianTypes.BigEndian))
                {
                    // The 65279 marker goes first because InitializePartitions checks for it
                    // before reading the name back.
                    nameWriter.Writer.Write((ushort)65279);
                    nameWriter.Writer.WritePaddedString(name, Encoding.BigEndianUnicode, 0);
                }
            }
            // Information is rebuilt only after the file has been written, so if the write throws
            // the name stays as it was.
            this.Information = new FatxUtilities.DeviceInfo
            {
                DeviceSpecificInformation = this.Information.DeviceSpecificInformation,
                Location = this.Information.Location,
                Name = name,
                Size = this.Information.Size,
                Type = this.Information.Type
            };
        }

        /// <summary>
        /// A physical drive is asked for its size through the raw stream's handle. A USB volume,
        /// whose location is a folder, is sized as the total of its folder contents. Anything else
        /// is sized by its file length.
        /// </summary>
        private long GetDeviceSize()
        {
            if (this.LocationKind == FatxUtilities.DriveKind.PhysicalDrive)
            {
                return DeviceInterop.GetDiskSize(((RawDiskStream)this.DeviceStream).Handle);
            }
            if (this.Information.Type == FatxUtilities.StorageMedium.UsbDevice)
            {
                long itemCount = 0L;
                return ByteHelpers.GetFolderSize(new DirectoryInfo(this.Information.Location), ref itemCount);
            }
            return new FileInfo(this.Information.Location).Length;
        }

        /// <summary>
        /// Fills a fixed block with zero bytes for each supported medium. For InternalMemoryUnit,
        /// 201326592 + 134217728 = 335544320, and for UsbDevice, 201327616 + 100663296 = 301990912;
        /// in both cases the block ends where the System Extended Partition starts. Other medium
        /// types throw.
        /// </summary>
        public void ClearUrlCachePartitions()
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.ClearURLCachePartitions: The FATX device is not open.");
            }
            switch (this.Information.Type)
            {
                case FatxUtilities.StorageMedium.Hdd:
                    // The HDD block ends at 4295491584 + 134217728 = 4429709312, which is 67108864
                    // bytes below the System Extended Partition at 4496818176.
                    this.ReadWrite.WriteSectorsAt(4295491584L, new byte[134217728L]);
                    return;
                case FatxUtilities.StorageMedium.InternalMemoryUnit:
                    this.ReadWrite.WriteSectorsAt(201326592L, new byte[134217728L]);
                    return;
                case FatxUtilities.StorageMedium.UsbDevice:
                    this.ReadWrite.WriteSectorsAt(201327616L, new byte[100663296L]);
                    return;
                default:
                    throw new Exception("FATXDevice.ClearURLCachePartitions: Invalid operation for device type.");
            }
        }

        /// <summary>
        /// Writes or clears the security sector area of an Hdd or XdkHdd device and rebuilds
        /// Information so its details and size match what was written.
        /// </summary>
        public void SetSecuritySector(SecuritySectorData securitySector)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.SetSS: The FATX device is not open.");
            }
            if (this.Information.Type != FatxUtilities.StorageMedium.Hdd && this.Information.Type != FatxUtilities.StorageMedium.XdkHdd)
            {
                throw new Exception("FATXDevice.SetSS: Invalid operation for device type.");
            }
            if (securitySector == null)
            {
                // A null argument zeroes 3584 bytes, seven 512-byte sectors starting at sector 16.
                // The device size then falls back to the measured size from GetDeviceSize.
                this.ReadWrite.WriteSectors(16u, new byte[3584]);
                this.SecuritySector = null;
                this.Information = new FatxUtilities.DeviceInfo
                {
                    DeviceSpecificInformation = new FatxUtilities.XdkDeviceDetails
                    {
                        SecuritySector = null,
                        XDKVersion = ((FatxUtilities.XdkDeviceDetails)this.Information.DeviceSpecificInformation).XDKVersion
                    },
                    Location = this.Information.Location,
                    Name = this.Information.Name,
                    Size = this.GetDeviceSize(),
                    Type = this.Information.Type
                };
                return;
            }
            // The object is serialized into a buffer the size of the on-disk area, so the write
            // always covers all seven sectors.
            byte[] sectorData = new byte[3584];
            using (BinaryWriterEx writer = new BinaryWriterEx(new MemoryStream(sectorData), EndianTypes.BigEndian))
            {
                securitySector.Write(writer);
                writer.Flush();
            }
            this.ReadWrite.WriteSectors(16u, sectorData);
            // Reading the written bytes back into the same object makes its fields, including
            // DriveSize, reflect exactly what is now on disk.
            using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(sectorData), EndianTypes.BigEndian))
            {
                bool valid;
                securitySector.Read(reader, out valid);
            }
            this.SecuritySector = securitySector;
            // After a write, the device size comes from the sector's DriveSize instead of the
            // measured size. The XdkDeviceDetails object is rebuilt for Hdd devices too.
            this.Information = new FatxUtilities.DeviceInfo
            {
                DeviceSpecificInformation = new FatxUtilities.XdkDeviceDetails
                {
                    SecuritySector = this.SecuritySector,
                    XDKVersion = ((FatxUtilities.XdkDeviceDetails)this.Information.DeviceSpecificInformation).XDKVersion
                },
                Location = this.Information.Location,
                Name = this.Information.Name,
                Size = SecuritySector.DriveSize,
                Type = this.Information.Type
            };
        }

        /// <summary>
        /// Writes or clears the USB configuration block and rebuilds Information around the result.
        /// Only UsbDevice devices accept it.
        /// </summary>
        public void SetConfiguration(ConfigurationFile configuration)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.SetConfig: The FATX device is not open.");
            }
            if (this.Information.Type != FatxUtilities.StorageMedium.UsbDevice)
            {
                throw new Exception("FATXDevice.SetConfig: Invalid operation for device type.");
            }
            if (configuration == null)
            {
                // A null argument zeroes the 1024 bytes at sectors 0 and 1 of the device stream
                // and leaves ConfigurationData null.
                this.ReadWrite.WriteSectors(0u, new byte[1024]);
                this.ConfigurationData = null;
                this.Information = new FatxUtilities.DeviceInfo
                {
                    DeviceSpecificInformation = new FatxUtilities.ContentVolumeInfo
                    {
                        ConfigurationData = null,
                        DataFiles = ((FatxUtilities.ContentVolumeInfo)this.Information.DeviceSpecificInformation).DataFiles
                    },
                    Location = this.Information.Location,
                    Name = this.Information.Name,
                    Size = this.Information.Size,
                    Type = this.Information.Type
                };
                return;
            }
            // The configuration is serialized into a 1024-byte buffer, written at sector 0, then
            // read back from the same bytes so the object matches the disk.
            byte[] configData = new byte[1024];
            using (BinaryWriterEx writer = new BinaryWriterEx(new MemoryStream(configData), EndianTypes.BigEndian))
            {
                configuration.Write(writer);
                writer.Flush();
            }
            this.ReadWrite.WriteSectors(0u, configData);
            using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(configData), EndianTypes.BigEndian))
            {
                configuration.Read(reader);
            }
            this.ConfigurationData = configuration;
            this.Information = new FatxUtilities.DeviceInfo
            {
                DeviceSpecificInformation = new FatxUtilities.ContentVolumeInfo
                {
                    ConfigurationData = this.ConfigurationData,
                    DataFiles = ((FatxUtilities.ContentVolumeInfo)this.Information.DeviceSpecificInformation).DataFiles
                },
                Location = this.Information.Location,
                Name = this.Information.Name,
                Size = this.Information.Size,
                Type = this.Information.Type
            };
        }

        /// <summary>
        /// A location that names a directory or a missing item resolves to null here, and the item
        /// overload then throws "No file specified".
        /// </summary>
        public void SetFileSize(string location, uint size)
        {
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.SetFileSize: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            this.SetFileSize(this.GetFileFromLocation(location), size);
        }

        /// <summary>
        /// Grows or shrinks a file's cluster allocation to match the new size; equal sizes return
        /// without touching the disk.
        /// </summary>
        public void SetFileSize(FatxItem file, uint size)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.SetFileSize: The FATX device is not open.");
            }
            if (file == null)
            {
                throw new Exception("FATXDevice.SetFileSize: No file specified.");
            }
            if (file.Attribute == FatxItem.ItemAttribute.Directory)
            {
                throw new Exception("FATXDevice.SetFileSize: Invalid file specified. It is a directory.");
            }
            if (file.Size == size)
            {
                return;
            }
            if (size > file.Size)
            {
                file.ParentPartition.AllocationTable.ExtendFileAllocation(file, size);
            }
            else
            {
                file.ParentPartition.AllocationTable.TruncateFileAllocation(file, size);
            }
            // Reloading afterwards keeps ClusterChain and ClusterRuns in step with the changed
            // allocation, which the byte read and write methods depend on.
            file.ReloadClusterChain();
        }

        /// <summary>
        /// The location must pass IsLocationValid and name a file; otherwise this throws instead of
        /// returning zero.
        /// </summary>
        public int ReadFileBytes(string location, long position, ref byte[] buffer, int offset, int count)
        {
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.ReadFileBytes: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            return this.ReadFileBytes(this.GetFileFromLocation(location), position, ref buffer, offset, count);
        }

        /// <summary>
        /// Copies up to count bytes of a file, starting at position, into buffer at offset, one
        /// contiguous cluster run at a time, and returns how many bytes were requested after
        /// clamping to the file end.
        /// </summary>
        public int ReadFileBytes(FatxItem file, long position, ref byte[] buffer, int offset, int count)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.ReadFileBytes: The FATX device is not open.");
            }
            if (file == null)
            {
                throw new Exception("FATXDevice.ReadFileBytes: No file specified.");
            }
            if (file.Attribute == FatxItem.ItemAttribute.Directory)
            {
                throw new Exception("FATXDevice.ReadFileBytes: Invalid file specified. It is a directory.");
            }
            if (position < 0L || position > uint.MaxValue)
            {
                throw new Exception("FATXDevice.ReadFileBytes: Invalid position specified. It must be greater than or equal to 0 and less than uint.MaxValue.");
            }
            if (buffer == null)
            {
                throw new Exception("FATXDevice.ReadFileBytes: No recipient data array specified.");
            }
            if (offset < 0)
            {
                throw new Exception("FATXDevice.ReadFileBytes: Invalid offset specified. It must be greater than or equal to 0.");
            }
            if (count < 0)
            {
                throw new Exception("FATXDevice.ReadFileBytes: Invalid count specified. It must be greater than or equal to 0.");
            }
            // A zero count, or a position at or past the end, returns 0 before the buffer bounds
            // are checked.
            if (count == 0 || position >= file.Size)
            {
                return 0;
            }
            if (offset + count > buffer.Length)
            {
                throw new Exception("FATXDevice.ReadFileBytes: Invalid offset/count specified. They must fit within the size of the data.");
            }
            // The cluster chain is loaded lazily the first time a file's data is touched.
            if (file.ClusterRuns.Count == 0)
            {
                file.ReloadClusterChain();
            }

            // The read is clamped to the file end. For example, with a file of 1000 bytes,
            // position 900 and count 500, only 100 bytes are read.
            int bytesToRead = (position + count > file.Size) ? ((int)(file.Size - position)) : count;
            int remaining = bytesToRead;
            // Picks the chain index of the cluster that holds position. For example, with
            // 16384-byte clusters, position 20000 gives index 1.
            int clusterIndex = (int)Math.Floor((double)position / file.ParentPartition.ClusterSize);
            if (clusterIndex >= file.ClusterChain.Count)
            {
                // A position past the allocated chain is answered with zero bytes instead of a
                // disk read.
                Array.Clear(buffer, offset, bytesToRead);
                return bytesToRead;
            }
            uint cluster = file.ClusterChain[clusterIndex];
            int sectorOffset = (int)(position % 512L);
            // Splits the position within its cluster into whole sectors plus a remainder. At
            // position 20000 with 16384-byte clusters, sectorOffset is 20000 % 512 = 32 and
            // clusterOffset is 3616 - 32 = 3584, which is seven sectors.
            int clusterOffset = (int)(position % file.ParentPartition.ClusterSize) - sectorOffset;
            int rangeIndex = -1;
            foreach (FatxUtilities.AddressRange range in file.ClusterRuns)
            {
                rangeIndex++;
                int rangeClusters;
                long rangeBytes;
                int chunkSize;
                int alignedSize;
                // RangeBeginning and RangeEnd are indices into ClusterChain. Runs that end before
                // the starting index are skipped, so reading begins in the run that contains it.
                if (range.RangeEnd >= clusterIndex)
                {
                    rangeClusters = (int)(range.RangeEnd - clusterIndex + 1L);
                    rangeBytes = (long)rangeClusters * file.ParentPartition.ClusterSize;
                    // A chunk never crosses the end of the current run, because the next run may
                    // sit elsewhere on disk.
                    chunkSize = (int)Math.Min(remaining, rangeBytes - clusterOffset - sectorOffset);
                    // Rounds up to whole sectors, so every device transfer starts and ends on a
                    // 512-byte boundary, as the unbuffered raw disk stream requires. For example,
                    // 1000 bytes at sectorOffset 32 need (1000 + 32 + 511) / 512 * 512 = 1536
                    // bytes.
                    alignedSize = (chunkSize + sectorOffset + 512 - 1) / 512 * 512;

                    // Cluster numbers count from 1 at the partition's file area, hence the cluster
                    // - 1 term in the byte address.
                    DeviceStream.Seek(file.ParentPartition.FileAreaOffset + (cluster - 1L) * file.ParentPartition.ClusterSize + clusterOffset);
                    byte[] sectorData = DeviceStream.Reader.ReadBytes(alignedSize);
                    // The leading sectorOffset bytes of the aligned read are skipped, and anything
                    // past chunkSize is discarded.
                    Buffer.BlockCopy(sectorData, sectorOffset, buffer, offset, chunkSize);
                    offset += chunkSize;
                    position += chunkSize;
                    count -= chunkSize;
                    remaining -= chunkSize;
                    if (count <= 0 || position == file.Size)
                    {
                        break;
                    }
                    // Every run after the first starts at a cluster boundary, so both offsets
                    // reset to zero.
                    clusterOffset = 0;
                    sectorOffset = 0;
                    if (rangeIndex == file.ClusterRuns.Count - 1)
                    {
                        break;
                    }

                    // Jumps to the first chain index of the next run. The foreach then reaches
                    // that run and passes the RangeEnd check.
                    clusterIndex = (int)file.ClusterRuns[rangeIndex + 1].RangeBeginning;
                    cluster = file.ClusterChain[clusterIndex];
                }
            }
            return bytesToRead;
        }

        /// <summary>
        /// The location must pass IsLocationValid and name a file; otherwise this throws.
        /// </summary>
        public void WriteFileBytes(string location, long position, byte[] buffer, int offset, int count)
        {
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.WriteFileBytes: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            this.WriteFileBytes(this.GetFileFromLocation(location), position, buffer, offset, count);
        }

        /// <summary>
        /// Writes count bytes from buffer into a file at position, growing the file first if
        /// needed. Each run-sized chunk goes straight to disk and is flushed.
        /// </summary>
        public void WriteFileBytes(FatxItem file, long position, byte[] buffer, int offset, int count)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.WriteFileBytes: The FATX device is not open.");
            }
            if (file == null)
            {
                throw new Exception("FATXDevice.WriteFileBytes: No file specified.");
            }
            if (file.Attribute == FatxItem.ItemAttribute.Directory)
            {
                throw new Exception("FATXDevice.WriteFileBytes: Invalid file specified. It is a directory.");
            }
            if (position < 0L || position > uint.MaxValue)
            {
                throw new Exception("FATXDevice.WriteFileBytes: Invalid position specified. It must be greater than or equal to 0 and less than uint.MaxValue.");
            }
            if (buffer == null)
            {
                throw new Exception("FATXDevice.WriteFileBytes: No data array specified.");
            }
            if (offset < 0)
            {
                throw new Exception("FATXDevice.WriteFileBytes: Invalid offset specified. It must be greater than or equal to 0.");
            }
            if (count < 0)
            {
                throw new Exception("FATXDevice.WriteFileBytes: Invalid count specified. It must be greater than or equal to 0.");
            }
            if (count == 0)
            {
                return;
            }
            if (offset + count > buffer.Length)
            {
                throw new Exception("FATXDevice.WriteFileBytes: Invalid offset/count specified. They must fit within the size of the data.");
            }
            if (file.ClusterRuns.Count == 0)
            {
                file.ReloadClusterChain();
            }
            // Extending before writing means the cluster chain already covers the final byte when
            // the loop runs.
            if (position + count > file.Size)
            {
                this.SetFileSize(file, (uint)(position + count));
            }

            int bytesToWrite = count;
            int remaining = bytesToWrite;
            // Uses the same cluster and sector split as ReadFileBytes. For example, position 20000
            // with 16384-byte clusters gives index 1, sectorOffset 32 and clusterOffset 3584.
            int clusterIndex = (int)Math.Floor((double)position / file.ParentPartition.ClusterSize);
            if (clusterIndex >= file.ClusterChain.Count)
            {
                this.SetFileSize(file, (uint)(position + count));
            }
            uint cluster = file.ClusterChain[clusterIndex];
            int sectorOffset = (int)(position % 512L);
            int clusterOffset = (int)(position % file.ParentPartition.ClusterSize) - sectorOffset;
            int rangeIndex = -1;
            foreach (FatxUtilities.AddressRange range in file.ClusterRuns)
            {
                rangeIndex++;
                int rangeClusters;
                long rangeBytes;
                int chunkSize;
                int alignedSize;
                if (range.RangeEnd >= clusterIndex)
                {
                    rangeClusters = (int)(range.RangeEnd - clusterIndex + 1L);
                    rangeBytes = (long)rangeClusters * file.ParentPartition.ClusterSize;
                    // As in reading, a chunk stays inside one cluster run and is rounded up to
                    // whole sectors.
                    chunkSize = (int)Math.Min(remaining, rangeBytes - clusterOffset - sectorOffset);
                    alignedSize = (chunkSize + sectorOffset + 512 - 1) / 512 * 512;

                    DeviceStream.Seek(file.ParentPartition.FileAreaOffset + (cluster - 1L) * file.ParentPartition.ClusterSize + clusterOffset);
                    // When the chunk fills whole sectors exactly, which needs sectorOffset 0, a
                    // fresh buffer is enough. Otherwise the existing sectors are read first so the
                    // bytes around the chunk survive. For example, 100 bytes at sectorOffset 32
                    // read 512 bytes and replace bytes 32 to 131.
                    byte[] sectorData = (chunkSize == alignedSize) ? new byte[alignedSize] : DeviceStream.Reader.ReadBytes(alignedSize);
                    Buffer.BlockCopy(buffer, offset, sectorData, sectorOffset, chunkSize);
                    if (chunkSize != alignedSize)
                    {
                        // The read moved the stream forward by alignedSize, so it is stepped back
                        // to overwrite the same sectors.
                        DeviceStream.SetPosition(DeviceStream.GetPosition() - alignedSize);
                    }
                    DeviceStream.Writer.Write(sectorData);
                    // Each chunk is flushed before moving to the next run.
                    DeviceStream.Stream.Flush();
                    offset += chunkSize;
                    position += chunkSize;
                    count -= chunkSize;
                    remaining -= chunkSize;
                    if (count <= 0)
                    {
                        break;
                    }
                    clusterOffset = 0;
                    sectorOffset = 0;
                    if (rangeIndex == file.ClusterRuns.Count - 1)
                    {
                        break;
                    }

                    clusterIndex = (int)file.ClusterRuns[rangeIndex + 1].RangeBeginning;
                    cluster = file.ClusterChain[clusterIndex];
                }
            }
        }

        /// <summary>
        /// Resolves "Partition:\a\b" to an item. The first level comes from the root directory
        /// cache, and deeper levels come from GetItemsFromParent. It returns null for a
        /// partition-only location, a missing segment, or a file used as an intermediate directory.
        /// </summary>
        public FatxItem GetItemFromLocation(string location)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.GetItemFromLocation: The FATX device is not open.");
            }
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.GetItemFromLocation: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            FatxPartition partition = this.GetPartitionByLocation(location);
            // Splitting on backslash puts "Partition:" in names[0]. For example, "Content
            // Partition:\Content\0000" gives three names, so the loop below runs once, for "0000".
            string[] names = location.Split(new char[]
            {
                '\\'
            });
            // A location with no backslash names only a partition, which has no item of its own
            // here.
            if (names.Length == 1)
            {
                return null;
            }
            bool found;
            DeviceCache.DeviceDirectoryCache rootCache = this.Cache.Directories[this.Cache.FindDirectoryCache(partition.RootDirectory, out found)];
            FatxItem item = null;
            // Every non-deleted root entry matching case-insensitively is assigned in turn, so the
            // last match wins.
            foreach (FatxItem current in from cachedItem in rootCache.CachedItems
                                         where string.Compare(cachedItem.Name, names[1], StringComparison.OrdinalIgnoreCase) == 0 && !cachedItem.IsDeleted
                                         select cachedItem)
            {
                item = current;
            }
            if (names.Length == 2)
            {
                return item;
            }
            // Each level must already be a directory before it is searched. A null or file at any
            // step ends the walk with null.
            for (int k = 2; k < names.Length; k++)
            {
                if (item == null)
                {
                    return null;
                }
                if (item.Attribute != FatxItem.ItemAttribute.Directory)
                {
                    return null;
                }
                item = this.GetItemsFromParent(item, false).FirstOrDefault((FatxItem child) => string.Compare(child.Name, names[k], StringComparison.OrdinalIgnoreCase) == 0);
            }
            return item;
        }

        /// <summary>
        /// Returns null for a directory as well as for a missing item, so callers cannot tell the
        /// two apart.
        /// </summary>
        public FatxItem GetFileFromLocation(string location)
        {
            FatxItem item = this.GetItemFromLocation(location);
            if (item != null)
            {
                if (item.Attribute != FatxItem.ItemAttribute.Directory)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a file as well as for a missing item.
        /// </summary>
        public FatxItem GetDirectoryFromLocation(string location)
        {
            FatxItem item = this.GetItemFromLocation(location);
            if (item != null)
            {
                if (item.Attribute == FatxItem.ItemAttribute.Directory)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the parent's non-deleted children for the first name matching
        /// case-insensitively. A null result means no such child.
        /// </summary>
        public FatxItem GetItemFromParent(FatxItem parent, string name)
        {
            if (parent == null)
            {
                throw new Exception("FATXDevice.GetItemFromParent: No parent directory specified.");
            }
            return this.GetItemsFromParent(parent, false).FirstOrDefault((FatxItem child) => string.Compare(name, child.Name, StringComparison.OrdinalIgnoreCase) == 0 && !child.IsDeleted);
        }

        public FatxItem GetFileFromParent(FatxItem parent, string name)
        {
            FatxItem item = this.GetItemFromParent(parent, name);
            if (item != null)
            {
                if (item.Attribute != FatxItem.ItemAttribute.Directory)
                {
                    return item;
                }
            }
            return null;
        }

        public FatxItem GetDirectoryFromParent(FatxItem parent, string name)
        {
            FatxItem item = this.GetItemFromParent(parent, name);
            if (item != null)
            {
                if (item.Attribute == FatxItem.ItemAttribute.Directory)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// An invalid location throws inside GetItemFromLocation instead of returning false. The
        /// same holds for DirectoryExists and ItemExists.
        /// </summary>
        public bool FileExists(string location)
        {
            return this.GetFileFromLocation(location) != null;
        }

        public bool DirectoryExists(string location)
        {
            return this.GetDirectoryFromLocation(location) != null;
        }

        public bool ItemExists(string location)
        {
            return this.GetItemFromLocation(location) != null;
        }

        /// <summary>
        /// A partition-only location resolves to null, which GetItemsFromParent rejects, so root
        /// listings need the partition's RootDirectory item instead.
        /// </summary>
        public List<FatxItem> GetFiles(string location, bool includeDeleted = false)
        {
            return (from item in this.GetItemsFromLocation(location, includeDeleted)
                    where item.Attribute != FatxItem.ItemAttribute.Directory
                    select item).ToList<FatxItem>();
        }

        public List<FatxItem> GetFiles(FatxItem parent, bool includeDeleted = false)
        {
            return (from item in this.GetItemsFromParent(parent, includeDeleted)
                    where item.Attribute != FatxItem.ItemAttribute.Directory
                    select item).ToList<FatxItem>();
        }

        public List<FatxItem> GetDirectories(string location, bool includeDeleted = false)
        {
            return (from item in this.GetItemsFromLocation(location, includeDeleted)
                    where item.Attribute == FatxItem.ItemAttribute.Directory
                    select item).ToList<FatxItem>();
        }

        public List<FatxItem> GetDirectories(FatxItem parent, bool includeDeleted = false)
        {
            return (from item in this.GetItemsFromParent(parent, includeDeleted)
                    where item.Attribute == FatxItem.ItemAttribute.Directory
                    select item).ToList<FatxItem>();
        }

        /// <summary>
        /// Throws when the location names a file or nothing at all, because GetItemsFromParent
        /// accepts only a directory.
        /// </summary>
        public List<FatxItem> GetItemsFromLocation(string location, bool includeDeleted = false)
        {
            return this.GetItemsFromParent(this.GetItemFromLocation(location), includeDeleted);
        }

        /// <summary>
        /// Lists a directory's children, either from the cache or by reading the directory entries
        /// directly.
        /// </summary>
        public List<FatxItem> GetItemsFromParent(FatxItem parent, bool includeDeleted = false)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.GetItemsFromParent: The FATX device is not open.");
            }
            if (parent == null)
            {
                throw new Exception("FATXDevice.GetItemsFromParent: No parent directory specified.");
            }
            if (parent.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception(string.Format("FATXDevice.GetItemsFromParent: Invalid parent directory specified. {0} is not a directory.", parent.Name));
            }
            // The cache is used only for a live parent when deleted items are not wanted. It
            // returns a new list, so callers may change it without affecting the cache.
            if (!parent.IsDeleted && !includeDeleted)
            {
                bool found;
                return new List<FatxItem>(this.Cache.Directories[this.Cache.FindDirectoryCache(parent, out found)].CachedItems);
            }
            List<FatxItem> collected = new List<FatxItem>();
            // Deleted parents and requests for deleted items read the entries straight from the
            // partition, with deleted ones filtered out unless includeDeleted is set.
            parent.ParentPartition.ListItems(parent).ForEach(delegate(FatxItem item)
            {
                if (includeDeleted)
                {
                    collected.Add(item);
                    return;
                }
                if (!item.IsDeleted)
                {
                    collected.Add(item);
                }
            }
            );
            return collected;
        }

        /// <summary>
        /// Creates a file from a full location. The path length is checked, and a file directly
        /// under the partition root is created with a null parent.
        /// </summary>
        public FatxItem CreateFile(string location)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.CreateFile: The FATX device is not open.");
            }
            if (!this.IsLocationValid(location, true))
            {
                throw new Exception(string.Format("FATXDevice.CreateFile: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            // FATX locations split at the last backslash on every platform.
            string fileName = location.Substring(location.LastIndexOf('\\') + 1);
            // For "Content Partition:\dir\a.txt", directoryName is "Content Partition:\dir" and
            // the parent overload is used. For "Content Partition:\a.txt", directoryName is
            // "Content Partition:", which has no backslash, so the file is created at the root.
            string directoryName = location.Substring(0, Math.Max(location.LastIndexOf('\\'), 0));
            FatxPartition partition = this.GetPartitionByLocation(location);
            if (!directoryName.Contains(@"\"))
            {
                return partition.CreateItem(null, fileName, FatxItem.ItemAttribute.File, false);
            }
            // If the parent directory does not exist, GetItemFromLocation returns null and the
            // overload throws "No parent directory specified".
            return this.CreateFile(this.GetItemFromLocation(directoryName), fileName);
        }

        /// <summary>
        /// The parent must be a live directory.
        /// </summary>
        public FatxItem CreateFile(FatxItem parent, string name)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.CreateFile: The FATX device is not open.");
            }
            if (parent == null)
            {
                throw new Exception("FATXDevice.CreateFile: No parent directory specified.");
            }
            if (parent.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception(string.Format("FATXDevice.CreateFile: Invalid parent directory specified. {0} is not a directory.", parent.Name));
            }
            if (parent.IsDeleted)
            {
                throw new Exception(string.Format("FATXDevice.CreateFile: Invalid parent directory specified. {0} is deleted.", parent.Name));
            }
            // The combined path is length-checked only when the parent's FullPath contains a
            // backslash.
            if (parent.FullPath.Contains(@"\"))
            {
                string newLocation = string.Format(@"{0}\{1}", parent.FullPath, name);
                if (!this.IsLocationValid(newLocation, true))
                {
                    throw new Exception(string.Format("FATXDevice.CreateFile: Invalid location specified:{0}{1}", Environment.NewLine, newLocation));
                }
            }
            return parent.ParentPartition.CreateItem(parent, name, FatxItem.ItemAttribute.File, false);
        }

        /// <summary>
        /// Same path split as CreateFile; sbzStorage is passed through to the partition without
        /// change.
        /// </summary>
        public FatxItem CreateFolder(string location, bool sbzStorage = false)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.CreateFolder: The FATX device is not open.");
            }
            if (!this.IsLocationValid(location, true))
            {
                throw new Exception(string.Format("FATXDevice.CreateFolder: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            // FATX locations split at the last backslash on every platform.
            string fileName = location.Substring(location.LastIndexOf('\\') + 1);
            string directoryName = location.Substring(0, Math.Max(location.LastIndexOf('\\'), 0));
            FatxPartition partition = this.GetPartitionByLocation(location);
            if (!directoryName.Contains(@"\"))
            {
                return partition.CreateItem(null, fileName, FatxItem.ItemAttribute.Directory, sbzStorage);
            }
            return this.CreateFolder(this.GetItemFromLocation(directoryName), fileName, sbzStorage);
        }

        /// <summary>
        /// The parent checks match the file overload, including the length check, which applies
        /// only when the parent's FullPath contains a backslash.
        /// </summary>
        public FatxItem CreateFolder(FatxItem parent, string name, bool sbzStorage = false)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.CreateFolder: The FATX device is not open.");
            }
            if (parent == null)
            {
                throw new Exception("FATXDevice.CreateFolder: No parent directory specified.");
            }
            if (parent.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception(string.Format("FATXDevice.CreateFolder: Invalid parent directory specified. {0} is not a directory.", parent.Name));
            }
            if (parent.IsDeleted)
            {
                throw new Exception(string.Format("FATXDevice.CreateFolder: Invalid parent directory specified. {0} is deleted.", parent.Name));
            }
            if (parent.FullPath.Contains(@"\"))
            {
                string newLocation = string.Format(@"{0}\{1}", parent.FullPath, name);
                if (!this.IsLocationValid(newLocation, true))
                {
                    throw new Exception(string.Format("FATXDevice.CreateFolder: Invalid location specified:{0}{1}", Environment.NewLine, newLocation));
                }
            }
            return parent.ParentPartition.CreateItem(parent, name, FatxItem.ItemAttribute.Directory, sbzStorage);
        }

        /// <summary>
        /// The location must resolve to an existing item, or the item overload throws "No item
        /// specified".
        /// </summary>
        public void DeleteItem(string location)
        {
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.DeleteItem: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            this.DeleteItem(this.GetItemFromLocation(location));
        }

        /// <summary>
        /// Deletes one item through its partition. A directory must have no non-deleted children,
        /// and an item already deleted is rejected.
        /// </summary>
        public void DeleteItem(FatxItem item)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.DeleteItem: The FATX device is not open.");
            }
            if (item == null)
            {
                throw new Exception("FATXDevice.DeleteItem: No item specified.");
            }
            if (item.IsDeleted)
            {
                throw new Exception(string.Format("FATXDevice.DeleteItem: Invalid item specified. {0} is deleted.", item.Name));
            }
            if (item.Attribute == FatxItem.ItemAttribute.Directory && this.GetItemsFromParent(item, false).Count != 0)
            {
                throw new Exception(string.Format("FATXDevice.DeleteItem: Invalid item specified. {0} still has children.", item.Name));
            }
            item.ParentPartition.DeleteItem(item);
        }

        public void DeleteFolderRecursive(string location)
        {
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.DeleteFolderRecursive: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            this.DeleteFolderRecursive(this.GetItemFromLocation(location));
        }

        /// <summary>
        /// Deletes everything below a directory depth first, then the directory itself, so each
        /// DeleteItem call meets an empty directory.
        /// </summary>
        public void DeleteFolderRecursive(FatxItem directory)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.DeleteFolderRecursive: The FATX device is not open.");
            }
            if (directory == null)
            {
                throw new Exception("FATXDevice.DeleteFolderRecursive: No directory specified.");
            }
            if (directory.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception(string.Format("FATXDevice.DeleteFolderRecursive: Invalid directory specified. {0} is not a directory.", directory.Name));
            }
            // GetItemsFromParent returns a copy, so deleting children while ForEach walks it does
            // not change the list being walked.
            this.GetItemsFromParent(directory, false).ForEach(this.DeleteChild);
            this.DeleteItem(directory);
        }

        /// <summary>
        /// The length check here applies to the current location; the new location is checked again
        /// in the item overload.
        /// </summary>
        public void RenameItem(string location, string newName)
        {
            if (!this.IsLocationValid(location, true))
            {
                throw new Exception(string.Format("FATXDevice.RenameItem: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            this.RenameItem(this.GetItemFromLocation(location), newName);
        }

        /// <summary>
        /// Renames an item by changing its name and rewriting its directory entry.
        /// </summary>
        public void RenameItem(FatxItem item, string newName)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.RenameItem: The FATX device is not open.");
            }
            if (item == null)
            {
                throw new Exception("FATXDevice.RenameItem: No item specified.");
            }
            // Replaces the last path segment. For example, FullPath "Content
            // Partition:\dir\old.txt" with newName "new.txt" gives "Content
            // Partition:\dir\new.txt". A FullPath without a backslash makes Substring throw.
            string newLocation = string.Format(@"{0}\{1}", item.FullPath.Substring(0, item.FullPath.LastIndexOf('\\')), newName);
            if (!this.IsLocationValid(newLocation, true))
            {
                throw new Exception(string.Format("FATXDevice.RenameItem: Invalid location specified:{0}{1}", Environment.NewLine, newLocation));
            }
            // The in-memory name changes before the entry is written, so a failed write leaves the
            // object renamed but the disk unchanged.
            item.Name = newName;
            this.UpdateItem(item);
        }

        /// <summary>
        /// Only the destination's directory part is used; the moved item keeps its own name. For
        /// example, moving to "Content Partition:\x" resolves "Content Partition:", which gives
        /// null, so the item goes to the partition root.
        /// </summary>
        public void MoveItem(string sourceLocation, string destinationLocation)
        {
            if (!this.IsLocationValid(sourceLocation, false) || !this.IsLocationValid(destinationLocation, true))
            {
                throw new Exception(string.Format("FATXDevice.MoveItem: Invalid location specified:{0}{1}", Environment.NewLine, sourceLocation));
            }
            FatxItem item = this.GetItemFromLocation(sourceLocation);
            FatxItem newParent = this.GetDirectoryFromLocation(destinationLocation.Substring(0, destinationLocation.LastIndexOf('\\')));
            this.MoveItem(item, newParent);
        }

        /// <summary>
        /// Moves a live item under another directory through the destination's partition. A null
        /// destination means that partition's root directory.
        /// </summary>
        public void MoveItem(FatxItem item, FatxItem newParent)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.MoveItem: The FATX device is not open.");
            }
            if (item == null || item.IsDeleted)
            {
                throw new Exception("FATXDevice.MoveItem: The specified source item cannot be moved because it does not exist or is deleted.");
            }
            if (newParent == null)
            {
                // A null destination falls back to the root directory of the item's own partition.
                newParent = item.ParentPartition.RootDirectory;
            }
            if (newParent.IsDeleted || newParent.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception("FATXDevice.MoveItem: The specified parent directory cannot accept the source item because it is deleted or not a directory.");
            }
            // As with creation, the new path is length-checked only when the destination's
            // FullPath contains a backslash.
            if (newParent.FullPath.Contains(@"\"))
            {
                string newLocation = string.Format(@"{0}\{1}", newParent.FullPath, item.Name);
                if (!this.IsLocationValid(newLocation, true))
                {
                    throw new Exception(string.Format("FATXDevice.MoveItem: Invalid location specified:{0}{1}", Environment.NewLine, newLocation));
                }
            }
            newParent.ParentPartition.MoveItem(item, newParent);
        }

        public void UpdateItem(string location)
        {
            if (!this.IsLocationValid(location, false))
            {
                throw new Exception(string.Format("FATXDevice.UpdateItem: Invalid location specified:{0}{1}", Environment.NewLine, location));
            }
            this.UpdateItem(this.GetItemFromLocation(location));
        }

        /// <summary>
        /// Writes the item's current in-memory fields back to its directory entry, which is how
        /// RenameItem makes a new name last.
        /// </summary>
        public void UpdateItem(FatxItem item)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.UpdateItem: The FATX device is not open.");
            }
            if (item == null)
            {
                throw new Exception("FATXDevice.UpdateItem: No item specified.");
            }
            item.ParentPartition.WriteItemEntry(item);
        }
        #endregion

        #region Utility
        /// <summary>
        /// Accepts a location that mentions a mounted partition's "Name:" and, when checkLength is
        /// set, whose part from the first backslash is at most 240 characters. It never checks that
        /// the item exists.
        /// </summary>
        public bool IsLocationValid(string location, bool checkLength)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.IsLocationValid: The FATX device is not open.");
            }
            // Null or empty locations are simply invalid; they do not throw.
            if (string.IsNullOrEmpty(location))
            {
                return false;
            }
            // The partition tag may appear anywhere in the string, not only at the start, and this
            // match is case-sensitive, unlike GetPartitionByName.
            if (!
                (
                    from partition in Partitions where location.Contains(partition.FriendlyName + ":") select partition
                ).Any())
            {
                return false;
            }
            // The measured part includes the first backslash. For example, "Content
            // Partition:\abc" measures "\abc", which is 4 characters. A location without a
            // backslash always passes.
            return !checkLength || !location.Contains(@"\") || (location.Substring(location.IndexOf(@"\", StringComparison.Ordinal)).Length <= 240);
        }

        /// <summary>
        /// Adds up the Size of every non-deleted item below a directory, directories included,
        /// recursing into subdirectories and adding one to itemCount per item. For example, a
        /// folder holding one 100-byte file and an empty subfolder of size 0 returns 100 and adds 2
        /// to itemCount.
        /// </summary>
        public long CalculateFolderSize(FatxItem directory, ref long itemCount)
        {
            if (directory == null)
            {
                throw new Exception("FATXDevice.CalculateFolderSize: No directory specified.");
            }
            if (directory.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception("FATXDevice.CalculateFolderSize: Invalid directory specified. It is not a directory.");
            }
            long totalSize = 0L;
            foreach (FatxItem current in this.GetItemsFromParent(directory, false))
            {
                itemCount += 1L;
                totalSize += current.Size;
                if (current.Attribute == FatxItem.ItemAttribute.Directory)
                {
                    totalSize += this.CalculateFolderSize(current, ref itemCount);
                }
            }
            return totalSize;
        }
        #endregion

        /// <summary>
        /// Takes everything before the first colon as the partition name. A location without a
        /// colon makes Substring throw, so callers normally check the location first.
        /// </summary>
        public FatxPartition GetPartitionByLocation(string location)
        {
            return this.GetPartitionByName(location.Substring(0, location.IndexOf(':')));
        }

        public FatxPartition GetPartitionByName(string name)
        {
            if (!this.IsOpen || this.IsDisposed)
            {
                throw new Exception("FATXDevice.GetPartitionByName: The FATX device is not open.");
            }
            // Matches ignoring case and returns null when no mounted partition has that name.
            return this.Partitions.FirstOrDefault((FatxPartition partition) => string.Compare(partition.FriendlyName, name, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Used by InitializePartitions to drop partitions that failed to mount.
        /// </summary>
        private void RemovePartition(FatxPartition partition)
        {
            this.Partitions.Remove(partition);
        }

        /// <summary>
        /// Directories recurse through DeleteFolderRecursive, so their contents go first; files are
        /// deleted directly.
        /// </summary>
        private void DeleteChild(FatxItem item)
        {
            if (item.Attribute == FatxItem.ItemAttribute.Directory)
            {
                this.DeleteFolderRecursive(item);
                return;
            }
            this.DeleteItem(item);
        }

        public override string ToString()
        {
            // The arguments are swapped by the format string, so the medium description comes
            // first, then the formatted size.
            return string.Format("{1} - {0}", ByteHelpers.FormatSize(this.Information.Size), FatxUtilities.GetStorageMediumDescription(this.Information.Type));
        }
    }
}
