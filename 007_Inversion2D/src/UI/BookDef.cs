using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D.UI
{
    /// <summary>
    /// Every field is marked DiskSerializable, so renaming or removing one can stop saved
    /// definitions from loading back into it.
    /// </summary>
    public class BookDef
    {
        [Serialization.DiskSerializable]
        public string Name;
        [Serialization.DiskSerializable]
        public string ModelName;
        [Serialization.DiskSerializable]
        public string TextureName;
        [Serialization.DiskSerializable]
        public string FrameTextureName;
        [Serialization.DiskSerializable]
        public float TitleLocation;
        [Serialization.DiskSerializable]
        public float QuoteLocation;
        /// <summary>
        /// The quote colour is read from saved data with the rest, not computed.
        /// </summary>
        [Serialization.DiskSerializable]
        public Color QuoteColor;
    }
}
