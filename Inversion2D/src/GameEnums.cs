/*
 * Holds four successive versions of the game logic options, v4 through v7, as plain structs with
 * fields only. Each version repeats every field of the one before with the same types, order and
 * attributes, and appends its new fields at the end. Most fields are marked Editable; TimeLimit
 * never is, and ScoreLimit is the only one with a range.
 */
using GameWork;
using Microsoft.Xna.Framework;
using Inversion2D;

namespace Inversion2D
{
    /// <summary>
    /// v4, the smallest version: fourteen fields covering scoring, friendly fire, weapon ammo,
    /// pickups, win conditions and soccer kick physics.
    /// </summary>
    public struct GameLogicOptions_v4
    {
        /// <summary>
        /// The range is written as doubles, 1.0 to 20.0, though ScoreLimit is an int; the same
        /// range appears in every version.
        /// </summary>
        [Editable(Min = 1.0, Max = 20.0)]
        public int ScoreLimit;
        /// <summary>
        /// TimeLimit has no Editable attribute, unlike its neighbours, here and in every later
        /// version.
        /// </summary>
        public int TimeLimit;
        [Editable]
        public EScoringMode ScoringMode;
        [Editable]
        public EYesNo FriendlyFire;
        /// <summary>
        /// Starting and maximum scissors share EWeaponAmmoCount, so both are picked from the same
        /// set of values.
        /// </summary>
        [Editable]
        public EWeaponAmmoCount StartingScissorsCount;
        [Editable]
        public EWeaponAmmoCount MaxScissorsCount;
        [Editable]
        public EWeaponAmmoCount StartingGrenadeCount;
        [Editable]
        public EYesNo ScissorsStickToWalls;
        [Editable]
        public EYesNo ReplenishWeaponsOnKill;
        [Editable]
        public EYesNo MustExitThroughTearToWin;
        [Editable]
        public EYesNo EnvironmentalDeathsCountAsSuicides;
        /// <summary>
        /// KickPhysics uses its own enum, ESoccerBallKickPhysics, while the on/off rules all share
        /// EYesNo.
        /// </summary>
        [Editable]
        public ESoccerBallKickPhysics KickPhysics;
        [Editable]
        public EYesNo ScissorPickups;
        [Editable]
        public EYesNo InkBombPickups;
    }

    /// <summary>
    /// v5 is v4 plus AllowMeleeWeapons as the fifteenth field.
    /// </summary>
    public struct GameLogicOptions_v5
    {
        [Editable( Min = 1.0, Max = 20.0 )]
        public int ScoreLimit;
        public int TimeLimit;
        [Editable]
        public EScoringMode ScoringMode;
        [Editable]
        public EYesNo FriendlyFire;
        [Editable]
        public EWeaponAmmoCount StartingScissorsCount;
        [Editable]
        public EWeaponAmmoCount MaxScissorsCount;
        [Editable]
        public EWeaponAmmoCount StartingGrenadeCount;
        [Editable]
        public EYesNo ScissorsStickToWalls;
        [Editable]
        public EYesNo ReplenishWeaponsOnKill;
        [Editable]
        public EYesNo MustExitThroughTearToWin;
        [Editable]
        public EYesNo EnvironmentalDeathsCountAsSuicides;
        [Editable]
        public ESoccerBallKickPhysics KickPhysics;
        [Editable]
        public EYesNo ScissorPickups;
        [Editable]
        public EYesNo InkBombPickups;
        [Editable]
        public EYesNo AllowMeleeWeapons;
    }

    /// <summary>
    /// v6 is v5 plus FriendlyTeam, a plain int with no declared range, as the sixteenth field.
    /// </summary>
    public struct GameLogicOptions_v6
    {
        [Editable( Min = 1.0, Max = 20.0 )]
        public int ScoreLimit;
        public int TimeLimit;
        [Editable]
        public EScoringMode ScoringMode;
        [Editable]
        public EYesNo FriendlyFire;
        [Editable]
        public EWeaponAmmoCount StartingScissorsCount;
        [Editable]
        public EWeaponAmmoCount MaxScissorsCount;
        [Editable]
        public EWeaponAmmoCount StartingGrenadeCount;
        [Editable]
        public EYesNo ScissorsStickToWalls;
        [Editable]
        public EYesNo ReplenishWeaponsOnKill;
        [Editable]
        public EYesNo MustExitThroughTearToWin;
        [Editable]
        public EYesNo EnvironmentalDeathsCountAsSuicides;
        [Editable]
        public ESoccerBallKickPhysics KickPhysics;
        [Editable]
        public EYesNo ScissorPickups;
        [Editable]
        public EYesNo InkBombPickups;
        [Editable]
        public EYesNo AllowMeleeWeapons;
        [Editable]
        public int FriendlyTeam;
    }

    /// <summary>
    /// v7 is v6 plus five int wave settings, for twenty-one fields in all.
    /// </summary>
    public struct GameLogicOptions_v7
    {
        [Editable( Min = 1.0, Max = 20.0 )]
        public int ScoreLimit;
        public int TimeLimit;
        [Editable]
        public EScoringMode ScoringMode;
        [Editable]
        public EYesNo FriendlyFire;
        [Editable]
        public EWeaponAmmoCount StartingScissorsCount;
        [Editable]
        public EWeaponAmmoCount MaxScissorsCount;
        [Editable]
        public EWeaponAmmoCount StartingGrenadeCount;
        [Editable]
        public EYesNo ScissorsStickToWalls;
        [Editable]
        public EYesNo ReplenishWeaponsOnKill;
        [Editable]
        public EYesNo MustExitThroughTearToWin;
        [Editable]
        public EYesNo EnvironmentalDeathsCountAsSuicides;
        [Editable]
        public ESoccerBallKickPhysics KickPhysics;
        [Editable]
        public EYesNo ScissorPickups;
        [Editable]
        public EYesNo InkBombPickups;
        [Editable]
        public EYesNo AllowMeleeWeapons;
        [Editable]
        public int FriendlyTeam;
        /// <summary>
        /// The wave fields are plain ints marked Editable with no Min or Max, so no bounds are
        /// declared for counts or sizes.
        /// </summary>
        [Editable]
        public int WaveCount;
        [Editable]
        public int FirstWaveSize;
        [Editable]
        public int WaveSizeIncrement;
        [Editable]
        public int MaxSimultaneousEnemies;
        [Editable]
        public int MaxEnemyVictories;
    }
}
