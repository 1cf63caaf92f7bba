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
            int inkBombs = fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade];

            Pickup inkBomb = gameType.PickupSpawnSys.SpawnPickupWithoutEffects(tw.World, PickupSpawnDirector.EPickupType.InkBomb, Matrix.CreateTranslation(2, 0, 0));
            inkBomb.OnTouch(fighter, tw.World);
            Assert.Equal(inkBombs + ((AmmoPickupTemplate)inkBomb.Template).AmmoCount, fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade]);
            Assert.True(inkBomb.IsPendingDeactivation() || !inkBomb.IsActive());

            Pickup glove = gameType.PickupSpawnSys.SpawnPickupWithoutEffects(tw.World, PickupSpawnDirector.EPickupType.GoalieGlove, Matrix.CreateTranslation(-2, 0, 0));
            glove.OnTouch(fighter, tw.World);
            Assert.NotNull(fighter.Inventory.GetPowerup<GoaliePowerup>());
        }
    }
}
