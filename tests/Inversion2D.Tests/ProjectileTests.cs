/*
 * Spawns a projectile with no owner that moves along +X. The test has a fighter reflect it, then
 * checks that the fighter becomes its owner and that its velocity is reversed.
 */
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class ProjectileTests
    {
        [Fact]
        public void AProjectileWithNoOwnerReflectedByAFighterGoesBackTheWayItCame()
        {
            var tw = new TestWorld();
            GameWork.Input.RumbleManager.Init(); // as the game does at start-up
            tw.World.TheGameType = new DeathmatchGameType(new GameLaunchParameters());
            Fighter reflector = tw.AddPlayer(0, new Vector2(5, 0));
            var template = new ProjectileTemplate { Name = "Test" };
            template.CollisionMesh = Pickup.AllocateCollisionMesh(new Vector2(0.5f));
            Projectile projectile = tw.World.GetAvailableProjectile();
            // The final null leaves the projectile without an owner.
            projectile.Spawn(ref template, Matrix.Identity, new Vector3(10, 0, 0), new Vector3(0, -1, 0), tw.World, null);

            projectile.ReflectAttack(tw.World, reflector);

            Assert.Same(reflector, projectile.Owner);
            // The velocity (10, 0, 0) becomes (-10, 0, 0): the same speed in the opposite
            // direction.
            Assert.Equal(new Vector3(-10, 0, 0), projectile.Velocity);
        }
    }
}
