using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    public class StartPathTests
    {
        // Runs Paperbound.exe (copied here with its Data/) as the README starts it and waits for
        // the front-end main screen to be pushed. Then, with keys sent by xdotool, Down+Return opens
        // the screen of the Versus button, Campaign opens the character selection and Exit ends the process with code 0. Needs a display
        // (xvfb-run) and xdotool.
        [Fact]
        public void GameStartsToFrontEndMainScreen()
        {
            ProcessStartInfo info = GameStartInfo(Path.Combine(Path.GetTempPath(), "paperbound-test-" + Guid.NewGuid().ToString("N")), "-windowed");

            StringBuilder output = new StringBuilder();
            using (ManualResetEvent frontEnd = new ManualResetEvent(false))
            using (Process game = new Process())
            {
                game.StartInfo = info;
                DataReceivedEventHandler onLine = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (output) output.AppendLine(e.Data);
                    if (e.Data.Contains("PushScreen - FrontEndMainScreen")) frontEnd.Set();
                };
                game.OutputDataReceived += onLine;
                game.ErrorDataReceived += onLine;
                game.Start();
                game.BeginOutputReadLine();
                game.BeginErrorReadLine();

                bool reached = frontEnd.WaitOne(TimeSpan.FromSeconds(90));
                bool stillRunning = reached && !game.WaitForExit(2000);
                string failed = null;
                if (stillRunning)
                {
                    string window = RunXdotool("search --name ^Paperbound$").Trim().Split('\n')[0];
                    Func<string, string, int, bool> keyUntil = delegate(string key, string line, int tries)
                    {
                        int from;
                        lock (output) from = output.Length;
                        for (int i = 0; i < tries; i++)
                        {
                            RunXdotool("key --window " + window + " " + key);
                            for (int w = 0; w < 15; w++)
                            {
                                Thread.Sleep(100);
                                lock (output) if (line.Length > 0 && output.ToString(from, output.Length - from).Contains(line)) return true;
                            }
                        }
                        return line.Length == 0;
                    };
                    // The first keyboard Activate shows the gamepad recommendation (presses in
                    // the first seconds are ignored); its Return goes back to a new main screen.
                    if (!keyUntil("Return", "PushScreen - GamepadRecommendationScreen", 10)) failed = "no gamepad recommendation";
                    else if (!keyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "no return to the main screen";
                    else
                    {
                        Thread.Sleep(1000);
                        if (!keyUntil("Down", "", 1) || !keyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 1)) failed = "Down+Return did not open the Versus screen";
                        else if (!keyUntil("Escape", "DoScreenPop - GameTypeSelectionScreen", 3)) failed = "Escape did not go back";
                        else
                        {
                            // Up from Versus reaches Campaign, whose character selection opens
                            // (shipped "Loading" item and character visuals); then Up wraps to Exit.
                            Thread.Sleep(1000);
                            keyUntil("Up", "", 1);
                            if (!keyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 1) || !keyUntil("Escape", "DoScreenPop - CharacterSelectScreen", 3)) failed = "Campaign did not open the character selection";
                            else
                            {
                                Thread.Sleep(1000);
                                keyUntil("Up", "", 1);
                                keyUntil("Return", "", 1);
                                if (!game.WaitForExit(30000)) failed = "Exit did not end the process";
                            }
                        }
                    }
                }
                if (!game.HasExited) game.Kill();
                game.WaitForExit();

                string log;
                lock (output) log = output.ToString();
                string tail = log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
                Assert.True(reached, "FrontEndMainScreen was not pushed:\n" + tail);
                Assert.True(stillRunning, "The game ended after reaching the front end:\n" + tail);
                Assert.Contains("PushScreen - SplashScreen", log);
                Assert.True(failed == null, failed + ":\n" + tail);
                Assert.True(0 == game.ExitCode, "Exit code " + game.ExitCode + ":\n" + tail);
            }
        }

        // Paperbound.exe beside the tests, run by this Mono with a HOME of its own, its output redirected.
        internal static ProcessStartInfo GameStartInfo(string home, string arguments)
        {
            Directory.CreateDirectory(home);
            ProcessStartInfo info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "Paperbound.exe " + arguments);
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        internal static string RunXdotool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process xdotool = Process.Start(info))
            {
                string result = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return result;
            }
        }
    }
}
