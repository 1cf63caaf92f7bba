/*
 * Checks that enabling the Bombs Away mutator writes its options into the current launch
 * parameters, and that disabling it copies the affected options back from the defaults object.
 */
using GameWork;
using Inversion2D.GameLaunching;
using Xunit;

namespace Inversion2D.Tests
{
    public class MutatorTests
    {
        [Fact]
        public void EnablingAMutatorWritesItsOptionsAndDisablingRestoresTheDefaults()
        {
            // The TestWorld instance itself is not kept.
            new TestWorld(); // static game set-up, which includes Mutators.StaticInit
            var defaults = new GameLaunchParameters();
            var current = new GameLaunchParameters();

            // The flag chooses enable (true) or disable (false); defaults supplies the values
            // restored on disable.
            Mutators.ApplyMutator(Mutators.BombsAwayMutator, true, current, defaults);
            Assert.Equal(EScoringMode.LastManStanding, current.GameOptions.ScoringMode);
            Assert.Equal(EWeaponAmmoCount.Infinite, current.GameOptions.StartingGrenadeCount);
            Assert.Equal(EYesNo.No, current.GameOptions.AllowMeleeWeapons);

            Mutators.ApplyMutator(Mutators.BombsAwayMutator, false, current, defaults);
            Assert.Equal(defaults.GameOptions.ScoringMode, current.GameOptions.ScoringMode);
            Assert.Equal(defaults.GameOptions.StartingGrenadeCount, current.GameOptions.StartingGrenadeCount);
        }
    }
}
