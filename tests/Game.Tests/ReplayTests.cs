using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Paperbound.exe runs as the README starts it, with a HOME of its own, driven by keys sent with
    // xdotool. Replays/Playground01.rpl is a 13 s Versus match on Playground01 that the game saved
    // when it was quit from the pause menu. Needs a display and xdotool.
    public class ReplayTests
    {
        static readonly string Recording = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Replays", "Playground01.rpl");

        [Fact]
        public void MatchQuitFromThePauseMenuIsSavedAsAReplay()
        {
            using (GameRun game = new GameRun(null, ""))
            {
                game.ToMainScreen();
                // Versus, the first game type, join and lock in, Begin Selecting Arena, open the
                // book, launch, then any key leaves the loading screen.
                game.Press("Down", null, 1);
                game.Press("Return", "PushScreen - GameTypeSelectionScreen", 2);
                game.Press("Return", "PushScreen - CharacterSelectScreen", 2);
                game.Press("Return", "PushScreen - HostGameScreen", 6);
                game.Press("Return", "PushScreenImmediately - LevelPreviewScreen", 2);
                Thread.Sleep(1500);
                game.Press("Return", null, 1);
                Thread.Sleep(1000);
                game.Press("Return", "PushScreen - ControlsLoadingScreen", 3);
                game.Press("Return", "DoScreenPop - ControlsLoadingScreen", 15);
                Thread.Sleep(2000);
                game.Press("Escape", "PushScreen - PauseScreen", 3);
                Thread.Sleep(1000);
                // Up from Resume wraps to Quit Match.
                game.Press("Up", null, 1);
                game.Press("Return", "Exiting 'Playground01'", 2);

                string[] saved = new string[0];
                for (int i = 0; i < 100 && saved.Length == 0; i++, Thread.Sleep(100))
                    saved = Directory.GetFiles(game.Records, "*.rpl");
                Assert.True(saved.Length == 1 && new FileInfo(saved[0]).Length > 0, "No replay saved:\n" + game.Tail());
                Assert.DoesNotContain("FATAL", game.Log);
            }
        }

        [Fact]
        public void RecordingOnThePlaybacksScreenPlaysToItsEndAndReturnsToTheFrontEnd()
        {
            using (GameRun game = new GameRun(Recording, ""))
            {
                game.ToMainScreen();
                game.Press("Down", null, 1);
                game.Press("Down", null, 1);
                game.Press("Return", "PushScreen - PlaybacksScreen", 2);
                Thread.Sleep(1500);
                // The recording is the screen's first button; one press, a second would start it again.
                game.Press("Return", "Loading replay file " + Path.Combine(game.Records, "Playground01.rpl"), 1);
                game.WaitFor("DoScreenPop - PlaybacksScreen", 60);
                Stopwatch playing = Stopwatch.StartNew();
                game.WaitFor("PushScreenImmediately - FrontEndMainScreen", 60);
                game.WaitFor("Exiting 'Playground01'", 10);
                // 13 s of recorded match and the one-second exit.
                Assert.True(playing.Elapsed.TotalSeconds > 12, "The replay ended after " + playing.Elapsed + ":\n" + game.Tail());
                Assert.False(game.HasExited, "The game ended:\n" + game.Tail());
            }
        }

        [Fact]
        public void DemoModePlaysARecordingWhenIdleAndEnterEndsIt()
        {
            using (GameRun game = new GameRun(Recording, "-demomode"))
            {
                game.WaitFor("PushScreen - FrontEndMainScreen", 90);
                // 15 s without input.
                game.WaitFor("Loading replay file", 40);
                game.WaitFor("DoScreenPop - FrontEndMainScreen", 60);
                Stopwatch playing = Stopwatch.StartNew();
                Thread.Sleep(1000);
                game.Press("Return", "PushScreenImmediately - FrontEndMainScreen", 3);
                game.WaitFor("Exiting 'Playground01'", 10);
                Assert.True(playing.Elapsed.TotalSeconds < 10, "Enter did not end the replay:\n" + game.Tail());
                Assert.False(game.HasExited, "The game ended:\n" + game.Tail());
            }
        }

        /// <summary>
        /// A run of Paperbound.exe from the test folder, with a new HOME whose GameRecords holds the
        /// given recording. WaitFor and Press look at the output printed after what they found last.
        /// </summary>
        sealed class GameRun : IDisposable
        {
            public readonly string Home = Path.Combine(Path.GetTempPath(), "paperbound-replay-" + Guid.NewGuid().ToString("N"));
            readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();
            readonly Process Game = new Process();
            int Seen;
            string Window;

            public GameRun(string recording, string arguments)
            {
                Directory.CreateDirectory(Records);
                if (recording != null)
                    File.Copy(recording, Path.Combine(Records, Path.GetFileName(recording)));
                Game.StartInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "Paperbound.exe -windowed " + arguments)
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                Game.StartInfo.EnvironmentVariables["HOME"] = Home;
                Game.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
                Game.OutputDataReceived += OnLine;
                Game.ErrorDataReceived += OnLine;
                Game.Start();
                Game.BeginOutputReadLine();
                Game.BeginErrorReadLine();
            }

            public string Records { get { return Path.Combine(Home, "Paperbound", "GameRecords"); } }
            public string Log { get { lock (Output) return Output.ToString(); } }
            public bool HasExited { get { return Game.HasExited; } }

            void OnLine(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                    lock (Output) Output.AppendLine(e.Data);
            }

            public string Tail()
            {
                string log = Log;
                return log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
            }

            /// <summary>Waits for a line holding text; fails the test when none comes.</summary>
            public void WaitFor(string text, int seconds)
            {
                Assert.True(Found(text, seconds * 10), "No '" + text + "' within " + seconds + " s:\n" + Tail());
            }

            bool Found(string text, int tenths)
            {
                for (int i = 0; i < tenths; i++, Thread.Sleep(100))
                {
                    lock (Output)
                    {
                        int at = Output.ToString(Seen, Output.Length - Seen).IndexOf(text, StringComparison.Ordinal);
                        if (at >= 0)
                        {
                            Seen += at + text.Length;
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Presses key until a line holding text is printed, at most tries times, 2.5 s apart;
            /// with no text it presses once and waits a second.
            /// </summary>
            public void Press(string key, string text, int tries)
            {
                if (Window == null)
                    Window = Xdotool("search --name ^Paperbound$").Trim().Split('\n')[0];
                for (int i = 0; i < tries; i++)
                {
                    Xdotool("key --window " + Window + " " + key);
                    if (text == null)
                        Thread.Sleep(1000);
                    if (text == null || Found(text, 25))
                        return;
                }
                WaitFor(text, 0);
            }

            /// <summary>From a fresh profile: the gamepad recommendation page (the first key presses are ignored), then the main screen again.</summary>
            public void ToMainScreen()
            {
                WaitFor("PushScreen - FrontEndMainScreen", 90);
                Press("Return", "PushScreen - GamepadRecommendationScreen", 10);
                Press("Return", "PushScreenImmediately - FrontEndMainScreen", 3);
                Thread.Sleep(1000);
            }

            static string Xdotool(string arguments)
            {
                ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process xdotool = Process.Start(info))
                {
                    string result = xdotool.StandardOutput.ReadToEnd();
                    xdotool.WaitForExit();
                    return result;
                }
            }

            public void Dispose()
            {
                if (!Game.HasExited)
                    Game.Kill();
                Game.WaitForExit();
                try { Directory.Delete(Home, true); } catch (IOException) { }
            }
        }
    }
}
