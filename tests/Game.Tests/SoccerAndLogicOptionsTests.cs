using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    public class SoccerAndLogicOptionsTests
    {
        // Runs Paperbound.exe as StartPathTests does and, with xdotool keys, reaches Soccer from the
        // front end: Versus, Team games, Tab (adds the hidden Soccer button), Up to it, join and lock
        // in. On the host screen Game Logic Options opens (it hung on the int.MaxValue row) and its
        // Score Limit goes down to 1 (the match default is 10); the match launches on the shipped
        // soccer arena, the keyboard fighter walks the ball into a goal, and that one goal ends the
        // round: the round-complete screen is pushed. Needs a display (xvfb-run) and xdotool.
        [Fact]
        public void SoccerFromTheTeamScreenEndsARoundOnTheFirstGoalWithTheScoreLimitOfGameLogicOptions()
        {
            StringBuilder output = new StringBuilder();
            string failed = null;
            using (Process game = new Process())
            {
                game.StartInfo = StartPathTests.GameStartInfo(Path.Combine(Path.GetTempPath(), "paperbound-test-" + Guid.NewGuid().ToString("N")), "-windowed");
                DataReceivedEventHandler onLine = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (output) output.AppendLine(e.Data);
                };
                game.OutputDataReceived += onLine;
                game.ErrorDataReceived += onLine;
                game.Start();
                game.BeginOutputReadLine();
                game.BeginErrorReadLine();

                string window = null;
                // Sends key up to tries times, each time waiting up to wait seconds for line to be
                // printed after it; "" as line just sends the key. With no key ("") it waits for a
                // line printed at any time.
                Func<string, string, int, double, bool> keyUntil = delegate(string key, string line, int tries, double wait)
                {
                    int from = 0;
                    if (key.Length > 0) lock (output) from = output.Length;
                    for (int i = 0; i < tries; i++)
                    {
                        if (key.Length > 0) StartPathTests.RunXdotool("key --window " + window + " " + key);
                        for (int w = 0; w < wait * 10; w++)
                        {
                            Thread.Sleep(100);
                            lock (output) if (line.Length > 0 && output.ToString(from, output.Length - from).Contains(line)) return true;
                            if (game.HasExited) return false;
                        }
                    }
                    return line.Length == 0;
                };

                // Each step sends its keys and waits for what the game prints; the first one
                // that fails names itself.
                Func<bool, string, bool> step = delegate(bool ok, string what)
                {
                    if (!ok) failed = what;
                    return ok;
                };
                Func<int, bool> pause = delegate(int ms) { Thread.Sleep(ms); return true; };
                Func<string, int, bool> keys = delegate(string key, int count)
                {
                    for (int i = 0; i < count; i++) keyUntil(key, "", 1, 0.4);
                    return true;
                };
                bool reached = step(keyUntil("", "PushScreen - FrontEndMainScreen", 1, 90), "no front end")
                    && (window = StartPathTests.RunXdotool("search --name ^Paperbound$").Trim().Split('\n')[0]) != null
                    && step(keyUntil("Return", "PushScreen - GamepadRecommendationScreen", 10, 1.5), "no gamepad recommendation")
                    && step(keyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3, 3), "no return to the main screen")
                    // Versus; on its screen Up twice wraps past Random Options to Team games.
                    && pause(1000) && keys("Down", 1)
                    && step(keyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 2, 3), "Versus did not open")
                    && pause(1000) && keys("Up", 2)
                    && step(keyUntil("Return", "PushScreenImmediately - TeamGameTypeSelectionScreen", 2, 3), "Team games did not open")
                    // Tab adds Soccer below Team Versus and Capture the Quill (a second Tab adds
                    // nothing); Up from Team Versus wraps to it.
                    && pause(1000) && keys("Tab", 2) && keys("Up", 1)
                    && step(keyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 2, 3), "Soccer did not open the character selection")
                    // Join, lock in, go on.
                    && pause(2000)
                    && step(keyUntil("Return", "PushScreenImmediately - HostSoccerGameScreen", 8, 3), "no Soccer host screen")
                    // Up twice from Begin Selecting Arena, past Back, to Game Logic Options.
                    && pause(2000) && keys("Up", 2)
                    && step(keyUntil("Return", "PushScreenImmediately - GameLogicOptionsScreen", 2, 3), "Game Logic Options did not open")
                    // Its first row, Score Limit, down to its minimum of 1; Escape keeps it.
                    && pause(1000) && keys("Left", 12)
                    && step(keyUntil("Escape", "DoScreenPop - GameLogicOptionsScreen", 3, 3), "Game Logic Options did not close (hung?)")
                    // Back on its button: Down past Back wraps to Begin Selecting Arena.
                    && pause(1000) && keys("Down", 2)
                    && step(keyUntil("Return", "PushScreenImmediately - LevelPreviewScreen", 3, 3), "no arena selection")
                    && step(keyUntil("Return", "PushScreenImmediately - ControlsLoadingScreen", 3, 3), "the match did not launch")
                    && step(keyUntil("", "LaunchIntoGame() - end: SoccerPlayground.inv", 1, 60), "the soccer arena did not load")
                    && step(keyUntil("Return", "DoScreenPop - ControlsLoadingScreen", 10, 2), "the loading screen stayed");
                // The ball appears at the centre after a delay; walking to one wall and back to
                // the other carries or pushes it into a goal.
                bool goal = false;
                for (int walk = 0; reached && walk < 8 && !goal && !game.HasExited; walk++)
                {
                    string key = walk % 2 == 0 ? "a" : "d";
                    StartPathTests.RunXdotool("keydown --window " + window + " " + key);
                    goal = keyUntil("", "PushScreen - TeamDeathmatchRoundCompleteScreen", 1, 6);
                    StartPathTests.RunXdotool("keyup --window " + window + " " + key);
                }
                if (reached && !goal) failed = "no goal ended the round";
                if (!game.HasExited) game.Kill();
                game.WaitForExit();
            }

            string log;
            lock (output) log = output.ToString();
            string tail = log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
            Assert.True(failed == null, failed + ":\n" + tail);
        }
    }
}
