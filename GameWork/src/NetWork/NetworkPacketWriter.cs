/*
 * Writes game data into a PacketWriter by overriding each DataSerializer overload for primitives,
 * XNA vectors, quaternions, matrices and strings. Each override forwards the value and hands it
 * back unchanged. Enums are written as one byte: the position of the value's name among the enum
 * type's public static fields. IsWriteable and IsReadable mark this serializer as write-only.
 */
using System;
using System.Reflection;

using Microsoft.Xna.Framework;
using GameWork.Serialization;



namespace GameWork.NetWork
{
    public class NetworkPacketWriter : DataSerializer
    {
        /// <summary>
        /// Every Serialize overload writes here; it is public so callers can reach the packet after
        /// serializing.
        /// </summary>
        public PacketWriter writer;

        public NetworkPacketWriter() : base()
        {
            writer = new GameWork.NetWork.PacketWriter();
        }

        public override bool IsWriteable() { return true; }
        public override bool IsReadable() { return false; }

        /// <summary>
        /// A value whose ToString matches no field name, such as a combination of flags, leaves
        /// index at fieldInfos.Length, and that count is what gets written.
        /// </summary>
        public override Enum SerializeEnum(Enum enumVal, Type enumType)
        {
            FieldInfo[] fieldInfos = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
            byte index = 0;
            string name = enumVal.ToString();
            for (index = 0; index < fieldInfos.Length; index++)
            {
                if (name == fieldInfos[index].Name)
                    break;
            }
            // Goes through the byte overload, so exactly one byte reaches the packet for any enum.
            Serialize(index);        //write as a byte.  no real need for anything else.

            // The enum itself is returned untouched; only the byte index goes to the writer.
            return enumVal;
        }

        /// <summary>
        /// Each overload returns its argument unchanged, satisfying the return type DataSerializer
        /// declares for it.
        /// </summary>
        public override bool Serialize(bool val)
        {
            writer.Write(val);
            return val;
        }
        public override byte Serialize(byte val)
        {
            writer.Write(val);
            return val;
        }
        public override char Serialize(char val)
        {
            writer.Write(val);
            return val;
        }
        public override short Serialize(short val)
        {
            writer.Write(val);
            return val;
        }
        public override ushort Serialize(ushort val)
        {
            writer.Write(val);
            return val;
        }
        public override int Serialize(int val)
        {
            writer.Write(val);
            return val;
        }

        public override uint Serialize(uint val)
        {
            writer.Write(val);
            return val;
        }
        public override long Serialize(long val)
        {
            writer.Write(val);
            return val;
        }
        public override ulong Serialize(ulong val)
        {
            writer.Write(val);
            return val;
        }
        public override float Serialize(float val)
        {
            writer.Write(val);
            return val;
        }
        public override double Serialize(double val)
        {
            writer.Write(val);
            return val;
        }
        public override Vector2 Serialize(Vector2 val)
        {
            writer.Write(val);
            return val;
        }
        public override Vector3 Serialize(Vector3 val)
        {
            writer.Write(val);
            return val;
        }
        public override Vector4 Serialize(Vector4 val)
        {
            writer.Write(val);
            return val;
        }
        public override Quaternion Serialize(Quaternion val)
        {
            writer.Write(val);
            return val;
        }
        public override Matrix Serialize(Matrix val)
        {
            writer.Write(val);
            return val;
        }
        public override string Serialize(string val)
        {
            writer.Write(val);
            return val;
        }
    }
}
