/*
 * Moves the triggering fighter to a render layer, where a negative layer stands for the arena's
 * fighter layer.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class SetFighterLayerAction : ScriptableAction
    {
        [DiskSerializableAttribute]
        public int Layer;
     
        public SetFighterLayerAction(int layer, EActionStimulusEvent ev)
        {
            // Fires only for fighter sources and only on the given events.
            this.Stimuli.EventFilter = ev;
            this.Stimuli.SourceFilter = EActionStimulusSource.Fighter;
            this.Layer = layer;
        }

        protected SetFighterLayerAction() 
        {
        }

        public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            Fighter fighter = source as Fighter;

            // Sources that are not fighters are ignored.
            if (fighter == null)
            {
                return;
            }

            int LayerIndex = Layer;

            // For example, Layer -1 resolves to the arena's FighterLayer at activation time.
            if (LayerIndex < 0)
            {
                LayerIndex = (int)world.TheArena.Properties.FighterLayer;
            }

            fighter.SetRenderLayer((uint)LayerIndex);
        }
    }
}
