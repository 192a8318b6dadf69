/*
 * Decrypts a BDPP blob and parses its header. The password is hashed with SHA-512, and that hash
 * keys an RC4Cipher applied to the whole input. The decrypted bytes are read little-endian in this
 * order: a signature Int32, a version double, a creation time, a length-prefixed UTF-16 header
 * string, and the remaining bytes as payload, all returned in a BdppDocument.
 */
namespace App.Core
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class BdppReader
    {
        public static BdppDocument ReadBdpp(byte[] data, byte[] password)
        {
            byte[] buffer;
            using (SHA512 sha = SHA512.Create())
            {
                using (RC4Cipher cipher = new RC4Cipher(sha.ComputeHash(password)))
                {
                    buffer = cipher.ApplyBytes(data);
                }
            }
            using (BinaryReaderEx reader = new BinaryReaderEx(new MemoryStream(buffer), EndianTypes.LittleEndian))
            {
                BdppDocument structure = new BdppDocument();
                // The signature is checked only after decryption, so a wrong password and a
                // damaged file both fail here.
                if (reader.ReadInt32() != 0x42445050)
                {
                    throw new Exception("BDPP.BDPPRead: Invalid or corrupt BDPP.");
                }
                // The version must compare exactly equal to the double 1.1; any other value is
                // rejected.
                if (reader.ReadDouble() != 1.1)
                {
                    throw new Exception("BDPP.BDPPRead: Incompatible BDPP.");
                }
                structure.CreationDate = ByteHelpers.ToDateTime(reader.ReadInt32());
                int count = reader.ReadInt32();
                // Two bytes are skipped before the header string and two after it, without being
                // checked.
                reader.BaseStream.Position += 2L;
                structure.InfoHeader = reader.ReadFixedString(count, Encoding.Unicode, false);
                reader.BaseStream.Position += 2L;
                // The payload length is the input length minus the current position, so the
                // payload runs to the end of the data.
                structure.Data = reader.ReadBytes((int) (data.Length - reader.BaseStream.Position));
                return structure;
            }
        }

        /// <summary>
        /// Plain holder for the parsed fields; copies of this struct share the same Data array.
        /// </summary>
        public struct BdppDocument
        {
            private DateTime creationDate;
            private string infoHeader;
            private byte[] data;

            public DateTime CreationDate
            {
                get
                {
                    return this.creationDate;
                }
                set
                {
                    this.creationDate = value;
                }
            }

            public string InfoHeader
            {
                get
                {
                    return this.infoHeader;
                }
                set
                {
                    this.infoHeader = value;
                }
            }

            public byte[] Data
            {
                get
                {
                    return this.data;
                }
                set
                {
                    this.data = value;
                }
            }
        }
    }
}
