/*
 * Plays each listed game type and scoring mode with a score limit of 1, over two scored rounds
 * between a blue and a red fighter. BeginMatch runs once. Each round then goes through BeginRound,
 * spawning, one score (a flag capture or a kill), and stepping until the round is no longer
 * active. The round's win is then checked on the winner's stats. A third BeginRound is where match
 * completion must finally read true.
 */
using GameWork;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class MatchCompletionTests
    {
        // Rounds end by the game type's rules (score limit 1: one kill, one life, a point of time
        // as king, one capture); the match is complete once a fighter has won two rounds, seen
        // when the next round begins, never while a round's end is on show.
        [Theory]
        [InlineData(EGameType.Deathmatch, EScoringMode.Points)]
        [InlineData(EGameType.Deathmatch, EScoringMode.LastManStanding)]
        [InlineData(EGameType.Deathmatch, EScoringMode.Kingliness)]
        [InlineData(EGameType.TeamDeathmatch, EScoringMode.Points)]
        [InlineData(EGameType.CaptureTheFlag, EScoringMode.Points)]
        public void TheMatchEndsWhenAFighterHasWonTwoRounds(EGameType type, EScoringMode scoringMode)
        {
            var tw = new TestWorld();
            // TestWorld's constructor replaces GameGlobalSettings.GameOptions, so these settings
            // must be written after the TestWorld is made.
            GameGlobalSettings.GameOptions.ScoringMode = scoringMode;
            GameGlobalSettings.GameOptions.ScoreLimit = 1;
            GameGlobalSettings.GameOptions.MustExitThroughTearToWin = EYesNo.No;
            var launchParams = new GameLaunchParameters { GameType = type };
            // All three game types are held as DeathmatchGameType, so the rest of the test drives
            // them through one interface.
            DeathmatchGameType gameType = type == EGameType.CaptureTheFlag ? new CaptureTheFlagGameType(launchParams)
                : type == EGameType.TeamDeathmatch ? new TeamDeathmatchGameType(launchParams) : new DeathmatchGameType(launchParams);
            tw.World.TheGameType = gameType;
            // Both spawn points take flags as well as fighters, so in capture the flag each team's
            // flag also has a home.
            tw.AddSpawnPoint(new Vector2(-5, 0), ESpawnPointTeam.BlueTeam, ESpawnPointSupportedType.Flag | ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(5, 0), ESpawnPointTeam.RedTeam, ESpawnPointSupportedType.Flag | ESpawnPointSupportedType.PlayerFighter);
            Fighter winner = tw.AddPlayer((int)EFighterTeam.Blue, new Vector2(-5, 0));
            Fighter loser = tw.AddPlayer((int)EFighterTeam.Red, new Vector2(5, 0));
            gameType.BeginMatch(tw.World, null);

            for (int round = 1; round <= 2; ++round)
            {
                gameType.BeginRound(tw.World, null);
                tw.StepUntilSpawned();
                Assert.True(gameType.IsRoundActive());
                // This is checked before any score, so a fresh round never already reports the
                // match as complete.
                Assert.False(gameType.Rules.AreMatchCompletionConditionsMet(tw.World, tw.Time));

                if (type == EGameType.CaptureTheFlag)
                {
                    // The winner takes the red flag, then touches its own flag at home.
                    CapturableFlag redFlag = ((CaptureTheFlagGameType)gameType).GetFlag((int)EFighterTeam.Red);
                    CapturableFlag blueFlag = ((CaptureTheFlagGameType)gameType).GetFlag((int)EFighterTeam.Blue);
                    // OnTouch is called directly instead of moving the fighter, and the red flag
                    // is touched before the blue one so the winner is carrying it when it reaches
                    // home.
                    redFlag.GetComponent<TouchComponent>().OnTouch(redFlag, winner, tw.World);
                    blueFlag.GetComponent<TouchComponent>().OnTouch(blueFlag, winner, tw.World);
                }
                else
                {
                    var dmg = new DamageEvent();
                    dmg.Source = winner;
                    // The kill is reported to the winning fighter and to the game type, both with
                    // the same DamageEvent whose source is the winner.
                    winner.OnKill(tw.World, loser, ref dmg);
                    gameType.OnKill(tw.World, ref dmg, loser);
                }
                // The king scores with time: at most 10 s.
                for (int frame = 0; frame < 600 && gameType.IsRoundActive(); ++frame) tw.Step(1.0f / 60.0f);

                Assert.False(gameType.IsRoundActive());
                // The winner's win count equals the round number: 1 after the first round and 2
                // after the second.
                Assert.Equal(round, winner.Stats.CurrentMatch.WinCount);
                Assert.False(gameType.Rules.AreMatchCompletionConditionsMet(tw.World, tw.Time));
            }

            // This is the third round; after two round wins the completion check must now read
            // true.
            gameType.BeginRound(tw.World, null);
            Assert.True(gameType.Rules.AreMatchCompletionConditionsMet(tw.World, tw.Time));
        }
    }
}
