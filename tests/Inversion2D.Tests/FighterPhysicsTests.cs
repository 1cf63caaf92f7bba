/*
 * Checks fighter movement and collision queries against solid quads that AddBox builds and adds to
 * a TestWorld's arena. The first test spawns a fighter above a floor and steps 60 Hz frames until
 * it is no longer airborne. It then inverts the fighter's gravity and checks that it settles
 * against the ceiling. The second test checks an overlap query against the single floor block.
 */
using GameWork;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class FighterPhysicsTests
    {
        // A solid box block, built the way UICreditsScreen builds its platforms.
        static void AddBox(TestWorld tw, float left, float bottom, float right, float top)
        {
            var block = new Arena.CollisionBlock(tw.Scene);
            block.Flags = Arena.CollisionBlock.EBlockFlags.Collision;
            // The corners run bottom-left, bottom-right, top-right, top-left, and the same array
            // is passed as both vertex arguments.
            Vector3[] verts = { new Vector3(left, bottom, 0), new Vector3(right, bottom, 0), new Vector3(right, top, 0), new Vector3(left, top, 0) };
            block.SetSourceData_Direct(verts, null, verts, true, Matrix.Identity);
            tw.Arena.AddBlock(block);
        }

        [Fact]
        public void AFighterFallsLandsOnTheFloorAndInvertsOntoTheCeiling()
        {
            var tw = new TestWorld();
            AddBox(tw, -20, -2, 20, 0);   // floor
            AddBox(tw, -20, 6, 20, 8);    // ceiling, within MaxInversionDistance of a standing fighter
            // The spawn point is 3 units above the floor's top at y = 0, so the fighter starts in
            // the air and has to fall.
            tw.AddSpawnPoint(new Vector2(0, 3), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            Fighter fighter = tw.AddPlayer(0, new Vector2(0, 3));
            // BeginMatch must come before BeginRound, and the fighter only spawns while frames are
            // stepped after the round begins.
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            tw.StepUntilSpawned();
            float startY = fighter.Location.Y;

            // This allows at most 180 frames, 3 s at 60 Hz, and stops on the first frame the
            // ground state leaves Airbourne.
            for (int frame = 0; frame < 180 && fighter.GroundState == Fighter.EGroundInteractionState.Airbourne; ++frame)
                tw.Step(1.0f / 60.0f);
            Assert.NotEqual(Fighter.EGroundInteractionState.Airbourne, fighter.GroundState);
            Assert.True(fighter.Location.Y < startY);
            // The floor's top is y = 0, so the fighter must have stopped on it, give or take a
            // small tolerance.
            Assert.InRange(fighter.Location.Y, -0.1f, 0.5f);

            Vector2 gravityBefore = fighter.GravityDirection;
            fighter.InvertGravity(tw.World.CollisionWorld);
            Assert.Equal(-gravityBefore, fighter.GravityDirection);
            // This runs a fixed 240 frames (4 s) rather than stopping on landing, because right
            // after the inversion the fighter is still grounded on the floor.
            for (int frame = 0; frame < 240; ++frame)
                tw.Step(1.0f / 60.0f);
            Assert.NotEqual(Fighter.EGroundInteractionState.Airbourne, fighter.GroundState);
            // The ceiling's underside is y = 6, so a Y just below it means the fighter now stands
            // against the ceiling.
            Assert.InRange(fighter.Location.Y, 5.5f, 6.1f);
        }

        [Fact]
        public void AnOverlapWithOneResultPerObjectReportsTheArenaBlock()
        {
            var tw = new TestWorld();
            AddBox(tw, -20, -2, 20, 0);
            // A small box sunk into the floor, queried as the mesh.
            var probe = new Arena.CollisionBlock(tw.Scene);
            // The probe spans -1..1 on both axes, so its lower half overlaps the floor, whose top
            // is y = 0.
            Vector3[] verts = { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
            probe.SetSourceData_Direct(verts, null, verts, true, Matrix.Identity);
            var query = new Physics.MeshCollisionQuery(probe.CollisionMesh, Vector3.Zero, 1.0f, Physics.CollisionQueryFlags.Arena | Physics.CollisionQueryFlags.AllLayers, null);
            var overlaps = new DynamicArray<Physics.ObjectCollisionInfo>();

            Assert.True(tw.World.CollisionWorld.OverlapCheck(query, true, overlaps));
            // Only the floor was added to the arena, so it is Blocks[0]; the probe was never added
            // and cannot be reported.
            Assert.Same(tw.Arena.Blocks[0], overlaps[0].Object);
        }
    }
}
