using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            using (GameRun game = new GameRun("-windowed").Start())
            {
                bool reached = game.WaitFor("PushScreen - FrontEndMainScreen", 90);
                bool stillRunning = reached && !game.Running.WaitForExit(2000);
                string failed = null;
                if (stillRunning && (failed = game.ToMainScreen()) == null)
                {
                    game.Keys("Down");
                    if (!game.KeyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 1)) failed = "Down+Return did not open the Versus screen";
                    else if (!game.KeyUntil("Escape", "DoScreenPop - GameTypeSelectionScreen", 3)) failed = "Escape did not go back";
                    else
                    {
                        // Up from Versus reaches Campaign, whose character selection opens
                        // (shipped "Loading" item and character visuals); then Up wraps to Exit.
                        Thread.Sleep(1000);
                        game.Keys("Up");
                        if (!game.KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 1) || !game.KeyUntil("Escape", "DoScreenPop - CharacterSelectScreen", 3)) failed = "Campaign did not open the character selection";
                        else
                        {
                            Thread.Sleep(1000);
                            game.Keys("Up");
                            game.Keys("Return");
                            if (!game.Running.WaitForExit(30000)) failed = "Exit did not end the process";
                        }
                    }
                }

                Assert.True(reached, "FrontEndMainScreen was not pushed:\n" + game.Tail());
                Assert.True(stillRunning, "The game ended after reaching the front end:\n" + game.Tail());
                Assert.Contains("PushScreen - SplashScreen", game.Log);
                game.Check(failed);
                Assert.True(0 == game.Running.ExitCode, "Exit code " + game.Running.ExitCode + ":\n" + game.Tail());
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

    // A run of Paperbound.exe (GameStartInfo, a new HOME unless given) with its output collected,
    // driven by keys that xdotool sends to its window. KeyUntil looks at what is printed after its
    // first press, WaitFor at what is printed after the line it found last. Dispose ends the game
    // and removes the HOME.
    internal class GameRun : IDisposable
    {
        public readonly string Home;
        public readonly Process Running = new Process();
        readonly StringBuilder Output = new StringBuilder();
        int Seen;
        string Window;

        public GameRun(string arguments, string home = null)
        {
            Home = home ?? Path.Combine(Path.GetTempPath(), "paperbound-test-" + Guid.NewGuid().ToString("N"));
            Running.StartInfo = StartPathTests.GameStartInfo(Home, arguments);
            DataReceivedEventHandler onLine = delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null) lock (Output) Output.AppendLine(e.Data);
            };
            Running.OutputDataReceived += onLine;
            Running.ErrorDataReceived += onLine;
        }

        public GameRun Start()
        {
            Running.Start();
            Running.BeginOutputReadLine();
            Running.BeginErrorReadLine();
            return this;
        }

        public string Log { get { lock (Output) return Output.ToString(); } }

        // How many times the line is in the output.
        public int Count(string line)
        {
            return Log.Split(new[] { line }, StringSplitOptions.None).Length - 1;
        }

        // The end of the output, without the lines of missing placeholder textures.
        public string Tail()
        {
            string log = string.Join("\n", Log.Split('\n').Where(l => !l.StartsWith("Material could not find texture")));
            return log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
        }

        // Fails the test with what failed (null: nothing) and the end of the output.
        public void Check(string failed)
        {
            Assert.True(failed == null, failed + ":\n" + Tail());
        }

        // From the start to the front end as a player gets there: the first keyboard Activate shows
        // the gamepad recommendation (presses in the first seconds are ignored), whose Return goes
        // back to a new main screen. Returns what failed, or null.
        public string ToMainScreen()
        {
            if (!WaitFor(() => Find(0, "PushScreen - FrontEndMainScreen") >= 0, 120)) return "no front end";
            if (!KeyUntil("Return", "PushScreen - GamepadRecommendationScreen", 10)) return "no gamepad recommendation";
            if (!KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) return "no return to the main screen";
            Thread.Sleep(1000);
            return null;
        }

        // Where the line, or the first of its alternatives split by '|', ends in the output after
        // from; -1 if it is not there.
        int Find(int from, string line)
        {
            string log = Log;
            foreach (string one in line.Split('|'))
            {
                int at = log.IndexOf(one, from, StringComparison.Ordinal);
                if (at >= 0) return at + one.Length;
            }
            return -1;
        }

        // Waits up to seconds for the condition while the game runs.
        public bool WaitFor(Func<bool> condition, double seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !Running.HasExited; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public bool WaitFor(string line, double seconds)
        {
            return WaitFor(delegate
            {
                int end = Find(Seen, line);
                if (end >= 0) Seen = end;
                return end >= 0;
            }, seconds);
        }

        // Presses the key until the line is printed, up to tries presses seconds apart.
        public bool KeyUntil(string key, string line, int tries, double seconds = 3)
        {
            int from;
            lock (Output) from = Output.Length;
            for (int i = 0; i < tries && !Running.HasExited; i++)
            {
                Send("key", key);
                if (WaitFor(() => Find(from, line) >= 0, seconds)) return true;
            }
            return false;
        }

        // Presses the keys (split by spaces) 0.7 s apart, times times, then lets the screen settle.
        public void Keys(string keys, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                foreach (string key in keys.Split(' '))
                {
                    Send("key", key);
                    Thread.Sleep(700);
                }
            }
            Thread.Sleep(1000);
        }

        // Runs the xdotool command (key, keydown, keyup) with the key on the game's window.
        public void Send(string command, string key)
        {
            if (Window == null) Window = StartPathTests.RunXdotool("search --name ^Paperbound$").Trim().Split('\n')[0];
            StartPathTests.RunXdotool(command + " --window " + Window + " " + key);
        }

        public void Stop()
        {
            if (!Running.HasExited) Running.Kill();
            Running.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            Running.Dispose();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
