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
            using (ReplayRun game = new ReplayRun(null, ""))
            {
                game.Check(game.ToMainScreen());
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
            using (ReplayRun game = new ReplayRun(Recording, ""))
            {
                game.Check(game.ToMainScreen());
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
                Assert.False(game.Running.HasExited, "The game ended:\n" + game.Tail());
            }
        }

        [Fact]
        public void DemoModePlaysARecordingWhenIdleAndEscapeEndsIt()
        {
            using (ReplayRun game = new ReplayRun(Recording, "-demomode"))
            {
                game.WaitFor("PushScreen - FrontEndMainScreen", 90);
                // 15 s without input.
                game.WaitFor("Loading replay file", 40);
                game.WaitFor("DoScreenPop - FrontEndMainScreen", 60);
                Stopwatch playing = Stopwatch.StartNew();
                Thread.Sleep(1000);
                game.Press("Escape", "PushScreenImmediately - FrontEndMainScreen", 3);
                game.WaitFor("Exiting 'Playground01'", 10);
                Assert.True(playing.Elapsed.TotalSeconds < 10, "Escape did not end the replay:\n" + game.Tail());
                // The HUD's pause does not take the Escape too (a pause screen left over the front end).
                Assert.DoesNotContain("PushScreen - PauseScreen", game.Log);
                Assert.False(game.Running.HasExited, "The game ended:\n" + game.Tail());
            }
        }

        /// <summary>
        /// A run of Paperbound.exe (GameRun) whose new HOME's GameRecords holds the given recording.
        /// </summary>
        sealed class ReplayRun : GameRun
        {
            public ReplayRun(string recording, string arguments) : base("-windowed " + arguments)
            {
                Directory.CreateDirectory(Records);
                if (recording != null)
                    File.Copy(recording, Path.Combine(Records, Path.GetFileName(recording)));
                Start();
            }

            public string Records { get { return Path.Combine(Home, "Paperbound", "GameRecords"); } }

            /// <summary>Waits for a line holding text; fails the test when none comes.</summary>
            public void WaitFor(string text, int seconds)
            {
                Assert.True(base.WaitFor(text, seconds), "No '" + text + "' within " + seconds + " s:\n" + Tail());
            }

            /// <summary>
            /// Presses key until a line holding text is printed, at most tries times; fails the test
            /// when none comes. With no text it presses once and waits.
            /// </summary>
            public void Press(string key, string text, int tries)
            {
                if (text == null)
                    Keys(key);
                else
                    Assert.True(KeyUntil(key, text, tries), "No '" + text + "' after " + key + ":\n" + Tail());
            }
        }
    }
}
