using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fatx;
using Xunit;
using static Devices;

public class BackupAndDiagnosticsTests
{
    [Fact]
    public void EachBackupCopiesItsRegionAndEachRestoreWritesItBack()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image => image.AddFile(image.Root, "keep.bin", Pattern(50000, 1)));
            byte[] original = File.ReadAllBytes(path);
            List<byte> progress = new List<byte>();
            FatxBackupRestore.ProgressHandler record = value => progress.Add(value);
            FatxBackupRestore.Progress += record;
            try
            {
                using (FatxDevice device = Open(path))
                {
                    FatxPartition content = device.Partitions[0];
                    FatxBackupRestore.BackupEntireDevice(device, folder.File("device"));
                    Assert.True(original.SequenceEqual(File.ReadAllBytes(folder.File("device"))));
                    Assert.Equal(new byte[] { 0, 31, 62, 93 }, progress);
                    FatxBackupRestore.BackupBootSector(content, folder.File("boot"));
                    FatxBackupRestore.BackupAllocationTable(content, folder.File("table"));
                    FatxBackupRestore.BackupFileArea(content, folder.File("area"));
                    FatxBackupRestore.BackupEntirePartition(content, folder.File("partition"));
                    Assert.True(new ArraySegment<byte>(original, (int)content.Offset, 4096).SequenceEqual(File.ReadAllBytes(folder.File("boot"))));
                    Assert.True(new ArraySegment<byte>(original, (int)content.AllocationTable.Offset, (int)content.AllocationTable.TableLength).SequenceEqual(File.ReadAllBytes(folder.File("table"))));
                    Assert.True(new ArraySegment<byte>(original, (int)content.FileAreaOffset, (int)content.TotalBytes).SequenceEqual(File.ReadAllBytes(folder.File("area"))));
                    Assert.True(new ArraySegment<byte>(original, (int)content.Offset, (int)content.Size).SequenceEqual(File.ReadAllBytes(folder.File("partition"))));

                    device.ReadWrite.WriteSectorsAt(content.Offset, new byte[content.Size]);
                    FatxBackupRestore.RestoreEntirePartition(content, folder.File("partition"));
                    Assert.True(original.SequenceEqual(File.ReadAllBytes(path)));
                    device.ReadWrite.WriteSectorsAt(content.Offset, new byte[content.Size]);
                    FatxBackupRestore.RestoreBootSector(content, folder.File("boot"));
                    FatxBackupRestore.RestoreAllocationTable(content, folder.File("table"));
                    FatxBackupRestore.RestoreFileArea(content, folder.File("area"));
                    Assert.True(original.SequenceEqual(File.ReadAllBytes(path)));
                    device.ReadWrite.WriteSectorsAt(0, new byte[device.Information.Size]);
                    progress.Clear();
                    FatxBackupRestore.RestoreEntireDevice(device, folder.File("device"));
                    Assert.Equal(new byte[] { 0, 31, 62, 93 }, progress);
                    Assert.True(original.SequenceEqual(File.ReadAllBytes(path)));

                    File.WriteAllBytes(folder.File("short"), new byte[512]);
                    Assert.Contains("must be 4 KB in length", Assert.Throws<Exception>(() => FatxBackupRestore.RestoreBootSector(content, folder.File("short"))).Message);
                    Assert.Contains("must be 4 KB in length", Assert.Throws<Exception>(() => FatxBackupRestore.RestoreAllocationTable(content, folder.File("short"))).Message);
                    Assert.Contains("must be 7.98 MB in length", Assert.Throws<Exception>(() => FatxBackupRestore.RestoreFileArea(content, folder.File("short"))).Message);
                    Assert.Contains("must be 8 MB in length", Assert.Throws<Exception>(() => FatxBackupRestore.RestoreEntirePartition(content, folder.File("short"))).Message);
                    Assert.True(original.SequenceEqual(File.ReadAllBytes(path)));
                }
            }
            finally
            {
                FatxBackupRestore.Progress -= record;
            }
        }
    }

    [Fact]
    public void FragmentationCountsBreaksInEachChain()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image =>
            {
                FatxImage.Dir saves = image.AddDirectory(image.Root, "Saves");
                image.AddFile(saves, "whole.bin", Pattern(40000, 1));
                uint[] a = image.Take(2);
                uint[] b = image.Take(1, 1);
                image.AddFile(saves, "split.bin", Pattern(40000, 2), new[] { a[0], a[1], b[0] });
            });
            using (FatxDevice device = Open(path))
            {
                FragmentationDiagnostics.FragmentationReport whole = FragmentationDiagnostics.CalculateFragmentation(device.GetFileFromLocation(@"Content Partition:\Saves\whole.bin"));
                Assert.Equal(0.0, whole.FragmentationPercentage);
                Assert.Empty(whole.FragmentedClusterIndexes);
                FragmentationDiagnostics.FragmentationReport split = FragmentationDiagnostics.CalculateFragmentation(device.GetFileFromLocation(@"Content Partition:\Saves\split.bin"));
                Assert.Equal(new[] { 1 }, split.FragmentedClusterIndexes);
                Assert.Equal(100.0 / 3, split.FragmentationPercentage, 6);
                Assert.Equal(@"(33.3333333333333%, 1/3) - Content Partition:\Saves\split.bin", split.ToString());

                List<FragmentationDiagnostics.FragmentationReport> all = FragmentationDiagnostics.CalculateFolderFragmentation(device.Partitions[0].RootDirectory);
                Assert.Equal(new[] { "Content Partition:", @"Content Partition:\Saves", @"Content Partition:\Saves\whole.bin", @"Content Partition:\Saves\split.bin" }, all.Select(r => r.Item.FullPath));
                Assert.Contains("is not a directory", Assert.Throws<Exception>(() => FragmentationDiagnostics.CalculateFolderFragmentation(device.GetFileFromLocation(@"Content Partition:\Saves\whole.bin"))).Message);
                Assert.Contains("is not deleted", Assert.Throws<Exception>(() => FragmentationDiagnostics.EstimateItemRecovery(device.GetFileFromLocation(@"Content Partition:\Saves\whole.bin"))).Message);
            }
        }
    }

    [Fact]
    public void RecoveryEstimateCountsTheReusedClustersOfADeletedFile()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image =>
            {
                uint[] clusters = image.AddFile(image.Root, "lost.bin", Pattern(40000, 3), image.Take(3), true);
                image.AddFile(image.Root, "last.bin", Pattern(100, 4), new[] { clusters[2] });
            });
            using (FatxDevice device = Open(path))
            {
                FatxItem lost = device.GetItemsFromParent(device.Partitions[0].RootDirectory, true).Single(i => i.IsDeleted);
                Assert.Contains("is deleted", Assert.Throws<Exception>(() => FragmentationDiagnostics.CalculateFragmentation(lost)).Message);
                FragmentationDiagnostics.RecoveryEstimate lastReused = FragmentationDiagnostics.EstimateItemRecovery(lost);
                Assert.Equal(new uint[] { 2, 0, 0, 0xFFFF }, lastReused.ActualAllocation);
                Assert.Equal(new[] { 2 }, lastReused.TakenClusterIndexes);

                device.WriteFileBytes(device.CreateFile(@"Content Partition:\new.bin"), 0, new byte[100], 0, 100);
                Assert.Equal(2u, device.GetFileFromLocation(@"Content Partition:\new.bin").FirstDataCluster);
                FragmentationDiagnostics.RecoveryEstimate reused = FragmentationDiagnostics.EstimateItemRecovery(lost);
                Assert.Equal(new[] { 0, 2 }, reused.TakenClusterIndexes);
                Assert.Equal(@"(2/3) - Content Partition:\lost.bin", reused.ToString());
            }
        }
    }
}
