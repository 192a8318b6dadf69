using System;
using System.IO;

namespace Fatx
{
	/// <summary>
	/// Provides a stream for FATX files.
	/// </summary>
	public sealed class FatxFileStream : Stream
	{
		/// <summary>
		/// The parent FATX drive.
		/// </summary>
		private FatxDevice device;

		/// <summary>
		/// Whether or not the stream is dirty; used in Close() to tell whether or not the file contents need updating.
		/// </summary>
		private bool isDirty = false;

		/// <summary>
		/// The current position in the stream.
		/// </summary>
		private long position = 0;

		/// <summary>
		/// The file mode for opening the file, as specified in the constructor.
		/// </summary>
		private FileMode fileMode;

		/// <summary>
		/// The file access level for opening the file, as specified in the constructor.
		/// </summary>
		private readonly FileAccess fileAccess;

		/// <summary>
		/// The file share level for opening the file, as specified in the constructor.
		/// </summary>
		private readonly FileShare fileShare;

		/// <summary>
		/// Whether or not the file is being opened for reading; if so, then the file can be opened with read access.
		/// </summary>
		private readonly bool sharedForRead;

		/// <summary>
		/// Whether or not the file is being opened for writing; if so, then the file can be opened with write access.
		/// </summary>
		private readonly bool sharedForWrite;

		/// <summary>
		/// Whether or not the stream is currently open.
		/// </summary>
		private bool isOpen;

		/// <summary>
		/// Whether or not the stream is currently disposed.
		/// </summary>
		private bool isDisposed;

		/// <summary>
		/// The file represented in this stream.
		/// </summary>
		private FatxItem file;

		/// <summary>
		/// Initializes a new instance of the FatxFileStream class.
		/// </summary>
		/// <param name="parentDevice">The parent FATX drive.</param>
		/// <param name="path">The path of the file within the FATX drive that will be represented in the stream.</param>
		/// <param name="mode">The file mode.</param>
		/// <param name="access">The file access level.</param>
		/// <param name="share">The file share level.</param>
		public FatxFileStream(FatxDevice parentDevice, string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.Read)
		{
			fileMode = mode;
			fileAccess = access;
			fileShare = share;
			device = parentDevice;
			// A null result is taken below to mean that nothing exists at this path.
			File = device.GetItemFromLocation(path);
			// A path naming a directory is refused before any mode handling, so no mode can
			// create, truncate or open a directory item.
			if (File != null && File.Attribute == FatxItem.ItemAttribute.Directory)
				throw new Exception("FATXStream: Invalid file specified. It is a directory.");
			// The item's ShareMode holds the share level left by the previous opener, and None
			// means that opener allows no other stream. It has to be checked before this stream
			// stores its own share level on the item, because after that the check would only see
			// this stream's setting, and before any mode empties the file.
			if (File != null && File.ShareMode == FileShare.None)
				throw new Exception(
					string.Format("FATXStream: {0} is currently being used by another process.",
								  Path.GetFileName(path)));
			// The previous opener's share level is turned into these flags, which CanRead and
			// CanWrite require together with the requested access. A file that does not exist yet
			// is created below as a new item, which any opener may share.
			if (File != null && File.ShareMode == FileShare.Read)
				sharedForRead = true;
			if (File != null && File.ShareMode == FileShare.Write)
				sharedForWrite = true;
			if (File == null || File.ShareMode == FileShare.ReadWrite)
			{
				sharedForRead = true;
				sharedForWrite = true;
			}
			// Create, Truncate and Append go through SetLength and Length, which need an open
			// stream.
			IsOpen = true;
			switch (mode)
			{
				case FileMode.CreateNew:
					// CreateNew only goes ahead when nothing exists at the path.
					if (File != null)
						throw new Exception(string.Format("FATXStream: {0} already exists.", Path.GetFileName(path)));
					File = device.CreateFile(path);
					break;
				case FileMode.Create:
					if (File != null)
						SetLength(0);
					else
						File = device.CreateFile(path);
					break;
				case FileMode.OpenOrCreate:
					if (File == null)
						File = device.CreateFile(path);
					break;
				case FileMode.Open:
				case FileMode.Truncate:
					if (File == null)
						throw new Exception(string.Format("FATXStream: {0} not found.", Path.GetFileName(path)));
					if (mode == FileMode.Truncate)
						SetLength(0);
					break;
				case FileMode.Append:
					if (File == null)
						throw new Exception(string.Format("FATXStream: {0} not found.", Path.GetFileName(path)));
					Position = Length;
					break;
			}
			File.Open();
			// From here on, other streams opened on this item are limited by this stream's share
			// level. Close puts ReadWrite back so that later opens are allowed again.
			File.ShareMode = fileShare;
		}

		/// <summary>
		/// Initializes a new instance of the FatxFileStream class.
		/// </summary>
		/// <param name="parentDevice">The parent FATX drive.</param>
		/// <param name="item">The file within the FATX drive that will be represented in the stream.</param>
		/// <param name="mode">The file mode.</param>
		/// <param name="access">The file access level.</param>
		/// <param name="share">The file share level.</param>
		public FatxFileStream(FatxDevice parentDevice, FatxItem item, FileMode mode = FileMode.Open, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.Read)
		{
			if (item == null)
				throw new Exception("FATXStream: No file specified.");
			if (item.Attribute == FatxItem.ItemAttribute.Directory)
				throw new Exception("FATXStream: Invalid file specified. It is a directory.");
			fileMode = mode;
			fileAccess = access;
			fileShare = share;
			device = parentDevice;
			File = item;
			// As in the path constructor, the share level from the previous opener is checked
			// before this stream's own level replaces it, and before Truncate empties the file.
			if (item.ShareMode == FileShare.None)
				throw
					new Exception(
						string.Format("FATXStream: {0} is currently being used by another process.", item.Name));
			if (item.ShareMode == FileShare.Read)
				sharedForRead = true;
			if (item.ShareMode == FileShare.Write)
				sharedForWrite = true;
			if (item.ShareMode == FileShare.ReadWrite)
			{
				sharedForRead = true;
				sharedForWrite = true;
			}
			IsOpen = true;
			switch (mode)
			{
				case FileMode.CreateNew:
				case FileMode.Create:
				case FileMode.OpenOrCreate:
					// This constructor only receives an existing item and has no path to create
					// one from, so the creating modes are refused.
					throw new Exception("FATXStream: FileMode not supported in this constructor.");
				case FileMode.Open:
				case FileMode.Truncate:
					if (mode == FileMode.Truncate)
						SetLength(0);
					break;
				case FileMode.Append:
					Position = Length;
					break;
			}
			item.Open();
			item.ShareMode = fileShare;
		}

		#region Status Bools

		/// <summary>
		/// Gets whether or not the stream is currently open.
		/// </summary>
		public bool IsOpen { get { return isOpen; } private set { isOpen = value; } }

		/// <summary>
		/// Gets whether or not the stream is currently disposed.
		/// </summary>
		public bool IsDisposed { get { return isDisposed; } private set { isDisposed = value; } }

		#endregion Status Bools

		/// <summary>
		/// Gets the file represented in this stream.
		/// </summary>
		public FatxItem File { get { return file; } private set { file = value; } }

		/// <summary>
		/// Gets or sets the current position in the stream.
		/// </summary>
		public override long Position
		{
			get
			{
				if (!IsOpen) throw new Exception("FATXStream.Position: The FATX stream is not open.");
				if (!CanSeek) throw new Exception("FATXStream.Position: Seeking is not supported.");
				return position;
			}
			set
			{
				if (IsOpen && !IsDisposed)
				{
					if (!CanSeek)
						throw new Exception("FATXStream.Position: Seeking is not supported.");
					if (value < 0 || value > uint.MaxValue)
						throw new Exception(
							"FATXStream.Position: Invalid position specified. It must be greater than or equal to 0 and less than uint.MaxValue.");
				}
				else
					throw new Exception("FATXStream.Position: The FATX stream is not open.");
				position = value;
			}
		}

		/// <summary>
		/// Gets the length of the stream.
		/// </summary>
		public override long Length
		{
			get
			{
				if (IsOpen && !IsDisposed)
				{
					if (!CanSeek) throw new Exception("FATXStream.Length: Seeking is not supported.");
				}
				else
					throw new Exception("FATXStream.Length: The FATX stream is not open.");
				return File.Size;
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
		/// </summary>
		public override bool CanRead
		{
			get
			{
				return (sharedForRead && (fileAccess == FileAccess.Read || fileAccess == FileAccess.ReadWrite));
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
		/// </summary>
		public override bool CanWrite
		{
			get
			{
				return (sharedForWrite && (fileAccess == FileAccess.Write || fileAccess == FileAccess.ReadWrite));
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
		/// </summary>
		public override bool CanSeek { get { return true; } }

		/// <summary>
		/// When overridden in a derived class, sets the length of the current stream.
		/// </summary>
		/// <param name="NewSize">The size to set the file to.</param>
		public override void SetLength(long NewSize)
		{
			if (IsOpen && !IsDisposed)
			{
				if (NewSize < 0)
					throw new Exception("FATXStream.SetLength: Negative values are not valid.");
				if (CanSeek && CanWrite)
				{
					// The device takes the size as a uint, so the largest size accepted is
					// 4294967295 bytes, one byte short of 4 GiB.
					if (NewSize > uint.MaxValue)
						throw new Exception("FATXStream.SetLength: Specified size is too large; must be <= 4 GB.");
				}
				else
					throw new Exception("FATXStream.SetLength: Seeking/writing not supported.");
			}
			else
				throw new Exception("FATXStream.SetLength: The FATX stream is not open.");
			// NewSize has been checked to lie between 0 and uint.MaxValue, so this cast keeps its
			// full value.
			device.SetFileSize(File, (uint) NewSize);
		}

		/// <summary>
		/// Sets the position in the current stream to the specified value.
		/// </summary>
		/// <param name="offset">The new position within the current stream.</param>
		/// <param name="origin">A value of type System.IO.SeekOrigin indicating the reference point used to obtain the new position.</param>
		public void SeekAt(long offset, SeekOrigin origin)
		{
			Seek(offset, origin);
		}

		/// <summary>
		/// Sets the position in the current stream to the specified value.
		/// </summary>
		/// <param name="offset">The new position within the current stream.</param>
		public void SeekFromStart(long offset)
		{
			Seek(offset, SeekOrigin.Begin);
		}

		/// <summary>
		/// When overridden in a derived class, sets the position in the current stream to the specified value.
		/// </summary>
		/// <param name="offset">The byte offset relative to origin.</param>
		/// <param name="origin">A value of type System.IO.SeekOrigin indicating the reference point used to obtain the new position.</param>
		/// <returns>The new position within the stream.</returns>
		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					this.Position = offset;
					break;
				case SeekOrigin.Current:
					// This goes through the Position property, so the same open and seek checks
					// apply as for SeekOrigin.Begin.
					this.Position += offset;
					break;
				case SeekOrigin.End:
					this.Position = Length + offset;
					break;
			}
			return this.Position;
		}

		/// <summary>
		/// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
		/// </summary>
		public override void Close()
		{
			// A closed stream returns at once, so a second Close, or a Dispose after Close, does
			// not touch the item or the device again.
			if (!IsOpen) return;
			// The modification time is stamped and the entry written back only if Write ran since
			// opening. A stream that only read leaves LastWriteTime unchanged.
			if (isDirty)
			{
				File.LastWriteTime = DateTime.Now;
				device.UpdateItem(File);
			}
			isDirty = false;
			File.ShareMode = FileShare.ReadWrite;
			// A stream that is later reopened starts again at offset 0.
			position = 0;
			IsOpen = false;
		}

		/// <summary>
		/// Releases all resources used by the FatxFileStream.
		/// </summary>
		public void ReleaseResources()
		{
			Dispose(true);
			// Dispose(true) has already done the cleanup, so the finalizer does not need to run.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the FatxFileStream and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					// Close must run before File and device are cleared, because it uses both to
					// stamp the time and reset the share level.
					Close();
					File = null;
					device = null;
					IsDisposed = true;
				}
			}
		}

		/// <summary>
		/// Allows a FatxFileStream to attempt to free resources and perform other cleanup operations before it is reclaimed by garbage collection.
		/// </summary>
		~FatxFileStream()
		{
			Dispose(false);
		}

		/// <summary>
		/// When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.
		/// </summary>
		public override void Flush() { }

		/// <summary>
		/// Reads a byte from the stream and advances the position within the stream by one byte, or returns -1 if at the end of the stream.
		/// </summary>
		/// <returns>The unsigned byte cast to an Int32.</returns>
		public override Int32 ReadByte()
		{
			// The end check comes first so that -1 is returned. Otherwise Read would read nothing
			// and the new array's default 0 would be returned as if it were data.
			if (Position >= Length)
				return -1;
			byte[] Bytes = new byte[1];
			Read(Bytes, 0, 1);
			return Bytes[0];
		}

		/// <summary>
		/// When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
		/// </summary>
		/// <param name="Bytes">An array of type Byte to be read.</param>
		/// <param name="Offset">The location in the buffer at which to begin reading.</param>
		/// <param name="Count">The maximum number of bytes to be read from the current stream.</param>
		/// <returns>The number of bytes read.</returns>
		public override Int32 Read(byte[] Bytes, Int32 Offset, Int32 Count)
		{
			if (!IsOpen || IsDisposed)
				throw new Exception("FATXStream.Read: The FATX stream is not open.");
			// Position is read before the call, and the stream moves on only by the count the
			// device actually returned. That count can be less than Count near the end of the
			// file.
			Int32 ReadBytes = device.ReadFileBytes(File, Position, ref Bytes, Offset, Count);
			Position += ReadBytes;
			return ReadBytes;
		}

		/// <summary>
		/// When overridden in a derived class, writes a byte to the current position in the stream and advances the position within the stream by one byte.
		/// </summary>
		/// <param name="Value">The byte to write to the stream.</param>
		public override void WriteByte(byte Value)
		{
			Write(new[] {Value}, 0, 1);
		}

		/// <summary>
		/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
		/// </summary>
		/// <param name="Bytes">An array of type Byte.</param>
		/// <param name="Offset">The location in the buffer at which to begin writing.</param>
		/// <param name="Count">The number of bytes to be written to the current stream.</param>
		public override void Write(byte[] Bytes, Int32 Offset, Int32 Count)
		{
			if (!IsOpen || IsDisposed)
				throw new Exception("FATXStream.Write: The FATX stream is not open.");
			if (!CanWrite)
				throw new Exception("FATXStream.Write: Writing is not supported.");
			device.WriteFileBytes(File, Position, Bytes, Offset, Count);
			// Unlike Read, this advances by the requested Count rather than by a count reported by
			// the device.
			Position += Count;
			// This marks the stream dirty so that Close stamps LastWriteTime and writes the entry
			// back.
			isDirty = true;
		}
	}
}
