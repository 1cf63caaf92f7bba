using GameWork.Animation;
using System;
using Microsoft.Xna.Framework;
using System.Xml;
using Microsoft.Xna.Framework.Content;
using GameWork.Types;

namespace GameWork.Animation
{
    // A second design of AnimFilterNode (TimeSampling, XMLHelpers exist nowhere); AnimFilterNode.cs is the one built.
#if ANIMFILTERNODE_XML
    /// <summary>
    /// Base for nodes in an animation graph; subclasses implement UpdateAnimation and receive time
    /// already scaled by SpeedMultiplier.
    /// </summary>
    public abstract class AnimFilterNode
    {
        public string Name;

        public float SpeedMultiplier = 1.0f;
        public TimeSampling Sampling = TimeSampling.DEFAULT;

        public bool ResetsTimeOnEnter ()
        {
            return true;
        }

        public bool ResetsTimeOnExit ()
        {
            return false;
        }

        public void TickAnimation (AnimationStack animStack, Object target, AnimationEntry animEntry, float deltaTime)
        {
            // Scaling happens here so every subclass sees the same scaled delta, e.g. 0.016 s at
            // multiplier 2 arrives as 0.032 s.
            UpdateAnimation (animStack, target, animEntry, deltaTime * SpeedMultiplier);
        }

        protected abstract void UpdateAnimation (AnimationStack animStack, Object target, AnimationEntry animEntry, float deltaTime);

        public virtual void SaveToXML (XmlElement e, ContentManager content)
        {
            XMLHelpers.WriteStringChild (e, "Name", Name);
            XMLHelpers.WriteFloatChild (e, "SpeedMultiplier", SpeedMultiplier);
            XMLHelpers.WriteStringChild (e, "TimeSampling", Sampling.ToString ());
        }

        /// <summary>
        /// Each field keeps its current value when its child element is absent, so partial XML
        /// leaves defaults intact.
        /// </summary>
        public virtual void LoadFromXML (XmlElement e, ContentManager content)
        {
            Name = XMLHelpers.ReadStringChild (e, "Name", Name);
            SpeedMultiplier = XMLHelpers.ReadFloatChild (e, "SpeedMultiplier", SpeedMultiplier);
            string samplingStr = XMLHelpers.ReadStringChild (e, "TimeSampling", Sampling.ToString ());
            // Parsing is case-sensitive and throws if the stored name matches no TimeSampling
            // member.
            Sampling = (TimeSampling)Enum.Parse (typeof (TimeSampling), samplingStr, false);
        }
    }

#endif

    public class AnimFilterNodeFlipbook : AnimFilterNode
    {
        /// <summary>
        /// Throws a NullReferenceException unless the stack is an AnimationStackFlipbook; the node
        /// only registers itself and the flipbook stack does the playback.
        /// </summary>
        protected override void UpdateAnimation (AnimationStack animStack, Object target, AnimationEntry animEntry, float deltaTime)
        {
            (animStack as AnimationStackFlipbook).ActiveNodeStack.Add (this);
        }
    }
}
