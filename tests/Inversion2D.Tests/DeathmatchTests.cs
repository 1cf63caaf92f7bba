/*
 * Exercises DeathmatchGameType rules on a TestWorld. The cases are point scoring up to a score
 * limit, the variant where reaching the limit opens an exit tear the leader must pass through, a
 * bot player beginning a round with no fighter, and the team-versus preset's score limit. Options
 * live in the static GameGlobalSettings.GameOptions, so each test sets the ones it needs before
 * building the game type.
 */
using GameWork;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class DeathmatchTests
    {
        [Fact]
        public void KillsScoreAndEndTheRoundWithTheKillerAsWinner()
        {
            var tw = new TestWorld();
            GameGlobalSettings.GameOptions.ScoringMode = EScoringMode.Points;
            GameGlobalSettings.GameOptions.ScoreLimit = 2;
            GameGlobalSettings.GameOptions.MustExitThroughTearToWin = EYesNo.No;
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            Fighter killer = tw.AddPlayer(0, new Vector2(0, 0));
            Fighter victim = tw.AddPlayer(1, new Vector2(5, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            // One update after BeginRound, before any kill is scored.
            gameType.Update(tw.World, null, 0.0, 1.0f / 60.0f);

            var dmg = new DamageEvent();
            dmg.Source = killer;
            // The kill is reported to both the fighter and the game type; with a limit of 2, one
            // kill leaves the score at 1 and the round open.
            killer.OnKill(tw.World, victim, ref dmg);
            gameType.OnKill(tw.World, ref dmg, victim);
            Assert.Equal(1, gameType.Rules.GetIndividualScore(killer));
            Assert.False(gameType.Rules.AreRoundCompletionConditionsMet(tw.World, 1.0));

            killer.OnKill(tw.World, victim, ref dmg);
            gameType.OnKill(tw.World, ref dmg, victim);
            // A second kill reaches the limit of 2, closing the round with the killer as the
            // single winner.
            Assert.True(gameType.Rules.AreRoundCompletionConditionsMet(tw.World, 2.0));
            DynamicArray<Fighter> winners = gameType.Rules.GetWinners(tw.World);
            Assert.Single(winners);
            Assert.Same(killer, winners[0]);
        }
    
        [Fact]
        public void WhenTheTearMustBeUsedTheLeaderWinsOnlyByExitingThroughIt()
        {
            var tw = new TestWorld();
            GameGlobalSettings.GameOptions.ScoringMode = EScoringMode.Points;
            // With a limit of 1 the first kill reaches it, but because the tear is required, that
            // kill must not end the round.
            GameGlobalSettings.GameOptions.ScoreLimit = 1;
            GameGlobalSettings.GameOptions.MustExitThroughTearToWin = EYesNo.Yes;
            tw.AddSpawnPoint(new Vector2(-5, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            var exitPoint = new ExitPoint(Matrix.CreateTranslation(10, 0, 0));
            exitPoint.LoadDependencies(); // as after loading it with an arena
            tw.Arena.AddExitPoint(exitPoint);
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            Fighter killer = tw.AddPlayer(0, new Vector2(-5, 0));
            Fighter victim = tw.AddPlayer(1, new Vector2(-5, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            tw.StepUntilSpawned();
            var exitCondition = gameType.Rules.FindCondition<ExitPortalCondition>();
            Assert.NotNull(exitCondition);
            Assert.NotNull(gameType.Rules.FindCondition<KillCountCondition>());

            var dmg = new DamageEvent();
            killer.OnKill(tw.World, victim, ref dmg);
            // One 1/60 s step lets the rules react to the kill.
            tw.Step(1.0f / 60.0f);
            // The kill limit opens the tear instead of ending the round.
            Assert.True(exitPoint.IsFunctionalityEnabled());
            Assert.False(gameType.Rules.AreRoundCompletionConditionsMet(tw.World, tw.Time));
            // Only the leader may use the tear; the victim, with no kills, is refused.
            Assert.False(exitCondition.CanUseExitPoint(exitPoint, victim));

            // What ExitPoint.UpdateExitPoint reports when the leader reaches the tear's inner volume.
            exitCondition.OnTouchingExitPointInnerVolume(exitPoint, killer, tw.World);
            // Reaching the inner volume completes the round, and the killer is the only winner.
            Assert.True(gameType.Rules.AreRoundCompletionConditionsMet(tw.World, tw.Time));
            Assert.Same(killer, Assert.Single(gameType.Rules.GetWinners(tw.World)));
        }

        [Fact]
        public void ARoundBeginsForABotPlayerWithNoFighterYet()
        {
            var tw = new TestWorld();
            // A bot player with an enabled AICharacter and no fighter spawned.
            var bot = new Player(null, null, 0, tw.CharDef) { AIChar = new AICharacter() };
            bot.AIChar.Enable();

            bot.BeginRound(tw.World);
            // BeginRound must return without creating a fighter for the bot.
            Assert.Null(bot.Fighter);
        }

        [Fact]
        public void TheTeamVersusPresetKeepsItsScoreLimit()
        {
            var launchParams = new GameLaunchParameters();
            launchParams.SetDefaultTeamDeathmatchValues();

            // SetDefaultTeamDeathmatchValues is expected to leave ScoreLimit at 15.
            Assert.Equal(15, launchParams.GameOptions.ScoreLimit);
        }
    }
}
