/*
 * Holds two pieces of content metadata: a table of twelve strings indexed by LanguageCode and
 * capped at 128 characters, and media data made of two 16-byte identifiers plus season and episode
 * numbers. MediaData reads and writes its fields as one 36-byte record through the program's
 * binary reader and writer. It keeps season and episode in their stored form and exposes them
 * shifted right by eight bits. Both types are constructed only inside the assembly, and MediaData
 * keeps the ContentDevice given to its constructor.
 */
using System;
using System.Collections.Generic;

namespace Fatx
{
	/// <summary>
	/// Inheriting List&lt;string&gt; leaves Add, Remove and Clear public; the enum indexer relies
	/// on the list still holding twelve entries in enum order, so removing one shifts later
	/// languages or makes the indexer throw.
	/// </summary>
	public sealed class StringTableList : List<string>
	{
		public enum LanguageCode : byte
		{
			English,
			Japanese,
			German,
			French,
			Spanish,
			Italian,
			Korean,
			Chinese,
			Portuguese,
			Russian,
			Polish,
			ReservedLanguage1
		}
		
		/// <summary>
		/// Seeds one empty string for each of the twelve LanguageCode values, so every language can
		/// be read right after construction.
		/// </summary>
		internal StringTableList() : base()
		{
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
			Add("");
		}
		
		/// <summary>
		/// Maps the enum value straight to a list position: Korean (6) reads base[6]. A null value
		/// throws on the Length check before anything is stored.
		/// </summary>
		public string this[LanguageCode language]
		{
			get
			{
				return base[(int)language];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception(string.Format("XContentStringTableList[{0}]: Invalid language string specified. It must be less than or equal to 128 characters in length.", (int)language));
				}
				
				base[(int)language] = value;
			}
		}
		
		public string English
		{
			get
			{
				return this[LanguageCode.English];
			}
			set
			{
				// The named setters repeat the indexer's check, so each value is checked twice; a
				// 129-character string is refused here.
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.English: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.English] = value;
			}
		}
		
		public string Japanese
		{
			get
			{
				return this[LanguageCode.Japanese];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Japanese: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Japanese] = value;
			}
		}
		
		public string German
		{
			get
			{
				return this[LanguageCode.German];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.German: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.German] = value;
			}
		}
		
		public string French
		{
			get
			{
				return this[LanguageCode.French];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.French: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.French] = value;
			}
		}
		
		public string Spanish
		{
			get
			{
				return this[LanguageCode.Spanish];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Spanish: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Spanish] = value;
			}
		}
		
		public string Italian
		{
			get
			{
				return this[LanguageCode.Italian];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Italian: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Italian] = value;
			}
		}
		
		public string Korean
		{
			get
			{
				return this[LanguageCode.Korean];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Korean: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Korean] = value;
			}
		}
		
		public string Chinese
		{
			get
			{
				return this[LanguageCode.Chinese];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Chinese: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Chinese] = value;
			}
		}
		
		public string Portuguese
		{
			get
			{
				return this[LanguageCode.Portuguese];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Portuguese: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Portuguese] = value;
			}
		}
		
		public string Russian
		{
			get
			{
				return this[LanguageCode.Russian];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Russian: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Russian] = value;
			}
		}
		
		public string Polish
		{
			get
			{
				return this[LanguageCode.Polish];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.Polish: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.Polish] = value;
			}
		}
		
		public string ReservedLanguage1
		{
			get
			{
				return this[LanguageCode.ReservedLanguage1];
			}
			set
			{
				if (value.Length > 128)
				{
					throw new Exception("XContentStringTableList.ReservedLanguage1: Invalid language string specified. It must be less than or equal to 128 characters in length.");
				}
				
				this[LanguageCode.ReservedLanguage1] = value;
			}
		}
	}
	
	public sealed class MediaData
	{
		/// <summary>
		/// Holds the number as stored on disk; Season exposes it shifted right by eight and has no
		/// setter, so only Read changes it.
		/// </summary>
		private ushort season;
		
		private ushort episode;
		
		private byte[] seriesId;
		
		private byte[] seasonId;
		
		private ContentDevice device;
		
		public ContentDevice Device
		{
			get
			{
				return device;
			}
			private set
			{
				device = value;
			}
		}
		
		public byte[] SeriesId
		{
			get
			{
				return seriesId;
			}
			set
			{
				// Read fills seriesId directly and does not pass through this 16-byte check.
				if (value.Length != 16)
				{
					throw new Exception("XContentMediaData.SeriesID: Invalid series ID specified. It must be 16 bytes in length.");
				}
				seriesId = value;
			}
		}
		
		public byte[] SeasonId
		{
			get
			{
				return seasonId;
			}
			set
			{
				if (value.Length != 16)
				{
					throw new Exception("XContentMediaData.SeasonID: Invalid season ID specified. It must be 16 bytes in length.");
				}
				seasonId = value;
			}
		}
		
		public ushort Season
		{
			get
			{
				return (ushort)(season >> 8);
			}
		}
		
		/// <summary>
		/// The public number lives in the high byte of the stored value: setting 3 stores 768,
		/// which reads back as 3. Only 0 to 255 round-trip: 300 stores 11264 and reads back 44.
		/// </summary>
		public ushort Episode
		{
			get
			{
				return (ushort)(episode >> 8);
			}
			set
			{
				episode = (ushort)(value << 8);
			}
		}
		
		internal MediaData(ContentDevice contentDevice)
		{
			Device = contentDevice;
		}
		
		/// <summary>
		/// Fields are read in the same order that Write writes them; changing one order without
		/// the other corrupts the round trip.
		/// </summary>
		internal void Read(App.Core.BinaryReaderEx reader)
		{
			// Layout: a 16-byte series ID, a 16-byte season ID, then the stored season and episode
			// as two UInt16 values, 36 bytes in all.
			seriesId = reader.ReadBytes(16);
			seasonId = reader.ReadBytes(16);
			// The cast calls ReadUInt16 through the System.IO.BinaryReader type, so any ReadUInt16
			// that BinaryReaderEx only hides with its own version is bypassed.
			season = ((System.IO.BinaryReader)reader).ReadUInt16();
			episode = ((System.IO.BinaryReader)reader).ReadUInt16();
		}
		
		internal void Write(App.Core.BinaryWriterEx writer)
		{
			writer.Write(seriesId);
			writer.Write(seasonId);
			((System.IO.BinaryWriter)writer).Write(season);
			((System.IO.BinaryWriter)writer).Write(episode);
		}
		
		/// <summary>
		/// Uses the shifted properties, so a stored episode of 768 prints as Episode 3.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Season {0}, Episode {1}", Season, Episode);
		}
	}
}
