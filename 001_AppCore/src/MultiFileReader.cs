/*
 * Binary reader for a MultiFileStream. Every read, including single bytes and endian-aware arrays,
 * is routed through the stream's ReadInternal, so a read can continue across file boundaries. The
 * base reader is bound to whichever file is active when the reader is created.
 */
using System;

namespace App.Core
{
    public sealed class MultiFileReader : BinaryReaderEx
    {
        private readonly MultiFileStream _MultiFileIO;

        public MultiFileReader(MultiFileStream baseMfio)
            : base(baseMfio.Stream, baseMfio.EndianType)
        {
            _MultiFileIO = baseMfio;
        }

        public override int Read(byte[] Data, int Offset, int Count)
        {
            return _MultiFileIO.ReadInternal(Data, Offset, Count);
        }

        public override byte ReadByte()
        {
            return ReadBytes(1)[0];
        }

        public override byte[] ReadBytes(int Count)
        {
            var data = new byte[Count];
            Read(data, 0, Count);
            return data;
        }

        public override byte[] ReadBytesEndian(int count, EndianTypes endianType)
        {
            var data = new byte[count];
            Read(data, 0, count);
            if (endianType == EndianTypes.BigEndian) Array.Reverse(data);
            return data;
        }
    }
}
