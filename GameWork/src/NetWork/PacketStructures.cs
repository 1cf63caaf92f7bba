using System;

namespace GameWork.NetWork
{
    /// <summary>
    /// Serializer that fills values from a received packet: every Serialize overload ignores its
    /// argument and returns the next value read from the packet, so calls must follow the exact
    /// order the sender wrote them.
    /// </summary>
    public class NetworkPacketReader : GameWork.Serialization.DataSerializer
    {
        public PacketReader reader;

        public NetworkPacketReader() : base() { reader = new PacketReader(); }
        public override bool IsWriteable()
        {
            return false;
        }
        public override bool IsReadable()
        {
            return true;
        }


        /// <summary>
        /// The enum travels as one byte holding the index of the member in declaration order among
        /// its public static fields, not its numeric value; reordering the enum members changes the
        /// meaning of old packets.
        /// </summary>
        public override System.Enum SerializeEnum(System.Enum enumVal, Type enumType)
        {
            System.Reflection.FieldInfo[] fields = 
                enumType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // The argument is only a type selector; the byte comes from the packet.
            byte enumIndex = Serialize((byte)0);
            // An index past the last member leaves the caller's value unchanged instead of
            // throwing.
            if (enumIndex >= fields.Length)
            {
                return enumVal;
            }
            System.Enum returnValue = (System.Enum)fields[enumIndex].GetValue(enumVal);  
            return returnValue;
        }
        public override bool Serialize(bool val)
        {
            return reader.ReadBoolean();
        }
        public override byte Serialize(byte val)
        {
            return reader.ReadByte();
        }
        public override char Serialize(char val)
        {
            return reader.ReadChar();            
        }

        public override short Serialize(short val)
        {
            return reader.ReadInt16();
        }
        public override ushort Serialize(ushort val)
        {
            return reader.ReadUInt16();            
        }

        public override int Serialize(int val)
        {
            return reader.ReadInt32();
        }
        public override uint Serialize(uint val)
        {
            return reader.ReadUInt32();            
        }

        public override long Serialize(long val)
        {
            return reader.ReadInt64();
        }
        public override ulong Serialize(ulong val)
        {
            return reader.ReadUInt64();            
        }

        public override float Serialize(float val)
        {
            return reader.ReadSingle();
        }
        public override double Serialize(double val)
        {
            return reader.ReadDouble();            
        }

        public override Microsoft.Xna.Framework.Vector2 Serialize(Microsoft.Xna.Framework.Vector2 val)
        {
            return reader.ReadVector2();
        }
        public override Microsoft.Xna.Framework.Vector3 Serialize(Microsoft.Xna.Framework.Vector3 val)
        {
            return reader.ReadVector3();            
        }
        public override Microsoft.Xna.Framework.Vector4 Serialize(Microsoft.Xna.Framework.Vector4 val)
        {
            return reader.ReadVector4();
        }
        public override Microsoft.Xna.Framework.Quaternion Serialize(Microsoft.Xna.Framework.Quaternion val)
        {
            return reader.ReadQuaternion();
        }
        public override Microsoft.Xna.Framework.Matrix Serialize(Microsoft.Xna.Framework.Matrix val)
        {
            return reader.ReadMatrix();
        }

        public override string Serialize(string val)
        {
            return reader.ReadString();            
        }
    }


    /// <summary>
    /// The first 7 bytes of every packet know how many bytes the packet actually is,
    /// what type of packet it is, which client originally sent it, and the timestamp
    /// he sent it.
    /// </summary>
    public struct PacketHeader
    {
        /// <summary>
        /// Only 7 bytes get sent for the abstract packet header.
        /// </summary>
        public const int HeaderSize = 7;

        /// <summary>
        /// What type of packet is this?
        /// </summary>
        public readonly EPacketType PacketType;

        /// <summary>
        /// Who sent this packet
        /// </summary>
        public short SendingClient;

        /// <summary>
        /// Timestamp used to identify whether a packet has been received out of order.
        /// </summary>
        public long SenderTime;
       
        /// <summary>
        /// Initializes header with the given packet type and NO sender.
        /// </summary>
        /// <param name="type">Packet type.</param>
        public PacketHeader(EPacketType type)
        {
            // -1 marks "no sender" and "no timestamp" until the header is filled from a received
            // packet.
            PacketType = type;
            SendingClient = -1;
            SenderTime = -1;
        }
    }
}
