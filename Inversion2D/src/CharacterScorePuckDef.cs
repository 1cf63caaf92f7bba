using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    /// <summary>
    /// A too-specific class for encapsulating fighter-specific score puck visual properties.
    /// </summary>
    public struct CharacterScorePuckDef
    {
        /// <summary>
        /// Per-fighter sprite index, text colour and replacement colours for the score puck.
        /// </summary>
        [DiskSerializable]
        public int SpriteIndex;
        [DiskSerializable]
        public Color TextColor;
        [DiskSerializable]
        public ShaderReplacementColors ReplacementColors;
    }
}
