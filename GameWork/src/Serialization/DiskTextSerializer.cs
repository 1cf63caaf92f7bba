/*
 * Implements the serializer's per-type calls as whitespace-separated text, and each method serves
 * both directions. In write mode it prints the value plus a space and returns it; in read mode it
 * parses the next token and returns that, so callers assign the result back. Strings take whole
 * lines, and SerializeEndLine writes or consumes a line break, so reading must make the same
 * sequence of calls as writing to stay aligned. Open handles a header, a version line and a flag
 * line before PostOpen, and TabString holds the indentation written at each line start.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using System.Globalization;

namespace GameWork.Serialization
{
    /// <summary>
    ///Serializer that reads/writes text to its DiskFile
    /// </summary>
    public class DiskTextSerializer : DiskSerializer
    {
        protected const string ClassSerializationHeader = "BEGIN Class serialization info:";
        protected const string ClassSerializationFooter = "END Class serialization info:";
        protected const string SerializationIndexHeader = "object index:";
        protected const string TypeNameHeader = "Type:";
        

        protected StreamReader Reader;
		protected StreamWriter Writer;
		protected string TabString = "";
		/// <summary>
		/// True right after a line break, so WriteIndentation writes TabString once per line rather
		/// than before every value.
		/// </summary>
		protected bool bLineStart = true;

		public DiskTextSerializer()
		{

		}
		public DiskTextSerializer(FileStream file, bool bWrite) : base(file, bWrite)
		{
		}
		/// <summary>
		/// Each label is passed through Serialize(string) so that reading consumes its line as
		/// well. The value after each label is read as a token, and the following end-line discards
		/// the trailing space.
		/// </summary>
		public override void Open(FileStream file, bool bWrite)
		{
			base.Open(file, bWrite);
            if (bWritable)
            {
				Writer = new StreamWriter(File);
            }
            else
            {
				Reader = new StreamReader(File);
            }

			string header = "GameWork Text File";

			// setup stuff
			header = Serialize(header);

			//Check to see if header checks out.
			if (header != "GameWork Text File")
			{
				FileVersion = -1;
				return;
			}

			SerializeEndLine();

			// Write stuff
			string fileVerString = "File Version: ";
			fileVerString = Serialize(fileVerString);
			FileVersion = Serialize(FileVersion);
			SerializeEndLine();

			string alwaysFullySerializeHeader = "Always Fully Serialize Value Types: ";
			alwaysFullySerializeHeader = Serialize(alwaysFullySerializeHeader);
			bAlwaysFullySerializeValueTypes = Serialize(bAlwaysFullySerializeValueTypes);
			SerializeEndLine();


			PostOpen();
		}
		public override void Close()
		{
			if (Writer != null)
			{
				Writer.Close();
				Writer = null;
			}
			if (Reader != null)
			{
				Reader.Close();
				Reader = null;
			}
		}

		/// <summary>
		/// When reading, discards whatever remains of the current line, such as the space after the
		/// last token.
		/// </summary>
		private void SerializeEndLine()
		{
            if (bWritable)
            {
				Writer.WriteLine();
                bLineStart = true; // we know we've printed a new line and now at the beginning of one
            }
            else
            {
				Reader.ReadLine();
            }
		}
		private void WriteIndentation()
		{
			if (bWritable)
			{
				if (bLineStart)
				{
					Writer.Write(TabString);
					bLineStart = false;
				}
			}

		}

		public override void WriteAssetReferences()
		{
			base.WriteAssetReferences();
			SerializeEndLine();
		}

		/// <summary>
		/// Serialize(string) ends its own line, so the header, each member name and the footer each
		/// take a line, while the flag and the count are tokens ended explicitly.
		/// </summary>
		protected override void WriteClassSerializationInfo(ClassSerializationInfo serInfo)
		{
			Serialize(ClassSerializationHeader + " " + serInfo.ClassName);
			Indent();
			WriteIndentation();
			Serialize(serInfo.bCountBytes);
			SerializeEndLine();

			Serialize(serInfo.Members.Count);
			SerializeEndLine();

			for( int i = 0; i < serInfo.Members.Count; i ++ )
			{
				MemberInfo mi = serInfo.Members[i];
				Serialize(mi.Name);
			}

			Undent();
			Serialize(ClassSerializationFooter);
			SerializeEndLine();
		}

		/// <summary>
		/// Reads the header line as a string only to move past it, then lets the base read the body
		/// and consumes the footer line.
		/// </summary>
		protected override ClassSerializationInfo ReadClassSerializationInfo(Type objType)
		{
			// We've already read the header, just seek past it
			string junk = Serialize("");
			junk.Remove(0, ClassSerializationHeader.Length+1);

			ClassSerializationInfo serInfo = base.ReadClassSerializationInfo(objType);
			Serialize(ClassSerializationFooter);

			return serInfo;
		}

		/// <summary>
		/// When writing, starts a fresh line before the label so that the label, written as a
		/// string, sits on its own line, followed by the index and a line end.
		/// </summary>
		protected override int GetSerializationIndex(object obj, ref bool bPreviouslySerialized)
		{
			if (bWritable)
			{
				SerializeEndLine();
			}
			Serialize(SerializationIndexHeader + " ");
			int result = base.GetSerializationIndex(obj, ref bPreviouslySerialized);
			SerializeEndLine();
			return result;
		}
		/// <summary>
		/// Writing emits "Type: " plus the full name as one line. Reading removes the label and its
		/// space (length + 1), so "Type: A.B" yields "A.B", which is then looked up with
		/// TypeHelpers.FindType.
		/// </summary>
		protected override Type SerializeObjectType(object obj, Type expectedType)
		{
			Type objType;
			if (bWritable)
			{
				objType = obj.GetType();

				Serialize(TypeNameHeader + " " + objType.FullName);

				return objType;
			}
			else
			{
				// already read the header but I need to properly seek
				string name = Serialize("");
				string objTypeName = name.Remove(0, TypeNameHeader.Length+1);
				Type _objType = TypeHelpers.FindType(objTypeName);
				return _objType;
			}
		}
		/// <summary>
		/// Members marked NonSerializable produce no output. Otherwise the name takes its own line
		/// and the value is written one tab deeper, then its line is ended.
		/// </summary>
		protected override void SerializeField(object obj, bool bSerializeReferences, MemberInfo mi)
		{
			NonSerializableAttribute nonSerCA = System.Attribute.GetCustomAttribute(mi, typeof(NonSerializableAttribute)) as NonSerializableAttribute;
			if (nonSerCA != null)
				return; // continue to the next object

			WriteIndentation();
			Serialize(mi.Name);
			Indent();
			base.SerializeField(obj, bSerializeReferences, mi);
			
			// Jump to the next line to finish up the serialization
			SerializeEndLine();
			Undent();
		}

		private void Indent()
		{
			TabString += '\t';
		}
		/// <summary>
		/// Must follow a matching Indent: with an empty TabString, Substring(0, -1) throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private void Undent()
		{
			TabString = TabString.Substring(0, TabString.Length - 1);
		}

		public override Enum SerializeEnum(Enum enumVal, Type enumType)
		{
			Enum val = base.SerializeEnum(enumVal, enumType);
			SerializeEndLine();
			return val;
		}
		/// <summary>
		/// Skips leading whitespace, then collects characters up to the next whitespace, which is
		/// consumed and dropped. From "  12 true" it returns "12", and at end of stream it returns
		/// "".
		/// </summary>
		protected string ReaderNextToken()
		{
			string foundString = "";
			// At end of stream Read returns -1, which ends the token.
			int next = Reader.Read();
			while (next != -1 && Char.IsWhiteSpace((char)next)) // ignore any leading white space
			{
				next = Reader.Read();
			}
			while (next != -1 && Char.IsWhiteSpace((char)next) == false) // keep going until you find another white space
			{
				foundString = foundString + (char)next;
				next = Reader.Read();
			}

			return foundString;
		}

		/// <summary>
		/// bool.ToString writes "True" or "False", and bool.Parse reads either regardless of case.
		/// </summary>
		public override bool Serialize(bool val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return bool.Parse(ReaderNextToken());
		}

		public override byte Serialize(byte val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return byte.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}
		public override char Serialize(char val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			// Read as a token like the other value types, which skips the indentation before it
			// and the separating space after it.
			return ReaderNextToken()[0];
		}

		public override short Serialize(short val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return short.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}
		public override ushort Serialize(ushort val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return ushort.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}
		
		public override int Serialize(int val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			string next = ReaderNextToken();
			int foo = int.Parse(next, CultureInfo.InvariantCulture);
			return foo;
		}
		public override uint Serialize(uint val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return uint.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}
		
		public override long Serialize(long val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return long.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}
		public override ulong Serialize(ulong val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val + " ");
				return val;
			}
			return ulong.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}

		public override float Serialize(float val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val.ToString(CultureInfo.InvariantCulture) + " ");
				return val;
			}
			// Written and parsed in the invariant culture.
			return float.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}

		public override double Serialize(double val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.Write(val.ToString(CultureInfo.InvariantCulture) + " ");
				return val;
			}
			return double.Parse(ReaderNextToken(), CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// All components go on one line, space-separated, and the line is then ended, so the next
		/// value starts on a new line. The vector, quaternion and matrix overloads below follow the
		/// same pattern.
		/// </summary>
		public override Vector2 Serialize(Vector2 val)
		{
			val.X = this.Serialize(val.X);
			val.Y = this.Serialize(val.Y);
			SerializeEndLine();
			return val;
		}
		public override Vector3 Serialize(Vector3 val)
		{
			val.X = this.Serialize(val.X);
			val.Y = this.Serialize(val.Y);
			val.Z = this.Serialize(val.Z);
			SerializeEndLine();
			return val;
		}
		public override Vector4 Serialize(Vector4 val)
		{
			val.X = this.Serialize(val.X);
			val.Y = this.Serialize(val.Y);
			val.Z = this.Serialize(val.Z);
			val.W = this.Serialize(val.W);
			SerializeEndLine();
			return val;
		}

		/// <summary>
		/// Written in row order, M11 through M44, all sixteen on one line.
		/// </summary>
		public override Matrix Serialize(Matrix val)
		{
			val.M11 = Serialize(val.M11);
			val.M12 = Serialize(val.M12);
			val.M13 = Serialize(val.M13);
			val.M14 = Serialize(val.M14);
			val.M21 = Serialize(val.M21);
			val.M22 = Serialize(val.M22);
			val.M23 = Serialize(val.M23);
			val.M24 = Serialize(val.M24);
			val.M31 = Serialize(val.M31);
			val.M32 = Serialize(val.M32);
			val.M33 = Serialize(val.M33);
			val.M34 = Serialize(val.M34);
			val.M41 = Serialize(val.M41);
			val.M42 = Serialize(val.M42);
			val.M43 = Serialize(val.M43);
			val.M44 = Serialize(val.M44);
			SerializeEndLine();
			return val;
		}

		
		public override Quaternion Serialize(Quaternion val)
		{
			val.X = this.Serialize(val.X);
			val.Y = this.Serialize(val.Y);
			val.Z = this.Serialize(val.Z);
			val.W = this.Serialize(val.W);
			SerializeEndLine();
			return val;
		}
				
		/// <summary>
		/// A written string always ends its line, which is why bLineStart is set, so the next value
		/// is indented on a fresh line.
		/// </summary>
		public override string Serialize(string val)
		{
			if (bWritable)
			{
				WriteIndentation();
				Writer.WriteLine(val);
				this.bLineStart = true;
				return val;
			}

			// for strings which might contain spaces, we differentiate the end with a new line
			string foundString = "";
			// Empty lines are skipped and the result is trimmed, so leading indentation never
			// becomes part of a read string; an indented line holding only its indentation is an
			// empty string.
			while (foundString.Length == 0) // loop until we find something of length
			{
				foundString = Reader.ReadLine();
			}
			foundString = foundString.Trim();

			return foundString;
		}

		/// <summary>
		/// The label's length plus its space, plus four bytes for an int: "object index:" is 13
		/// characters, so the result is 13 + 1 + 4 = 18.
		/// </summary>
		protected override int GetNumBytesPerSerializationIndex()
		{
			return SerializationIndexHeader.Length+1+sizeof(int);
		}

    }
}
