/*
 * Presents a DiskStreamBase as a run of 512-byte sectors and checks every read and write against
 * the byte size fixed at construction. The sector-number methods move whole sectors starting at a
 * sector index. The At methods take a byte position, round it down to its sector start and move
 * whole sectors from there. Each call seeks before it transfers, so no position is carried between
 * calls, and each write flushes the stream before returning.
 */
using System;
using App.Core;

namespace Fatx
{
	public sealed class DiskSectorAccess
	{
		private readonly DiskStreamBase device;
		private readonly long size;
		
		public long SectorCount
		{
			get
			{
				return size / 512;
			}
		}
		
		/// <summary>
		/// The size must be a multiple of 512 so SectorCount divides evenly; 1,000,000 bytes is
		/// refused because 1,000,000 % 512 = 64.
		/// </summary>
		internal DiskSectorAccess(DiskStreamBase blockDevice, long deviceSize)
		{
			if (deviceSize % 512 != 0)
			{
				throw new Exception("DiskUtilities: Invalid disk size specified. It is not sector aligned.");
			}
			
			device = blockDevice;
			size = deviceSize;
		}
		
		public byte[] ReadSectors(uint startSector, int count)
		{
			if (count < 0)
			{
				throw new Exception("DiskUtilities.ReadSectorDataSector: Invalid count specified. It must be greater than or equal to 0.");
			}
			
			// The range is checked before the zero-count shortcut, so even a zero count needs
			// startSector no greater than SectorCount.
			if (startSector + count > SectorCount)
			{
				throw new Exception("DiskUtilities.ReadSectorDataSector: Invalid starting sector/count specified. They must fit within the size of the device.");
			}
			
			if (count == 0)
			{
				return new byte[] {};
			}
			
			device.Seek(startSector * 512L);
			return device.Reader.ReadBytes(512 * count);
		}
		
		/// <summary>
		/// Reads data.Length bytes from the start of position's sector and replaces the array; the
		/// return is position's offset in that first sector, so position 1000 seeks to 512 and
		/// returns 488.
		/// </summary>
		public int ReadSectorsAt(long position, ref byte[] data)
		{
			if (position < 0L)
			{
				throw new Exception("DiskUtilities.ReadSectorDataPosition: Invalid position specified. It must be greater than or equal to 0.");
			}

			if (data.Length % 512 != 0)
			{
				throw new Exception("DiskUtilities.ReadSectorDataPosition: Invalid recipient data array specified. The contents are not sector aligned.");
			}

			// Bounds the end of the aligned transfer rather than position plus length: position
			// 1000 with 1024 bytes needs 512 + 1024 to be no more than size.
			if (position - (position % 512) + data.Length > size)
			{
				throw new Exception("DiskUtilities.ReadSectorDataPosition: Invalid position/count specified. They must fit within the size of the device.");
			}

			device.Seek(position - (position % 512));
			data = device.Reader.ReadBytes(data.Length);

			return (int)(position % 512);
		}
		
		public void WriteSectors(uint startSector, byte[] data)
		{
			if (data == null)
			{
				throw new Exception("DiskUtilities.WriteSectorDataSector: No data array specified.");
			}
			
			if (data.Length % 512 != 0)
			{
				throw new Exception("DiskUtilities.WriteSectorDataSector: Invalid data array specified. The contents are not sector aligned.");
			}
			
			if (startSector + (data.Length / 512) > SectorCount)
			{
				throw new Exception("DiskUtilities.WriteSectorDataSector: Invalid starting sector/data specified. They must fit within the size of the device.");
			}
			
			if (data.Length == 0)
			{
				return;
			}
			
			device.Seek(startSector * 512L);
			device.Writer.Write(data);
			// The flush pushes the written sectors out to the device before the method returns.
			device.Stream.Flush();
		}
		
		public void WriteSectorsAt(long position, byte[] data)
		{
			if (position < 0L)
			{
				throw new Exception("DiskUtilities.WriteSectorDataPosition: Invalid position specified. It must be greater than or equal to 0.");
			}
			
			if (data == null)
			{
				throw new Exception("DiskUtilities.WriteSectorDataPosition: No data array specified.");
			}
			
			if (data.Length % 512 != 0)
			{
				throw new Exception("DiskUtilities.WriteSectorDataPosition: Invalid data array specified. The contents are not sector aligned.");
			}
			
			if (position - (position % 512) + data.Length > size)
			{
				throw new Exception("DiskUtilities.WriteSectorDataPosition: Invalid position/data specified. They must fit within the size of the device.");
			}
			
			device.Seek(position - (position % 512));
			device.Writer.Write(data);
			device.Stream.Flush();
		}
	}
}
