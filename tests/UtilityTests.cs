using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using App.Core;
using Fatx;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void APhysicalDriveOpensFromTheImageItsSettingNames()
    {
        using (TempFolder folder = new TempFolder())
        {
            string image = Devices.MemoryUnit(folder, i => i.AddFile(i.Root, "on-drive.txt", new byte[] { 7 }));
            Environment.SetEnvironmentVariable(DeviceInterop.PhysicalDriveImagesVariable, folder.Write("blank.bin", new byte[0x10000]) + ";" + image);
            List<FatxUtilities.DeviceInfo> devices = FatxUtilities.GetDevices();
            FatxUtilities.DeviceInfo drive = devices.Single();
            Assert.Equal(@"\\.\PHYSICALDRIVE1", drive.Location);
            Assert.Equal("mu.bin", drive.Name);
            Assert.Equal(FatxUtilities.StorageMedium.MemoryUnit, drive.Type);
            Assert.Equal(new FileInfo(image).Length, drive.Size);
            using (FatxDevice device = new FatxDevice(drive))
            {
                Assert.Equal(FatxUtilities.DriveKind.PhysicalDrive, device.LocationKind);
                device.ReadDevice();
                byte[] data = new byte[1];
                device.ReadFileBytes(@"Content Partition:\on-drive.txt", 0, ref data, 0, 1);
                Assert.Equal(7, data[0]);
            }
        }
    }

    [Fact]
    public void GetDevicesWritesDiagnosticsWhenTheFlagFileExists()
    {
        using (TempFolder folder = new TempFolder())
        {
            string image = Devices.Hdd(folder, i => { });
            Environment.SetEnvironmentVariable(DeviceInterop.PhysicalDriveImagesVariable, image);
            string working = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder.Path;
            try
            {
                File.WriteAllText("DDDiagnosticsFlag", "");
                Assert.Equal(FatxUtilities.StorageMedium.Hdd, FatxUtilities.GetDevices().Single().Type);
                string log = File.ReadAllText("DDDiagnostics.txt");
                Assert.Contains("Found IDE device \"hdd.bin\" @ \"\\\\.\\PHYSICALDRIVE0\"", log);
                Assert.Contains("Device recognized as valid Xbox 360 storage medium for device type: Xbox 360 HDD", log);
                Assert.Contains("The HDD has a valid Security Sector: " + new FileInfo(image).Length, log);
                Assert.Contains("Not partitioned", log);
            }
            finally
            {
                Environment.CurrentDirectory = working;
            }
        }
    }

    [Fact]
    public void ConstructMassDeviceSerialHashesTheSeedsAndDescriptors()
    {
        const string descriptor = "120100020000004" + "05E04FF02000101020301";
        Environment.SetEnvironmentVariable(DeviceManager.UsbDevicesVariable, "E=" + descriptor + "|Maker|Stick|SN42;F=10" + descriptor.Substring(2) + "|a|b|c");
        byte[] expected;
        using (SHA1 sha = SHA1.Create())
        {
            List<byte> all = new List<byte> { 0, 0, 0, 1, 0xAB, 0xCD, 0xEF, 0x01 };
            all.AddRange(Enumerable.Range(0, 18).Select(i => Convert.ToByte(descriptor.Substring(i * 2, 2), 16)));
            foreach (string text in new[] { "Maker", "Stick", "SN42" })
            {
                all.Add((byte)(2 + 2 * text.Length));
                all.Add(3);
                all.AddRange(Encoding.Unicode.GetBytes(text));
            }
            expected = sha.ComputeHash(all.ToArray());
        }
        Assert.Equal(expected, FatxUtilities.ConstructMassDeviceSerial("E", 1, 0xABCDEF01));
        Assert.Contains("not found at letter G", Assert.Throws<Exception>(() => FatxUtilities.ConstructMassDeviceSerial("G", 1, 2)).Message);
        Assert.Contains("Unsupported device descriptor: 0x10", Assert.Throws<Exception>(() => FatxUtilities.ConstructMassDeviceSerial("F", 1, 2)).Message);
        Assert.Contains("Invalid drive letter", Assert.Throws<Exception>(() => FatxUtilities.ConstructMassDeviceSerial("E:", 1, 2)).Message);
    }

    [Fact]
    public void NameRulesRefuseReservedAndIllegalNames()
    {
        Assert.True(FileNameValidator.IsValidFileName("Save Game.dat"));
        Assert.True(FileNameValidator.IsValidFileName(".hidden"));
        Assert.False(FileNameValidator.IsValidFileName(new string('a', 41)));
        Assert.True(FatxUtilities.IsXboxLegalName(new string('a', 42)));
        Assert.False(FatxUtilities.IsXboxLegalName(new string('a', 43)));
        foreach (string name in new[] { "", ".", "..", "a*b", "a\"b", "a/b", "a:b", "a<b", "a>b", "a?b", "a\\b", "a|b", "a\tb", "caf\u00e9" })
        {
            Assert.False(FileNameValidator.IsValidFileName(name), name);
            Assert.False(FatxUtilities.IsXboxLegalName(name), name);
        }
    }

    [Fact]
    public void VolumeSizesAndDescriptionsFollowTheirRules()
    {
        short count;
        long allocation;
        FatxUtilities.GetPartitionFileVolumeInfo(0x60000000, out count, out allocation);
        Assert.Equal(4, count);
        Assert.Equal(0x62000L, allocation);
        Assert.Contains("multiples of 16 KB", Assert.Throws<Exception>(() => FatxUtilities.GetPartitionFileVolumeInfo(0x4001, out count, out allocation)).Message);
        Assert.Throws<Exception>(() => FatxUtilities.GetPartitionFileVolumeInfo(0, out count, out allocation));
        Assert.True(FatxUtilities.FitsIn32Bits(uint.MaxValue));
        Assert.False(FatxUtilities.FitsIn32Bits(uint.MaxValue + 1L));
        Assert.Equal("Xbox 360 XDK HDD", FatxUtilities.GetStorageMediumDescription(FatxUtilities.StorageMedium.XdkHdd));
        Assert.Equal("Partition File", FatxUtilities.GetStorageMediumDescription(FatxUtilities.StorageMedium.PartitionFile));
        Assert.Equal("Unknown Device/Not Set", FatxUtilities.GetStorageMediumDescription(FatxUtilities.StorageMedium.Unknown));
    }
}
