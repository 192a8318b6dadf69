using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Fatx;
using Xunit;
using static Devices;

public class BrowseTests
{
    private const string Root = @"Content Partition:";


    /// <summary>
    /// A memory unit whose Content Partition holds Content\0000\save.dat (3 clusters), a folder
    /// Big of 70 entries over two clusters, a fragmented file, a deleted file and an empty file.
    /// </summary>
    private static FatxDevice OpenSample(TempFolder folder)
    {
        string path = Devices.MemoryUnit(folder, image =>
        {
            FatxImage.Dir content = image.AddDirectory(image.Root, "Content");
            FatxImage.Dir inner = image.AddDirectory(content, "0000");
            image.AddFile(inner, "save.dat", Pattern(40000, 1));
            FatxImage.Dir big = image.AddDirectory(image.Root, "Big", 2);
            for (int i = 0; i < 70; i++) image.AddFile(big, "f" + i, new byte[] { (byte)i });
            uint[] a = image.Take(1, 1);
            uint[] b = image.Take(2, 2);
            image.AddFile(image.Root, "frag.bin", Pattern(3 * 0x4000 - 100, 2), new[] { b[1], a[0], b[0] });
            image.AddFile(image.Root, "gone.txt", Pattern(10, 3), image.Take(1), true);
            image.AddFile(image.Root, "empty", new byte[0]);
        });
        FatxDevice device = new FatxDevice(FatxUtilities.GetDeviceInfoFromFile(path));
        device.ReadDevice();
        return device;
    }

    [Fact]
    public void ListsFindsAndChecksItemsAtEveryDepth()
    {
        using (TempFolder folder = new TempFolder())
        using (FatxDevice device = OpenSample(folder))
        {
            FatxItem root = device.GetPartitionByName("content partition").RootDirectory;
            Assert.Null(device.GetItemFromLocation(Root));
            Assert.Equal(new[] { "Content", "Big", "frag.bin", "empty" }, device.GetItemsFromParent(root).Select(i => i.Name));
            Assert.Equal(new[] { "Content", "Big", "frag.bin", "gone.txt", "empty" }, device.GetItemsFromParent(root, true).Select(i => i.Name));
            Assert.True(device.GetItemsFromParent(root, true).Single(i => i.Name == "gone.txt").IsDeleted);
            Assert.Equal(new[] { "Content", "Big" }, device.GetDirectories(root).Select(i => i.Name));
            Assert.Equal(new[] { "frag.bin", "gone.txt", "empty" }, device.GetFiles(root, true).Select(i => i.Name));
            Assert.Equal(new[] { "0000" }, device.GetDirectories(Root + @"\Content").Select(i => i.Name));
            Assert.Empty(device.GetFiles(Root + @"\Content"));

            FatxItem save = device.GetItemFromLocation(Root + @"\content\0000\SAVE.DAT");
            Assert.Equal(@"Content Partition:\Content\0000\save.dat", save.FullPath);
            Assert.Equal(40000u, save.Size);
            Assert.Equal(new DateTime(2013, 5, 17, 14, 36, 20), save.LastWriteTime);
            Assert.Same(save, device.GetFileFromLocation(Root + @"\Content\0000\save.dat"));
            Assert.Null(device.GetDirectoryFromLocation(Root + @"\Content\0000\save.dat"));
            Assert.Null(device.GetItemFromLocation(Root + @"\Content\save.dat\x"));
            FatxItem content = device.GetDirectoryFromLocation(Root + @"\Content");
            Assert.Equal("0000", device.GetDirectories(content).Single().Name);
            Assert.Same(save, device.GetFileFromParent(device.GetDirectoryFromParent(content, "0000"), "save.dat"));
            Assert.Null(device.GetItemFromLocation(Root + @"\gone.txt"));

            Assert.True(device.FileExists(Root + @"\Content\0000\save.dat"));
            Assert.False(device.FileExists(Root + @"\Content"));
            Assert.True(device.DirectoryExists(Root + @"\Content\0000"));
            Assert.True(device.ItemExists(Root + @"\Big\f69"));
            Assert.False(device.ItemExists(Root + @"\Big\f70"));

            List<FatxItem> big = device.GetItemsFromLocation(Root + @"\Big");
            Assert.Equal(70, big.Count);
            Assert.Equal(Enumerable.Range(0, 70).Select(i => "f" + i), big.Select(i => i.Name));

            Assert.True(device.IsLocationValid(Root + @"\anything", true));
            Assert.False(device.IsLocationValid(@"Other Partition:\a", false));
            Assert.False(device.IsLocationValid(Root + @"\" + new string('a', 240), true));
            Assert.Contains("is not a directory", Assert.Throws<Exception>(() => device.GetItemsFromParent(save)).Message);
        }
    }

    [Fact]
    public void ReadsFilesAtAnyPositionAlongTheirChains()
    {
        using (TempFolder folder = new TempFolder())
        using (FatxDevice device = OpenSample(folder))
        {
            byte[] expected = Pattern(3 * 0x4000 - 100, 2);
            FatxItem frag = device.GetFileFromLocation(Root + @"\frag.bin");
            Assert.Equal(3, frag.ClusterChain.Count);
            byte[] buffer = new byte[expected.Length];
            Assert.Equal(expected.Length, device.ReadFileBytes(frag, 0, ref buffer, 0, buffer.Length));
            Assert.Equal(expected, buffer);
            buffer = new byte[0x5000];
            Assert.Equal(0x5000, device.ReadFileBytes(Root + @"\frag.bin", 0x3F00, ref buffer, 0, 0x5000));
            Assert.Equal(expected.Skip(0x3F00).Take(0x5000), buffer);
            buffer = new byte[20];
            Assert.Equal(10, device.ReadFileBytes(frag, expected.Length - 10, ref buffer, 5, 15));
            Assert.Equal(expected.Skip(expected.Length - 10), buffer.Skip(5).Take(10));
            Assert.Equal(0, device.ReadFileBytes(frag, expected.Length, ref buffer, 0, 1));

            byte[] save = Pattern(40000, 1);
            using (FatxFileStream stream = new FatxFileStream(device, Root + @"\Content\0000\save.dat", FileMode.Open, FileAccess.Read))
            {
                Assert.Equal(40000L, stream.Length);
                stream.Seek(16383, SeekOrigin.Begin);
                Assert.Equal(save[16383], stream.ReadByte());
                stream.Seek(100, SeekOrigin.Current);
                byte[] part = new byte[3];
                Assert.Equal(3, stream.Read(part, 0, 3));
                Assert.Equal(save.Skip(16484).Take(3), part);
                stream.Seek(40000, SeekOrigin.Begin);
                Assert.Equal(-1, stream.ReadByte());
                MemoryStream copy = new MemoryStream();
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(copy);
                Assert.Equal(save, copy.ToArray());
            }
            using (FatxFileStream stream = new FatxFileStream(device, frag, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(expected[0], stream.ReadByte());
                Assert.Contains("being used by another process", Assert.Throws<Exception>(() => new FatxFileStream(device, frag)).Message);
            }
            using (new FatxFileStream(device, frag))
            {
            }
            Assert.Contains("It is a directory", Assert.Throws<Exception>(() => new FatxFileStream(device, Root + @"\Content")).Message);
            Assert.Contains("missing.bin not found", Assert.Throws<Exception>(() => new FatxFileStream(device, Root + @"\missing.bin")).Message);
            Assert.Contains("It is a directory", Assert.Throws<Exception>(() => device.ReadFileBytes(device.GetItemFromLocation(Root + @"\Big"), 0, ref buffer, 0, 1)).Message);
        }
    }
}
