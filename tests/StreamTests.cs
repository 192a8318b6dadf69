using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Core;
using Xunit;
using static Devices;

public class StreamTests
{
    [Fact]
    public void MultiFileStreamReadsAndWritesAcrossFileBoundaries()
    {
        using (TempFolder folder = new TempFolder())
        {
            byte[] whole = Pattern(1024, 1).Concat(Pattern(2048, 2)).Concat(Pattern(512, 3)).ToArray();
            List<string> files = new List<string> { folder.Write("a", whole.Take(1024).ToArray()), folder.Write("b", whole.Skip(1024).Take(2048).ToArray()), folder.Write("c", whole.Skip(3072).ToArray()) };
            using (MultiFileStream stream = new MultiFileStream(files, EndianTypes.BigEndian))
            {
                Assert.Equal(3584L, stream.Length);
                stream.Position = 512;
                Assert.Equal(whole.Skip(512).Take(1024).ToArray(), stream.Reader.ReadBytes(1024));
                Assert.Equal(1536L, stream.Position);
                stream.SetPosition(2560);
                Assert.Equal(whole.Skip(2560).Take(1024).ToArray(), stream.Reader.ReadBytes(1024));

                byte[] replacement = Pattern(1024, 9);
                stream.Seek(2560);
                stream.Writer.Write(replacement);
                Array.Copy(replacement, 0, whole, 2560, 1024);
                Assert.Equal(3584L, stream.GetPosition());

                stream.Seek(0);
                stream.Writer.Write(0x01020304u);
                stream.Writer.Write((ushort)0xA0B0);
                stream.Seek(0);
                Assert.Equal(0x01020304u, stream.Reader.ReadUInt32());
                Assert.Equal((ushort)0xA0B0, stream.Reader.ReadUInt16());
                new byte[] { 1, 2, 3, 4, 0xA0, 0xB0 }.CopyTo(whole, 0);
                stream.Seek(0);
                Assert.Equal(whole.Take(3072).ToArray(), stream.Reader.ReadBytes(3072));
                Assert.Equal(whole[3072], stream.Reader.ReadByte());
                stream.Seek(1024);
                stream.Seek(512, SeekOrigin.Current);
                Assert.Equal(1536L, stream.Position);
                Assert.Equal(whole.Skip(1536).Take(4).ToArray(), stream.Reader.ReadBytes(4));
                stream.Seek(-1024, SeekOrigin.End);
                Assert.Equal(2560L, stream.Position);
                Assert.Equal(whole.Skip(2560).Take(4).ToArray(), stream.Reader.ReadBytes(4));

                Assert.Contains("sector aligned", Assert.Throws<Exception>(() => stream.Seek(100)).Message);
                Assert.Contains("greater than or equal to 0", Assert.Throws<Exception>(() => stream.Seek(-512)).Message);
            }
            Assert.Equal(whole, files.SelectMany(File.ReadAllBytes).ToArray());
        }
    }

    [Fact]
    public void RawDiskStreamOpensThePhysicalDriveImageItsSettingNames()
    {
        using (TempFolder folder = new TempFolder())
        {
            string image = folder.Write("drive0.img", Pattern(0x10000, 5));
            Environment.SetEnvironmentVariable(DeviceInterop.PhysicalDriveImagesVariable, image);
            byte[] sector = Pattern(512, 11);
            using (RawDiskStream disk = new RawDiskStream(@"\\.\PHYSICALDRIVE0", EndianTypes.BigEndian))
            {
                Assert.Equal(0x10000L, disk.GetLength());
                disk.SetPosition(0x400);
                Assert.Equal(Pattern(0x10000, 5).Skip(0x400).Take(4).ToArray(), disk.Reader.ReadBytes(4));
                disk.SetPosition(0x200);
                disk.Writer.Write(sector);
                disk.Stream.Flush();
                disk.SetPosition(0x200);
                Assert.Equal(sector, disk.Reader.ReadBytes(512));
                Assert.Contains("sector aligned", Assert.Throws<Exception>(() => disk.SetPosition(100)).Message);
            }
            Assert.Equal(sector, File.ReadAllBytes(image).Skip(0x200).Take(512).ToArray());
            Assert.Contains("Invalid handle", Assert.Throws<Exception>(() => new RawDiskStream(@"\\.\PHYSICALDRIVE1", EndianTypes.BigEndian)).Message);
        }
    }
}
