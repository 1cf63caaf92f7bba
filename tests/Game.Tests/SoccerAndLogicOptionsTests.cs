using System;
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
            using (GameRun game = new GameRun("-windowed").Start())
            {
                // Each step sends its keys and waits for what the game prints; the first one
                // that fails names itself.
                string failed = game.ToMainScreen();
                Func<bool, string, bool> step = delegate(bool ok, string what)
                {
                    if (!ok) failed = what;
                    return ok;
                };
                Func<int, bool> pause = delegate(int ms) { Thread.Sleep(ms); return true; };
                Func<string, int, bool> keys = delegate(string key, int count)
                {
                    game.Keys(key, count);
                    return true;
                };
                bool reached = failed == null
                    // Versus; on its screen Up twice wraps past Random Options to Team games.
                    && keys("Down", 1)
                    && step(game.KeyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 2), "Versus did not open")
                    && pause(1000) && keys("Up", 2)
                    && step(game.KeyUntil("Return", "PushScreenImmediately - TeamGameTypeSelectionScreen", 2), "Team games did not open")
                    // Tab adds Soccer below Team Versus and Capture the Quill (a second Tab adds
                    // nothing); Up from Team Versus wraps to it.
                    && pause(1000) && keys("Tab", 2) && keys("Up", 1)
                    && step(game.KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 2), "Soccer did not open the character selection")
                    // Join, lock in, go on.
                    && pause(2000)
                    && step(game.KeyUntil("Return", "PushScreenImmediately - HostSoccerGameScreen", 8), "no Soccer host screen")
                    // Up twice from Begin Selecting Arena, past Back, to Game Logic Options.
                    && pause(2000) && keys("Up", 2)
                    && step(game.KeyUntil("Return", "PushScreenImmediately - GameLogicOptionsScreen", 2), "Game Logic Options did not open")
                    // Its first row, Score Limit, down to its minimum of 1; Escape keeps it.
                    && pause(1000) && keys("Left", 12)
                    && step(game.KeyUntil("Escape", "DoScreenPop - GameLogicOptionsScreen", 3), "Game Logic Options did not close (hung?)")
                    // Back on its button: Down past Back wraps to Begin Selecting Arena.
                    && pause(1000) && keys("Down", 2)
                    && step(game.KeyUntil("Return", "PushScreenImmediately - LevelPreviewScreen", 3), "no arena selection")
                    && step(game.KeyUntil("Return", "PushScreenImmediately - ControlsLoadingScreen", 3), "the match did not launch")
                    && step(game.WaitFor("LaunchIntoGame() - end: SoccerPlayground.inv", 60), "the soccer arena did not load")
                    && step(game.KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen", 10), "the loading screen stayed");
                // The ball appears at the centre after a delay; walking to one wall and back to
                // the other carries or pushes it into a goal.
                bool goal = false;
                for (int walk = 0; reached && walk < 8 && !goal && !game.Running.HasExited; walk++)
                {
                    string key = walk % 2 == 0 ? "a" : "d";
                    game.Send("keydown", key);
                    goal = game.WaitFor("PushScreen - TeamDeathmatchRoundCompleteScreen", 6);
                    game.Send("keyup", key);
                }
                if (reached && !goal) failed = "no goal ended the round";
                game.Check(failed);
            }
        }
    }
}
