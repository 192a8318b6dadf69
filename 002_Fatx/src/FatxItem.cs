using System;
using System.Collections.Generic;
using System.IO;
using App.Core;

namespace Fatx
{
    /// <summary>
    /// One 64-byte FATX directory entry, big-endian: name length (0xE5 when deleted; 0x00 or 0xFF
    /// ends the directory), attribute byte, 42-byte name padded with 0xFF, first cluster, size,
    /// then the creation, last-write and last-access times.
    /// </summary>
    public sealed class FatxItem
    {
        private const byte DeletedMarker = 0xE5;

        private string name;
        private ItemAttribute attribute;
        private uint firstDataCluster;
        private uint size;
        private DateTime creationTime;
        private DateTime lastWriteTime;
        private DateTime lastAccessTime;
        private bool isDeleted;
        private FatxPartition parentPartition;
        private FatxItem parentDirectory;
        private uint entryCluster;
        private short index;
        private string overridePath;
        private List<uint> clusterChain;
        private List<FatxUtilities.AddressRange> runs = new List<FatxUtilities.AddressRange>();
        private byte damageReport;
        private FileShare shareMode = FileShare.ReadWrite;
        private FileValidityState validityState;

        public enum ItemAttribute : byte
        {
            File = 0x00,
            Directory = 0x10
        }

        /// <summary>
        /// Only names that FatxUtilities.IsXboxLegalName accepts can be set.
        /// </summary>
        public string Name
        {
            get { return name; }
            internal set
            {
                if (!FatxUtilities.IsXboxLegalName(value))
                {
                    throw new Exception(string.Format("FATXItem.Name: \"{0}\" is not a valid FATX name.", value));
                }
                name = value;
            }
        }

        public string FullPath
        {
            get
            {
                if (!string.IsNullOrEmpty(OverridePath)) return OverridePath;
                return (ParentDirectory ?? ParentPartition.RootDirectory).FullPath + @"\" + Name;
            }
        }

        public ItemAttribute Attribute
        {
            get { return attribute; }
            internal set { attribute = value; }
        }

        public uint FirstDataCluster
        {
            get { return firstDataCluster; }
            internal set { firstDataCluster = value; }
        }

        public uint Size
        {
            get { return size; }
            internal set { size = value; }
        }

        public DateTime CreationTime
        {
            get { return creationTime; }
            set { creationTime = value; }
        }

        public DateTime LastWriteTime
        {
            get { return lastWriteTime; }
            set { lastWriteTime = value; }
        }

        public DateTime LastAccessTime
        {
            get { return lastAccessTime; }
            set { lastAccessTime = value; }
        }

        public bool IsDeleted
        {
            get { return isDeleted; }
        }

        public FatxPartition ParentPartition
        {
            get { return parentPartition; }
            internal set { parentPartition = value; }
        }

        /// <summary>
        /// Null for the items in a partition's root.
        /// </summary>
        public FatxItem ParentDirectory
        {
            get { return parentDirectory; }
            internal set { parentDirectory = value; }
        }

        /// <summary>
        /// The directory cluster that holds this entry; Index is the entry's slot in it.
        /// </summary>
        internal uint EntryCluster
        {
            get { return entryCluster; }
            set { entryCluster = value; }
        }

        internal short Index
        {
            get { return index; }
            set { index = value; }
        }

        internal string OverridePath
        {
            get { return overridePath; }
            set { overridePath = value; }
        }

        /// <summary>
        /// Read from the allocation table when first asked for; setting null drops it.
        /// </summary>
        public List<uint> ClusterChain
        {
            get
            {
                if (clusterChain == null)
                {
                    byte damage;
                    clusterChain = ParentPartition.AllocationTable.GetItemAllocation(this, out damage);
                    DamageReport = damage;
                }
                return clusterChain;
            }
            internal set { clusterChain = value; }
        }

        /// <summary>
        /// ClusterChain as runs of consecutive clusters; each run holds list indexes.
        /// </summary>
        internal List<FatxUtilities.AddressRange> ClusterRuns
        {
            get { return runs; }
        }

        /// <summary>
        /// The damage code GetItemAllocation gave when the chain was read; 0 is sound.
        /// </summary>
        public byte DamageReport
        {
            get { return damageReport; }
            internal set { damageReport = value; }
        }

        public int ExpectedClusterCount
        {
            get { return (int)((size + (long)ParentPartition.ClusterSize - 1) / ParentPartition.ClusterSize); }
        }

        /// <summary>
        /// A deleted item's chain is gone from the table, so it is taken as one run of clusters
        /// from its first cluster.
        /// </summary>
        public bool IsContiguous
        {
            get { return IsDeleted; }
        }

        internal FileShare ShareMode
        {
            get { return shareMode; }
            set { shareMode = value; }
        }

        internal FileValidityState ValidityState
        {
            get { return validityState; }
        }

        /// <summary>
        /// True for the same entry: the same partition, directory cluster and slot.
        /// </summary>
        public bool IsSameItem(FatxItem other)
        {
            return other != null && (ReferenceEquals(this, other) || (ParentPartition == other.ParentPartition && EntryCluster == other.EntryCluster && Index == other.Index));
        }

        /// <summary>
        /// Marks the entry deleted; the name stays readable.
        /// </summary>
        internal void MarkDeleted()
        {
            isDeleted = true;
        }

        /// <summary>
        /// Reloads ClusterChain, DamageReport and the runs of the chain from the allocation table.
        /// </summary>
        internal void ReloadClusterChain()
        {
            clusterChain = null;
            List<uint> chain = ClusterChain;
            List<FatxUtilities.AddressRange> chainRuns = new List<FatxUtilities.AddressRange>();
            for (int i = 0; i < chain.Count; i = ParentPartition.AllocationTable.AppendRunRange(i, chain, ref chainRuns) + 1)
            {
            }
            runs = chainRuns;
        }

        internal void Open()
        {
            ReloadClusterChain();
        }

        internal void Read(BinaryReaderEx reader)
        {
            byte nameLength = reader.ReadByte();
            attribute = (ItemAttribute)reader.ReadByte();
            byte[] nameBytes = reader.ReadBytes(42);
            firstDataCluster = reader.ReadUInt32();
            size = reader.ReadUInt32();
            creationTime = ByteHelpers.ToDateTime(reader.ReadInt32());
            lastWriteTime = ByteHelpers.ToDateTime(reader.ReadInt32());
            lastAccessTime = ByteHelpers.ToDateTime(reader.ReadInt32());
            if (nameLength == 0x00 || nameLength == 0xFF)
            {
                validityState = FileValidityState.FirstSlotInvalid;
                return;
            }
            isDeleted = nameLength == DeletedMarker;
            int length = nameLength;
            if (isDeleted)
            {
                // A deleted name runs to the first padding or NUL byte.
                for (length = 0; length < 42 && nameBytes[length] != 0xFF && nameBytes[length] != 0x00; length++)
                {
                }
            }
            if (length > 42)
            {
                validityState = FileValidityState.Invalid;
                return;
            }
            char[] characters = new char[length];
            for (int i = 0; i < length; i++)
            {
                characters[i] = (char)nameBytes[i];
            }
            name = new string(characters);
            // A deleted entry whose name cannot be read back is only a free slot.
            validityState = FatxUtilities.IsXboxLegalName(name) ? FileValidityState.Valid : (isDeleted ? FileValidityState.Unused : FileValidityState.Invalid);
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(isDeleted ? DeletedMarker : (byte)name.Length);
            writer.Write((byte)attribute);
            byte[] nameBytes = new byte[42].Fill(0xFF);
            for (int i = 0; i < name.Length; i++)
            {
                nameBytes[i] = (byte)name[i];
            }
            writer.Write(nameBytes);
            writer.Write(firstDataCluster);
            writer.Write(size);
            writer.Write(ByteHelpers.ToFatTime(creationTime));
            writer.Write(ByteHelpers.ToFatTime(lastWriteTime));
            writer.Write(ByteHelpers.ToFatTime(lastAccessTime));
        }

        public override string ToString()
        {
            return FullPath;
        }
    }

    /// <summary>
    /// What one directory slot holds: an entry, a free slot, the end of the directory, or data
    /// that is no entry and is left alone.
    /// </summary>
    public enum FileValidityState : byte
    {
        Valid,
        Unused,
        FirstSlotInvalid,
        Invalid
    }
}
