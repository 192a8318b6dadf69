using System;
using System.IO;
using App.Core;

namespace Fatx
{
    /// <summary>
    /// The header of a content package, big-endian: the magic, then for CON the console's
    /// certificate and signature, for LIVE and PIRS a signature and padding, all 0x228 bytes;
    /// the license entries (0x100), the header's SHA-1, the header size, and from 0x344 the
    /// metadata.
    /// </summary>
    public sealed class XContentPackage
    {
        private const uint MetadataOffset = 0x344;

        private byte[] signatureArea;
        private byte[] licenses;
        private byte[] headerHash;

        internal XContentPackage(ContentDevice device)
        {
            Device = device;
        }

        public enum XContentSignatureTypes : uint
        {
            CON = 0x434F4E20,
            LIVE = 0x4C495645,
            PIRS = 0x50495253
        }

        public ContentDevice Device { get; private set; }

        public XContentSignatureTypes SignatureType { get; private set; }

        public uint SizeOfHeaders { get; private set; }

        /// <summary>
        /// The header size rounded up to the 4 KB block where data block 0 starts.
        /// </summary>
        public uint SwappedSizeOfHeaders
        {
            get { return (SizeOfHeaders + 0xFFF) & 0xFFFFF000; }
        }

        public XContentMetadata Metadata { get; private set; }

        /// <summary>
        /// The metadata reads from a reader whose position 0 is offset 0x344.
        /// </summary>
        internal void Read(BinaryReaderEx reader)
        {
            SignatureType = (XContentSignatureTypes)reader.ReadUInt32();
            if (!Enum.IsDefined(typeof(XContentSignatureTypes), SignatureType))
            {
                throw new Exception("XContentPackage.Read: Unrecognized signature type: " + ByteHelpers.ToHexString((long)SignatureType));
            }
            signatureArea = reader.ReadBytes(0x228);
            licenses = reader.ReadBytes(0x100);
            headerHash = reader.ReadBytes(0x14);
            SizeOfHeaders = reader.ReadUInt32();
            Metadata = new XContentMetadata(Device);
            using (BinaryReaderEx metadataReader = new BinaryReaderEx(new MemoryStream(reader.ReadBytes((int)(SizeOfHeaders - MetadataOffset))), EndianTypes.BigEndian))
            {
                Metadata.Read(metadataReader);
            }
        }

        internal void Write(BinaryWriterEx writer)
        {
            writer.Write((uint)SignatureType);
            writer.Write(signatureArea);
            writer.Write(licenses);
            writer.Write(headerHash);
            writer.Write(SizeOfHeaders);
            Metadata.Write(writer);
        }
    }
}
