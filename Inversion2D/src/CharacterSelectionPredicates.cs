using System;
using System.Linq;

using GameWork;
using GameWork.Graphics;

using Microsoft.Xna.Framework;


namespace Inversion2D
{
    /// <summary>
    /// Encapsulates an asset that may be chosen by a player.
    /// </summary>
    public struct CharacterSelection {
        public DynamicArray<AssetReference<CharacterDefinition>> CharList;
        public CharacterDefinition CharDef;
        public int Slot;
        public int AlternateIndex;

        public CharacterSelection( DynamicArray<AssetReference<CharacterDefinition>> charList, CharacterDefinition charDef, int slot, int altIndex ) {
            CharList = charList;
            CharDef = charDef;
            Slot = slot;
            AlternateIndex = altIndex;
        }

        public CharacterSelection( DynamicArray<AssetReference<CharacterDefinition>> charList, int slot, int altIndex ) {
            CharList = charList;
            // Here CharDef is taken from the list at altIndex, so altIndex must be a valid index
            // into charList.
            CharDef = (CharacterDefinition)charList[altIndex];
            Slot = slot;
            AlternateIndex = altIndex;
        }
    }

    /// <summary>
    /// Helps determine if a character may be chosen in our menu selection.
    /// </summary>
    public class CharacterSelectionPredicate {
        /// <summary>
        /// Every derived predicate ends by calling this, so a selection that is not purchased is
        /// never allowed.
        /// </summary>
        public virtual bool IsAllowed( CharacterSelectionDatabase db, CharacterSelection selection ) {
            // Default behavior: Is it purchased?
            if (!CharacterSelectionDatabase.IsPurchased( selection.CharDef)) { 
                return false; 
            }

            return true;
        }
    }


    /// <summary>
    /// Helps build up the complex rules involved in usage of certain menus
    /// </summary>
    public class AggregatePredicate : CharacterSelectionPredicate {
        private DynamicArray<CharacterSelectionPredicate> SubPreds = new DynamicArray<CharacterSelectionPredicate>( 2 );

        public void AddSubPredicate(CharacterSelectionPredicate pred) {
            SubPreds.Add( pred );
        }

        /// <summary>
        /// Sub-predicates run in the order they were added and stop at the first refusal; with none
        /// added only the purchase check applies.
        /// </summary>
        public override bool IsAllowed( CharacterSelectionDatabase db, CharacterSelection charSel ) {

            for (int i = 0; i < SubPreds.Count; ++i) {
                if (false == SubPreds[i].IsAllowed( db, charSel )) {
                    return false;
                }
            }

            return base.IsAllowed(db, charSel);
        }
    }

    /// <summary>
    /// Ensures no duplicates
    /// </summary>
    public class NoDupsCharPredicate : CharacterSelectionPredicate {
        protected readonly int  Player; // exempt from checks (this player)
        protected readonly bool bUniqueSlot; // Slot must be unique as well

        public NoDupsCharPredicate( int player, bool bMustHaveUniqueSlot ) {
            this.Player = player;
            this.bUniqueSlot = bMustHaveUniqueSlot;
        }

        public override bool IsAllowed( CharacterSelectionDatabase db, CharacterSelection charSel ) {
            // If another player has the same hero, we will NEED to make sure we pick a different skin/atlas/avatar.
            for (int i = 0; i < db.ChosenCharacters.Count; ++i) {
                // Skipping this player's own entry lets a player keep or re-pick what they already
                // hold.
                if (Player != i) {
                    CharacterDefinition existing = (CharacterDefinition)db.ChosenCharacters[i];
                        if (null != existing) {
                            // With bUniqueSlot set, a different character still conflicts when
                            // another player's choice sits in the same slot.
                            if (existing.AssetPath.Equals( charSel.CharDef.AssetPath ) ||
                                (bUniqueSlot && db.FindSlot(existing) == charSel.Slot)) {
                              return false;
                        }
                    }
                }
            }

            return base.IsAllowed( db, charSel );
        }
    }

    /// <summary>
    /// Ensures no two players pick characters of similar colors
    /// </summary>
    public class UniqueColorsCharPredicate : NoDupsCharPredicate {
        public float HueThreshold = 15;

        public UniqueColorsCharPredicate( int player ) : base( player, false ) {

        }

        public override bool IsAllowed( CharacterSelectionDatabase db, CharacterSelection charSel ) {
            Microsoft.Xna.Framework.Color c         = charSel.CharDef.Visuals.Asset.Color;
            Vector4        hsvColor  = GraphicsHelpers.RGB2HSV(c.ToVector4());
            // A list holding exactly one entry skips the colour test; the duplicate and purchase
            // checks in the base still run.
            bool           isForward = ( null != charSel.CharList ) && ( 1 == charSel.CharList.Count );

            if (isForward) { // no color to check in this case
                return base.IsAllowed(db, charSel);
            }

            // If another player has a similar color to ours, bail
            for (int i = 0; i < db.ChosenCharacters.Count; ++i) {
                if (Player != i) {
                    CharacterDefinition existing = (CharacterDefinition)db.ChosenCharacters[i];
                    if (null != existing) {
                        Microsoft.Xna.Framework.Color existingColor    = existing.Visuals.Asset.Color;
                        Vector4 hsvExistingColor        = GraphicsHelpers.RGB2HSV( existingColor.ToVector4() );
                        float   hueDif                  = hsvColor.X - hsvExistingColor.X;

                        // Saturation under 0.3 counts as black, white or grey. Two such colours
                        // always conflict, while one low and one saturated never conflict on hue.
                        if ( hsvColor.Y < 0.3f || hsvExistingColor.Y < 0.3f ) { // Black and white are kind of the same
                            // If both are less than the threshold, conflict
                            if (hsvColor.Y < 0.3f && hsvExistingColor.Y < 0.3f) { 
                                return false;
                            }
                        }
                        else if (Math.Abs( hueDif ) < HueThreshold || Math.Abs(Math.Abs(hueDif) - 360) < HueThreshold) { // Red hues can wrap around 0 or 360 degrees

                            return false;
                        }
                    }
                }
            }

            // The base is built with bUniqueSlot false, so only identical asset paths are refused
            // there.
            return base.IsAllowed( db, charSel );
        }
    }

    /// <summary>
    /// Allows players to grab the same skin, hero, or anything else, as long as it is purchased
    /// </summary>
    public class AnythingGoesCharPredicate : CharacterSelectionPredicate {
        public override bool IsAllowed( CharacterSelectionDatabase db, CharacterSelection charSel ) {
            return base.IsAllowed(db, charSel);
        }
    }

    /// <summary>
    /// Predicate of sorts for determining whether characters are on the same team. This is for challenge and VS matches.
    /// </summary>
    public class TeamCharPredicate : NoDupsCharPredicate {
        EFighterTeam Team;

        public TeamCharPredicate( int player, EFighterTeam team ) : base( player, false ) {
            Team = team;
        }
        public override bool IsAllowed(CharacterSelectionDatabase db, CharacterSelection charSel) {
            // A character from another team is refused before any duplicate check runs.
            if (this.Team != charSel.CharDef.Team) {
                return false;
            }

            return base.IsAllowed(db, charSel);
        }
    }
}
