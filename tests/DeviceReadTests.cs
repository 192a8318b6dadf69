using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Fatx;
using Xunit;
using static Devices;

public class DeviceReadTests
{
    private static void Nothing(FatxImage image)
    {
    }


    [Fact]
    public void GetDeviceInfoFromFileIdentifiesEachLayout()
    {
        using (TempFolder folder = new TempFolder())
        {
            FatxUtilities.DeviceInfo hdd = FatxUtilities.GetDeviceInfoFromFile(Devices.Hdd(folder, Nothing));
            Assert.Equal(FatxUtilities.StorageMedium.Hdd, hdd.Type);
            Assert.Equal(Devices.HddContentOffset + 0x800000, hdd.Size);
            FatxUtilities.DeviceInfo xdk = FatxUtilities.GetDeviceInfoFromFile(Devices.XdkHdd(folder, Nothing));
            Assert.Equal(FatxUtilities.StorageMedium.XdkHdd, xdk.Type);
            using (FatxDevice device = new FatxDevice(xdk))
            {
                Assert.Equal(new Version(2, 0, 0x5F5, 1), device.XdkVersion);
            }
            Assert.Equal(FatxUtilities.StorageMedium.InternalMemoryUnit, FatxUtilities.GetDeviceInfoFromFile(Devices.InternalMemoryUnit(folder, Nothing)).Type);
            Assert.Equal(FatxUtilities.StorageMedium.MemoryUnit, FatxUtilities.GetDeviceInfoFromFile(Devices.MemoryUnit(folder, Nothing)).Type);
            FatxUtilities.DeviceInfo partition = FatxUtilities.GetDeviceInfoFromFile(Devices.PartitionFile(folder, Nothing));
            Assert.Equal(FatxUtilities.StorageMedium.PartitionFile, partition.Type);
            Assert.Equal("partition.bin", partition.Name);
            FatxUtilities.DeviceInfo usb = FatxUtilities.GetDeviceInfoFromFile(Devices.Usb(folder, Nothing));
            Assert.Equal(FatxUtilities.StorageMedium.UsbDevice, usb.Type);
            Assert.Equal(0x20000000L + 0x2000 + 0x100000, usb.Size);
            Assert.Equal(FatxUtilities.StorageMedium.Unknown, FatxUtilities.GetDeviceInfoFromFile(folder.Write("zeros.bin", new byte[0x2400])).Type);
        }
    }

    [Fact]
    public void GetDeviceInfoFromFileRefusesMissingShortAndBrokenDevices()
    {
        using (TempFolder folder = new TempFolder())
        {
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => FatxUtilities.GetDeviceInfoFromFile(folder.File("none"))).Message);
            Assert.Contains("too small", Assert.Throws<Exception>(() => FatxUtilities.GetDeviceInfoFromFile(folder.Write("small.bin", new byte[0x23FF]))).Message);
            string usb = Devices.Usb(folder, Nothing);
            File.Move(Path.Combine(usb, "Data0002"), Path.Combine(usb, "Data0003"));
            Assert.Contains("Data0002 is missing", Assert.Throws<Exception>(() => FatxUtilities.GetDeviceInfoFromFile(usb)).Message);
            File.Move(Path.Combine(usb, "Data0003"), Path.Combine(usb, "Data0002"));
            File.WriteAllBytes(Path.Combine(usb, "Data0003"), new byte[0x4000]);
            Assert.Contains("0002 has a bad size", Assert.Throws<Exception>(() => FatxUtilities.GetDeviceInfoFromFile(usb)).Message);
            File.Delete(Path.Combine(usb, "Data0003"));
            File.WriteAllBytes(Path.Combine(usb, "Data0001"), new byte[0x3000]);
            Assert.Contains("Corrupt partition file volume", Assert.Throws<Exception>(() => FatxUtilities.GetDeviceInfoFromFile(usb)).Message);
            using (FileStream data = new FileStream(Path.Combine(usb, "Data0000"), FileMode.Open)) data.SetLength(0x1000);
            Assert.Contains("(Data0000) has a bad size", Assert.Throws<Exception>(() => FatxUtilities.GetDeviceInfoFromFile(usb)).Message);
        }
    }

    [Fact]
    public void ReadDeviceGivesTheLayoutsValidPartitionsSortedByName()
    {
        using (TempFolder folder = new TempFolder())
        {
            using (FatxDevice mu = Open(Devices.MemoryUnit(folder, image => image.AddFile(image.Root, "file", new byte[40000]))))
            {
                Assert.Equal(new[] { "Content Partition", "System Cache Partition" }, mu.Partitions.Select(p => p.FriendlyName));
                FatxPartition content = mu.Partitions[0];
                Assert.Equal(0x4000, content.ClusterSize);
                Assert.Equal(511u, content.ClusterCount);
                Assert.Equal(AllocationTable.AllocationTypes.FATX16, content.AllocationTable.Type);
                Assert.Equal(4u, content.UsedClusterCount);
                Assert.Equal(507L * 0x4000, content.FreeBytes);
                Assert.Equal(4L * 0x4000, content.UsedBytes);
                Assert.Equal(400.0 / 511, content.UsedPercent, 6);
                Assert.Equal(50700.0 / 511, content.FreePercent, 6);
                Assert.Equal("Xbox 360 MU - 16 MB", mu.ToString());
            }
            using (FatxDevice hdd = Open(Devices.Hdd(folder, Nothing)))
            {
                Assert.Equal(new[] { "Content Partition" }, hdd.Partitions.Select(p => p.FriendlyName));
            }
            using (FatxDevice usb = Open(Devices.Usb(folder, Nothing)))
            {
                FatxPartition content = usb.Partitions.Single();
                Assert.Equal(AllocationTable.AllocationTypes.FATX32, content.AllocationTable.Type);
                Assert.Equal(64u, content.ClusterCount);
                Assert.Equal(63u, content.FreeClusterCount);
            }
            string broken = Devices.PartitionFile(folder, image => image.Write(8, FatxImage.BigEndian(3)));
            Exception error = Assert.Throws<Exception>(() => Open(broken));
            Assert.Contains("partition.bin contains no valid/browsable FATX formatted partitions", error.Message);
        }
    }

    [Fact]
    public void TheDeviceIsNamedByNameTxt()
    {
        using (TempFolder folder = new TempFolder())
        {
            byte[] name = new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes("My Unit")).ToArray();
            using (FatxDevice device = Open(Devices.MemoryUnit(folder, image => image.AddFile(image.Root, "name.txt", name))))
            {
                Assert.Equal("My Unit", device.Information.Name);
            }
        }
    }
}
