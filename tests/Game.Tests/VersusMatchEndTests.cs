using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Versus matches played from the front end to their end as StartPathTests drives the game
    // (Paperbound.exe with its shipped Data/, keys by xdotool, the log read for the screens pushed).
    // Three bots join the idle keyboard player on the Playground arena; the host screen's Game Logic
    // Options make rounds short. Needs a display (xvfb-run) and xdotool.
    public class VersusMatchEndTests
    {
        // Host screen: three bots (second row, from one), back to Begin Selecting Arena.
        const string ThreeBots = "Down Down Right Right Up Up";
        // Game Logic Options: the score limit (first row) down to 1, Starting Scissors Count (third
        // row) up to Infinite.
        const string ScoreLimitOne = "Left Left Left Left Left Left Left Left Left Down Down Right Right";
        // Must Exit Through Tear To Win (eighth row) to No, so a round ends on its own rule.
        const string NoTear = " Down Down Down Down Down Left";

        // Classic Versus: a round ends at the first kill (the bots' swords and scissors kill), the
        // round complete screen shows, Next Round starts the next one, and once a fighter has won
        // two rounds the match complete screen shows; Continue brings back the front end.
        [Fact]
        public void ClassicVersusPlaysRoundsToMatchCompleteAndBackToTheFrontEnd()
        {
            PlayToMatchComplete(0, ScoreLimitOne + NoTear);
        }

        // Last Man Standing: the score limit is the fighters' lives (the tear row is hidden); with
        // one life a round ends when one fighter is left, and that last one wins the round.
        [Fact]
        public void LastManStandingWithOneLifePlaysToMatchComplete()
        {
            PlayToMatchComplete(1, ScoreLimitOne);
        }

        // Long Live The King: a round ends when a king has held the crown for the score limit's
        // time, and the king wins the round.
        [Fact]
        public void LongLiveTheKingPlaysToMatchComplete()
        {
            PlayToMatchComplete(2, ScoreLimitOne + NoTear);
        }

        static void PlayToMatchComplete(int gameType, string logicOptions)
        {
            using (GameRun game = new GameRun("-windowed").Start())
            {
                string failed = OpenGameType(game, gameType);
                if (failed == null) failed = Launch(game, ThreeBots, logicOptions, "ControlsLoadingScreen");
                // With four fighters a second round win comes by the fifth round at the latest.
                if (failed == null) failed = RoundsToMatchComplete(game, "Deathmatch", 5);
                game.Check(failed);
            }
        }

        /// <summary>
        /// Front end, Versus, then the game type that many Downs below Classic Versus; with
        /// teamKeys, that one is Team games and the keys select the game type there.
        /// </summary>
        internal static string OpenGameType(GameRun game, int downs, string teamKeys = null)
        {
            string failed = game.ToMainScreen();
            if (failed != null) return failed;
            game.Keys("Down");
            if (!game.KeyUntil("Return", "PushScreenImmediately - GameTypeSelectionScreen", 3)) return "Versus did not open";
            Thread.Sleep(1000);
            if (downs > 0) game.Keys("Down", downs);
            if (teamKeys != null)
            {
                if (!game.KeyUntil("Return", "PushScreenImmediately - TeamGameTypeSelectionScreen", 3)) return "Team games did not open";
                Thread.Sleep(1000);
                game.Keys(teamKeys);
            }
            if (!game.KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) return "the game type did not open the character selection";
            Thread.Sleep(2000);
            return null;
        }

        /// <summary>
        /// On the character selection: join and lock in; on the host screen the hostKeys, then Game
        /// Logic Options set by its keys, then the launch on the arena and its loading screen closed.
        /// </summary>
        internal static string Launch(GameRun game, string hostKeys, string logicOptions, string loadingScreen)
        {
            if (!game.KeyUntil("Return", "PushScreenImmediately - Host", 8)) return "no host screen";
            Thread.Sleep(2000);
            if (hostKeys != "") game.Keys(hostKeys);
            // Up twice from Begin Selecting Arena, past Back, to Game Logic Options.
            game.Keys("Up Up");
            if (!game.KeyUntil("Return", "PushScreenImmediately - GameLogicOptionsScreen", 3)) return "Game Logic Options did not open";
            Thread.Sleep(1000);
            game.Keys(logicOptions);
            if (!game.KeyUntil("Escape", "DoScreenPop - GameLogicOptionsScreen", 3)) return "Game Logic Options did not close";
            Thread.Sleep(1000);
            game.Keys("Down Down");
            if (!game.KeyUntil("Return", "PushScreenImmediately - LevelPreviewScreen", 3)) return "Begin Selecting Arena did not open the arena selection";
            // Versus opens the book first; Soccer launches at once.
            Thread.Sleep(2000);
            if (!game.KeyUntil("Return", "PushScreenImmediately - " + loadingScreen, 5)) return "no launch";
            if (!game.WaitFor("LaunchIntoGame() - end", 60)) return "the arena did not load";
            Thread.Sleep(3000);
            if (!game.KeyUntil("Return", "DoScreenPop - " + loadingScreen, 10)) return "the loading screen did not close";
            return null;
        }

        /// <summary>
        /// Waits for each round's complete screen (of the Deathmatch or TeamDeathmatch screens) and
        /// presses Next Round, until the match complete screen shows; its Continue must bring back
        /// the front end. Escape, pressed first on each, must not leave it.
        /// </summary>
        internal static string RoundsToMatchComplete(GameRun game, string screens, int rounds)
        {
            string roundComplete = "PushScreenImmediately - " + screens + "RoundCompleteScreen";
            string matchComplete = "PushScreenImmediately - " + screens + "MatchCompleteScreen";
            string failed = null;
            for (int round = 1; failed == null && round <= rounds && game.Count(matchComplete) == 0; round++)
            {
                game.WaitFor(() => game.Count(roundComplete) >= round || game.Count(matchComplete) > 0, 90);
                if (game.Count(matchComplete) > 0) break;
                if (game.Count(roundComplete) < round) failed = "round " + round + " did not end";
                else
                {
                    Thread.Sleep(1500);
                    // Next Round; after a second round win the match ends as the next round begins.
                    if (game.KeyUntil("Escape", "DoScreenPop - " + screens + "RoundCompleteScreen", 1)) failed = "Escape left the round complete screen";
                    else if (!game.KeyUntil("Return", "DoScreenPop - " + screens + "RoundCompleteScreen", 5)) failed = "Next Round did not start round " + (round + 1);
                    else game.WaitFor(() => game.Count(matchComplete) > 0, 5);
                }
            }
            if (failed == null && game.Count(matchComplete) == 0) failed = "the match did not end";
            else if (failed == null)
            {
                Thread.Sleep(1500);
                if (game.KeyUntil("Escape", "DoScreenPop - " + screens + "MatchCompleteScreen", 1)) failed = "Escape left the match complete screen";
                else if (!game.KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 5)) failed = "Continue did not bring back the front end";
            }
            return failed;
        }
    }
}
