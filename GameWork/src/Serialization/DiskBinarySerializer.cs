/*
 * Reads or writes serializer data as a binary stream, with a BinaryReader or a BinaryWriter
 * depending on direction. Each Serialize overload either writes its argument and returns it, or
 * ignores the argument and returns the next value read. So one sequence of calls both saves and
 * loads a file, and the order of calls must match exactly between the two. Open handles a text
 * header, then the file version and the value-type flag. XNA math types are split into their float
 * components in a fixed order, and single-byte tokens mark indices and object types.
 */
using System;
using System.IO;

using Microsoft.Xna.Framework;

namespace GameWork.Serialization
{
    /// <summary>
    /// Serializes data to and from a binary file on disk.
    /// </summary>
    public class DiskBinarySerializer : DiskSerializer
    {
        /// <summary>
        /// Written ahead of every serialization index, so each index in the file has this known
        /// byte in front of it.
        /// </summary>
        protected const byte SerializationIndexHeader = 66;
        /// <summary>
        /// The expected token means the runtime type equals the declared type and no name follows.
        /// The derived token means a full type name string follows.
        /// </summary>
        protected const byte ExpectedTypeToken = 77;
        protected const byte DerivedTypeToken = 88;

        protected BinaryReader Reader;
        protected BinaryWriter Writer;

        public DiskBinarySerializer()
        {
        }

        public DiskBinarySerializer(FileStream file, bool bWrite)
            : base(file, bWrite)
        {
        }

        /// <summary>
        /// bWritable, set by the base Open, decides which single one of Writer or Reader is
        /// created.
        /// </summary>
        public override void Open(FileStream file, bool bWrite)
        {
            base.Open(file, bWrite);
            if (bWritable)
            {
                Writer = new BinaryWriter(File);
            }
            else
            {
                Reader = new BinaryReader(File);
            }

            // When writing, the header is written and returned unchanged. When reading, the first
            // string in the file comes back; if it does not match, FileVersion becomes -1 and the
            // method returns without reading further or calling PostOpen.
            string header = "GameWork Binary File";
            header = Serialize(header);
            if (header != "GameWork Binary File")
            {
                FileVersion = -1;
                return;
            }

            // The version comes before the value-type flag in both directions, so the file layout
            // matches the read order.
            FileVersion = Serialize(FileVersion);
            bAlwaysFullySerializeValueTypes = Serialize(bAlwaysFullySerializeValueTypes);
            PostOpen();
        }

        /// <summary>
        /// Closes whichever of Writer or Reader exists and sets it to null, so a second call does
        /// nothing. Closing a BinaryReader or BinaryWriter also closes the underlying stream.
        /// </summary>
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
        /// Writes, or reads and discards, the marker byte before delegating, which keeps the index
        /// layout the same in both directions.
        /// </summary>
        protected override int GetSerializationIndex(object obj, ref bool bPreviouslySerialized)
        {
            Serialize(SerializationIndexHeader);
            return base.GetSerializationIndex(obj, ref bPreviouslySerialized);
        }

        /// <summary>
        /// When writing, records the expected token if the runtime type matches exactly, otherwise
        /// the derived token plus the FullName, and returns the runtime type. When reading, a token
        /// equal to the expected token returns expectedType. Any other byte is treated as derived,
        /// and the type name that follows is resolved through TypeHelpers.FindType.
        /// </summary>
        protected override Type SerializeObjectType(object obj, Type expectedType)
        {
            if (bWritable)
            {
                Type objType = obj.GetType();
                if (objType == expectedType)
                {
                    Serialize(ExpectedTypeToken);
                }
                else
                {
                    Serialize(DerivedTypeToken);
                    Serialize(objType.FullName);
                }
                return objType;
            }

            // The argument only fills the parameter. When reading, the returned byte is what the
            // file holds.
            byte typeToken = Serialize(ExpectedTypeToken);
            if (ExpectedTypeToken == typeToken)
            {
                return expectedType;
            }

            string typeName = Serialize("");
            // older files stored a misspelled type name
            if (FileVersion < 8 && typeName.Contains("OrienationCondition"))
            {
                typeName = typeName.Replace("OrienationCondition", "OrientationCondition");
            }
            return TypeHelpers.FindType(typeName);
        }

        /// <summary>
        /// Like every primitive overload below, writes and echoes val when writable. Otherwise it
        /// ignores val and returns the next value read, so the caller's assignment picks up the
        /// file data.
        /// </summary>
        public override bool Serialize(bool val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadBoolean();
        }

        public override byte Serialize(byte val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadByte();
        }

        public override char Serialize(char val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadChar();
        }

        public override short Serialize(short val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadInt16();
        }

        public override ushort Serialize(ushort val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadUInt16();
        }

        public override int Serialize(int val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadInt32();
        }

        public override uint Serialize(uint val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadUInt32();
        }

        public override long Serialize(long val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadInt64();
        }

        public override ulong Serialize(ulong val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadUInt64();
        }

        public override float Serialize(float val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadSingle();
        }

        public override double Serialize(double val)
        {
            if (bWritable)
            {
                Writer.Write(val);
                return val;
            }
            return Reader.ReadDouble();
        }

        /// <summary>
        /// Components go X then Y, with Z and W after for the larger types, so stored files depend
        /// on this order.
        /// </summary>
        public override Vector2 Serialize(Vector2 val)
        {
            val.X = Serialize(val.X);
            val.Y = Serialize(val.Y);
            return val;
        }

        public override Vector3 Serialize(Vector3 val)
        {
            val.X = Serialize(val.X);
            val.Y = Serialize(val.Y);
            val.Z = Serialize(val.Z);
            return val;
        }

        public override Vector4 Serialize(Vector4 val)
        {
            val.X = Serialize(val.X);
            val.Y = Serialize(val.Y);
            val.Z = Serialize(val.Z);
            val.W = Serialize(val.W);
            return val;
        }

        public override Quaternion Serialize(Quaternion val)
        {
            val.X = Serialize(val.X);
            val.Y = Serialize(val.Y);
            val.Z = Serialize(val.Z);
            val.W = Serialize(val.W);
            return val;
        }

        /// <summary>
        /// Sixteen floats, row by row from M11 to M44. Reordering these lines would scramble the
        /// matrices in existing files.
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
            return val;
        }

        public override string Serialize(string val)
        {
            if (bWritable)
            {
                // A null string is written as empty, so it reads back as an empty string rather
                // than null. BinaryWriter prefixes each string with its length.
                Writer.Write(val ?? "");
                return val;
            }
            return Reader.ReadString();
        }

        /// <summary>
        /// One header byte followed by a four byte index.
        /// </summary>
        protected override int GetNumBytesPerSerializationIndex()
        {
            return 5;
        }
    }
}
