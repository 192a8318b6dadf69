// Stand-in for the Windows USB device query by drive letter. It answers from the USB_DEVICES
// environment variable: entries separated by ';', each "E=<device descriptor as hex>|manufacturer|
// product|serial number". The descriptor is the 18 bytes of a USB device descriptor; each text
// becomes a string descriptor (type 3). An unknown letter gives null.
namespace App.Core
{
    using System;

    public static class DeviceManager
    {
        public const string UsbDevicesVariable = "USB_DEVICES";

        public static DeviceEntry GetDeviceByDriveLetter(string driveLetter)
        {
            foreach (string entry in (Environment.GetEnvironmentVariable(UsbDevicesVariable) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = entry.IndexOf('=');
                if (equals < 0 || !string.Equals(entry.Substring(0, equals).TrimEnd(':') + ":", driveLetter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string[] parts = entry.Substring(equals + 1).Split('|');
                byte[] d = new byte[18];
                for (int i = 0; i < d.Length; i++)
                {
                    d[i] = Convert.ToByte(parts[0].Substring(i * 2, 2), 16);
                }
                return new DeviceEntry
                {
                    DeviceDescriptor = new UsbDeviceDescriptor
                    {
                        Length = d[0], DescriptorType = d[1], UsbVersion = BitConverter.ToUInt16(d, 2),
                        DeviceClass = d[4], DeviceSubClass = d[5], DeviceProtocol = d[6], MaxPacketSize = d[7],
                        VendorId = BitConverter.ToUInt16(d, 8), ProductId = BitConverter.ToUInt16(d, 10), DeviceVersion = BitConverter.ToUInt16(d, 12),
                        ManufacturerIndex = d[14], ProductIndex = d[15], SerialNumberIndex = d[16], ConfigurationCount = d[17]
                    },
                    ManufacturerString = new UsbStringDescriptor(parts[1]),
                    ProductString = new UsbStringDescriptor(parts[2]),
                    SerialNumberString = new UsbStringDescriptor(parts[3])
                };
            }
            return null;
        }

        public sealed class DeviceEntry
        {
            public UsbDeviceDescriptor DeviceDescriptor { get; set; }

            public UsbStringDescriptor ManufacturerString { get; set; }

            public UsbStringDescriptor ProductString { get; set; }

            public UsbStringDescriptor SerialNumberString { get; set; }
        }

        public sealed class UsbDeviceDescriptor
        {
            public byte Length { get; set; }
            public byte DescriptorType { get; set; }
            public ushort UsbVersion { get; set; }
            public byte DeviceClass { get; set; }
            public byte DeviceSubClass { get; set; }
            public byte DeviceProtocol { get; set; }
            public byte MaxPacketSize { get; set; }
            public ushort VendorId { get; set; }
            public ushort ProductId { get; set; }
            public ushort DeviceVersion { get; set; }
            public byte ManufacturerIndex { get; set; }
            public byte ProductIndex { get; set; }
            public byte SerialNumberIndex { get; set; }
            public byte ConfigurationCount { get; set; }
        }

        public sealed class UsbStringDescriptor
        {
            public UsbStringDescriptor(string text)
            {
                Text = text;
                Length = (byte)(2 + 2 * text.Length);
                DescriptorType = 3;
            }

            public byte Length { get; private set; }

            public byte DescriptorType { get; private set; }

            public string Text { get; private set; }
        }
    }
}
