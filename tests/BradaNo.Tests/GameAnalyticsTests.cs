/*
 * Tests GameAnalytics in three ways: record files and the persisted opt-in data, uploads sent
 * through a local proxy receiver, and the Lidgren client and server driven through reflection.
 * Every test instance points FileHelpers.GameName at a new temporary folder and deletes it in
 * Dispose, so no test sees another's files. GameAnalytics, FileHelpers, WebRequest.DefaultWebProxy
 * and Console.Out are static, process-wide state, so the assembly attribute turns off parallel
 * test runs to keep the tests from overwriting each other's settings.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using AnalyticsUpload;
using BradaNo;
using GameWork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradaNo.Tests
{
    public class GameAnalyticsTests : IDisposable
    {
        /// <summary>
        /// Written as the first field of the record file's header line and sent as "build" in
        /// uploads, so the assertions compare against this constant.
        /// </summary>
        const string Build = "PaperboundMP:0.11";

        public GameAnalyticsTests()
        {
            // User data of each test in its own folder (the game sets GameName and creates the folder at start)
            FileHelpers.GameName = Path.Combine(Path.GetTempPath(), "BradaNoTests", Guid.NewGuid().ToString());
            // Dispose deletes this folder recursively, so everything a test writes under the user
            // path goes with it.
            Directory.CreateDirectory(FileHelpers.GetGameUserPath());
        }

        public void Dispose()
        {
            // Closing comes first so that a test which failed before its own CloseRecordFile does
            // not leave the record file open while its folder is deleted, since Windows refuses to
            // delete an open file.
            GameAnalytics.CloseRecordFile();
            Directory.Delete(FileHelpers.GetGameUserPath(), true);
        }

        [Fact]
        public void Init_WritesGameRecordAndReadsPersistentDataBack()
        {
            GameAnalytics.Init(Build, false, null);
            GameAnalytics.PersistentDataFields data = GameAnalytics.GetUserPersistentData();
            data.bAskedPermission = true;
            GameAnalytics.SetUserPersistentData(data);
            // Writes the opt-in data to disk so that the second Init below has something to read
            // back.
            GameAnalytics.SerializePersistentDataFile(true);

            GameAnalytics.OpenRecordFile(null);
            GameAnalytics.StoreMetrics(10, 12.5, "Game:Test", "Arena1", 3, 1.5f, "payload");
            GameAnalytics.CloseRecordFile();

            string[] lines = File.ReadAllLines(GameAnalytics.GetLastWrittenFilename());
            // The header line starts with the build and the MachineID separated by ", ". The
            // metrics line for StoreMetrics(10, 12.5, "Game:Test", "Arena1", 3, 1.5f, "payload")
            // is "12.5, Game:Test, 3, 1.5, payload", so the 10 and the area are not written there.
            Assert.StartsWith(Build + ", " + data.MachineID + ", ", lines[0]);
            Assert.Equal("12.5, Game:Test, 3, 1.5, payload", lines[1]);

            // A new start reads the opt-in file back instead of keeping new defaults
            GameAnalytics.Init(Build, false, null);
            Assert.Equal(data.MachineID, GameAnalytics.GetUserPersistentData().MachineID);
            Assert.True(GameAnalytics.GetUserPersistentData().bAskedPermission);
        }

        [Fact]
        public void Upload_ReachesReceiverOnlyWhenTrackingAllowedAndImportant()
        {
            // Port 0 lets the receiver take a free port, which it reports in Port. Setting the
            // default proxy to it sends the game's HTTP requests to this receiver on the local
            // machine.
            UploadReceiver receiver = new UploadReceiver(0, "YOUR_SECRET_KEY", Path.Combine(FileHelpers.GetGameUserPath(), "uploads.txt"));
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + receiver.Port);

            GameAnalytics.Init(Build, false, null);
            GameAnalytics.OpenRecordFile(null);
            GameAnalytics.StoreMetrics(10, 1.0, "Game:NotAllowed", "Arena1", 1, 0, "no");
            // Tracking is not allowed yet, so this call must upload nothing.
            Assert.Empty(receiver.Received);

            GameAnalytics.PersistentDataFields data = GameAnalytics.GetUserPersistentData();
            data.bAllowMetricsTracking = true;
            GameAnalytics.SetUserPersistentData(data);
            // These two calls differ in their first argument, 1 against 10, and only the call with
            // 10 must reach the receiver.
            GameAnalytics.StoreMetrics(1, 2.0, "Game:Unimportant", "Arena1", 2, 0, "no");
            GameAnalytics.StoreMetrics(10, 3.0, "Game:Kill", "Arena1", 7, 0, "payload");
            GameAnalytics.CloseRecordFile();

            // Assert.Single fails on zero or on several uploads, so this also proves that the
            // unimportant event was not sent.
            Upload upload = Assert.Single(receiver.Received);
            Assert.True(upload.Accepted);
            Assert.Equal("http://api.gameanalytics.com/1/YOUR_GAME_KEY/design", upload.Target);
            // The body is built from the persisted MachineID, the static session, match and round
            // IDs, and the StoreMetrics arguments. The value 7 is sent as a bare number and the
            // rest as strings.
            Assert.Equal("{\"event_id\":\"Game:Kill\",\"user_id\":\"" + data.MachineID + "\",\"session_id\":\"" + GameAnalytics.LocalSession +
                "\",\"MultiplayerSession\":\"" + GameAnalytics.MultiplayerSession + "\",\"Match\":\"" + GameAnalytics.Match +
                "\",\"Round\":\"" + GameAnalytics.Round + "\",\"build\":\"" + Build + "\",\"value\":7,\"area\":\"Arena1\",\"Payload\":\"payload\"}",
                upload.Body);
        }

        [Fact]
        public void LidgrenClient_ConnectsAndServerReadsItsMessages()
        {
            GameAnalytics.Init(Build, false, null);
            // The type is not public, so it is reached by name, and CreateInstance with true may
            // use a non-public constructor. One instance acts as the server and the other as the
            // client.
            Type type = typeof(GameAnalytics).Assembly.GetType("BradaNo.GameAnalytics_Lidgren");
            object server = Activator.CreateInstance(type, true), client = Activator.CreateInstance(type, true);
            MethodInfo init = type.GetMethod("Init"), processNext = type.GetMethod("Server_ProcessNextMessage");

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The server reports its progress only on the console. The writer is synchronized
            // because the loop thread writes while this thread reads, and the finally block
            // restores the real console.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // The server starts listening; its SQL Server storage (localhost\BRADANO) is not on this machine
                init.Invoke(server, new object[] { Build, true, null });
                // Each Invoke handles one message. The thread is a background thread so that the
                // endless loop does not keep the test process alive after the test ends.
                Thread loop = new Thread(() => { while (true) processNext.Invoke(server, null); }) { IsBackground = true };
                loop.Start();

                // Init returns true for the client once it is connected, and the server has by
                // then printed its approval line.
                Assert.True((bool)init.Invoke(client, new object[] { Build, false, "127.0.0.1" }));
                Assert.Contains("New connection approved", output.ToString());

                GameMetricsHeader header = new GameMetricsHeader();
                header.Init(DateTime.Now, "Arena1");
                type.GetMethod("StoreMetrics").Invoke(client, new object[] { header, "Game:Kill", 7, 1.5f, "payload" });

                // The server loop reads both data messages (statistics request, AddEntry) and goes on to its database
                DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                // Polls every 100 ms and stops at the third error or after 90 s. The assertion
                // that follows then fails with the real count if the deadline passed first.
                while (Count(output.ToString(), "Error initializing for SQL") < 3 && DateTime.UtcNow < deadline)
                    Thread.Sleep(100);
                Assert.Equal(3, Count(output.ToString(), "Error initializing for SQL"));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Counts occurrences by the length that removing them saves. For example, "abab" and "ab"
        /// give (4 - 0) / 2 = 2.
        /// </summary>
        static int Count(string text, string part)
        {
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }
    }
}
