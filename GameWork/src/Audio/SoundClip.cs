using Microsoft.Xna.Framework.Audio;

using GameWork.Serialization;

namespace GameWork.Audio
{
    /// <summary>
    /// A playable sound option. Probability is a relative weight among clips.
    /// </summary>
    public struct SoundClip
    {
        // SoundClip effect for an event
        [DiskSerializable] public string Name;    // Assumes path is Content/Audio/
        
        /// <summary>
        /// Relative volume to play a sound.
        /// </summary>
        [DiskSerializable] public float Volume;

        /// <summary>
        /// Likelihood of being played. All values of 0 work as 1
        /// </summary>
        [DiskSerializable] public float Probability;
        /// <summary>
        /// Not disk-serialized. It is filled at runtime, presumably as a running sum of Probability
        /// across clips for weighted choice.
        /// </summary>
        public float AccumulatedProbability;
    }
}
