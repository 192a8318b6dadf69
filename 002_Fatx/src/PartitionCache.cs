using System.Collections.Generic;

namespace Fatx
{
    /// <summary>
    /// A partition's cache of its directories: each directory's items, including deleted ones,
    /// and the free slots of each of its clusters. The root directory is stored under null.
    /// </summary>
    internal sealed class PartitionCache
    {
        private readonly List<DirectoryCache> directories = new List<DirectoryCache>();

        internal List<DirectoryCache> Directories
        {
            get { return directories; }
        }

        /// <summary>
        /// Finds the directory's entry, or adds an empty one and sets created.
        /// </summary>
        internal int FindDirectoryCache(FatxItem directory, out bool created)
        {
            created = false;
            for (int i = 0; i < directories.Count; i++)
            {
                FatxItem item = directories[i].Item;
                if ((directory == null) ? (item == null) : directory.IsSameItem(item))
                {
                    return i;
                }
            }
            created = true;
            directories.Add(new DirectoryCache { Item = directory });
            return directories.Count - 1;
        }

        internal void ReplaceDirectoryCache(int index, DirectoryCache cache)
        {
            directories[index] = cache;
        }

        internal struct DirectoryCache
        {
            public FatxItem Item { get; set; }

            public List<ItemIndexCache> ItemIndexCaches { get; set; }

            public List<FatxItem> CachedItems { get; set; }
        }

        internal struct ItemIndexCache
        {
            public uint Cluster { get; set; }

            public List<short> FreeItemIndicies { get; set; }
        }
    }
}
