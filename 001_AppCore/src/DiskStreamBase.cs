using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace App.Core
{
    /// <summary>
    /// A stream with a reader and a writer in one byte order. Every position change goes through
    /// the virtual Seek, so a subclass that overrides Seek sees them all.
    /// </summary>
    public class DiskStreamBase : IDisposable
    {
        private Stream stream;
        private BinaryReaderEx reader;
        private BinaryWriterEx writer;
        private string fileLocation;
        private EndianTypes endianType;
        private bool isOpen;
        private bool isDisposed;

        protected DiskStreamBase()
        {
        }

        public DiskStreamBase(Stream stream, EndianTypes endianType)
        {
            Stream = stream;
            EndianType = endianType;
            if (stream.CanRead) Reader = new BinaryReaderEx(stream, endianType);
            if (stream.CanWrite) Writer = new BinaryWriterEx(stream, endianType);
            IsOpen = true;
        }

        public DiskStreamBase(string path, EndianTypes endianType, FileMode mode, FileAccess access, FileShare share)
            : this(new FileStream(path, mode, access, share), endianType)
        {
            FileLocation = path;
        }

        public DiskStreamBase(byte[] data, EndianTypes endianType)
            : this(new MemoryStream(data), endianType)
        {
        }

        public virtual Stream Stream
        {
            get { return stream; }
            set { stream = value; }
        }

        public virtual BinaryReaderEx Reader
        {
            get { return reader; }
            set { reader = value; }
        }

        public virtual BinaryWriterEx Writer
        {
            get { return writer; }
            set { writer = value; }
        }

        public virtual string FileLocation
        {
            get { return fileLocation; }
            set { fileLocation = value; }
        }

        public EndianTypes EndianType
        {
            get { return endianType; }
            set { endianType = value; }
        }

        public bool IsOpen
        {
            get { return isOpen; }
            protected set { isOpen = value; }
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
            protected set { isDisposed = value; }
        }

        public virtual long Position
        {
            get { return Stream.Position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public virtual long Length
        {
            get { return Stream.Length; }
        }

        public virtual long GetPosition()
        {
            return Position;
        }

        public virtual void SetPosition(long position)
        {
            Seek(position, SeekOrigin.Begin);
        }

        public virtual void SetPositionAccessor(long position)
        {
            Position = position;
        }

        public virtual long GetLength()
        {
            return Length;
        }

        public virtual void Seek(long offset, SeekOrigin origin)
        {
            Stream.Seek(offset, origin);
        }

        public void Seek(long position)
        {
            Seek(position, SeekOrigin.Begin);
        }

        public virtual void Rewind(long position)
        {
            Seek(position, SeekOrigin.Begin);
        }

        /// <summary>
        /// The bytes of a stream made from a byte array, with every change written to it.
        /// </summary>
        public byte[] ToArray()
        {
            return ((MemoryStream)Stream).ToArray();
        }

        /// <summary>
        /// A file stream's handle is closed with it, also when the stream was made from a handle.
        /// </summary>
        public virtual void Close()
        {
            if (!IsOpen) return;
            FileStream file = Stream as FileStream;
            SafeFileHandle handle = (file != null) ? file.SafeFileHandle : null;
            if (Stream != null) Stream.Close();
            if (handle != null && !handle.IsClosed) handle.Close();
            IsOpen = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed || !disposing) return;
            Close();
            Stream = null;
            Reader = null;
            Writer = null;
            IsDisposed = true;
        }
    }
}
