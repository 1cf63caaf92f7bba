/*
 * Defines the per-match rule options as a value struct and the game's input settings. The options
 * struct has a constructor that fills in the standard match values. It also has an equality check
 * over a subset of its fields, and a test for whether another option set is at least as demanding.
 * That test ranks ammo counts through AmmoRank, so Infinite sits above every finite count.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
	public struct GameLogicOptions
	{
		/// <summary>
		/// The editor limits ScoreLimit to 1–20, and the constructor's default of 10 falls inside
		/// that range.
		/// </summary>
		[GameWork.Editable(Min = 1, Max = 20)]
        public int ScoreLimit;
        
        /// <summary>
        /// TimeLimit has no Editable attribute, so the editor cannot change it and only code sets
        /// it.
        /// </summary>
        public int TimeLimit;
        
        [GameWork.Editable]
		public EScoringMode ScoringMode;
        
        [GameWork.Editable]
        public EYesNo FriendlyFire;

        [GameWork.Editable]
		public EWeaponAmmoCount StartingScissorsCount;

        [GameWork.Editable]
		public EWeaponAmmoCount MaxScissorsCount;
        
        [GameWork.Editable]
        public EWeaponAmmoCount StartingGrenadeCount;

        [GameWork.Editable]
        public EYesNo ScissorsStickToWalls;

        [GameWork.Editable]
        public EYesNo ReplenishWeaponsOnKill;

        [GameWork.Editable]
        public EYesNo MustExitThroughTearToWin;

        [GameWork.Editable]
        public EYesNo EnvironmentalDeathsCountAsSuicides;

        [GameWork.Editable]
        public ESoccerBallKickPhysics KickPhysics;

        [GameWork.Editable]
        public EYesNo ScissorPickups;

        [GameWork.Editable]
        public EYesNo InkBombPickups;

        [GameWork.Editable]
        public EYesNo AllowMeleeWeapons;

        [GameWork.Editable]
        public int FriendlyTeam;

        [GameWork.Editable]
        public int WaveCount;

        [GameWork.Editable]
        public int FirstWaveSize;

        [GameWork.Editable]
        public int WaveSizeIncrement;

        [GameWork.Editable]
        public int MaxSimultaneousEnemies;

        [GameWork.Editable]
        public int MaxEnemyVictories;

        [GameWork.Editable]
        public EYesNo GoalieGlovePickups;

		/// <summary>
		/// The parameter only lets the struct have a non-default constructor, which yields the
		/// standard match settings.
		/// </summary>
		public GameLogicOptions(bool dummy)
		{
			// These defaults apply only through this constructor; a parameterless new
			// GameLogicOptions() or default(GameLogicOptions) leaves every field zero, including
			// ScoreLimit.
			ScoreLimit = 10;
			TimeLimit = 0;
			ScoringMode = EScoringMode.Points;
			FriendlyFire = EYesNo.Yes;
			StartingScissorsCount = EWeaponAmmoCount.One;
			MaxScissorsCount = EWeaponAmmoCount.Infinite;
			StartingGrenadeCount = EWeaponAmmoCount.One;
			ScissorsStickToWalls = EYesNo.Yes;
            ReplenishWeaponsOnKill = EYesNo.No;
            MustExitThroughTearToWin = EYesNo.Yes;
			EnvironmentalDeathsCountAsSuicides = EYesNo.Yes;
            KickPhysics = ESoccerBallKickPhysics.Handler;
			ScissorPickups = EYesNo.No;
            InkBombPickups = EYesNo.No;
			AllowMeleeWeapons = EYesNo.Yes;
			FriendlyTeam = 0;
			WaveCount = 0;
			FirstWaveSize = 0;
			WaveSizeIncrement = 0;
			// int.MaxValue means no cap on simultaneous enemies.
			MaxSimultaneousEnemies = int.MaxValue;
			MaxEnemyVictories = 0;
            GoalieGlovePickups = EYesNo.No;
        }

		/// <summary>
		/// Leaves out TimeLimit's siblings from the wave and horde fields and GoalieGlovePickups;
		/// changing those does not make two option sets differ here.
		/// </summary>
		public bool IsEqual(GameLogicOptions other)
		{
			return other.ScoreLimit == ScoreLimit
		    	&& other.TimeLimit == TimeLimit
		    	&& other.ScoringMode == ScoringMode
		    	&& other.FriendlyFire == FriendlyFire
		    	&& other.StartingScissorsCount == StartingScissorsCount
		    	&& other.MaxScissorsCount == MaxScissorsCount
		    	&& other.StartingGrenadeCount == StartingGrenadeCount
		    	&& other.ScissorsStickToWalls == ScissorsStickToWalls
		    	&& other.ReplenishWeaponsOnKill == ReplenishWeaponsOnKill
		    	&& other.MustExitThroughTearToWin == MustExitThroughTearToWin
		    	&& other.EnvironmentalDeathsCountAsSuicides == EnvironmentalDeathsCountAsSuicides
		    	&& other.KickPhysics == KickPhysics
		    	&& other.ScissorPickups == ScissorPickups
		    	&& other.InkBombPickups == InkBombPickups
		    	&& other.AllowMeleeWeapons == AllowMeleeWeapons
				&& other.FriendlyTeam == FriendlyTeam;
        }

        /// <summary>
        /// Returns true if `other` is at least as hard: a score limit no lower, ammo counts no
        /// higher, and the same values for the listed flags. This relies on the EWeaponAmmoCount
        /// ordering running from less to more ammo.
        /// </summary>
        public bool AreOtherSettingsEqualOrMoreChallenging(ref GameLogicOptions other)
        {
            // A higher score limit counts as harder, so this 10 against other 15 passes, while
            // other 5 fails here.
            if (other.ScoreLimit < ScoreLimit
                || other.ScoringMode != ScoringMode
                || other.FriendlyFire != FriendlyFire)
            {
                return false;
            }

            // Ammo uses the opposite direction: this StartingScissorsCount of One against other
            // Infinite gives int.MaxValue > (int)One, so the method returns false.
            if (AmmoRank(other.StartingScissorsCount) > AmmoRank(StartingScissorsCount)
                || AmmoRank(other.MaxScissorsCount) > AmmoRank(MaxScissorsCount)
                || AmmoRank(other.StartingGrenadeCount) > AmmoRank(StartingGrenadeCount))
            {
                return false;
            }
            
            // These flags must match exactly; neither Yes nor No is treated as harder.
            if (ScissorsStickToWalls != other.ScissorsStickToWalls
                || ReplenishWeaponsOnKill != other.ReplenishWeaponsOnKill
                || MustExitThroughTearToWin != other.MustExitThroughTearToWin)
            {
                return false;
            }

            // TimeLimit, KickPhysics, the pickup and melee flags,
            // EnvironmentalDeathsCountAsSuicides, FriendlyTeam and the wave and horde fields are
            // not examined, so differences in them never make this return false.
            return true;
        }

        private static int AmmoRank(EWeaponAmmoCount count)
        {
            // Infinite is mapped to int.MaxValue so that it outranks any finite count whatever its
            // own enum number is; other values rank by their underlying integer.
            return count == EWeaponAmmoCount.Infinite ? int.MaxValue : (int)count;
        }
    };

	/// <summary>
	/// The DiskSerializable fields are saved to disk, and the Editable ones appear in the editor.
	/// HoldStartToPause starts at its enum's zero value, MouseAiming at Yes, and MouseSensitivity
	/// at 1.0.
	/// </summary>
	public class InversionInputConfig : InputConfig
	{
		[GameWork.Editable]
        [GameWork.Serialization.DiskSerializable]
		public EYesNo HoldStartToPause;

		[GameWork.Editable]
        [GameWork.Serialization.DiskSerializable]
		public EYesNo MouseAiming = EYesNo.Yes;

		[GameWork.Editable]
        [GameWork.Serialization.DiskSerializable]
		public float MouseSensitivity = 1.0f;

		/// <summary>
		/// Only forwards to the base class, since this class holds no references of its own to
		/// clear.
		/// </summary>
		public override void ClearReferences()
		{
			base.ClearReferences();
		}
	}
}
