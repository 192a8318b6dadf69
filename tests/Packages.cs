using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Writes content packages in the public layout: the CON certificate or the LIVE/PIRS signature,
/// license entries, header hash and size, metadata from 0x344 (version 1 or 2, optional
/// installer data), and for STFS a root directory in data block 0 followed by one block per file.
/// </summary>
public sealed class Packages
{
    public string Magic = "CON ";
    public int MetadataVersion = 2;
    public uint ContentType = 1;
    public uint FileSystem = 0;
    public int DataFileCount;
    public long DataFilesSize;
    public byte BlockSeparation = 1;
    public uint InstallerType;
    public byte Flags = 0x14;
    public List<KeyValuePair<string, byte[]>> Files = new List<KeyValuePair<string, byte[]>>();
    public string Folder;

    public static uint FatTime = (33u << 25) | (5u << 21) | (17u << 16) | (14u << 11) | (36u << 5) | 10u;

    private static byte[] BigEndian(ulong value, int size)
    {
        return BitConverter.GetBytes(value).Take(size).Reverse().ToArray();
    }

    private static byte[] Text(string text, int chars)
    {
        byte[] field = new byte[chars * 2];
        Encoding.BigEndianUnicode.GetBytes(text).CopyTo(field, 0);
        return field;
    }

    public uint HeaderSize
    {
        get { return InstallerType != 0 ? 0xAD0Eu : 0x971Au; }
    }

    public byte[] Build()
    {
        uint dataStart = (HeaderSize + 0xFFF) & 0xFFFFF000;
        int shift = (BlockSeparation & 1) != 0 ? 0 : 1;
        byte[] package = new byte[dataStart + (Files.Count + 1 + (1 << shift)) * 0x1000];
        MemoryStream stream = new MemoryStream(package);
        Action<long, byte[]> put = (position, data) => { stream.Position = position; stream.Write(data, 0, data.Length); };

        put(0, Encoding.ASCII.GetBytes(Magic));
        if (Magic == "CON ")
        {
            put(4, BigEndian(0x1CE, 2));
            put(6, new byte[] { 0x09, 0x12, 0xBA, 0x26, 0xE3 });
            put(0xB, Encoding.ASCII.GetBytes("X803395-001"));
            put(0x1F, new byte[] { 2 });
            put(0x20, Encoding.ASCII.GetBytes("09-18-06"));
        }
        else
        {
            put(4, Enumerable.Repeat((byte)0xA5, 0x100).ToArray());
        }
        put(0x22C, BigEndian(ulong.MaxValue, 8));
        put(0x340, BigEndian(HeaderSize, 4));

        put(0x344, BigEndian(ContentType, 4));
        put(0x348, BigEndian((ulong)MetadataVersion, 4));
        put(0x34C, BigEndian(0x8000, 8));
        put(0x354, BigEndian(0x11223344, 4).Concat(BigEndian(0x2000, 4)).Concat(BigEndian(0x1000, 4)).Concat(BigEndian(0x4D5307E6, 4)).Concat(new byte[] { 2, 1, 1, 1 }).Concat(BigEndian(0x55667788, 4)).ToArray());
        put(0x36C, new byte[] { 1, 2, 3, 4, 5 });
        put(0x371, BigEndian(0xE000012345678901, 8));
        put(0x379, new byte[] { 0x24, 0, BlockSeparation, 1, 0, 0, 0, 0 });
        put(0x395, BigEndian((ulong)(Files.Count + 1), 4));
        put(0x39D, BigEndian((ulong)DataFileCount, 4));
        put(0x3A1, BigEndian((ulong)DataFilesSize, 8));
        put(0x3A9, BigEndian(FileSystem, 4));
        put(0x3AD, BigEndian(0x0009000001234567, 8));
        put(0x3B5, BigEndian(7, 4));
        if (ContentType == 0x9000)
        {
            put(0x3D9, BigEndian(0x65, 4).Concat(BigEndian(1, 4)).Concat(Enumerable.Range(1, 16).Select(i => (byte)i)).Concat(new byte[] { 3 }).ToArray());
        }
        else
        {
            put(0x3D9, Enumerable.Repeat((byte)0x11, 16).Concat(Enumerable.Repeat((byte)0x22, 16)).Concat(new byte[] { 0, 3, 0, 9 }).ToArray());
        }
        put(0x3FD, Enumerable.Repeat((byte)0xDD, 0x14).ToArray());
        put(0x411, Text("Save Name", 0x80));
        put(0x511, Text("Nom", 0x80));
        put(0xD11, Text("A saved game", 0x80));
        put(0x1611, Text("Publisher Co", 0x40));
        put(0x1691, Text("Title Name", 0x40));
        put(0x1711, new byte[] { Flags });
        put(0x1712, BigEndian(4, 4).Concat(BigEndian(2, 4)).ToArray());
        put(0x171A, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        int thumbnail = MetadataVersion >= 2 ? 0x3D00 : 0x4000;
        if (MetadataVersion >= 2) put(0x171A + 0x3D00, Text("Extra Name", 0x80));
        put(0x571A, new byte[] { 0xFF, 0xD8 });
        if (MetadataVersion >= 2) put(0x571A + 0x3D00, Text("Extra Description", 0x80));
        if (InstallerType != 0)
        {
            put(0x971A, BigEndian(InstallerType, 4).Concat(BigEndian(0x20000001, 4)).Concat(BigEndian(0x20000002, 4)).Concat(BigEndian(0x3000, 8)).ToArray());
        }
        using (SHA1 sha = SHA1.Create()) put(0x32C, sha.ComputeHash(package, 0x344, (int)HeaderSize - 0x344));

        Func<uint, long> block = number => dataStart + (((number + 170) / 170 << shift) + number) * 0x1000L;
        int slot = 0;
        Action<string, byte, uint, uint, uint> entry = (name, flags, first, blocks, size) =>
        {
            byte[] e = new byte[0x40];
            Encoding.ASCII.GetBytes(name).CopyTo(e, 0);
            e[0x28] = (byte)(name.Length | flags);
            BitConverter.GetBytes(blocks).Take(3).ToArray().CopyTo(e, 0x29);
            BitConverter.GetBytes(blocks).Take(3).ToArray().CopyTo(e, 0x2C);
            BitConverter.GetBytes(first).Take(3).ToArray().CopyTo(e, 0x2F);
            BigEndian(0xFFFF, 2).CopyTo(e, 0x32);
            BigEndian(size, 4).CopyTo(e, 0x34);
            BigEndian(FatTime, 4).CopyTo(e, 0x38);
            BigEndian(FatTime, 4).CopyTo(e, 0x3C);
            put(block(0) + 0x40 * slot++, e);
        };
        if (Folder != null) entry(Folder, 0x80, 0, 0, 0);
        for (int i = 0; i < Files.Count; i++)
        {
            entry(Files[i].Key, 0x40, (uint)(i + 1), 1, (uint)Files[i].Value.Length);
            put(block((uint)(i + 1)), Files[i].Value);
        }
        return package;
    }
}
