using System.Collections.Generic;
using System.Xml.Serialization;

namespace BmFont
{
    /// <summary>
    /// A bitmap font description in the BMFont XML .fnt format, read with
    /// System.Xml.Serialization.XmlSerializer. Only the parts the engine reads are mapped.
    /// </summary>
    [XmlRoot("font")]
    public class FontFile
    {
        [XmlElement("info")]
        public FontInfo Info;

        [XmlElement("common")]
        public FontCommon Common;

        [XmlArray("chars")]
        [XmlArrayItem("char")]
        public List<FontChar> Chars;
    }

    public class FontInfo
    {
        [XmlAttribute("outline")]
        public int OutLine;
    }

    public class FontCommon
    {
        [XmlAttribute("lineHeight")]
        public int LineHeight;
    }

    /// <summary>
    /// One glyph: its rectangle on the page texture, its drawing offset and its advance.
    /// </summary>
    public class FontChar
    {
        [XmlAttribute("id")]
        public int ID;

        [XmlAttribute("x")]
        public int X;

        [XmlAttribute("y")]
        public int Y;

        [XmlAttribute("width")]
        public int Width;

        [XmlAttribute("height")]
        public int Height;

        [XmlAttribute("xoffset")]
        public int XOffset;

        [XmlAttribute("yoffset")]
        public int YOffset;

        [XmlAttribute("xadvance")]
        public int XAdvance;

        [XmlAttribute("page")]
        public int Page;
    }
}
