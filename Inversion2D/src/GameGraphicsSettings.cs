/*
 * Game-specific graphics options layered on the engine's graphics config, all saved to disk.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class GameGraphicsSettings : GameWork.GraphicsConfig
    {
        [DiskSerializable]
        public bool FancyPaperGrain = false;

        [DiskSerializable]
        [Editable]
        public EControllerImageType ControllerImageType;
        
        [DiskSerializable]
        [Editable(Min=0.0, Max=1.0)]
        public float BackgroundSaturation = 1.0f;

        /// <summary>
        /// 1 &lt;&lt; 14 is 16384 particles.
        /// </summary>
        [DiskSerializable]
        public int DustParticleCount = 1 << 14;

        [DiskSerializable]
        public bool ShowGlows = true;

        // Four possible gibs per player, play up to 2 players at a time.
        [DiskSerializable]
        public int MaxGibs = 4 * 2;
    }
}
