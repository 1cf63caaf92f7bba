/*
 * Covers two rules. An awarded achievement is tracked per player index and per achievement for the
 * current session. When a played rule set is compared against the defaults, a cap on scissors
 * counts as equal or harder, but infinite starting scissors does not.
 */
using Inversion2D.GameLaunching;
using Xunit;

namespace Inversion2D.Tests
{
    public class AchievementTests
    {
        [Fact]
        public void AnAchievementIsAwardedOncePerPlayerAndSession()
        {
            // StaticInit with the name table sets up tracking before any award or query is made.
            AchievementManager.StaticInit(Achievements.AchievementNames);
            int flagbearer = (int)Achievements.EAchievement.Flagbearer;
            Assert.False(AchievementManager.WasAchievementAwardedThisSession(1, flagbearer));

            AchievementManager.AwardAchievement(1, flagbearer);

            Assert.True(AchievementManager.WasAchievementAwardedThisSession(1, flagbearer));
            // Player 0 and a different achievement both stay unawarded, so an award is recorded
            // against both the player and the achievement.
            Assert.False(AchievementManager.WasAchievementAwardedThisSession(0, flagbearer));
            Assert.False(AchievementManager.WasAchievementAwardedThisSession(1, (int)Achievements.EAchievement.NineLives));
        }

        [Fact]
        public void InfiniteScissorsAreNotCountedAsDefaultOrMoreChallenging()
        {
            var defaults = new GameLaunchParameters();
            defaults.SetDefaultDeathmatchValues();
            var played = new GameLaunchParameters();
            played.SetDefaultDeathmatchValues();

            // Both objects start from the same deathmatch defaults, so the only differences are
            // the ones set here.
            played.GameOptions.MaxScissorsCount = EWeaponAmmoCount.Three;
            Assert.True(defaults.AreOtherRulesEqualOrMoreChallenging(played));

            played.GameOptions.StartingScissorsCount = EWeaponAmmoCount.Infinite;
            // MaxScissorsCount is still Three, so the false result comes from the starting count
            // alone.
            Assert.False(defaults.AreOtherRulesEqualOrMoreChallenging(played));
        }
    }
}
