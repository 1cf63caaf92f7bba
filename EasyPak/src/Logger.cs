using System;
using System.IO;

namespace EasyPak
{
	// Writes one line per message to the given stream; with a null stream messages are dropped.
	public class Logger : IDisposable
	{
		private StreamWriter writer;

		public Logger(Stream stream)
		{
			if (stream != null)
				writer = new StreamWriter(stream) { AutoFlush = true };
		}

		public void LogMessage(string format, params object[] args)
		{
			if (writer == null)
				return;
			writer.WriteLine(args.Length == 0 ? format : string.Format(format, args));
		}

		public void Dispose()
		{
			if (writer != null)
				writer.Flush();
			writer = null;
		}
	}
}
