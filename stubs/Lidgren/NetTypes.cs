// Stand-in for Lidgren.Network (not served): enums, configuration and XTEA cipher used by BradaNo's GameAnalytics_Lidgren.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Lidgren.Network
{
    /// <summary>
    /// Holds only some of Lidgren's message types; members such as Receipt, DiscoveryRequest and
    /// DiscoveryResponse are absent here.
    /// </summary>
    public enum NetIncomingMessageType
    {
        Error = 0,
        StatusChanged = 1,
        UnconnectedData = 2,
        ConnectionApproval = 4,
        Data = 8,
        VerboseDebugMessage = 128,
        DebugMessage = 256,
        WarningMessage = 512,
        ErrorMessage = 1024,
    }

    public enum NetConnectionStatus : byte
    {
        None,
        InitiatedConnect,
        RespondedAwaitingApproval,
        Connected,
        Disconnecting,
        Disconnected,
    }

    /// <summary>
    /// Only two of Lidgren's delivery methods; UnreliableSequenced, ReliableSequenced and
    /// ReliableOrdered are absent.
    /// </summary>
    public enum NetDeliveryMethod : byte
    {
        Unreliable = 1,
        ReliableUnordered = 34,
    }

    public class NetPeerConfiguration
    {
        readonly HashSet<NetIncomingMessageType> Enabled = new HashSet<NetIncomingMessageType>
        {
            NetIncomingMessageType.Data, NetIncomingMessageType.StatusChanged, NetIncomingMessageType.DebugMessage,
            NetIncomingMessageType.WarningMessage, NetIncomingMessageType.ErrorMessage,
        };

        public NetPeerConfiguration(string appIdentifier) { AppIdentifier = appIdentifier; ConnectionTimeout = 25.0f; }

        public string AppIdentifier { get; private set; }
        public float ConnectionTimeout { get; set; }
        public int Port { get; set; }

        public void EnableMessageType(NetIncomingMessageType type) { Enabled.Add(type); }
        public void DisableMessageType(NetIncomingMessageType type) { Enabled.Remove(type); }
        public bool IsMessageTypeEnabled(NetIncomingMessageType type) { return Enabled.Contains(type); }
    }

    /// <summary>XTEA block cipher (64-bit blocks, 128-bit key derived from the key string, 32 cycles).</summary>
    public class NetXtea
    {
        const uint Delta = 0x9E3779B9;
        const int Cycles = 32;
        readonly uint[] Key = new uint[4];

        /// <summary>
        /// Lidgren's NetXtea also takes a NetPeer, and its Encrypt and Decrypt change messages in
        /// place and return bool; this stub takes only the key and returns new byte arrays, with
        /// null for a failed decrypt.
        /// </summary>
        public NetXtea(string key)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            for (int i = 0; i < 4; i++)
                Key[i] = BitConverter.ToUInt32(hash, i * 4);
        }

        // Returns [int32 length][blocks], the plain data padded to 8 bytes.
        internal byte[] Encrypt(byte[] data, int length)
        {
            int padded = (length + 7) / 8 * 8;
            byte[] result = new byte[4 + padded];
            BitConverter.GetBytes(length).CopyTo(result, 0);
            Buffer.BlockCopy(data, 0, result, 4, length);
            for (int off = 4; off < result.Length; off += 8)
            {
                uint v0 = BitConverter.ToUInt32(result, off), v1 = BitConverter.ToUInt32(result, off + 4), sum = 0;
                for (int i = 0; i < Cycles; i++)
                {
                    v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + Key[sum & 3]);
                    sum += Delta;
                    v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + Key[(sum >> 11) & 3]);
                }
                BitConverter.GetBytes(v0).CopyTo(result, off);
                BitConverter.GetBytes(v1).CopyTo(result, off + 4);
            }
            return result;
        }

        // Returns null when the data is not a message encrypted with this key.
        internal byte[] Decrypt(byte[] data, int length)
        {
            if (length < 4 || (length - 4) % 8 != 0)
                return null; // not XTEA encrypted
            byte[] plain = new byte[length - 4];
            for (int off = 4; off < length; off += 8)
            {
                uint v0 = BitConverter.ToUInt32(data, off), v1 = BitConverter.ToUInt32(data, off + 4), sum = unchecked(Delta * Cycles);
                for (int i = 0; i < Cycles; i++)
                {
                    v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + Key[(sum >> 11) & 3]);
                    sum -= Delta;
                    v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + Key[sum & 3]);
                }
                BitConverter.GetBytes(v0).CopyTo(plain, off - 4);
                BitConverter.GetBytes(v1).CopyTo(plain, off);
            }
            int plainLength = BitConverter.ToInt32(data, 0);
            if (plainLength < 0 || plainLength > plain.Length)
                return null; // wrong key or damaged message
            Array.Resize(ref plain, plainLength);
            return plain;
        }
    }
}
