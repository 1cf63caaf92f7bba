/*
 * Represents one machine in a network session: its ID, whether it is local or the host, and the
 * gamers on it. The parameterless constructor makes the local host with ID 0; the machine
 * constructors take locality from the machine's first gamer and either use a given ID or draw one
 * from a static counter shared by all instances. Gamers are added without duplicates, and adding a
 * host gamer marks the client as host.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GameWork.NetWork
{
    public sealed class NetworkClient
    {
        public readonly short NetID;
        NetworkMachine Machine;
        public readonly bool IsLocal;
        public readonly DynamicArray<NetworkGamer> Gamers;
        bool bIsHost;
        public bool IsHost { get { return bIsHost; } }
        public bool bIsValid = true;
        public int MaxDesiredIncomingBytesPerSecond = 5096;
        public float InterPacketTimeInterval;
        public GameTime TimeOfLastSentPacket = new GameTime();
        public NetworkClient()
        {
            NetID = 0;
            IsLocal = true;
            bIsHost = true;
            Gamers = new DynamicArray<NetworkGamer>();
        }
        public NetworkClient(NetworkMachine machine, short netID)
        {
            NetID = netID;
            Gamers = new DynamicArray<NetworkGamer>();
            IsLocal = false;
            // A machine with no gamers leaves the client non-local.
            if (machine.Gamers.Count > 0)
            {
                IsLocal = machine.Gamers[0].IsLocal;
            }
            SetMachine(machine);
        }
        public NetworkClient(NetworkMachine machine)
        {
            NetID = GenerateRemoteClientID();
            Gamers = new DynamicArray<NetworkGamer>();
            IsLocal = false;
            if (machine.Gamers.Count > 0)
            {
                IsLocal = machine.Gamers[0].IsLocal;
            }
            SetMachine(machine);
        }
        public void AddGamer(NetworkGamer gamer)
        {
            // A gamer already in the list is ignored, so each gamer appears at most once.
            for (int iGamer = 0; iGamer < Gamers.Count; iGamer++)
            {
                if (gamer == Gamers[iGamer])
                {
                    return;
                }
            }
            Gamers.Add(gamer);
            // Host status sticks once set; RemoveGamer never clears it.
            if (gamer.IsHost)
            {
                bIsHost = true;
            }
        }
        public void RemoveGamer(NetworkGamer gamer)
        {
            for (int iGamer = 0; iGamer < Gamers.Count; iGamer++)
            {
                if (gamer == Gamers[iGamer])
                {
                    Gamers.Remove(iGamer);
                    return;
                }
            }
        }
        public NetworkMachine GetMachine()
        {
            return Machine;
        }
        public void SetMachine(NetworkMachine machine)
        {
            Machine = machine;
        }
        static short LastAssignedClientID = 0;
        /// <summary>
        /// Pre-increments the shared counter, so the first ID handed out is 1, then 2, distinct
        /// from the 0 used by the parameterless constructor.
        /// </summary>
        public static short GenerateRemoteClientID()
        {
            LastAssignedClientID++;
            return LastAssignedClientID;
        }
    }
}
