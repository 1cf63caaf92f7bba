using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GameWork;
using GameWork.Threading;
using Inversion2D;
using Inversion2D.MainLoop;
using Game.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Campaign.Tests
{
    // The game runs in this process (as Program.Main runs it, on a thread of its own; its log is
    // read from the console) and is driven with xdotool keys as tests/Game.Tests/CampaignTests
    // drives it. A round is won by the game's own rules: between frames every live opponent of the
    // human fighter dies through Fighter.ForceDie with the human as killer (the kill path of a
    // hit), so the game type counts the kills and decides the winner. Both tests share the game
    // and each leaves it at the front end.
    public class CampaignWinTests
    {
        internal class LogWriter : TextWriter
        {
            public readonly StringBuilder Text = new StringBuilder();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (Text) Text.Append(value); }
            public override void Write(string value) { lock (Text) Text.Append(value); }
        }

        internal static readonly LogWriter Log = new LogWriter();
        internal static Thread GameThread;
        internal static int From;
        internal static string Found;
        internal static string State;

        internal static void StartGame()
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
        // line found (up to tries presses, tenths of a second apart); no key waits; an empty line presses once.
        internal static bool KeyUntil(string key, string line, int tries, int tenths = 30)
        {
            for (int i = 0; i < tries; i++)
            {
                if (key != null)
                {
                    // The form's handle is its X window.
                    IntPtr window = IntPtr.Zero;
                    OnGameThread(delegate { window = Application.OpenForms[0].Handle; });
                    using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", "key --window " + window + " " + key) { UseShellExecute = false }))
                        xdotool.WaitForExit();
                }
                for (int w = 0; w < tenths; w++)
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
        internal static void OnGameThread(MethodInvoker action)
        {
            IAsyncResult done = Application.OpenForms[0].BeginInvoke((MethodInvoker)delegate { AfterFrame(); action(); });
            if (!done.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60))) throw new TimeoutException("the game's thread did not answer:\n" + Tail());
            Application.OpenForms[0].EndInvoke(done);
        }

        // Once the game runs multithreaded, a frame's simulation and UI tasks go on in the thread
        // pool after the frame's end, until the next frame waits for them: the game's thread
        // waits for them too (and sets their signal again for the frame's own wait).
        static void AfterFrame()
        {
            GameWork.GameLoop.GameLoop loop = InversionGameCode.TheGameLoop;
            AutoResetEvent[] done = (AutoResetEvent[])typeof(GameWork.GameLoop.GameLoop).GetField("AsyncTaskWaitEvents", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(loop);
            foreach (GameWork.GameLoop.GameLoop.EAsyncTask task in new[] { GameWork.GameLoop.GameLoop.EAsyncTask.UpdateGameStateTask, GameWork.GameLoop.GameLoop.EAsyncTask.UIThreadMainTask })
                if (loop.IsTaskMultithreaded(task) && done[(int)task].WaitOne()) done[(int)task].Set();
        }

        // On the game's thread, between frames: each live fighter not on the human's team dies,
        // killed by the human.
        internal static void KillOpponents()
        {
            OnGameThread(delegate
            {
                object code = typeof(InversionGame).GetField("InversionGameCode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(InversionGame.TheGame);
                GameWorld world = ((InversionGameCode)code).Simulation.TheWorld;
                DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
                Fighter killer = null;
                for (int i = 0; i < fighters.Count; i++)
                    if (!fighters[i].Controller.IsAI() && fighters[i].IsAlive()) killer = fighters[i];
                // An open tear (the kill or king limit reached where the winner must exit) takes the
                // human in (only the human: a computer fighter moved while running loses its surface).
                for (int e = 0; killer != null && e < world.TheArena.ExitPoints.Count; e++)
                    if (world.TheArena.ExitPoints[e].IsFunctionalityEnabled()) killer.Location = world.TheArena.ExitPoints[e].Location;
                State = world.TheGameType.GetType().Name + " " + world.TheGameType.LaunchParams.GameOptions.ScoringMode + " " + fighters.Count + " fighters, human " + (killer == null ? "dead" : "alive on team " + killer.GetTeam());
                for (int i = fighters.Count - 1; killer != null && i >= 0; i--)
                    if (fighters[i].GetTeam() != killer.GetTeam() && fighters[i].IsAlive()) Kill(world, fighters[i], killer);
            });
        }

        internal static void Kill(GameWorld world, Fighter fighter, Fighter killer)
        {
            DamageEvent dmg = new DamageEvent();
            dmg.DamageDesc.Name = "Sword";
            fighter.ForceDie(world, ref dmg, killer.NetID);
        }

        // The credits (a fight on the scrolling credit lines, updated by the UI between frames)
        // end with the first kill after the last line has scrolled off (from then on no fighter
        // respawns by itself): then the human's fighter kills the computer's. Until then the human
        // counts as playing, as if it pressed keys (an idle human isn't respawned), and a dead
        // human presses Space (Spawn, as a player does), since it may die just before the end.
        internal static bool EndCredits()
        {
            for (int i = 0; i < 200; i++)
            {
                bool dead = false;
                OnGameThread(delegate
                {
                    GameWork.UI.UIScreen credits = GameWork.UI.UIManager.GetManager().UserInterfaces[0].ActiveScreen;
                    FieldInfo sim = credits.GetType().GetField("GameSim", BindingFlags.Instance | BindingFlags.NonPublic);
                    Inversion2DGameSimulation game = sim == null ? null : (Inversion2DGameSimulation)sim.GetValue(credits);
                    // A dead fighter leaves the world's fighters; its player keeps it.
                    Fighter human = null, computer = null;
                    for (int p = 0; game != null && p < game.TheWorld.Players.Count; p++)
                    {
                        Player player = game.TheWorld.Players[p];
                        if (player == null) continue;
                        if (player.IsAI()) computer = player.Fighter; else human = player.Fighter;
                    }
                    if (human != null && human.Controller is PlayerFighterController)
                        ((PlayerFighterController)human.Controller).LastInputTime = game.TheWorld.CurrentTime;
                    dead = human != null && !human.IsAlive();
                    bool ending = game != null && (bool)credits.GetType().GetField("bEndQueued", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(credits);
                    State = "end " + (ending ? "armed" : "not armed") + ", human " + (human == null ? "none" : dead ? "dead" : "alive") + ", computer " + (computer == null ? "none" : computer.IsAlive() ? "alive" : "dead");
                    if (ending && !dead && computer != null && computer.IsAlive()) Kill(game.TheWorld, computer, human);
                });
                if (KeyUntil(dead ? "space" : null, "PushScreenImmediately - FrontEndMainScreen", 1, 3)) return true;
            }
            return false;
        }

        // The log's last lines (without the missing-texture lines); the whole log goes to
        // campaign-tests.log in the temp folder.
        internal static string Tail()
        {
            string log;
            lock (Log.Text) log = Log.Text.ToString();
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "campaign-tests.log"), log);
            log = string.Join("\n", Array.FindAll(log.Split('\n'), l => !l.StartsWith("Material could not find")));
            return log.Length > 6000 ? log.Substring(log.Length - 6000) : log;
        }

        // Launches the challenge shown on the level preview (Return shows the details, then
        // launches; any key leaves the loading screen); returns its arena's file name or null.
        internal static string LaunchChallenge()
        {
            if (!KeyUntil("Return", "LaunchIntoGame() - begin: ", 20)) return null;
            int end;
            lock (Log.Text) end = Log.Text.ToString().IndexOf(" ::", From, StringComparison.Ordinal);
            string arena;
            lock (Log.Text) arena = Log.Text.ToString(From, end - From);
            return KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen|DoScreenPop - CTFLoadingScreen", 10) ? arena : null;
        }

        // Plays the round until the line (a round-complete screen) appears.
        internal static bool WinRound(string line)
        {
            // Opponents die every 0.3 s, before the bots' swords can win the round. A team Long
            // Live The King round (15 points, one per 4 s as king, lost with the crown) can take 3 min.
            for (int i = 0; i < 800; i++)
            {
                KillOpponents();
                // A key keeps the human fighter from counting as idle (idle humans do not respawn).
                if (KeyUntil(i % 10 == 0 ? "a" : null, line, 1, 3)) return true;
            }
            return false;
        }

        // From the front end (the game started if need be) to the character selection.
        // With lastChallenge the front end's cheat (Right, Right, Left, Left, Tab, a toggle that
        // outlives a test) starts the campaign at its last challenge; without, it is off.
        internal static string ToCharacterSelection(bool lastChallenge = false)
        {
            if (GameThread == null)
            {
                StartGame();
                if (!KeyUntil(null, "PushScreen - FrontEndMainScreen", 60)) return "no front end";
            }
            // On a fresh profile the first Return shows the gamepad recommendation and its Return
            // goes back to a new main screen.
            const string characterSelection = "PushScreenImmediately - CharacterSelectScreen";
            Thread.Sleep(1500);
            bool selecting = KeyUntil("Return", characterSelection + "|PushScreenImmediately - GamepadRecommendationScreen", 10);
            if (selecting && Found != characterSelection)
            {
                selecting = KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3);
                Thread.Sleep(1500);
                selecting = selecting && KeyUntil("Return", characterSelection, 3);
            }
            // Keys the front end drops (as it can while it takes focus) are sent again.
            bool cheat = false;
            OnGameThread(delegate { cheat = CheatManager.GetManager().ShouldSkipToLastCampaignChallenge(); });
            if (selecting && cheat != lastChallenge)
            {
                selecting = KeyUntil("Escape", "DoScreenPop - CharacterSelectScreen", 3);
                Thread.Sleep(1500);
                for (int tries = 0; tries < 3 && cheat != lastChallenge; tries++)
                {
                    foreach (string key in new[] { "Right", "Right", "Left", "Left", "Tab" }) KeyUntil(key, "", 1);
                    OnGameThread(delegate { cheat = CheatManager.GetManager().ShouldSkipToLastCampaignChallenge(); });
                }
                selecting = selecting && cheat == lastChallenge && KeyUntil("Return", characterSelection, 3);
            }
            return selecting ? null : "no character selection";
        }

        // From the character selection at easy to the first challenge launched; returns its arena.
        internal static string BeginCampaign(out string failed)
        {
            Thread.Sleep(2000);
            failed = null;
            string arena = null;
            if (!KeyUntil("Return", "PushScreenImmediately - CampaignDifficultySelectionScreen", 5)) failed = "no difficulty selection";
            else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) failed = "no level preview";
            else if ((arena = LaunchChallenge()) == null) failed = "no launch";
            return arena;
        }

        // A launched challenge left for the front end: pause, Quit Match, Escape, confirm.
        internal static bool LeaveCampaign()
        {
            // Up from Resume selects Quit Match, once the pause screen takes keys.
            bool left = KeyUntil("Escape", "PushScreenImmediately - CampaignPauseScreen", 5);
            Thread.Sleep(1500);
            left = left && KeyUntil("Up", "", 1) && KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3);
            Thread.Sleep(2000);
            return left && KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) &&
                KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3);
        }

        // Campaign at easy: its first challenge is launched and won by the game's rules (the
        // opponents die by the human's hand until the round ends); the campaign's round-complete
        // screen offers the next challenge, whose level preview follows and launches another arena.
        [Fact]
        public void WinningAChallengeMovesOnToTheNext()
        {
            string failed = ToCharacterSelection();
            string arena = null;
            // A capture-the-flag challenge is not won by kills: its campaign is left for the
            // front end and begun again.
            for (int attempt = 0; attempt < 4 && failed == null && (arena == null || Found.Contains("CTF")); attempt++)
            {
                if (arena != null)
                {
                    Thread.Sleep(1500);
                    if (!LeaveCampaign() || !KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) failed = "the capture-the-flag campaign could not be left";
                }
                if (failed == null) arena = BeginCampaign(out failed);
            }
            string next = null;
            if (failed != null) { }
            else if (!WinRound("RoundCompleteScreen")) failed = "the round in " + arena + " did not end: " + State;
            else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 5)) failed = "no level preview after the round";
            else if ((next = LaunchChallenge()) == null) failed = "the next challenge did not launch";
            else if (next == arena) failed = "the round was lost: " + arena + " again";
            else if (!LeaveCampaign()) failed = "the campaign could not be left";
            Assert.True(failed == null, failed + ":\n" + Tail());
        }

        // The front end's cheat (Right, Right, Left, Left, Tab) starts the campaign at its last
        // challenge; won, it shows the campaign-complete screen, whose Return shows the unlocked
        // character, whose Return goes to the credits, which end at the front end.
        [Fact]
        public void CompletedCampaignLeavesToTheFrontEnd()
        {
            string failed = ToCharacterSelection(true);
            string arena = null;
            if (failed == null) arena = BeginCampaign(out failed);
            if (failed != null) { }
            else if (!WinRound("RoundCompleteScreen")) failed = "the round in " + arena + " did not end: " + State;
            // Continue goes back to the level preview, whose Enter opens the book; open after the
            // screen's first 2 s, it shows the campaign-complete screen. Enter, pressed every 0.3 s,
            // also reaches the open book before that, where it does nothing.
            else if (!KeyUntil("Return", "DoScreenPop - Campaign", 5)) failed = "Continue did not leave the round-complete screen";
            else if (!KeyUntil("Return", "PushScreenImmediately - CampaignCompleteVictoryScreen", 20, 3)) failed = "no campaign-complete screen";
            else if (!KeyUntil("Return", "PushScreenImmediately - UnlockedCharacterScreen|PushScreenImmediately - CreditsScreen", 5)) failed = "no unlocked character";
            else if (Found.Contains("Unlocked") && !KeyUntil("Return", "PushScreenImmediately - CreditsScreen", 5)) failed = "no credits";
            else if (!EndCredits()) failed = "the credits did not end at the front end: " + State;
            Assert.True(failed == null, failed + ":\n" + Tail());
        }
    }
}
