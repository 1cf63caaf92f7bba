using System.IO;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    // Team matches played from the front end as VersusMatchEndTests drives them. One keyboard
    // player; bots fill the other slots. On the host screen Game Logic Options sets the score limit
    // (its first row) to 1. Needs a display (xvfb-run) and xdotool.
    public class TeamMatchEndTests
    {
        const string ScoreLimitOne = "Left Left Left Left Left Left Left Left Left Left Left Left Left Left Left";

        // Capture The Quill with three bots: the bots take the enemy flag and bring it to their
        // own, and with the score limit at 1 one capture ends the round; Next Round starts the
        // next one, a team's second round win shows the match complete screen, and its Continue
        // brings back the front end.
        [Fact]
        public void CaptureTheQuillWithBotsPlaysToMatchCompleteAndBackToTheFrontEnd()
        {
            using (GameRun game = new GameRun("-windowed -keyboardPlayerOne").Start())
            {
                string failed = VersusMatchEndTests.OpenGameType(game, 4);
                if (failed == null) failed = VersusMatchEndTests.Launch(game, "", ScoreLimitOne, "CTFLoadingScreen");
                // Each round can go to the team without a round win before.
                if (failed == null) failed = VersusMatchEndTests.RoundsToMatchComplete(game, "TeamDeathmatch", 3);
                game.Check(failed);
            }
        }

        // Team Versus started with -keyboardPlayerOne: the keyboard player joins in the first slot
        // and locks in a Blue or Red character (the team predicate finds one, no endless loop), the
        // host screen fills the other three slots with bots of both teams (the lobby asks
        // IsAICharacter before any simulation exists); with the score limit at 1 a team's kill ends
        // the round (its fighter leaving through the tear), the team round complete screen shows
        // and Next Round starts the next round.
        [Fact]
        public void TeamVersusWithBotsEndsARoundAndStartsTheNext()
        {
            using (GameRun game = new GameRun("-windowed -keyboardPlayerOne").Start())
            {
                string failed = VersusMatchEndTests.OpenGameType(game, 3);
                if (failed == null) failed = VersusMatchEndTests.Launch(game, "", ScoreLimitOne, "ControlsLoadingScreen");
                if (failed == null && !game.WaitFor("PushScreenImmediately - TeamDeathmatchRoundCompleteScreen", 120)) failed = "the round did not end";
                else if (failed == null && !game.KeyUntil("Return", "DoScreenPop - TeamDeathmatchRoundCompleteScreen", 5)) failed = "Next Round did not close the round complete screen";
                Thread.Sleep(3000);
                game.Check(failed);
                Assert.False(game.Running.HasExited, "the game ended:\n" + game.Tail());
            }
        }

        // Team Last Man Standing (the score limit is each fighter's lives) and Team Long Live The
        // King (the king's time scores for the king's team), the buttons below Capture The Quill on
        // Team games, with bots on both teams: with the score limit at 1 rounds end, a second round
        // win shows the match complete screen (in Long Live The King the fighter that leaves through
        // the tear wins the round alone: it can take five rounds), its Continue brings back the front end, and
        // the round's replay names the mode launched.
        [Theory]
        [InlineData("Down Down", "LastManStanding")]
        [InlineData("Down Down Down", "Kingliness")]
        public void TeamModeWithBotsPlaysToMatchCompleteAndBackToTheFrontEnd(string button, string scoringMode)
        {
            using (GameRun game = new GameRun("-windowed -keyboardPlayerOne").Start())
            {
                string failed = VersusMatchEndTests.OpenGameType(game, 5, button);
                if (failed == null) failed = VersusMatchEndTests.Launch(game, "", ScoreLimitOne, "ControlsLoadingScreen");
                if (failed == null) failed = VersusMatchEndTests.RoundsToMatchComplete(game, "TeamDeathmatch", 5);
                game.Check(failed);
                string replay = File.ReadAllText(Directory.GetFiles(Path.Combine(game.Home, "Paperbound", "GameRecords"), "*.rpl")[0]);
                Assert.Contains("<GameType>TeamDeathmatch</GameType>", replay);
                Assert.Contains(scoringMode, replay);
            }
        }

        // Soccer (Team games, Tab) has no bots: the keyboard fighter walks the ball into a goal,
        // which with the score limit at 1 ends the round (Game Logic Options opens: it hung on the
        // int.MaxValue row); after Next Round the ball is back in play for the next round, and the
        // second round won shows the match complete screen.
        [Fact]
        public void SoccerGoalsWinTwoRoundsToMatchComplete()
        {
            using (GameRun game = new GameRun("-windowed").Start())
            {
                // Tab adds Soccer (a second Tab adds nothing), Up from Team Versus wraps to it.
                string failed = VersusMatchEndTests.OpenGameType(game, 5, "Tab Tab Up");
                if (failed == null) failed = VersusMatchEndTests.Launch(game, "", ScoreLimitOne, "ControlsLoadingScreen");
                const string roundComplete = "PushScreenImmediately - TeamDeathmatchRoundCompleteScreen";
                const string matchComplete = "PushScreenImmediately - TeamDeathmatchMatchCompleteScreen";
                // A goal in the fighter's own net wins the round for the empty team.
                for (int round = 1; failed == null && round <= 4 && game.Count(matchComplete) == 0; round++)
                {
                    // Walking to one wall and back to the other carries or pushes the ball into a goal.
                    for (int walk = 0; walk < 8 && game.Count(roundComplete) < round; walk++)
                    {
                        string key = walk % 2 == 0 ? "a" : "d";
                        game.Send("keydown", key);
                        game.WaitFor(() => game.Count(roundComplete) >= round, 6);
                        game.Send("keyup", key);
                    }
                    if (game.Count(roundComplete) < round) failed = "no goal ended round " + round;
                    else if (!game.KeyUntil("Return", "DoScreenPop - TeamDeathmatchRoundCompleteScreen", 5)) failed = "Next Round did not close the round complete screen";
                    else game.WaitFor(() => game.Count(matchComplete) > 0, 5);
                }
                if (failed == null && game.Count(matchComplete) == 0) failed = "the match did not end";
                game.Check(failed);
            }
        }
    }
}
