using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Lays out one FATX partition in the public on-disk format: a 4 KB header (XTAF, serial,
/// sectors per cluster, root cluster 1, one FAT copy), then the big-endian table (entry 0
/// reserved, 2-byte entries under 65520 clusters unless FATX32 is forced, rounded up to 4 KB),
/// then the clusters, numbered from 1. Directory clusters hold 64-byte entries; free space in
/// them is 0xFF.
/// </summary>
public sealed class FatxImage
{
    public readonly Stream Stream;
    public readonly int ClusterSize;
    public readonly bool Fat32;
    public readonly long TableOffset;
    public readonly long FileArea;
    public readonly uint ClusterCount;
    public readonly Dir Root;
    private uint nextCluster = 2;

    public FatxImage(Stream stream, long offset, long size, uint sectorsPerCluster = 32, bool forceFat32 = false)
    {
        Stream = stream;
        ClusterSize = (int)sectorsPerCluster * 512;
        int shift = 0;
        while ((1 << shift) < ClusterSize) shift++;
        long entries = (size >> shift) + 1;
        Fat32 = forceFat32 || entries >= 65520;
        long tableSize = (entries * (Fat32 ? 4 : 2) + 4095) / 4096 * 4096;
        TableOffset = offset + 4096;
        FileArea = TableOffset + tableSize;
        ClusterCount = (uint)((size - 4096 - tableSize) >> shift);
        byte[] header = new byte[4096];
        Encoding.ASCII.GetBytes("XTAF").CopyTo(header, 0);
        BigEndian(0x1234ABCD).CopyTo(header, 4);
        BigEndian(sectorsPerCluster).CopyTo(header, 8);
        BigEndian(1).CopyTo(header, 12);
        header[17] = 1;
        Write(offset, header);
        Write(TableOffset, new byte[tableSize]);
        SetEntry(0, Fat32 ? 0xFFFFFFF8 : 0xFFF8);
        Root = NewDirectory(new uint[] { 1 });
    }

    public uint End
    {
        get { return Fat32 ? 0xFFFFFFFF : 0xFFFF; }
    }

    public static byte[] BigEndian(uint value)
    {
        return BitConverter.GetBytes(value).Reverse().ToArray();
    }

    public void Write(long position, byte[] data)
    {
        Stream.Position = position;
        Stream.Write(data, 0, data.Length);
    }

    public void SetEntry(uint cluster, uint value)
    {
        byte[] entry = BigEndian(value);
        Write(TableOffset + cluster * (Fat32 ? 4L : 2L), Fat32 ? entry : entry.Skip(2).ToArray());
    }

    /// <summary>
    /// The next count clusters after those already taken; skip leaves clusters free before them.
    /// </summary>
    public uint[] Take(int count, int skip = 0)
    {
        nextCluster += (uint)skip;
        uint[] clusters = Enumerable.Range((int)nextCluster, count).Select(c => (uint)c).ToArray();
        nextCluster += (uint)count;
        return clusters;
    }

    public void Chain(uint[] clusters)
    {
        for (int i = 0; i < clusters.Length; i++)
        {
            SetEntry(clusters[i], i + 1 < clusters.Length ? clusters[i + 1] : End);
        }
    }

    private Dir NewDirectory(uint[] clusters)
    {
        Chain(clusters);
        foreach (uint cluster in clusters)
        {
            Write(FileArea + (cluster - 1L) * ClusterSize, Enumerable.Repeat((byte)0xFF, ClusterSize).ToArray());
        }
        return new Dir(this, clusters);
    }

    public Dir AddDirectory(Dir parent, string name, int clusters = 1)
    {
        Dir directory = NewDirectory(Take(clusters));
        parent.AddEntry(name, 0x10, directory.Clusters[0], 0);
        return directory;
    }

    /// <summary>
    /// Writes the file's data into its clusters, by default the next free ones in a row.
    /// </summary>
    public uint[] AddFile(Dir parent, string name, byte[] data, uint[] clusters = null, bool deleted = false)
    {
        clusters = clusters ?? Take((data.Length + ClusterSize - 1) / ClusterSize);
        if (!deleted) Chain(clusters);
        for (int i = 0; i < clusters.Length; i++)
        {
            Write(FileArea + (clusters[i] - 1L) * ClusterSize, data.Skip(i * ClusterSize).Take(ClusterSize).ToArray());
        }
        parent.AddEntry(name, 0, clusters.Length == 0 ? 0 : clusters[0], (uint)data.Length, deleted);
        return clusters;
    }

    public sealed class Dir
    {
        public readonly FatxImage Image;
        public readonly uint[] Clusters;
        public int Slots;

        public Dir(FatxImage image, uint[] clusters)
        {
            Image = image;
            Clusters = clusters;
        }

        public void AddEntry(string name, byte attribute, uint firstCluster, uint size, bool deleted = false)
        {
            byte[] entry = Enumerable.Repeat((byte)0xFF, 64).ToArray();
            entry[0] = deleted ? (byte)0xE5 : (byte)name.Length;
            entry[1] = attribute;
            Encoding.ASCII.GetBytes(name).CopyTo(entry, 2);
            BigEndian(firstCluster).CopyTo(entry, 44);
            BigEndian(size).CopyTo(entry, 48);
            uint time = (uint)((33 << 25) | (5 << 21) | (17 << 16) | (14 << 11) | (36 << 5) | 10);
            for (int i = 52; i < 64; i += 4) BigEndian(time).CopyTo(entry, i);
            int perCluster = Image.ClusterSize / 64;
            Image.Write(Image.FileArea + (Clusters[Slots / perCluster] - 1L) * Image.ClusterSize + 64 * (Slots % perCluster), entry);
            Slots++;
        }
    }
}
