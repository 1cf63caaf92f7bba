using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GameWork.Input
{
    [System.Serializable]
    public struct InputButtonRequirement
    {
        // Attributes
        public EInputButton RealButton;       // The real button (only set if we need a polling-type event)
        public Keys RealKey;        // The real keyboard button to check
        public EButtonPressType PressType; // Type of button press

        // Some optional parameters
		public float AnalogThreshold;		// Should be zeroed out for setting new bindings
        /// <summary>
        /// Expected to lie in [0, 1].
        /// </summary>
        public float AnalogScale;           // [0.0f, 1.0f] determines the actual scale.
        /// <summary>
        /// Bounds on how long the button is held for the requirement to count.
        /// </summary>
        public float MinDuration;           // Minimum activation time
        public float MaxDuration;           // Maximum activation time
    }
}
