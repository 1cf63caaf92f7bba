/*
 * Satisfies ISimNonDeterminismSource with empty members, so clearing records, serializing and
 * switching playback mode all have no effect.
 */
using Microsoft.Xna.Framework;
using GameWork.Serialization;

namespace GameWork
{
    class SimRandomNumberGenerator : ISimNonDeterminismSource
    {
        public void ClearSimRecord()
        {
        }
        public void Serialize(GameWork.Serialization.DataSerializer serializer)
        {
        }
        public void EnablePlaybackMode()
        {
        }

        public void DisablePlaybackMode()
        {
        }

    }
}
