using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Versus matches played from the front end as StartPathTests drives it: Paperbound.exe started
    // here with its shipped Data/, keys sent with xdotool, the log read for the screens pushed.
    // Needs a display (xvfb-run) and xdotool.
    public class VersusMatchTests
    {
        // Team Versus started with -keyboardPlayerOne: the keyboard player joins in the first slot
        // and locks in a Blue or Red character (the team predicate finds one, no endless loop), the
        // host screen fills the other three slots with bots of both teams, and the match launches
        // (the lobby asks IsAICharacter before any simulation exists).
        [Fact]
        public void TeamVersusWithTheKeyboardPlayerOneAndBotsLaunches()
        {
            using (GameRun game = new GameRun("-windowed -keyboardPlayerOne").Start())
            {
                string failed = LaunchVersus(game, 3);
                Assert.DoesNotContain("FATAL UNHANDLED EXCEPTION", game.Log);
                game.Check(failed);
                Assert.False(game.Running.HasExited, "the game ended:\n" + game.Tail());
            }
        }

        /// <summary> Front end, Versus, then the game type that many Downs below Classic Versus. </summary>
        static string OpenGameType(GameRun game, int downs)
        {
            string failed = game.ToMainScreen();
            if (failed != null) return failed;
            game.Keys("Down");
            if (!game.KeyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 3)) return "Versus did not open";
            Thread.Sleep(1000);
            game.Keys("Down", downs);
            if (!game.KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) return "the game type did not open the character selection";
            Thread.Sleep(2000);
            return null;
        }

        /// <summary> Joins and locks in, sets the host screen with hostKeys ("pause" waits), launches on the arena. </summary>
        internal static string LaunchVersus(GameRun game, int downs, string hostKeys = "")
        {
            string failed = OpenGameType(game, downs);
            if (failed != null) return failed;
            game.KeyUntil("Return", "CharacterSelectorSim0", 3);
            Thread.Sleep(1000);
            if (!game.KeyUntil("Return", "PushScreenImmediately - Host", 5)) return "no host screen";
            Thread.Sleep(1000);
            foreach (string key in hostKeys.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (key == "pause") Thread.Sleep(1500);
                else game.Keys(key);
            }
            if (!game.KeyUntil("Return", "PushScreenImmediately - LevelPreviewScreen", 3)) return "Begin Selecting Arena did not open the book";
            Thread.Sleep(2000);
            game.Keys("Return");
            Thread.Sleep(2000);
            if (!game.KeyUntil("Return", "LaunchIntoGame() - end", 5)) return "the arena did not launch";
            Thread.Sleep(3000);
            if (!game.KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen", 10)) return "the loading screen did not close";
            return null;
        }
    }
}
