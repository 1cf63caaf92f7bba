/*
 * An action condition that passes only when the stimulus source is a Fighter whose generic pickups
 * include one with the configured GUID. A null or non-Fighter source fails, and so does an empty
 * inventory.
 */
using System;
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class FighterHasPickupActionCondition : ScriptableActionCondition
    {
        [Editable(SelectableType="EditablePickup", bCopyTransactable=true )]
        [DiskSerializable]
        public Guid PickupGuid;

        public override bool IsConditionMet(EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            if( null == source ) { return false; }
            if( false == source.IsA( typeof( Fighter ) ) ) { return false; }

            Fighter fighter = (Fighter)source;

            for( int i=0; i<fighter.Inventory.GenericPickups.Count; ++i )
            {
                Pickup pickup = fighter.Inventory.GenericPickups[i];
                // The search returns on the first match, so duplicate pickups change nothing.
                if( PickupGuid.Equals( pickup.PickupGuid ) ) { return true; }
            }

            return false;
        }
    }
}
