/*
 * Frame rate counter registered as a simulation non-determinism source whose four declared
 * interface members do nothing.
 */
using GameWork.Serialization;

namespace GameWork
{
    class SimFrameRateCounter : FrameRateCounter, ISimNonDeterminismSource
    {
        public void ClearSimRecord() { }
        public void Serialize(DataSerializer serializer) { }
        
        public void EnablePlaybackMode() { }
        public void DisablePlaybackMode() { }
    }
}
