/*
 * Editable game-rule option structs in three versions, each repeating its predecessor's fields and
 * adding one: v2 adds EnvironmentalDeathsCountAsSuicides and v3 adds KickPhysics.
 * ESoccerBallKickPhysics names the two kick behaviours that v3 chooses between.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public enum ESoccerBallKickPhysics
    {
        Handler,
        Striker,
    }

    public struct GameLogicOptions_v1
    {
        /// <summary>
        /// Score limit is editable from 1 to 20 in every version.
        /// </summary>
        [EditableAttribute(Min = 1, Max = 20)]
        public int ScoreLimit;

        /// <summary>
        /// TimeLimit is the only field here without EditableAttribute, in all three versions.
        /// </summary>
        public int TimeLimit;

        [EditableAttribute]
        public EScoringMode ScoringMode;
        [EditableAttribute]
        public EYesNo FriendlyFire;
        /// <summary>
        /// The ammo options take EWeaponAmmoCount values None, One, Three or Infinite.
        /// </summary>
        [EditableAttribute]
        public EWeaponAmmoCount StartingScissorsCount;
        [EditableAttribute]
        public EWeaponAmmoCount MaxScissorsCount;
        [EditableAttribute]
        public EWeaponAmmoCount StartingGrenadeCount;
        [EditableAttribute]
        public EYesNo ScissorsStickToWalls;
        [EditableAttribute]
        public EYesNo ReplenishWeaponsOnKill;
        [EditableAttribute]
        public EYesNo MustExitThroughTearToWin;
    };

    /// <summary>
    /// Same fields as v1 in the same order, plus EnvironmentalDeathsCountAsSuicides at the end.
    /// </summary>
    public struct GameLogicOptions_v2
    {
        [EditableAttribute(Min = 1, Max = 20)]
        public int ScoreLimit;

        public int TimeLimit;

        [EditableAttribute]
        public EScoringMode ScoringMode;
        [EditableAttribute]
        public EYesNo FriendlyFire;
        [EditableAttribute]
        public EWeaponAmmoCount StartingScissorsCount;
        [EditableAttribute]
        public EWeaponAmmoCount MaxScissorsCount;
        [EditableAttribute]
        public EWeaponAmmoCount StartingGrenadeCount;
        [EditableAttribute]
        public EYesNo ScissorsStickToWalls;
        [EditableAttribute]
        public EYesNo ReplenishWeaponsOnKill;
        [EditableAttribute]
        public EYesNo MustExitThroughTearToWin;
        [EditableAttribute]
        public EYesNo EnvironmentalDeathsCountAsSuicides;
    };

    /// <summary>
    /// Same as v2, with KickPhysics appended as the last field.
    /// </summary>
    public struct GameLogicOptions_v3
    {
        [EditableAttribute(Min = 1, Max = 20)]
        public int ScoreLimit;

        public int TimeLimit;

        [EditableAttribute]
        public EScoringMode ScoringMode;
        [EditableAttribute]
        public EYesNo FriendlyFire;
        [EditableAttribute]
        public EWeaponAmmoCount StartingScissorsCount;
        [EditableAttribute]
        public EWeaponAmmoCount MaxScissorsCount;
        [EditableAttribute]
        public EWeaponAmmoCount StartingGrenadeCount;
        [EditableAttribute]
        public EYesNo ScissorsStickToWalls;
        [EditableAttribute]
        public EYesNo ReplenishWeaponsOnKill;
        [EditableAttribute]
        public EYesNo MustExitThroughTearToWin;
        [EditableAttribute]
        public EYesNo EnvironmentalDeathsCountAsSuicides;
        [EditableAttribute]
        public ESoccerBallKickPhysics KickPhysics;
    };

}
