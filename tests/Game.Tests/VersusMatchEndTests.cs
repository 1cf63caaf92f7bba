using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Versus matches played from the front end to their end, as VersusMatchTests drives the game
    // (Paperbound.exe with its shipped Data/, keys by xdotool, the log read for the screens pushed).
    // Three bots join the idle keyboard player on the Playground arena; the host screen's Game Logic
    // Options make rounds short. Needs a display (xvfb-run) and xdotool.
    public class VersusMatchEndTests
    {
        // Host screen: three bots (second row, from one), back to Begin Selecting Arena; Up twice,
        // past Back, to Game Logic Options: the score limit (first row) down to 1, Starting
        // Scissors Count (third row) up to Infinite, then Escape and Down twice to Begin Selecting Arena.
        const string ToLogicOptions = "Down Down Right Right Up Up Up Up Return pause Left Left Left Left Left Left Left Left Left Down Down Right Right";
        const string BackToArena = " Escape pause Down Down";
        // Must Exit Through Tear To Win (eighth row) to No, so a round ends on its own rule.
        const string NoTear = " Down Down Down Down Down Left";

        // Classic Versus: a round ends at the first kill (the bots' swords and scissors kill), the
        // round complete screen shows, Next Round starts the next one, and once a fighter has won
        // two rounds the match complete screen shows; Continue brings back the front end.
        [Fact]
        public void ClassicVersusPlaysRoundsToMatchCompleteAndBackToTheFrontEnd()
        {
            PlayToMatchComplete(0, ToLogicOptions + NoTear + BackToArena);
        }

        // Last Man Standing: the score limit is the fighters' lives (the tear row is hidden); with
        // one life a round ends when one fighter is left, and that last one wins the round.
        [Fact]
        public void LastManStandingWithOneLifePlaysToMatchComplete()
        {
            PlayToMatchComplete(1, ToLogicOptions + BackToArena);
        }

        // Long Live The King: a round ends when a king has held the crown for the score limit's
        // time, and the king wins the round.
        [Fact]
        public void LongLiveTheKingPlaysToMatchComplete()
        {
            PlayToMatchComplete(2, ToLogicOptions + NoTear + BackToArena);
        }

        static void PlayToMatchComplete(int gameType, string hostKeys)
        {
            using (GameRun game = new GameRun("-windowed").Start())
            {
                string failed = VersusMatchTests.LaunchVersus(game, gameType, hostKeys);
                System.Func<string, int> count = line => game.Log.Split(new[] { line }, System.StringSplitOptions.None).Length - 1;
                const string roundComplete = "PushScreenImmediately - DeathmatchRoundCompleteScreen";
                const string matchComplete = "PushScreenImmediately - DeathmatchMatchCompleteScreen";
                // With four fighters a second round win comes by the fifth round at the latest.
                for (int round = 1; failed == null && round <= 5 && count(matchComplete) == 0; round++)
                {
                    for (int i = 0; i < 900 && count(roundComplete) < round && count(matchComplete) == 0; i++) Thread.Sleep(100);
                    if (count(matchComplete) > 0) break;
                    if (count(roundComplete) < round) failed = "round " + round + " did not end";
                    else
                    {
                        Thread.Sleep(1500);
                        // Next Round; after a fighter's second round win the match ends as the next round begins.
                        if (!game.KeyUntil("Return", "DoScreenPop - DeathmatchRoundCompleteScreen", 5)) failed = "Next Round did not start round " + (round + 1);
                        else game.WaitFor(matchComplete, 5);
                    }
                }
                if (failed == null && count(matchComplete) == 0) failed = "the match did not end";
                else if (failed == null)
                {
                    Thread.Sleep(1500);
                    if (!game.KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 5)) failed = "Continue did not bring back the front end";
                }
                game.Check(failed);
            }
        }
    }
}
