/*
 * Runs a minimal IRC chat connection over TCP. Connect opens the socket and sends the PASS and
 * NICK login lines directly. JoinChannel and SendChatMessage only queue formatted lines. Each
 * Update reads at most one incoming line, hands it to the callback, and sends at most one queued
 * line once SendMinimumInterval seconds have passed since the last send. Update must be called
 * regularly with the frame's delta time, after Connect has created the client.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace GameWork
{
    public class IrcClient
    {
        public delegate void ProcessChatMessage (string msg);

        /// <summary>
        /// The queue has no upper bound; 10 is only its starting capacity.
        /// </summary>
        private Queue<String> SendQueue = new Queue<String> (10);
        /// <summary>
        /// Measured in the same units as the deltaTime values summed into ElapsedTime.
        /// </summary>
        public float SendMinimumInterval = 2.0f;

        ProcessChatMessage MsgProc;

        private TcpClient Client;
        private StreamWriter WriteStream;
        /// <summary>
        /// Holds the bytes of an unfinished incoming line across Updates.
        /// </summary>
        private List<byte> LineBytes = new List<byte> ();

        private float LastSendTime = 0.0f;
        private float ElapsedTime = 0.0f;

        public void Connect (String url, int port, String username, String oauth, String password, ProcessChatMessage msgProc)
        {
            MsgProc = msgProc;

            if (Client != null)
                Disconnect ();
            // This TcpClient constructor connects before it returns and throws if it cannot; the
            // loop below then waits up to 1000 ms in 50 ms steps.
            Client = new TcpClient (url, port);

            int accum = 0;
            int attemptTime = 1000;
            int waitInterval = 50;
            while (!Client.Connected && accum < attemptTime)
            {
                System.Threading.Thread.Sleep (waitInterval);
                accum += waitInterval;
            }

            // On failure this returns silently, and WriteStream, ServerURL and UserName are left
            // unchanged.
            if (!Client.Connected)
                return;

            WriteStream = new StreamWriter (Client.GetStream ());

            // The login lines skip the send queue and its throttle.
            String loginStr = "PASS oauth:" + oauth + "\r\n" +
                              "NICK " + username + "\r\n";
            WriteStream.Write (loginStr);
            WriteStream.Flush ();

            ServerURL = url;
            UserName = username;
        }

        public void Disconnect ()
        {
            if (Client != null)
            {
                Client.Close ();
                Client = null;
            }
        }

        public bool IsConnected { get { return Client != null && Client.Connected; } }

        private String FormatJoinMessage (String channel)
        {
            return "JOIN #" + channel;
        }

        private String FormatChatMessage (String msg)
        {
            // Uses Channel as it stands when the message is queued; before any join, Channel is
            // null and concatenation turns it into an empty string.
            return ":" + UserName + "!" + UserName + "@" + UserName + ".tmi.twitch.tv PRIVMSG #" + Channel + " :" + msg;
        }

        public void JoinChannel (String channel)
        {
            QueueIRCFormattedMessage (FormatJoinMessage (channel));

            // Channel changes when the join is queued, not when it is sent.
            Channel = channel;
        }

        public void SendChatMessage (String msg)
        {
            QueueIRCFormattedMessage (FormatChatMessage (msg));
        }

        private void QueueIRCFormattedMessage (String msg)
        {
            SendQueue.Enqueue (msg);
        }

        public void Update (float deltaTime)
        {
            ProcessMessages ();

            ElapsedTime += deltaTime;
        }

        private void ProcessMessages ()
        {
            if (Client.Available > 0)
                ReadMessage ();

            // ElapsedTime grows after this check. For example, with LastSendTime 0 the first
            // message waits until ElapsedTime passes 2.0; if it is sent at 2.5, the next one waits
            // until ElapsedTime passes 4.5.
            if (SendQueue.Count > 0 && ElapsedTime - LastSendTime > SendMinimumInterval)
            {
                String msg = SendQueue.Dequeue ();
                WriteStream.WriteLine (msg);
                WriteStream.Flush ();

                LastSendTime = ElapsedTime;
            }
        }
        private void ReadMessage ()
        {

            // Reads one line per Update, byte by byte from the socket, so the bytes of later lines
            // stay in the socket and Available still counts them; a partial line is kept for the
            // next Update.
            NetworkStream stream = Client.GetStream ();
            while (Client.Available > 0)
            {
                int b = stream.ReadByte ();
                if (b < 0)
                    return;
                if (b != '\n')
                {
                    LineBytes.Add ((byte)b);
                    continue;
                }

                // Decoding only after the full line arrives keeps multi-byte UTF-8 characters
                // intact across reads; the trailing carriage return is removed.
                String line = Encoding.UTF8.GetString (LineBytes.ToArray ()).TrimEnd ('\r');
                LineBytes.Clear ();
                if (MsgProc != null)
                    MsgProc (line);
                return;
            }
        }

        public String ServerURL { get; private set; }
        public String UserName { get; private set; }
        public String Channel { get; private set; }
    }
}
