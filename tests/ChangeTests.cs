using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Fatx;
using Xunit;
using static Devices;

public class ChangeTests
{
    private const string Root = @"Content Partition:";



    [Fact]
    public void CreatesFilesAndFoldersThatANewDeviceReadsBack()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image => image.AddDirectory(image.Root, "Content"));
            uint free;
            using (FatxDevice device = Open(path))
            {
                FatxPartition partition = device.Partitions[0];
                free = partition.FreeClusterCount;
                FatxItem top = device.CreateFile(Root + @"\top.txt");
                Assert.Equal(@"Content Partition:\top.txt", top.FullPath);
                FatxItem nested = device.CreateFolder(Root + @"\Content\Nested");
                FatxItem inner = device.CreateFile(Root + @"\Content\Nested\inner.bin");
                Assert.Same(nested, inner.ParentDirectory);
                FatxItem byParent = device.CreateFolder(partition.RootDirectory, "ByParent");
                device.CreateFile(byParent, "child");
                Assert.Equal(free - 2, partition.FreeClusterCount);
                Assert.True(device.FileExists(Root + @"\Content\Nested\inner.bin"));

                Assert.Contains("TOP.TXT already exists in Content Partition", Assert.Throws<Exception>(() => device.CreateFile(Root + @"\TOP.TXT")).Message);
                Assert.Contains("is not a valid FATX name", Assert.Throws<Exception>(() => device.CreateFile(Root + @"\bad*name")).Message);
                Assert.Contains("is not a directory", Assert.Throws<Exception>(() => device.CreateFile(top, "x")).Message);
                Assert.Contains("Invalid location", Assert.Throws<Exception>(() => device.CreateFolder(@"Nowhere:\x")).Message);
                device.DeleteItem(byParent.FullPath + @"\child");
                device.DeleteItem(byParent);
                Assert.Contains("is deleted", Assert.Throws<Exception>(() => device.CreateFolder(byParent, "x")).Message);
            }
            using (FatxDevice device = Open(path))
            {
                Assert.Equal(new[] { "Content", "top.txt" }, device.GetItemsFromParent(device.Partitions[0].RootDirectory).Select(i => i.Name));
                Assert.Equal(FatxItem.ItemAttribute.Directory, device.GetItemFromLocation(Root + @"\Content\Nested").Attribute);
                Assert.Equal(0u, device.GetFileFromLocation(Root + @"\Content\Nested\inner.bin").Size);
                Assert.Equal(free - 1, device.Partitions[0].FreeClusterCount);
            }
        }
    }

    [Fact]
    public void FoldersGrowByAClusterAndStopAtTheItemCap()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.PartitionFile(folder, image => image.AddFile(image.Root, "gone.txt", Pattern(10, 1)), 0x200000, 8);
            using (FatxDevice device = Open(path))
            {
                FatxPartition partition = device.Partitions[0];
                FatxItem full = device.CreateFolder(@"Data Partition:\Full");
                device.DeleteItem(@"Data Partition:\gone.txt");
                for (int i = 0; i < 64; i++) device.CreateFile(full, "f" + i);
                device.MoveItem(device.GetItemFromParent(full, "f63"), null);
                device.DeleteItem(device.GetItemFromParent(full, "f62"));
                device.CreateFile(full, "g0");
                device.CreateFile(full, "g1");
                Assert.Single(full.ClusterChain);
                device.CreateFile(full, "f64");
                Assert.Equal(2, full.ClusterChain.Count);

                FatxItem smart = device.CreateFolder(@"Data Partition:\Smart", true);
                Assert.Equal(64, smart.ClusterChain.Count);
                Assert.Equal(Enumerable.Range((int)smart.FirstDataCluster, 64).Select(c => (uint)c), smart.ClusterChain);
                for (int i = 0; i < 4096; i++) device.CreateFile(smart, "s" + i);
                Assert.Contains("maximum amount of allowed items (4096)", Assert.Throws<Exception>(() => device.CreateFile(smart, "one more")).Message);
                for (int i = 0; i < 63; i++) device.CreateFile(partition.RootDirectory, "r" + i);
                Assert.Equal(2, partition.RootDirectory.ClusterChain.Count);
            }
            using (FatxDevice device = Open(path))
            {
                Assert.Equal(66, device.GetItemsFromParent(device.Partitions[0].RootDirectory).Count);
                Assert.Equal(65, device.GetItemsFromLocation(@"Data Partition:\Full").Count);
                Assert.Equal(4096, device.GetItemsFromLocation(@"Data Partition:\Smart").Count);
            }
        }
    }

    [Fact]
    public void WritesGrowAndShrinkFilesThroughTheDeviceAndStreams()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image => image.AddFile(image.Root, "old.bin", Pattern(100, 1)));
            byte[] expected = Pattern(40000, 5);
            uint free;
            using (FatxDevice device = Open(path))
            {
                FatxPartition partition = device.Partitions[0];
                free = partition.FreeClusterCount;
                FatxItem file = device.CreateFile(Root + @"\data.bin");
                device.WriteFileBytes(file, 0, expected, 0, 30000);
                device.WriteFileBytes(Root + @"\data.bin", 30000, expected, 30000, 10000);
                Assert.Equal(40000u, file.Size);
                Assert.Equal(free - 3, partition.FreeClusterCount);
                device.WriteFileBytes(file, 16380, Pattern(8, 9), 0, 8);
                Array.Copy(Pattern(8, 9), 0, expected, 16380, 8);
                device.SetFileSize(file, 16384);
                Assert.Equal(free - 1, partition.FreeClusterCount);
                device.SetFileSize(Root + @"\data.bin", 40000);
                device.WriteFileBytes(file, 16384, expected, 16384, 40000 - 16384);
                Assert.Equal(free - 3, partition.FreeClusterCount);
            }
            using (FatxDevice device = Open(path))
            {
                byte[] read = new byte[40000];
                device.ReadFileBytes(Root + @"\data.bin", 0, ref read, 0, read.Length);
                Assert.Equal(expected, read);
                Assert.Equal(free - 3, device.Partitions[0].FreeClusterCount);
            }
            string big = Devices.PartitionFile(folder, image =>
            {
                uint[] clusters = image.Take(40960);
                image.Chain(clusters);
                image.Root.AddEntry("big.bin", 0, clusters[0], 0xA0000000);
            }, 0xC0000000, 128);
            using (FatxDevice device = Open(big))
            {
                FatxItem file = device.GetFileFromLocation(@"Data Partition:\big.bin");
                foreach (long at in new[] { 0L, 0x50000000L, 0xA0000000L - 512 })
                {
                    byte[] read = new byte[512];
                    device.WriteFileBytes(file, at, Pattern(512, 7), 0, 512);
                    device.ReadFileBytes(file, at, ref read, 0, 512);
                    Assert.Equal(Pattern(512, 7), read);
                }
            }
        }
    }

    [Fact]
    public void StreamsOpenInEachModeAndStampTheirWrites()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image => image.AddFile(image.Root, "old.bin", Pattern(100, 1)));
            using (FatxDevice device = Open(path))
            {
                DateTime before = device.GetFileFromLocation(Root + @"\old.bin").LastWriteTime;
                using (FatxFileStream stream = new FatxFileStream(device, Root + @"\old.bin", FileMode.Append))
                {
                    Assert.Equal(100L, stream.Position);
                    stream.WriteByte(0xAA);
                }
                FatxItem old = device.GetFileFromLocation(Root + @"\old.bin");
                Assert.Equal(101u, old.Size);
                Assert.True(old.LastWriteTime > before);
                using (FatxFileStream stream = new FatxFileStream(device, Root + @"\old.bin", FileMode.Truncate))
                {
                    Assert.Equal(0L, stream.Length);
                    stream.Write(Pattern(20000, 3), 0, 20000);
                    stream.SetLength(17000);
                    Assert.Equal(17000L, stream.Length);
                }
                using (FatxFileStream holder = new FatxFileStream(device, old, FileMode.Append, FileAccess.Read, FileShare.None))
                {
                    Assert.Equal(17000L, holder.Position);
                    Assert.False(holder.CanWrite);
                    Assert.Contains("Writing is not supported", Assert.Throws<Exception>(() => holder.WriteByte(1)).Message);
                    Assert.Contains("being used by another process", Assert.Throws<Exception>(() => new FatxFileStream(device, Root + @"\old.bin", FileMode.Create)).Message);
                    Assert.Contains("being used by another process", Assert.Throws<Exception>(() => new FatxFileStream(device, old, FileMode.Truncate)).Message);
                    Assert.Equal(17000L, holder.Length);
                }
                using (FatxFileStream stream = new FatxFileStream(device, Root + @"\new.bin", FileMode.CreateNew))
                {
                    stream.Write(Pattern(10, 4), 0, 10);
                }
                Assert.Contains("new.bin already exists", Assert.Throws<Exception>(() => new FatxFileStream(device, Root + @"\new.bin", FileMode.CreateNew)).Message);
                using (FatxFileStream stream = new FatxFileStream(device, Root + @"\new.bin", FileMode.Create))
                {
                    Assert.Equal(0L, stream.Length);
                    stream.Write(Pattern(5, 6), 0, 5);
                }
                using (FatxFileStream stream = new FatxFileStream(device, Root + @"\other.bin", FileMode.OpenOrCreate))
                {
                    stream.Write(Pattern(3, 7), 0, 3);
                }
                using (FatxFileStream stream = new FatxFileStream(device, Root + @"\other.bin", FileMode.OpenOrCreate))
                {
                    Assert.Equal(3L, stream.Length);
                    Assert.Equal(2L, stream.Seek(-1, SeekOrigin.End));
                    Assert.Equal(2L, stream.Position);
                    Assert.Equal(1L, stream.Seek(-1, SeekOrigin.Current));
                }
                Assert.Contains("not supported in this constructor", Assert.Throws<Exception>(() => new FatxFileStream(device, old, FileMode.Create)).Message);
            }
            using (FatxDevice device = Open(path))
            {
                Func<string, byte[]> read = name =>
                {
                    using (FatxFileStream stream = new FatxFileStream(device, Root + @"\" + name, FileMode.Open, FileAccess.Read))
                    {
                        MemoryStream copy = new MemoryStream();
                        stream.CopyTo(copy);
                        return copy.ToArray();
                    }
                };
                Assert.Equal(Pattern(17000, 3), read("old.bin"));
                Assert.Equal(Pattern(5, 6), read("new.bin"));
                Assert.Equal(Pattern(3, 7), read("other.bin"));
            }
        }
    }

    [Fact]
    public void RenamesMovesAndUpdatesItems()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image =>
            {
                FatxImage.Dir a = image.AddDirectory(image.Root, "A");
                image.AddDirectory(image.Root, "B");
                image.AddFile(a, "one.txt", Pattern(50, 1));
                image.AddFile(image.Root, "two.txt", Pattern(60, 2));
            });
            using (FatxDevice device = Open(path))
            {
                device.RenameItem(Root + @"\A\one.txt", "first.txt");
                Assert.Equal(@"Content Partition:\A\first.txt", device.GetFileFromLocation(Root + @"\A\first.txt").FullPath);
                Assert.Contains("is not a valid FATX name", Assert.Throws<Exception>(() => device.RenameItem(Root + @"\A\first.txt", "a|b")).Message);
                device.MoveItem(Root + @"\A\first.txt", Root + @"\B\first.txt");
                device.MoveItem(device.GetItemFromLocation(Root + @"\two.txt"), device.GetDirectoryFromLocation(Root + @"\A"));
                device.MoveItem(Root + @"\B", Root + @"\A\B");
                FatxItem moved = device.GetFileFromLocation(Root + @"\A\B\first.txt");
                Assert.Equal(@"Content Partition:\A\B\first.txt", moved.FullPath);
                device.MoveItem(moved, null);
                Assert.Null(device.GetItemFromLocation(Root + @"\A\B\first.txt"));
                FatxItem two = device.GetFileFromLocation(Root + @"\A\two.txt");
                two.LastWriteTime = new DateTime(2020, 2, 3, 4, 5, 6);
                device.UpdateItem(two);
                Assert.Contains("cannot be moved", Assert.Throws<Exception>(() => device.MoveItem((FatxItem)null, null)).Message);
            }
            using (FatxDevice device = Open(path))
            {
                FatxItem root = device.Partitions[0].RootDirectory;
                Assert.Equal(new[] { "A", "first.txt" }, device.GetItemsFromParent(root).Select(i => i.Name));
                Assert.Equal(new[] { "two.txt", "B" }, device.GetItemsFromLocation(Root + @"\A").Select(i => i.Name).OrderByDescending(n => n));
                Assert.Empty(device.GetItemsFromLocation(Root + @"\A\B"));
                byte[] data = new byte[50];
                device.ReadFileBytes(Root + @"\first.txt", 0, ref data, 0, 50);
                Assert.Equal(Pattern(50, 1), data);
                Assert.Equal(new DateTime(2020, 2, 3, 4, 5, 6), device.GetFileFromLocation(Root + @"\A\two.txt").LastWriteTime);
            }
            byte[] bytes = File.ReadAllBytes(path);
            using (FatxDevice device = Open(path)) device.UpdateItem(device.Partitions[0].RootDirectory);
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void DeletesGiveTheirClustersBackAndLeaveDeletedEntries()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image =>
            {
                FatxImage.Dir a = image.AddDirectory(image.Root, "A");
                FatxImage.Dir b = image.AddDirectory(a, "B");
                image.AddFile(b, "deep.bin", Pattern(40000, 1));
                image.AddFile(a, "flat.bin", Pattern(20000, 2));
                image.AddFile(image.Root, "lone.bin", Pattern(100, 3));
            });
            using (FatxDevice device = Open(path))
            {
                FatxPartition partition = device.Partitions[0];
                uint free = partition.FreeClusterCount;
                long count = 0;
                Assert.Equal(60000L, device.CalculateFolderSize(device.GetDirectoryFromLocation(Root + @"\A"), ref count));
                Assert.Equal(3L, count);
                device.DeleteItem(Root + @"\lone.bin");
                Assert.Equal(free + 1, partition.FreeClusterCount);
                Assert.Contains("still has children", Assert.Throws<Exception>(() => device.DeleteItem(Root + @"\A")).Message);
                device.DeleteFolderRecursive(Root + @"\A");
                Assert.Equal(free + 8, partition.FreeClusterCount);
                Assert.Empty(device.GetItemsFromParent(partition.RootDirectory));
                Assert.Equal(new[] { "A", "lone.bin" }, device.GetItemsFromParent(partition.RootDirectory, true).Select(i => i.Name));
            }
            using (FatxDevice device = Open(path))
            {
                FatxPartition partition = device.Partitions[0];
                Assert.Equal(partition.ClusterCount - 1, partition.FreeClusterCount);
                Assert.Empty(device.GetItemsFromParent(partition.RootDirectory));
                Assert.True(device.GetItemsFromParent(partition.RootDirectory, true).All(i => i.IsDeleted));
                FatxItem a = device.GetItemsFromParent(partition.RootDirectory, true)[0];
                Assert.Equal(new[] { "B", "flat.bin" }, device.GetItemsFromParent(a, true).Select(i => i.Name));
            }
        }
    }
}
