using System;
using System.IO;
using System.Text;

namespace App.Core
{
    /// <summary>
    /// Reads typed values in the stream's byte order. Every typed read takes its bytes from
    /// ReadBytesEndian, so a subclass that overrides it decides where the bytes come from. The
    /// typed members hide BinaryReader's, which a cast to BinaryReader still reaches.
    /// </summary>
    public class BinaryReaderEx : BinaryReader
    {
        private EndianTypes endianType;

        public BinaryReaderEx(Stream input, EndianTypes endianType)
            : base(input)
        {
            this.endianType = endianType;
        }

        public EndianTypes EndianType
        {
            get { return endianType; }
            set { endianType = value; }
        }

        /// <summary>
        /// Big-endian reverses the whole block, so 01 02 03 04 becomes 04 03 02 01.
        /// </summary>
        public virtual byte[] ReadBytesEndian(int count, EndianTypes endianType)
        {
            byte[] data = ReadBytes(count);
            if (endianType == EndianTypes.BigEndian) Array.Reverse(data);
            return data;
        }

        public new short ReadInt16()
        {
            return BitConverter.ToInt16(ReadBytesEndian(2, EndianType), 0);
        }

        public new ushort ReadUInt16()
        {
            return BitConverter.ToUInt16(ReadBytesEndian(2, EndianType), 0);
        }

        public new int ReadInt32()
        {
            return BitConverter.ToInt32(ReadBytesEndian(4, EndianType), 0);
        }

        public new uint ReadUInt32()
        {
            return ReadUInt32(EndianType);
        }

        public uint ReadUInt32(EndianTypes endianType)
        {
            return BitConverter.ToUInt32(ReadBytesEndian(4, endianType), 0);
        }

        /// <summary>
        /// A 3-byte unsigned value, as content packages store block numbers.
        /// </summary>
        public uint ReadUInt24(EndianTypes endianType)
        {
            byte[] data = ReadBytesEndian(3, endianType);
            return (uint)(data[0] | (data[1] << 8) | (data[2] << 16));
        }

        public new long ReadInt64()
        {
            return BitConverter.ToInt64(ReadBytesEndian(8, EndianType), 0);
        }

        public new ulong ReadUInt64()
        {
            return BitConverter.ToUInt64(ReadBytesEndian(8, EndianType), 0);
        }

        public new double ReadDouble()
        {
            return BitConverter.ToDouble(ReadBytesEndian(8, EndianType), 0);
        }

        /// <summary>
        /// Reads a field of length characters, 0x80 UTF-16 characters being 0x100 bytes. With
        /// nullTerminated the text ends at the first NUL.
        /// </summary>
        public string ReadFixedString(int length, Encoding encoding, bool nullTerminated)
        {
            string text = encoding.GetString(ReadBytes(length * encoding.GetByteCount("\0")));
            int end = text.IndexOf('\0');
            return (nullTerminated && end >= 0) ? text.Substring(0, end) : text;
        }
    }
}
