/*
 * Five pairs of colors, each a color to replace and its replacement, with every field marked
 * DiskSerializable; the pairs are separate numbered fields, so a sixth pair would need two new
 * fields.
 */
using Microsoft.Xna.Framework;
using GameWork.Serialization;
using GameWork;

namespace Inversion2D
{
    public struct ShaderReplacementColors
    {
        [DiskSerializable]
        public Color ColorToReplace1, ReplacementColor1;
        [DiskSerializable]
        public Color ColorToReplace2, ReplacementColor2;
        [DiskSerializable]
        public Color ColorToReplace3, ReplacementColor3;
        [DiskSerializable]
        public Color ColorToReplace4, ReplacementColor4;
        [DiskSerializable]
        public Color ColorToReplace5, ReplacementColor5;
    }
}
