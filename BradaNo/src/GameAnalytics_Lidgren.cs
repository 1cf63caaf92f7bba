/*
 * Sends game metrics from a game client to an analytics server over encrypted Lidgren UDP
 * messages, and on the server receives them and hands them to the database layer. Init picks a
 * role: the client connects with an encrypted approval token, then asks whether to record heavy
 * statistics, and the server's answer sets the minimum importance level. On the server,
 * Server_ProcessNextMessage is pumped repeatedly and routes each message to approval, add, print
 * or heavy-statistics handling by its type and leading command string. Both sides use one shared
 * XTEA key, and every payload is read in exactly the order the other side wrote it.
 */
using System;
using System.Threading;
using System.Diagnostics;
using Lidgren.Network;

namespace BradaNo
{
	/// <summary>
	/// Interface for network communication
	/// </summary>
    interface IGameAnalytics
    {
        /// <summary>
        /// Init must run before any other member, because it creates the Client or Server that the
        /// other methods use.
        /// </summary>
        bool Init(string buildName, bool bServer, string serverURL);
        void ShutDown();
        void StoreMetrics(ref GameMetricsHeader header, string tag, int intVal, float floatVal, string payload);
        void SendCommandToServer(string cmd);
        void Server_ProcessNextMessage();
    }

	/// <summary>
	/// Implementation of IGameAnalytics using Lidgren UDP networking library
	/// </summary>
    class GameAnalytics_Lidgren : IGameAnalytics
    {
        /// <summary>
        /// The server binds to this port, and the client connects to this same port.
        /// </summary>
        public const int ServerPort = 7293;
        private const string DefaultServerURL = "analytics-server.example";
        private const string HeavyStatisticsRequestTag = "HeavyStatisticsRecording.Request";
        private const string HeavyStatisticsResponseTag = "HeavyStatisticsRecording.Response.";
        private const bool bUseConnectedClient = true;
        
        /// <summary>
        /// Only one of Client and Server is ever created, depending on the mode passed to Init, so
        /// calling a client-only method on a server instance hits a null Client.
        /// </summary>
        private NetClient Client { get; set; }
        private NetServer Server { get; set; }
        private string ServerURL;
        /// <summary>
        /// Both peers build the same XTEA cipher from this key, so messages only decrypt correctly
        /// when the keys match.
        /// </summary>
        private NetXtea Encryptor = new NetXtea("ENCRYPTION_KEY_PLACEHOLDER");
        /// <summary>
        /// The client writes this token into its connect message, and the server approves only
        /// senders whose decrypted token equals it exactly.
        /// </summary>
        private string ConnectionApprovalToken = "APPROVAL_TOKEN_PLACEHOLDER";
		/// <summary>
		/// If the caller has already assigned NetConfig, Init keeps it and skips the defaults
		/// below.
		/// </summary>
		public NetPeerConfiguration NetConfig;

		/// <summary>
		/// Initializes the network communication.  If bServer, then server specific initialization is performed.  Otherwise, the client initialization is performed (<paramref name="serverURL"/> specifies the server to contact).
		/// </summary>
		/// <param name="buildName">Build name (currently unused).</param>
		/// <param name="bServer">Indicates whether server specific initialization should be performed.</param>
		/// <param name="serverURL">The server URL to contact.</param>
		public bool Init(string buildName, bool bServer, string serverURL)
        {
			// The config is built only once, so a second Init call reuses whatever settings are
			// already there.
			if (NetConfig == null)
			{
				// Create new config
				NetConfig = new NetPeerConfiguration("BradaNoGameMetrics");
				// Connections that stay silent for 15 seconds are dropped by Lidgren.
				NetConfig.ConnectionTimeout = 15.0f;

				// Enable/disable network message types
				NetConfig.DisableMessageType(NetIncomingMessageType.StatusChanged);
				// Data must be enabled to carry metrics, and ConnectionApproval must be enabled
				// for the server to see and check the token before accepting a peer.
				NetConfig.EnableMessageType(NetIncomingMessageType.Data);
				NetConfig.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
			}

            // Set a new sync context
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            // Initialize as client or server?
            if (bServer)
            {
				// Set server port
                NetConfig.Port = ServerPort;

				// Initialze server
				return InitServer();
            }
            else
            {
				// Resolve server URL
				string targetServerURL = (serverURL ?? DefaultServerURL);

				// Initialize client
                return InitClient(targetServerURL);
            }
        }

		/// <summary>
		/// Server specific initialization:  Create server object, start it, and indicate if successful.
		/// </summary>
		private bool InitServer()
		{
			// Create server object
			Server = new NetServer(NetConfig);

			// Start server
			Server.Start();

			// If ready, signify success
			return AnalyticsSQL.InitServer();
		}

		/// <summary>
		/// Client specific initialization:  Create client object, start it, attempt to connect to server, and wait for success/failure message.
		/// </summary>
		private bool InitClient(string serverURL)
		{
			// Use client/server scheme
			GameAnalytics.UploadDuringGameplay = true;

			// Store server URL
			ServerURL = serverURL;

			// Create client object
			Client = new NetClient(NetConfig);

			// Start client
			Client.Start();

			// Set message callback
			Client.RegisterReceivedCallback(ProcessIncomingClientMessages);

			// Create connection approval message
			NetOutgoingMessage approval = Client.CreateMessage();
			// The token is the only content of the hail message, and the server reads it back with
			// a single ReadString.
			approval.Write(ConnectionApprovalToken);
			// The hail is encrypted like every other message, so the server decrypts it before
			// comparing the token.
			EncryptMessage(approval);

			// Connect to server
			NetConnection conn = Client.Connect(ServerURL, ServerPort, approval);
			// Polls every millisecond until the handshake finishes; a Disconnected status, as
			// after a Deny, ends the wait with false instead of spinning.
			while (conn.Status != NetConnectionStatus.Connected)
			{
				// Wait for connection to complete
				Thread.Sleep(1);

				// If we got denied, let the client know
				if (NetConnectionStatus.Disconnected == conn.Status)
				{
					// A denied or failed connection returns before the heavy-statistics request is
					// sent.
					return false;
				}
			}

			// Request a statistics recording
			RequestHeavyStatisticsRecording();

			// Yay!
			return true;
		}

		/// <summary>
		/// Client-side message handling:  Decrypt message, based on message type, handle the command accordingly.
		/// </summary>
		private void ProcessIncomingClientMessages(object peerObj)
		{
			// Read message in buffer
			NetPeer peer = (peerObj as NetPeer);
			// The callback reads only one message per call; Lidgren's RegisterReceivedCallback
			// relies on the SynchronizationContext that Init set before InitClient ran.
			NetIncomingMessage message = peer.ReadMessage();
			// The message is decrypted before its type is examined, so its string payload can be
			// read.
			DecryptMessage(msg: message);

			// Switch on message type
			switch (message.MessageType)
			{
				// Data, or Unconnected message from some source
				case NetIncomingMessageType.Data:
				// The server's reply arrives as "HeavyStatisticsRecording.Response." plus "True"
				// or "False", so the suffix decides the level.
				case NetIncomingMessageType.UnconnectedData:
					{
						// Read command token
						string cmd = message.ReadString();

						// Heavy statistics?
						if (cmd.StartsWith(HeavyStatisticsResponseTag))
						{
							// A reply ending in "True" sets level 1, so every message is recorded;
							// any other reply sets level 10.
							if (cmd.EndsWith("True"))
							{
								// Heavy statistics requested, so record all messages
								GameAnalytics.MinimumImportanceLevel = 1;
							}
							else
							{
								// No heavy statistics requested, so record only the important messages
								GameAnalytics.MinimumImportanceLevel = 10;
							}
						}
					}
					break;

				// Debug/warning/error messages
				case NetIncomingMessageType.VerboseDebugMessage:
				case NetIncomingMessageType.DebugMessage:
				case NetIncomingMessageType.WarningMessage:
				case NetIncomingMessageType.ErrorMessage:
					// For these message types, Lidgren puts the text in the payload as a string.
					System.Console.WriteLine("Debug/Warning/Error: " + message.ReadString());
					break;
			}

			// Release message buffer
			peer.Recycle(message);
		}

		/// <summary>
		/// Server-side method for processing incoming messages.  Performs message decryption, invokes sub-routines based on command, catches and handles exceptions.
		/// </summary>
		public void Server_ProcessNextMessage()
		{
			// Declared outside the try block so that the finally block can recycle it even when
			// processing throws.
			NetIncomingMessage msg = null;
			try
			{
				// Get next message, waiting for messages only if none are queued
				msg = Server.ReadMessage();
				if (null == msg)
				{
					// Blocks until Lidgren signals a new arrival; the event can fire without a
					// message being left to read, so the read after it may still return null.
					Server.MessageReceivedEvent.WaitOne();
					msg = Server.ReadMessage();
				}

				// If no message, return
				if (null == msg)
				{
					// Returning early here skips the switch, and the finally block has nothing to
					// recycle.
					return;
				}

				// Switch on message type
				switch (msg.MessageType)
				{
					// Data, or Unconnected message from some source
					case NetIncomingMessageType.Data:
					case NetIncomingMessageType.UnconnectedData:
						Server_ProcessDataMessage(msg);
						break;

					// Debug/warning/error messages
					case NetIncomingMessageType.VerboseDebugMessage:
					case NetIncomingMessageType.DebugMessage:
					case NetIncomingMessageType.WarningMessage:
					case NetIncomingMessageType.ErrorMessage:
						System.Console.WriteLine("Debug/Warning/Error: " + msg.ReadString());
						break;

					// Status changed?
					case NetIncomingMessageType.StatusChanged:
						// The first byte of a status message is the new NetConnectionStatus. The
						// default config built in Init disables this type, so this case runs only
						// with a config that enables it.
						var status = (NetConnectionStatus)msg.ReadByte();
						System.Console.WriteLine("Connection status changed: " + status);
						break;

					// Connection approval requested?
					case NetIncomingMessageType.ConnectionApproval:
						// Approval must be answered before the peer is connected; the client's
						// wait loop ends on the Approve or Deny sent from here.
						Server_ProcessConnectionApproval(msg);
						break;

					default:
						System.Console.WriteLine("Unhandled network message type: " + msg.MessageType);
						break;
				}
			}
			catch (Exception ex)
			{
				// The exception is logged and swallowed, so one malformed message does not stop
				// the caller's processing loop.
				System.Console.WriteLine("Exception encountered when processing network message:\n\t" + ex);
			}
			finally
			{
				// Release message buffer
				if (null != msg)
				{
					// Returning the buffer to Lidgren's pool is needed on every path, including
					// early returns and exceptions.
					Server.Recycle(msg);
				}
			}
		}

		/// <summary>
		/// Server-side method for processing a data message:  Performs all of the necessary message decryption, and forwards call to either add or print entries, based on command.
		/// </summary>
		private void Server_ProcessDataMessage(NetIncomingMessage msg)
		{
			// Ensure database connection exists
			if (!GameAnalytics.EnsureDatabaseConnection())
			{
				// Without a database, the message is dropped unread; the caller still recycles it.
				return;
			}

			// Decrypt message
			DecryptMessage(msg);

			// Get command
			string cmd = msg.ReadString();
			// The command is always the first string after decryption; the fields that follow
			// depend on which prefix matches.
			System.Console.WriteLine("Received message with command '" + cmd + "'");

			// Adding an entry?
			if (cmd.StartsWith("AddEntry"))
			{
				// Server-side method for processing an add data command:  extracts commands from network messages, and stores them in database.
				Server_ProcessAddMessage(msg);
			}
			// Asking for a print of entries?
			else if (cmd.StartsWith("PrintEntries"))
			{
				// Server-side method for processing a print data command:  Dumps all known data to the console.
				Server_ProcessPrintMessage();
			}
			// Got a heavy statistics request?
			else if (cmd.StartsWith(HeavyStatisticsRequestTag))
			{
				// The request needs the message so that the reply can be sent back to its sender
				// connection.
				RespondToHeavyStatisticsRequest(msg);
			}
		}

		/// <summary>
		/// Server-side method for processing an add data command:  extracts commands from network messages, and stores them in database.
		/// </summary>
		private void Server_ProcessAddMessage(NetIncomingMessage msg)
		{
			// Read message data
			GameMetricsHeader header = new GameMetricsHeader();
			// Reads in the same order that StoreMetrics writes: the "AddEntry" command (already
			// read), then the header, tag, int, float and payload. Any change in order on one side
			// corrupts every later field.
			ReadMetricsHeader(ref header, msg);
			string        tag  = msg.ReadString();
			int           val  = msg.ReadInt32();
			float         fVal = msg.ReadFloat();
			string        data = msg.ReadString();

			// Logs the local time, tag and payload; the int and float values are saved but not
			// printed.
			System.Console.WriteLine("Saving metrics to database: {0} -- {1}:{2}", header.LocalTime, tag, data);

			// Save message to database
			GameAnalytics.SaveMetricsToDatabase(ref header, tag, val, fVal, data);
		}

		/// <summary>
		/// Server-side method for processing a print data command:  Dumps all known data to the console.
		/// </summary>
		private void Server_ProcessPrintMessage()
		{
			// Takes no message fields; the command alone starts the console dump.
			GameAnalytics.DumpMetricsToConsole();
		}

		/// <summary>
		/// Server-side method for processing connection approval messages.
		/// </summary>
		private void Server_ProcessConnectionApproval(NetIncomingMessage msg)
		{
			// Decrypt incoming message
			DecryptMessage(msg);

			// Read token, if specified
			string token = msg.ReadString();
			// The token is read after decryption, with the same key the client used to encrypt it.
			if (IsCorrectApprovalToken(token))
			{
				// Approve connection
				msg.SenderConnection.Approve();
				// After Approve, the client's connection reaches Connected and InitClient goes on
				// to request heavy statistics.
				System.Console.WriteLine("New connection approved");
			}
			else
			{
				// Deny the connection
				msg.SenderConnection.Deny();
				System.Console.WriteLine("Connection denied");
			}
		}

		/// <summary>
		/// Compares token with the expected token:  returns result.
		/// </summary>
		private bool IsCorrectApprovalToken(string token)
		{
			// Ordinal, case-sensitive comparison; any difference at all leads to Deny.
			return token.Equals(ConnectionApprovalToken);
		}

		/// <summary>
		/// Shuts down (cleans up) network communications.
		/// </summary>
		/// <remarks>No-op:  I don't think it's absolutely necessary to shut this down (I don't think we really have a way of doing it the regular way anyway).</remarks>
		public void ShutDown()
        {
        }

		/// <summary>
		/// Client sends command to server.
		/// </summary>
		public void SendCommandToServer(string cmd)
        {
            // The command is sent as a single string, and the server matches it by prefix, for
            // example "PrintEntries" to dump entries to the console.
            NetOutgoingMessage msg = Client.CreateMessage();
            msg.Write(cmd);

            // Send message
            SendMessageToServer(msg);
        }

		/// <summary>
		/// Client sends data / stores metrics to server.
		/// </summary>
		public void StoreMetrics(ref GameMetricsHeader header, string tag, int intVal, float floatVal, string payload)
        {
            NetOutgoingMessage msg = Client.CreateMessage();
            // The server picks the add path when the command starts with "AddEntry".
            msg.Write("AddEntry");
            // The header goes first because the server reads it right after the command.
            WriteMetricsHeader(ref header, msg);
            msg.Write(tag);
            msg.Write(intVal);
            msg.Write(floatVal);
            msg.Write(payload);

            // Send message
            SendMessageToServer(msg);
        }

		/// <summary>
		/// Encrypts message, sends the message to the server, and spoofs the flush command so the message does not get buffered up.
		/// </summary>
        private void SendMessageToServer(NetOutgoingMessage msg)
        {
            // Encryption must come before sending; the server undoes it in
            // Server_ProcessDataMessage or, for the hail, in connection approval.
            EncryptMessage(msg);
            // ReliableUnordered on channel 0 means Lidgren retransmits lost metrics but may
            // deliver them out of order.
            Client.SendMessage(msg, NetDeliveryMethod.ReliableUnordered, 0);

            // We want to spoof the flush so it doesn't get buffered up... dunno why it needs to be done, but it works.
            Client.FlushSendQueue();
        }


		/// <summary>
		/// Writes the <paramref name="header"/> data to the network <paramref name="msg"/>.
		/// </summary>
        private void WriteMetricsHeader(ref GameMetricsHeader header, NetOutgoingMessage msg)
        {
            // ToBinary keeps the DateTime Kind along with the ticks, so FromBinary on the server
            // restores both times the same way.
            msg.Write(header.LocalTime.ToBinary());
            msg.Write(header.UTCTime.ToBinary());
            // The seven string fields must stay in this order to match ReadMetricsHeader.
            msg.Write(header.Machine);
            msg.Write(header.LocalSession);
            msg.Write(header.MultiplayerSession);
            msg.Write(header.Match);
            msg.Write(header.Round);
            msg.Write(header.Locale);
            msg.Write(header.Build);
        }

		/// <summary>
		/// Reads network <paramref name="msg"/> data, populating the <paramref name="header"/> with the corresponding data.
		/// </summary>
		private void ReadMetricsHeader(ref GameMetricsHeader header, NetIncomingMessage msg)
        {
            // Each field mirrors WriteMetricsHeader in order and type: two Int64 times, then seven
            // strings.
            header.LocalTime = DateTime.FromBinary(msg.ReadInt64());
            header.UTCTime = DateTime.FromBinary(msg.ReadInt64());
            header.Machine = msg.ReadString();
            header.LocalSession = msg.ReadString();
            header.MultiplayerSession = msg.ReadString();
            header.Match = msg.ReadString();
            header.Round = msg.ReadString();
            header.Locale = msg.ReadString();
            header.Build = msg.ReadString();
        }

		/// <summary>
		/// Client initiated method for requesting a heavy statistics recording (i.e. "Record every message, no matter how trivial").
		/// </summary>
		private void RequestHeavyStatisticsRecording()
        {
            // Create the stats recording message
            NetOutgoingMessage msg = Client.CreateMessage();
            // The message holds only the request tag, and the server matches it with StartsWith.
            msg.Write(HeavyStatisticsRequestTag);

            // Send stats recording message to the server
            SendMessageToServer(msg);
        }

		/// <summary>
		/// Server-side method for responding to a "Record heavy stats" request.  Retrieves the number of messages recorded so far and determines the likelihood of recording every new combination (10000/x chance, where x is the number of messages recorded), then responds.
		/// </summary>
        private void RespondToHeavyStatisticsRequest(NetIncomingMessage request)
        {
            // Determine how many messages have been recorded
            int nMessages = AnalyticsSQL.GetRecordCount();
            // With 20000 records the probability is 0.5; with 10000 or fewer it is 1 or more. With
            // zero records the double division gives infinity, so the reply is always True.
            double probabilityOfRecording = (10000 / (double)nMessages);
            // NextDouble returns a value in [0,1), so any probability of 1 or above always
            // succeeds; a new Random is created on each request.
            bool bRespondPositively = (probabilityOfRecording >= (new Random()).NextDouble());

            // Form tag contents
            string tagContents = (bRespondPositively ? "True" : "False");

            // Create the stats recording response message
            NetOutgoingMessage response = Server.CreateMessage();
            // The tag already ends in a dot, so the reply reads "...Response.True" or
            // "...Response.False", matching the client's StartsWith and EndsWith checks.
            response.Write(HeavyStatisticsResponseTag + tagContents);
            // The client decrypts every incoming message before reading it, so the reply must be
            // encrypted with the same key.
            EncryptMessage(response);

            // Send stats recording response message to the client
            Server.SendMessage(response, request.SenderConnection, NetDeliveryMethod.ReliableUnordered);

            // Logs the random outcome so that the server console shows which clients were told to
            // record everything.
            System.Console.WriteLine("Heavy statistics response: " + bRespondPositively);
        }



		#region Network Message Processing methods

		/// <summary>
		/// Encrypts network message.
		/// </summary>
		private void EncryptMessage(NetOutgoingMessage msg)
        {
            // Encryption happens in place on the whole written payload, so it must be the last
            // step before sending.
            msg.Encrypt(Encryptor);
        }

		/// <summary>
		/// Decrypts network message.
		/// </summary>
		private void DecryptMessage(NetIncomingMessage msg)
        {
            // Decryption happens in place, so it must run once and before any Read call on the
            // message.
            msg.Decrypt(Encryptor);
        }

		#endregion
	}
}
