/*
 * Sets up a small world with two goal trigger zones and one fighter per team, then starts a soccer
 * match and waits for the ball to spawn. It then moves the ball into team 0's goal and checks that
 * a single step gives the point to team 1. Team 0's goal covers x from -30 to -26 and team 1's
 * covers 26 to 30, both 4 units tall.
 */
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class SoccerTests
    {
        // A trigger block carrying the SoccerGoalAction of the team defending it.
        static void AddGoal(TestWorld tw, int team, float left, float right)
        {
            var block = new Arena.CollisionBlock(tw.Scene);
            block.Flags = Arena.CollisionBlock.EBlockFlags.TriggerZone;
            block.Actions = new ScriptableAction[] { new SoccerGoalAction { Team = team } };
            // The four corners trace a rectangle in the z = 0 plane from (left, 0) to (right, 4),
            // so each goal is 4 units tall and starts at the floor.
            Vector3[] verts = { new Vector3(left, 0, 0), new Vector3(right, 0, 0), new Vector3(right, 4, 0), new Vector3(left, 4, 0) };
            block.SetSourceData_Direct(verts, null, verts, true, Matrix.Identity);
            tw.Arena.AddBlock(block);
        }

        [Fact]
        public void TheBallInATeamsGoalScoresForTheOtherTeam()
        {
            var tw = new TestWorld();
            GameGlobalSettings.GameOptions.ScoreLimit = 5;
            AddGoal(tw, 0, -30, -26);
            AddGoal(tw, 1, 26, 30);
            tw.AddSpawnPoint(new Vector2(-10, 0), ESpawnPointTeam.BlueTeam, ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(10, 0), ESpawnPointTeam.RedTeam, ESpawnPointSupportedType.PlayerFighter);
            var gameType = new SoccerGameType(new GameLaunchParameters { GameType = EGameType.Soccer });
            tw.World.TheGameType = gameType;
            Fighter blue = tw.AddPlayer(0, new Vector2(-10, 0));
            Fighter red = tw.AddPlayer(1, new Vector2(10, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            tw.StepUntilSpawned();
            Projectile ball = gameType.GetTheBall();
            // Waits at most 600 steps of 1/60 s, which is 10 simulated seconds, for the ball to
            // become alive; the assert after the loop fails if it never does.
            for (int frame = 0; frame < 600 && !ball.IsAlive(); ++frame)
                tw.Step(1.0f / 60.0f);
            Assert.True(ball.IsAlive());

            // The point (-28, 2) is inside team 0's goal, since -30 < -28 < -26 and 0 < 2 < 4, so
            // the next step should fire that goal's trigger.
            ball.SetTransform(Matrix.CreateTranslation(-28, 2, 0));
            tw.Step(1.0f / 60.0f);

            // Red was added as player 1, so a ball in team 0's goal must add exactly one point for
            // red and none for blue.
            Assert.Equal(1, gameType.Rules.GetTeamScore(red));
            Assert.Equal(0, gameType.Rules.GetTeamScore(blue));
        }
    }
}
