// Stand-in for the Windows WMI disk inventory (System.Management). "SELECT * FROM Win32_DiskDrive"
// answers one Win32_DiskDrive row for each image file named in the PHYSICAL_DRIVE_IMAGES
// environment variable (entries separated by ';'); entry n is \\.\PHYSICALDRIVEn. Every other
// query, the association queries among them, answers no rows.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using App.Core;

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// A property the row does not have reads as null, as WMI gives for an unset one.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            this.rows = rows;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementBaseObject> rows = new List<ManagementBaseObject>();
            if (string.Equals(query.Trim(), "SELECT * FROM Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
            {
                string[] images = (Environment.GetEnvironmentVariable(DeviceInterop.PhysicalDriveImagesVariable) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int drive = 0; drive < images.Length; drive++)
                {
                    string name = @"\\.\PHYSICALDRIVE" + drive;
                    rows.Add(new ManagementBaseObject(new Dictionary<string, object>
                    {
                        { "Name", name },
                        { "DeviceID", name },
                        { "Model", Path.GetFileName(images[drive]) },
                        { "InterfaceType", "IDE" },
                        { "MediaLoaded", File.Exists(images[drive]) },
                        { "BytesPerSector", 512u },
                        { "Partitions", 0u }
                    }));
                }
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }
}
