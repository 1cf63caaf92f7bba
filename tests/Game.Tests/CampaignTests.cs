using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    public class CampaignTests
    {
        // Runs Paperbound.exe as StartPathTests does and, with keys sent by xdotool, begins the
        // campaign at easy: character selection, difficulty, level preview (its challenge list
        // needs the shipped arenas, horde arenas among them), launch into the first challenge's
        // arena, pause there while its round plays. Quit goes back to the level preview, whose
        // exit confirmation returns to the front end, and the same is done at master.
        [Fact]
        public void CampaignAtEasyAndMasterReachesFirstChallengeArena()
        {
            string home = Path.Combine(Path.GetTempPath(), "paperbound-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            ProcessStartInfo info = StartPathTests.GameStartInfo(home, "-windowed");

            StringBuilder output = new StringBuilder();
            string failed = null;
            using (Process game = new Process())
            {
                game.StartInfo = info;
                DataReceivedEventHandler onLine = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null) lock (output) output.AppendLine(e.Data);
                };
                game.OutputDataReceived += onLine;
                game.ErrorDataReceived += onLine;
                game.Start();
                game.BeginOutputReadLine();
                game.BeginErrorReadLine();

                int from = 0;
                // Presses the key until the line appears after the last line found (up to tries
                // presses, 3 s apart); an empty line presses once.
                Func<string, string, int, bool> keyUntil = delegate(string key, string line, int tries)
                {
                    for (int i = 0; i < tries; i++)
                    {
                        if (key != null)
                        {
                            string window = StartPathTests.RunXdotool("search --name ^Paperbound$").Trim().Split('\n')[0];
                            StartPathTests.RunXdotool("key --window " + window + " " + key);
                        }
                        for (int w = 0; w < 30; w++)
                        {
                            Thread.Sleep(100);
                            lock (output)
                            {
                                // A line may name alternatives, split by '|'.
                                foreach (string one in line.Split('|'))
                                {
                                    int at = one.Length > 0 ? output.ToString().IndexOf(one, from, StringComparison.Ordinal) : -1;
                                    if (at >= 0) { from = at + one.Length; return true; }
                                }
                            }
                            if (line.Length == 0) return true;
                        }
                    }
                    return false;
                };
                Func<int, string> campaign = delegate(int downs)
                {
                    Thread.Sleep(1500);
                    if (!keyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) return "no character selection";
                    Thread.Sleep(2000);
                    if (!keyUntil("Return", "PushScreenImmediately - CampaignDifficultySelectionScreen", 5)) return "no difficulty selection";
                    for (int i = 0; i < downs; i++) keyUntil("Down", "", 1);
                    if (!keyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) return "no level preview";
                    if (!keyUntil("Return", "LaunchIntoGame() - begin: Playground", 20)) return "no launch into the challenge's arena";
                    // A capture-the-flag challenge has a loading screen of its own.
                    if (!keyUntil("Return", "DoScreenPop - ControlsLoadingScreen|DoScreenPop - CTFLoadingScreen", 10)) return "the loading screen stayed";
                    Thread.Sleep(2000);
                    if (!keyUntil("Escape", "PushScreenImmediately - CampaignPauseScreen", 5)) return "the round could not be paused";
                    return null;
                };

                if (!keyUntil(null, "PushScreen - FrontEndMainScreen", 30)) failed = "no front end";
                // The first keyboard Activate shows the gamepad recommendation; its Return goes back.
                else if (!keyUntil("Return", "PushScreen - GamepadRecommendationScreen", 10) ||
                         !keyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "no return to the main screen";
                else if ((failed = campaign(0)) != null) failed = "easy: " + failed;
                else
                {
                    // Up from Resume selects Quit Match, which goes back to the level preview.
                    Thread.Sleep(1500);
                    keyUntil("Up", "", 1);
                    Thread.Sleep(500);
                    if (!keyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) failed = "Quit Match did not go back to the level preview";
                    else
                    {
                        Thread.Sleep(2000);
                        if (!keyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) ||
                            !keyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "the campaign could not be left";
                        else if ((failed = campaign(3)) != null) failed = "master: " + failed;
                    }
                }
                if (!game.HasExited) game.Kill();
                game.WaitForExit();
            }

            string log;
            lock (output) log = output.ToString();
            string tail = log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
            Assert.True(failed == null, failed + ":\n" + tail);
            Assert.DoesNotContain("Did not assign the correct number of horde mode challenges", log);
            Assert.DoesNotContain("FATAL", log);
        }
    }
}
