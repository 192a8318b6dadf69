using App.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fatx
{
    /// <summary>
    /// Reports cluster-chain fragmentation for live items and how much of a deleted item's chain
    /// has been reused.
    /// </summary>
    public static class FragmentationDiagnostics
    {
        public struct FragmentationReport
        {
            private FatxItem item;

            private double fragmentationPercentage;

            private List<int> fragmentedClusterIndexes;

            public FatxItem Item
            {
                get
                {
                    return item;
                }
                internal set
                {
                    item = value;
                }
            }

            public double FragmentationPercentage
            {
                get
                {
                    return fragmentationPercentage;
                }
                internal set
                {
                    fragmentationPercentage = value;
                }
            }

            public List<int> FragmentedClusterIndexes
            {
                get
                {
                    return fragmentedClusterIndexes;
                }
                internal set
                {
                    fragmentedClusterIndexes = value;
                }
            }

            public override string ToString()
            {
                return string.Format("({1}%, {2}/{3}) - {0}", this.Item.FullPath, this.FragmentationPercentage, this.FragmentedClusterIndexes.Count, this.Item.ClusterChain.Count);
            }
        }

        public struct RecoveryEstimate
        {
            private FatxItem item;

            private List<uint> actualAllocation;

            private List<int> takenClusterIndexes;

            public FatxItem Item
            {
                get
                {
                    return item;
                }
                internal set
                {
                    item = value;
                }
            }

            public List<uint> ActualAllocation
            {
                get
                {
                    return actualAllocation;
                }
                internal set
                {
                    actualAllocation = value;
                }
            }

            public List<int> TakenClusterIndexes
            {
                get
                {
                    return takenClusterIndexes;
                }
                internal set
                {
                    takenClusterIndexes = value;
                }
            }

            public override string ToString()
            {
                return string.Format("({1}/{2}) - {0}", this.Item.FullPath, this.TakenClusterIndexes.Count, this.Item.ClusterChain.Count);
            }
        }

        public static FragmentationReport CalculateFragmentation(FatxItem item)
        {
            if (item == null)
            {
                throw new Exception("FATXDiagnostics.CalculateFragmentation: No item specified.");
            }
            if (item.IsDeleted)
            {
                throw new Exception(string.Format("FATXDiagnostics.CalculateFragmentation: Invalid item specified. {0} is deleted.", item.FullPath));
            }
            FragmentationReport report = new FragmentationReport
            {
                Item = item,
                FragmentedClusterIndexes = new List<int>()
            };
            // Compares each cluster with the next one, so the last index is never counted. A chain
            // of 0 or 1 clusters gives no breaks.
            for (int i = 0; i < item.ClusterChain.Count; i++)
            {
                if (i == item.ClusterChain.Count - 1)
                {
                    break;
                }
                // A break is any step that is not +1; for example in the chain 5,6,9 index 1 is
                // counted, giving 1 of 3, about 33%.
                if (item.ClusterChain[i] + 1u != item.ClusterChain[i + 1])
                {
                    report.FragmentedClusterIndexes.Add(i);
                }
            }
            report.FragmentationPercentage = ByteHelpers.CalculatePercentage(report.FragmentedClusterIndexes.Count, item.ClusterChain.Count);
            return report;
        }

        /// <summary>
        /// Recurses through subfolders depth-first, skipping deleted entries, and includes the
        /// folder itself first.
        /// </summary>
        public static List<FragmentationReport> CalculateFolderFragmentation(FatxItem directory)
        {
            if (directory == null)
            {
                throw new Exception("FATXDiagnostics.CalculateFolderFragmentation: No directory specified.");
            }
            if (directory.IsDeleted)
            {
                throw new Exception(string.Format("FATXDiagnostics.CalculateFolderFragmentation: Invalid directory specified. {0} is deleted.", directory.FullPath));
            }
            if (directory.Attribute != FatxItem.ItemAttribute.Directory)
            {
                throw new Exception(string.Format("FATXDevice.CalculateFolderFragmentation: Invalid directory specified. {0} is not a directory.", directory.FullPath));
            }
            List<FragmentationReport> list = new List<FragmentationReport>
            {
                CalculateFragmentation(directory)
            };
            foreach (FatxItem current in directory.ParentPartition.ListItems(directory).Where(IsNotDeleted))
            {
                if (current.Attribute == FatxItem.ItemAttribute.Directory)
                {
                    list.AddRange(CalculateFolderFragmentation(current));
                }
                else
                {
                    list.Add(CalculateFragmentation(current));
                }
            }
            return list;
        }

        public static RecoveryEstimate EstimateItemRecovery(FatxItem item)
        {
            if (item == null)
            {
                throw new Exception("FATXDiagnostics.EstimateItemRecovery: No item specified.");
            }
            if (!item.IsDeleted)
            {
                throw new Exception(string.Format("FATXDiagnostics.EstimateItemRecovery: Invalid item specified. {0} is not deleted.", item.FullPath));
            }
            byte allocationStatus;
            RecoveryEstimate result = new RecoveryEstimate
            {
                Item = item,
                ActualAllocation = item.ParentPartition.AllocationTable.GetItemAllocation(item, out allocationStatus, true),
                TakenClusterIndexes = new List<int>()
            };
            // The first cluster is followed by the table entry of each cluster in the item's range,
            // so entry i + 1 belongs to cluster index i; any nonzero entry counts as reused.
            for (int i = 1; i < result.ActualAllocation.Count; i++)
            {
                if (result.ActualAllocation[i] != 0u)
                {
                    result.TakenClusterIndexes.Add(i - 1);
                }
            }
            return result;
        }

        private static bool IsNotDeleted(FatxItem item)
        {
            return !item.IsDeleted;
        }
    }
}
