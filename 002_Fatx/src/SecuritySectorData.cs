using System;
using System.Linq;
using System.Security.Cryptography;
using App.Core;

namespace Fatx
{
    /// <summary>
    /// The Xbox 360 HDD security sector, 0xE00 bytes at 0x2000: serial number, firmware revision
    /// and model (0x44 bytes), the SHA-1 of the logo, the drive's sector count, an RSA signature,
    /// and from 0x200 the logo's size and the logo.
    /// </summary>
    public sealed class SecuritySectorData
    {
        private const int LogoArea = 0xE00 - 0x204;

        private byte[] identity;
        private byte[] logoHash;
        private uint sectorCount;
        private byte[] signature;
        private byte[] reserved;
        private uint logoSize;
        private byte[] logo;

        public FatxDevice Device { get; internal set; }

        public long DriveSize
        {
            get { return sectorCount * 512L; }
        }

        /// <summary>
        /// valid is set when the logo fits its area, its SHA-1 matches the stored one and the
        /// sector count is not zero.
        /// </summary>
        internal void Read(BinaryReaderEx reader, out bool valid)
        {
            identity = reader.ReadBytes(0x44);
            logoHash = reader.ReadBytes(0x14);
            sectorCount = reader.ReadUInt32();
            signature = reader.ReadBytes(0x100);
            reserved = reader.ReadBytes(0x200 - 0x15C);
            logoSize = reader.ReadUInt32();
            logo = reader.ReadBytes(LogoArea);
            valid = false;
            if (logoSize <= LogoArea && sectorCount != 0)
            {
                using (SHA1 sha = SHA1.Create())
                {
                    valid = sha.ComputeHash(logo, 0, (int)logoSize).SequenceEqual(logoHash);
                }
            }
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write(identity);
            writer.Write(logoHash);
            writer.Write(sectorCount);
            writer.Write(signature);
            writer.Write(reserved);
            writer.Write(logoSize);
            writer.Write(logo);
        }
    }
}
