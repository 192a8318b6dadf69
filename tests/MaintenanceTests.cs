using System;
using System.IO;
using System.Linq;
using System.Text;
using Fatx;
using Xunit;
using static Devices;

public class MaintenanceTests
{
    private static byte[] ReadRaw(string path, long position, int count)
    {
        using (FileStream file = File.OpenRead(path))
        {
            byte[] data = new byte[count];
            file.Position = position;
            file.Read(data, 0, count);
            return data;
        }
    }

    private static void WriteRaw(string path, long position, byte[] data)
    {
        using (FileStream file = File.OpenWrite(path))
        {
            file.Position = position;
            file.Write(data, 0, data.Length);
        }
    }

    [Fact]
    public void SetNameWritesNameTxtThatANewDeviceReads()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image => { });
            using (FatxDevice device = Open(path))
            {
                device.SetName("Memory Unit 0123456789ABC");
                device.SetName("Travel Unit");
                Assert.Equal("Travel Unit", device.Information.Name);
                Assert.Contains("less than or equal to 26", Assert.Throws<Exception>(() => device.SetName(new string('n', 27))).Message);
            }
            using (FatxDevice device = Open(path))
            {
                Assert.Equal("Travel Unit", device.Information.Name);
                Assert.Equal(2 + 22u, device.GetFileFromLocation(@"Content Partition:\name.txt").Size);
            }
        }
    }

    [Fact]
    public void ClearUrlCachePartitionsZerosTheCacheOfEachMediumThatHasOne()
    {
        using (TempFolder folder = new TempFolder())
        {
            byte[] marker = Enumerable.Repeat((byte)0x5A, 512).ToArray();
            string hdd = Devices.Hdd(folder, image => { });
            string imu = Devices.InternalMemoryUnit(folder, image => { });
            string usb = Devices.Usb(folder, image => { });
            foreach (Tuple<string, string, long, long> cache in new[] { Tuple.Create(hdd, hdd, 4295491584L, 134217728L), Tuple.Create(imu, imu, 201326592L, 134217728L), Tuple.Create(usb, Path.Combine(usb, "Data0000"), 201327616L, 100663296L) })
            {
                WriteRaw(cache.Item2, cache.Item3, marker);
                WriteRaw(cache.Item2, cache.Item3 + cache.Item4 - 512, marker);
                WriteRaw(cache.Item2, cache.Item3 + cache.Item4, marker);
                using (FatxDevice device = Open(cache.Item1))
                {
                    device.ClearUrlCachePartitions();
                }
                Assert.Equal(new byte[512], ReadRaw(cache.Item2, cache.Item3, 512));
                Assert.Equal(new byte[512], ReadRaw(cache.Item2, cache.Item3 + cache.Item4 - 512, 512));
                Assert.Equal(marker, ReadRaw(cache.Item2, cache.Item3 + cache.Item4, 512));
            }
            using (FatxDevice device = Open(Devices.MemoryUnit(folder, image => { })))
            {
                Assert.Contains("Invalid operation for device type", Assert.Throws<Exception>(() => device.ClearUrlCachePartitions()).Message);
            }
        }
    }

    [Fact]
    public void TheSecuritySectorIsClearedAndSetOnHddsOnly()
    {
        using (TempFolder folder = new TempFolder())
        {
            string hdd = Devices.Hdd(folder, image => { });
            byte[] original = ReadRaw(hdd, 0x2000, 0xE00);
            long length = new FileInfo(hdd).Length;
            using (FatxDevice device = Open(hdd))
            {
                SecuritySectorData sector = device.SecuritySector;
                Assert.Equal(length, sector.DriveSize);
                Assert.Same(device, sector.Device);
                device.SetSecuritySector(null);
                Assert.Null(device.SecuritySector);
                Assert.Equal(new byte[0xE00], ReadRaw(hdd, 0x2000, 0xE00));
                device.SetSecuritySector(sector);
                Assert.Equal(length, device.Information.Size);
                Assert.Equal(original, ReadRaw(hdd, 0x2000, 0xE00));
            }
            using (FatxDevice device = Open(Devices.XdkHdd(folder, image => { })))
            {
                SecuritySectorData sector = device.SecuritySector;
                device.SetSecuritySector(null);
                Assert.Equal(0x20000000L, device.Information.Size);
                device.SetSecuritySector(sector);
                Assert.Equal(new Version(2, 0, 0x5F5, 1), device.XdkVersion);
            }
            using (FatxDevice device = Open(Devices.MemoryUnit(folder, image => { })))
            {
                Assert.Contains("Invalid operation for device type", Assert.Throws<Exception>(() => device.SetSecuritySector(null)).Message);
            }
        }
    }

    [Fact]
    public void TheConfigurationIsClearedAndSetOnUsbDevicesOnly()
    {
        using (TempFolder folder = new TempFolder())
        {
            string usb = Devices.Usb(folder, image => { });
            string data = Path.Combine(usb, "Data0000");
            byte[] original = ReadRaw(data, 0, 1024);
            using (FatxDevice device = Open(usb))
            {
                ConfigurationFile configuration = device.ConfigurationData;
                Assert.Equal(0x100000L, configuration.ContentPartitionFileAreaSize);
                device.SetConfiguration(null);
                Assert.Null(device.ConfigurationData);
                Assert.Equal(new byte[1024], ReadRaw(data, 0, 1024));
                device.SetConfiguration(configuration);
                Assert.Same(configuration, device.ConfigurationData);
            }
            Assert.Equal(original, ReadRaw(data, 0, 1024));
            Assert.Equal(FatxUtilities.StorageMedium.UsbDevice, FatxUtilities.GetDeviceInfoFromFile(usb).Type);
            using (FatxDevice device = Open(Devices.MemoryUnit(folder, image => { })))
            {
                Assert.Contains("Invalid operation for device type", Assert.Throws<Exception>(() => device.SetConfiguration(null)).Message);
            }
        }
    }

    [Fact]
    public void PartitionsReadAndWriteWholeClustersAndClearTheirHeader()
    {
        using (TempFolder folder = new TempFolder())
        {
            string path = Devices.MemoryUnit(folder, image => image.AddFile(image.Root, "file", Encoding.ASCII.GetBytes("hello")));
            using (FatxDevice device = Open(path))
            {
                FatxPartition content = device.Partitions[0];
                uint cluster = device.GetFileFromLocation(@"Content Partition:\file").FirstDataCluster;
                Assert.Equal("hello", Encoding.ASCII.GetString(content.ReadCluster(cluster), 0, 5));
                byte[] data = Enumerable.Repeat((byte)7, content.ClusterSize).ToArray();
                content.WriteCluster(cluster, data);
                Assert.Equal(data, content.ReadCluster(cluster));
                Assert.Contains("must be 16 KB in length", Assert.Throws<Exception>(() => content.WriteCluster(cluster, new byte[10])).Message);
                Assert.Contains("Invalid cluster", Assert.Throws<Exception>(() => content.ReadCluster(content.ClusterCount + 1)).Message);
                content.ClearHeader();
            }
            Assert.Equal(new byte[4096], ReadRaw(path, Devices.MemoryUnitContentOffset, 4096));
            Assert.Equal(FatxUtilities.StorageMedium.PartitionFile, FatxUtilities.GetDeviceInfoFromFile(path).Type);
        }
    }
}
