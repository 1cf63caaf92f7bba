// Stand-in for the GameAnalytics.com upload service that BradaNo/src/GameAnalytics_GADotCom.cs posts to
// (api.gameanalytics.com, a constant in the code). Point the game's HTTP proxy at it
// (http_proxy=http://127.0.0.1:<port>, or WebRequest.DefaultWebProxy) and it receives each POST, checks the
// Authorization header (hex MD5 of body + secret key), answers {"status":"ok"} when it matches and keeps
// every upload in memory and, one line each, in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AnalyticsUpload
{
    public class Upload
    {
        public string Target;
        public string Authorization;
        public string Body;
        public bool Accepted;
    }

    public class UploadReceiver
    {
        readonly TcpListener Listener;
        readonly string SecretKey;
        readonly string RecordFile;
        public readonly List<Upload> Received = new List<Upload>();

        public UploadReceiver(int port, string secretKey, string recordFile)
        {
            SecretKey = secretKey;
            RecordFile = recordFile;
            // Listens on the loopback address only, so only processes on this machine can reach
            // it.
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "Upload receiver" }.Start();
        }

        public int Port { get { return ((IPEndPoint)Listener.LocalEndpoint).Port; } }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: AnalyticsUpload.exe <port> <secret key> [record file]");
                return;
            }
            UploadReceiver receiver = new UploadReceiver(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "uploads.txt");
            Console.WriteLine("Receiving analytics uploads on 127.0.0.1:" + receiver.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void AcceptLoop()
        {
            while (true)
            {
                using (TcpClient client = Listener.AcceptTcpClient())
                {
                    try
                    {
                        Handle(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Upload receiver: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike a full HTTP/1.1 server, this reads a body only through Content-Length, so a
        /// chunked body is recorded as empty, and it handles one request per connection before
        /// closing it.
        /// </summary>
        void Handle(NetworkStream stream)
        {
            // Request line and headers
            string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            string value;
            if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");

            byte[] body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
            for (int read = 0; read < body.Length; )
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                    throw new IOException("Connection closed before the whole body arrived");
                read += n;
            }

            Upload upload = new Upload();
            upload.Target = requestLine[1];
            upload.Authorization = headers.TryGetValue("Authorization", out value) ? value : "";
            upload.Body = Encoding.UTF8.GetString(body);
            upload.Accepted = requestLine[0] == "POST" && upload.Authorization == Signature(body);

            if (upload.Accepted)
                Send(stream, Reply("200 OK", "{\"status\":\"ok\"}"));
            else
                Send(stream, Reply("401 Unauthorized", "{\"status\":\"error\",\"message\":\"Authorization does not match\"}"));

            lock (Received)
            {
                Received.Add(upload);
                File.AppendAllText(RecordFile, (upload.Accepted ? "accepted\t" : "rejected\t") + upload.Target + "\t" + upload.Authorization + "\t" + upload.Body + Environment.NewLine);
            }
        }

        string Signature(byte[] body)
        {
            byte[] secret = Encoding.UTF8.GetBytes(SecretKey);
            byte[] signed = new byte[body.Length + secret.Length];
            body.CopyTo(signed, 0);
            secret.CopyTo(signed, body.Length);
            StringBuilder hex = new StringBuilder();
            using (MD5 md5 = MD5.Create())
                foreach (byte b in md5.ComputeHash(signed))
                    hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        static string ReadHead(NetworkStream stream)
        {
            StringBuilder head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed inside the request head");
                head.Append((char)b);
            }
            return head.ToString();
        }

        static string Reply(string status, string json)
        {
            return "HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + json.Length + "\r\nConnection: close\r\n\r\n" + json;
        }

        static void Send(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
