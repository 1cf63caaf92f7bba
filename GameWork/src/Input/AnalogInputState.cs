/*
 * Holds the per-frame state of one analog control: its current and previous position, its deadzone
 * and change thresholds, and flags derived from them. The struct only stores these values, and
 * PlayerInputState fills them in each frame. Reads return copies.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace GameWork.Input
{
    public struct AnalogInputState
    {
        // Threshold configuration
        public float DeadzoneThreshold;
        public float ChangeThreshold;

        // flags
        // input value is within threshold
        public bool bEquilibrium; // value is zero
        public bool bEquilibriumLastFrame;
        /// <summary>
        /// Derived from the deadzone flag. A default-constructed value has bEquilibrium false, so
        /// it reads as depressed until Init or an update sets the flag.
        /// </summary>
        public bool bDepressed { get { return !bEquilibrium; } }
        public bool bDepressedLastFrame { get { return !bEquilibriumLastFrame; } }

        /// <summary>
        /// Compares squared lengths, so no square root is needed. With threshold 0.5 and position
        /// (0.6, 0.8), 1.0 &gt; 0.25, so the control counts as depressed.
        /// </summary>
        public bool IsDepressed(float analogThreshold) { return Position.LengthSquared() > analogThreshold * analogThreshold; }
        public bool WasDepressedLastFrame(float analogThreshold) { return PositionLastFrame.LengthSquared() > analogThreshold * analogThreshold; }

        // sort of binary pressed flags?
        public bool bChangedThisFrame; // changed from last frame and above 'ChangeThreshold'
        public bool bIncreasedThisFrame;
        public bool bDecreasedThisFrame;

        // Values
        public Vector2 Position;
        public Vector2 PositionLastFrame;

        /// <summary>
        /// Uses the one value for both the deadzone and the change threshold, whereas Init uses
        /// 0.05 for each.
        /// </summary>
        public AnalogInputState(float SensitivityThreshold)
        {
            DeadzoneThreshold = SensitivityThreshold;
            ChangeThreshold = SensitivityThreshold;

            bEquilibrium = true;
            bEquilibriumLastFrame = true;
            bChangedThisFrame = false;
            bIncreasedThisFrame = false;
            bDecreasedThisFrame = false;

            Position = new Vector2(0.0f, 0.0f);
            PositionLastFrame = new Vector2(0.0f, 0.0f);
        }

        public void Init()
        {
            DeadzoneThreshold = 0.05f;
            ChangeThreshold = 0.05f;

            bEquilibrium = true;
            bEquilibriumLastFrame = true;
            bChangedThisFrame = false;
            bIncreasedThisFrame = false;
            bDecreasedThisFrame = false;

            Position = new Vector2(0.0f, 0.0f);
            PositionLastFrame = new Vector2(0.0f, 0.0f);
        }
    }
}
