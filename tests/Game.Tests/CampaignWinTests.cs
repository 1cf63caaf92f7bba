using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GameWork;
using GameWork.Threading;
using Inversion2D;
using Inversion2D.MainLoop;
using Xunit;

namespace Game.Tests
{
    // The game runs in this process (as Program.Main runs it, on a thread of its own; its log is
    // read from the console) and is driven with xdotool keys as CampaignTests drives it. A round is
    // won by the game's own rules: between frames every live opponent of the human fighter dies
    // through Fighter.ForceDie with the human as killer (the kill path of a hit), so the game
    // type counts the kills and decides the winner.
    public class CampaignWinTests
    {
        class LogWriter : TextWriter
        {
            public readonly StringBuilder Text = new StringBuilder();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (Text) Text.Append(value); }
            public override void Write(string value) { lock (Text) Text.Append(value); }
        }

        static readonly LogWriter Log = new LogWriter();
        static Thread GameThread;
        static int From;
        static string Found;
        static string State;

        static void StartGame()
        {
            if (GameThread != null) return;
            Console.SetOut(Log);
            Console.SetError(Log);
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            GameAssemblies.Register();
            EngineGlobalSettings.Init(new string[] { "-windowed" });
            GameThread = new Thread(() =>
            {
                using (InversionGame game = new InversionGame(new string[] { "-windowed" }))
                {
                    ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
                    game.Run();
                }
            });
            GameThread.SetApartmentState(ApartmentState.STA);
            GameThread.IsBackground = true;
            GameThread.Start();
        }

        // Presses the key until the line (or one of the lines split by |) appears after the last
        // line found (up to tries presses, 3 s apart); no key waits; an empty line presses once.
        static bool KeyUntil(string key, string line, int tries)
        {
            for (int i = 0; i < tries; i++)
            {
                if (key != null)
                {
                    string title = null;
                    OnGameThread(delegate { title = Application.OpenForms[0].Text; });
                    string window = StartPathTests.RunXdotool("search --name ^" + title + "$").Trim().Split('\n')[0];
                    StartPathTests.RunXdotool("key --window " + window + " " + key);
                }
                for (int w = 0; w < 30; w++)
                {
                    Thread.Sleep(100);
                    if (line.Length == 0) return true;
                    lock (Log.Text)
                    {
                        foreach (string one in line.Split('|'))
                        {
                            int at = Log.Text.ToString().IndexOf(one, From, StringComparison.Ordinal);
                            if (at >= 0) { From = at + one.Length; Found = one; return true; }
                        }
                    }
                }
            }
            return false;
        }

        // Runs the action on the game's thread between two frames; a game that stops answering
        // fails the test instead of holding it.
        static void OnGameThread(MethodInvoker action)
        {
            IAsyncResult done = Application.OpenForms[0].BeginInvoke(action);
            if (!done.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60))) throw new TimeoutException("the game's thread did not answer:\n" + Tail());
            Application.OpenForms[0].EndInvoke(done);
        }

        // On the game's thread, between frames: each live fighter not on the challenge's friendly
        // team dies, killed by a fighter of that team.
        static void KillOpponents()
        {
            OnGameThread(delegate
            {
                object code = typeof(InversionGame).GetField("InversionGameCode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(InversionGame.TheGame);
                GameWorld world = ((InversionGameCode)code).Simulation.TheWorld;
                int friendlyTeam = world.TheGameType.LaunchParams.GameOptions.FriendlyTeam;
                DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
                Fighter killer = null;
                for (int i = 0; i < fighters.Count; i++)
                    if (fighters[i].GetTeam() == friendlyTeam && fighters[i].IsAlive()) killer = fighters[i];
                // An open tear (the kill or king limit reached where the winner must exit) takes the
                // friendly fighters in.
                for (int e = 0; e < world.TheArena.ExitPoints.Count; e++)
                    if (world.TheArena.ExitPoints[e].IsFunctionalityEnabled())
                        for (int i = 0; i < fighters.Count; i++)
                            if (fighters[i].GetTeam() == friendlyTeam && fighters[i].IsAlive()) fighters[i].Location = world.TheArena.ExitPoints[e].Location;
                State = world.TheGameType.GetType().Name + " " + world.TheGameType.LaunchParams.GameOptions.ScoringMode + " " + fighters.Count + " fighters, friendly team " + friendlyTeam + (killer == null ? " dead" : " alive");
                for (int i = fighters.Count - 1; killer != null && i >= 0; i--)
                {
                    Fighter f = fighters[i];
                    if (f.GetTeam() != friendlyTeam && f.IsAlive())
                    {
                        DamageEvent dmg = new DamageEvent();
                        dmg.DamageDesc.Name = "Sword";
                        f.ForceDie(world, ref dmg, killer.NetID);
                    }
                }
            });
        }

        static string Tail()
        {
            lock (Log.Text) return Log.Text.Length > 6000 ? Log.Text.ToString(Log.Text.Length - 6000, 6000) : Log.Text.ToString();
        }

        // Launches the challenge shown on the level preview (Return shows the details, then
        // launches; any key leaves the loading screen); returns its arena's file name or null.
        static string LaunchChallenge()
        {
            if (!KeyUntil("Return", "LaunchIntoGame() - begin: ", 20)) return null;
            int end;
            lock (Log.Text) end = Log.Text.ToString().IndexOf(" ::", From, StringComparison.Ordinal);
            string arena;
            lock (Log.Text) arena = Log.Text.ToString(From, end - From);
            return KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen|DoScreenPop - CTFLoadingScreen", 10) ? arena : null;
        }

        // Plays the round until the campaign's round-complete screen is pushed.
        static bool WinRound()
        {
            for (int i = 0; i < 40; i++)
            {
                KillOpponents();
                // A key keeps the human fighter from counting as idle (idle humans do not respawn).
                if (KeyUntil("Left", "RoundCompleteScreen", 1)) return true;
            }
            return false;
        }

        // Campaign at easy: its first challenge is launched and won by the game's rules (the
        // opponents die by the human's hand until the round ends); the campaign's round-complete
        // screen offers the next challenge, whose level preview follows and launches another arena.
        [Fact]
        public void WinningAChallengeMovesOnToTheNext()
        {
            StartGame();
            string failed = null;
            if (!KeyUntil(null, "PushScreen - FrontEndMainScreen", 60)) failed = "no front end";
            else
            {
                // On a fresh profile the first Return shows the gamepad recommendation and its
                // Return goes back to a new main screen; this process keeps $HOME's profile.
                const string characterSelection = "PushScreenImmediately - CharacterSelectScreen";
                bool selecting = KeyUntil("Return", characterSelection + "|PushScreenImmediately - GamepadRecommendationScreen", 10);
                if (selecting && Found != characterSelection)
                {
                    selecting = KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3);
                    Thread.Sleep(1500);
                    selecting = selecting && KeyUntil("Return", characterSelection, 3);
                }
                string arena = null;
                if (!selecting) failed = "no character selection";
                // A capture-the-flag challenge is not won by kills: its campaign is left for the
                // front end (pause, Quit Match, Escape, confirm) and begun again.
                for (int attempt = 0; attempt < 4 && failed == null && (arena == null || Found.Contains("CTF")); attempt++)
                {
                    if (arena != null)
                    {
                        bool left = KeyUntil("Escape", "PushScreenImmediately - CampaignPauseScreen", 5) && KeyUntil("Up", "", 1) &&
                            KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3);
                        Thread.Sleep(2000);
                        left = left && KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) &&
                            KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3);
                        Thread.Sleep(1500);
                        if (!left || !KeyUntil("Return", characterSelection, 3)) failed = "the capture-the-flag campaign could not be left";
                    }
                    Thread.Sleep(2000);
                    if (failed != null) { }
                    else if (!KeyUntil("Return", "PushScreenImmediately - CampaignDifficultySelectionScreen", 5)) failed = "no difficulty selection";
                    else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) failed = "no level preview";
                    else if ((arena = LaunchChallenge()) == null) failed = "no launch";
                }
                string next = null;
                if (failed != null) { }
                else if (!WinRound()) failed = "the round in " + arena + " did not end: " + State;
                else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 5)) failed = "no level preview after the round";
                else if ((next = LaunchChallenge()) == null) failed = "the next challenge did not launch";
                else if (next == arena) failed = "the round was lost: " + arena + " again";
            }
            Assert.True(failed == null, failed + ":\n" + Tail());
        }
    }
}
