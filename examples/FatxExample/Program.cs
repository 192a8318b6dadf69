using System;
using App.Core;
using Fatx;

/// <summary>
/// Opens the image file or USB folder named on the command line and prints the device, its
/// partitions with their free space, and each partition's root listing.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: FatxExample <image file or USB folder>");
            return 1;
        }
        Console.WriteLine(AppEnvironment.VersionInfoText);
        Console.WriteLine("Built " + AppEnvironment.BuildDateText);
        using (FatxDevice device = new FatxDevice(FatxUtilities.GetDeviceInfoFromFile(args[0])))
        {
            device.ReadDevice();
            Console.WriteLine("{0}: {1}", device.Information.Name, device);
            foreach (FatxPartition partition in device.Partitions)
            {
                Console.WriteLine("{0}: {1} free of {2} ({3:0.#}% free), {4}", partition.FriendlyName, ByteHelpers.FormatSize(partition.FreeBytes), ByteHelpers.FormatSize(partition.TotalBytes), partition.FreePercent, partition.AllocationTable.Type);
                foreach (FatxItem item in device.GetItemsFromParent(partition.RootDirectory))
                {
                    bool folder = item.Attribute == FatxItem.ItemAttribute.Directory;
                    Console.WriteLine("  {0,-6} {1,10} {2:yyyy-MM-dd HH:mm}  {3}", folder ? "<DIR>" : "", folder ? "" : item.Size.ToString(), item.LastWriteTime, item.FullPath);
                }
            }
        }
        return 0;
    }
}
