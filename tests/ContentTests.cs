using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Core;
using Fatx;
using Xunit;

public class ContentTests
{
    private static Packages SavedGame()
    {
        Packages package = new Packages { Folder = "data" };
        package.Files.Add(new KeyValuePair<string, byte[]>("first.txt", Encoding.ASCII.GetBytes("first file")));
        package.Files.Add(new KeyValuePair<string, byte[]>("second.bin", new byte[] { 1, 2, 3 }));
        package.Files.Add(new KeyValuePair<string, byte[]>("third.cfg", Encoding.ASCII.GetBytes("x=1")));
        return package;
    }

    [Fact]
    public void AnStfsPackageGivesItsHeaderMetadataAndFiles()
    {
        using (TempFolder folder = new TempFolder())
        {
            byte[] bytes = SavedGame().Build();
            string path = folder.Write("save", bytes);
            using (ContentDevice device = new ContentDevice(path))
            {
                device.Read();
                XContentPackage package = device.Package;
                Assert.Equal(XContentPackage.XContentSignatureTypes.CON, package.SignatureType);
                Assert.Equal(0x971Au, package.SizeOfHeaders);
                XContentMetadata metadata = package.Metadata;
                Assert.Equal(XContentMetadata.XContentTypes.Saved_Game, metadata.ContentType);
                Assert.Equal(XContentMetadata.XContentFileSystems.STFS, metadata.FileSystem);
                Assert.Equal("Save Name", metadata.DisplayNames.English);
                Assert.Equal("Nom", metadata.DisplayNames[StringTableList.LanguageCode.Japanese]);
                Assert.Equal("Extra Name", metadata.DisplayNames[StringTableList.LanguageCode.Russian]);
                Assert.Equal("A saved game", metadata.Descriptions.English);
                Assert.Equal("Extra Description", metadata.Descriptions[9]);
                Assert.Equal("Publisher Co", metadata.Publisher);
                Assert.Equal("Title Name", metadata.TitleName);
                Assert.Equal("Save Name", metadata.ToString());
                Assert.Equal(0xE000012345678901UL, metadata.Creator);
                Assert.Equal(0x0009000001234567UL, metadata.OnlineCreator);
                Assert.Equal(0x4D5307E6u, metadata.ExecutionID.TitleId);
                Assert.Equal(0x11223344u, metadata.ExecutionID.MediaId);
                Assert.Equal(0x55667788u, metadata.ExecutionID.SaveGameId);
                Assert.Equal("Season 3, Episode 9", metadata.MediaData.ToString());
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, metadata.Thumbnail);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, metadata.TitleThumbnail);
                Assert.Equal("Deep Link Supported, Kinect Enabled", metadata.FlagNames);
                Assert.Equal(XContentMetadata.XContentInstallerTypes.None, metadata.InstallerType);
                Assert.True(metadata.STFSVolumeDescriptor.Features.IsReadOnly);
                Assert.Equal("STFS", device.ToString());

                List<FileSystemItem> items = device.GetRootItems();
                Assert.Equal(new[] { "data", "first.txt", "second.bin", "third.cfg" }, items.Select(i => i.Name));
                Assert.Equal(FileSystemItem.ItemKind.Folder, items[0].Attribute);
                Assert.Equal(FileSystemItem.ItemKind.File, items[2].Attribute);
                Assert.Equal(3u, items[2].Bounds.Size);
                Assert.Equal(new DateTime(2013, 5, 17, 14, 36, 20), items[3].LastWriteTime);
                Assert.Equal("first file", Encoding.ASCII.GetString(device.ReadFileBytes("FIRST.TXT")));
                Assert.Equal(new byte[] { 1, 2, 3 }, device.ReadFileBytes("second.bin"));
                Assert.Equal("x=1", Encoding.ASCII.GetString(device.ReadFileBytes("third.cfg")));
                Assert.Contains("is not a file", Assert.Throws<Exception>(() => device.ReadFileBytes("data")).Message);
                Assert.Contains("missing not found", Assert.Throws<Exception>(() => device.ReadFileBytes("missing")).Message);
                Assert.Contains("already been read", Assert.Throws<Exception>(() => device.Read()).Message);

                metadata.TitleName = "Renamed Title";
                metadata.DisplayNames.English = "New Name";
                metadata.Thumbnail = new byte[] { 9, 8, 7 };
                device.Write();
            }
            using (ContentDevice device = new ContentDevice(new MemoryStream(File.ReadAllBytes(path))))
            {
                device.Read();
                Assert.Equal("Renamed Title", device.Package.Metadata.TitleName);
                Assert.Equal("New Name", device.Package.Metadata.DisplayNames.English);
                Assert.Equal("Extra Name", device.Package.Metadata.DisplayNames[9]);
                Assert.Equal(new byte[] { 9, 8, 7 }, device.Package.Metadata.Thumbnail);
                Assert.Equal(0x4D5307E6u, device.Package.Metadata.ExecutionID.TitleId);
                Assert.Equal(4, device.GetRootItems().Count);
            }
            // A deleted entry (length 0) whose leftover name ends in dots is listed without them.
            int third = Encoding.ASCII.GetString(bytes).IndexOf("third.cfg", StringComparison.Ordinal);
            Encoding.ASCII.GetBytes("third..\0\0").CopyTo(bytes, third);
            bytes[third + 0x28] = 0x40;
            using (ContentDevice device = new ContentDevice(new MemoryStream(bytes)))
            {
                device.Read();
                FileSystemItem deleted = device.GetRootItems()[3];
                Assert.True(deleted.IsDeleted);
                Assert.Equal("third", deleted.Name);
            }
        }
    }

    [Fact]
    public void LiveAndPirsPackagesWithVersionOneAvatarAndInstallerData()
    {
        Packages avatar = new Packages { Magic = "LIVE", MetadataVersion = 1, ContentType = 0x9000, BlockSeparation = 0, Flags = 0 };
        avatar.Files.Add(new KeyValuePair<string, byte[]>("asset.bin", new byte[] { 42 }));
        using (ContentDevice device = new ContentDevice(new MemoryStream(avatar.Build())))
        {
            device.Read();
            XContentMetadata metadata = device.Package.Metadata;
            Assert.Equal(XContentPackage.XContentSignatureTypes.LIVE, device.Package.SignatureType);
            Assert.Equal(XContentMetadata.XContentTypes.Avatar_Item, metadata.ContentType);
            Assert.Equal(0x65u, metadata.AvatarAssetData.Subcategory);
            Assert.Equal(new Guid(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()), metadata.AvatarAssetData.AssetId);
            Assert.Null(metadata.MediaData);
            Assert.Equal("", metadata.DisplayNames[9]);
            Assert.Equal("(No Flags)", metadata.FlagNames);
            Assert.False(metadata.STFSVolumeDescriptor.Features.IsReadOnly);
            Assert.Equal(new byte[] { 42 }, device.ReadFileBytes("asset.bin"));
        }
        Packages update = new Packages { Magic = "PIRS", InstallerType = 0x54555044 };
        using (ContentDevice device = new ContentDevice(new MemoryStream(update.Build())))
        {
            device.Read();
            Assert.Equal(XContentMetadata.XContentInstallerTypes.Title_Update, device.Package.Metadata.InstallerType);
            Assert.Equal(0x20000001u, device.Package.Metadata.InstallerUpdateData.BaseVersion);
            Assert.Equal(0x20000002u, device.Package.Metadata.InstallerUpdateData.Version);
            Assert.Empty(device.GetRootItems());
        }
        Packages progress = new Packages { Magic = "PIRS", InstallerType = 0x50245443 };
        using (ContentDevice device = new ContentDevice(new MemoryStream(progress.Build())))
        {
            device.Read();
            InstallerProgressCache cache = device.Package.Metadata.InstallerProgressCacheData;
            Assert.Equal(0x20000001u, cache.ResumeState);
            Assert.Equal(0x20000002u, cache.CurrentFileIndex);
            Assert.Equal(0x3000L, cache.CurrentFileOffset);
        }
        Packages unknown = new Packages { Magic = "PIRS", InstallerType = 0x12345678 };
        Assert.Contains("Unrecognized installer type: 0x12345678", Assert.Throws<Exception>(() => new ContentDevice(new MemoryStream(unknown.Build())).Read()).Message);
    }

    [Fact]
    public void SvodPackagesCheckTheirDataFiles()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = folder.Write("game", new Packages { FileSystem = 1, DataFileCount = 2, DataFilesSize = 170459136 + 0x1000 }.Build());
            string data = Path.Combine(folder.Path, "game.data");
            Directory.CreateDirectory(data);
            Devices.Image(Path.Combine(data, "Data0000"), 170459136, stream => { });
            File.WriteAllBytes(Path.Combine(data, "Data0001"), new byte[0x1000]);
            using (ContentDevice device = new ContentDevice(path, new DirectoryInfo(data)))
            {
                device.Read();
                Assert.Equal(XContentMetadata.XContentFileSystems.SVOD, device.Package.Metadata.FileSystem);
                Assert.Equal(2, device.Package.Metadata.DataFileCount);
                Assert.Contains("Invalid operation for SVOD volumes", Assert.Throws<Exception>(() => device.GetRootItems()).Message);
            }
            Assert.Contains("does not utilize the required file system", Assert.Throws<Exception>(() => new ContentDevice(new MemoryStream(SavedGame().Build()), new List<DiskStreamBase> { new DiskStreamBase(new byte[0x1000], EndianTypes.BigEndian) })).Message);
            Assert.Contains("does not utilize the required file system", Assert.Throws<Exception>(() => new ContentDevice(path)).Message);

            Func<Exception> read = () =>
            {
                List<DiskStreamBase> streams = Directory.GetFiles(data).OrderBy(f => f).Select(f => new DiskStreamBase(f, EndianTypes.BigEndian, FileMode.Open, FileAccess.Read, FileShare.Read)).ToList();
                try
                {
                    return Assert.Throws<Exception>(() => new ContentDevice(new MemoryStream(File.ReadAllBytes(path)), streams).Read());
                }
                finally
                {
                    streams.ForEach(f => f.Dispose());
                }
            };
            Devices.Image(Path.Combine(data, "Data0001"), 170459136, stream => { });
            File.WriteAllBytes(Path.Combine(data, "Data0002"), new byte[0x1000]);
            Assert.Contains("Too many data files", read().Message);
            File.Delete(Path.Combine(data, "Data0002"));
            File.Delete(Path.Combine(data, "Data0001"));
            Assert.Contains("Not enough data files", read().Message);
            File.WriteAllBytes(Path.Combine(data, "Data0001"), new byte[0x1000]);
            using (FileStream first = new FileStream(Path.Combine(data, "Data0000"), FileMode.Open)) first.SetLength(0x1000);
            Assert.Contains("Data0000 is an invalid size", read().Message);
        }
    }

    [Fact]
    public void PeeksAndSettersCheckWhatTheyAreGiven()
    {
        byte[] bytes = SavedGame().Build();
        Assert.Equal(XContentPackage.XContentSignatureTypes.CON, ContentDevice.PeekMagic(new MemoryStream(bytes)));
        Assert.Equal(XContentMetadata.XContentFileSystems.STFS, ContentDevice.PeekFileSystem(new MemoryStream(bytes)));
        Assert.Contains("too small", Assert.Throws<Exception>(() => ContentDevice.PeekFileSystem(new MemoryStream(new byte[940]))).Message);
        Assert.Contains("too small", Assert.Throws<Exception>(() => ContentDevice.PeekMagic(new MemoryStream(new byte[3]))).Message);
        using (ContentDevice device = new ContentDevice(new MemoryStream(bytes)))
        {
            device.Read();
            XContentMetadata metadata = device.Package.Metadata;
            Assert.Contains("Invalid content type", Assert.Throws<Exception>(() => metadata.ContentType = (XContentMetadata.XContentTypes)5).Message);
            metadata.ContentType = XContentMetadata.XContentTypes.Game_Demo;
            Assert.Contains("5 bytes", Assert.Throws<Exception>(() => metadata.ConsoleId = new byte[4]).Message);
            Assert.Contains("offline XUID", Assert.Throws<Exception>(() => metadata.Creator = 0x0009000001234567).Message);
            Assert.Contains("online XUID", Assert.Throws<Exception>(() => metadata.OnlineCreator = 0xFE00000000000001).Message);
            Assert.Contains("20 bytes", Assert.Throws<Exception>(() => metadata.DeviceId = new byte[19]).Message);
            Assert.Contains("64 characters", Assert.Throws<Exception>(() => metadata.Publisher = new string('p', 65)).Message);
            Assert.Contains("64 characters", Assert.Throws<Exception>(() => metadata.TitleName = new string('t', 65)).Message);
            Assert.Contains("15.25 KB", Assert.Throws<Exception>(() => metadata.Thumbnail = new byte[0x3D01]).Message);
            Assert.Contains("15.25 KB", Assert.Throws<Exception>(() => metadata.TitleThumbnail = new byte[0x3D01]).Message);
            metadata.Thumbnail = new byte[0x3D00];
            Assert.Contains("128 characters", Assert.Throws<Exception>(() => metadata.DisplayNames.German = new string('g', 129)).Message);
            Assert.Contains("XContentStringTableList[11]", Assert.Throws<Exception>(() => metadata.Descriptions[StringTableList.LanguageCode.ReservedLanguage1] = new string('r', 129)).Message);
            Assert.Contains("16 bytes", Assert.Throws<Exception>(() => metadata.MediaData.SeriesId = new byte[15]).Message);
            Assert.Contains("16 bytes", Assert.Throws<Exception>(() => metadata.MediaData.SeasonId = new byte[17]).Message);
            metadata.MediaData.Episode = 300;
            Assert.Equal(44, metadata.MediaData.Episode);
        }
    }
}
