/*
 * Holds one 64-byte directory entry of a FAT-style table. Read takes from a reader the 40 name
 * bytes, a packed flag byte, three 24-bit block values, a directory index, a four-byte bounds
 * field and two packed timestamps, then calls Validate to classify the entry and tidy its name and
 * times. Name is decoded lazily from the raw bytes and cached, and the setter replaces both the
 * bytes and the cache. Timestamps stay packed and are converted through ByteHelpers on every get.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using App.Core;

namespace Fatx
{
    public sealed class FileSystemItem
    {
        /// <summary>
        /// Codes written to ValidityState by Validate; an entry that passes every check keeps the
        /// field's default of 0.
        /// </summary>
        private const byte DIR_ENTRY_UNALLOCATED = 1;
        private const byte DIR_ENTRY_INVALID = 2;

        /// <summary>
        /// Raw 40-byte name field; the setter always swaps in a fresh 40-byte array that is zero
        /// after the name.
        /// </summary>
        private byte[] nameBytes;
        private string name;
        private bool nameCached;
        /// <summary>
        /// Low six bits of the flag byte, so 0 to 63; zero marks the entry deleted, and anything
        /// above 40 makes the name decode fail.
        /// </summary>
        private byte nameLength;
        private int creationTime;
        private int lastWriteTime;
        private ItemKind attribute;
        private bool isContiguous;
        private uint validDataBlocks;
        private uint allocationBlocks;
        private uint firstBlockNumber;
        private short directoryIndex;
        private byte validityState;
        private ItemBounds bounds;

        /// <summary>
        /// Leaves every field at its default, so Read must run before the entry is used.
        /// </summary>
        internal FileSystemItem() { }

        public string Name
        {
            get
            {
                if (nameCached) return name;

                try
                {
                    if (this.IsDeleted) // If empty, find where valid chars terminate.
                    {
                        // Deleted entries carry no length, so the name runs to the first zero byte
                        // in the field; e.g. 's','a','v','e',0 stops at i = 4, and Remove(4, 36)
                        // drops the unused NUL chars.
                        var chars = new Char[40];
                        byte i = 0;
                        for (; i < 40; i++)
                        {
                            if (nameBytes[i] == 0) break;
                            chars[i] = (char)nameBytes[i];
                        }
                        name = new String(chars);
                        name = name.Remove(i, 40-i);
                    }
                    else
                    {
                        // Live entries trust nameLength, and each byte becomes the char with the
                        // same code; a length above 40 indexes past nameBytes and lands in the
                        // catch below.
                        var chars = new Char[nameLength];
                        for (int i = 0; i < nameLength; i++)
                            chars[i] = (char)nameBytes[i];
                        name = new String(chars);
                    }
                    nameCached = true;
                    return name;
                }
                catch (Exception)
                {
                    // The empty result is cached, so a failed decode is not retried, and Validate
                    // then sees an empty name.
                    name = String.Empty;
                    nameCached = true;
                    return name;
                }
            }
            set
            {
                if (this.IsDeleted)
                    throw new Exception(String.Format("STFSFileSystemItem.Name: {0} is deleted and cannot be renamed.", this.Name));
                if (!FileNameValidator.IsValidFileName(value))  // Not a worthy name.
                    throw new Exception(String.Format("STFSFileSystemItem.Name: \"{0}\" is not a valid name that meets STFS specifications.", value));
                // Each char is cut to its low byte, so only single-byte codes survive, and the
                // rest of the buffer stays zero.
                var newName = new byte[40];
                for (int i = 0; i < value.Length; i++) newName[i] = (byte)value[i];
                nameBytes = newName;
                nameLength = (byte)value.Length;
                name = value;
                nameCached = true;
            }
        }

        public ItemKind Attribute
        {
            get { return attribute; }
            internal set { attribute = value; }
        }

        internal bool IsContiguous
        {
            get { return isContiguous; }
            private set { isContiguous = value; }
        }

        internal uint ValidDataBlocks
        {
            get { return validDataBlocks; }
            private set { validDataBlocks = value; }
        }

        internal uint AllocationBlocks
        {
            get { return allocationBlocks; }
            private set { allocationBlocks = value; }
        }

        internal uint FirstBlockNumber
        {
            get { return firstBlockNumber; }
            private set { firstBlockNumber = value; }
        }

        internal short DirectoryIndex
        {
            get { return directoryIndex; }
            set { directoryIndex = value; }
        }

        internal byte ValidityState
        {
            get { return validityState; }
            private set { validityState = value; }
        }

        public ItemBounds Bounds
        {
            get { return bounds; }
            internal set { bounds = value; }
        }

        public DateTime CreationTime
        {
            get
            {
                // When ByteHelpers yields DateTime.MinValue the current time is stored in its
                // place, so merely reading this property can change the entry.
                var d = ByteHelpers.ToDateTime(creationTime);
                if (d == DateTime.MinValue)
                {
                    d = DateTime.Now;
                    this.CreationTime = d; // Correct problem.
                }
                return d;
            }
            set { creationTime = ByteHelpers.ToFatTime(value); }
        }

        public DateTime LastWriteTime
        {
            get
            {
                // The same substitution as CreationTime, applied to the last-write stamp.
                var d = ByteHelpers.ToDateTime(lastWriteTime);
                if (d == DateTime.MinValue)
                {
                    d = DateTime.Now;
                    this.LastWriteTime = d; // Correct problem.
                }
                return d;
            }
            set { lastWriteTime = ByteHelpers.ToFatTime(value); }
        }

        public bool IsDeleted
        {
            // Deletion is judged by a zero name length alone, not by ValidityState.
            get { return nameLength == 0; }
        }

        internal void Read(BinaryReaderEx reader)
        {
            // First 0x28 bytes are the name.
            nameBytes = reader.ReadBytes(0x28);
            // Worked example: 0xC5 gives nameLength 5 from the low six bits, sets bit 6 for
            // contiguous and bit 7 for folder.
            var b = reader.ReadByte();
            nameLength = (byte)(b & 63);
            // Bit 7 is mapped onto the enum, so the enum values need not match the bit's value.
            Attribute = ((b >> 7) & 1) == 1 ? ItemKind.Folder : ItemKind.File;
            IsContiguous = ((b >> 6) & 1) == 1;

            ValidDataBlocks = reader.ReadUInt24(EndianTypes.LittleEndian);
            AllocationBlocks = reader.ReadUInt24(EndianTypes.LittleEndian);
            FirstBlockNumber = reader.ReadUInt24(EndianTypes.LittleEndian);
            // The three block numbers are 3-byte little-endian values; this and the following
            // reads use the reader's default order.
            DirectoryIndex = reader.ReadInt16();

            // Next four bytes are either the start and end bound of a directory
            //   or the size of the file.

            Bounds = Attribute == ItemKind.Folder
                ? new ItemBounds
                {
                    FirstChildDirectoryIndex = reader.ReadUInt16(),
                    LastChildDirectoryIndex = reader.ReadUInt16(),
                }
                : new ItemBounds { Size = reader.ReadUInt32(), };

            // Both stamps are stored as read; conversion and any replacement happen later in
            // Validate and the getters.
            creationTime = reader.ReadInt32();
            lastWriteTime = reader.ReadInt32();

            // This must come last, because it decodes Name and may rewrite the timestamps and the
            // name from the fields set above.
            Validate();
        }

        private void Validate()
        {
            // This first use of Name decodes and caches it; with zero length, an empty name means
            // the slot was never used, while a non-empty one is a deleted entry that keeps its old
            // name.
            if (nameLength == 0 && String.IsNullOrEmpty(this.Name))
            {
                ValidityState = DIR_ENTRY_UNALLOCATED;
                return;
            }

            // Lengths 41 to 63 fit in the six-bit field but not in the 40-byte name buffer.
            if (nameLength > 0x28)
            {
                ValidityState = DIR_ENTRY_INVALID;
                return;
            }

            if (!FileNameValidator.IsValidFileName(this.Name))
            {
                ValidityState = DIR_ENTRY_INVALID;
                return;
            }

            // Only exact zeros are replaced here; other unconvertible stamps are left to the
            // property getters.
            if (this.creationTime == 0) creationTime = ByteHelpers.ToFatTime(DateTime.Now);
            if (this.lastWriteTime == 0) lastWriteTime = ByteHelpers.ToFatTime(DateTime.Now);


            // Fixes Name for strange dot issue
            int amount = 0;
            // Trailing dots are stripped, e.g. "save.." becomes "save". A live entry goes through
            // the setter, so the trimmed name must also pass FileNameValidator or an exception is
            // thrown; the setter refuses deleted entries, so their cached name is trimmed alone.
            for (int i = this.Name.Length - 1; i >= 0; i--)
                if ((byte)this.Name[i] == 0x2E) amount++; else break;
            if (amount > 0 && this.IsDeleted)
                name = name.Remove(name.Length - amount, amount);
            else if (amount > 0)
                this.Name = this.Name.Remove(this.Name.Length - amount, amount);
        }

        public override string ToString()
        {
            // Example: a deleted folder named "save" gives "[Deleted Folder] save".
            return String.Format("[{2}{0}] {1}", this.Attribute == ItemKind.Folder ? "Folder" : "File", this.Name, this.IsDeleted ? "Deleted " : String.Empty);
        }

        #region "Enums and Structs."

        /// <summary>
        /// Read sets these from bit 7 of the flag byte, 1 giving Folder and 0 giving File.
        /// </summary>
        public enum ItemKind : byte
        {
            File = 0x00,
            Folder = 0x01,
        }

        /// <summary>
        /// Read fills only the members that match the item kind, Size for files and the two child
        /// indices for folders, so the others stay zero.
        /// </summary>
        public struct ItemBounds
        {
            private UInt32 size;
            private UInt16 firstChildDirectoryIndex;
            private UInt16 lastChildDirectoryIndex;

            public UInt32 Size
            {
                get { return size; }
                set { size = value; }
            }

            public UInt16 FirstChildDirectoryIndex
            {
                get { return firstChildDirectoryIndex; }
                set { firstChildDirectoryIndex = value; }
            }

            public UInt16 LastChildDirectoryIndex
            {
                get { return lastChildDirectoryIndex; }
                set { lastChildDirectoryIndex = value; }
            }
        }
        #endregion
    }
}
