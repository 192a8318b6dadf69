using System;
using System.IO;
using System.Text;

namespace App.Core
{
    /// <summary>
    /// Writes typed values in the stream's byte order. Every write ends in WriteEndian or
    /// Write(byte[], int, int), so a subclass that overrides them decides where the bytes go. The
    /// typed members hide BinaryWriter's, which a cast to BinaryWriter still reaches.
    /// </summary>
    public class BinaryWriterEx : BinaryWriter
    {
        private EndianTypes endianType;

        public BinaryWriterEx(Stream output, EndianTypes endianType)
            : base(output)
        {
            this.endianType = endianType;
        }

        public EndianTypes EndianType
        {
            get { return endianType; }
            set { endianType = value; }
        }

        public virtual void WriteEndian(byte[] data, EndianTypes endianType)
        {
            if (endianType == EndianTypes.BigEndian) Array.Reverse(data);
            Write(data, 0, data.Length);
        }

        public new void Write(byte value)
        {
            Write(new[] { value }, 0, 1);
        }

        public new void Write(short value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        public new void Write(ushort value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        public new void Write(int value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        public new void Write(uint value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        public void WriteUInt24(uint value, EndianTypes endianType)
        {
            WriteEndian(new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16) }, endianType);
        }

        public new void Write(long value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        public new void Write(ulong value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        public new void Write(double value)
        {
            WriteEndian(BitConverter.GetBytes(value), EndianType);
        }

        /// <summary>
        /// Writes the text, then padChars NUL characters in the same encoding.
        /// </summary>
        public void WritePaddedString(string text, Encoding encoding, int padChars)
        {
            byte[] data = encoding.GetBytes(text + new string('\0', padChars));
            Write(data, 0, data.Length);
        }
    }
}
