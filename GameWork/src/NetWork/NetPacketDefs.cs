using System;
using System.Linq;
using System.Net;

namespace GameWork.NetWork
{
	/// <summary>
	/// NumPacketTypes must stay last for sizing.
	/// </summary>
	public enum EPacketType
	{
		ClientToServerConnectionRequest,
		
		// Server->Client packets
		ServerToClientConnectionAccept,            // Respond to the incoming connection request from one client to the server
		TimeCalibration,           // With our incoming connection response, we may send back a time calibration packet when we have the packet

		GameInfo,                  // General information about the game we are currently in (this is the initial state upon connection)
		ObjectCreation,            // Sent by server to clients to send a new object across
		ObjectUpdates,             // sent by server to all clients containing a slew of object updates

		NumPacketTypes
	};

    /// <summary>
    /// One ushort per address octet.
    /// </summary>
    public struct IPAddress
    {
        public ushort ip0;
        public ushort ip1;
        public ushort ip2;
        public ushort ip3;
    }

    /// <summary>
    /// Type of NetworkSession.
    /// </summary>
    public enum ESessionType
    {
        /// <summary>
        /// Performed locally (no communication/interoperability between the network layer and LIVE)
        /// </summary>
        Local,
        /// <summary>
        /// Each value beyond Local involves the online layer.
        /// </summary>
        SystemLink,
        PlayerMatch,
        Ranked,
    }
}
