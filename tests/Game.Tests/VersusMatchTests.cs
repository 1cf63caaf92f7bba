using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Versus matches played from the front end as StartPathTests drives it: Paperbound.exe started
    // here with its shipped Data/, keys sent with xdotool, the log read for the screens pushed.
    // Needs a display (xvfb-run) and xdotool.
    public class VersusMatchTests
    {
        // Team Versus started with -keyboardPlayerOne: the keyboard player joins in the first slot
        // and locks in a Blue or Red character (the team predicate finds one, no endless loop), the
        // host screen fills the other three slots with bots of both teams, and the match launches
        // (the lobby asks IsAICharacter before any simulation exists).
        [Fact]
        public void TeamVersusWithTheKeyboardPlayerOneAndBotsLaunches()
        {
            using (GameRun game = new GameRun("-keyboardPlayerOne"))
            {
                game.Check(game.LaunchVersus(3));
            }
        }

        internal class GameRun : IDisposable
        {
            readonly Process Game = new Process();
            readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();
            string Window;

            public GameRun(string arguments = "")
            {
                Game.StartInfo = StartPathTests.GameStartInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "paperbound-versus-" + Guid.NewGuid().ToString("N")), "-windowed " + arguments);
                DataReceivedEventHandler onLine = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null) lock (Output) Output.AppendLine(e.Data);
                };
                Game.OutputDataReceived += onLine;
                Game.ErrorDataReceived += onLine;
                Game.Start();
                Game.BeginOutputReadLine();
                Game.BeginErrorReadLine();
            }

            public int Count(string line)
            {
                string log;
                lock (Output) log = Output.ToString();
                int found = 0;
                if (line.Length == 0) return 0;
                for (int at = log.IndexOf(line); at >= 0; at = log.IndexOf(line, at + 1)) found++;
                return found;
            }

            /// <summary> Waits until the log holds the line more than "seen" times. </summary>
            public bool WaitFor(string line, double seconds, int seen = 0)
            {
                DateTime end = DateTime.Now.AddSeconds(seconds);
                while (Count(line) <= seen && DateTime.Now < end && !Game.HasExited) Thread.Sleep(100);
                return Count(line) > seen;
            }

            /// <summary> Presses the key until the line shows up once more (with no line, once). </summary>
            public bool KeyUntil(string key, string line, int tries)
            {
                int seen = Count(line);
                for (int i = 0; i < tries; i++)
                {
                    Xdotool("key --window " + Window + " " + key);
                    if (line.Length == 0) { Thread.Sleep(300); return true; }
                    if (WaitFor(line, 2, seen)) return true;
                }
                return false;
            }

            /// <summary> Front end, Versus, then the game type that many Downs below Classic Versus. </summary>
            public string OpenGameType(int downs)
            {
                if (!WaitFor("PushScreen - FrontEndMainScreen", 120)) return "FrontEndMainScreen was not pushed";
                Thread.Sleep(2000);
                Window = Xdotool("search --name ^Paperbound$").Trim().Split('\n')[0];
                // The first keyboard Activate shows the gamepad recommendation; Return goes back.
                if (!KeyUntil("Return", "PushScreen - GamepadRecommendationScreen", 10)) return "no gamepad recommendation";
                if (!KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) return "no return to the main screen";
                Thread.Sleep(1000);
                KeyUntil("Down", "", 1);
                if (!KeyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 3)) return "Versus did not open";
                Thread.Sleep(1000);
                for (int i = 0; i < downs; i++) KeyUntil("Down", "", 1);
                if (!KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) return "the game type did not open the character selection";
                Thread.Sleep(2000);
                return null;
            }

            /// <summary> Joins and locks in, sets the host screen with hostKeys ("pause" waits), launches on the arena. </summary>
            public string LaunchVersus(int downs, string hostKeys = "")
            {
                string failed = OpenGameType(downs);
                if (failed != null) return failed;
                KeyUntil("Return", "CharacterSelectorSim0", 3);
                Thread.Sleep(1000);
                if (!KeyUntil("Return", "PushScreenImmediately - Host", 5)) return "no host screen";
                Thread.Sleep(1000);
                foreach (string key in hostKeys.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (key == "pause") Thread.Sleep(1500);
                    else KeyUntil(key, "", 1);
                }
                if (!KeyUntil("Return", "PushScreenImmediately - LevelPreviewScreen", 3)) return "Begin Selecting Arena did not open the book";
                Thread.Sleep(2000);
                KeyUntil("Return", "", 1);
                Thread.Sleep(2000);
                if (!KeyUntil("Return", "LaunchIntoGame() - end", 5)) return "the arena did not launch";
                Thread.Sleep(3000);
                if (!KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen", 10)) return "the loading screen did not close";
                return null;
            }

            public void Check(string failed)
            {
                string log;
                lock (Output) log = Output.ToString();
                string tail = log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
                Assert.DoesNotContain("FATAL UNHANDLED EXCEPTION", log);
                Assert.True(failed == null, failed + ":\n" + tail);
                Assert.False(Game.HasExited, "the game ended:\n" + tail);
            }

            public void Dispose()
            {
                if (!Game.HasExited) Game.Kill();
                Game.WaitForExit();
                Game.Dispose();
            }

            static string Xdotool(string arguments)
            {
                return StartPathTests.RunXdotool(arguments);
            }
        }
    }
}
