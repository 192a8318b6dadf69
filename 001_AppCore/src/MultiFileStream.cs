/*
 * Presents several existing files as one continuous stream, in list order, opened unbuffered,
 * write-through and for random access. The logical position is the active file's local position
 * plus _FileIosOffset. Reads and writes arrive through MultiFileReader and EndianStreamWriter,
 * which call ReadInternal and WriteInternal. These fill or drain the active file and step to the
 * next file when it is used up. Seek maps a sector-aligned logical position back to a file index
 * and local offset. Close releases the files but keeps the object; Dispose also clears its
 * references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Core
{
    public sealed class MultiFileStream : DiskStreamBase
    {
        /// <summary>
        /// One stream per entry in FileLocations, in the same order; the list order defines the
        /// logical byte order.
        /// </summary>
        private List<DiskStreamBase> _FileIos;
        /// <summary>
        /// Index of the active file; Stream, Reader, Writer, FileLocation and Position all follow
        /// it.
        /// </summary>
        private int _FileIosIndex;
        /// <summary>
        /// Logical position at which the active file starts, that is, the sum of the lengths of all
        /// earlier files.
        /// </summary>
        private long _FileIosOffset;
        private List<string> _FileLocations;

        public MultiFileStream(List<string> fileLocations, EndianTypes endianType)
        {
            // An empty list is rejected because ActiveFileIO would have no file to point at.
            if (fileLocations.Count <= 0) throw new Exception("MultiFileIO: Invalid file locations list specified. There are no files in the list.");
            FileLocations = fileLocations;
            EndianType = endianType;

            // Get file IO instances of all the locations specified
            _FileIos = new List<DiskStreamBase>(fileLocations.Count);
            try
            {
                foreach (var f in fileLocations.Select(
                    fi => new DiskStreamBase(new FileStream(DeviceInterop.CreateFile(fi, DeviceInterop.FileAccessMode.GenericReadWrite, DeviceInterop.FileShareMode.Read, IntPtr.Zero, DeviceInterop.FileCreationMode.OpenExisting, DeviceInterop.FileFlags.NoBuffering | DeviceInterop.FileFlags.RandomAccess | DeviceInterop.FileFlags.WriteThrough, IntPtr.Zero), FileAccess.ReadWrite), endianType)))
                {
                    _FileIos.Add(f);
                }
            }
            catch
            {
                // A file that cannot be opened closes the ones opened before it.
                _FileIos.ForEach(f => f.Close());
                throw;
            }

            // Set up the FileIO instances with the overridden reader/writer
            for (int i = 0; i < _FileIos.Count; i++)
            {
                // MultiFileReader hands this.Stream to its base constructor, and Stream follows
                // _FileIosIndex. The index must therefore point at file i while that file's reader
                // and writer are built.
                _FileIosIndex = i; // Set the index pointer to the current file IO we're setting up
                _FileIos[i].Reader = new MultiFileReader(this);
                _FileIos[i].Writer = new EndianStreamWriter(this);
            }

            // Reset the index for initial use
            _FileIosIndex = 0;

            // Set the file IO open to true initially
            IsOpen = true;
        }

        private DiskStreamBase ActiveFileIO
        {
            get { return _FileIos[_FileIosIndex]; }
        }

        public override BinaryReaderEx Reader
        {
            get { return ActiveFileIO.Reader; }
        }

        public override BinaryWriterEx Writer
        {
            get { return ActiveFileIO.Writer; }
        }

        public List<string> FileLocations
        {
            get { return _FileLocations; }
            private set { _FileLocations = value; }
        }

        public override string FileLocation
        {
            get { return ActiveFileIO.FileLocation; }
        }

        public override Stream Stream
        {
            get { return ActiveFileIO.Stream; }
        }

        public override long Position
        {
            // Example: with a first file of 0x400 bytes and the second file active at local 0x100,
            // Position is 0x500.
            get { return Stream.Position + _FileIosOffset; }
            set { Rewind(value); }
        }

        public override long Length
        {
            // Recomputed on every call from the individual file lengths.
            get { return _FileIos.Sum(f => f.Length); }
        }

        internal int ReadInternal(byte[] data, int offset, int count)
        {
            if (IsOpen && !IsDisposed)
            {
                if (data == null) throw new Exception("MultiFileIO.Read: No recipient data array specified.");
                if (offset < 0) throw new Exception("MultiFileIO.Read: Invalid offset specified. It must be greater than or equal to 0.");
                if (count < 0) throw new Exception("MultiFileIO.Read: Invalid count specified. It must be greater than or equal to 0.");
                if ((offset + count) > data.Length) throw new Exception("MultiFileIO.Read: Invalid offset/count specified. They must fit within the size of the data.");
                if (count == 0) return 0;

                int stillToRead = count;
                while (stillToRead != 0)
                {
                    // Once the active file is used up, the read moves on to the next file and adds
                    // the finished file's length to the running offset.
                    if (Stream.Length == Stream.Position)
                    {
                        _FileIosOffset += Stream.Length;
                        _FileIosIndex++;
                        ActiveFileIO.Rewind(0); // Reset the position of the new stream to prevent overflow bugs
                    }

                    // Takes the smaller of the bytes still wanted and the bytes left in the active
                    // file. Example: first file 0x400 bytes at local 0x300, count 0x200. Then
                    // 0x100 bytes come from the first file, the switch above happens, and the
                    // remaining 0x100 come from the start of the second file.
                    int blockSizeToRead = (int)((stillToRead > (Stream.Length - Stream.Position)) ? (Stream.Length - Stream.Position) : stillToRead);
                    // Reads the active file's underlying stream directly; calling Reader.Read
                    // instead would route back into ReadInternal.
                    Reader.BaseStream.Read(data, offset, blockSizeToRead);
                    stillToRead -= blockSizeToRead;
                    offset += blockSizeToRead;
                }
            }
            else
            {
                throw new Exception("MultiFileIO.Read: The multi file IO is not open.");
            }

            // Return the total number of bytes read
            return count;
        }

        internal void WriteInternal(byte[] data, int offset, int count)
        {
            if (IsOpen && !IsDisposed)
            {
                if (data == null) throw new Exception("MultiFileIO.Write: No data array specified.");
                if (offset < 0) throw new Exception("MultiFileIO.Write: Invalid offset specified. It must be greater than or equal to 0.");
                if (count < 0) throw new Exception("MultiFileIO.Write: Invalid count specified. It must be greater than or equal to 0.");
                if ((offset + count) > data.Length) throw new Exception("MultiFileIO.Write: Invalid offset/count specified. They must fit within the size of the data.");
                if (count == 0) return;

                // Same walk as ReadInternal, but count itself is consumed as the loop counter.
                while (count != 0)
                {
                    if (Stream.Length == Stream.Position)
                    {
                        _FileIosOffset += Stream.Length;
                        _FileIosIndex++;
                        ActiveFileIO.Rewind(0); // Reset the position of the new stream to prevent overflow bugs
                    }

                    // Each block stops at the active file's current length, so this method does
                    // not extend any file. Data is split across a file boundary in the same way as
                    // reads.
                    int blockSizeToWrite = ((count > (Stream.Length - Stream.Position)) ? (int)(Stream.Length - Stream.Position) : count);
                    Writer.BaseStream.Write(data, offset, blockSizeToWrite);
                    count -= blockSizeToWrite;
                    offset += blockSizeToWrite;
                }
            }
            else
            {
                throw new Exception("MultiFileIO.Write: The multi file IO is not open.");
            }
        }

        public override void Rewind(long position)
        {
            Seek(position, SeekOrigin.Begin);
        }

        public override void Seek(long offset, SeekOrigin origin)
        {
            // A current- or end-relative offset is turned into the overall position first.
            if (origin == SeekOrigin.Current) offset += Position;
            else if (origin == SeekOrigin.End) offset += Length;
            // The 0x200 alignment matches 512-byte sectors, which unbuffered file access requires
            // for positions. The check runs after the origin is resolved, so a relative seek must
            // also land on a sector boundary.
            if (offset % 0x200 != 0) throw new Exception("MultiFileIO.SetPosition: Invalid position specified. It must be sector aligned and greater than or equal to 0.");
            if (offset < 0) throw new Exception("MultiFileIO.SetPosition: Invalid position specified. It must be greater than or equal to 0.");

            // Calculate node index and local node offset
            long tempPosition = offset;
            int index = 0;
            // Example with files of 0x400 and 0x800 bytes, seeking to 0x600: 0x600 is not below
            // 0x400, so it drops to 0x200 at index 1. Then 0x200 is below 0x800 and the walk
            // stops.
            while (tempPosition >= _FileIos[index].Stream.Length)
            {
                tempPosition -= _FileIos[index++].Stream.Length;
            }

            // Set the new FileIO node and its new local position
            _FileIosIndex = index;
            _FileIos[index].Seek(tempPosition, SeekOrigin.Begin);
            // In the example above this is 0x600 - 0x200 = 0x400, the length of the first file,
            // which keeps Position consistent with the new file and offset.
            _FileIosOffset = offset - tempPosition;
        }

        public override string ToString()
        {
            if (IsOpen && !IsDisposed)
            {
                return string.Concat(FileLocations.Count, " File(s)");
            }
            return "(Closed/Disposed)";
        }

        public override void Close()
        {
            // A second Close does nothing.
            if (!IsOpen) return;

            // Close all
            if (_FileIos != null)
            {
                // Each file is closed, but the list and FileLocations are kept; only Dispose
                // clears them.
                foreach (DiskStreamBase f in _FileIos.Where(a => a != null))
                {
                    f.Close();
                }
            }

            // Set to default
            _FileIosIndex = 0;
            _FileIosOffset = 0;
            IsOpen = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // Only an explicit Dispose does this work; the finalizer passes false, so nothing
                // is released from there.
                if (disposing)
                {
                    // Dispose all
                    if (_FileIos != null)
                    {
                        foreach (DiskStreamBase f in _FileIos.Where(a => a != null))
                        {
                            f.Dispose();
                        }
                    }

                    // Set up the class for a gc collection
                    // ReSharper disable RedundantAssignment
                    _FileIos = null;
                    _FileIosIndex = 0;
                    _FileIosOffset = 0;
                    FileLocations = null;
                    Stream = null;
                    Reader = null;
                    Writer = null;
                    FileLocation = null;
                    IsOpen = false;
                    // ReSharper restore RedundantAssignment
                    IsDisposed = true;
                }
            }
        }

        ~MultiFileStream()
        {
            Dispose(false);
        }
    }
}
