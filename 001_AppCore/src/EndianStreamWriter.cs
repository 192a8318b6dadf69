/*
 * Sends every byte-array write through the wrapped MultiFileStream's WriteInternal; the base
 * writer is built on that stream's Stream and endian type.
 */
using System;

namespace App.Core
{
    public sealed class EndianStreamWriter : BinaryWriterEx
    {
        private readonly MultiFileStream multiFileStream;

        public EndianStreamWriter(MultiFileStream targetStream)
            : base(targetStream.Stream, targetStream.EndianType)
        {
            this.multiFileStream = targetStream;
        }

        public override void Write(byte[] Data)
        {
            // Uses the ranged overload so whole-array writes also reach WriteInternal.
            this.Write(Data, 0, Data.Length);
        }

        public override void WriteEndian(byte[] data, EndianTypes endianType)
        {
            // For big-endian, the caller's array is reversed in place, so it stays reversed after
            // the call.
            if (endianType == EndianTypes.BigEndian)
            {
                Array.Reverse(data);
            }
            this.Write(data, 0, data.Length);
        }

        public override void Write(byte[] Data, int Offset, int Count)
        {
            this.multiFileStream.WriteInternal(Data, Offset, Count);
        }
    }
}
