using System;
using App.Core;

namespace Fatx
{
    /// <summary>
    /// Execution info (0x18 bytes): media ID, version, base version, title ID, platform,
    /// executable type, disc number, discs in set, save game ID.
    /// </summary>
    public sealed class ExecutionInfo
    {
        internal ExecutionInfo(ContentDevice device)
        {
            Device = device;
        }

        public ContentDevice Device { get; private set; }
        public uint MediaId { get; private set; }
        public uint Version { get; private set; }
        public uint BaseVersion { get; private set; }
        public uint TitleId { get; private set; }
        public byte Platform { get; private set; }
        public byte ExecutableType { get; private set; }
        public byte DiscNumber { get; private set; }
        public byte DiscsInSet { get; private set; }
        public uint SaveGameId { get; private set; }

        internal void Read(BinaryReaderEx reader)
        {
            MediaId = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            BaseVersion = reader.ReadUInt32();
            TitleId = reader.ReadUInt32();
            Platform = reader.ReadByte();
            ExecutableType = reader.ReadByte();
            DiscNumber = reader.ReadByte();
            DiscsInSet = reader.ReadByte();
            SaveGameId = reader.ReadUInt32();
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(MediaId);
            writer.Write(Version);
            writer.Write(BaseVersion);
            writer.Write(TitleId);
            writer.Write(Platform);
            writer.Write(ExecutableType);
            writer.Write(DiscNumber);
            writer.Write(DiscsInSet);
            writer.Write(SaveGameId);
        }
    }

    /// <summary>
    /// The STFS volume descriptor (0x24 bytes): size, reserved, block separation, the file
    /// table's block count (2 bytes) and first block (3 bytes), both little-endian, the top hash
    /// table's hash, and the allocated and unallocated block counts.
    /// </summary>
    public sealed class StfsVolumeDescriptor
    {
        private byte size;
        private byte reserved;
        private byte[] topHashTableHash;

        internal StfsVolumeDescriptor(ContentDevice device)
        {
            Device = device;
        }

        /// <summary>
        /// The block separation byte.
        /// </summary>
        public struct VolumeFeatures
        {
            private readonly byte value;

            internal VolumeFeatures(byte value)
            {
                this.value = value;
            }

            internal byte Value
            {
                get { return value; }
            }

            public bool IsReadOnly
            {
                get { return (value & 1) != 0; }
            }
        }

        public ContentDevice Device { get; private set; }
        public VolumeFeatures Features { get; private set; }
        public uint FileTableBlockCount { get; private set; }
        public uint DirectoryFirstBlockNumber { get; private set; }
        public uint AllocatedBlockCount { get; private set; }
        public uint UnallocatedBlockCount { get; private set; }

        internal void Read(BinaryReaderEx reader)
        {
            size = reader.ReadByte();
            reserved = reader.ReadByte();
            Features = new VolumeFeatures(reader.ReadByte());
            FileTableBlockCount = BitConverter.ToUInt16(reader.ReadBytesEndian(2, EndianTypes.LittleEndian), 0);
            DirectoryFirstBlockNumber = reader.ReadUInt24(EndianTypes.LittleEndian);
            topHashTableHash = reader.ReadBytes(0x14);
            AllocatedBlockCount = reader.ReadUInt32();
            UnallocatedBlockCount = reader.ReadUInt32();
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(size);
            writer.Write(reserved);
            writer.Write(Features.Value);
            writer.WriteEndian(BitConverter.GetBytes((ushort)FileTableBlockCount), EndianTypes.LittleEndian);
            writer.WriteUInt24(DirectoryFirstBlockNumber, EndianTypes.LittleEndian);
            writer.Write(topHashTableHash);
            writer.Write(AllocatedBlockCount);
            writer.Write(UnallocatedBlockCount);
        }
    }

    /// <summary>
    /// The SVOD device descriptor (0x24 bytes): size, block cache element count, worker thread
    /// processor and priority, root hash, features, data block count and data block offset (3
    /// bytes each, little-endian), reserved.
    /// </summary>
    public sealed class SvodDeviceDescriptor
    {
        private byte size;
        private byte blockCacheElementCount;
        private byte workerThreadProcessor;
        private byte workerThreadPriority;
        private byte[] rootHash;
        private byte features;
        private byte[] reserved;

        internal SvodDeviceDescriptor(ContentDevice device)
        {
            Device = device;
        }

        public ContentDevice Device { get; private set; }
        public uint DataBlockCount { get; private set; }
        public uint DataBlockOffset { get; private set; }

        internal void Read(BinaryReaderEx reader)
        {
            size = reader.ReadByte();
            blockCacheElementCount = reader.ReadByte();
            workerThreadProcessor = reader.ReadByte();
            workerThreadPriority = reader.ReadByte();
            rootHash = reader.ReadBytes(0x14);
            features = reader.ReadByte();
            DataBlockCount = reader.ReadUInt24(EndianTypes.LittleEndian);
            DataBlockOffset = reader.ReadUInt24(EndianTypes.LittleEndian);
            reserved = reader.ReadBytes(5);
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(size);
            writer.Write(blockCacheElementCount);
            writer.Write(workerThreadProcessor);
            writer.Write(workerThreadPriority);
            writer.Write(rootHash);
            writer.Write(features);
            writer.WriteUInt24(DataBlockCount, EndianTypes.LittleEndian);
            writer.WriteUInt24(DataBlockOffset, EndianTypes.LittleEndian);
            writer.Write(reserved);
        }
    }

    /// <summary>
    /// Avatar asset data (0x24 bytes): subcategory, colorizable, asset GUID, skeleton version
    /// mask, reserved.
    /// </summary>
    public sealed class AvatarAssetInfo
    {
        private byte[] reserved;

        internal AvatarAssetInfo(ContentDevice device)
        {
            Device = device;
        }

        public ContentDevice Device { get; private set; }
        public uint Subcategory { get; private set; }
        public uint Colorizable { get; private set; }
        public Guid AssetId { get; private set; }
        public byte SkeletonVersionMask { get; private set; }

        internal void Read(BinaryReaderEx reader)
        {
            Subcategory = reader.ReadUInt32();
            Colorizable = reader.ReadUInt32();
            AssetId = new Guid(reader.ReadBytes(0x10));
            SkeletonVersionMask = reader.ReadByte();
            reserved = reader.ReadBytes(0xB);
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(Subcategory);
            writer.Write(Colorizable);
            writer.Write(AssetId.ToByteArray());
            writer.Write(SkeletonVersionMask);
            writer.Write(reserved);
        }
    }

    /// <summary>
    /// Installer data of a system or title update (0x15F0 bytes): base version, version, reserved.
    /// </summary>
    public sealed class InstallerUpdateInfo
    {
        private byte[] reserved;

        internal InstallerUpdateInfo(ContentDevice device)
        {
            Device = device;
        }

        public ContentDevice Device { get; private set; }
        public uint BaseVersion { get; private set; }
        public uint Version { get; private set; }

        internal void Read(BinaryReaderEx reader)
        {
            BaseVersion = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            reserved = reader.ReadBytes(0x15F0 - 8);
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(BaseVersion);
            writer.Write(Version);
            writer.Write(reserved);
        }
    }

    /// <summary>
    /// Installer progress cache (0x15F0 bytes): resume state, current file index, current file
    /// offset, bytes processed, last modified (a FILETIME), cab resume data.
    /// </summary>
    public sealed class InstallerProgressCache
    {
        private long lastModified;
        private byte[] cabResumeData;

        internal InstallerProgressCache(ContentDevice device)
        {
            Device = device;
        }

        public ContentDevice Device { get; private set; }
        public uint ResumeState { get; private set; }
        public uint CurrentFileIndex { get; private set; }
        public long CurrentFileOffset { get; private set; }
        public long BytesProcessed { get; private set; }

        public DateTime LastModified
        {
            get { return DateTime.FromFileTimeUtc(lastModified); }
        }

        internal void Read(BinaryReaderEx reader)
        {
            ResumeState = reader.ReadUInt32();
            CurrentFileIndex = reader.ReadUInt32();
            CurrentFileOffset = reader.ReadInt64();
            BytesProcessed = reader.ReadInt64();
            lastModified = reader.ReadInt64();
            cabResumeData = reader.ReadBytes(0x15D0);
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(ResumeState);
            writer.Write(CurrentFileIndex);
            writer.Write(CurrentFileOffset);
            writer.Write(BytesProcessed);
            writer.Write(lastModified);
            writer.Write(cabResumeData);
        }
    }
}
