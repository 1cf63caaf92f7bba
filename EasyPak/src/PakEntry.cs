using System;
using System.IO;

namespace EasyPak
{
	// One file in a pak: its content-relative name (backslash separated) and its bytes.
	public class PakEntry
	{
		public string FileName;
		internal long Length;
		internal string SourcePath;	// file on disk, for an entry added to a pak being written
		internal byte[] Data;			// bytes read from a pak; null for headers-only reads or after FreeData

		public Stream GetStream()
		{
			if (Data != null)
				return new MemoryStream(Data, false);
			return File.OpenRead(SourcePath);
		}
	}
}
