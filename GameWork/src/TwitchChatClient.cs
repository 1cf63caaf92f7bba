/*
 * Runs a chat connection on its own background thread, which alone owns the IRC client. Public
 * calls such as Connect, JoinChannel and SendChatMessage do no network work themselves; they wrap
 * it in a closure and send it as a generic thread message to the Twitch thread. That thread's loop
 * drains its queue and runs each command, ticks the client, counts down a connection timeout and
 * watches for connect or disconnect changes. Results go back to the consumer thread as generic
 * messages named "TwitchChannelJoined", "TwitchConnectionStatus" and "TwitchFailure". Incoming
 * chat lines are handed to the chat callback on the Twitch thread itself.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.Performance;

using System.Linq;

namespace GameWork
{
    public class TwitchChatClient : IThreadMessageSender, IThreadMessageReceiver
    {
        public const float TwitchStreamDelayMinimum = 7.0f;
        public const float TwitchStreamDelayConservative = 20.0f;

        const string TwitchURL = "irc.twitch.tv";                           //URL of Twitch's IRC
        const int TwitchPort = 6667;                                        // Twitch port
        const string ThreadingName = "Twitch";
        const string TwitchCommandMessage = "Twitch";

        public static TwitchChatClient TheTwitchClient;

        public class TwitchConnectionStatusPayload
        {
            public string Username;
            public bool IsConnected;
        }

        public delegate void ChatProcessorFunc(string msg);
        private ChatProcessorFunc ChatProc;

        public delegate void TwitchCommandFunc();


        public float Timeout = 5.0f; // seconds

        private IrcClient Client;


        private ThreadMessageQueue ThreadedMessageQueue;
        /// <summary>
        /// Set by Kill and read by the loop in ThreadProc, which exits after its current iteration.
        /// </summary>
        private bool bExitRequested = false;

        private EThreadID ConsumerThreadID;

        /// <summary>
        /// Connection state at the last poll, so a status message is sent only when the state
        /// flips, not on every tick.
        /// </summary>
        private bool bWasConnected = false;
        /// <summary>
        /// Zero means no join is awaited. Connect_Internal sets it to Timeout, and Update counts it
        /// down until a join or error notice clears it.
        /// </summary>
        private float ConnectionCountdown = 0.0f;

        private string Username;

        Thread TheThread;
        /// <summary>
        /// Cached once so each Update passes the same delegate to ThreadMessage.ProcessMessages.
        /// </summary>
        ThreadMessage.MsgProc ProcessThreadMessageDelegate; 

        public TwitchChatClient(EThreadID consumerThreadID)
        {
            ConsumerThreadID = consumerThreadID;


            // This creates a delegate that we will cache for processing thread messages later.
            ProcessThreadMessageDelegate = new ThreadMessage.MsgProc(this.ProcessThreadMessage);

            
            // The thread starts inside the constructor, so it is already running before the caller
            // gets the object.
            TheThread = new Thread(new ThreadStart(ThreadProc));
            TheThread.Start();
        }

        // The *only* function from the main thread! Used to enqueue a function call in the network thread
        private void EnqueueCommand(TwitchCommandFunc cmd)
        {
            // The sender ID is the calling thread's ID and the receiver is always the Twitch
            // thread, whose ProcessGenericThreadMessage unwraps cmd from the payload and runs it.
            ThreadMessageManager.GetManager().SendMessage(new GenericMessage(TwitchCommandMessage, cmd, (EThreadID)ThreadHelpers.GetThreadID(), EThreadID.Twitch, false));
        }

        public void Kill()
        {
            bExitRequested = true;
        }

        public static void GetMessageUsername(string ircMsg, out string username)
        {
            // With no ':' present, IndexOf gives -1 and startIndex becomes 0. For ":alice!alice@x
            // PRIVMSG #c :hi", startIndex is 1, endIndex is 6, and username is "alice".
            int startIndex = ircMsg.IndexOf(":") + 1;
            int endIndex = ircMsg.IndexOf("!");
            // Covers a missing '!' (endIndex -1) and a '!' before the first ':'; both give an
            // empty name.
            if (endIndex < startIndex)
            {
                username = "";
                return;
            }
            username = ircMsg.Substring(startIndex, endIndex - startIndex);
        }

        public static void ParseChatMessage(string ircMsg, out string username, out string chatMsg)
        {
            GetMessageUsername(ircMsg, out username);

            const string PrivMsg = "privmsg";
            // The command is matched case-insensitively; the first ':' after it marks where the
            // message text starts.
            int startIndex = StringHelpers.IndexOfIgnoreCase(ircMsg, PrivMsg);
            if (startIndex < 0)
            {
                chatMsg = "";
                Console.WriteLine("Tried to parse chat message, but it was not a Twitch chat message: " + ircMsg);
                return;
            }
            else
            {
                // Finding the actual message is a little different.
                const string msgPrefix = ":";
                int msgPrefixIndex = ircMsg.IndexOf(msgPrefix, startIndex);
                // A ':' at the last character leaves no text, so chatMsg is empty. For ":a!a@x
                // PRIVMSG #c :hello", chatMsg is "hello".
                if (msgPrefixIndex >= 0 && msgPrefixIndex < ircMsg.Length - 1)
                {
                    chatMsg = ircMsg.Substring(msgPrefixIndex + 1);
                }
                else
                {
                    chatMsg = "";
                }
            }
        }



        void ThreadProc()
        {
            // The thread ID is set before registering, so the sender ID and the wrong-thread
            // assertions in the _Internal methods match this thread.
            ThreadHelpers.SetThreadID((int)EThreadID.Twitch);
            RegisterWithThreadMessageManager();

            double prevTime = PerformanceTimer.GetCurrentTime();

            while (bExitRequested == false)
            {
                double curTime = PerformanceTimer.GetCurrentTime();
                // The delta includes the 30 ms sleep, so the countdown in Update follows elapsed
                // time, not iteration count.
                float deltaTime = (float)(curTime - prevTime);

                Update(deltaTime);

                Thread.Sleep(30);

                prevTime = curTime;
            }
        }


        

        public void Connect(string username, string oauth, ChatProcessorFunc chatProc)
        {

            string finalOauth = oauth;
            // A token given as "oauth:abc123" is passed on as "abc123"; one without the prefix is
            // passed unchanged.
            if (finalOauth.StartsWith("oauth:"))
            {
                finalOauth = finalOauth.Substring("oauth:".Length);
            }

            // The arguments are captured now, but Connect_Internal runs later, when the Twitch
            // thread drains its queue.
            TwitchCommandFunc cmd = () =>
            {
                Connect_Internal(username, finalOauth, chatProc);
            };

            EnqueueCommand(cmd);
        }
        void Connect_Internal(string username, string oauth, ChatProcessorFunc chatProc)
        {
            Logger.Assert(ThreadHelpers.GetThreadID() == (int)EThreadID.Twitch, "Twitch function called from wrong thread");

            // Dropping any old client first lets PollForConnectionChange report the disconnect
            // before the new connection starts.
            Disconnect_Internal();

            Username = username;
            ChatProc = chatProc;

            // If no JOIN or error notice arrives before this runs out, Update sends the
            // "Twitch_ChannelError" failure.
            ConnectionCountdown = Timeout;

            Client = new IrcClient();
            Client.Connect(TwitchURL, TwitchPort, username, oauth, "", OnReceivedChatMessage);
        }


        public void Disconnect()
        {
            TwitchCommandFunc cmd = () =>
            {
                Disconnect_Internal();
            };

            EnqueueCommand(cmd);
        }


        void Disconnect_Internal()
        {
            Logger.Assert(ThreadHelpers.GetThreadID() == (int)EThreadID.Twitch, "Twitch function called from wrong thread");

            // The client is only disconnected and cleared when it points at the Twitch server;
            // otherwise Client stays as it is.
            if (Client != null && Client.ServerURL == TwitchURL)
            {
                Client.Disconnect();
                Client = null;
            }

            // Polling here, not only in Update, sends the disconnected status as soon as this
            // command runs.
            PollForConnectionChange();
        }



        public void JoinChannel(string channel)
        {
            TwitchCommandFunc cmd = () =>
            {
                JoinChannel_Internal(channel);
            };

            EnqueueCommand(cmd);
        }
        void JoinChannel_Internal(string channel)
        {
            Logger.Assert(ThreadHelpers.GetThreadID() == (int)EThreadID.Twitch, "Twitch function called from wrong thread");

            // Client exists only after Connect_Internal has run on this thread, so a Connect
            // command must be queued before this one.
            Client.JoinChannel(channel);
        }

        public void SendChatMessage(string msg)
        {
            TwitchCommandFunc cmd = () =>
            {
                SendChatMessage_Internal(msg);
            };

            EnqueueCommand(cmd);
        }
        void SendChatMessage_Internal(string msg)
        {
            Logger.Assert(ThreadHelpers.GetThreadID() == (int)EThreadID.Twitch, "Twitch function called from wrong thread");

            // Needs the same order as JoinChannel_Internal: Client is created only by a Connect
            // command that has already run.
            Client.SendChatMessage(msg);
        }
        


        // **NOTE** If you have functionality that you want to access from the main thread, you must wrap it with
        // code that sends a command to the network thread to execute it. Otherwise, you **WILL** see instability,
        // crashes, and heap corruption.



        void RegisterWithThreadMessageManager()
        {
            ThreadMessageManager mgr = ThreadMessageManager.GetManager();
            mgr.RegisterReceiver(this);
            // The receiver registration is what routes messages addressed to EThreadID.Twitch to
            // this object.
            mgr.RegisterSender((int)EThreadID.Twitch);
        }

        private void Update(float deltaTime)
        {

            // Queued commands run first, so a Connect handled this tick already has its new client
            // ticked and polled below.
            ProcessThreadMessages();

            if (ConnectionCountdown != 0.0f)
            {
                ConnectionCountdown -= deltaTime;
                // Clamping to zero sends the failure once. For example, with 0.02 left and a delta
                // of 0.03, the value reaches -0.01, is reset to 0, and the check above skips it
                // from then on.
                if (ConnectionCountdown <= 0.0f)
                {
                    ConnectionCountdown = 0.0f;
                    NotifyOfTwitchFailure("Twitch_ChannelError");
                }
            }

            if (Client != null)
            {
                Client.Update(deltaTime);
            }

            
            PollForConnectionChange();
        }

        void PollForConnectionChange()
        {
            // Notify our consumer if twitch changes from connected to unconnected.
            bool bIsConnected = IsConnected;
            if (bWasConnected != bIsConnected)
            {
                OnConnectionChanged(TwitchURL, Username, bIsConnected);
            }
            bWasConnected = bIsConnected;
        }

        #region ThreadedMessageHandling

        public int GetSenderID() { return (int)EThreadID.Twitch; }
        public string GetSenderName() { return ThreadingName; }
        public int GetReceiverID() { return (int)EThreadID.Twitch; }
        public string GetReceiverName() { return ThreadingName; }

        /// <summary>
        /// Only assignment of ThreadedMessageQueue; ProcessThreadMessages reads its Q on every
        /// Update.
        /// </summary>
        public void SetReceivingQueue(ThreadMessageQueue Q) { ThreadedMessageQueue = Q; }

        private bool ProcessThreadMessages()
        {
            return ThreadMessage.ProcessMessages(ThreadedMessageQueue.Q, ProcessThreadMessageDelegate);
        }

        bool ProcessThreadMessage(ThreadMessage msg)
    {
            // Only message type 1 is cast to GenericMessage; any other type is reported as not
            // handled.
            if (1 == msg.MessageType)
	        {
                return ProcessGenericThreadMessage((GenericMessage)msg);
	        }

            return false;
        }





        // Generic messages are used to send commands to the network thread. (See TwitchCommandFunc above.)
        bool ProcessGenericThreadMessage(GenericMessage msg)
        {
            // Names ending in "Twitch" carry a TwitchCommandFunc payload, which runs here on the
            // network thread.
            if (msg.MessageName.EndsWith(TwitchCommandMessage))
            {
                TwitchCommandFunc proc = (TwitchCommandFunc)msg.Payload;
                proc();
                return true;
            }

            return false;
        }



        // Callbacks. We notify the consumer thread of various things using the generic message system.

        void OnReceivedChatMessage(string msg)
        {
            const string errorMessage = "NOTICE * :Error";
            const string badLoginMessage = "NOTICE * :";

            // Only a JOIN for the channel the client tracks counts; a JOIN for any other channel
            // leaves the timeout running.
            if (msg.Contains("twitch.tv JOIN #") && msg.Contains("twitch.tv JOIN #" + Client.Channel))
            {
                ThreadMessageManager.GetManager().SendMessage(new GenericMessage(
                    "TwitchChannelJoined", null, EThreadID.Twitch, ConsumerThreadID, true));

                // No longer waiting for the twitch timeout
                ConnectionCountdown = 0.0f;
            }
            else if (msg.Contains(errorMessage) && msg.Contains("PRIVMSG") == false)
            {
                // The failure text is whatever follows "NOTICE * :". For example, "... NOTICE *
                // :Error logging in" sends "Error logging in".
                NotifyOfTwitchFailure(msg.Substring(msg.IndexOf(badLoginMessage) + badLoginMessage.Length));

                // No longer waiting for the twitch timeout
                ConnectionCountdown = 0.0f;
            }

            // This check is independent of the branches above, so every channel chat line reaches
            // the callback on the Twitch thread.
            if (msg.Contains("PRIVMSG #") && ChatProc != null)
            {
                ChatProc(msg);
            }
        }

        void OnConnectionChanged(string url, string username, bool isConnected)
        {
            ThreadMessageManager.GetManager().SendMessage(new GenericMessage(
                "TwitchConnectionStatus", new TwitchConnectionStatusPayload() { Username = username, IsConnected = isConnected }, EThreadID.Twitch, ConsumerThreadID, true));

        }

        void NotifyOfTwitchFailure(string msg)
        {
            ThreadMessageManager.GetManager().SendMessage(
                new GenericMessage("TwitchFailure", msg, EThreadID.Twitch, ConsumerThreadID, true) );
        }
        #endregion // ThreadedMessageHandling




        /// <summary>
        /// False both before any Connect and after Disconnect_Internal clears Client.
        /// </summary>
        bool IsConnected { get { return Client != null && Client.IsConnected; } }



    }
}
