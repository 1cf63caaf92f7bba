using System;

namespace GameWork.Audio
{
    /// <summary>
    /// A music track and how to play it, as given in screen and arena files.
    /// </summary>
    public class MusicPreset
    {
        public string Name;
        public float Volume = 1.0f;
        /// <summary>
        /// Seconds to fade in on play and out on stop; 0 switches at once.
        /// </summary>
        public float FadeDuration;
        public bool bLooping;
    }
}
