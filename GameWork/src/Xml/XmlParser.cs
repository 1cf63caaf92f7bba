/*
 * Reads XML-like markup from a stream one tag at a time, without building a tree. ParseNextTag
 * consumes text up to the next '>' and splits it into a name, a closing flag and name-value
 * properties. ReadUntilTag returns the text before the next '<' and consumes that '<', after which
 * AtClosingTag can peek at the following character. Both share one StreamReader, so callers
 * interleave them in document order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GameWork.Xml
{
    /// <summary>
    /// bClosingTag is set for both "&lt;/a&gt;" and "&lt;a/&gt;"; FullText keeps the text after the
    /// '&lt;', so the two can still be told apart.
    /// </summary>
    public struct XmlTag
    {
        public string Name;
        public string FullText;
        public DynamicArray<XmlProperty> Properties;
        public bool bClosingTag;

        /// <summary>
        /// The property list is created on first use, so a tag without properties keeps it null.
        /// </summary>
        public void AddProperty( string name, string value )
        {
            if( Properties == null )
            {
                Properties = new DynamicArray<XmlProperty>( 1 );
            }

            XmlProperty newProperty = new XmlProperty();
            newProperty.Name = name;
            newProperty.Value = value;
            Properties.Add( newProperty );
        }

        /// <summary>
        /// Returns the first property with this name, or null. HasProperty relies on that null, so
        /// a property with an empty value still counts as present.
        /// </summary>
        public string GetProperty( string name )
        {
            if( Properties == null )
            {
                return null;
            }

            for( int i = 0; i < Properties.Count; i++ )
            {
                if( Properties[i].Name.Equals( name ) )
                {
                    return Properties[i].Value;
                }
            }
            return null;
        }

        public bool HasProperty( string name )
        {
            return GetProperty( name ) != null;
        }
    }

    public class XmlParser
    {
        private Stream DataStream;
        private StreamReader Reader;
        
        public XmlParser( Stream stream )
        {
            DataStream = stream;
            Reader = new StreamReader( stream );
        }
        
        /// <summary>
        /// Works whether or not the '&lt;' was already consumed by ReadUntilTag. Returns false when
        /// nothing but whitespace comes before the next '&gt;' or the end of the stream.
        /// </summary>
        public bool ParseNextTag( ref XmlTag tag )
        {
            tag = new XmlTag();
            
            string tagText = ReadUntil( '>' );

            // trim leading <
            int start = tagText.IndexOf( '<' );
            if( start >= 0 )
            {
                tag.FullText = tagText.Substring( start + 1 );
            }
            else
            {
                tag.FullText = tagText;
            }

            string text = tag.FullText.Trim();
            if( text.Length < 1 )
            {
                return false;
            }

            // search for closing tag
            if( text[0] == '/' )
            {
                tag.bClosingTag = true;
                text = text.Remove( 0, 1 );
            }
            else if( text[text.Length - 1] == '/' )
            {
                tag.bClosingTag = true;
                text = text.Remove( text.Length - 1 );
            }

            // find name
            int firstSpace = FindWhitespace( text, 0 );
            if( firstSpace >= 0 )
            {
                tag.Name = text.Substring( 0, firstSpace );

                // iterate through properties, if any
                ParseProperties( text.Substring( firstSpace, text.Length - firstSpace ), ref tag );
            }
            else
            {
                tag.Name = text;
            }

            return true;
        }

        public string ReadUntilTag()
        {
            return ReadUntil( '<' );
        }

        /// <summary>
        /// True when the '&lt;' that ReadUntilTag consumed opens a closing tag.
        /// </summary>
        public bool AtClosingTag()
        {
            return Reader.Peek() == '/';
        }

        /// <summary>
        /// Consumes characters up to and including the terminator but returns them without it. At
        /// the end of the stream it returns whatever was read, which may be empty.
        /// </summary>
        public string ReadUntil( char terminator )
        {
            string readText = "";

            while( !Reader.EndOfStream )
            {
                char nextChar = (char)Reader.Read();
                if( nextChar == terminator )
                {
                    break;
                }
                readText = readText + nextChar;
            }
            return readText;
        }

        /// <summary>
        /// Returns the index of the first space, tab, newline, carriage return or '&gt;' at or
        /// after start, or -1 when there is none.
        /// </summary>
        private int FindWhitespace( string text, int start )
        {
            int first = text.IndexOfAny( new char[] { ' ', '\t', '\n', '\r', '>' }, start );
            if( first < 0 )
            {
                first = text.IndexOf( '\t', start );
            }
            if( first < 0 )
            {
                first = text.IndexOf( '\n', start );
            }
            if( first < 0 )
            {
                first = text.IndexOf( '>', start );
            }
            return first;
        }

        /// <summary>
        /// Splitting on whitespace and on both quote characters lets name=value, name="value", name
        /// = value, name= value and name =value each produce one property. For a="1" b = '2', the
        /// tokens are a=, 1, b, = and 2, giving a=1 and b=2.
        /// </summary>
        private void ParseProperties( string text, ref XmlTag tag )
        {
            char[] Delimiters = new char[] { ' ', '\t', '\n', '\r', '"', '\'' };

            string[] params_Renamed = text.Split( Delimiters, StringSplitOptions.RemoveEmptyEntries );

            for( int i = 0; i < params_Renamed.Length; i++ )
            {
                string param = params_Renamed[i];

                string name;
                string value;

                int equalsIndex = param.IndexOf( '=' );
                // The value is in the same token, as in a=1.
                if( equalsIndex >= 0 && equalsIndex < param.Length - 1 )
                {
                    name = param.Substring( 0, equalsIndex );
                    value = param.Substring( equalsIndex + 1, param.Length - ( equalsIndex + 1 ) );
                }
                else
                {
                    // Otherwise the value, if any, is in the next token, which may itself start
                    // with '='.
                    if( equalsIndex > 0 )
                    {
                        name = param.Substring( 0, equalsIndex );
                    }
                    else
                    {
                        name = param;
                    }
                    value = "";

                    if( i < params_Renamed.Length - 1 )
                    {
                        i++;
                        string nextToken = params_Renamed[i];
                        if( nextToken.StartsWith( "=" ) )
                        {
                            if( nextToken.Length > 1 )
                            {
                                value = nextToken.Substring( 1, nextToken.Length - 1 );
                            }
                            else if( i < params_Renamed.Length - 1 )
                            {
                                i++;
                                value = params_Renamed[i];
                            }
                        }
                        else
                        {
                            value = nextToken;
                        }
                    }
                }

                tag.AddProperty( name, value );
            }
        }

        /// <summary>
        /// True once the reader has consumed all input.
        /// </summary>
        public bool EOF()
        {
            return Reader.EndOfStream;
        }
    }
}
