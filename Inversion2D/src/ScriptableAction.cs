/*
 * Base for scripted actions that fire on a stimulus. AcceptsStimulus matches the event and source
 * against bit-mask filters, AreConditionsMet requires every condition to pass, and Activate
 * performs the effect. EnableInversionAction copies its flag into the triggering fighter's
 * controller settings.
 */
using GameWork;
using GameWork.Audio;
using Microsoft.Xna.Framework;
using GameWork.Graphics;
using GameWork.Serialization;

namespace Inversion2D
{
    public abstract class ScriptableAction
    {
        [EditableAttribute]
        [DiskSerializableAttribute]
        public ActionStimulus Stimuli;

        [EditableAttribute(bCopyTransactable = true)]
        [DiskSerializableAttribute]
        public DynamicArray<ScriptableActionCondition> Conditions;

        public abstract void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source);

        public bool AcceptsStimulus(EActionStimulusEvent stimulusEvent, EActionStimulusSource source)
        {
            // Both masks must share a set bit with their filters, so a matching event from a
            // filtered-out source is rejected.
            bool bAccepted = (0 != (stimulusEvent & Stimuli.EventFilter) && (0 != (source & Stimuli.SourceFilter)));
            return bAccepted;
        }

        public bool AreConditionsMet(EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            // A missing list, like an empty one, makes the action unconditional.
            if (Conditions == null)
            {
                return true;
            }

            foreach (ScriptableActionCondition c in Conditions)
            {
                if (!c.IsConditionMet(stimulusEvent, owner, source))
                {
                    return false;
                }
            }

            return true;
        }

        public virtual void PostLoad(Arena arena)
        {
        }
    }

    [EditorVisible]
    public class EnableInversionAction : ScriptableAction
    {
        [EditableAttribute]
        [DiskSerializableAttribute]
        public bool EnableInversion;

        public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            // Treats the source as a Fighter.
            Fighter fighter = (Fighter)source;
            fighter.Controller.Settings.bInvertAllowed = EnableInversion;
        }
    }
}
