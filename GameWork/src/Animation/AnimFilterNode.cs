/*
 * Drives one weighted animation layer. Each Update looks up the named entry, eases Weight toward
 * TargetWeight, advances AnimationTime by the node and entry speeds combined, wraps or clamps that
 * time, and hands sampling to the subclass's UpdateAnimation. Play sets the target weight to 1 and
 * picks a start time. Near the end of a clip, Update either drops TargetWeight to 0 or freezes
 * AnimationSpeed, and IsIdle reports either case. Init should run first so AnimationSpeed starts
 * at 1 instead of the default 0.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Animation
{
    public abstract class AnimFilterNode
    {
        /// <summary>
        /// Chooses the sampling rule in Update's switch; a value with no case throws.
        /// </summary>
        public enum ENodeType
        {
            BlendInAnim
        }
        public ENodeType NodeType;
        public string AnimationName;
        public string Animation2Name;
        /// <summary>
        /// Moves toward TargetWeight at 1/WeightBlendDuration per second; at or below 0, Update
        /// skips time advance and sampling.
        /// </summary>
        public float Weight;
        public float TargetWeight;
        /// <summary>
        /// Seconds for a full 0-to-1 change; 0 is floored to 0.00001, so the weight jumps to its
        /// target in one step.
        /// </summary>
        public float WeightBlendDuration;
        public float AnimationTime;
        public float AnimationSpeed;
        /// <summary>
        /// For non-looped entries, clamps time at the clip edge and stops instead of fading out.
        /// </summary>
        public bool bRetainLastFrame;

        public virtual void Init()
        {
            ResetAnimation();
        }

        /// <summary>
        /// Leaves AnimationName and bRetainLastFrame as they were.
        /// </summary>
        public virtual void ResetAnimation()
        {
            Weight = 0.0f;
            TargetWeight = 0.0f;
            WeightBlendDuration = 0.0f;
            AnimationTime = 0.0f;
            AnimationSpeed = 1.0f;
        }

        public void Update(
            AnimationStack animStack,
            object target,
            Dictionary<string, AnimationEntry> animDictionary,
            float deltaTime)
        {
            // An unknown name leaves every field untouched, Weight included.
            if (!animDictionary.ContainsKey(AnimationName))
            {
                return;
            }
            var animEntry = animDictionary[AnimationName];

            CacheAnimationData(target, animEntry);

            // speeding or slowing down blending
            float deltaWeight = deltaTime / Math.Max(WeightBlendDuration, 0.00001f);
            // Example: deltaTime 0.016 with a duration of 0.2 gives a step of 0.08, so the weight
            // goes from 0 to 1 in about 13 frames, with the last step snapping exactly to the
            // target.
            float differenceWeight= TargetWeight - Weight;
            if (Math.Abs(differenceWeight) <= deltaWeight)
            {
                Weight = TargetWeight;
            }
            else
            {
                Weight = Weight + Math.Sign(differenceWeight) * deltaWeight;
            }
            Logger.Assert( MiscMath.IsFinite(Weight), "Nan created in AnimFilterNodeWeight");

            // Don't update values if there's nothing going on
            if (Weight <= 0.0f)
            {
                // A faded-out node keeps its AnimationTime frozen here.
                return;
            }

            // advance time
            float animationSpeed = AnimationSpeed * animEntry.Speed;
            // Example: node speed 2 and entry Speed 0.5 advance time at 1x.
            AnimationTime += deltaTime * animationSpeed;

            // Handle end of time if it needs to loop
            if (animEntry.IsLooped)
            {
                var animStartTime = animEntry.GetStartTime();
                var animEndTime = animEntry.GetEndTime();
                var loopTime = (animEndTime - animStartTime);
                // Example: with start 0, end 2 and time 2.3 at a positive speed, one pass gives
                // 0.3; the loop handles steps longer than a whole clip.
                while (AnimationTime > animEndTime && (AnimationSpeed > 0.0f))
                {
                    AnimationTime -= loopTime;
                }
                while (AnimationTime < animStartTime && (AnimationSpeed < 0.0f))
                {
                    AnimationTime += loopTime;
                }       
            }

            // Defensively copy speed because it will be set to 0.0f when we don't want to move time forward further
            // because we are retaining last frame
            float animationSpeedZeroSafe = animationSpeed;

            // Specialized sampling logic by type
            ENodeType Rule = NodeType;
            switch (Rule)
            {
            case ENodeType.BlendInAnim:
                // Sampling sees time after the loop wrap but before the end-of-clip clamp below.
                UpdateAnimation(animStack, target, animEntry, deltaTime);
                break;
            default:
                throw new NotImplementedException("Unknown anim node type: " + NodeType);
            }

            // Handle hold blended time
            if (!animEntry.IsLooped)
            {
                float animStartTime = animEntry.GetStartTime();
                float animEndTime = animEntry.GetEndTime();

                // Out of data
                if (bRetainLastFrame)
                {
                    // Direction comes from the combined speed, not the node speed alone.
                    if (animationSpeedZeroSafe >= 0.0f)
                    {
                        if (AnimationTime >= animEndTime)
                        {
                            AnimationTime = animEndTime;
                            // Zero speed makes IsIdle true while Weight stays, holding the last
                            // pose.
                            AnimationSpeed = 0.0f;
                            return;
                        }
                    }
                    else
                    {
                        if (AnimationTime <= animStartTime)
                        {
                            AnimationTime = animStartTime;
                            AnimationSpeed = 0.0f;
                            return;
                        }
                    }
                }
                else if((0.0f != TargetWeight) && (0.0f != AnimationSpeed))
                {
                    // When fading out at end of animation (w/ variable fade out rate)
                    float animTimeFadingOut = animEndTime + animEntry.HoldTime - animEntry.BlendOutTime;
                    // Example: end 2, HoldTime 0.5 and BlendOutTime 0.4 start the fade at 2.1; at
                    // time 2.2 the duration is 0.3, so the weight reaches 0 at 2.5.
                    if (animationSpeedZeroSafe >= 0.0f)
                    {
                        if (AnimationTime >= animTimeFadingOut)
                        {
                            TargetWeight = 0.0f;
                            WeightBlendDuration = Math.Max(animEndTime + animEntry.HoldTime - AnimationTime, 0.00001f);
                        }
                    }
                    else
                    {
                        // Mirror case for reverse play: the fade starts BlendOutTime after the
                        // clip start and lasts for the time remaining down to the start.
                        if (AnimationTime <= animStartTime + animEntry.BlendOutTime)
                        {
                            TargetWeight = 0.0f;
                            WeightBlendDuration = Math.Max(AnimationTime - animStartTime, 0.00001f);
                        }
                    }
                }
            }
            return;
        }

        public bool IsIdle()
        {
            // True when fully faded out or when time is frozen.
            return (0.0f == Weight && 0.0f == TargetWeight) || (0.0f == AnimationSpeed);
        }

        abstract protected void UpdateAnimation(AnimationStack animStack, object target, AnimationEntry animEntry, float deltaTime);
        
        /// <summary>
        /// Weight is not reset, so the blend rises from its current value over the existing
        /// WeightBlendDuration. If bStartFromBeginning is false, the current time is kept.
        /// </summary>
        public virtual void Play(AnimationEntry anim, float speed, bool bStartFromBeginning)
        {
            TargetWeight = 1.0f;
            AnimationName = anim.Name;
            AnimationSpeed = speed;
            if (bStartFromBeginning)
            {
                if (speed >= 0.0f)
                {
                    AnimationTime = anim.GetStartTime();
                }
                else
                {
                    AnimationTime = anim.GetEndTime();
                }
            } 
        }

        /// <summary>
        /// Called on every Update that finds the entry, before any weight or time change.
        /// </summary>
        protected virtual void CacheAnimationData(object target, AnimationEntry animEntry)
        {
        }
    }
}
