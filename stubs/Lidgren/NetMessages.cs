// Stand-in for Lidgren.Network (not served): outgoing/incoming messages with the Write/Read calls BradaNo makes.
using System;
using System.IO;
using System.Text;

namespace Lidgren.Network
{
    public class NetOutgoingMessage
    {
        internal MemoryStream Data = new MemoryStream();
        readonly BinaryWriter Writer;

        internal NetOutgoingMessage() { Writer = new BinaryWriter(Data, Encoding.UTF8); }

        public void Write(string value) { Writer.Write(value); }
        public void Write(long value) { Writer.Write(value); }
        public void Write(int value) { Writer.Write(value); }
        public void Write(float value) { Writer.Write(value); }
        public void Write(byte value) { Writer.Write(value); }

        public bool Encrypt(NetXtea encryption)
        {
            byte[] encrypted = encryption.Encrypt(Data.GetBuffer(), (int)Data.Length);
            Data.SetLength(0);
            Data.Write(encrypted, 0, encrypted.Length);
            return true;
        }

        internal byte[] ToArray() { return Data.ToArray(); }
    }

    public class NetIncomingMessage
    {
        byte[] Data;
        int Length;
        int Position;

        public NetIncomingMessageType MessageType { get; internal set; }
        public NetConnection SenderConnection { get; internal set; }

        internal void Reset(NetIncomingMessageType type, NetConnection sender, byte[] buffer, int offset, int length)
        {
            MessageType = type;
            SenderConnection = sender;
            if (Data == null || Data.Length < length)
                Data = new byte[Math.Max(length, 64)];
            Buffer.BlockCopy(buffer, offset, Data, 0, length);
            Length = length;
            Position = 0;
        }

        public bool Decrypt(NetXtea encryption)
        {
            byte[] plain = encryption.Decrypt(Data, Length);
            if (plain == null)
                return false; // left as it is
            Reset(MessageType, SenderConnection, plain, 0, plain.Length);
            return true;
        }

        BinaryReader Reader()
        {
            MemoryStream stream = new MemoryStream(Data, 0, Length, false);
            stream.Position = Position;
            return new BinaryReader(stream, Encoding.UTF8);
        }

        public string ReadString() { BinaryReader r = Reader(); string v = r.ReadString(); Position = (int)r.BaseStream.Position; return v; }
        public long ReadInt64() { BinaryReader r = Reader(); long v = r.ReadInt64(); Position = (int)r.BaseStream.Position; return v; }
        public int ReadInt32() { BinaryReader r = Reader(); int v = r.ReadInt32(); Position = (int)r.BaseStream.Position; return v; }
        public float ReadFloat() { BinaryReader r = Reader(); float v = r.ReadSingle(); Position = (int)r.BaseStream.Position; return v; }
        public byte ReadByte() { BinaryReader r = Reader(); byte v = r.ReadByte(); Position = (int)r.BaseStream.Position; return v; }
    }
}
