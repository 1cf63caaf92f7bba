using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace GameWork
{
    /// <summary>
    /// tracks a packet associated with the local network gamer
    /// </summary>
    public class LocalNetworkGamer : NetworkGamer
    {
        /// <summary>
        /// used to track the data
        /// </summary>
        public readonly SignedInGamer SignedInGamer;

        /// <summary>
        /// Gets whether the gamer has data to be received. If this is true, call
        /// NetworkSession.ReceiveData on the owning machine to read the data.
        /// </summary>
        public bool IsDataAvailable { get { return false; } }

        /// <summary>
        /// checks to see if we're already creating or add a gamer at the player index - and returns it if so
        /// </summary>
        /// <param name="playerIndex"></param>
        /// <returns></returns>
        public static LocalNetworkGamer FindOrCreateGamer(PlayerIndex playerIndex)
        {
            // The player index doubles as the slot in LocalGamers, so each index maps to at most
            // one gamer for the life of the process.
            int index = (int)playerIndex;

            //need to expand the array
            while(index >= LocalGamers.Count)
            {
                // Pads with null entries up to the requested slot, so asking for index 3 first
                // leaves slots 0 to 2 empty until they are requested.
                LocalGamers.Add((LocalNetworkGamer)null);
            }

            //add a new gamer?
            if (LocalGamers[index] == null)
            {
                // Created lazily once per slot; later calls for the same index return this same
                // instance.
                LocalGamers[index] = new LocalNetworkGamer(playerIndex);
            }

            //return the gamer
            return LocalGamers[index];
        }
        /// <summary>
        /// listing of all local gamers
        /// </summary>
        static DynamicArray<LocalNetworkGamer> LocalGamers = new DynamicArray<LocalNetworkGamer>();

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="playerIndex"></param>
        public LocalNetworkGamer(PlayerIndex playerIndex)
        {
            // Each local gamer owns its own SignedInGamer built from the same player index.
            SignedInGamer = new SignedInGamer(playerIndex);
        }

        /// <summary>
        /// this packet should only have been sent to the "Host" gamer
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="options"></param>
        /// <param name="gamer"></param>
        public void SendData(GameWork.NetWork.PacketWriter writer, SendDataOptions options, NetworkGamer gamer)
        {
        }

        /// <summary>
        /// read data into a sender data
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="sender"></param>
        /// <returns></returns>
        public int ReceiveData(GameWork.NetWork.PacketReader reader, out NetworkGamer sender)
        {
            // The virtual session never delivers data, so the sender is always null and the byte
            // count is always zero.
            sender = null;
            return 0;
        }

    }
}
