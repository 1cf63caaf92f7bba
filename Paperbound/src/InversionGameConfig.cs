/*
 * Game-specific config settings that add one disk-serialized string, LaunchLevel, and clear no
 * references.
 */
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class InversionGameConfig : ConfigSettings
    {
        public override void ClearReferences()
        {
        }

        [DiskSerializable]
        public string LaunchLevel;
    }
}
