/*
 * Manages one FATX partition on a device. After Mount reads the volume header and builds the
 * allocation table, the partition reads and writes clusters and 64-byte directory entries at byte
 * positions worked out from FileAreaOffset, ClusterSize and each entry's slot index. ListItems
 * scans a directory's cluster chain and fills a per-partition cache with the items it finds and,
 * for each cluster, the slot indexes that are free. CreateItem and MoveItem call ListItems first
 * when a directory has no slot records. Together with DeleteItem they take or give back free
 * slots, write changed entries through WriteItemEntry, and update the item lists of both the
 * partition cache and the device cache. Reads, listings and edits rely on Mount having succeeded,
 * because the boot sector, allocation table and cache are set there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Core;

namespace Fatx
{
	public sealed class FatxPartition
	{
		private FatxDevice device;

		private FatxItem rootDirectory;

		/// <summary>
		/// Per-partition directory cache holding item lists and free-slot records, keyed by
		/// directory, with null used for the root.
		/// </summary>
		private PartitionCache cache;

		private VolumeHeader bootSector;

		private AllocationTable allocationTable;

		private string friendlyName;

		private long offset;

		private long size;

		private uint clusterCount;

		private int clusterSize;

		/// <summary>
		/// Byte position of cluster 1; cluster n starts (n - 1) * ClusterSize bytes after it.
		/// </summary>
		private long fileAreaOffset;

		/// <summary>
		/// One cluster of 0xFF bytes written over new directory clusters; it is built in Mount.
		/// </summary>
		private byte[] blankCluster;

		internal FatxPartition(FatxDevice device, string friendlyName, long offset, long size)
		{
			Device = device;
			FriendlyName = friendlyName;
			Offset = offset;
			Size = size;
		}

		public FatxDevice Device
		{
			get
			{
				return device;
			}
			private set
			{
				device = value;
			}
		}

		internal PartitionCache Cache
		{
			get
			{
				return cache;
			}
			private set
			{
				cache = value;
			}
		}

		public FatxItem RootDirectory
		{
			get
			{
				// Built on first use rather than read from disk. Its FirstDataCluster comes from
				// BootSector, so Mount must have run, and its timestamps are those of that first
				// call.
				return rootDirectory ?? (rootDirectory = new FatxItem
				{
					FirstDataCluster = BootSector.FirstCluster,
					LastWriteTime = DateTime.Now,
					CreationTime = DateTime.Now,
					LastAccessTime = DateTime.Now,
					Name = FriendlyName,
					OverridePath = (FriendlyName + ":"),
					ParentPartition = this,
					Attribute = FatxItem.ItemAttribute.Directory,
					Size = 0u
				});
			}
		}

		public VolumeHeader BootSector
		{
			get
			{
				return bootSector;
			}
			private set
			{
				bootSector = value;
			}
		}

		public AllocationTable AllocationTable
		{
			get
			{
				return allocationTable;
			}
			private set
			{
				allocationTable = value;
			}
		}

		public string FriendlyName
		{
			get
			{
				return friendlyName;
			}
			private set
			{
				friendlyName = value;
			}
		}

		public long Offset
		{
			get
			{
				return offset;
			}
			private set
			{
				offset = value;
			}
		}

		public long Size
		{
			get
			{
				return size;
			}
			set
			{
				size = value;
			}
		}

		public long FreeBytes
		{
			get
			{
				// A uint times an int yields a long in C#, so large partitions don't wrap: 1000
				// free clusters of 16384 bytes give 16,384,000 bytes.
				return FreeClusterCount * ClusterSize;
			}
		}

		public long UsedBytes
		{
			get
			{
				return TotalBytes - FreeBytes;
			}
		}

		public double FreePercent
		{
			get
			{
				return ByteHelpers.CalculatePercentage(FreeBytes, TotalBytes);
			}
		}

		public double UsedPercent
		{
			get
			{
				return ByteHelpers.CalculatePercentage(UsedBytes, TotalBytes);
			}
		}

		public long TotalBytes
		{
			get
			{
				return ClusterCount * ClusterSize;
			}
		}

		public long FileAreaOffset
		{
			get
			{
				return fileAreaOffset;
			}
			internal set
			{
				fileAreaOffset = value;
			}
		}

		public short ItemsPerCluster
		{
			get
			{
				// Each directory entry is 64 bytes, so a 16384-byte cluster holds 256 entries.
				return (short)(ClusterSize / 64);
			}
		}

		public uint ClusterCount
		{
			get
			{
				return clusterCount;
			}
			internal set
			{
				clusterCount = value;
			}
		}

		public uint FreeClusterCount
		{
			get
			{
				// Free ranges are inclusive at both ends: a range from 10 to 14 counts 5 clusters.
				// The sum is kept in a long and cast at the end.
				return (uint)AllocationTable.FreeRanges.Aggregate(0L, (long total, FatxUtilities.AddressRange range) => total + (range.RangeEnd - range.RangeBeginning + 1));
			}
		}

		public uint UsedClusterCount
		{
			get
			{
				return ClusterCount - FreeClusterCount;
			}
		}

		public int ClusterSize
		{
			get
			{
				return clusterSize;
			}
			internal set
			{
				clusterSize = value;
			}
		}

		/// <summary>
		/// ReadHeader fills tableOffset, allocationType and valid. When valid is false,
		/// AllocationTable, Cache and blankCluster stay unset, and the members that use them are
		/// not ready.
		/// </summary>
		internal void Mount(BinaryReaderEx reader, out bool valid)
		{
			BootSector = new VolumeHeader(this);
			long tableOffset;
			AllocationTable.AllocationTypes allocationType;
			BootSector.ReadHeader(reader, out tableOffset, out allocationType, out valid);
			if (valid)
			{
				AllocationTable = new AllocationTable(this, tableOffset, allocationType);
				Cache = new PartitionCache();
				blankCluster = new byte[ClusterSize];
				blankCluster = blankCluster.Fill(byte.MaxValue);
			}
		}

		/// <summary>
		/// Returns a directory's items, from the cache when it already holds them. Otherwise each
		/// cluster of the chain is read in order and every 64-byte slot is parsed. Valid entries go
		/// into the list, and Unused or deleted slots are recorded as free for that cluster.
		/// Scanning stops at the first invalid cluster number or at the first FirstSlotInvalid
		/// entry, which ends the directory.
		/// </summary>
		internal List<FatxItem> ListItems(FatxItem directory)
		{
			// The capacity matches the 4096-item limit that CreateItem and MoveItem enforce.
			List<FatxItem> list = new List<FatxItem>(4096);
			// When IsDeleted is set on the directory, only its first cluster is read. The result
			// is never cached and no free-slot bookkeeping is done.
			if (directory != null && directory.IsDeleted)
			{
				if (!FatxUtilities.IsValidClusterNumber(directory.FirstDataCluster, ClusterCount, BootSector.FirstCluster, AllocationTable.Type))
				{
					return list;
				}
				using (DiskStreamBase block = new DiskStreamBase(ReadCluster(directory.FirstDataCluster), EndianTypes.BigEndian))
				{
					for (short slot = 0; slot < ItemsPerCluster; slot++)
					{
						FatxItem item = new FatxItem
						{
							EntryCluster = directory.FirstDataCluster,
							ParentDirectory = directory,
							ParentPartition = this,
							Index = slot
						};
						item.Read(block.Reader);
						switch (item.ValidityState)
						{
							case FileValidityState.Valid:
								list.Add(item);
								continue;
							case FileValidityState.FirstSlotInvalid:
								break;
							default:
								continue;
						}
						// This break is reached only through FirstSlotInvalid and leaves the slot
						// loop; other non-valid states go on to the next slot.
						break;
					}
					return list;
				}
			}
			// The root is stored in the cache under a null key, whether it is asked for as null or
			// as RootDirectory. Its children keep ParentDirectory null, which is why isRoot is
			// carried into the loop below.
			bool isRoot = (directory == null);
			// isRoot is overwritten here with the comparison result, so a directory that is not
			// the root gives false.
			if (directory != null && (isRoot = directory.IsSameItem(RootDirectory)))
			{
				directory = null;
			}
			bool instantiated;
			// index points at this directory's cache record; changes made to cache are stored back
			// through ReplaceDirectoryCache before returning.
			int index = Cache.FindDirectoryCache(directory, out instantiated);
			PartitionCache.DirectoryCache cache = Cache.Directories[index];
			if (directory == null)
			{
				directory = RootDirectory;
			}
			// The cached list object itself is returned, so later edits to it by CreateItem and
			// MoveItem show up for callers that hold it.
			if (cache.CachedItems != null)
			{
				return cache.CachedItems;
			}
			// Copying keeps the item's own ClusterChain untouched by the removals below; the
			// foreach runs over a second copy.
			List<uint> remainingClusters = new List<uint>(directory.ClusterChain);
			foreach (uint cluster in new List<uint>(remainingClusters))
			{
				// An invalid cluster ends the scan. Items found so far are still cached, and the
				// clusters after it get no free-slot record.
				if (!FatxUtilities.IsValidClusterNumber(cluster, ClusterCount, BootSector.FirstCluster, AllocationTable.Type))
				{
					break;
				}
				PartitionCache.ItemIndexCache itemIndexCache = new PartitionCache.ItemIndexCache
				{
					Cluster = cluster,
					FreeItemIndicies = new List<short>(ItemsPerCluster)
				};
				using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(ReadCluster(cluster)), EndianTypes.BigEndian))
				{
					for (short slot = 0; slot < ItemsPerCluster; slot++)
					{
						FatxItem item = new FatxItem
						{
							EntryCluster = cluster,
							ParentDirectory = (isRoot ? null : directory),
							ParentPartition = this,
							Index = slot
						};
						item.Read(reader);
						switch (item.ValidityState)
						{
							case FileValidityState.Valid:
								// A Valid entry whose IsDeleted is set is still returned to the
								// caller, but its slot is also offered as free so that CreateItem
								// can reuse it.
								if (item.IsDeleted)
								{
									itemIndexCache.FreeItemIndicies.Add(slot);
								}
								list.Add(item);
								continue;
							case FileValidityState.Unused:
								itemIndexCache.FreeItemIndicies.Add(slot);
								continue;
							case FileValidityState.FirstSlotInvalid:
								{
									// Every slot from here to the end of the cluster counts as
									// free: with 256 slots and the end at slot 40, slots 40 to 255
									// are added.
									for (short remaining = slot; remaining < ItemsPerCluster; remaining++)
									{
										itemIndexCache.FreeItemIndicies.Add(remaining);
									}
									if (cache.ItemIndexCaches == null)
									{
										cache.ItemIndexCaches = new List<PartitionCache.ItemIndexCache>(ItemsPerCluster);
									}
									cache.ItemIndexCaches.Add(itemIndexCache);
									// The cluster is removed from remainingClusters, the copy, and
									// not from the list being looped over, so the loop can keep
									// going. After this, remainingClusters holds only the clusters
									// that have not been scanned yet.
									remainingClusters.Remove(cluster);
									// Clusters still in the chain after the end marker are wholly
									// free, so each gets a record listing every slot.
									remainingClusters.ForEach(delegate(uint remainingCluster)
									{
										itemIndexCache = new PartitionCache.ItemIndexCache
										{
											Cluster = remainingCluster,
											FreeItemIndicies = new List<short>(ItemsPerCluster)
										};
										for (short freeSlot = 0; freeSlot < ItemsPerCluster; freeSlot++)
										{
											itemIndexCache.FreeItemIndicies.Add(freeSlot);
										}
										cache.ItemIndexCaches.Add(itemIndexCache);
									});
									cache.CachedItems = list;
									Cache.ReplaceDirectoryCache(index, cache);
									return list;
								}
							default:
								continue;
						}
					}
					// The cluster was scanned to its last slot without meeting the end marker, so
					// its record is appended and the chain continues.
					if (cache.ItemIndexCaches == null)
					{
						cache.ItemIndexCaches = new List<PartitionCache.ItemIndexCache>(ItemsPerCluster)
						{
							itemIndexCache
						};
					}
					else
					{
						cache.ItemIndexCaches.Add(itemIndexCache);
					}
					remainingClusters.Remove(cluster);
					continue;
				}
			}
			cache.CachedItems = list;
			Cache.ReplaceDirectoryCache(index, cache);
			return list;
		}

		/// <summary>
		/// Adds an empty entry named name to directory (null or RootDirectory for the root) and
		/// returns it. The first listed free slot of the first cluster that has one is used, and
		/// the directory grows one cluster at a time when none is free. The entry is then written
		/// and both caches are updated. A directory gets a fresh cluster of its own, or with
		/// sbzStorage a run sized for the full item limit; a file gets FirstDataCluster 0.
		/// </summary>
		internal FatxItem CreateItem(FatxItem directory, string name, FatxItem.ItemAttribute attribute, bool sbzStorage = false)
		{
			FatxItem file = new FatxItem
			{
				Name = name
			};
			bool isRoot = false;
			if (directory == null)
			{
				isRoot = true;
			}
			else if (directory.IsSameItem(RootDirectory))
			{
				isRoot = true;
				directory = null;
			}
			bool wasInstantiated;
			int cacheIndex = Cache.FindDirectoryCache(directory, out wasInstantiated);
			PartitionCache.DirectoryCache directoryCache = Cache.Directories[cacheIndex];
			// Without free-slot records no slot can be chosen, so ListItems builds them and the
			// record is looked up again.
			if (directoryCache.ItemIndexCaches == null)
			{
				ListItems(directory);
				cacheIndex = Cache.FindDirectoryCache(directory, out wasInstantiated);
				directoryCache = Cache.Directories[cacheIndex];
			}
			if (directory == null)
			{
				directory = RootDirectory;
			}
			// A directory whose FirstDataCluster is 0 has no storage. It is given a new cluster
			// with every slot listed free, marked as a one-cluster chain, has its entry rewritten,
			// and gets the cluster filled with 0xFF bytes before any item goes in.
			if (directory.FirstDataCluster == 0)
			{
				// The repair needs one free cluster. When none is free, the exception is thrown
				// before anything is written to disk.
				if (FreeClusterCount == 0)
				{
					throw new Exception($"FATXPartition.CreateFileSystemItem: Cannot create {name} in {directory.Name} because {directory.Name} is corrupt and the repair operation failed due to the lack of free space on this device. Free up at least one cluster of space and try again.");
				}
				directory.FirstDataCluster = AllocationTable.GetNextFreeCluster();
				directoryCache.ItemIndexCaches = new List<PartitionCache.ItemIndexCache>(ItemsPerCluster)
				{
					new PartitionCache.ItemIndexCache
					{
						Cluster = directory.FirstDataCluster,
						FreeItemIndicies = new List<short>()
					}
				};
				for (short slot = 0; slot < ItemsPerCluster; slot++)
				{
					directoryCache.ItemIndexCaches[0].FreeItemIndicies.Add(slot);
				}
				Cache.ReplaceDirectoryCache(cacheIndex, directoryCache);
				directory.ClusterChain[0] = directory.FirstDataCluster;
				WriteItemEntry(directory);
				AllocationTable.TerminateChain(directory.FirstDataCluster);
				directory.DamageReport = 0;
				WriteBlankCluster(directory.FirstDataCluster);
			}
			// Names are compared without regard to case. An entry with IsDeleted set does not
			// count as a clash, because its slot can be reused.
			if (directoryCache.CachedItems.Any((FatxItem existing) => string.Compare(existing.Name, name, StringComparison.OrdinalIgnoreCase) == 0 && !existing.IsDeleted))
			{
				throw new Exception($"FATXPartition.CreateFileSystemItem: {name} already exists in {directory.Name}.");
			}
			uint itemCluster = 0u;
			short itemIndex = -1;
			PartitionCache.ItemIndexCache freeIndexCache = default(PartitionCache.ItemIndexCache);
			// Each pass takes the first cluster record that has a free slot. When none has one,
			// the directory grows by one cluster and the search runs again, until a slot is found
			// or the limit throws.
			while (true)
			{
				foreach (PartitionCache.ItemIndexCache candidate in directoryCache.ItemIndexCaches.Where((PartitionCache.ItemIndexCache indexCache) => indexCache.FreeItemIndicies.Count != 0))
				{
					itemCluster = candidate.Cluster;
					itemIndex = candidate.FreeItemIndicies[0];
					freeIndexCache = candidate;
					break;
				}
				if (itemCluster != 0 && itemIndex != -1)
				{
					break;
				}
				// The item limit is 4096 entries. With 16384-byte clusters that is 4096 / 256 = 16
				// clusters, so a directory with 16 cluster records can't grow further.
				if (directoryCache.ItemIndexCaches.Count >= 4096 / (ClusterSize / 64))
				{
					throw new Exception($"FATXPartition.CreateFileSystemItem: {directory.Name} has reached the maximum amount of allowed items ({4096}).");
				}
				AllocationTable.ExtendDirectoryAllocation(directory, 1);
			}
			file.EntryCluster = itemCluster;
			file.ParentPartition = this;
			file.Size = 0u;
			file.ParentDirectory = (isRoot ? null : directory);
			file.Attribute = attribute;
			DateTime now = DateTime.Now;
			file.CreationTime = now;
			file.LastAccessTime = now;
			file.LastWriteTime = now;
			file.Index = itemIndex;
			if (attribute == FatxItem.ItemAttribute.Directory)
			{
				if (sbzStorage)
				{
					// Reserves a free range big enough for a directory at its item limit, then
					// takes the new directory's first cluster from it.
					FatxUtilities.AddressRange range = AllocationTable.GetSmartFreeClusterRange(4096 / (ClusterSize / 64));
					file.FirstDataCluster = AllocationTable.GetNextFreeClusterFromSmartRange(ref range);
					List<uint> clusters = new List<uint>();
					clusters.Add(file.FirstDataCluster);
					file.ClusterChain = clusters;
					AllocationTable.CreateSmartDirectoryAllocation(file, 4096 / (ClusterSize / 64), range);
				}
				else
				{
					// A new subdirectory gets a one-cluster chain filled with 0xFF bytes.
					file.FirstDataCluster = AllocationTable.GetNextFreeCluster();
					AllocationTable.TerminateChain(file.FirstDataCluster);
					WriteBlankCluster(file.FirstDataCluster);
				}
			}
			else
			{
				file.FirstDataCluster = 0u;
			}
			WriteItemEntry(file);
			// freeIndexCache holds the cache's own FreeItemIndicies list object, so removing its
			// first entry, the slot just used, updates the cache.
			freeIndexCache.FreeItemIndicies.RemoveAt(0);
			// When the slot held an entry with IsDeleted set, that entry is replaced in the cached
			// list. Otherwise the new item is inserted at its slot index.
			if (directoryCache.CachedItems.Count - 1 >= file.Index && directoryCache.CachedItems[itemIndex].IsDeleted)
			{
				directoryCache.CachedItems[itemIndex] = file;
			}
			else
			{
				directoryCache.CachedItems.Insert(file.Index, file);
			}
			// The device cache is keyed by the real directory object, so the root is looked up
			// here as RootDirectory rather than null.
			DeviceCache.DeviceDirectoryCache deviceDirectoryCache = Device.Cache.Directories[Device.Cache.FindDirectoryCache(directory, out wasInstantiated)];
			if (!wasInstantiated)
			{
				deviceDirectoryCache.CachedItems.Insert(file.Index, file);
			}
			return file;
		}

		/// <summary>
		/// Moves an entry to destination by writing it into a free slot there and then marking the
		/// old slot deleted. The item's data clusters stay where they are, since FirstDataCluster
		/// is not changed. Slot choice, repair of a destination whose FirstDataCluster is 0, and
		/// the item limit work as in CreateItem.
		/// </summary>
		internal void MoveItem(FatxItem file, FatxItem destination)
		{
			// Snapshot of the entry as it stands before the move. It keeps the old EntryCluster
			// and Index, so once it is marked deleted, writing it lands on the old slot.
			FatxItem previousEntry = new FatxItem
			{
				Name = file.Name,
				FirstDataCluster = file.FirstDataCluster,
				Size = file.Size,
				CreationTime = file.CreationTime,
				LastWriteTime = file.LastWriteTime,
				LastAccessTime = file.LastAccessTime,
				EntryCluster = file.EntryCluster,
				ParentDirectory = file.ParentDirectory,
				Index = file.Index,
				Attribute = file.Attribute
			};
			bool isRoot = false;
			if (destination == null)
			{
				isRoot = true;
			}
			else if (destination.IsSameItem(RootDirectory))
			{
				isRoot = true;
				destination = null;
			}
			bool wasInstantiated;
			int index = Cache.FindDirectoryCache(destination, out wasInstantiated);
			PartitionCache.DirectoryCache cache = Cache.Directories[index];
			if (cache.ItemIndexCaches == null)
			{
				ListItems(destination);
				index = Cache.FindDirectoryCache(destination, out wasInstantiated);
				cache = Cache.Directories[index];
			}
			if (destination == null)
			{
				destination = RootDirectory;
			}
			if (destination.FirstDataCluster == 0)
			{
				if (FreeClusterCount == 0)
				{
					throw new Exception($"FATXPartition.MoveFileSystemItem: Cannot move {file.Name} to {destination.Name} because {destination.Name} is corrupt and the repair operation failed due to the lack of free space on this device. Free up at least one cluster of space and try again.");
				}
				destination.FirstDataCluster = AllocationTable.GetNextFreeCluster();
				cache.ItemIndexCaches = new List<PartitionCache.ItemIndexCache>(ItemsPerCluster)
				{
					new PartitionCache.ItemIndexCache
					{
						Cluster = destination.FirstDataCluster,
						FreeItemIndicies = new List<short>()
					}
				};
				for (short slot = 0; slot < ItemsPerCluster; slot++)
				{
					cache.ItemIndexCaches[0].FreeItemIndicies.Add(slot);
				}
				Cache.ReplaceDirectoryCache(index, cache);
				destination.ClusterChain[0] = destination.FirstDataCluster;
				WriteItemEntry(destination);
				AllocationTable.TerminateChain(destination.FirstDataCluster);
				destination.DamageReport = 0;
				WriteBlankCluster(destination.FirstDataCluster);
			}
			if (cache.CachedItems.Any((FatxItem existing) => string.Compare(existing.Name, file.Name, StringComparison.OrdinalIgnoreCase) == 0 && !existing.IsDeleted))
			{
				throw new Exception($"FATXPartition.MoveFileSystemItem: {file.Name} already exists in {destination.Name}.");
			}
			uint itemCluster = 0u;
			short itemIndex = -1;
			PartitionCache.ItemIndexCache freeIndexCache = default(PartitionCache.ItemIndexCache);
			while (true)
			{
				foreach (PartitionCache.ItemIndexCache candidate in cache.ItemIndexCaches.Where((PartitionCache.ItemIndexCache indexCache) => indexCache.FreeItemIndicies.Count != 0))
				{
					itemCluster = candidate.Cluster;
					itemIndex = candidate.FreeItemIndicies[0];
					freeIndexCache = candidate;
					break;
				}
				if (itemCluster != 0 && itemIndex != -1)
				{
					break;
				}
				if (cache.ItemIndexCaches.Count >= 4096 / (ClusterSize / 64))
				{
					throw new Exception($"FATXPartition.MoveFileSystemItem: {destination.Name} has reached the maximum amount of allowed items ({4096}).");
				}
				AllocationTable.ExtendDirectoryAllocation(destination, 1);
			}
			// The old cluster, parent and index are kept so the old slot can be given back after
			// the entry has moved.
			uint previousEntryCluster = file.EntryCluster;
			file.EntryCluster = itemCluster;
			FatxItem previousParent = file.ParentDirectory;
			file.ParentDirectory = (isRoot ? null : destination);
			short previousIndex = file.Index;
			file.Index = itemIndex;
			// The new entry is written before the old one is marked deleted, so the item is not
			// left without an entry on disk between the two writes.
			WriteItemEntry(file);
			file.OverridePath = string.Empty;
			freeIndexCache.FreeItemIndicies.RemoveAt(0);
			if (cache.CachedItems.Count - 1 >= file.Index && cache.CachedItems[itemIndex].IsDeleted)
			{
				cache.CachedItems[itemIndex] = file;
			}
			else
			{
				cache.CachedItems.Insert(file.Index, file);
			}
			DeviceCache.DeviceDirectoryCache deviceDirectoryCache = Device.Cache.Directories[Device.Cache.FindDirectoryCache(destination, out wasInstantiated)];
			// As in CreateItem, a list created just now already holds the moved item.
			if (!wasInstantiated)
			{
				deviceDirectoryCache.CachedItems.Insert(file.Index, file);
			}
			// previousParent is null when the item was in the root, which matches the null key the
			// partition cache uses for it.
			int previousParentIndex = Cache.FindDirectoryCache(previousParent, out wasInstantiated);
			PartitionCache.DirectoryCache previousParentCache = Cache.Directories[previousParentIndex];
			foreach (PartitionCache.ItemIndexCache previousIndexCache in previousParentCache.ItemIndexCaches.Where((PartitionCache.ItemIndexCache indexCache) => indexCache.Cluster == previousEntryCluster))
			{
				// Example: a free list of [2, 5, 9] and an old index of 7 give [2, 5, 7, 9]; an
				// empty list gets the index at position 0.
				for (int i = 0; i <= previousIndexCache.FreeItemIndicies.Count; i++)
				{
					// The freed slot is put back in ascending order, at the end when every free
					// index is smaller.
					if (i == previousIndexCache.FreeItemIndicies.Count || previousIndexCache.FreeItemIndicies[i] > previousIndex)
					{
						previousIndexCache.FreeItemIndicies.Insert(i, previousIndex);
						break;
					}
				}
			}
			previousParentCache.CachedItems.Remove(file);
			// The device cache uses RootDirectory for the root, so a null previousParent is mapped
			// before the lookup.
			Device.Cache.Directories[Device.Cache.FindDirectoryCache(previousParent ?? RootDirectory, out wasInstantiated)].CachedItems.Remove(file);
			previousEntry.MarkDeleted();
			WriteItemEntry(previousEntry);
		}

		/// <summary>
		/// Frees the item's clusters, writes its entry back marked deleted, and returns its slot to
		/// the parent's free list in ascending order. The partition cache's item list is left as it
		/// is; only the device cache's list for the parent drops the item.
		/// </summary>
		internal void DeleteItem(FatxItem file)
		{
			bool wasInstantiated;
			// The clusters are released before the entry is rewritten. ClusterChain is cleared so the
			// item no longer refers to the chain it used to own.
			file.ParentPartition.AllocationTable.ClearItemAllocation(file);
			file.MarkDeleted();
			file.ClusterChain = null;
			WriteItemEntry(file);
			// A null ParentDirectory means the root, which is also the partition cache's key for
			// it.
			int parentIndex = Cache.FindDirectoryCache(file.ParentDirectory, out wasInstantiated);
			PartitionCache.DirectoryCache parentCache = Cache.Directories[parentIndex];
			foreach (PartitionCache.ItemIndexCache itemIndexCache in parentCache.ItemIndexCaches.Where((PartitionCache.ItemIndexCache indexCache) => indexCache.Cluster == file.EntryCluster))
			{
				for (int i = 0; i <= itemIndexCache.FreeItemIndicies.Count; i++)
				{
					if (i == itemIndexCache.FreeItemIndicies.Count || itemIndexCache.FreeItemIndicies[i] > file.Index)
					{
						itemIndexCache.FreeItemIndicies.Insert(i, file.Index);
						break;
					}
				}
			}
			// A deleted directory's own cache records are removed from both caches, since they
			// describe clusters that were just freed.
			if (file.Attribute == FatxItem.ItemAttribute.Directory)
			{
				Cache.Directories.RemoveAt(Cache.FindDirectoryCache(file, out wasInstantiated));
				Device.Cache.Directories.RemoveAt(Device.Cache.FindDirectoryCache(file, out wasInstantiated));
			}
			Device.Cache.Directories[Device.Cache.FindDirectoryCache(file.ParentDirectory ?? file.ParentPartition.RootDirectory, out wasInstantiated)].CachedItems.Remove(file);
		}

		/// <summary>
		/// Rewrites one 64-byte entry by read-modify-write. The buffer around the entry is read,
		/// the entry is written in at the offset ReadSectorsAt returns, and the whole buffer is
		/// written back, so the neighbouring entries in it are kept.
		/// </summary>
		internal void WriteItemEntry(FatxItem file)
		{
			// A partition's root has no entry on disk, so nothing is written for it.
			if (file.IsSameItem(RootDirectory))
			{
				return;
			}
			byte[] data = new byte[512];
			// Entry position is FileAreaOffset + (EntryCluster - 1) * ClusterSize + 64 * Index.
			// With cluster 3, 16384-byte clusters and index 5, that is FileAreaOffset + 32768 +
			// 320.
			int offset = Device.ReadWrite.ReadSectorsAt(FileAreaOffset + (file.EntryCluster - 1L) * ClusterSize + 64 * file.Index, ref data);
			using (BinaryWriterEx writer = new BinaryWriterEx(new MemoryStream(data), EndianTypes.BigEndian))
			{
				writer.BaseStream.Position = offset;
				file.Write(writer);
				Device.ReadWrite.WriteSectorsAt(FileAreaOffset + (file.EntryCluster - 1L) * ClusterSize + 64 * file.Index, ((MemoryStream)writer.BaseStream).ToArray());
			}
		}

		/// <summary>
		/// Cluster numbers start at 1, and cluster 1 begins at FileAreaOffset. Numbers rejected by
		/// IsValidClusterNumber throw instead of being read.
		/// </summary>
		public byte[] ReadCluster(uint cluster)
		{
			if (!FatxUtilities.IsValidClusterNumber(cluster, ClusterCount, BootSector.FirstCluster, AllocationTable.Type))
			{
				throw new Exception("FATXPartition.ReadCluster: Invalid cluster specified.");
			}
			byte[] buffer = new byte[ClusterSize];
			Device.ReadWrite.ReadSectorsAt(FileAreaOffset + (cluster - 1L) * ClusterSize, ref buffer);
			return buffer;
		}

		public void WriteCluster(uint cluster, byte[] data)
		{
			if (!FatxUtilities.IsValidClusterNumber(cluster, ClusterCount, BootSector.FirstCluster, AllocationTable.Type))
			{
				throw new Exception("FATXPartition.WriteCluster: Invalid cluster specified.");
			}
			// Only whole clusters are written; any other length throws before the device is
			// touched.
			if (data.Length != ClusterSize)
			{
				throw new Exception($"FATXPartition.WriteCluster: Data size is invalid. It must be {ByteHelpers.FormatSize(ClusterSize)} in length.");
			}
			Device.ReadWrite.WriteSectorsAt(FileAreaOffset + (cluster - 1L) * ClusterSize, data);
		}

		/// <summary>
		/// Uses the blankCluster built in Mount. It has ClusterSize bytes, so it passes
		/// WriteCluster's length check.
		/// </summary>
		internal void WriteBlankCluster(uint cluster)
		{
			WriteCluster(cluster, blankCluster);
		}

		/// <summary>
		/// Writes 4096 zero bytes over the start of the partition.
		/// </summary>
		public void ClearHeader()
		{
			Device.ReadWrite.WriteSectorsAt(Offset, new byte[4096]);
		}

		public override string ToString()
		{
			return FriendlyName;
		}
	}
}
