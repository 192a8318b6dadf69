using System;
using App.Core;

namespace Fatx
{
    /// <summary>
    /// Parses a partition's header and derives cluster size, cluster count, allocation-table size
    /// and the start of the file area.
    /// </summary>
    public sealed class VolumeHeader
    {
        private ushort reservedWord;
        private byte[] reservedBytes;
        private FatxPartition partition;
        private uint serialNumber;
        private uint sectorsPerCluster;
        private uint firstCluster;
        private byte entryShift;
        private byte clusterShift;

        internal VolumeHeader(FatxPartition parentPartition)
        {
            Partition = parentPartition;
        }

        public FatxPartition Partition
        {
            get
            {
                return partition;
            }
            private set
            {
                partition = value;
            }
        }

        public uint SerialNumber
        {
            get
            {
                return serialNumber;
            }
            private set
            {
                serialNumber = value;
            }
        }

        public uint SectorsPerCluster
        {
            get
            {
                return sectorsPerCluster;
            }
            private set
            {
                sectorsPerCluster = value;
            }
        }

        public uint FirstCluster
        {
            get
            {
                return firstCluster;
            }
            private set
            {
                firstCluster = value;
            }
        }

        internal byte EntryShift
        {
            get
            {
                return entryShift;
            }
            private set
            {
                entryShift = value;
            }
        }

        internal byte ClusterShift
        {
            get
            {
                return clusterShift;
            }
            private set
            {
                clusterShift = value;
            }
        }

        /// <summary>
        /// Always sets isValid. On every early exit tableOffset is 0, and the first three exits
        /// also set allocationType to NotAllocated.
        /// </summary>
        internal void ReadHeader(BinaryReaderEx reader, out long tableOffset, out AllocationTable.AllocationTypes allocationType, out bool isValid)
        {
            // Content partitions on USB devices use a fixed 32-sector cluster and always take
            // FATX32 tables, whatever the partition size.
            bool isContentPartition = (Partition.Device.Information.Type == FatxUtilities.StorageMedium.UsbDevice && string.Compare(Partition.FriendlyName, "Content Partition", StringComparison.OrdinalIgnoreCase) == 0);
            long reservedSize = 4096L;
            uint alignment = BitMath.AlignToPage(512u);
            // reservedSize becomes the lesser of 4096 and the alignment, so the size check below
            // uses the capped value.
            if (reservedSize > alignment)
            {
                reservedSize = alignment;
            }
            // The first four bytes must equal the magic value, or no other field is read.
            isValid = (reader.ReadInt32() == 1481916742);
            if (!isValid)
            {
                allocationType = AllocationTable.AllocationTypes.NotAllocated;
                tableOffset = 0L;
                return;
            }
            SerialNumber = reader.ReadUInt32();
            SectorsPerCluster = reader.ReadUInt32();
            if (!isContentPartition)
            {
                isValid = FatxUtilities.IsValidClusterSize(SectorsPerCluster);
            }
            else
            {
                isValid = (SectorsPerCluster == 32u);
            }
            if (!isValid)
            {
                allocationType = AllocationTable.AllocationTypes.NotAllocated;
                tableOffset = 0L;
                return;
            }
            FirstCluster = reader.ReadUInt32();
            reservedWord = reader.ReadUInt16();
            // Reads past the rest of the header so the reader ends at the next region; the fields
            // read so far are 18 bytes in all.
            reservedBytes = reader.ReadBytes(4078);
            if (reservedSize > Partition.Size)
            {
                isValid = false;
                allocationType = AllocationTable.AllocationTypes.NotAllocated;
                tableOffset = 0L;
                return;
            }
            // Sectors are 512 bytes, so the shift by 9 multiplies by 512; for example 32 sectors
            // give 16384 bytes.
            Partition.ClusterSize = (int)(SectorsPerCluster << 9);
            // ClusterShift is log2 of the cluster size, taken from the trailing-zero count: 16384
            // gives 14.
            this.ClusterShift = (byte)((Partition.ClusterSize == 0) ? 0u : BitMath.CountTrailingZeros32((uint)Partition.ClusterSize));
            if (Partition.ClusterSize < (int)alignment)
            {
                isValid = false;
                allocationType = AllocationTable.AllocationTypes.NotAllocated;
                tableOffset = 0L;
                return;
            }
            // One table entry per cluster, plus one: a 1 GiB partition with 16 KiB clusters needs
            // 65537 entries.
            long entryCount = (Partition.Size >> this.ClusterShift) + 1L;
            long tableSize;
            // Under 65520 entries, 2-byte FATX16 entries are used; otherwise 4-byte FATX32.
            if (entryCount < 65520L && !isContentPartition)
            {
                allocationType = AllocationTable.AllocationTypes.FATX16;
                this.EntryShift = 1;
                tableSize = entryCount * 2L;
            }
            else
            {
                allocationType = AllocationTable.AllocationTypes.FATX32;
                this.EntryShift = 2;
                tableSize = entryCount * 4L;
            }
            // Rounds the table size up to a multiple of the alignment and keeps only the low 32
            // bits; for example 131074 rounds up to 131584.
            tableSize = (tableSize + (alignment - 1) & ~(long)(alignment - 1)) & 4294967295L;
            long available = Partition.Size - reservedSize;
            // The table must leave room for data after the reserved area, or the header is
            // rejected.
            if (tableSize >= available)
            {
                isValid = false;
                tableOffset = 0L;
                return;
            }
            long dataSize = available - tableSize;
            // Only whole clusters count; any remainder after the table is not used.
            long clusterCount = dataSize >> this.ClusterShift;
            if (clusterCount > uint.MaxValue)
            {
                isValid = false;
                tableOffset = 0L;
                return;
            }
            Partition.ClusterCount = (uint)clusterCount;
            // The first cluster must be a valid number within this partition's cluster range.
            if (!FatxUtilities.IsValidClusterNumber(FirstCluster, Partition.ClusterCount, 1u, allocationType))
            {
                isValid = false;
                tableOffset = 0L;
                return;
            }
            tableOffset = Partition.Offset + reservedSize;
            Partition.FileAreaOffset = Partition.Offset + (reservedSize + tableSize);
            // This comes after the offsets are computed, so Utility partitions still get a
            // file-area offset but report no allocation table.
            if (Partition.FriendlyName.Contains("Utility"))
            {
                allocationType = AllocationTable.AllocationTypes.NotAllocated;
            }
            // The final result needs every offset and the cluster size aligned to 512-byte
            // sectors.
            isValid = (tableOffset % 512L == 0L && reservedSize % 512L == 0L && Partition.FileAreaOffset % 512L == 0L && Partition.ClusterSize % 512 == 0);
        }
    }
}
