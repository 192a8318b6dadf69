using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Lays out whole devices in their real on-disk layout, as sparse image files: a partition
/// file, a memory unit, an internal memory unit, a retail HDD, an XDK HDD and a USB folder.
/// </summary>
public static class Devices
{
    public const long HddContentOffset = 0x130EB0000;
    public const long MemoryUnitContentOffset = 0x7FF000;

    public static byte[] Pattern(int length, int seed)
    {
        return Enumerable.Range(0, length).Select(i => (byte)(i * 13 + seed)).ToArray();
    }

    public static Fatx.FatxDevice Open(string path)
    {
        Fatx.FatxDevice device = new Fatx.FatxDevice(Fatx.FatxUtilities.GetDeviceInfoFromFile(path));
        device.ReadDevice();
        return device;
    }

    public static void Image(string path, long length, Action<FileStream> layout)
    {
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
        {
            stream.SetLength(length);
            layout(stream);
        }
    }

    /// <summary>
    /// One Data Partition filling the file.
    /// </summary>
    public static string PartitionFile(TempFolder folder, Action<FatxImage> content, long size = 0x400000, uint sectorsPerCluster = 8)
    {
        string path = folder.File("partition.bin");
        Image(path, size, stream => content(new FatxImage(stream, 0, size, sectorsPerCluster)));
        return path;
    }

    /// <summary>
    /// A System Cache Partition at 0 and a Content Partition of contentSize after it.
    /// </summary>
    public static string MemoryUnit(TempFolder folder, Action<FatxImage> content, long contentSize = 0x800000)
    {
        string path = folder.File("mu.bin");
        Image(path, MemoryUnitContentOffset + contentSize, stream =>
        {
            new FatxImage(stream, 0, MemoryUnitContentOffset, 8);
            content(new FatxImage(stream, MemoryUnitContentOffset, contentSize));
        });
        return path;
    }

    /// <summary>
    /// An internal memory unit: a System Cache Partition at 0x8000000 and a Content Partition at
    /// 0x20E30000.
    /// </summary>
    public static string InternalMemoryUnit(TempFolder folder, Action<FatxImage> content, long contentSize = 0x800000)
    {
        string path = folder.File("imu.bin");
        Image(path, 0x20E30000 + contentSize, stream =>
        {
            new FatxImage(stream, 0x8000000, 8384512);
            content(new FatxImage(stream, 0x20E30000, contentSize));
        });
        return path;
    }

    /// <summary>
    /// A retail HDD: the security sector at 0x2000 and a Content Partition at 0x130EB0000; the
    /// other partitions of the layout hold no header.
    /// </summary>
    public static string Hdd(TempFolder folder, Action<FatxImage> content, long contentSize = 0x800000, bool securitySector = true)
    {
        string path = folder.File("hdd.bin");
        long length = HddContentOffset + contentSize;
        Image(path, length, stream =>
        {
            if (securitySector)
            {
                stream.Position = 0x2000;
                stream.Write(SecuritySector((uint)(length / 512)), 0, 0xE00);
            }
            content(new FatxImage(stream, HddContentOffset, contentSize));
        });
        return path;
    }

    /// <summary>
    /// The public layout of the security sector: identity, the logo's SHA-1 at 0x44, the sector
    /// count at 0x58, the signature, and the logo's size and logo from 0x200.
    /// </summary>
    public static byte[] SecuritySector(uint sectorCount)
    {
        byte[] sector = new byte[0xE00];
        Encoding.ASCII.GetBytes("SERIAL-0001").CopyTo(sector, 0);
        Encoding.ASCII.GetBytes("TEST DISK MODEL").CopyTo(sector, 0x1C);
        byte[] logo = Enumerable.Range(0, 0x100).Select(i => (byte)i).ToArray();
        using (SHA1 sha = SHA1.Create()) sha.ComputeHash(logo).CopyTo(sector, 0x44);
        FatxImage.BigEndian(sectorCount).CopyTo(sector, 0x58);
        FatxImage.BigEndian((uint)logo.Length).CopyTo(sector, 0x200);
        logo.CopyTo(sector, 0x204);
        return sector;
    }

    /// <summary>
    /// An XDK HDD: the partition table in sector 0 (magic 0x20000, build 0x5F5 revision 1, then
    /// sector offsets and sizes) naming a Content Partition at 0x1000000; the System partitions
    /// it places from offset 0 hold no header.
    /// </summary>
    public static string XdkHdd(TempFolder folder, Action<FatxImage> content, long contentSize = 0x800000)
    {
        string path = folder.File("xdk.bin");
        const long contentOffset = 0x1000000;
        Image(path, 0x20000000, stream =>
        {
            byte[] table = new byte[512];
            FatxImage.BigEndian(0x20000).CopyTo(table, 0);
            FatxImage.BigEndian(0x05F50001).CopyTo(table, 4);
            FatxImage.BigEndian((uint)(contentOffset / 512)).CopyTo(table, 8);
            FatxImage.BigEndian((uint)(contentSize / 512)).CopyTo(table, 12);
            FatxImage image = new FatxImage(stream, contentOffset, contentSize);
            image.Write(0, table);
            image.Write(0x2000, SecuritySector(0x20000000 / 512));
            content(image);
        });
        return path;
    }

    /// <summary>
    /// A USB folder: Data0000 (512 MB) holding the big-endian configuration (the file area's
    /// size), Data0001 the Content Partition's header and table, Data0002 its file area.
    /// </summary>
    public static string Usb(TempFolder folder, Action<FatxImage> content, long fileAreaSize = 0x100000)
    {
        string path = Path.Combine(folder.Path, "Xbox360");
        Directory.CreateDirectory(path);
        Image(Path.Combine(path, "Data0000"), 0x20000000, stream =>
        {
            byte[] size = BitConverter.GetBytes(fileAreaSize).Reverse().ToArray();
            stream.Write(size, 0, size.Length);
        });
        long allocationFile = ((fileAreaSize / 0x4000 * 4 + 0x1003) & 0xFFFFF000) + 0x1000;
        MemoryStream partition = new MemoryStream(new byte[allocationFile + fileAreaSize]);
        content(new FatxImage(partition, 0, allocationFile + fileAreaSize, 32, true));
        File.WriteAllBytes(Path.Combine(path, "Data0001"), partition.ToArray().Take((int)allocationFile).ToArray());
        File.WriteAllBytes(Path.Combine(path, "Data0002"), partition.ToArray().Skip((int)allocationFile).ToArray());
        return path;
    }
}
