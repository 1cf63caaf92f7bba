/*
 * Tests pickups in a TestWorld. Ink bomb and goalie glove pickups touched by a fighter add ammo
 * and a powerup to its inventory. A pickup built without a template is activated and deactivated.
 * Translating a pickup changes only its position. The universal gravity powerup turns another
 * fighter's gravity to its owner's. Most tests spawn their pickups through a Deathmatch game
 * type's PickupSpawnSys.
 */
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class PickupTests
    {
        [Fact]
        public void TouchingPickupsPutsAmmoAndPowerupsInTheFightersInventory()
        {
            var tw = new TestWorld();
            tw.AddSpawnPoint(new Vector2(0, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            Fighter fighter = tw.AddPlayer(0, new Vector2(0, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            tw.StepUntilSpawned();
            // The count is read before the touch, so the check below works whatever ammo the
            // fighter spawned with.
            int inkBombs = fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade];

            Pickup inkBomb = gameType.PickupSpawnSys.SpawnPickupWithoutEffects(tw.World, PickupSpawnDirector.EPickupType.InkBomb, Matrix.CreateTranslation(2, 0, 0));
            // OnTouch is called directly, so the pickup's position relative to the fighter does
            // not matter.
            inkBomb.OnTouch(fighter, tw.World);
            // The expected count is the earlier count plus the template's AmmoCount; for example,
            // 1 held plus a template count of 3 gives 4.
            Assert.Equal(inkBombs + ((AmmoPickupTemplate)inkBomb.Template).AmmoCount, fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade]);
            // Either state is accepted: still pending deactivation or already inactive.
            Assert.True(inkBomb.IsPendingDeactivation() || !inkBomb.IsActive());

            Pickup glove = gameType.PickupSpawnSys.SpawnPickupWithoutEffects(tw.World, PickupSpawnDirector.EPickupType.GoalieGlove, Matrix.CreateTranslation(-2, 0, 0));
            glove.OnTouch(fighter, tw.World);
            Assert.NotNull(fighter.Inventory.GetPowerup<GoaliePowerup>());
        }

        [Fact]
        public void APickupPlacedWithoutATemplateActivatesAndDeactivates()
        {
            var tw = new TestWorld();
            var sprite = new GameWork.Graphics.SimpleSpriteAnimationTemplate();
            var guid = System.Guid.NewGuid();
            // The final null means no template.
            var pickup = new Pickup(new Vector2(2, 0), 0.0f, ref sprite, ref guid, null);

            tw.Arena.AddPickup(pickup, tw.World);
            Assert.True(pickup.IsFullyActive());
            // Deactivate leaves the pickup pending, not yet inactive.
            pickup.Deactivate(tw.World);
            Assert.True(pickup.IsPendingDeactivation());
        }

        [Fact]
        public void TranslatingAPickupOnlyMovesIt()
        {
            var tw = new TestWorld();
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            // Only BeginMatch is needed here; no spawn points, players or round are used.
            gameType.BeginMatch(tw.World, null);
            Pickup pickup = gameType.PickupSpawnSys.SpawnPickupWithoutEffects(tw.World, PickupSpawnDirector.EPickupType.InkBomb, Matrix.CreateTranslation(2, 0, 0));

            // Translate adds to the position: (2, 0, 0) + (1, 3, 0) = (3, 3, 0).
            pickup.Translate(new Vector3(1, 3, 0));

            // The whole matrix is compared, so any change to rotation or scale would fail this.
            Assert.Equal(Matrix.CreateTranslation(3, 3, 0), pickup.TransformMatrix);
        }

        [Fact]
        public void UniversalGravityTurnsTheOtherFightersToTheOwnersGravity()
        {
            var tw = new TestWorld();
            tw.AddSpawnPoint(new Vector2(-5, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(5, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            Fighter owner = tw.AddPlayer(0, new Vector2(-5, 0));
            Fighter other = tw.AddPlayer(1, new Vector2(5, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            tw.StepUntilSpawned();
            // The player controllers' cameras, as the game sets them up.
            ((PlayerFighterController)owner.Controller).InitCamera(null, new Camera.CameraStyle());
            ((PlayerFighterController)other.Controller).InitCamera(null, new Camera.CameraStyle());
            // Before the powerup, the other fighter's gravity points straight down.
            Assert.Equal(new Vector2(0, -1), other.GravityDirection);

            // The owner falls to the left wall; the other fighter's gravity is a quarter turn from it.
            owner.GravityDirection = new Vector2(-1, 0);
            // bAutoActivate lets the powerup take effect on its first update without being
            // triggered; it lasts 10 s.
            var powerup = new UniversalGravityPowerup { bAutoActivate = true, Duration = 10.0f };
            powerup.AddTo(owner, tw.World);
            powerup.Update(tw.World, 1.0f / 60.0f);
            // After one 1/60 s update, the other fighter's gravity must be within 0.01 of the
            // owner's (-1, 0).
            Assert.InRange(Vector2.Distance(new Vector2(-1, 0), other.GravityDirection), 0.0f, 0.01f);
        }
    }
}
