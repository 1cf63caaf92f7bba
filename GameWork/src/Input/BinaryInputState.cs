/*
 * Holds the per-frame state of one on/off control: whether it is down now and was down last frame,
 * the press, release and tap edges derived from those, and the times of the last press, release
 * and tap. A value can also be built from an analog state by applying a threshold to its current
 * and previous positions. MergeWith combines two sources so that either one pressing counts as
 * pressed.
 */
using System;
using System.Linq;

namespace GameWork.Input
{
    public struct BinaryInputState
    {
        // FLAGS
        public bool bDepressed;
        public bool bDepressedLastFrame;
        public bool bPressedThisFrame;
        public bool bReleasedThisFrame;
        public bool bTappedThisFrame;
        // END FLAGS

        // TIMES
        public float LastPressTime;
        public float LastReleaseTime;
        public float LastTapTime;
        // END TIMES
        // TIME MODIFIERS
        public float TapMaxDuration;

        /// <summary>
        /// Timing fields and the tap flag are left at zero, because an analog state carries no
        /// press history.
        /// </summary>
        public BinaryInputState(AnalogInputState analog, float threshold)
        {
            bDepressed = analog.IsDepressed(threshold);
            bDepressedLastFrame = analog.WasDepressedLastFrame(threshold);
            bPressedThisFrame = bDepressed && !bDepressedLastFrame;
            bReleasedThisFrame = !bDepressed && bDepressedLastFrame;
            bTappedThisFrame = false;

            LastPressTime = 0.0f;
            LastReleaseTime = 0.0f;
            LastTapTime = 0.0f;

            TapMaxDuration = 0.0f;
        }

        /// <summary>
        /// TapMaxDuration is in seconds: a hold from press to release of 0.25 s or less counts as a
        /// tap in PlayerInputState.
        /// </summary>
        public void Init()
        {
            bDepressed = false;
            bDepressedLastFrame = false;
            bPressedThisFrame = false;
            bReleasedThisFrame = false;
            bTappedThisFrame = false;

            LastPressTime = 0.0f;
            LastReleaseTime = 0.0f;
            LastTapTime = 0.0f;

            TapMaxDuration = 0.25f;
        }

        public void MergeWith(ref BinaryInputState other)
        {
            // The press edge is taken per side before the OR. Example: this side held in both
            // frames and the other newly pressed gives true here, but after the OR both merged
            // flags would be true and the press would be lost.
            bPressedThisFrame = (bDepressed && !bDepressedLastFrame) || (other.bDepressed && !other.bDepressedLastFrame);
            bDepressed = bDepressed || other.bDepressed;
            bDepressedLastFrame = bDepressedLastFrame || other.bDepressedLastFrame;
            // Uses the merged flags, so a release fires only when both sides are up now and at
            // least one was down last frame.
            bReleasedThisFrame = !bDepressed && bDepressedLastFrame;
            bTappedThisFrame = bTappedThisFrame || other.bTappedThisFrame;
            LastPressTime = Math.Max(LastPressTime, other.LastPressTime);
            LastReleaseTime = Math.Max(LastReleaseTime, other.LastReleaseTime);
            LastTapTime = Math.Max(LastTapTime, other.LastTapTime);
        }
    }
}
