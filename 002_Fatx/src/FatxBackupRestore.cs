/*
 * Copies raw regions between a FATX device and image files: the whole device, the 4096 bytes at a
 * partition's offset, its allocation table, its file area, or the whole partition. Backups create
 * or replace the file, preset its length, then read the region in chunks of at most the device's
 * LargeBufferSize through DiskSectorAccess and append each chunk. Restores read the file in the
 * same chunk sizes and write each chunk back at the matching device position. Every method first
 * rejects a null argument and a device that is closed or disposed. The static Progress event,
 * shared by all methods, is raised once per chunk.
 */
using System;
using App.Core;

namespace Fatx
{
	public static class FatxBackupRestore
	{
		public delegate void ProgressHandler(byte NewProgress);
		
		/// <summary>
		/// Static, so a handler attached once receives progress from every backup and restore; it
		/// is raised only while at least one handler is attached.
		/// </summary>
		public static event ProgressHandler Progress;
		
		/// <summary>
		/// Images the device from byte 0 for Information.Size bytes into a newly created file.
		/// </summary>
		public static void BackupEntireDevice(FatxDevice device, string filePath)
		{
			if (device == null)
			{
				throw new Exception("FATXBackupResore.BackupEntireDevice: No device specified.");
			}
			
			if (device.IsOpen && !device.IsDisposed)
			{
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					// Presetting the length sizes the image up front; the chunk writes then fill
					// it in order from the start.
					file.Stream.SetLength(device.Information.Size);
					long remaining = device.Information.Size;
					long position = 0L;
					
					while (remaining > 0L)
					{
						// Each chunk must be a multiple of 512 bytes or ReadSectorsAt throws, so
						// LargeBufferSize and the copied length need sector alignment; a 10 MiB
						// device with a 4 MiB buffer copies 4, 4 and 2 MiB.
						long chunkSize = Math.Min(remaining, device.LargeBufferSize);
						byte[] buffer = new byte[chunkSize];
						
						// The in-sector offset this returns is discarded, so the copy relies on
						// position sitting on a sector boundary.
						device.ReadWrite.ReadSectorsAt(position, ref buffer);
						file.Writer.Write(buffer);
						
						if (Progress != null)
						{
							// Computed before remaining is reduced, so it reflects bytes finished
							// before this chunk: 0, 4 and 8 MiB in the 10 MiB example, never the
							// full size.
							Progress((byte)ByteHelpers.CalculatePercentage(device.Information.Size - remaining, device.Information.Size));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.BackupEntireDevice: The specified device is not open.");
			}
		}
		
		/// <summary>
		/// Copies the 4096 bytes, eight sectors, starting at the partition's Offset into a new file
		/// in a single read.
		/// </summary>
		public static void BackupBootSector(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.BackupBootSector: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					file.Stream.SetLength(4096L);
					
					byte[] buffer = new byte[4096];
					partition.Device.ReadWrite.ReadSectorsAt(partition.Offset, ref buffer);
					
					file.Writer.Write(buffer);
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.BackupBootSector: The specified partition's device is not open.");
			}
		}
		
		/// <summary>
		/// The image holds AllocationTable.TableLength bytes read from AllocationTable.Offset;
		/// RestoreAllocationTable rejects files of any other length.
		/// </summary>
		public static void BackupAllocationTable(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.BackupAllocationTable: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					file.Stream.SetLength(partition.AllocationTable.TableLength);
					long remaining = partition.AllocationTable.TableLength;
					// Reads begin at the table's own Offset rather than the partition's and move
					// forward one chunk at a time.
					long position = partition.AllocationTable.Offset;
					
					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, partition.Device.LargeBufferSize);
						byte[] buffer = new byte[chunkSize];
						
						partition.Device.ReadWrite.ReadSectorsAt(position, ref buffer);
						file.Writer.Write(buffer);
						
						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(partition.AllocationTable.TableLength - remaining, partition.AllocationTable.TableLength));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.BackupAllocationTable: The specified partition's device is not open.");
			}
		}
		
		/// <summary>
		/// Copies TotalBytes starting at FileAreaOffset; RestoreFileArea accepts only a file of
		/// exactly this length.
		/// </summary>
		public static void BackupFileArea(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.BackupFileArea: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					file.Stream.SetLength(partition.TotalBytes);
					long remaining = partition.TotalBytes;
					long position = partition.FileAreaOffset;
					
					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, partition.Device.LargeBufferSize);
						byte[] buffer = new byte[chunkSize];
						
						partition.Device.ReadWrite.ReadSectorsAt(position, ref buffer);
						file.Writer.Write(buffer);
						
						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(partition.TotalBytes - remaining, partition.TotalBytes));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.BackupFileArea: The specified partition's device is not open.");
			}
		}
		
		/// <summary>
		/// Copies Size bytes starting at the partition's Offset; RestoreEntirePartition requires
		/// the file to be exactly this length.
		/// </summary>
		public static void BackupEntirePartition(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.BackupEntirePartition: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					file.Stream.SetLength(partition.Size);
					long remaining = partition.Size;
					long position = partition.Offset;
					
					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, partition.Device.LargeBufferSize);
						byte[] buffer = new byte[chunkSize];
						
						partition.Device.ReadWrite.ReadSectorsAt(position, ref buffer);
						file.Writer.Write(buffer);
						
						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(partition.Size - remaining, partition.Size));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.BackupEntirePartition: The specified partition's device is not open.");
			}
		}
		
		/// <summary>
		/// Writes the file back from byte 0 of the device for Information.Size bytes; FileMode.Open
		/// means the file must already exist.
		/// </summary>
		public static void RestoreEntireDevice(FatxDevice device, string filePath)
		{
			if (device == null)
			{
				throw new Exception("FATXBackupResore.RestoreEntireDevice: No device specified.");
			}
			
			if (device.IsOpen && !device.IsDisposed)
			{
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					long remaining = device.Information.Size;
					long position = 0L;

					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, device.LargeBufferSize);
						// ReadBytes is given chunkSize cast to int, so chunk sizes must fit in an
						// int, and WriteSectorsAt then requires the returned array to be a
						// multiple of 512 bytes.
						device.ReadWrite.WriteSectorsAt(position, file.Reader.ReadBytes((int)chunkSize));

						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(device.Information.Size - remaining, device.Information.Size));
						}

						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.RestoreEntireDevice: The specified device is not open.");
			}
		}
		
		/// <summary>
		/// Confirms the file is exactly 4096 bytes before touching the device, then writes the
		/// whole file at the partition's Offset in one call.
		/// </summary>
		public static void RestoreBootSector(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.RestoreBootSector: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
				
				if (fileInfo.Length != 4096L)
				{
					throw new Exception("FATXBackupResore.RestoreBootSector: Invalid boot sector data specified. It must be 4 KB in length.");
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.RestoreBootSector: The specified partition's device is not open.");
			}
			
			// Reached only after the length check passes, because the else branch above always
			// throws.
			partition.Device.ReadWrite.WriteSectorsAt(partition.Offset, System.IO.File.ReadAllBytes(filePath));
		}
		
		/// <summary>
		/// The file length is validated against AllocationTable.TableLength before the device is written,
		/// so an image from a partition with a different table size is refused.
		/// </summary>
		public static void RestoreAllocationTable(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.RestoreAllocationTable: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
				
				if (fileInfo.Length != partition.AllocationTable.TableLength)
				{
					throw new Exception(string.Format("FATXBackupResore.RestoreAllocationTable: Invalid allocation table data specified. It must be {0} in length.", ByteHelpers.FormatSize(partition.AllocationTable.TableLength)));
				}
				
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					long remaining = partition.AllocationTable.TableLength;
					long position = partition.AllocationTable.Offset;
					
					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, partition.Device.LargeBufferSize);
						// Position and remaining advance together, so the file is laid down in
						// order starting at AllocationTable.Offset.
						partition.Device.ReadWrite.WriteSectorsAt(position, file.Reader.ReadBytes((int)chunkSize));

						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(partition.AllocationTable.TableLength - remaining, partition.AllocationTable.TableLength));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.RestoreAllocationTable: The specified partition's device is not open.");
			}
		}
		
		public static void RestoreFileArea(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.RestoreFileArea: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
				
				// The length check runs before the file is opened for copying, so an image of the
				// wrong size leaves the device untouched.
				if (fileInfo.Length != partition.TotalBytes)
				{
					throw new Exception(string.Format("FATXBackupResore.RestoreFileArea: Invalid file area data specified. It must be {0} in length.", ByteHelpers.FormatSize(partition.TotalBytes)));
				}
				
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					long remaining = partition.TotalBytes;
					long position = partition.FileAreaOffset;
					
					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, partition.Device.LargeBufferSize);
						partition.Device.ReadWrite.WriteSectorsAt(position, file.Reader.ReadBytes((int)chunkSize));

						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(partition.TotalBytes - remaining, partition.TotalBytes));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.RestoreFileArea: The specified partition's device is not open.");
			}
		}
		
		public static void RestoreEntirePartition(FatxPartition partition, string filePath)
		{
			if (partition == null)
			{
				throw new Exception("FATXBackupResore.RestoreEntirePartition: No partition specified.");
			}
			
			if (partition.Device.IsOpen && !partition.Device.IsDisposed)
			{
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
				
				// The same guard for the whole partition: an image whose length differs from
				// partition.Size is rejected, and the expected size is formatted into the message.
				if (fileInfo.Length != partition.Size)
				{
					throw new Exception(string.Format("FATXBackupResore.RestoreEntirePartition: Invalid partition data specified. It must be {0} in length.", ByteHelpers.FormatSize(partition.Size)));
				}
				
				using (DiskStreamBase file = new DiskStreamBase(filePath, EndianTypes.LittleEndian, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					long remaining = partition.Size;
					long position = partition.Offset;
					
					while (remaining > 0L)
					{
						long chunkSize = Math.Min(remaining, partition.Device.LargeBufferSize);
						partition.Device.ReadWrite.WriteSectorsAt(position, file.Reader.ReadBytes((int)chunkSize));

						if (Progress != null)
						{
							Progress((byte)ByteHelpers.CalculatePercentage(partition.Size - remaining, partition.Size));
						}
						
						remaining -= chunkSize;
						position += chunkSize;
					}
				}
			}
			else
			{
				throw new Exception("FATXBackupResore.RestoreEntirePartition: The specified partition's device is not open.");
			}
		}
	}
}
