// Stand-in for Twitch's chat server, irc.twitch.tv:6667 (constants in GameWork/src/TwitchChatClient.cs).
// A small IRC line server on 127.0.0.1: it takes PASS/NICK logins, answers JOIN #channel with the join line
// that TwitchChatClient waits for and relays each PRIVMSG #channel line to the other clients in that channel
// with the sender's prefix, so viewers can chat from any line client (nc). A login whose oauth is empty gets
// "NOTICE * :Error logging in" and is closed. It logs every line it receives (the oauth token masked).
// Point the game at it with the hosts-file line "127.0.0.1 irc.twitch.tv".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TwitchIrc
{
    public class ChatServer
    {
        class Client
        {
            public TcpClient Socket;
            public StreamWriter Writer;
            public string Pass;
            public string Nick;
            public readonly HashSet<string> Channels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        readonly TcpListener Listener;
        readonly List<Client> Clients = new List<Client>();
        readonly TextWriter Log;

        public ChatServer(int port, TextWriter log)
        {
            Log = log;
            Listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            Listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "Chat server" }.Start();
        }

        public int Port { get { return ((System.Net.IPEndPoint)Listener.LocalEndpoint).Port; } }

        static void Main(string[] args)
        {
            ChatServer server = new ChatServer(args.Length > 0 ? int.Parse(args[0]) : 6667, Console.Out);
            Console.WriteLine("Twitch chat stand-in on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient socket = Listener.AcceptTcpClient();
                Client client = new Client() { Socket = socket, Writer = new StreamWriter(socket.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n" } };
                lock (Clients) Clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "Chat client" }.Start();
            }
        }

        void Serve(Client client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.Socket.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null && Handle(client, line))
                {
                }
            }
            catch (IOException)
            {
            }
            lock (Clients) Clients.Remove(client);
            client.Socket.Close();
            Write("closed " + (client.Nick ?? "a client"));
        }

        // Handles one line; false closes the connection.
        bool Handle(Client client, string line)
        {
            // A prefix sent by a client (the game's IrcClient sends one on PRIVMSG) is dropped, as IRC servers do.
            string rest = line.StartsWith(":") && line.IndexOf(' ') > 0 ? line.Substring(line.IndexOf(' ') + 1) : line;
            int space = rest.IndexOf(' ');
            string command = (space < 0 ? rest : rest.Substring(0, space)).ToUpperInvariant();
            string args = space < 0 ? "" : rest.Substring(space + 1);
            Write((client.Nick ?? "?") + " > " + (command == "PASS" ? "PASS " + (args.StartsWith("oauth:") ? "oauth:" : "") + "****" : line));

            if (command == "PASS")
            {
                client.Pass = args.StartsWith("oauth:") ? args.Substring("oauth:".Length) : args;
            }
            else if (command == "NICK")
            {
                if (client.Pass != null && client.Pass.Trim().Length == 0)
                {
                    Send(client, ":tmi.twitch.tv NOTICE * :Error logging in");
                    return false;
                }
                client.Nick = args.Trim().ToLowerInvariant();
                // Only the 001 welcome is sent here, whereas Twitch follows it with 002, 003, 004
                // and the 375/372/376 message-of-the-day lines, so a client that waits for 376
                // before joining would wait forever on this stub.
                Send(client, ":tmi.twitch.tv 001 " + client.Nick + " :Welcome, GLHF!");
            }
            else if (command == "PING")
            {
                Send(client, ":tmi.twitch.tv PONG tmi.twitch.tv " + args);
            }
            else if (client.Nick == null)
            {
                Send(client, ":tmi.twitch.tv NOTICE * :Error: log in with NICK first");
            }
            else if (command == "JOIN" && args.StartsWith("#"))
            {
                string channel = args.Substring(1).Trim();
                lock (Clients) client.Channels.Add(channel);
                // Twitch answers a JOIN with this JOIN line and then a 353 names list and a 366
                // end-of-names line; this stub sends the JOIN line alone.
                Send(client, Prefix(client) + " JOIN #" + channel);
            }
            else if (command == "PART" && args.StartsWith("#"))
            {
                // PART gets no reply here, while Twitch echoes a PART line for the channel.
                lock (Clients) client.Channels.Remove(args.Substring(1).Trim());
            }
            else if (command == "PRIVMSG" && args.StartsWith("#") && args.Contains(" :"))
            {
                string channel = args.Substring(1, args.IndexOf(' ') - 1);
                string text = args.Substring(args.IndexOf(" :") + 2);
                List<Client> others;
                lock (Clients) others = Clients.FindAll(c => c != client && c.Channels.Contains(channel));
                foreach (Client other in others)
                    Send(other, Prefix(client) + " PRIVMSG #" + channel + " :" + text);
            }
            else if (command == "QUIT")
            {
                return false;
            }
            else
            {
                Send(client, ":tmi.twitch.tv 421 " + client.Nick + " " + command + " :Unknown command");
            }
            return true;
        }

        static string Prefix(Client client)
        {
            return ":" + client.Nick + "!" + client.Nick + "@" + client.Nick + ".tmi.twitch.tv";
        }

        void Send(Client client, string line)
        {
            try
            {
                lock (client)
                {
                    client.Writer.WriteLine(line);
                    client.Writer.Flush();
                }
            }
            catch (Exception e)
            {
                Write("could not send to " + client.Nick + ": " + e.Message);
            }
        }

        void Write(string line)
        {
            lock (Log)
            {
                Log.WriteLine(line);
                Log.Flush();
            }
        }
    }
}
