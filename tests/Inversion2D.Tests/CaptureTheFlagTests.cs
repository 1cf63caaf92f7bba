/*
 * Tests two capture-the-flag rules. A fighter carrying the enemy flag scores one team point when
 * it touches its own flag at home. A fighter may spawn only at a spawn point of its own team.
 * Spawn points that support both flags and fighters give each team a home, blue at x = -20 and red
 * at x = 20.
 */
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class CaptureTheFlagTests
    {
        [Fact]
        public void CarryingTheEnemyFlagToTheHomeFlagScoresForTheTeam()
        {
            var tw = new TestWorld();
            // With a limit of 3, a single capture must not finish the round.
            GameGlobalSettings.GameOptions.ScoreLimit = 3;
            tw.AddSpawnPoint(new Vector2(-20, 0), ESpawnPointTeam.BlueTeam, ESpawnPointSupportedType.Flag | ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(20, 0), ESpawnPointTeam.RedTeam, ESpawnPointSupportedType.Flag | ESpawnPointSupportedType.PlayerFighter);
            var gameType = new CaptureTheFlagGameType(new GameLaunchParameters { GameType = EGameType.CaptureTheFlag });
            tw.World.TheGameType = gameType;
            Fighter blue = tw.AddPlayer((int)EFighterTeam.Blue, new Vector2(-20, 0));
            tw.AddPlayer((int)EFighterTeam.Red, new Vector2(20, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            tw.StepUntilSpawned();

            CapturableFlag redFlag = gameType.GetFlag((int)EFighterTeam.Red);
            CapturableFlag blueFlag = gameType.GetFlag((int)EFighterTeam.Blue);
            // After spawning, the red flag is active and the blue flag is at home, which is the
            // starting state a capture needs.
            Assert.True(redFlag.IsActive());
            Assert.True(blueFlag.bHome);

            // Blue takes the red flag, then touches its own flag at home.
            redFlag.GetComponent<TouchComponent>().OnTouch(redFlag, blue, tw.World);
            Assert.Same(blue, redFlag.AttachedTo);
            blueFlag.GetComponent<TouchComponent>().OnTouch(blueFlag, blue, tw.World);

            // The capture detaches the red flag from its carrier and adds one point to blue's team
            // score.
            Assert.Null(redFlag.AttachedTo);
            Assert.Equal(1, gameType.Rules.GetTeamScore(blue));
            // One point of three, so the round goes on.
            Assert.False(gameType.Rules.AreRoundCompletionConditionsMet(tw.World, 2.0));
        }

        [Fact]
        public void AFighterIsRefusedTheOtherTeamsSpawnPoint()
        {
            var tw = new TestWorld();
            SpawnPoint bluePoint = tw.AddSpawnPoint(new Vector2(-20, 0), ESpawnPointTeam.BlueTeam, ESpawnPointSupportedType.PlayerFighter);
            SpawnPoint redPoint = tw.AddSpawnPoint(new Vector2(20, 0), ESpawnPointTeam.RedTeam, ESpawnPointSupportedType.PlayerFighter);
            // No match or round is begun here; RequestSpawn is checked straight after the fighter
            // is added.
            tw.World.TheGameType = new CaptureTheFlagGameType(new GameLaunchParameters { GameType = EGameType.CaptureTheFlag });
            Fighter blue = tw.AddPlayer((int)EFighterTeam.Blue, new Vector2(-20, 0));

            Assert.True(tw.World.RequestSpawn(blue, bluePoint));
            // The same blue fighter is accepted at the BlueTeam point but refused at the RedTeam
            // one.
            Assert.False(tw.World.RequestSpawn(blue, redPoint));
        }
    }
}
