/*
 * Scoring modes and ammo settings; None, One and Three equal their counts, and Infinite is
 * negative.
 */
using GameWork;

namespace Inversion2D
{
    public enum EScoringMode
    {
        Points,
        LastManStanding,
        Kingliness,
    }

    public enum EWeaponAmmoCount
    {
        None = 0,
        One = 1,
        Three = 3,
        Infinite = -532471,
    }
}
