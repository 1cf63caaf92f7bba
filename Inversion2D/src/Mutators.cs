/*
 * Defines game-option presets. Each MutatorInfo pairs reflected GameLogicOptions fields with the
 * values to write into them, and ApplyMutator writes or undoes those values on a
 * GameLaunchParameters. StaticInit builds the twenty static mutators by passing each *Init
 * function to CreateMutator, which runs it through MutatorInfo.Init. Field names are looked up as
 * strings, so a renamed option field surfaces as an exception while StaticInit runs. Per field,
 * ApplyMutator either flips a lone EYesNo field, cycles an enum whose stored value is null, or
 * writes a fixed value, and disabling a non-flip field restores it from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using Inversion2D.GameLaunching;

namespace Inversion2D
{
    public class Mutators
    {
        /// <summary>
        /// Init functions take the MutatorInfo by ref so they fill in the caller's struct rather
        /// than a copy.
        /// </summary>
        public delegate void MutatorInitializationFunc( ref MutatorInfo mutatorInfo );

        public static DynamicArray<MutatorInfo> AllMutators = new DynamicArray<MutatorInfo>();

		public const String MutatorIconSpriteSheet = "UI/MutatorIcons";
		/// <summary>
		/// The icon sheet is a 6 by 7 grid of 42 cells; the BaseIconIndex values set in this file
		/// run from 0 to 36.
		/// </summary>
		public const int MutatorIconSpriteColumns = 6;
		public const int MutatorIconSpriteRows = 7;

		/// <summary>
		/// A value type, so assignments and ApplyMutator's by-value parameter copy it; FieldsToSet
		/// stays null until Init runs.
		/// </summary>
		public struct MutatorInfo
		{
            public String Description;
        	public int BaseIconIndex;
        	public int IconIndex;
        	/// <summary>
        	/// Set by Init when the first pair's value is null, marking a mutator whose first field
        	/// cycles through its enum values instead of taking a fixed one.
        	/// </summary>
        	public bool bMultiToggle;
        	/// <summary>
        	/// Pairs of a public GameLogicOptions field and the value to write. A null value means
        	/// "cycle this field", and only the first entry is checked for that.
        	/// </summary>
        	public DynamicArray<System.Collections.Generic.KeyValuePair<System.Reflection.FieldInfo, object>> FieldsToSet;
		
	        /// <summary>
	        /// Builds the empty field list, lets initFunc fill Description, BaseIconIndex and the
	        /// pairs, then starts IconIndex at BaseIconIndex. Call it on the variable that will be
	        /// kept, as CreateMutator does, since ref this edits that variable.
	        /// </summary>
	        public void Init( MutatorInitializationFunc initFunc )
	        {
	            FieldsToSet = new DynamicArray<System.Collections.Generic.KeyValuePair<System.Reflection.FieldInfo, object>>( 5 );
	            initFunc( ref this );
	            this.IconIndex = this.BaseIconIndex;
	            if ( FieldsToSet.Count > 0 )
	            {
	                // Only entry 0 is inspected, so an init function that wants cycling must add
	                // its null-valued field first, as StartingScissorsInit does before its fixed
	                // MaxScissorsCount entry.
	                if ( FieldsToSet[ 0 ].Value == null )
	                {
	                    bMultiToggle = true;
	                }
	            }
	        }

	        /// <summary>
	        /// Reads the first field's current value from the given launch parameters and returns
	        /// its text, such as the enum name for a cycling field. It needs at least one pair and
	        /// a non-null field value.
	        /// </summary>
	        public String GetCurrentValueName( GameLaunchParameters valueSource )
	        {
	            object Result = FieldsToSet[ 0 ].Key.GetValue( valueSource.GameOptions );
	            return Result.ToString();
	        }
	    }
		
        public static MutatorInfo BombsAwayMutator;
        public static MutatorInfo RunningWithScissorsMutator;
        public static MutatorInfo StandoffMutator;
        public static MutatorInfo VampireMutator;
        public static MutatorInfo ScavengersMutator;
        public static MutatorInfo HeavyWeaponsMutator;
        public static MutatorInfo ScoringModeMutator;
        public static MutatorInfo StartingScissorsMutator;
        public static MutatorInfo StartingInkBombsMutator;
        public static MutatorInfo InfiniteScissorsMutator;
        public static MutatorInfo InfiniteInkBombsMutator;
        public static MutatorInfo FragsRestoreAmmoMutator;
        public static MutatorInfo MeleeWeaponsMutator;
        public static MutatorInfo NoMeleeWeaponsMutator;
        public static MutatorInfo EnvironmentalDeathPenaltyMutator;
        public static MutatorInfo MustEscapeThroughTearMutator;
        public static MutatorInfo ScissorPickupsMutator;
        public static MutatorInfo InkBombPickupsMutator;
        public static MutatorInfo GoalieGlovePickupsMutator;
        public static MutatorInfo FriendlyFireMutator;

        /// <summary>
        /// Type.GetField(string) finds only public fields and returns null for an unknown or
        /// misspelled name, so this throws during setup instead of storing a pair that would fail
        /// later in ApplyMutator. A null val is stored as is and marks the field for cycling.
        /// </summary>
        public static void AddFieldSetting( DynamicArray<System.Collections.Generic.KeyValuePair<System.Reflection.FieldInfo, object>> fields, System.Reflection.FieldInfo field, object val )
        {
            if( null == field )
            {
                throw new Exception( "null field in mutator setting" );
            }

            fields.Add( new System.Collections.Generic.KeyValuePair<System.Reflection.FieldInfo, object>( field, val ) );
        }

        /// <summary>
        /// Six fields with fixed values, so ApplyMutator uses the fixed-value branch for each, the
        /// EYesNo ones included, and disabling restores all six from the defaults.
        /// </summary>
        public static void BombsAwayInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Bombs Away - Survival with infinite ink bombs only";
            mutatorInfo.BaseIconIndex = 0;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScoringMode" ), EScoringMode.LastManStanding );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MustExitThroughTearToWin" ), EYesNo.No );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), EWeaponAmmoCount.Infinite );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), EWeaponAmmoCount.None );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MaxScissorsCount" ), EWeaponAmmoCount.None );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "AllowMeleeWeapons" ), EYesNo.No );
        }

        public static void RunningWithScissorsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Running With Scissors - Infinite scissors only";
            mutatorInfo.BaseIconIndex = 6;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), EWeaponAmmoCount.Infinite );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MaxScissorsCount" ), EWeaponAmmoCount.Infinite );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), EWeaponAmmoCount.None );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ReplenishWeaponsOnKill" ), EYesNo.No );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "AllowMeleeWeapons" ), EYesNo.No );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScissorPickups" ), EYesNo.No );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "InkBombPickups" ), EYesNo.No );
        }

        public static void StandoffInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Stand-off - Survival with only a single life";
            mutatorInfo.BaseIconIndex = 18; 
            System.Type OptionsType = typeof( GameLogicOptions );
            // ScoreLimit is given a boxed int, so that field must accept an int for
            // FieldInfo.SetValue to succeed.
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScoreLimit" ), 1 );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScoringMode" ), EScoringMode.LastManStanding );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MustExitThroughTearToWin" ), EYesNo.No );
        }

        public static void VampireInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Vampire - Start with no projectiles, but gain them by fragging.";
            mutatorInfo.BaseIconIndex = 12;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ReplenishWeaponsOnKill" ), EYesNo.Yes );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "AllowMeleeWeapons" ), EYesNo.Yes );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), EWeaponAmmoCount.None );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), EWeaponAmmoCount.None );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MaxScissorsCount" ), EWeaponAmmoCount.Infinite );
        }

        public static void ScavengersInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Scavengers - Spawn with no projectiles. They spawn in the arena.";
            mutatorInfo.BaseIconIndex = 24;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScissorPickups" ), EYesNo.Yes );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "InkBombPickups" ), EYesNo.Yes );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), EWeaponAmmoCount.None );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), EWeaponAmmoCount.None );
        }

        public static void HeavyWeaponsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Heavy Weapons - Spawn with 3 of each projectile type.";
            mutatorInfo.BaseIconIndex = 30;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), EWeaponAmmoCount.Three );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MaxScissorsCount" ), EWeaponAmmoCount.Infinite );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), EWeaponAmmoCount.Three );
        }

        public static void ScoringModeInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "ScoringMode";
            mutatorInfo.BaseIconIndex = 36; 
            System.Type OptionsType = typeof( GameLogicOptions );
            // The null value makes this a cycling mutator: each enable advances ScoringMode to the
            // next EScoringMode name, wrapping after the last.
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScoringMode" ), null );
        }

        public static void StartingScissorsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "StartingScissorsCount";
            mutatorInfo.BaseIconIndex = 2; 
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), null );
            // A fixed second entry: enabling cycles StartingScissorsCount and also forces
            // MaxScissorsCount to Infinite, and disabling restores both from the defaults.
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MaxScissorsCount" ), EWeaponAmmoCount.Infinite );
        }

        public static void StartingInkBombsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "StartingGrenadeCount";
            mutatorInfo.BaseIconIndex = 8;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), null );
        }

        public static void InfiniteScissorsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Infinite Scissors";
            mutatorInfo.BaseIconIndex = 5;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingScissorsCount" ), EWeaponAmmoCount.Infinite );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MaxScissorsCount" ), EWeaponAmmoCount.Infinite );
        }

        public static void InfiniteInkBombsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Infinite Ink Bombs";
            mutatorInfo.BaseIconIndex = 11;
            System.Type OptionsType = typeof( GameLogicOptions );
            // A single field, but not EYesNo, so enabling writes Infinite and disabling restores
            // the default rather than flipping it.
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "StartingGrenadeCount" ), EWeaponAmmoCount.Infinite );
        }

        public static void FragsRestoreAmmoInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "ReplenishWeaponsOnKill";
            mutatorInfo.BaseIconIndex = 14;
            System.Type OptionsType = typeof( GameLogicOptions );
            // A single EYesNo field, so ApplyMutator treats this as an on/off flip.
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ReplenishWeaponsOnKill" ), EYesNo.Yes );
        }

        public static void MeleeWeaponsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "AllowMeleeWeapons";
            mutatorInfo.BaseIconIndex = 20;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "AllowMeleeWeapons" ), EYesNo.Yes );
        }

        public static void NoMeleeWeaponsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "No Melee Weapons";
            mutatorInfo.BaseIconIndex = 21;
            System.Type OptionsType = typeof( GameLogicOptions );
            // Stores No, so the flip branch writes No when enabled and Yes when disabled.
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "AllowMeleeWeapons" ), EYesNo.No );
        }

        public static void EnvironmentalDeathPenaltyInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "EnvironmentalDeathsCountAsSuicides";
            mutatorInfo.BaseIconIndex = 26;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "EnvironmentalDeathsCountAsSuicides" ), EYesNo.Yes );
        }

        public static void MustEscapeThroughTearInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "MustExitThroughTearToWin";
            mutatorInfo.BaseIconIndex = 32;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "MustExitThroughTearToWin" ), EYesNo.Yes );
        }

        public static void ScissorPickupsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Scissor Pickups";
            mutatorInfo.BaseIconIndex = 22;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "ScissorPickups" ), EYesNo.Yes );
        }

        public static void InkBombPickupsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Ink Bomb Pickups";
            mutatorInfo.BaseIconIndex = 28;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "InkBombPickups" ), EYesNo.Yes );
        }

        public static void GoalieGlovePickupsInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "Goalie Glove Pickups";
            mutatorInfo.BaseIconIndex = 34;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "GoalieGlovePickups" ), EYesNo.Yes );
        }

        public static void FriendlyFireInit( ref MutatorInfo mutatorInfo )
        {
            mutatorInfo.Description = "FriendlyFire";
            mutatorInfo.BaseIconIndex = 16;
            System.Type OptionsType = typeof( GameLogicOptions );
            AddFieldSetting( mutatorInfo.FieldsToSet, OptionsType.GetField( "FriendlyFire" ), EYesNo.Yes );
        }

        /// <summary>
        /// Writes each pair into currentLaunchParams.GameOptions. For each field it chooses a
        /// yes/no flip, an enum cycle or a fixed value, or, when disabled, the value from
        /// defaultLaunchParams.GameOptions.
        /// </summary>
        public static void ApplyMutator( MutatorInfo mutatorInfo, bool bEnabled, GameLaunchParameters currentLaunchParams, GameLaunchParameters defaultLaunchParams )
        {
	        // GameOptions is held as object so FieldInfo.SetValue edits one instance across all
	        // pairs. If GameLogicOptions is a value type, this is a boxed copy, which the
	        // assignment after the loop writes back.
	        object OptionsValueSource = currentLaunchParams.GameOptions;
            for ( int i = 0; i < mutatorInfo.FieldsToSet.Count; i++ )
            {
                System.Collections.Generic.KeyValuePair<System.Reflection.FieldInfo, object> PairToSet = mutatorInfo.FieldsToSet[ i ];
                System.Reflection.FieldInfo FieldToSet = PairToSet.Key;
                object ValueToSet = PairToSet.Value;

                // enum toggle
                if( ( typeof( EYesNo ) == FieldToSet.FieldType ) && ( 1 == mutatorInfo.FieldsToSet.Count ) )
                {
                    // Lone EYesNo field: the result is Yes when bEnabled matches whether the
                    // stored value is Yes. MeleeWeapons stores Yes, giving Yes when enabled and No
                    // when disabled. NoMeleeWeapons stores No, giving No when enabled and Yes when
                    // disabled, so disabling writes the opposite rather than the default.
                    FieldToSet.SetValue( OptionsValueSource, ( bEnabled == ( (EYesNo) ValueToSet == EYesNo.Yes ) ) ? EYesNo.Yes : EYesNo.No );
                }
                else // multi-state toggle
                {
                    // Every field of a multi-field mutator lands here, EYesNo or not, as does a
                    // lone field of another type.
                    if ( bEnabled )
                    {
                        // Only the null-valued field of a cycling mutator is cycled; its other
                        // pairs take the fixed-value write below.
                        if( ( mutatorInfo.bMultiToggle ) && ( null == ValueToSet ) )
                        {
                            Logger.Assert( FieldToSet.FieldType.IsEnum, "Trying to toggle mutator values on non-enum", false );
                            String[] EnumValues = TypeHelpers.GetEnumValueNames( FieldToSet.FieldType );
                            String CurrentValueString = FieldToSet.GetValue( OptionsValueSource ).ToString();
                            // Finds where the current value sits in the type's name list by
                            // matching its ToString text.
                            int CurrentNameIndex = TypeHelpers.GetEnumValueEntryIndex( FieldToSet.FieldType, CurrentValueString );
                            // Advances one name and wraps: with three names and the current one at
                            // index 2, (2 + 1) % 3 gives 0.
                            int NewNameIndex = ( CurrentNameIndex + 1 ) % EnumValues.Length;
                            int NewInt = TypeHelpers.GetEnumValue( FieldToSet.FieldType, EnumValues[ NewNameIndex ] );

                            FieldToSet.SetValue( OptionsValueSource, NewInt );
                        }
                        else
                        {
                            // A null value in a mutator without bMultiToggle, meaning the null is
                            // not in the first entry, reaches this check.
                            Logger.Assert( ! ( null == ValueToSet ), "Setting null value on field " + FieldToSet.Name, false );
                            FieldToSet.SetValue( OptionsValueSource, ValueToSet ); 
                        }
                    }
                    else
                    {		
                        // Disabling restores each field, the cycled one included, from the default
                        // launch parameters rather than undoing individual steps.
                        FieldToSet.SetValue( OptionsValueSource, FieldToSet.GetValue( defaultLaunchParams.GameOptions ) );
                    }
                }
            }
            
            currentLaunchParams.GameOptions = (GameLogicOptions)OptionsValueSource;
        }

        /// <summary>
        /// Run this before any static mutator is used: until then each one is a default MutatorInfo
        /// with a null FieldsToSet and Description. Each call builds the field lists afresh, so
        /// calling it again replaces the mutators with new ones.
        /// </summary>
        public static void StaticInit()
        {
            BombsAwayMutator = CreateMutator( BombsAwayInit );
            RunningWithScissorsMutator = CreateMutator( RunningWithScissorsInit );
            StandoffMutator = CreateMutator( StandoffInit );
            VampireMutator = CreateMutator( VampireInit );
            ScavengersMutator = CreateMutator( ScavengersInit );
            HeavyWeaponsMutator = CreateMutator( HeavyWeaponsInit );
            ScoringModeMutator = CreateMutator( ScoringModeInit );
            StartingScissorsMutator = CreateMutator( StartingScissorsInit );
            StartingInkBombsMutator = CreateMutator( StartingInkBombsInit );
            InfiniteScissorsMutator = CreateMutator( InfiniteScissorsInit );
            InfiniteInkBombsMutator = CreateMutator( InfiniteInkBombsInit );
            FragsRestoreAmmoMutator = CreateMutator( FragsRestoreAmmoInit );
            MeleeWeaponsMutator = CreateMutator( MeleeWeaponsInit );
            NoMeleeWeaponsMutator = CreateMutator( NoMeleeWeaponsInit );
            EnvironmentalDeathPenaltyMutator = CreateMutator( EnvironmentalDeathPenaltyInit );
            MustEscapeThroughTearMutator = CreateMutator( MustEscapeThroughTearInit );
            ScissorPickupsMutator = CreateMutator( ScissorPickupsInit );
            InkBombPickupsMutator = CreateMutator( InkBombPickupsInit );
            GoalieGlovePickupsMutator = CreateMutator( GoalieGlovePickupsInit );
            FriendlyFireMutator = CreateMutator( FriendlyFireInit );
        }

        /// <summary>
        /// Calls Init on a local so the ref passed to initFunc targets that local, then returns the
        /// filled struct by value.
        /// </summary>
        public static MutatorInfo CreateMutator( MutatorInitializationFunc initFunc )
		{
			MutatorInfo Mutator;
			Mutator = new MutatorInfo();
            Mutator.Init( initFunc );
            return Mutator;
		}
    }
}
