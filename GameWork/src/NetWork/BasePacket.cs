/*
 * Wraps a typed packet payload with a header and a serializer that works in one direction: a
 * NetworkPacketReader when reading or a NetworkPacketWriter when writing, tracked by bRead.
 * Serialize runs the header fields and then the payload through that serializer in a fixed order,
 * so sender and receiver must use the same order. ProcessTransmission moves the serializer's
 * buffer over the network, receiving into it in read mode or sending it to clients in write mode.
 * ObjectUpdatesPacket narrows the payload to a list of per-object field updates.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork.Serialization;

namespace GameWork.NetWork
{
    public class BasePacket<DataType> where DataType : class, new()
    {
        protected DataSerializer PacketSerializer;
        /// <summary>
        /// Decides which concrete serializer PacketSerializer holds, and which way Length and
        /// ProcessTransmission work.
        /// </summary>
        protected bool bRead;
        public PacketHeader Header;
        public DataType PacketData;
        public EPacketType PacketType { get { return Header.PacketType; } }
        public short SendingClient { get { return Header.SendingClient; } }
        public long SenderTime { get { return Header.SenderTime; } }
        /// <summary>
        /// Every constructor chains to this one, so PacketData always starts as a fresh DataType
        /// before the public overloads pick a serializer.
        /// </summary>
        protected BasePacket(PacketHeader header) { Header = header; PacketData = new DataType(); }
        protected BasePacket(EPacketType type) : this(new PacketHeader(type)) { }
        public BasePacket(EPacketType type, bool in_bRead) : this(type) { SetReadWrite(in_bRead); }
        public BasePacket(PacketHeader header, bool in_bRead) : this(header) { SetReadWrite(in_bRead); }
        public BasePacket(EPacketType type, DataSerializer packetSerializer) : this(type) { AssignSerializer(packetSerializer); }
        public BasePacket(PacketHeader header, DataSerializer packetSerializer) : this(header) { AssignSerializer(packetSerializer); }
        /// <summary>
        /// Picks the mode from the exact runtime type, so a subclass of either serializer matches
        /// neither branch and leaves PacketSerializer and bRead unchanged.
        /// </summary>
        private void AssignSerializer(DataSerializer packetSerializer)
        {
            Type t = packetSerializer.GetType();
            if (typeof(NetworkPacketReader) == t)
            {
                bRead = true;
                PacketSerializer = packetSerializer;
                return;
            }
            if (typeof(NetworkPacketWriter) == t)
            {
                bRead = false;
                PacketSerializer = packetSerializer;
                return;
            }
        }
        public BasePacket(EPacketType type, bool in_bRead, short clientIndex, long time)
            : this(type, in_bRead)
        {
            Header.SendingClient = clientIndex;
            Header.SenderTime = time;
        }
        public BasePacket(EPacketType type, DataSerializer packetSerializer, short clientIndex, long time)
            : this(type, packetSerializer)
        {
            Header.SendingClient = clientIndex;
            Header.SenderTime = time;
        }
        public int Length
        {
            get
            {
                if (bRead)
                {
                    NetworkPacketReader reader = (NetworkPacketReader)(PacketSerializer);
                    return reader.reader.Length;
                }
                else
                {
                    NetworkPacketWriter writer = (NetworkPacketWriter)(PacketSerializer);
                    return writer.writer.Length;
                }
            }
        }
        /// <summary>
        /// True only when the buffer holds more than 7 bytes; a length of exactly 7 counts as no
        /// data.
        /// </summary>
        public bool HasData() { return (Length > 7); }
        /// <summary>
        /// Read mode fills the reader's buffer with the next data the gamer receives and discards
        /// the sender. Write mode sends the writer's buffer to the first gamer of every client that
        /// has at least one gamer; clients with no gamers are skipped.
        /// </summary>
        public void ProcessTransmission(LocalNetworkGamer gamer, DynamicArray<NetworkClient> gameClients)
        {
            if (bRead)
            {
                NetworkPacketReader reader = (NetworkPacketReader)(PacketSerializer);
                NetworkGamer sender;
                gamer.ReceiveData(reader.reader, out sender);
            }
            else
            {
                NetworkPacketWriter writer = (NetworkPacketWriter)(PacketSerializer);
                for (int iClient = 0; iClient < gameClients.Count; iClient++)
                {
                    NetworkClient client = gameClients[iClient];
                    if (client.Gamers.Count > 0)
                    {
                        gamer.SendData(writer.writer, SendDataOptions.None, client.Gamers[0]);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a new reader or writer, dropping any serializer assigned before.
        /// </summary>
        public void SetReadWrite(bool in_bRead)
        {
            bRead = in_bRead;
            if (in_bRead)
            {
                PacketSerializer = new NetworkPacketReader();
            }
            else
            {
                PacketSerializer = new NetworkPacketWriter();
            }
        }
        /// <summary>
        /// The header goes first, so a reader meets the fields in the order the writer wrote them.
        /// </summary>
        public void Serialize()
        {
            SerializeHeader();
            PacketData = (DataType)PacketSerializer.Serialize(PacketData, true);
        }
        private void SerializeHeader()
        {
            // The packet type is only written here; in read mode the header given to the
            // constructor already carries it.
            if (!bRead) { PacketSerializer.Serialize(Header.PacketType, false); }
            // Results are assigned back so the same calls can fill these fields when reading.
            Header.SendingClient = PacketSerializer.Serialize(Header.SendingClient);
            Header.SenderTime = PacketSerializer.Serialize(Header.SenderTime);
        }
    }
    public class ObjectUpdatesPacket : BasePacket<ObjectUpdatesPacketData>
    {
        public ObjectUpdatesPacket(bool in_bRead) : base(EPacketType.ObjectUpdates, in_bRead) { }
        public ObjectUpdatesPacket(short clientIndex, long time) : base(EPacketType.ObjectUpdates, false, clientIndex, time) { }
        /// <summary>
        /// A bare header stands for an incoming packet whose type is already known, so this
        /// overload uses read mode.
        /// </summary>
        public ObjectUpdatesPacket(PacketHeader header) : base(header, true) { }
        public ObjectUpdatesPacket(PacketHeader header, DataSerializer serializer) : base(header, serializer) { }
        /// <summary>
        /// Runs one object update through the packet's own serializer, placing it right after
        /// whatever was serialized before; keep the returned object.
        /// </summary>
        public SingleObjectUpdatePacketData SerializeObjectUpdate(SingleObjectUpdatePacketData objectUpdate)
        {
            return (SingleObjectUpdatePacketData)PacketSerializer.Serialize(objectUpdate, true);
        }
    }

    public class ObjectUpdatesPacketData
    {
        public DynamicArray<SingleObjectUpdatePacketData> ObjectUpdates;
        public ObjectUpdatesPacketData()
        {
            ObjectUpdates = new DynamicArray<SingleObjectUpdatePacketData>();
        }
    }

    public class SingleObjectUpdatePacketData
    {
        public short ClassID = -1;
        public short NetID = -1;
        public DynamicArray<FieldNetData> FieldUpdates;
        public SingleObjectUpdatePacketData()
        {
            this.FieldUpdates = new DynamicArray<FieldNetData>();
        }
        public SingleObjectUpdatePacketData(short classID, short netID, DynamicArray<FieldNetData> fieldUpdates)
        {
            this.ClassID = classID;
            this.NetID = netID;
            this.FieldUpdates = fieldUpdates;
        }
    }
}
