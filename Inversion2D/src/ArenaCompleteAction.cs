/*
 * Scripted action that reports the current arena as completed. It posts an ArenaCompletedMessage
 * through the thread message manager, carrying the arena name, the old-campaign game type, a
 * single-winner description and index list, white, and the editor-set next arena name.
 */
using GameWork;
using GameWork.Serialization;
using GameWork.Threading;
using Inversion2D.ThreadMessages;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    [EditorVisible]
    public class ArenaCompleteAction : ScriptableAction
    {
        /// <summary>
        /// Set in the editor and saved to disk. It is passed to the completion message unchanged,
        /// as the arena to go to next.
        /// </summary>
        [Editable(bCopyTransactable = true)]
        [DiskSerializable]
        public string NextArenaName;

        public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            // Winner list holds the single index 0.
            DynamicArray<int> indices = new DynamicArray<int>( 1 );
            indices.Add( 0 );
             GameType.WinnerDescription desc = new GameType.WinnerDescription();
            desc.Text = "Eddy";
             // One name only, matching the one-entry index list.
             desc.bMultipleNames = false;
 
            // Completion is posted to the system thread with the scripted next arena name.
            ThreadMessageManager.GetManager().SendMessage(new ArenaCompletedMessage(world.TheArena.Name, EGameType.OldCampaign, desc, indices, Color.White,
                NextArenaName, EThreadID.Simulation, EThreadID.Simulation));

        }
    }
}
