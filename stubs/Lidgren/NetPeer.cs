// Stand-in for Lidgren.Network (not served): UDP peer, server, client and connection with the members
// BradaNo's GameAnalytics_Lidgren calls. Packets are [kind byte][int32 sequence][payload]; reliable
// messages are acknowledged and resent until acknowledged; received messages are queued for ReadMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lidgren.Network
{
    public class NetPeer
    {
        internal const byte KindConnect = 1, KindApprove = 2, KindDisconnect = 3, KindData = 4, KindAck = 5;

        public NetPeerConfiguration Configuration { get; private set; }
        public AutoResetEvent MessageReceivedEvent { get; private set; }

        Socket Socket;
        readonly Queue<NetIncomingMessage> Received = new Queue<NetIncomingMessage>();
        readonly Stack<NetIncomingMessage> Recycled = new Stack<NetIncomingMessage>();
        internal readonly Dictionary<string, NetConnection> Connections = new Dictionary<string, NetConnection>();
        SendOrPostCallback ReceivedCallback;
        SynchronizationContext ReceivedCallbackContext;

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
            MessageReceivedEvent = new AutoResetEvent(false);
        }

        public void Start()
        {
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Socket.Bind(new IPEndPoint(IPAddress.Any, Configuration.Port));
            new Thread(ReceiveLoop) { IsBackground = true, Name = "Lidgren receive" }.Start();
            new Thread(HeartbeatLoop) { IsBackground = true, Name = "Lidgren heartbeat" }.Start();
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        public NetIncomingMessage ReadMessage()
        {
            lock (Received)
            {
                if (Received.Count == 0)
                    return null;
                NetIncomingMessage msg = Received.Dequeue();
                if (Received.Count > 0)
                    MessageReceivedEvent.Set(); // more waiting: keep the event signalled
                return msg;
            }
        }

        public void Recycle(NetIncomingMessage msg)
        {
            lock (Recycled)
                Recycled.Push(msg);
        }

        /// <summary>Calls back (through the caller's synchronization context) once per received message.</summary>
        public void RegisterReceivedCallback(SendOrPostCallback callback)
        {
            ReceivedCallbackContext = SynchronizationContext.Current ?? new SynchronizationContext();
            ReceivedCallback = callback;
        }

        internal void Release(NetIncomingMessageType type, NetConnection sender, byte[] buffer, int offset, int length)
        {
            if (!Configuration.IsMessageTypeEnabled(type))
                return;
            NetIncomingMessage msg;
            lock (Recycled)
                msg = Recycled.Count > 0 ? Recycled.Pop() : new NetIncomingMessage();
            msg.Reset(type, sender, buffer, offset, length);
            lock (Received)
                Received.Enqueue(msg);
            MessageReceivedEvent.Set();
            if (ReceivedCallback != null)
                ReceivedCallbackContext.Post(ReceivedCallback, this);
        }

        internal void SendPacket(IPEndPoint to, byte kind, int sequence, byte[] payload)
        {
            // Each message goes out as a single datagram with no fragmentation, unlike Lidgren,
            // which splits large messages; a payload here must fit one UDP packet and the 64 KB
            // receive buffer.
            byte[] packet = new byte[5 + (payload == null ? 0 : payload.Length)];
            packet[0] = kind;
            BitConverter.GetBytes(sequence).CopyTo(packet, 1);
            if (payload != null)
                payload.CopyTo(packet, 5);
            SendPacket(to, packet);
        }

        internal void SendPacket(IPEndPoint to, byte[] packet)
        {
            try
            {
                Socket.SendTo(packet, to);
            }
            catch (SocketException e)
            {
                Release(NetIncomingMessageType.WarningMessage, null, Encoded("Send failed: " + e.Message));
            }
        }

        internal void Release(NetIncomingMessageType type, NetConnection sender, byte[] payload)
        {
            Release(type, sender, payload, 0, payload.Length);
        }

        static byte[] Encoded(string text)
        {
            NetOutgoingMessage msg = new NetOutgoingMessage();
            msg.Write(text);
            return msg.ToArray();
        }

        internal void RemoveConnection(NetConnection conn)
        {
            lock (Connections)
                Connections.Remove(conn.RemoteEndPoint.ToString());
        }

        void ReceiveLoop()
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = Socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    continue; // e.g. an ICMP "port unreachable" reported for an earlier send
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                if (length < 5)
                    continue;

                IPEndPoint sender = (IPEndPoint)from;
                NetConnection conn;
                lock (Connections)
                    Connections.TryGetValue(sender.ToString(), out conn);
                int sequence = BitConverter.ToInt32(buffer, 1);
                switch (buffer[0])
                {
                    case KindConnect:
                        OnConnectRequest(sender, conn, buffer, 5, length - 5);
                        break;
                    case KindApprove:
                        if (conn != null && conn.Status == NetConnectionStatus.InitiatedConnect)
                            conn.SetStatus(NetConnectionStatus.Connected);
                        break;
                    case KindDisconnect:
                        if (conn != null)
                        {
                            conn.SetStatus(NetConnectionStatus.Disconnected);
                            RemoveConnection(conn);
                        }
                        break;
                    case KindData:
                        if (conn == null)
                        {
                            Release(NetIncomingMessageType.UnconnectedData, null, buffer, 5, length - 5);
                        }
                        else if (conn.Status == NetConnectionStatus.Connected)
                        {
                            SendPacket(sender, KindAck, sequence, null);
                            // Messages are released in the order their first copy arrives,
                            // whatever the delivery method, whereas Lidgren's ordered methods hold
                            // back later sequence numbers until the earlier ones arrive.
                            if (conn.FirstReceipt(sequence))
                                Release(NetIncomingMessageType.Data, conn, buffer, 5, length - 5);
                        }
                        break;
                    case KindAck:
                        if (conn != null)
                            conn.Acknowledge(sequence);
                        break;
                }
            }
        }

        internal virtual void OnConnectRequest(IPEndPoint sender, NetConnection conn, byte[] buffer, int offset, int length)
        {
            // Only servers accept connections
        }

        void HeartbeatLoop()
        {
            while (true)
            {
                Thread.Sleep(50);
                NetConnection[] conns;
                lock (Connections)
                {
                    conns = new NetConnection[Connections.Count];
                    Connections.Values.CopyTo(conns, 0);
                }
                foreach (NetConnection conn in conns)
                    conn.Heartbeat(DateTime.UtcNow);
            }
        }
    }

    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config) : base(config) { }

        public void SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method)
        {
            // The delivery method is ignored: every message is sent as reliable and resent until
            // acknowledged, unlike Lidgren, where unreliable methods are never resent.
            recipient.Enqueue(msg);
        }

        internal override void OnConnectRequest(IPEndPoint sender, NetConnection conn, byte[] buffer, int offset, int length)
        {
            if (conn != null)
            {
                if (conn.Status == NetConnectionStatus.Connected)
                    SendPacket(sender, KindApprove, 0, null); // our approval got lost: repeat it
                return;
            }

            BinaryReader reader = new BinaryReader(new MemoryStream(buffer, offset, length, false), Encoding.UTF8);
            if (reader.ReadString() != Configuration.AppIdentifier)
                return;
            int hailOffset = offset + (int)reader.BaseStream.Position;

            conn = new NetConnection(this, sender);
            lock (Connections)
                Connections[sender.ToString()] = conn;
            conn.SetStatus(NetConnectionStatus.RespondedAwaitingApproval);
            if (Configuration.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval))
                Release(NetIncomingMessageType.ConnectionApproval, conn, buffer, hailOffset, offset + length - hailOffset);
            else
                conn.Approve();
        }
    }

    public class NetClient : NetPeer
    {
        public NetConnection ServerConnection { get; private set; }

        public NetClient(NetPeerConfiguration config) : base(config) { }

        public NetConnection Connect(string host, int port, NetOutgoingMessage hailMessage)
        {
            IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
                throw new ArgumentException("No IPv4 address for host " + host);

            NetOutgoingMessage request = new NetOutgoingMessage();
            request.Write(Configuration.AppIdentifier);
            byte[] head = request.ToArray(), hail = hailMessage == null ? new byte[0] : hailMessage.ToArray();
            byte[] payload = new byte[head.Length + hail.Length];
            head.CopyTo(payload, 0);
            hail.CopyTo(payload, head.Length);

            NetConnection conn = new NetConnection(this, new IPEndPoint(address, port));
            conn.BeginConnect(payload, Configuration.ConnectionTimeout);
            lock (Connections)
                Connections[conn.RemoteEndPoint.ToString()] = conn;
            ServerConnection = conn;
            conn.Heartbeat(DateTime.UtcNow);
            return conn;
        }

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            // Both method and sequenceChannel are ignored here, unlike in Lidgren; all messages
            // share one reliable sequence per connection.
            ServerConnection.Enqueue(msg);
        }

        public void FlushSendQueue()
        {
            ServerConnection.Flush(DateTime.UtcNow);
        }
    }

    public class NetConnection
    {
        /// <summary>
        /// A fixed resend delay, whereas Lidgren derives its resend delay from the measured
        /// round-trip time.
        /// </summary>
        static readonly TimeSpan ResendInterval = TimeSpan.FromMilliseconds(200);

        readonly NetPeer Peer;
        internal readonly IPEndPoint RemoteEndPoint;
        NetConnectionStatus status;
        int NextSequence;
        readonly Queue<KeyValuePair<int, byte[]>> Unsent = new Queue<KeyValuePair<int, byte[]>>();
        readonly Dictionary<int, byte[]> Unacknowledged = new Dictionary<int, byte[]>();
        readonly Dictionary<int, DateTime> LastSent = new Dictionary<int, DateTime>();
        readonly HashSet<int> ReceivedSequences = new HashSet<int>();
        byte[] ConnectPayload;
        DateTime ConnectDeadline, LastConnectSent;

        internal NetConnection(NetPeer peer, IPEndPoint remote)
        {
            Peer = peer;
            RemoteEndPoint = remote;
        }

        public NetConnectionStatus Status { get { return status; } }

        public void Approve()
        {
            Peer.SendPacket(RemoteEndPoint, NetPeer.KindApprove, 0, null);
            SetStatus(NetConnectionStatus.Connected);
        }

        public void Deny()
        {
            Peer.SendPacket(RemoteEndPoint, NetPeer.KindDisconnect, 0, null);
            SetStatus(NetConnectionStatus.Disconnected);
            Peer.RemoveConnection(this);
        }

        internal void SetStatus(NetConnectionStatus newStatus)
        {
            if (status == newStatus)
                return;
            status = newStatus;
            // The StatusChanged payload here is only the status byte; Lidgren follows it with a
            // reason string, so a ReadString after ReadByte throws on this stub.
            Peer.Release(NetIncomingMessageType.StatusChanged, this, new byte[] { (byte)newStatus });
        }

        internal void BeginConnect(byte[] payload, float timeoutSeconds)
        {
            ConnectPayload = payload;
            ConnectDeadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            LastConnectSent = DateTime.MinValue;
            SetStatus(NetConnectionStatus.InitiatedConnect);
        }

        internal void Enqueue(NetOutgoingMessage msg)
        {
            lock (Unsent)
                Unsent.Enqueue(new KeyValuePair<int, byte[]>(NextSequence++, msg.ToArray()));
        }

        internal void Flush(DateTime now)
        {
            if (status != NetConnectionStatus.Connected)
                return;
            lock (Unsent)
            {
                while (Unsent.Count > 0)
                {
                    KeyValuePair<int, byte[]> item = Unsent.Dequeue();
                    Unacknowledged[item.Key] = item.Value;
                    LastSent[item.Key] = now;
                    Peer.SendPacket(RemoteEndPoint, NetPeer.KindData, item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Only a pending connect times out; a Connected connection is never dropped for silence
        /// here, whereas Lidgren pings connected peers and disconnects them after
        /// ConnectionTimeout.
        /// </summary>
        internal void Heartbeat(DateTime now)
        {
            if (status == NetConnectionStatus.InitiatedConnect)
            {
                if (now > ConnectDeadline)
                {
                    SetStatus(NetConnectionStatus.Disconnected);
                    Peer.RemoveConnection(this);
                }
                else if (now - LastConnectSent > TimeSpan.FromMilliseconds(500))
                {
                    LastConnectSent = now;
                    Peer.SendPacket(RemoteEndPoint, NetPeer.KindConnect, 0, ConnectPayload);
                }
                return;
            }

            Flush(now);
            lock (Unsent)
            {
                foreach (KeyValuePair<int, byte[]> item in Unacknowledged)
                {
                    if (now - LastSent[item.Key] > ResendInterval)
                    {
                        LastSent[item.Key] = now;
                        Peer.SendPacket(RemoteEndPoint, NetPeer.KindData, item.Key, item.Value);
                    }
                }
            }
        }

        internal void Acknowledge(int sequence)
        {
            lock (Unsent)
            {
                Unacknowledged.Remove(sequence);
                LastSent.Remove(sequence);
            }
        }

        internal bool FirstReceipt(int sequence)
        {
            lock (ReceivedSequences)
                return ReceivedSequences.Add(sequence);
        }
    }
}
