/*
 * Computes time-scale factors for the game from a master speed and a set of temporary "time
 * bubbles" that slow or speed time. Callers add bubbles, call Update each frame to age and drop
 * expired ones, and query either the global factor or a factor at a 2D position. Bubbles with
 * InnerRadius float.MaxValue count as global and are used only by the global query; all others are
 * local, scaled by distance. Each bubble eases in over 0.15 s and eases out near its end.
 * Overlapping bubbles do not stack: the lowest factor wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D
{
    /// <summary>
    /// MasterTimeSpeed multiplies every factor returned; with no bubbles a non-positive value is
    /// replaced by 1.
    /// </summary>
    public class GameSpeedManager
    {
        public float MasterTimeSpeed = 1.0f;

        // This manages a set of time bubbles

        private DynamicArray<TimeBubble> TimeBubbles = new DynamicArray<TimeBubble>(10);

        private struct TimeBubble
        {
            public float Speed;

            public float Duration;
            public float TimeRemaining;

            public float InnerRadius;   // min radius for local effect
            public float OuterRadius;   // max radius for local effect
            public Vector3 Center;      // center position for local effect

            public TimeBubble(float speed, float duration, float innerRadius, float outerRadius, Vector3 center)
            {
                Speed = speed;
                Duration = duration;
                TimeRemaining = duration;
                InnerRadius = innerRadius;
                OuterRadius = outerRadius;
                Center = center;
            }
        }

        public void AddTimeBubble(float speed, float duration, float innerRadius, float outerRadius, Vector3 center)
        {
            TimeBubbles.Add(new TimeBubble(speed, duration, innerRadius, outerRadius, center));
        }

        public void Reset()
        {
            TimeBubbles.Count = 0;
        }

        public void Update(float deltaTime)
        {
            // Expired bubbles are removed in place; i is stepped back so the element now in slot i
            // is checked next.
            for (int i = 0; i < TimeBubbles.Count; i++)
            {
                TimeBubbles.Data[i].TimeRemaining = System.Math.Max(TimeBubbles[i].TimeRemaining - deltaTime, 0);

                if (TimeBubbles[i].TimeRemaining <= 0)
                {
                    TimeBubbles.Remove(i);
                    --i;
                }
            }
        }

        public float GetTimeFactorLocal(Vector2 pos)
        {
            return GetTimeFactorLocal(new Vector3(pos, 0));
        }
        /// <summary>
        /// Only the XY plane is supported; Z must be near 0.
        /// </summary>
        public float GetTimeFactorLocal(Vector3 pos)
        {
            Logger.Assert(System.Math.Abs(pos.Z) < 0.01f, "GameSpeedManager does not support 3D positions");

            if (TimeBubbles.Count == 0)
                return (MasterTimeSpeed > 0) ? MasterTimeSpeed : 1.0f;

            // find the most relevant time bubble that affects this position

            float speedFactor = 1;

            for (int i = 0; i < TimeBubbles.Count; i++)
            {
                TimeBubble bubble = TimeBubbles[i];

                // Global bubbles are skipped here and handled only by GetTimeFactorGlobal.
                if (bubble.InnerRadius != float.MaxValue)
                {
                    float temporalMagnitude = GetBubbleTimeAttenuation(ref bubble);
                    float distanceMagnitude = GetBubbleDistanceAttenuation(ref pos, ref bubble);
                    float totalMagnitude = temporalMagnitude * distanceMagnitude;

                    // Lerp from normal speed toward the bubble's speed by the combined strength,
                    // e.g. speed 0.25 at strength 0.9 gives 0.325.
                    float currentBubbleSpeedFactor = MiscMath.Lerp(1.0f, bubble.Speed, totalMagnitude);

                    speedFactor = System.Math.Min(speedFactor, currentBubbleSpeedFactor);
                }
            }

            return speedFactor * MasterTimeSpeed;
        }

        public float GetTimeFactorGlobal()
        {
            if (TimeBubbles.Count == 0)
                return (MasterTimeSpeed > 0) ? MasterTimeSpeed : 1.0f;

            float speedFactor = 1;

            for (int i = 0; i < TimeBubbles.Count; i++)
            {
                TimeBubble bubble = TimeBubbles[i];

                // only apply time bubbles that are defined as global
                if (bubble.InnerRadius == float.MaxValue)
                {
                    float temporalMagnitude = GetBubbleTimeAttenuation(ref bubble);
                    float totalMagnitude    = temporalMagnitude;

                    float currentBubbleSpeedFactor = MiscMath.Lerp(1.0f, bubble.Speed, totalMagnitude);

                    speedFactor = System.Math.Min(speedFactor, currentBubbleSpeedFactor);
                }
            }

            return speedFactor * MasterTimeSpeed;
        }

        /// <summary>
        /// Full strength within InnerRadius, then falls linearly to 0 at OuterRadius; the divisor
        /// is floored at 0.001 when the radii are equal.
        /// </summary>
        private static float GetBubbleDistanceAttenuation(ref Vector3 pos,  ref TimeBubble bubble)
        {
            float distanceMagnitude = 1;

            float distanceToBubbleCenter = (pos - bubble.Center).Length();
            if (distanceToBubbleCenter > bubble.InnerRadius)
            {
                distanceMagnitude = (bubble.OuterRadius - distanceToBubbleCenter) / System.Math.Max((bubble.OuterRadius - bubble.InnerRadius), 0.001f);
            }

            return distanceMagnitude;
        }

        /// <summary>
        /// E.g. duration 0.75: elapsed 0.075 gives 0.5; at 0.45 s remaining the ease-out span is
        /// min(0.5, 0.6) = 0.5, giving 0.9, falling to 0 at expiry.
        /// </summary>
        private static float GetBubbleTimeAttenuation(ref TimeBubble bubble)
        {
            float temporalMagnitude;

            const float cEaseInTime = 0.15f;    // ease in over 0.15 seconds

            float elapsed = MiscMath.Clamp(bubble.Duration - bubble.TimeRemaining, 0, bubble.Duration);

            if (elapsed < cEaseInTime)
            {
                temporalMagnitude = elapsed / cEaseInTime;
            }
            else
            {
                float startEaseOutTime = System.Math.Min(0.5f, bubble.Duration - cEaseInTime);
                temporalMagnitude = MiscMath.Clamp(bubble.TimeRemaining / startEaseOutTime, 0, 1);
            }

            return temporalMagnitude;
        }
    }
}
