/*
 * Reads and edits a FATX partition's cluster allocation table, where the big-endian 16- or 32-bit
 * entry at Offset plus cluster times entry width holds the next cluster of a chain, zero for a
 * free cluster, or a high end value. Free space is kept in memory as ascending inclusive ranges.
 * ScanAllocationTable builds them from disk, GetNextFreeCluster draws from the first range, the
 * smart methods draw from one chosen range, and freed clusters return through AppendFreeClusters,
 * which inserts and merges. Methods that grow, shrink, create or free an item's chain link or zero
 * entries in buffered batches, mark new chain ends with TerminateChain, update the item and, where
 * needed, rewrite its entry and rebuild the directory's entry in the partition cache.
 * GetItemAllocation reads a chain back and grades what it finds with a damage code, and FreeRanges
 * must be filled by a scan before any allocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Core;

namespace Fatx
{
    /// <summary>
    /// Each instance is tied to one partition, and its methods use that partition's ClusterSize,
    /// ClusterCount, device buffers and cache directly.
    /// </summary>
    public sealed class AllocationTable
    {
        /// <summary>
        /// Each member's numeric value is the width in bytes of one table entry; code casts Type to
        /// byte and multiplies by a cluster number to find that cluster's entry, so FATX32 cluster
        /// 10 sits 40 bytes past Offset.
        /// </summary>
        public enum AllocationTypes : byte
        {
            NotAllocated = 0,
            FATX16 = 2,
            FATX32 = 4,
        }

        /// <summary>
        /// Free clusters as inclusive ranges in ascending order. It stays null until the first
        /// ScanAllocationTable, so reading Count before then throws a NullReferenceException.
        /// </summary>
        internal List<FatxUtilities.AddressRange> FreeRanges;

        private FatxPartition partition;

        private AllocationTypes type;

        /// <summary>
        /// Device byte offset of the table's entry 0; every entry position is computed from it.
        /// </summary>
        private long offset;

        /// <summary>
        /// Only stores its arguments; FreeRanges is left unset until ScanAllocationTable runs.
        /// </summary>
        internal AllocationTable(FatxPartition partition, long offset, AllocationTypes type)
        {
            this.Partition = partition;
            this.Offset = offset;
            this.Type = type;
        }

        public FatxPartition Partition
        {
            get
            {
                return this.partition;
            }
            private set
            {
                this.partition = value;
            }
        }

        public AllocationTypes Type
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

        public long Offset
        {
            get
            {
                return this.offset;
            }
            internal set
            {
                this.offset = value;
            }
        }

        public long EntryAreaOffset
        {
            get
            {
                // The division binds before the shift, so this is the cluster count scaled by 2 to
                // the power EntryShift: 1 GiB with 16384-byte clusters gives 65536 clusters, and
                // EntryShift 2 turns that into 262144.
                return this.Partition.TotalBytes / this.Partition.ClusterSize << this.Partition.BootSector.EntryShift;
            }
        }

        public long TableLength
        {
            get
            {
                // Bytes from the table's start to the file area, which is how far
                // ScanAllocationTable reads at most.
                return this.Partition.FileAreaOffset - this.Offset;
            }
        }

        /// <summary>
        /// Tells whether cluster's entry falls in the buffer that begins at device offset
        /// bufferStart and spans SmallBufferSize bytes. An entry before bufferStart gives false,
        /// but one starting exactly at bufferStart + SmallBufferSize gives true, which is why
        /// callers also stop when the computed in-buffer position equals SmallBufferSize.
        /// </summary>
        private bool IsEntryInBuffer(long bufferStart, uint cluster)
        {
            // FATX16 cluster 300, for example, lies 600 bytes past Offset.
            long entryOffset = this.Offset + (long)cluster * (byte)this.Type;
            if (entryOffset == bufferStart)
            {
                return true;
            }
            if (entryOffset > (bufferStart + this.Partition.Device.SmallBufferSize))
            {
                return false;
            }
            return entryOffset > bufferStart;
        }

        /// <summary>
        /// Finds the run of consecutive cluster numbers beginning at startIndex and appends it to
        /// ranges as list indices, not cluster values, returning the index of the run's last
        /// element. For [5, 6, 7, 10] from 0 it adds {0,2} and returns 2; from 3 it adds {3,3} and
        /// returns 3.
        /// </summary>
        internal int AppendRunRange(int startIndex, IList<uint> clusters, ref List<FatxUtilities.AddressRange> ranges)
        {
            int runEnd = startIndex;
            int i = startIndex;
            for (; i < clusters.Count; i++)
            {
                // The last element has no successor to compare with, so its run is closed after
                // the loop.
                if (i == (clusters.Count - 1))
                {
                    break;
                }
                if ((clusters[i] + 1u) != clusters[i + 1])
                {
                    ranges.Add(new FatxUtilities.AddressRange
                    {
                        RangeBeginning = (uint)startIndex,
                        RangeEnd = (uint)i
                    });
                    return runEnd;
                }
                // Before this increment runEnd equals i, so when a gap turns up at i the returned
                // runEnd is i.
                runEnd++;
            }
            ranges.Add(new FatxUtilities.AddressRange
            {
                RangeBeginning = (uint)startIndex,
                RangeEnd = (uint)runEnd
            });
            return runEnd;
        }

        /// <summary>
        /// Links count new clusters after cluster. Each step writes the next free cluster's number
        /// into the current cluster's entry and moves cluster to it, so on return cluster is the
        /// newest cluster, whose own entry is left for TerminateChain. New clusters come from the
        /// front of FreeRanges and are appended to allocated in chain order.
        /// </summary>
        private void AllocateClusters(ref uint cluster, int count, ref List<uint> allocated)
        {
            if (!FatxUtilities.IsValidClusterNumber(cluster, this.Partition.ClusterCount, this.Partition.BootSector.FirstCluster, this.Type))
            {
                throw new Exception("FATXAllocationTable.AllocateClusters: Invalid starting cluster.");
            }
            // Rejects the request before any entry is written when the partition reports fewer
            // free clusters than count.
            if (this.Partition.FreeClusterCount < count)
            {
                throw new Exception("FATXAllocationTable.AllocateClusters: There are not enough free clusters available.");
            }
            // Each pass reads the buffer holding the current cluster's entry, links as many
            // clusters as fit in it, and writes it back.
            while (count > 0)
            {
                byte[] buffer = new byte[this.Partition.Device.SmallBufferSize];
                // Entry offset minus its remainder modulo 512, counted from Offset: FATX32 cluster
                // 200 lies 800 bytes in, 800 % 512 = 288, so the buffer goes back at Offset + 512.
                long sectorOffset = this.Offset + (long)cluster * (byte)this.Type - ((long)cluster * (byte)this.Type) % 512L;
                // The value returned by ReadSectorsAt is used as the entry's byte position inside
                // buffer.
                int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt(this.Offset + (long)cluster * (byte)this.Type, ref buffer);
                // The stream position after the read marks the buffer's end on the device, so
                // bufferEnd - SmallBufferSize is the device offset of buffer[0] in the checks
                // below.
                long bufferEnd = this.Partition.Device.DeviceStream.GetPosition();
                using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                {
                    long position = bufferPosition;
                    io.SetPosition(bufferPosition);
                    // For FATX16 the cast writes only the low 16 bits, while cluster itself keeps
                    // the full number returned.
                    if (this.Type == AllocationTypes.FATX16)
                    {
                        io.Writer.Write((ushort)(cluster = this.GetNextFreeCluster()));
                        position += 2L;
                    }
                    else
                    {
                        io.Writer.Write(cluster = this.GetNextFreeCluster());
                        position += 4L;
                    }
                    allocated.Add(cluster);
                    count--;
                    // Keeps linking while the newly chosen cluster's entry lies in this same
                    // buffer, saving a read and a write per entry; a cluster whose entry is
                    // elsewhere is handled by the next outer pass.
                    while (this.IsEntryInBuffer(bufferEnd - this.Partition.Device.SmallBufferSize, cluster))
                    {
                        if ((position == this.Partition.Device.SmallBufferSize) || (count <= 0))
                        {
                            break;
                        }
                        // Free clusters need not be adjacent, so this seek relative to buffer[0]
                        // may move backward or forward within the buffer.
                        io.SetPosition(position = this.Offset + (long)cluster * (byte)this.Type - (bufferEnd - this.Partition.Device.SmallBufferSize));
                        if (position == this.Partition.Device.SmallBufferSize)
                        {
                            break;
                        }
                        if (this.Type == AllocationTypes.FATX16)
                        {
                            io.Writer.Write((ushort)(cluster = this.GetNextFreeCluster()));
                            position += 2L;
                        }
                        else
                        {
                            io.Writer.Write(cluster = this.GetNextFreeCluster());
                            position += 4L;
                        }
                        allocated.Add(cluster);
                        count--;
                    }
                    // The whole buffer is written back, including entries it held that were not
                    // changed.
                    this.Partition.Device.ReadWrite.WriteSectorsAt(sectorOffset, io.ToArray());
                }
            }
        }

        /// <summary>
        /// Links clusters exactly as AllocateClusters does, but every new cluster comes from range
        /// through GetNextFreeClusterFromSmartRange, so the chain stays inside one chosen free
        /// range and range shrinks together with its FreeRanges entry. If range runs out before
        /// count reaches zero, the next draw throws.
        /// </summary>
        private void AllocateSmartClusters(ref uint cluster, ref FatxUtilities.AddressRange range, int count, ref List<uint> allocated)
        {
            if (!FatxUtilities.IsValidClusterNumber(cluster, this.Partition.ClusterCount, this.Partition.BootSector.FirstCluster, this.Type))
            {
                throw new Exception("FATXAllocationTable.AllocateSmartClusters: Invalid starting cluster.");
            }
            if (this.Partition.FreeClusterCount < count)
            {
                throw new Exception("FATXAllocationTable.AllocateSmartClusters: There are not enough free clusters available.");
            }
            while (count > 0)
            {
                byte[] buffer = new byte[this.Partition.Device.SmallBufferSize];
                long sectorOffset = this.Offset + (long)cluster * (byte)this.Type - ((long)cluster * (byte)this.Type) % 512L;
                int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt(this.Offset + (long)cluster * (byte)this.Type, ref buffer);
                long bufferEnd = this.Partition.Device.DeviceStream.GetPosition();
                using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                {
                    long position = bufferPosition;
                    io.SetPosition(bufferPosition);
                    if (this.Type == AllocationTypes.FATX16)
                    {
                        io.Writer.Write((ushort)(cluster = this.GetNextFreeClusterFromSmartRange(ref range)));
                        position += 2L;
                    }
                    else
                    {
                        io.Writer.Write(cluster = this.GetNextFreeClusterFromSmartRange(ref range));
                        position += 4L;
                    }
                    allocated.Add(cluster);
                    count--;
                    while (this.IsEntryInBuffer(bufferEnd - this.Partition.Device.SmallBufferSize, cluster))
                    {
                        if ((position == this.Partition.Device.SmallBufferSize) || (count <= 0))
                        {
                            break;
                        }
                        io.SetPosition(position = this.Offset + (long)cluster * (byte)this.Type - (bufferEnd - this.Partition.Device.SmallBufferSize));
                        if (position == this.Partition.Device.SmallBufferSize)
                        {
                            break;
                        }
                        if (this.Type == AllocationTypes.FATX16)
                        {
                            io.Writer.Write((ushort)(cluster = this.GetNextFreeClusterFromSmartRange(ref range)));
                            position += 2L;
                        }
                        else
                        {
                            io.Writer.Write(cluster = this.GetNextFreeClusterFromSmartRange(ref range));
                            position += 4L;
                        }
                        allocated.Add(cluster);
                        count--;
                    }
                    this.Partition.Device.ReadWrite.WriteSectorsAt(sectorOffset, io.ToArray());
                }
            }
        }

        /// <summary>
        /// Writes the all-ones value (ushort.MaxValue or uint.MaxValue) into cluster's entry;
        /// GetItemAllocation treats it as the end of a chain because it is at or above that
        /// method's end thresholds.
        /// </summary>
        internal void TerminateChain(uint cluster)
        {
            if (!FatxUtilities.IsValidClusterNumber(cluster, this.Partition.ClusterCount, this.Partition.BootSector.FirstCluster, this.Type))
            {
                throw new Exception("FATXAllocationTable.AllocateTail: Invalid starting cluster.");
            }
            // Only 512 bytes are read here, unlike the SmallBufferSize buffers elsewhere; the
            // entry's place in them comes from ReadSectorsAt.
            byte[] buffer = new byte[512];
            int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt(this.Offset + (long)cluster * (byte)this.Type, ref buffer);
            using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
            {
                io.SetPosition(bufferPosition);
                if (this.Type == AllocationTypes.FATX16)
                {
                    io.Writer.Write(ushort.MaxValue);
                }
                else
                {
                    io.Writer.Write(uint.MaxValue);
                }
                this.Partition.Device.ReadWrite.WriteSectorsAt(this.Offset + (long)cluster * (byte)this.Type, io.ToArray());
            }
        }

        /// <summary>
        /// Writes zero, the value ScanAllocationTable counts as free, into the entry of each listed
        /// cluster in list order, batching entries that share a buffer. It changes only the table
        /// on disk; FreeRanges is updated separately by AppendFreeClusters. A null or empty list
        /// throws, an invalid first cluster returns with nothing written, and a later invalid
        /// cluster stops the walk after the current buffer is written.
        /// </summary>
        private void ClearClusters(IList<uint> clusters)
        {
            if ((clusters == null) || (clusters.Count == 0))
            {
                throw new Exception("FATXAllocationTable.ClearClusters: Invalid cluster list specified.");
            }
            uint cluster = clusters[0];
            if (!FatxUtilities.IsValidClusterNumber(cluster, this.Partition.ClusterCount, this.Partition.BootSector.FirstCluster, this.Type))
            {
                return;
            }
            int index = 0;
            while (index < clusters.Count)
            {
                byte[] buffer = new byte[this.Partition.Device.SmallBufferSize];
                long sectorOffset = this.Offset + (long)cluster * (byte)this.Type - ((long)cluster * (byte)this.Type) % 512L;
                int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt(this.Offset + (long)cluster * (byte)this.Type, ref buffer);
                long bufferEnd = this.Partition.Device.DeviceStream.GetPosition();
                using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                {
                    long position = bufferPosition;
                    io.SetPosition(bufferPosition);
                    if (this.Type == AllocationTypes.FATX16)
                    {
                        io.Writer.Write((ushort)0);
                        position += 2L;
                    }
                    else
                    {
                        // Write(0) writes an int, which is four bytes, matching the FATX32 entry
                        // width.
                        io.Writer.Write(0);
                        position += 4L;
                    }
                    index++;
                    // The next listed cluster is fetched before testing whether its entry shares
                    // this buffer.
                    if (index < clusters.Count)
                    {
                        cluster = clusters[index];
                        if (!FatxUtilities.IsValidClusterNumber(cluster, this.Partition.ClusterCount, this.Partition.BootSector.FirstCluster, this.Type))
                        {
                            this.Partition.Device.ReadWrite.WriteSectorsAt(sectorOffset, io.ToArray());
                            return;
                        }
                        while (this.IsEntryInBuffer(bufferEnd - this.Partition.Device.SmallBufferSize, cluster))
                        {
                            if ((position == this.Partition.Device.SmallBufferSize) || (index >= clusters.Count))
                            {
                                break;
                            }
                            io.SetPosition(position = this.Offset + (long)cluster * (byte)this.Type - (bufferEnd - this.Partition.Device.SmallBufferSize));
                            if (position == this.Partition.Device.SmallBufferSize)
                            {
                                break;
                            }
                            if (this.Type == AllocationTypes.FATX16)
                            {
                                io.Writer.Write((ushort)0);
                                position += 2L;
                            }
                            else
                            {
                                io.Writer.Write(0);
                                position += 4L;
                            }
                            index++;
                            // Leaving here once the list is used up avoids indexing past its end;
                            // the outer loop then writes the buffer and ends because index equals
                            // Count.
                            if (index == clusters.Count)
                            {
                                break;
                            }
                            cluster = clusters[index];
                            if (!FatxUtilities.IsValidClusterNumber(cluster, this.Partition.ClusterCount, this.Partition.BootSector.FirstCluster, this.Type))
                            {
                                this.Partition.Device.ReadWrite.WriteSectorsAt(sectorOffset, io.ToArray());
                                return;
                            }
                        }
                    }
                    this.Partition.Device.ReadWrite.WriteSectorsAt(sectorOffset, io.ToArray());
                }
            }
        }

        /// <summary>
        /// Builds a fresh chain for a directory: item.FirstDataCluster is used as the head and is
        /// not taken from FreeRanges here, the remaining clusters come from range, the chain is
        /// ended, and the directory's cache is replaced by one with an entry per chain cluster
        /// whose item slots are all free. Each registered cluster is also written blank on disk by
        /// the builder.
        /// </summary>
        internal List<uint> CreateSmartDirectoryAllocation(FatxItem item, int clusterCount, FatxUtilities.AddressRange range)
        {
            SmartItemCacheBuilder builder = new SmartItemCacheBuilder();
            builder.Table = this;
            List<uint> allocation = new List<uint>();
            uint cluster = item.FirstDataCluster;
            // The head already counts as one cluster, so clusterCount 1 draws nothing and
            // TerminateChain marks the head itself as the end.
            clusterCount--;
            if (this.Partition.FreeClusterCount < clusterCount)
            {
                throw new Exception(string.Format("FATXAllocationTable.CreateSmartDirectoryAllocation: There are not enough free clusters available to allocate {0}.", item.FullPath));
            }
            allocation.Add(cluster);
            if (clusterCount > 0)
            {
                this.AllocateSmartClusters(ref cluster, ref range, clusterCount, ref allocation);
            }
            this.TerminateChain(cluster);
            item.ClusterChain = allocation;
            // The root directory's cache is looked up with a null item; item is nulled only after
            // ClusterChain has been set on it.
            if (item.IsSameItem(this.Partition.RootDirectory))
            {
                item = null;
            }
            bool created;
            int index = this.Partition.Cache.FindDirectoryCache(item, out created);
            PartitionCache.DirectoryCache current = this.Partition.Cache.Directories[index];
            // Starts from empty index and item lists, so anything cached for this directory before
            // is dropped; the old cache supplies only Item.
            builder.Cache = new PartitionCache.DirectoryCache
            {
                Item = current.Item,
                ItemIndexCaches = new List<PartitionCache.ItemIndexCache>(),
                CachedItems = new List<FatxItem>()
            };
            // Clusters are registered in chain order, so ItemIndexCaches lines up with the chain,
            // one entry per cluster.
            allocation.ForEach(builder.RegisterCluster);
            this.Partition.Cache.ReplaceDirectoryCache(index, builder.Cache);
            return allocation;
        }

        /// <summary>
        /// Grows a file to newSize bytes, linking only the clusters beyond those it already owns,
        /// and returns the newly linked clusters, or an empty list when none were needed. Size is
        /// updated, DamageReport reset to 0 and the entry rewritten.
        /// </summary>
        internal List<uint> ExtendFileAllocation(FatxItem item, uint newSize)
        {
            if (item.Size == newSize)
            {
                return new List<uint>();
            }
            if (newSize < item.Size)
            {
                throw new Exception(string.Format("FATXAllocationTable.ExtendFileAllocation: {0}'s current size is greater than the new size.", item.FullPath));
            }
            List<uint> allocated = new List<uint>();
            List<uint> chain = item.ClusterChain;
            // Clusters the new size needs, rounded up: 40000 bytes with 16384-byte clusters needs
            // 3.
            int needed = (int)Math.Ceiling((double)newSize / (double)this.Partition.ClusterSize);
            // A chain of just [0] is how an empty file is represented; its first cluster is taken
            // directly from the front of FreeRanges and becomes FirstDataCluster, and the chain is
            // cleared so it can be refilled from allocated.
            if ((chain.Count == 1) && (chain[0] == 0u))
            {
                if (this.Partition.FreeClusterCount < needed)
                {
                    throw new Exception(string.Format("FATXAllocationTable.ExtendFileAllocation: There are not enough free clusters available to extend {0}.", item.FullPath));
                }
                allocated.Add(this.GetNextFreeCluster());
                item.FirstDataCluster = allocated[0];
                item.ClusterChain.Clear();
                needed--;
            }
            else
            {
                // This can reach zero or less when the existing clusters already cover newSize;
                // the needed > 0 test below then skips allocation.
                needed -= chain.Count;
            }
            if (this.Partition.FreeClusterCount < needed)
            {
                throw new Exception(string.Format("FATXAllocationTable.ExtendFileAllocation: There are not enough free clusters available to extend {0}.", item.FullPath));
            }
            // The link point is the new head when the chain is now empty, otherwise the chain's
            // current last cluster.
            uint lastCluster = (chain.Count == 0) ? allocated[0] : chain[chain.Count - 1];
            if (needed > 0)
            {
                this.AllocateClusters(ref lastCluster, needed, ref allocated);
            }
            // Nothing was linked: newSize fits in the clusters already owned, so only the size
            // changes.
            if (allocated.Count == 0)
            {
                item.Size = newSize;
                this.Partition.WriteItemEntry(item);
                return new List<uint>();
            }
            // lastCluster now holds the last linked cluster, because AllocateClusters advances it
            // by reference.
            this.TerminateChain(lastCluster);
            item.ClusterChain.AddRange(allocated);
            item.Size = newSize;
            item.DamageReport = 0;
            this.Partition.WriteItemEntry(item);
            return allocated;
        }

        /// <summary>
        /// Adds clusterCount clusters after the last cluster of a directory's chain, terminates it
        /// and rewrites the entry, then appends a fully free index cache for each new cluster to
        /// the directory's existing cache, blanking each new cluster on disk. Returns only the new
        /// clusters.
        /// </summary>
        internal List<uint> ExtendDirectoryAllocation(FatxItem item, int clusterCount)
        {
            SmartItemCacheBuilder builder = new SmartItemCacheBuilder();
            builder.Table = this;
            if (this.Partition.FreeClusterCount < clusterCount)
            {
                throw new Exception(string.Format("FATXAllocationTable.ExtendDirectoryAllocation: There are not enough free clusters available to extend {0}.", item.FullPath));
            }
            List<uint> allocated = new List<uint>();
            List<uint> chain = item.ClusterChain;
            // Refuses when the chain already holds 4096 / (ClusterSize / 64) clusters or more;
            // with 16384-byte clusters that is 4096 / 256 = 16.
            if (chain.Count >= (4096 / (this.Partition.ClusterSize / 64)))
            {
                throw new Exception(string.Format("FATXAllocationTable.ExtendDirectoryAllocation: {0} cannot be extended; it has reached the maximum allocation size.", item.FullPath));
            }
            // The chain must be nonempty; new clusters link after its last cluster.
            uint cluster = chain[chain.Count - 1];
            this.AllocateClusters(ref cluster, clusterCount, ref allocated);
            this.TerminateChain(cluster);
            item.ClusterChain.AddRange(allocated);
            item.DamageReport = 0;
            this.Partition.WriteItemEntry(item);
            if (item.IsSameItem(this.Partition.RootDirectory))
            {
                item = null;
            }
            bool created;
            // As in CreateSmartDirectoryAllocation, the root is looked up with a null item.
            int index = this.Partition.Cache.FindDirectoryCache(item, out created);
            PartitionCache.DirectoryCache current = this.Partition.Cache.Directories[index];
            // The existing index and item lists are the same objects carried over, so
            // RegisterCluster below appends after the entries for clusters already in the chain.
            builder.Cache = new PartitionCache.DirectoryCache
            {
                Item = current.Item,
                ItemIndexCaches = current.ItemIndexCaches,
                CachedItems = current.CachedItems
            };
            allocated.ForEach(builder.RegisterCluster);
            this.Partition.Cache.ReplaceDirectoryCache(index, builder.Cache);
            return allocated;
        }

        /// <summary>
        /// Shrinks a file to newSize bytes, zeroing and freeing the trailing clusters it no longer
        /// needs and terminating the chain at its new last cluster. Returns the remaining chain, or
        /// an empty list when the size is unchanged or no cluster is freed.
        /// </summary>
        internal List<uint> TruncateFileAllocation(FatxItem item, uint newSize)
        {
            if (item.Size == newSize)
            {
                return new List<uint>();
            }
            if (newSize > item.Size)
            {
                throw new Exception(string.Format("FATXAllocationTable.TruncateFileAllocation: {0}'s current size is less than the new size.", item.FullPath));
            }
            List<uint> chain = item.ClusterChain;
            // Clusters beyond what newSize needs: a 5-cluster chain cut to 20000 bytes with
            // 16384-byte clusters keeps ceil(20000 / 16384) = 2 and frees 3.
            int excess = chain.Count - (int)Math.Ceiling((double)newSize / (double)this.Partition.ClusterSize);
            if (excess == 0)
            {
                item.Size = newSize;
                this.Partition.WriteItemEntry(item);
                return new List<uint>();
            }
            List<uint> removed = chain.GetRange(chain.Count - excess, excess);
            this.ClearClusters(new List<uint>(removed));
            chain.RemoveRange(chain.Count - excess, excess);
            // The freed clusters are offered to FreeRanges only after their entries have been
            // zeroed on disk.
            this.AppendFreeClusters(removed);
            // Truncating to zero bytes leaves the zero first cluster and [0] chain that mark an
            // empty file elsewhere in this class.
            if (chain.Count == 0)
            {
                item.FirstDataCluster = 0u;
                item.ClusterChain.Add(0u);
            }
            else
            {
                this.TerminateChain(chain[chain.Count - 1]);
            }
            item.Size = newSize;
            item.DamageReport = 0;
            this.Partition.WriteItemEntry(item);
            return chain;
        }

        /// <summary>
        /// Removes the last clusterCount clusters of a directory's chain, zeroes and frees them,
        /// ends the chain at the new last cluster, and drops as many index caches from the end of
        /// the directory's cache. clusterCount must be below the chain length, since the new last
        /// cluster is read from the shortened chain.
        /// </summary>
        internal List<uint> TruncateDirectoryAllocation(FatxItem item, int clusterCount)
        {
            List<uint> chain = item.ClusterChain;
            if (clusterCount > chain.Count)
            {
                throw new Exception("FATXAllocationTable.TruncateDirectoryAllocation: Attempted to remove an amount of clusters that is greater than the current allocation.");
            }
            List<uint> removed = chain.GetRange(chain.Count - clusterCount, clusterCount);
            this.ClearClusters(removed);
            chain.RemoveRange(chain.Count - clusterCount, clusterCount);
            this.TerminateChain(chain[chain.Count - 1]);
            this.AppendFreeClusters(removed);
            item.DamageReport = 0;
            this.Partition.WriteItemEntry(item);
            if (item.IsSameItem(this.Partition.RootDirectory))
            {
                item = null;
            }
            bool created;
            int index = this.Partition.Cache.FindDirectoryCache(item, out created);
            PartitionCache.DirectoryCache current = this.Partition.Cache.Directories[index];
            // Relies on ItemIndexCaches holding one entry per chain cluster in chain order, as
            // RegisterCluster builds it, so the last clusterCount entries belong to the removed
            // clusters.
            current.ItemIndexCaches.RemoveRange(current.ItemIndexCaches.Count - clusterCount, clusterCount);
            this.Partition.Cache.ReplaceDirectoryCache(index, new PartitionCache.DirectoryCache
            {
                Item = current.Item,
                ItemIndexCaches = current.ItemIndexCaches,
                CachedItems = current.CachedItems
            });
            return chain;
        }

        /// <summary>
        /// Frees an item's whole chain: zeroes each entry, returns the clusters to FreeRanges and
        /// returns them. An item with no first cluster, or whose chain is empty after the damage-2
        /// step, gives [0] and changes nothing on disk.
        /// </summary>
        internal List<uint> ClearItemAllocation(FatxItem item)
        {
            if (item == null)
            {
                throw new Exception("FATXAllocationTable.ClearItemAllocation: No item specified.");
            }
            if (item.FirstDataCluster == 0u)
            {
                return new List<uint>
                {
                    0u
                };
            }
            List<uint> chain = item.ClusterChain;
            // With damage 2, the chain's last cluster links to a free entry, so it is free already
            // and dropped before freeing.
            if (item.DamageReport == 2)
            {
                chain.RemoveAt(chain.Count - 1);
            }
            if (chain.Count == 0)
            {
                return new List<uint>
                {
                    0u
                };
            }
            // The entries are zeroed before the clusters are offered for reuse.
            List<uint> copy = new List<uint>(chain);
            this.ClearClusters(copy);
            this.AppendFreeClusters(chain);
            return chain;
        }

        /// <summary>
        /// Returns item's cluster list, starting with FirstDataCluster, and sets damage: 0 none, 1
        /// bad first cluster, 2 a zero link, 3 a file chain longer than ExpectedClusterCount, 4
        /// shorter, 5 a link above ClusterCount. With useExpectedLength it reads exactly
        /// ExpectedClusterCount entries without checks; otherwise contiguous items are derived
        /// without reading and the rest are followed link by link until an end value or damage.
        /// </summary>
        internal List<uint> GetItemAllocation(FatxItem item, out byte damage, bool useExpectedLength = false)
        {
            damage = 0;
            List<uint> chain = new List<uint>();
            uint cluster = item.FirstDataCluster;
            chain.Add(cluster);
            // An empty file's chain is just [0], and nothing is read.
            if ((item.Attribute != FatxItem.ItemAttribute.Directory) && (item.Size == 0u) && (cluster == 0u))
            {
                return chain;
            }
            if (useExpectedLength)
            {
                // One value is added per remaining count after the head, so the list ends with
                // ExpectedClusterCount + 1 values, the last being whatever the final entry read
                // holds.
                int remaining = item.ExpectedClusterCount;
                // Contiguous entries lie one after another, so they are read in order without
                // seeking.
                if (item.IsContiguous)
                {
                    while (remaining > 0)
                    {
                        byte[] buffer = new byte[this.Partition.Device.SmallBufferSize];
                        // The first read starts at the head's entry; later reads use the stream
                        // position left by the previous read, where the following entries
                        // continue.
                        int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt((cluster == item.FirstDataCluster) ? (this.Offset + (long)cluster * (byte)this.Type) : this.Partition.Device.DeviceStream.GetPosition(), ref buffer);
                        using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                        {
                            long position = bufferPosition;
                            io.SetPosition(bufferPosition);
                            if (this.Type == AllocationTypes.FATX16)
                            {
                                cluster = io.Reader.ReadUInt16();
                                position += 2L;
                            }
                            else
                            {
                                cluster = io.Reader.ReadUInt32();
                                position += 4L;
                            }
                            chain.Add(cluster);
                            remaining--;
                            while ((position != this.Partition.Device.SmallBufferSize) && (remaining > 0))
                            {
                                if (this.Type == AllocationTypes.FATX16)
                                {
                                    cluster = io.Reader.ReadUInt16();
                                    position += 2L;
                                }
                                else
                                {
                                    cluster = io.Reader.ReadUInt32();
                                    position += 4L;
                                }
                                chain.Add(cluster);
                                remaining--;
                            }
                        }
                    }
                }
                else
                {
                    while (remaining > 0)
                    {
                        byte[] buffer = new byte[this.Partition.Device.SmallBufferSize];
                        // Each pass reads the buffer holding the current cluster's entry; values
                        // are added with no damage checks, so zeros or end values are recorded
                        // like any other link until the count runs out.
                        int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt(this.Offset + (long)cluster * (byte)this.Type, ref buffer);
                        long bufferEnd = this.Partition.Device.DeviceStream.GetPosition();
                        using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                        {
                            long position = bufferPosition;
                            io.SetPosition(bufferPosition);
                            if (this.Type == AllocationTypes.FATX16)
                            {
                                cluster = io.Reader.ReadUInt16();
                                position += 2L;
                            }
                            else
                            {
                                cluster = io.Reader.ReadUInt32();
                                position += 4L;
                            }
                            chain.Add(cluster);
                            remaining--;
                            while ((position != this.Partition.Device.SmallBufferSize) && (remaining > 0))
                            {
                                // Device offset of the entry for the value just read, made
                                // relative to buffer[0].
                                position = this.Offset + (long)cluster * (byte)this.Type - (bufferEnd - this.Partition.Device.SmallBufferSize);
                                // An entry outside this buffer is read by the outer loop.
                                if ((position < 0L) || (position >= this.Partition.Device.SmallBufferSize))
                                {
                                    break;
                                }
                                io.SetPosition(position);
                                if (this.Type == AllocationTypes.FATX16)
                                {
                                    cluster = io.Reader.ReadUInt16();
                                    position += 2L;
                                }
                                else
                                {
                                    cluster = io.Reader.ReadUInt32();
                                    position += 4L;
                                }
                                chain.Add(cluster);
                                remaining--;
                            }
                        }
                    }
                }
                return chain;
            }
            // Without useExpectedLength, contiguous items are derived without reading the table.
            if (item.IsContiguous)
            {
                // A contiguous directory is reported as its head cluster alone.
                if (item.Attribute == FatxItem.ItemAttribute.Directory)
                {
                    return chain;
                }
                // Files get ExpectedClusterCount consecutive numbers from the head: head 100 with
                // 3 expected gives [100, 101, 102].
                cluster += 1u;
                for (int i = 0; i < (item.ExpectedClusterCount - 1); i++)
                {
                    chain.Add(cluster);
                    cluster += 1u;
                }
                return chain;
            }
            // Values from 65528 for FATX16 or 4294967288 for FATX32 upward are end values in this
            // method; a head that is zero or an end value names no data, so the head is reset to
            // zero and damage 1 is reported.
            if ((item.FirstDataCluster == 0u) || (item.FirstDataCluster >= ((this.Type == AllocationTypes.FATX16) ? 65528u : 4294967288u)))
            {
                item.FirstDataCluster = 0u;
                chain[0] = 0u;
                damage = 1;
                return chain;
            }
            // Loops until one of the returns below; each pass reads the buffer holding the current
            // cluster's entry.
            while (true)
            {
                byte[] buffer = new byte[this.Partition.Device.SmallBufferSize];
                int bufferPosition = this.Partition.Device.ReadWrite.ReadSectorsAt(this.Offset + (long)cluster * (byte)this.Type, ref buffer);
                long bufferEnd = this.Partition.Device.DeviceStream.GetPosition();
                using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                {
                    long position = bufferPosition;
                    io.SetPosition(bufferPosition);
                    if (this.Type == AllocationTypes.FATX16)
                    {
                        cluster = io.Reader.ReadUInt16();
                        position += 2L;
                    }
                    else
                    {
                        cluster = io.Reader.ReadUInt32();
                        position += 4L;
                    }
                    // A zero link means the entry is free; the chain so far is returned with
                    // damage 2 and the zero is not added.
                    if (cluster == 0u)
                    {
                        damage = 2;
                        return chain;
                    }
                    // For files, another real link once the chain has passed ExpectedClusterCount
                    // marks it too long: with 2 expected, [a, b, c] followed by a link to d
                    // returns [a, b, c] with damage 3.
                    if ((item.Attribute != FatxItem.ItemAttribute.Directory) && (chain.Count > item.ExpectedClusterCount) && (cluster < ((this.Type == AllocationTypes.FATX16) ? 65528u : 4294967288u)))
                    {
                        damage = 3;
                        return chain;
                    }
                    // An end value closes the chain; a file with fewer clusters than expected is
                    // flagged, so [a, b] ending when 3 are expected gives damage 4.
                    if (cluster >= ((this.Type == AllocationTypes.FATX16) ? 65528u : 4294967288u))
                    {
                        if ((item.Attribute != FatxItem.ItemAttribute.Directory) && (chain.Count < item.ExpectedClusterCount))
                        {
                            damage = 4;
                        }
                        return chain;
                    }
                    // A link past ClusterCount cannot name a cluster of this partition, so walking
                    // stops with damage 5.
                    if (cluster > this.Partition.ClusterCount)
                    {
                        damage = 5;
                        return chain;
                    }
                    chain.Add(cluster);
                    // Follows further links whose entries sit in the same buffer; the checks below
                    // repeat those above for each of them.
                    while (this.IsEntryInBuffer(bufferEnd - this.Partition.Device.SmallBufferSize, cluster))
                    {
                        if ((position == this.Partition.Device.SmallBufferSize) || (cluster >= ((this.Type == AllocationTypes.FATX16) ? 65528u : 4294967288u)))
                        {
                            break;
                        }
                        io.SetPosition(position = this.Offset + (long)cluster * (byte)this.Type - (bufferEnd - this.Partition.Device.SmallBufferSize));
                        if (position == this.Partition.Device.SmallBufferSize)
                        {
                            break;
                        }
                        if (this.Type == AllocationTypes.FATX16)
                        {
                            cluster = io.Reader.ReadUInt16();
                            position += 2L;
                        }
                        else
                        {
                            cluster = io.Reader.ReadUInt32();
                            position += 4L;
                        }
                        if (cluster == 0u)
                        {
                            damage = 2;
                            return chain;
                        }
                        if ((item.Attribute != FatxItem.ItemAttribute.Directory) && (chain.Count > item.ExpectedClusterCount) && (cluster < ((this.Type == AllocationTypes.FATX16) ? 65528u : 4294967288u)))
                        {
                            damage = 3;
                            return chain;
                        }
                        if (cluster >= ((this.Type == AllocationTypes.FATX16) ? 65528u : 4294967288u))
                        {
                            if ((item.Attribute != FatxItem.ItemAttribute.Directory) && (chain.Count < item.ExpectedClusterCount))
                            {
                                damage = 4;
                            }
                            return chain;
                        }
                        if (cluster > this.Partition.ClusterCount)
                        {
                            damage = 5;
                            return chain;
                        }
                        chain.Add(cluster);
                    }
                }
            }
        }

        /// <summary>
        /// Hands out the lowest cluster of the first range, shrinking that range by one or removing
        /// it when it held a single cluster: {10,12} becomes {11,12} and 10 is returned. Throws
        /// when FreeRanges is empty.
        /// </summary>
        internal uint GetNextFreeCluster()
        {
            if (this.FreeRanges.Count == 0)
            {
                throw new Exception("FATXAllocationTable.GetNextFreeCluster: No free clusters available.");
            }
            FatxUtilities.AddressRange range = this.FreeRanges[0];
            if (range.RangeBeginning == range.RangeEnd)
            {
                this.FreeRanges.Remove(range);
            }
            else
            {
                this.FreeRanges[0] = new FatxUtilities.AddressRange
                {
                    RangeBeginning = (range.RangeBeginning + 1u),
                    RangeEnd = range.RangeEnd
                };
            }
            return range.RangeBeginning;
        }

        /// <summary>
        /// Draws the next cluster from a range chosen by GetSmartFreeClusterRange, updating both
        /// the caller's copy and the matching FreeRanges entry. When its last cluster is taken, the
        /// entry is removed and range becomes {0,0}, so a further call throws. range must match an
        /// entry in FreeRanges, since IndexOf returns -1 otherwise and the list indexer throws.
        /// </summary>
        internal uint GetNextFreeClusterFromSmartRange(ref FatxUtilities.AddressRange range)
        {
            if ((range.RangeBeginning != 0u) && (range.RangeEnd != 0u))
            {
                uint rangeBeginning = range.RangeBeginning;
                if (range.RangeBeginning == range.RangeEnd)
                {
                    this.FreeRanges.Remove(range);
                    range.RangeBeginning = 0u;
                    range.RangeEnd = 0u;
                }
                else
                {
                    FatxUtilities.AddressRange shortened = new FatxUtilities.AddressRange
                    {
                        RangeBeginning = (range.RangeBeginning + 1u),
                        RangeEnd = range.RangeEnd
                    };
                    this.FreeRanges[this.FreeRanges.IndexOf(range)] = shortened;
                    range = shortened;
                }
                return rangeBeginning;
            }
            throw new Exception("FATXAllocationTable.GetNextFreeClusterFromSmartRange: Invalid range specified.");
        }

        /// <summary>
        /// Returns the first range, in list order, holding at least clusterCount clusters; throws
        /// when FreeRanges is empty or no range is large enough.
        /// </summary>
        internal FatxUtilities.AddressRange GetSmartFreeClusterRange(int clusterCount)
        {
            FatxUtilities.AddressRange result;
            RangeSizeFilter filter = new RangeSizeFilter();
            filter.RequiredCount = clusterCount;
            if (this.FreeRanges.Count == 0)
            {
                throw new Exception("FATXAllocationTable.GetSmartFreeClusterRange: No free clusters available.");
            }
            using (IEnumerator<FatxUtilities.AddressRange> enumerator = this.FreeRanges.Where(filter.FitsRequestedSize).GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    throw new Exception(string.Format("FATXAllocationTable.GetSmartFreeClusterRange: There is no free cluster range suitable for {0} clusters of data. Do not use smart features.", filter.RequiredCount));
                }
                result = enumerator.Current;
            }
            return result;
        }

        /// <summary>
        /// Collects cluster ranges for a directory's own chain and, recursively, for every
        /// subdirectory and every file with a nonzero size beneath it. Ranges are appended item by
        /// item and are not merged or sorted across items.
        /// </summary>
        internal List<FatxUtilities.AddressRange> GetFolderAllocation(FatxItem folder)
        {
            if (folder == null)
            {
                throw new Exception("FATXDiagnostics.GetFolderAllocation: No directory specified.");
            }
            if (folder.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception(string.Format("FATXDevice.GetFolderAllocation: Invalid directory specified. {0} is not a directory.", folder.FullPath));
            }
            List<FatxUtilities.AddressRange> list = new List<FatxUtilities.AddressRange>();
            list.AddRange(this.AllocationToClusterRanges(folder.ClusterChain));
            foreach (FatxItem current in this.Partition.Device.GetItemsFromParent(folder, false))
            {
                if (current.Attribute == FatxItem.ItemAttribute.Directory)
                {
                    list.AddRange(this.GetFolderAllocation(current));
                }
                else
                {
                    // A zero-size file can carry the [0] placeholder chain, which names no
                    // cluster.
                    if (current.Size != 0u)
                    {
                        list.AddRange(this.AllocationToClusterRanges(current.ClusterChain));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Splits a list of cluster numbers into runs of consecutive values, giving cluster numbers
        /// rather than AppendRunRange's indices: [7, 8, 9, 15] gives {7,9} and {15,15}. Throws on
        /// null or empty input.
        /// </summary>
        internal List<FatxUtilities.AddressRange> AllocationToClusterRanges(IList<uint> allocation)
        {
            if ((allocation == null) || (allocation.Count == 0))
            {
                throw new Exception("FATXAllocationTable.AllocationToClusterRanges: Invalid allocation list specified.");
            }
            List<FatxUtilities.AddressRange> list = new List<FatxUtilities.AddressRange>();
            int runStart = 0;
            for (int i = 0; i < allocation.Count; i++)
            {
                if (i == (allocation.Count - 1))
                {
                    break;
                }
                if ((allocation[i] + 1u) != allocation[i + 1])
                {
                    list.Add(new FatxUtilities.AddressRange
                    {
                        RangeBeginning = allocation[runStart],
                        RangeEnd = allocation[i]
                    });
                    runStart = i + 1;
                }
            }
            // The last run is closed after the loop, which stops before comparing the final
            // element.
            list.Add(new FatxUtilities.AddressRange
            {
                RangeBeginning = allocation[runStart],
                RangeEnd = allocation[allocation.Count - 1]
            });
            return list;
        }

        /// <summary>
        /// Rebuilds FreeRanges from disk by reading the table in chunks and turning each run of
        /// zero entries into one range, in ascending order. If a file named AllocationDiagnostics
        /// exists in the working directory, failed reads are recorded by sector and skipped instead
        /// of thrown, and a report is shown at the end.
        /// </summary>
        internal void ScanAllocationTable()
        {
            this.FreeRanges = new List<FatxUtilities.AddressRange>();
            bool diagnostics = File.Exists("AllocationDiagnostics");
            List<uint> badSectors = diagnostics ? new List<uint>() : null;
            // Numbering starts at 1 because entry 0 is skipped below; this also lets 0 in
            // freeStart mean that no free run is open.
            uint cluster = 1u;
            uint clustersLeft = this.Partition.ClusterCount;
            long bytesLeft = this.TableLength;
            uint freeStart = 0u;
            long readOffset = this.Offset;
            while (bytesLeft > 0L)
            {
                // Each chunk is LargeBufferSize bytes or whatever remains of TableLength,
                // whichever is smaller.
                byte[] buffer = new byte[Math.Min(bytesLeft, (long)this.Partition.Device.LargeBufferSize)];
                int length = buffer.Length;
                try
                {
                    this.Partition.Device.ReadWrite.ReadSectorsAt(readOffset, ref buffer);
                    readOffset += Math.Min(bytesLeft, (long)this.Partition.Device.LargeBufferSize);
                    bytesLeft -= length;
                }
                catch (Exception innerException)
                {
                    if (!diagnostics)
                    {
                        throw innerException;
                    }
                    // Records the number of the failed chunk's first 512-byte sector.
                    badSectors.Add((uint)(readOffset / 512L));
                    // Skipping the failed chunk keeps later chunks aligned. Its clusters are
                    // counted but never free: an open free run ends before them.
                    if (freeStart != 0u)
                    {
                        this.FreeRanges.Add(new FatxUtilities.AddressRange
                        {
                            RangeBeginning = freeStart,
                            RangeEnd = (cluster - 1u)
                        });
                        freeStart = 0u;
                    }
                    // Counts the skipped chunk's entries as clusters, one fewer for the first
                    // chunk since its entry 0 is not a cluster, and never more than remain.
                    uint skipped = (uint)Math.Min((long)clustersLeft, length / (byte)this.Type - ((readOffset == this.Offset) ? 1 : 0));
                    cluster += skipped;
                    clustersLeft -= skipped;
                    readOffset += Math.Min(bytesLeft, (long)this.Partition.Device.LargeBufferSize);
                    bytesLeft -= length;
                    continue;
                }
                using (DiskStreamBase io = new DiskStreamBase(buffer, EndianTypes.BigEndian))
                {
                    int position = 0;
                    // True only for the first chunk: readOffset has already moved past this
                    // buffer, so equality means the chunk began at Offset, and its first entry is
                    // skipped.
                    if (readOffset == (this.Offset + (long)buffer.Length))
                    {
                        io.Reader.ReadBytes((byte)this.Type);
                        position += (byte)this.Type;
                    }
                    bool tableEnd = false;
                    long consumed = 0L;
                    while (consumed != length)
                    {
                        // Parsing stops once ClusterCount entries have been seen, even partway
                        // through a chunk.
                        if (clustersLeft == 0u)
                        {
                            tableEnd = true;
                            break;
                        }
                        uint entry;
                        if (this.Type == AllocationTypes.FATX16)
                        {
                            entry = io.Reader.ReadUInt16();
                            position += 2;
                        }
                        else
                        {
                            entry = io.Reader.ReadUInt32();
                            position += 4;
                        }
                        // A nonzero entry closes any open free run at the previous cluster; a zero
                        // entry opens one if none is open. Entries 0, 0, 5, 0 at clusters 1 to 4
                        // add {1,2} and leave a run open at 4.
                        if (entry != 0u)
                        {
                            if (freeStart != 0u)
                            {
                                this.FreeRanges.Add(new FatxUtilities.AddressRange
                                {
                                    RangeBeginning = freeStart,
                                    RangeEnd = (cluster - 1u)
                                });
                                freeStart = 0u;
                            }
                        }
                        else
                        {
                            if (freeStart == 0u)
                            {
                                freeStart = cluster;
                            }
                        }
                        cluster += 1u;
                        clustersLeft -= 1u;
                        // position counts bytes taken from the buffer, so the loop ends when the
                        // chunk is used up.
                        consumed = position;
                    }
                    // The chunk ended before the last cluster, so reading moves on to the next
                    // chunk.
                    if (!tableEnd)
                    {
                        continue;
                    }
                    // Closes a free run that reaches the last cluster.
                    if (freeStart != 0u)
                    {
                        this.FreeRanges.Add(new FatxUtilities.AddressRange
                        {
                            RangeBeginning = freeStart,
                            RangeEnd = (cluster - 1u)
                        });
                    }
                }
                // Reached only after the last cluster has been parsed.
                break;
            }
            // Bad sector numbers are written one per line to FriendlyName +
            // AllocationDiagnostics.txt, and a message box gives their count or says none were
            // found.
            if (diagnostics)
            {
                if (badSectors.Count > 0)
                {
                    using (StreamWriter streamWriter = new StreamWriter(this.Partition.FriendlyName + "AllocationDiagnostics.txt"))
                    {
                        badSectors.ForEach(streamWriter.WriteLine);
                    }
                    MessageBox.Show(string.Format("{0} bad sectors were found in {1}'s allocation table. They have been saved to {1}AllocationDiagnostics.txt", badSectors.Count, this.Partition.FriendlyName), "Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                MessageBox.Show(string.Format("No bad sectors were found in {0}'s allocation table.", this.Partition.FriendlyName), "Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Inserts range before the first range that does not start below it, keeping the list
        /// sorted. A range past all others goes at the end.
        /// </summary>
        private void AppendClusterRange(FatxUtilities.AddressRange range)
        {
            // A zero bound is rejected, matching the use of 0 as no cluster throughout this class.
            if ((range.RangeBeginning != 0u) && (range.RangeEnd != 0u))
            {
                int index = this.FreeRanges.Count;
                for (int i = 0; i < this.FreeRanges.Count; i++)
                {
                    if (this.FreeRanges[i].RangeBeginning >= range.RangeBeginning)
                    {
                        index = i;
                        break;
                    }
                }
                this.FreeRanges.Insert(index, range);
                return;
            }
            throw new Exception("FATXAllocationTable.AppendClusterRange: Invalid cluster range specified.");
        }

        /// <summary>
        /// Merges neighbouring ranges whose ends touch, assuming ascending order: {5,7}, {8,9},
        /// {12,12} becomes {5,9}, {12,12}. Empty input throws.
        /// </summary>
        internal void ConsolidateClusterRanges(ref List<FatxUtilities.AddressRange> ranges)
        {
            if (ranges.Count == 0)
            {
                throw new Exception("FATXAllocationTable.ConsolidateClusterRanges: Invalid cluster range list specified.");
            }
            List<FatxUtilities.AddressRange> consolidated = new List<FatxUtilities.AddressRange>();
            FatxUtilities.AddressRange current = ranges[0];
            for (int i = 0; i < ranges.Count; i++)
            {
                if (i == (ranges.Count - 1))
                {
                    consolidated.Add(current);
                    break;
                }
                FatxUtilities.AddressRange next = ranges[i + 1];
                // A shared endpoint means one cluster is listed in two ranges, so the whole table
                // is rescanned instead and the merge is abandoned; when ranges was passed as ref
                // this.FreeRanges, the caller sees the scan's new list.
                if ((current.RangeBeginning == next.RangeBeginning) || (current.RangeBeginning == next.RangeEnd) || (current.RangeEnd == next.RangeBeginning) || (current.RangeEnd == next.RangeEnd))
                {
                    this.ScanAllocationTable();
                    return;
                }
                if ((current.RangeEnd + 1u) != next.RangeBeginning)
                {
                    consolidated.Add(current);
                    current = next;
                }
                else
                {
                    // Touching ranges merge, and the merged range is then compared with the one
                    // after it.
                    current.RangeEnd = next.RangeEnd;
                }
            }
            ranges = consolidated;
        }

        /// <summary>
        /// Returns freed clusters to FreeRanges: the list is cut into runs of consecutive numbers,
        /// each run is inserted in order by AppendClusterRange, and neighbours are then merged.
        /// [20, 21, 22, 30] adds {20,22} and {30,30}. Empty input throws.
        /// </summary>
        private void AppendFreeClusters(IList<uint> clusters)
        {
            if (clusters.Count == 0)
            {
                throw new Exception("FATXAllocationTable.AppendFreeClusters: Invalid cluster list specified.");
            }
            uint runStart = clusters[0];
            int i = 0;
            while (i < clusters.Count)
            {
                if (i == (clusters.Count - 1))
                {
                    this.AppendClusterRange(new FatxUtilities.AddressRange
                    {
                        RangeBeginning = runStart,
                        RangeEnd = clusters[i]
                    });
                    break;
                }
                if ((clusters[i] + 1u) != clusters[i + 1])
                {
                    this.AppendClusterRange(new FatxUtilities.AddressRange
                    {
                        RangeBeginning = runStart,
                        RangeEnd = clusters[i]
                    });
                    runStart = 0u;
                }
                i++;
                // Keeps the open run's start or, after a gap cleared it, starts the next run at
                // the element just reached.
                runStart = (runStart != 0u) ? runStart : clusters[i];
            }
            this.ConsolidateClusterRanges(ref this.FreeRanges);
        }

        /// <summary>
        /// Carries the directory cache being built and the table into List.ForEach as a method
        /// group; Cache and Table must both be set before RegisterCluster runs.
        /// </summary>
        private sealed class SmartItemCacheBuilder
        {
            public PartitionCache.DirectoryCache Cache;

            public AllocationTable Table;

            /// <summary>
            /// Adds a cache entry for cluster listing every item index from 0 to ItemsPerCluster -
            /// 1 as free, then writes a blank cluster to disk.
            /// </summary>
            public void RegisterCluster(uint cluster)
            {
                PartitionCache.ItemIndexCache item = new PartitionCache.ItemIndexCache
                {
                    Cluster = cluster,
                    FreeItemIndicies = new List<short>()
                };
                for (short index = 0; index < this.Table.Partition.ItemsPerCluster; index++)
                {
                    item.FreeItemIndicies.Add(index);
                }
                this.Cache.ItemIndexCaches.Add(item);
                this.Table.Partition.WriteBlankCluster(cluster);
            }
        }

        /// <summary>
        /// Carries the requested size into the Where predicate used by GetSmartFreeClusterRange.
        /// </summary>
        private sealed class RangeSizeFilter
        {
            public int RequiredCount;

            public bool FitsRequestedSize(FatxUtilities.AddressRange range)
            {
                // Size counts both ends, so {10,14} holds 14 - 10 + 1 = 5 clusters; the uint size
                // and int count are compared as long.
                return range.RangeEnd - range.RangeBeginning + 1u >= this.RequiredCount;
            }
        }
    }
}
