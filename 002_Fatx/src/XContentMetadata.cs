/*
 * Parses and re-emits the metadata header of a content package, a fixed sequence of integers, IDs,
 * fixed-width UTF-16 strings, thumbnails and nested blocks read through helper objects that all
 * share the same ContentDevice. Read walks the header from the reader's current position, checks
 * ranges as it goes, and throws on the first value it cannot accept. Which nested objects it
 * creates depends on the file-system field, the content type and the installer type, and Write
 * takes those same branches again to emit the same bytes. Later fields depend on earlier ones: the
 * metadata version decides the thumbnail buffer size and whether extra string slots exist.
 * Property setters enforce the same size and ID rules as Read, so values changed between Read and
 * Write keep a layout that still parses.
 */
namespace Fatx
{
    using App.Core;
    using Validation;
    using System;
    using System.Runtime.CompilerServices;
    using System.Text;

    /// <summary>
    /// Holds the metadata header of a content package. Read and Write walk the same fields in the
    /// same order, so a field added to one must be added to the other at the same position or the
    /// written header will not read back.
    /// </summary>
    public sealed class XContentMetadata
    {
        /// <summary>
        /// Kept as the raw value from the stream; Read does not check it against XContentTypes, so
        /// ContentType can return a value the enum does not define, while its setter refuses one.
        /// </summary>
        private uint contentType;
        private long contentSize;
        /// <summary>
        /// Always 5 bytes: Read takes exactly 5 and the ConsoleId setter rejects any other length.
        /// </summary>
        private byte[] consoleId;
        private ulong creator;
        private int dataFileCount;
        private long dataFilesCombinedSize;
        private ulong onlineCreator;
        /// <summary>
        /// The 0x20 bytes between Category and the media/avatar block are not interpreted, only
        /// carried from Read to Write unchanged.
        /// </summary>
        private byte[] reserved;
        private byte[] deviceId;
        private string publisher;
        private string titleName;
        /// <summary>
        /// Bit field decoded by FlagNames, lowest bit first.
        /// </summary>
        private byte flags;
        private int thumbnailSize;
        /// <summary>
        /// Always a full MaxThumbnailSize buffer as read from the stream; thumbnailSize says how
        /// many leading bytes are the image, and Write emits the whole buffer.
        /// </summary>
        private byte[] thumbnail;
        private int titleThumbnailSize;
        private byte[] titleThumbnail;
        /// <summary>
        /// Filled only when an installer section is present with type None; it keeps those bytes so
        /// Write can emit the section again.
        /// </summary>
        private byte[] installerData;
        private int metadataVersion;

        /// <summary>
        /// The device is passed to every nested object Read creates, and Read also uses its package
        /// header size to decide whether an installer section follows.
        /// </summary>
        internal XContentMetadata(ContentDevice device)
        {
            this.Device = device;
        }

        /// <summary>
        /// Must be called before Write or most setters: it creates the nested objects, the
        /// thumbnail buffers and the string tables that those members use.
        /// </summary>
        internal void Read(BinaryReaderEx reader)
        {
            this.contentType = reader.ReadUInt32();
            this.MetadataVersion = reader.ReadInt32();
            this.contentSize = reader.ReadInt64();
            // A size of 0 is accepted; otherwise it must be between 0x100 and uint.MaxValue, so
            // 0x80 throws and 0x100 passes, the same rule as the ContentSize setter.
            if (this.ContentSize != 0L)
            {
                if (this.ContentSize < 0x100L)
                {
                    throw new Exception("XContentMetadata.Read: Unsupported content size: " + ByteHelpers.ToHexString(this.ContentSize));
                }
                if (this.ContentSize > uint.MaxValue)
                {
                    throw new Exception("XContentMetadata.Read: Unsupported content size: " + ByteHelpers.ToHexString(this.ContentSize));
                }
            }
            // The execution block comes straight after the size and is read by its own object,
            // which leaves the stream at the console ID.
            this.ExecutionID = new ExecutionInfo(this.Device);
            this.ExecutionID.Read(reader);
            this.consoleId = reader.ReadBytes(5);
            this.creator = reader.ReadUInt64();
            // Zero means no creator; any other value must pass the offline XUID check.
            if ((this.creator != 0L) && !XuidValidator.IsOfflineXuid(this.creator))
            {
                throw new Exception("XContentMetadata.Read: Found invalid creator.");
            }
            // The file-system field sits 48 bytes past this point, after the volume descriptor and
            // the data-file fields. Stepping ahead to read it and then back by 52 (48 plus the 4
            // bytes just read) returns to the descriptor's start, so the right descriptor type can
            // be chosen before parsing it.
            reader.BaseStream.Position += 48L;
            this.FileSystem = (XContentFileSystems) reader.ReadUInt32();
            reader.BaseStream.Position -= 52L;
            switch (this.FileSystem)
            {
                case XContentFileSystems.STFS:
                    this.STFSVolumeDescriptor = new StfsVolumeDescriptor(this.Device);
                    this.STFSVolumeDescriptor.Read(reader);
                    break;

                case XContentFileSystems.SVOD:
                    this.SVODVolumeDescriptor = new SvodDeviceDescriptor(this.Device);
                    this.SVODVolumeDescriptor.Read(reader);
                    break;

                default:
                    throw new Exception("XContentMetadata.Read: Unrecognized embedded file system: " + ByteHelpers.ToHexString((uint) this.FileSystem));
            }
            // Since the file-system field lies 48 bytes past the creator, the descriptor read
            // above plus these 12 bytes of data-file fields fill that gap, and the skip below
            // passes over the 4-byte file-system field that was already read.
            this.dataFileCount = reader.ReadInt32();
            this.dataFilesCombinedSize = reader.ReadInt64();
            // At this point FileSystem is STFS, because any other value threw above, so only SVOD
            // packages may carry data files.
            if (this.FileSystem != XContentFileSystems.SVOD)
            {
                if ((this.DataFileCount != 0) || (this.DataFilesCombinedSize != 0L))
                {
                    throw new Exception("XContentMetadata.Read: Found data files for STFS file system.");
                }
            }
            reader.BaseStream.Position += 4L;
            this.onlineCreator = reader.ReadUInt64();
            // Zero means none; any other value must be an online or team XUID.
            if ((this.onlineCreator != 0L) && (!XuidValidator.IsOnlineXuid(this.onlineCreator) && !XuidValidator.IsTeamXuid(this.onlineCreator)))
            {
                throw new Exception("XContentMetdata.Read: Found invalid online creator.");
            }
            this.Category = reader.ReadUInt32();
            this.reserved = reader.ReadBytes(0x20);
            // Only avatar items get the avatar block; every other type gets a MediaData block in
            // the same slot, and Write takes the same branch.
            if (this.ContentType == XContentTypes.Avatar_Item)
            {
                this.AvatarAssetData = new AvatarAssetInfo(this.Device);
                this.AvatarAssetData.Read(reader);
            }
            else
            {
                this.MediaData = new MediaData(this.Device);
                this.MediaData.Read(reader);
            }
            this.deviceId = reader.ReadBytes(20);
            this.DisplayNames = new StringTableList();
            // The first 9 display names and then the first 9 descriptions are stored back to back,
            // each in a 0x80-wide UTF-16 slot.
            for (int i = 0; i < 9; i++)
            {
                this.DisplayNames[i] = reader.ReadFixedString(0x80, Encoding.BigEndianUnicode, true);
            }
            this.Descriptions = new StringTableList();
            for (int i = 0; i < 9; i++)
            {
                this.Descriptions[i] = reader.ReadFixedString(0x80, Encoding.BigEndianUnicode, true);
            }
            this.publisher = reader.ReadFixedString(0x40, Encoding.BigEndianUnicode, true);
            this.titleName = reader.ReadFixedString(0x40, Encoding.BigEndianUnicode, true);
            this.flags = reader.ReadByte();
            this.thumbnailSize = reader.ReadInt32();
            this.titleThumbnailSize = reader.ReadInt32();
            // The stored sizes may not exceed the buffer for this version, so the Thumbnail and
            // TitleThumbnail getters never copy past the buffer.
            if ((this.thumbnailSize > this.MaxThumbnailSize) || (this.titleThumbnailSize > this.MaxThumbnailSize))
            {
                throw new Exception("XContentMetadata.Read: Found invalid thumbnail size(s).");
            }
            // The full fixed-size area is read whatever the stored size is, which keeps the
            // following fields at the same offsets.
            this.thumbnail = reader.ReadBytes(this.MaxThumbnailSize);
            // From version 2, slots 9 to 11 of the display names follow the first thumbnail. The
            // thumbnails shrink by 0x4000 - 0x3d00 = 0x300 bytes, which equals three
            // 0x80-character UTF-16 strings (3 × 0x80 × 2).
            if (this.MetadataVersion >= 2)
            {
                for (int i = 9; i < 12; i++)
                {
                    this.DisplayNames[i] = reader.ReadFixedString(0x80, Encoding.BigEndianUnicode, true);
                }
            }
            this.titleThumbnail = reader.ReadBytes(this.MaxThumbnailSize);
            if (this.MetadataVersion >= 2)
            {
                for (int i = 9; i < 12; i++)
                {
                    this.Descriptions[i] = reader.ReadFixedString(0x80, Encoding.BigEndianUnicode, true);
                }
            }
            // An installer section is parsed only if enough header space remains past this point;
            // 0x15f4 is the 4-byte installer type plus the 0x15f0 bytes read in the default case.
            if ((this.Device.Package.SizeOfHeaders - 0x344u) - reader.BaseStream.Position >= 0x15f4L)
            {
                this.InstallerType = (XContentInstallerTypes) reader.ReadInt32();
                // Values outside XContentInstallerTypes throw, so the default branch below is
                // reached only for None.
                if (!Enum.IsDefined(typeof(XContentInstallerTypes), this.InstallerType))
                {
                    throw new Exception("XContentMetadata.Read: Unrecognized installer type: " + ByteHelpers.ToHexString((uint) this.InstallerType));
                }
                switch (this.InstallerType)
                {
                    case XContentInstallerTypes.System_Update:
                    case XContentInstallerTypes.Title_Update:
                        this.InstallerUpdateData = new InstallerUpdateInfo(this.Device);
                        this.InstallerUpdateData.Read(reader);
                        break;

                    case XContentInstallerTypes.System_Update_Progress_Cache:
                    case XContentInstallerTypes.Title_Update_Progress_Cache:
                    case XContentInstallerTypes.Title_Content_Progress_Cache:
                        this.InstallerProgressCacheData = new InstallerProgressCache(this.Device);
                        this.InstallerProgressCacheData.Read(reader);
                        break;

                    default:
                        // With type None the section body is kept as raw bytes, so Write emits it
                        // again.
                        this.installerData = reader.ReadBytes(0x15f0);
                        break;
                }
            }
        }

        /// <summary>
        /// Emits fields in Read's order. The file-system value is written after the data-file
        /// fields, at the position Read reaches by seeking ahead from the creator.
        /// </summary>
        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(this.contentType);
            writer.Write(this.MetadataVersion);
            writer.Write(this.contentSize);
            this.ExecutionID.Write(writer);
            writer.Write(this.consoleId);
            writer.Write(this.creator);
            // Only the descriptor object Read created for this file system is written here.
            switch (this.FileSystem)
            {
                case XContentFileSystems.STFS:
                    this.STFSVolumeDescriptor.Write(writer);
                    break;

                case XContentFileSystems.SVOD:
                    this.SVODVolumeDescriptor.Write(writer);
                    break;
            }
            writer.Write(this.dataFileCount);
            writer.Write(this.dataFilesCombinedSize);
            writer.Write((uint) this.FileSystem);
            writer.Write(this.onlineCreator);
            writer.Write(this.Category);
            writer.Write(this.reserved);
            if (this.ContentType == XContentTypes.Avatar_Item)
            {
                this.AvatarAssetData.Write(writer);
            }
            else
            {
                this.MediaData.Write(writer);
            }
            writer.Write(this.deviceId);
            for (int i = 0; i < 9; i++)
            {
                // Pads each name to a 0x80-character slot; a string longer than 0x80 would give a
                // negative pad, and unlike Publisher and TitleName the string tables have no
                // length check here.
                writer.WritePaddedString(this.DisplayNames[i], Encoding.BigEndianUnicode, 0x80 - this.DisplayNames[i].Length);
            }
            for (int i = 0; i < 9; i++)
            {
                writer.WritePaddedString(this.Descriptions[i], Encoding.BigEndianUnicode, 0x80 - this.Descriptions[i].Length);
            }
            // The Publisher and TitleName setters cap length at 0x40, which keeps the pad amount
            // here at zero or more.
            writer.WritePaddedString(this.Publisher, Encoding.BigEndianUnicode, 0x40 - this.Publisher.Length);
            writer.WritePaddedString(this.TitleName, Encoding.BigEndianUnicode, 0x40 - this.TitleName.Length);
            writer.Write(this.flags);
            writer.Write(this.thumbnailSize);
            writer.Write(this.titleThumbnailSize);
            writer.Write(this.thumbnail);
            // Same interleaving as Read: three extra display names after the first thumbnail and
            // three extra descriptions after the second, only for version 2 and later.
            if (this.MetadataVersion >= 2)
            {
                for (int i = 9; i < 12; i++)
                {
                    writer.WritePaddedString(this.DisplayNames[i], Encoding.BigEndianUnicode, 0x80 - this.DisplayNames[i].Length);
                }
            }
            writer.Write(this.titleThumbnail);
            if (this.MetadataVersion >= 2)
            {
                for (int i = 9; i < 12; i++)
                {
                    writer.WritePaddedString(this.Descriptions[i], Encoding.BigEndianUnicode, 0x80 - this.Descriptions[i].Length);
                }
            }
            // A section read with type None still holds installerData, so this test writes it back
            // as type 0 followed by those bytes; when Read saw no installer section, both values
            // stay at their defaults and nothing is written.
            if ((this.InstallerType != XContentInstallerTypes.None) || (this.installerData != null))
            {
                writer.Write((uint) this.InstallerType);
                switch (this.InstallerType)
                {
                    case XContentInstallerTypes.System_Update:
                    case XContentInstallerTypes.Title_Update:
                        this.InstallerUpdateData.Write(writer);
                        break;

                    case XContentInstallerTypes.System_Update_Progress_Cache:
                    case XContentInstallerTypes.Title_Update_Progress_Cache:
                    case XContentInstallerTypes.Title_Content_Progress_Cache:
                        this.InstallerProgressCacheData.Write(writer);
                        break;

                    default:
                        writer.Write(this.installerData);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the English display name slot, so the result depends on DisplayNames having been
        /// filled by Read or set.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayNames[StringTableList.LanguageCode.English];
        }

        /// <summary>
        /// Version 1 headers use 0x4000-byte thumbnail areas and later versions 0x3d00, the 0x300
        /// bytes given up holding the three extra strings; Read, Write and both thumbnail setters
        /// depend on this value.
        /// </summary>
        private int MaxThumbnailSize
        {
            get
            {
                if (this.MetadataVersion < 2)
                {
                    return 0x4000;
                }
                return 0x3d00;
            }
        }

        public ContentDevice Device { get; private set; }

        public XContentMetadata.XContentTypes ContentType
        {
            get
            {
                return (XContentTypes) this.contentType;
            }
            set
            {
                // Only values defined in XContentTypes are accepted here, although Read stores
                // whatever raw value it finds.
                if (!Enum.IsDefined(typeof(XContentTypes), value))
                {
                    throw new Exception("XContentMetadata.ContentType: Invalid content type specified.");
                }
                this.contentType = (uint) value;
            }
        }

        public int MetadataVersion
        {
            get
            {
                return this.metadataVersion;
            }
            internal set
            {
                this.metadataVersion = value;
            }
        }

        public long ContentSize
        {
            get
            {
                return this.contentSize;
            }
            // Same rule as Read: 0, or from 0x100 up to uint.MaxValue.
            internal set
            {
                if (value != 0L)
                {
                    if (value < 0x100L)
                    {
                        throw new Exception("XContentMetadata.ContentSize: Invalid content size specified. It must be 0 bytes or greater than 256 bytes, but no greater than uint.MaxValue bytes.");
                    }
                    if (value > uint.MaxValue)
                    {
                        throw new Exception("XContentMetadata.ContentSize: Invalid content size specified. It must be 0 bytes or greater than 256 bytes, but no greater than uint.MaxValue bytes.");
                    }
                }
                this.contentSize = value;
            }
        }

        public ExecutionInfo ExecutionID { get; set; }

        public byte[] ConsoleId
        {
            get
            {
                return this.consoleId;
            }
            set
            {
                if (value.Length != 5)
                {
                    throw new Exception("XContentMetadata.ConsoleID: Invalid console ID specified. It must be 5 bytes in length.");
                }
                this.consoleId = value;
            }
        }

        /// <summary>
        /// Every value must pass the offline XUID check, while Read also lets a zero creator
        /// through.
        /// </summary>
        public ulong Creator
        {
            get
            {
                return this.creator;
            }
            set
            {
                if (!XuidValidator.IsOfflineXuid(value))
                {
                    throw new Exception("XContentMetadata.Creator: Invalid creator specified. It must be an offline XUID.");
                }
                this.creator = value;
            }
        }

        public StfsVolumeDescriptor STFSVolumeDescriptor { get; private set; }

        public SvodDeviceDescriptor SVODVolumeDescriptor { get; private set; }

        /// <summary>
        /// Nonzero counts are allowed only for SVOD, matching the check in Read.
        /// </summary>
        public int DataFileCount
        {
            get
            {
                return this.dataFileCount;
            }
            internal set
            {
                if ((value != 0) && (this.FileSystem != XContentFileSystems.SVOD))
                {
                    throw new Exception("XContentMetadata.DataFileCount: Package cannot have data files.");
                }
                this.dataFileCount = value;
            }
        }

        public long DataFilesCombinedSize
        {
            get
            {
                return this.dataFilesCombinedSize;
            }
            internal set
            {
                if ((value != 0L) && (this.FileSystem != XContentFileSystems.SVOD))
                {
                    throw new Exception("XContentMetadata.DataFilesCombinedSize: Package cannot have data files.");
                }
                this.dataFilesCombinedSize = value;
            }
        }

        public XContentFileSystems FileSystem { get; private set; }

        /// <summary>
        /// Accepts only values that pass the online XUID check; Read also lets zero and team XUIDs
        /// through.
        /// </summary>
        public ulong OnlineCreator
        {
            get
            {
                return this.onlineCreator;
            }
            set
            {
                if (!XuidValidator.IsOnlineXuid(value))
                {
                    throw new Exception("XContentMetadata.OnlineCreator: Invalid online creator specified. It must be an online XUID.");
                }
                this.onlineCreator = value;
            }
        }

        public uint Category { get; set; }

        public AvatarAssetInfo AvatarAssetData { get; private set; }

        public MediaData MediaData { get; private set; }

        /// <summary>
        /// Always 20 bytes, matching the fixed read in Read.
        /// </summary>
        public byte[] DeviceId
        {
            get
            {
                return this.deviceId;
            }
            set
            {
                if (value.Length != 20)
                {
                    throw new Exception("XContentMetadata.DeviceID: Invalid device ID specified. It must be 20 bytes in length.");
                }
                this.deviceId = value;
            }
        }

        public StringTableList DisplayNames { get; set; }

        public StringTableList Descriptions { get; set; }

        /// <summary>
        /// Capped at 0x40 characters so Write's padding to 0x40 never goes negative.
        /// </summary>
        public string Publisher
        {
            get
            {
                return this.publisher;
            }
            set
            {
                if (value.Length > 0x40)
                {
                    throw new Exception("XContentMetadata.Publisher: Invalid publisher specified. It must be less than or equal to 64 characters in length.");
                }
                this.publisher = value;
            }
        }

        public string TitleName
        {
            get
            {
                return this.titleName;
            }
            set
            {
                if (value.Length > 0x40)
                {
                    throw new Exception("XContentMetadata.TitleName: Invalid title name specified. It must be less than or equal to 64 characters in length.");
                }
                this.titleName = value;
            }
        }

        /// <summary>
        /// Builds a comma-separated list by testing the lowest bit and shifting right eight times.
        /// For flags 0x05, bits 0 and 2 are set, giving "Reserved1, Deep Link Supported" once the
        /// trailing ", " is cut off.
        /// </summary>
        public string FlagNames
        {
            get
            {
                if (this.flags == 0)
                {
                    return "(No Flags)";
                }
                string names = string.Empty;
                byte bits = this.flags;
                if ((bits & 1) == 1)
                {
                    names = names + "Reserved1, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Reserved2, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Deep Link Supported, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Disable Network Storage, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Kinect Enabled, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Move-Only Transfer, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Device Transfer, ";
                }
                bits = (byte) (bits >> 1);
                if ((bits & 1) == 1)
                {
                    names = names + "Profile Transfer, ";
                }
                if (!string.IsNullOrEmpty(names))
                {
                    return names.Substring(0, names.Length - 2);
                }
                return "(No Flags)";
            }
        }

        /// <summary>
        /// Returns a copy of the first thumbnailSize bytes, so changing the result does not touch
        /// the stored buffer; a size of 0 gives null.
        /// </summary>
        public byte[] Thumbnail
        {
            get
            {
                if (this.thumbnailSize == 0)
                {
                    return null;
                }
                byte[] dst = new byte[this.thumbnailSize];
                Buffer.BlockCopy(this.thumbnail, 0, dst, 0, this.thumbnailSize);
                return dst;
            }
            set
            {
                if (value.Length > this.MaxThumbnailSize)
                {
                    throw new Exception("XContentMetadata.Thumbnail: Invalid thumbnail specified. It must be less than or equal to " + ((this.MetadataVersion >= 2) ? "15.25 KB in length." : "16 KB in length."));
                }
                // Copies into the buffer Read created rather than replacing it, so the fixed size
                // Write emits is kept; bytes past the new length keep their previous contents.
                Buffer.BlockCopy(value, 0, this.thumbnail, 0, value.Length);
                this.thumbnailSize = value.Length;
            }
        }

        /// <summary>
        /// Works like Thumbnail, on the second fixed area and its own size field.
        /// </summary>
        public byte[] TitleThumbnail
        {
            get
            {
                if (this.titleThumbnailSize == 0)
                {
                    return null;
                }
                byte[] dst = new byte[this.titleThumbnailSize];
                Buffer.BlockCopy(this.titleThumbnail, 0, dst, 0, this.titleThumbnailSize);
                return dst;
            }
            set
            {
                if (value.Length > this.MaxThumbnailSize)
                {
                    throw new Exception("XContentMetadata.TitleThumbnail: Invalid title thumbnail specified. It must be less than or equal to " + ((this.MetadataVersion >= 2) ? "15.25 KB in length." : "16 KB in length."));
                }
                Buffer.BlockCopy(value, 0, this.titleThumbnail, 0, value.Length);
                this.titleThumbnailSize = value.Length;
            }
        }

        /// <summary>
        /// Stays None unless Read found an installer section, and together with installerData it
        /// decides whether Write emits one.
        /// </summary>
        public XContentMetadata.XContentInstallerTypes InstallerType { get; private set; }

        public InstallerUpdateInfo InstallerUpdateData { get; private set; }

        public InstallerProgressCache InstallerProgressCacheData { get; private set; }

        /// <summary>
        /// Read maps only these two values to a volume descriptor and throws on any other.
        /// </summary>
        public enum XContentFileSystems : uint
        {
            STFS = 0,
            SVOD = 1
        }

        /// <summary>
        /// Read rejects any installer type not listed here; the two update types and the three
        /// progress-cache types each select a parsed block, and None keeps the raw bytes.
        /// </summary>
        public enum XContentInstallerTypes
        {
            None = 0,
            System_Update = 0x53555044,
            System_Update_Progress_Cache = 0x50245355,
            Title_Content_Progress_Cache = 0x50245443,
            Title_Update = 0x54555044,
            Title_Update_Progress_Cache = 0x50245455
        }

        /// <summary>
        /// The ContentType setter accepts only these values, and Avatar_Item alone selects the
        /// avatar block in Read and Write.
        /// </summary>
        public enum XContentTypes : uint
        {
            Application = 0xa0000,
            Arcade_Game = 0xd0000,
            Avatar_Item = 0x9000,
            Community_Game = 0x2000000,
            Dashboard_Theme = 0x30000,
            Game_Demo = 0x80000,
            Game_on_Demand = 0x7000,
            Game_Trailer = 0xc0000,
            Gamer_Picture = 0x20000,
            Gamer_Profile = 0x10000,
            IPTV_DVR = 0x1000,
            IPTV_DVR_Pause_Buffer = 0x2000,
            Installed_Game = 0x4000,
            License_Store = 0xf0000,
            Marketplace_Content = 2,
            Movie = 0x100000,
            Music_Video = 0x300000,
            Original_Xbox_Game = 0x5000,
            Original_Xbox_Marketplace_Content = 0x70000,
            Original_Xbox_Saved_Game = 0x60000,
            Podcast_Video = 0x500000,
            Promotional_Video = 0x400000,
            Publisher_Content = 3,
            Saved_Game = 1,
            Social_Game = 0x6000,
            Storage_Download = 0x50000,
            System_Item = 0x40000,
            System_Update_Storage_Package = 0x8000,
            Television_Episode = 0x200000,
            Unknown = 0,
            Update = 0xb0000,
            Video = 0x90000,
            Viral_Video = 0x600000,
            XNA_Content = 0xe0000
        }
    }
}
