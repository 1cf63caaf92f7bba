/*
 * Sets the source Fighter's respawn point to a spawn point resolved from a saved Guid when the
 * arena loads.
 */
using System;
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    [EditorVisible]
    public class SetSpawnPointAction : ScriptableAction
    {
        [DiskSerializable]
        [Editable(SelectableType = "EditableSpawnPoint")]
        public Guid		                AssociatedSpawnPointGuid;
        /// <summary>
        /// Not saved to disk; PostLoad fills it from the Guid.
        /// </summary>
        public SpawnPoint               AssociatedSpawnPoint;

        public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            // Exact type match, so subclasses of Fighter are ignored.
            if(source.GetType() != typeof(Fighter))
                return;

            // The Fighter is touching a spawn point
            Fighter fighter = (Fighter)source;
            fighter.RespawnPoint = AssociatedSpawnPoint;
        }

		public override void PostLoad(Arena arena)
		{
			this.AssociatedSpawnPoint = arena.GetSpawnPoint(AssociatedSpawnPointGuid);
		}
    }
}
