/*
 * Opens a disk device as a seekable stream and enforces sector alignment. The path constructor
 * opens the device with CreateFile, by default with full access, write-through and no buffering,
 * and then passes the handle to the handle constructor. That constructor requires 512-byte
 * sectors, records the disk size, and wraps the handle in a FileStream with an endian-aware reader
 * and writer. Every seek is checked for 512-byte alignment before it reaches the base class, and
 * Close or Dispose release the handle before the base class runs.
 */
namespace App.Core
{
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.Versioning;

    public sealed class RawDiskStream : DiskStreamBase
    {
        /// <summary>
        /// Read once from the device at construction; GetLength returns this value rather than
        /// querying the stream.
        /// </summary>
        private readonly long length;
        private SafeFileHandle handle;
        private DeviceInterop.DiskGeometry geometry;

        public RawDiskStream(string path, EndianTypes endianType, DeviceInterop.FileAccessMode access = DeviceInterop.FileAccessMode.GenericAll, DeviceInterop.FileShareMode share = DeviceInterop.FileShareMode.Read, DeviceInterop.FileCreationMode creation = DeviceInterop.FileCreationMode.OpenExisting, DeviceInterop.FileFlags flags = (DeviceInterop.FileFlags.WriteThrough | DeviceInterop.FileFlags.NoBuffering) | DeviceInterop.FileFlags.Normal) : this(DeviceInterop.CreateFile(path, access, share, IntPtr.Zero, creation, flags, IntPtr.Zero), endianType)
        {
            this.FileLocation = path;
        }

        public RawDiskStream(SafeFileHandle fileHandle, EndianTypes endianType)
        {
            if (!fileHandle.IsInvalid && !fileHandle.IsClosed)
            {
                this.Handle = fileHandle;
                this.EndianType = endianType;
                this.Geometry = DeviceInterop.GetDiskGeometry(this.Handle);
                // Devices whose sectors are not 512 bytes are refused. The handle is closed before
                // the throw so it does not stay open.
                if (this.Geometry.BytesPerSector != 0x200)
                {
                    fileHandle.Close();
                    throw new Exception("DeviceIO: Unsupported sector size: " + this.Geometry.BytesPerSector);
                }
                this.length = DeviceInterop.GetDiskSize(this.Handle);
                this.Stream = new FileStream(this.Handle, FileAccess.ReadWrite);
                if (this.Stream.CanRead)
                {
                    // Reader and Writer stay unset when the stream reports it cannot read or
                    // write, respectively.
                    this.Reader = new BinaryReaderEx(this.Stream, endianType);
                }
                if (this.Stream.CanWrite)
                {
                    this.Writer = new BinaryWriterEx(this.Stream, endianType);
                }
            }
            else
            {
                throw new Exception("DeviceIO: Invalid handle specified. It is closed or invalid.");
            }
            // Reached only with a valid handle and a supported sector size, because every failure
            // above throws first.
            this.IsOpen = true;
        }

        public override long GetPosition()
        {
            return base.GetPosition();
        }

        /// <summary>
        /// Routes through SetPosition, so moves made through the accessor get the same alignment
        /// check.
        /// </summary>
        public override void SetPositionAccessor(long position)
        {
            this.SetPosition(position);
        }

        public override long GetLength()
        {
            return this.length;
        }

        public SafeFileHandle Handle
        {
            get
            {
                return this.handle;
            }
            private set
            {
                this.handle = value;
            }
        }

        public DeviceInterop.DiskGeometry Geometry
        {
            get
            {
                return this.geometry;
            }
            private set
            {
                this.geometry = value;
            }
        }

        public override void SetPosition(long position)
        {
            this.Seek(position, SeekOrigin.Begin);
        }

        public override void Seek(long offset, SeekOrigin origin)
        {
            // The offset must be a multiple of 512, matching the sector size required at
            // construction; for example, 1024 passes and 1000 throws.
            if (offset % 0x200L != 0L)
            {
                throw new Exception("DeviceIO.SetPosition: Invalid position specified. It must be sector aligned and greater than or equal to 0.");
            }
            base.Seek(offset, origin);
        }

        public override void Close()
        {
            // Only an open stream closes its handle, and it does so before letting the base class
            // close the rest.
            if (this.IsOpen)
            {
                if (this.Handle != null)
                {
                    this.Handle.Close();
                }
                base.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the handle and clears Handle and Geometry only when called from Dispose.
            // The finalizer passes false, so it does nothing here and never reaches base.Dispose.
            if (!this.IsDisposed && disposing)
            {
                if (this.Handle != null)
                {
                    this.Handle.Dispose();
                }
                this.Handle = null;
                this.Geometry = new DeviceInterop.DiskGeometry();
                base.Dispose(true);
            }
        }

        ~RawDiskStream()
        {
            this.Dispose(false);
        }
    }
}
