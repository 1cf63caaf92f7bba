using System;
using System.IO;
using System.Threading;
using Xunit;

// The game tests that start Paperbound.exe find its window by title on one shared display, so
// they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // Front-end menus driven as a player would: Paperbound.exe is started as in
    // StartPathTests, keys are sent to its window with xdotool and the log tells what happened.
    // Needs a display (xvfb-run) and xdotool.
    public class FrontEndMenuTests
    {
        [Fact]
        public void CreditsOpenAndEscapeReturns()
        {
            using (Game game = Game.ToMainMenu())
            {
                game.Open("Down Down Down Down", "CreditsScreen");
                game.KeyUntil("Escape", "DoScreenPop - CreditsScreen", 3);
            }
        }

        // F1 switches to the keyboard view, whose Move Left binding is rebound to Q (saved on
        // leaving the screen); back on the screen, F1 and F3 reset it and the saved bindings go.
        [Fact]
        public void ControlsKeysSwitchViewAndReset()
        {
            using (Game game = Game.ToMainMenu())
            {
                string controls = Path.Combine(game.Home, "Paperbound", "Settings", "CustomControls.xml");
                game.Open("Down Down Down", "OptionsScreen");
                game.Open("Down Down Down Down Down", "ControlsScreen");
                game.Keys("F1 Down Down Return q");
                game.KeyUntil("Escape", "DoScreenPop - ControlsScreen", 3);
                Assert.True(game.WaitFor(() => File.Exists(controls) && File.ReadAllText(controls).Contains("<KeyBinding>Q</KeyBinding>")), "F1 and rebinding saved no Q:\n" + game.Tail());
                game.Open(null, "ControlsScreen");
                game.Keys("F1 F3");
                Assert.True(game.WaitFor(() => !File.Exists(controls)), "F3 did not reset the bindings:\n" + game.Tail());
            }
        }

        [Fact]
        public void RandomOptionsModeLaunchesAMatch()
        {
            using (Game game = Game.ToMainMenu())
            {
                game.Open("Down", "GameTypeSelectionScreen");
                game.Open("Up", "RandomGameModesOptionsScreen");
                game.LaunchMatch("RandomOptionsLevelPreviewScreen");
            }
        }

        // Right, Right, Left, Left, Tab on the main menu runs ToggleCampaignSkip; then in a
        // Versus match the pause screen opens the cheats screen, whose first button toggles
        // infinite ammo.
        [Fact]
        public void CheatSequenceAndCheatsScreen()
        {
            using (Game game = Game.ToMainMenu())
            {
                game.Keys("Right Right Left Left Tab");
                game.Open("Down", "GameTypeSelectionScreen");
                game.LaunchMatch("LevelPreviewScreen");
                game.KeyUntil("Escape", "PushScreenImmediately - PauseScreen", 5);
                game.Open("Down Down", "CheatsScreen");
                game.Keys("Return");
                game.KeyUntil("Escape", "DoScreenPop - CheatsScreen", 3);
            }
        }

        // One running game with its own HOME. Every step checks that the process still runs.
        private sealed class Game : GameRun
        {
            Game() : base("-windowed") { }

            public static Game ToMainMenu()
            {
                Game game = new Game();
                try
                {
                    game.Start();
                    game.Check(game.ToMainScreen());
                    Thread.Sleep(2000);
                    return game;
                }
                catch
                {
                    game.Dispose();
                    throw;
                }
            }

            // Sends the keys one by one, then checks that the game still runs.
            public void Keys(string keys)
            {
                Keys(keys, 1);
                Assert.False(Running.HasExited, "The game ended after " + keys + ":\n" + Tail());
            }

            // Presses the key until the line appears after the first press (3 s a try), then lets
            // the screen settle.
            public void KeyUntil(string key, string line, int tries)
            {
                Assert.True(KeyUntil(key, line, tries, 3), key + " did not give \"" + line + "\" (exited: " + Running.HasExited + "):\n" + Tail());
                // A pushed screen takes input once its page has turned.
                Thread.Sleep(2000);
            }

            // Moves the selection, then presses Return until the screen is pushed.
            public void Open(string moves, string screen)
            {
                if (moves != null) Keys(moves);
                KeyUntil("Return", "PushScreenImmediately - " + screen, 3);
            }

            // From the screen whose Return opens the character selection: join and lock in, on the
            // host screen select the arena, then launch and leave the loading screen.
            public void LaunchMatch(string previewScreen)
            {
                KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3);
                KeyUntil("Return", "PushScreenImmediately - HostGameScreen", 10);
                KeyUntil("Return", "PushScreenImmediately - " + previewScreen, 5);
                KeyUntil("Return", "LaunchIntoGame() - begin", 20);
                KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen", 10);
            }
        }
    }
}
