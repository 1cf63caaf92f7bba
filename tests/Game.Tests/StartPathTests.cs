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
        // the front-end main screen to be pushed. Needs a display (xvfb-run).
        [Fact]
        public void GameStartsToFrontEndMainScreen()
        {
            string home = Path.Combine(Path.GetTempPath(), "paperbound-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            ProcessStartInfo info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "Paperbound.exe -windowed");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";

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
                if (!game.HasExited) game.Kill();
                game.WaitForExit();

                string log;
                lock (output) log = output.ToString();
                string tail = log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
                Assert.True(reached, "FrontEndMainScreen was not pushed:\n" + tail);
                Assert.True(stillRunning, "The game ended after reaching the front end:\n" + tail);
                Assert.Contains("PushScreen - SplashScreen", log);
            }
        }
    }
}
