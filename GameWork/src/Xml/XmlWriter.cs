/*
 * Writes tags and text straight to a stream, with no escaping, so callers must pass text that is
 * already valid markup.
 */
using System.IO;

namespace GameWork.Xml
{
	public class XmlWriter
	{
		public readonly Stream DataStream;
		public readonly StreamWriter Writer;

		public XmlWriter(Stream stream)
		{
			DataStream = stream;
			Writer = new StreamWriter(DataStream);
			// AutoFlush pushes each write to the stream immediately.
			Writer.AutoFlush = true;
		}

		public void WriteOpeningTag(string text)
		{
			Writer.Write("<" + text + ">");
		}

		public void WriteClosingTag(string text)
		{
			Writer.Write("</" + text + ">");
		}

		public void WriteString(string text)
		{
			Writer.Write( text );
		}
	}
}
