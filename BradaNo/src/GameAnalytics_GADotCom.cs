/*
 * Sends each metrics event to a remote HTTP analytics endpoint. StoreMetrics copies header fields
 * into a datapoint, appends it to a buffer and immediately uploads everything buffered, so each
 * call sends its own event before returning. Each upload serializes the datapoint to JSON, signs
 * it with an MD5 hex digest of the JSON plus the secret key in the Authorization header, posts it,
 * and logs whether the reply equals the expected status text. Requests run synchronously with a 5
 * second timeout each.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using LitJson;

namespace BradaNo {
    internal class GameAnalytics_GADotCom : IGameAnalytics {

        const string GameKey = "YOUR_GAME_KEY";
        const string SecretKey = "YOUR_SECRET_KEY";
        const string EndpointURL = "http://api.gameanalytics.com/1";

        public bool Init(string buildName, bool bServer, string serverURL)
        {
            // Replaces the threshold of 1 that GameAnalytics.Init set just before, so only events
            // with importance 10 or more reach this class.
            GameAnalytics.MinimumImportanceLevel = 10; // don't log normal game events while live

            return true;
        }

        public void ShutDown()
        {
        }

        public void StoreMetrics(ref GameMetricsHeader header, string tag, int intVal, float floatVal, string payload)
        {
            GameAnalyticsDatapoint datapoint = new GameAnalyticsDatapoint();
            datapoint.event_id = tag;
            datapoint.user_id = header.Machine;
            datapoint.session_id = header.LocalSession;
            datapoint.MultiplayerSession = header.MultiplayerSession;
            datapoint.Match = header.Match;
            datapoint.Round = header.Round;
            datapoint.build = header.Build;
            datapoint.value = intVal;
            datapoint.area = header.InGameArea;
            datapoint.Payload = payload;

            // Add the data to the upload buffer
            if (UploadBuffer.Length <= BufferWriteIndex)
            {
                // Grows the array by half, for example from 10240 to 15360 entries.
                Array.Resize(ref UploadBuffer, (UploadBuffer.Length * 3 / 2));
            }

            // The float value and the header times are not copied into the datapoint.
            UploadBuffer[BufferWriteIndex++] = datapoint;

            UploadData();
        }

        struct GameAnalyticsDatapoint
        {
            public string event_id;
            public string user_id;
            public string session_id;
            public string MultiplayerSession;
            public string Match;
            public string Round;
            public string build;
            public int value;
            public string area;
            public string Payload;
        };
        /// <summary>
        /// Preallocated; entries stay in place after upload and are overwritten by later events.
        /// </summary>
        GameAnalyticsDatapoint[] UploadBuffer = new GameAnalyticsDatapoint[10240];
        int BufferWriteIndex;

        private void UploadData()
        {
            // Sends datapoints in the order written, then resets the index so the next event goes
            // to slot 0.
            for(int i = 0; i < BufferWriteIndex; i++)
            {
                UploadDatapoint(ref UploadBuffer[i]);
            }

            BufferWriteIndex = 0;
        }

        private void UploadDatapoint(ref GameAnalyticsDatapoint datapoint)
        {
            // Field names become JSON keys exactly as written, so renaming a field changes what
            // the endpoint receives.
            string uploadData = JsonMapper.ToJson(datapoint);
            
            // Compute MD5 hash
            MD5 md5Hasher = new MD5CryptoServiceProvider();
            // The secret is hashed together with the JSON but is never sent itself.
            byte[] dataToHash = Encoding.Default.GetBytes(uploadData + SecretKey);
            byte[] hashed = md5Hasher.ComputeHash(dataToHash);

            // Make the hash printable
            string printedHash = "";
            foreach (byte b in hashed)
                printedHash += string.Format("{0:x2}", b);

            // Create the request to send
            byte[] jsonToSend = Encoding.ASCII.GetBytes(uploadData);
            // Gives the endpoint, then the game key, then "design", joined by slashes.
            string serverUrl = string.Format("{0}/{1}/{2}",
                                         EndpointURL,
                                         GameKey,
                                         "design");

            WebRequest request = WebRequest.Create(serverUrl);
            request.Timeout = 5 * 1000; // 5 seconds
            request.Headers.Add("Authorization", printedHash);
            request.Method = "POST";
            request.ContentLength = jsonToSend.Length;
            request.ContentType = "application/x-www-form-urlencoded";

            // And send it
            string returnString = "";
            WebResponse response = null;
            try
            {
                // The body has to be written and its stream closed before GetResponse sends the
                // request.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(jsonToSend, 0, jsonToSend.Length);
                requestStream.Close();
                response = request.GetResponse();

                Stream returnStream = response.GetResponseStream();
                byte[] returnBytes = new byte[4096];
                // A single Read of up to 4096 bytes; the unused tail stays zero, which the
                // truncation below removes.
                returnStream.Read(returnBytes, 0, returnBytes.Length);
                returnStream.Close();
                response.Close();

                // When any step throws, returnString stays empty and the event is reported as an
                // error with empty text.
                returnString = Encoding.UTF8.GetString(returnBytes);
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception uploading to GameAnalytics.com");
                Console.WriteLine(e);
            }

            // Truncate the string to the first \0 to remove any undesirable characters
            int nullIndex = returnString.IndexOf((char)0);
            if (nullIndex >= 0)
            {
                returnString = returnString.Substring(0, nullIndex);
            }

            // Only an exact match counts as success; any extra whitespace or field in the reply is
            // logged as an error.
            if (!returnString.Equals("{\"status\":\"ok\"}"))
            {
                Console.WriteLine("Error posting analytics event: " + returnString);
            }
            else
            {
                Console.WriteLine("Success");
                Console.WriteLine(returnString);
            }
        }

        /// <summary>
        /// Does nothing in this implementation.
        /// </summary>
        public void SendCommandToServer(string cmd)
        {
        }

        public void Server_ProcessNextMessage()
        {
            // Server message processing is not available here; calling it throws
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
