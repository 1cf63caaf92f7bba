using GameWork;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class MatchCompletionTests
    {
        // Rounds end by the game type's rules (score limit 1: one kill, or one life); the match is
        // complete once a fighter has won two rounds, seen when the next round begins, never while
        // a round's end is on show.
        [Theory]
        [InlineData(EScoringMode.Points, false)]
        [InlineData(EScoringMode.LastManStanding, false)]
        [InlineData(EScoringMode.Points, true)]
        public void TheMatchEndsWhenAFighterHasWonTwoRounds(EScoringMode scoringMode, bool bTeams)
        {
            var tw = new TestWorld();
            GameGlobalSettings.GameOptions.ScoringMode = scoringMode;
            GameGlobalSettings.GameOptions.ScoreLimit = 1;
            GameGlobalSettings.GameOptions.MustExitThroughTearToWin = EYesNo.No;
            var launchParams = new GameLaunchParameters();
            DeathmatchGameType gameType = bTeams ? new TeamDeathmatchGameType(launchParams) : new DeathmatchGameType(launchParams);
            tw.World.TheGameType = gameType;
            tw.AddSpawnPoint(new Vector2(-5, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(5, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            Fighter killer = tw.AddPlayer(0, new Vector2(0, 0));
            Fighter victim = tw.AddPlayer(1, new Vector2(5, 0));
            gameType.BeginMatch(tw.World, null);

            for (int round = 1; round <= 2; ++round)
            {
                gameType.BeginRound(tw.World, null);
                tw.StepUntilSpawned();
                Assert.True(gameType.IsRoundActive());
                Assert.False(gameType.Rules.AreMatchCompletionConditionsMet(tw.World, tw.Time));

                var dmg = new DamageEvent();
                dmg.Source = killer;
                killer.OnKill(tw.World, victim, ref dmg);
                gameType.OnKill(tw.World, ref dmg, victim);
                tw.Step(1.0f / 60.0f);

                Assert.False(gameType.IsRoundActive());
                Assert.Equal(round, killer.Stats.CurrentMatch.WinCount);
                Assert.False(gameType.Rules.AreMatchCompletionConditionsMet(tw.World, tw.Time));
            }

            gameType.BeginRound(tw.World, null);
            Assert.True(gameType.Rules.AreMatchCompletionConditionsMet(tw.World, tw.Time));
        }
    }
}
