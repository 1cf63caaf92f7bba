/*
 * Holds tuning values for a computer-controlled character, with its character definition and an
 * on/off flag set by Enable and Disable and read by IsEnabled.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class AICharacter
    {
        /// <summary>
        /// Starts false, so a new instance reports disabled until Enable is called.
        /// </summary>
        private bool bEnabled = false;

        public CharacterDefinition CharDef;

        public float Aggressiveness;
        public float ScissorsFavoritism;
        public float InkFavoritism;

        public float Vindictiveness;

        public void Enable()
        {
            bEnabled = true;
        }

        public void Disable()
        {
            bEnabled = false;
        }

        public bool IsEnabled()
        {
            return bEnabled;
        }
    }
}
