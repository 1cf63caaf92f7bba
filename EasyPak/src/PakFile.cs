/*
 * Builds, writes and reads pak archives. Entries are keyed by a normalised name. Save works out
 * each length from loaded bytes or the source file, writes the header table, then copies the data
 * in the same order. Read parses the table and, unless only headers are wanted, reads each entry's
 * bytes in table order. FreeData drops those bytes afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EasyPak
{
	// Pak archive. Layout (little endian, BinaryWriter strings):
	//   "EPAK", int32 entry count, per entry { string name, int64 length }, then the entries' bytes in index order.
	public class PakFile : IEnumerable<PakEntry>
	{
		/// <summary>
		/// Stored as four raw ASCII bytes, with no length prefix.
		/// </summary>
		private const string Magic = "EPAK";

		public string PakFileName;
		private string contentDir;
		/// <summary>
		/// Keyed by the FormatEntryFilename form, so "a/b.txt" and "\a\b.txt" are the same entry.
		/// </summary>
		public Dictionary<string, PakEntry> Entries = new Dictionary<string, PakEntry>();

		// A new, empty pak that will be saved to pakPath with files taken from contentDir.
		public PakFile(string pakPath, string contentDir)
		{
			PakFileName = pakPath;
			this.contentDir = contentDir ?? "";
		}

		// Entry names use backslashes and have no leading separator, whatever the platform.
		public static string FormatEntryFilename(string name)
		{
			// For example, "/Textures/a.png" becomes "Textures\a.png"; every leading backslash is
			// removed.
			return name.Replace('/', '\\').TrimStart('\\');
		}

		public PakEntry this[string name]
		{
			get
			{
				PakEntry entry;
				// A missing name leaves entry null, so the indexer returns null instead of
				// throwing.
				Entries.TryGetValue(FormatEntryFilename(name), out entry);
				return entry;
			}
		}

		public void AddFile(string relativePath)
		{
			PakEntry entry = new PakEntry();
			entry.FileName = FormatEntryFilename(relativePath);
			// With contentDir "Content", "Textures\a.png" maps to Content/Textures/a.png on a '/'
			// platform.
			entry.SourcePath = Path.Combine(contentDir, entry.FileName.Replace('\\', Path.DirectorySeparatorChar));
			// Adding a name again replaces the earlier entry.
			Entries[entry.FileName] = entry;
		}

		public void Save()
		{
			// Both the header and the data passes use this single list, so their orders match.
			List<PakEntry> entries = new List<PakEntry>(Entries.Values);
			// Every length must be known first, because the header comes before all the data.
			foreach (PakEntry entry in entries)
				entry.Length = entry.Data != null ? entry.Data.Length : new FileInfo(entry.SourcePath).Length;

			using (FileStream stream = new FileStream(PakFileName, FileMode.Create, FileAccess.Write))
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
			{
				writer.Write(Encoding.ASCII.GetBytes(Magic));
				writer.Write(entries.Count);
				foreach (PakEntry entry in entries)
				{
					// BinaryWriter writes a 7-bit encoded length prefix and then the UTF-8 bytes,
					// which ReadString reads back.
					writer.Write(entry.FileName);
					writer.Write(entry.Length);
				}
				foreach (PakEntry entry in entries)
				{
					using (Stream data = entry.GetStream())
						data.CopyTo(stream);
				}
			}
		}

		public static PakFile Read(string path)
		{
			using (FileStream stream = File.OpenRead(path))
				return Read(stream, path, false);
		}

		public static PakFile ReadHeadersOnly(string path)
		{
			using (FileStream stream = File.OpenRead(path))
				return Read(stream, path, true);
		}

		public static PakFile Read(Stream stream, string pakFileName, bool headersOnly)
		{
			PakFile pak = new PakFile(pakFileName, "");
			// The reader is not disposed, so the caller's stream stays open.
			BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
			if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != Magic)
				throw new InvalidDataException("Not a pak file: " + pakFileName);

			int count = reader.ReadInt32();
			List<PakEntry> entries = new List<PakEntry>(count);
			for (int i = 0; i < count; ++i)
			{
				PakEntry entry = new PakEntry();
				entry.FileName = reader.ReadString();
				entry.Length = reader.ReadInt64();
				entries.Add(entry);
				pak.Entries[FormatEntryFilename(entry.FileName)] = entry;
			}
			if (!headersOnly)
			{
				foreach (PakEntry entry in entries)
				{
					// ReadBytes returns fewer bytes at end of stream, and the check below turns
					// that into an error. The int cast limits an entry to int range.
					entry.Data = reader.ReadBytes((int)entry.Length);
					if (entry.Data.Length != entry.Length)
						throw new EndOfStreamException("Pak file is truncated: " + pakFileName);
				}
			}
			return pak;
		}

		// Drops the entries' bytes once everything needed has been loaded from them.
		public void FreeData()
		{
			foreach (PakEntry entry in Entries.Values)
				entry.Data = null;
		}

		public IEnumerator<PakEntry> GetEnumerator()
		{
			return Entries.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
