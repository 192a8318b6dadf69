using System.Collections.Generic;
using System.Linq;

namespace Fatx
{
    /// <summary>
    /// A device's cache of the live items of each directory it has listed. The root directory of a
    /// partition is stored under the partition's RootDirectory item.
    /// </summary>
    internal sealed class DeviceCache
    {
        private readonly List<DeviceDirectoryCache> directories = new List<DeviceDirectoryCache>();

        internal List<DeviceDirectoryCache> Directories
        {
            get { return directories; }
        }

        /// <summary>
        /// Finds the directory's entry, or adds one filled with the directory's live items and
        /// sets instantiated.
        /// </summary>
        internal int FindDirectoryCache(FatxItem directory, out bool instantiated)
        {
            instantiated = false;
            for (int i = 0; i < directories.Count; i++)
            {
                if (directory.IsSameItem(directories[i].Item))
                {
                    return i;
                }
            }
            instantiated = true;
            directories.Add(new DeviceDirectoryCache
            {
                Item = directory,
                CachedItems = directory.ParentPartition.ListItems(directory).Where(item => !item.IsDeleted).ToList()
            });
            return directories.Count - 1;
        }

        internal struct DeviceDirectoryCache
        {
            public FatxItem Item { get; set; }

            public List<FatxItem> CachedItems { get; set; }
        }
    }
}
