using System;
using System.IO;
using System.Linq;
using System.Threading;
using AnalyticsUpload;
using Xunit;

namespace Game.Tests
{
    // Paperbound.exe runs as the README starts it, with a HOME of its own and http_proxy pointing at
    // the upload receiver (stubs/AnalyticsUpload), started here on a free port. Needs a display and xdotool.
    public class AnalyticsTests : IDisposable
    {
        const string MachineID = "5b0c2f0e-6c1d-4e55-9a57-3f5d2b1e8a41";

        readonly string Home = Path.Combine(Path.GetTempPath(), "paperbound-analytics-" + Guid.NewGuid().ToString("N"));
        readonly UploadReceiver Receiver;
        GameRun Game;

        public AnalyticsTests()
        {
            Directory.CreateDirectory(Path.Combine(Home, "Paperbound"));
            Receiver = new UploadReceiver(0, "YOUR_SECRET_KEY", Path.Combine(Home, "uploads.txt"));
        }

        public void Dispose()
        {
            if (Game != null) Game.Dispose();
            else Directory.Delete(Home, true);
        }

        // Opted in on the analytics screen of the options, a Versus match launched and quit from the
        // front end is written to a GameRecord file, and its importance-10 records reach the receiver
        // signed as the code signs them, under the MachineID that the screen saved.
        [Fact]
        public void OptedInVersusMatchIsRecordedAndUploaded()
        {
            StartToFrontEnd("-windowed");
            Game.Keys("Down", 3);
            Key("Return", "PushScreenImmediately - OptionsScreen");
            Game.Keys("Up");
            Key("Return", "PushScreenImmediately - AskAnalyticsScreen");
            Game.Keys("Return");
            Game.Keys("Down", 2);
            Key("Return", "DoScreenPop - AskAnalyticsScreen");
            Key("Escape", "DoScreenPop - OptionsScreen");
            Game.Keys("Up", 2);
            string[] record = PlayVersusMatch();

            string persistent = File.ReadAllText(Path.Combine(Home, "Paperbound", "persistentdata.txt"));
            Assert.Contains("bAllowMetricsTracking\n\tTrue", persistent);
            string machine = record[0].Split(new[] { ", " }, StringSplitOptions.None)[1];
            Assert.Contains("MachineID\n\t" + machine + "\n", persistent);
            Upload[] uploads;
            lock (Receiver.Received) uploads = Receiver.Received.ToArray();
            Assert.All(uploads, u => Assert.True(u.Accepted && u.Body.Contains("\"user_id\":\"" + machine + "\""), u.Body));
            string[] events = uploads.Select(u => u.Body.Split('"')[3]).ToArray();
            Assert.Contains("Game:Match:Launch", events);
            Assert.Contains("Player:CreateFighter", events);
            Assert.Contains("Game:Match:Exit", events);
            Assert.DoesNotContain("Game:FrameTimes", events);
        }

        // Opted out (stored choice: no metrics, record gameplay), the match is written to its record
        // file and nothing is sent.
        [Fact]
        public void OptedOutVersusMatchIsRecordedAndNotSent()
        {
            WritePersistentData(false);
            StartToFrontEnd("-windowed");
            Game.Keys("Down");
            string[] record = PlayVersusMatch();

            Assert.StartsWith("PaperboundMP:0.11, " + MachineID + ", ", record[0]);
            Assert.Empty(Receiver.Received);
        }

        // A command-line map that does not exist crashes the launch; the crash handler writes the
        // CrashRecord and, opted in, uploads its "Exception" record before the process ends.
        [Fact]
        public void CrashIsRecordedAndUploaded()
        {
            WritePersistentData(true);
            Start("-windowed +map=NoSuchArena");
            Assert.True(Game.Running.WaitForExit(120000), "The game did not end:\n" + Game.Tail());

            string[] crashRecords = Directory.GetFiles(Path.Combine(Home, "Paperbound", "GameRecords"), "CrashRecord *.txt");
            Assert.True(crashRecords.Length == 1, "No crash record:\n" + Game.Tail());
            Assert.Contains("0.0, Exception, 0, 0.0, System.IO.FileNotFoundException", File.ReadAllText(crashRecords[0]));
            Upload upload = Assert.Single(Receiver.Received);
            Assert.True(upload.Accepted);
            Assert.StartsWith("{\"event_id\":\"Exception\",\"user_id\":\"" + MachineID + "\"", upload.Body);
            Assert.Contains("NoSuchArena.inv", upload.Body);
        }

        // Character selection (join, lock in), host screen, arena book, launch, leave the loading
        // screen, then the pause screen's Quit Match; returns the match's GameRecord once it is closed.
        string[] PlayVersusMatch()
        {
            Key("Return", "PushScreenImmediately - GameTypeSelectionScreen");
            Key("Return", "PushScreenImmediately - CharacterSelectScreen");
            Thread.Sleep(2000);
            Game.Keys("Return", 2);
            Assert.True(Game.WaitFor("PushScreenImmediately - HostGameScreen", 30), "No host screen:\n" + Game.Tail());
            Key("Return", "PushScreenImmediately - LevelPreviewScreen");
            Key("Return", "LaunchIntoGame() - end");
            Key("Return", "DoScreenPop - ControlsLoadingScreen");
            Thread.Sleep(2000);
            Key("Escape", "PushScreenImmediately - PauseScreen");
            Game.Keys("Up");
            Key("Return", "PushScreenImmediately - FrontEndMainScreen");

            string folder = Path.Combine(Home, "Paperbound", "GameRecords");
            for (int wait = 0; wait < 300; wait++)
            {
                string file = Directory.GetFiles(folder, "GameRecord Playground01 *.txt").FirstOrDefault();
                string[] lines = file == null ? new string[0] : File.ReadAllLines(file);
                if (lines.Any(l => l.StartsWith("0.0, Game:Match:Launch, 1, 0.0, GameType:Deathmatch,Level:Playground01.inv")) &&
                    lines.Any(l => l.Contains(", Player:CreateFighter, ")) && lines.Any(l => l.Contains(", Game:Match:Exit, ")))
                    return lines;
                Thread.Sleep(100);
            }
            throw new Exception("No GameRecord with the match:\n" + Game.Tail());
        }

        void WritePersistentData(bool allowMetrics)
        {
            File.WriteAllText(Path.Combine(Home, "Paperbound", "persistentdata.txt"),
                "GameWork Text File\n\nFile Version: \n8 \nAlways Fully Serialize Value Types: \nTrue \n$ar\n0 \n" +
                "BEGIN Class serialization info: PersistentDataFields\n\tFalse \n\t4 \n\tMachineID\n\tbAllowMetricsTracking\n\tbRecordGameplay\n\tbAskedPermission\n" +
                "END Class serialization info:\n\nMachineID\n\t" + MachineID + "\n\nbAllowMetricsTracking\n\t" + (allowMetrics ? "True" : "False") +
                " \nbRecordGameplay\n\tTrue \nbAskedPermission\n\tTrue \n");
        }

        void Start(string arguments)
        {
            Game = new GameRun(arguments, Home);
            Game.Running.StartInfo.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Receiver.Port;
            Game.Start();
        }

        void StartToFrontEnd(string arguments)
        {
            Start(arguments);
            Game.Check(Game.ToMainScreen());
            Thread.Sleep(1000);
        }

        // Presses the key until the line is printed, up to tries times.
        void Key(string key, string line, int tries = 3)
        {
            Assert.True(Game.KeyUntil(key, line, tries), "'" + line + "' did not follow " + key + ":\n" + Game.Tail());
            // A new screen takes input only after its opening.
            Thread.Sleep(1000);
        }
    }
}
