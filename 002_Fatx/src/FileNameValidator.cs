/*
 * Accepts a file name only if it has 1 to 40 characters, is not "." or "..", and every character's
 * bit in XboxNameRules.XboxIllegalNameTable is clear; any exception yields false.
 */
using System;

namespace Fatx
{
	public static class FileNameValidator
	{
		public static bool IsValidFileName(string fileName)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				if (fileName.Length <= 40)
				{
					try
					{
						if (fileName[0] == '.')
						{
							if (fileName.Length == 1)
							{
								return false;
							}
							
							if (fileName.Length == 2 && fileName[1] == '.')
							{
								return false;
							}
						}
						
						foreach (char character in fileName)
						{
							// Byte offset of the 32-bit word holding the character's bit: 'A' (65)
							// gives 8, and bit 65 & 31 = 1 is tested there.
							int tableOffset = (character >> 3) & ~(4 - 1);
							
							if (tableOffset + 4 > XboxNameRules.XboxIllegalNameTable.Length)
							{
								return false;
							}
							
							if ((BitConverter.ToUInt32(XboxNameRules.XboxIllegalNameTable, tableOffset) & (1 << (character & 31))) != 0)
							{
								return false;
							}
						}
						
						return true;
					}
					catch
					{
						// ignored
					}
				}
			}
			
			return false;
		}
	}
}
