/*
 * Defines a PacketWriter and a PacketReader with the write and read calls the network serializers
 * make, covering primitives, XNA vector, quaternion and matrix types, and strings. Every Write
 * discards its value. Every Read returns zero, a default-constructed value or null, so no data
 * passes from writer to reader.
 */
namespace GameWork.NetWork
{
    public class PacketWriter
    {
        /// <summary>
        /// Always 0, since no Write stores anything.
        /// </summary>
        public int Length { get { return 0; } }


        public void Write(bool val) {}
        public void Write(byte val) {}
        public void Write(char val) {}
        public void Write(short val) {}
        public void Write(ushort val) {}
        public void Write(int val) {}
        public void Write(uint val) {}
        public void Write(long val) {}
        public void Write(ulong val) {}
        public void Write(float val) {}
        public void Write(double val) {}
        public void Write(Microsoft.Xna.Framework.Vector2 val) {}
        public void Write(Microsoft.Xna.Framework.Vector3 val) {}
        public void Write(Microsoft.Xna.Framework.Vector4 val) {}
        public void Write(Microsoft.Xna.Framework.Quaternion val) {}
        public void Write(Microsoft.Xna.Framework.Matrix val) {}
        public void Write(string val) {}
    }

    public class PacketReader
    {
        public int Length { get { return 0; } }

        /// <summary>
        /// Results are zero or default whatever was written before.
        /// </summary>
        public bool ReadBoolean() { return false; }
        public byte ReadByte() { return 0;}
        public char ReadChar() { return '\0'; }
        public short ReadInt16() { return 0; }
        public ushort ReadUInt16() { return 0; }
        public int ReadInt32() { return 0; }
        public uint ReadUInt32() { return 0; }
        public long ReadInt64() { return 0; }
        public ulong ReadUInt64(){ return 0; }
        public float ReadSingle() { return 0; }
        public double ReadDouble() { return 0; }

        public Microsoft.Xna.Framework.Vector2 ReadVector2() { return new Microsoft.Xna.Framework.Vector2(); }
        public Microsoft.Xna.Framework.Vector3 ReadVector3() { return new Microsoft.Xna.Framework.Vector3(); }
        public Microsoft.Xna.Framework.Vector4 ReadVector4() { return new Microsoft.Xna.Framework.Vector4(); }
        public Microsoft.Xna.Framework.Quaternion ReadQuaternion() { return new Microsoft.Xna.Framework.Quaternion(); }
        public Microsoft.Xna.Framework.Matrix ReadMatrix() { return new Microsoft.Xna.Framework.Matrix();}

        /// <summary>
        /// Returns null rather than an empty string, so callers reading a string must handle null.
        /// </summary>
        public string ReadString() { return null; }
    }
}
