using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Team matches played from the front end as StartPathTests drives it: Paperbound.exe started
    // with its shipped Data/, keys sent with xdotool, the log read for the screens pushed. One
    // keyboard player; bots fill the other slots. On the host screen Game Logic Options sets the
    // score limit (its first row) to 1. Needs a display (xvfb-run) and xdotool.
    public class TeamMatchEndTests
    {
        const string RoundComplete = "PushScreenImmediately - TeamDeathmatchRoundCompleteScreen";
        const string NextRound = "DoScreenPop - TeamDeathmatchRoundCompleteScreen";
        const string MatchComplete = "PushScreenImmediately - TeamDeathmatchMatchCompleteScreen";

        // Capture The Quill with three bots: the bots take the enemy flag and bring it to their
        // own, and with the score limit at 1 one capture ends the round; Next Round starts the
        // next one, a team's second round win shows the match complete screen, and its Continue
        // brings back the front end.
        [Fact]
        public void CaptureTheQuillWithBotsPlaysToMatchCompleteAndBackToTheFrontEnd()
        {
            using (GameRun game = new GameRun("-keyboardPlayerOne"))
            {
                string failed = game.Launch("Down Down Down Down", "CTFLoadingScreen");
                // Each round can go to the team without a round win before.
                for (int round = 1; failed == null && round <= 3 && game.Count(MatchComplete) == 0; round++)
                {
                    if (!game.WaitFor(RoundComplete, 90, round - 1)) failed = "round " + round + " did not end";
                    else if (!game.KeyUntil("Return", NextRound, 5)) failed = "Next Round did not close the round complete screen";
                    else game.WaitFor(MatchComplete, 5);
                }
                if (failed == null && game.Count(MatchComplete) == 0) failed = "the match did not end";
                else if (failed == null && !game.KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 5)) failed = "Continue did not bring back the front end";
                game.Check(failed);
            }
        }

        // Team Versus with three bots and the score limit at 1: a team's kill ends the round (its
        // fighter leaving through the tear), the team round complete screen shows and Next Round
        // starts the next round.
        [Fact]
        public void TeamVersusWithBotsEndsARoundAndStartsTheNext()
        {
            using (GameRun game = new GameRun("-keyboardPlayerOne"))
            {
                string failed = game.Launch("Down Down Down", "ControlsLoadingScreen");
                if (failed == null && !game.WaitFor(RoundComplete, 120)) failed = "the round did not end";
                else if (failed == null && !game.KeyUntil("Return", NextRound, 5)) failed = "Next Round did not close the round complete screen";
                Thread.Sleep(3000);
                game.Check(failed);
            }
        }

        // Soccer (Team games, Tab) has no bots: the keyboard fighter walks the ball into a goal,
        // which with the score limit at 1 ends the round; after Next Round the ball is back in
        // play for the next round, and the second round won shows the match complete screen.
        [Fact]
        public void SoccerGoalsWinTwoRoundsToMatchComplete()
        {
            using (GameRun game = new GameRun(""))
            {
                // Up twice wraps past Random Options to Team games; Tab adds Soccer, Up from
                // Team Versus wraps to it.
                string failed = game.OpenGameType("Up Up", "PushScreenImmediately - TeamGameTypeSelectionScreen");
                if (failed == null) failed = game.OpenGameType("Tab Tab Up", "PushScreenImmediately - CharacterSelectScreen");
                if (failed == null) failed = game.Launch(null, "ControlsLoadingScreen");
                // A goal in the fighter's own net wins the round for the empty team.
                for (int round = 1; failed == null && round <= 4 && game.Count(MatchComplete) == 0; round++)
                {
                    // Walking to one wall and back to the other carries or pushes the ball into a goal.
                    for (int walk = 0; walk < 8 && game.Count(RoundComplete) < round; walk++)
                    {
                        game.Xdotool("keydown " + (walk % 2 == 0 ? "a" : "d"));
                        game.WaitFor(RoundComplete, 6, round - 1);
                        game.Xdotool("keyup " + (walk % 2 == 0 ? "a" : "d"));
                    }
                    if (game.Count(RoundComplete) < round) failed = "no goal ended round " + round;
                    else if (!game.KeyUntil("Return", NextRound, 5)) failed = "Next Round did not close the round complete screen";
                    else game.WaitFor(MatchComplete, 5);
                }
                if (failed == null && game.Count(MatchComplete) == 0) failed = "the match did not end";
                game.Check(failed);
            }
        }

        class GameRun : IDisposable
        {
            readonly Process Game = new Process();
            readonly StringBuilder Output = new StringBuilder();
            string Window;

            public GameRun(string arguments)
            {
                Game.StartInfo = StartPathTests.GameStartInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "paperbound-team-" + Guid.NewGuid().ToString("N")), "-windowed " + arguments);
                Game.OutputDataReceived += OnLine;
                Game.ErrorDataReceived += OnLine;
                Game.Start();
                Game.BeginOutputReadLine();
                Game.BeginErrorReadLine();
            }

            void OnLine(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null) lock (Output) Output.AppendLine(e.Data);
            }

            public int Count(string line)
            {
                lock (Output) return Regex.Matches(Output.ToString(), Regex.Escape(line)).Count;
            }

            /// <summary> Waits until the log holds the line more than "seen" times. </summary>
            public bool WaitFor(string line, double seconds, int seen = 0)
            {
                SpinWait.SpinUntil(() => Count(line) > seen || Game.HasExited, TimeSpan.FromSeconds(seconds));
                return Count(line) > seen;
            }

            /// <summary> Presses the key until the line shows up once more. </summary>
            public bool KeyUntil(string key, string line, int tries)
            {
                int seen = Count(line);
                bool shown = false;
                for (int i = 0; i < tries && !shown; i++)
                {
                    Xdotool("key " + key);
                    shown = WaitFor(line, 2, seen);
                }
                return shown;
            }

            /// <summary> Presses each key once. </summary>
            public void Keys(string keys)
            {
                foreach (string key in keys.Split(' '))
                {
                    Xdotool("key " + key);
                    Thread.Sleep(300);
                }
            }

            /// <summary> From the start (the first time) to the Versus screen, then the keys and Return. </summary>
            public string OpenGameType(string keys, string line)
            {
                if (Window == null)
                {
                    if (!WaitFor("PushScreen - FrontEndMainScreen", 120)) return "FrontEndMainScreen was not pushed";
                    Thread.Sleep(2000);
                    Window = StartPathTests.RunXdotool("search --name ^Paperbound$").Trim().Split('\n')[0];
                    // The first keyboard Activate shows the gamepad recommendation; Return goes back.
                    if (!KeyUntil("Return", "PushScreen - GamepadRecommendationScreen", 10)) return "no gamepad recommendation";
                    if (!KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) return "no return to the main screen";
                    Thread.Sleep(1000);
                    Keys("Down");
                    if (!KeyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 3)) return "Versus did not open";
                }
                Thread.Sleep(1000);
                Keys(keys);
                return KeyUntil("Return", line, 3) ? null : "no " + line.Substring(line.IndexOf('-') + 2);
            }

            /// <summary>
            /// The game type the keys select on the Versus screen (null: the character selection is
            /// open), join and lock in; on the host screen the score limit to 1, then the launch.
            /// </summary>
            public string Launch(string gameTypeKeys, string loadingScreen)
            {
                string failed = gameTypeKeys == null ? null : OpenGameType(gameTypeKeys, "PushScreenImmediately - CharacterSelectScreen");
                if (failed != null) return failed;
                Thread.Sleep(2000);
                if (!KeyUntil("Return", "PushScreenImmediately - Host", 8)) return "no host screen";
                // Up twice from Begin Selecting Arena, past Back, to Game Logic Options.
                Thread.Sleep(2000);
                Keys("Up Up");
                if (!KeyUntil("Return", "PushScreenImmediately - GameLogicOptionsScreen", 3)) return "Game Logic Options did not open";
                Thread.Sleep(1000);
                Keys("Left Left Left Left Left Left Left Left Left Left");
                if (!KeyUntil("Escape", "DoScreenPop - GameLogicOptionsScreen", 3)) return "Game Logic Options did not close";
                Thread.Sleep(1000);
                Keys("Down Down");
                if (!KeyUntil("Return", "PushScreenImmediately - LevelPreviewScreen", 3)) return "Begin Selecting Arena did not open the arena selection";
                // Versus opens the book first; Soccer launches at once.
                Thread.Sleep(2000);
                if (!KeyUntil("Return", "PushScreenImmediately - " + loadingScreen, 5)) return "no launch";
                if (!WaitFor("LaunchIntoGame() - end", 60)) return "the arena did not load";
                Thread.Sleep(3000);
                if (!KeyUntil("Return", "DoScreenPop - " + loadingScreen, 10)) return "the loading screen did not close";
                return null;
            }

            public void Xdotool(string command)
            {
                StartPathTests.RunXdotool(command.Replace(" ", " --window " + Window + " "));
            }

            public void Check(string failed)
            {
                string log;
                lock (Output) log = Output.ToString();
                if (failed == null && (Game.HasExited || log.Contains("FATAL UNHANDLED EXCEPTION"))) failed = "the game ended";
                Assert.True(failed == null, failed + ":\n" + log.Substring(Math.Max(0, log.Length - 4000)));
            }

            public void Dispose()
            {
                if (!Game.HasExited) Game.Kill();
                Game.WaitForExit();
                Game.Dispose();
            }
        }
    }
}
