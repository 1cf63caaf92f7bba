/*
 * A plain data record holding a book's name, model, texture and frame texture names, title and
 * quote locations and quote colour, with every field tagged by GameWork's DiskSerializable
 * attribute and no logic of its own.
 */
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D.UI
{
    public class BookDef
    {
        [GameWork.Serialization.DiskSerializable]
        public string Name;
        [GameWork.Serialization.DiskSerializable]
        public string ModelName;
        [GameWork.Serialization.DiskSerializable]
        public string TextureName;
        [GameWork.Serialization.DiskSerializable]
        public string FrameTextureName;
        [GameWork.Serialization.DiskSerializable]
        public float TitleLocation;
        [GameWork.Serialization.DiskSerializable]
        public float QuoteLocation;
        /// <summary>
        /// Color is the XNA Framework struct brought in by the first using directive.
        /// </summary>
        [GameWork.Serialization.DiskSerializable]
        public Color QuoteColor;
    }
}
