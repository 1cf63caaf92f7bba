/*
 * Describes one arena: display name, file, book, preview image, description text, quote and play
 * size, all marked for disk serialization.
 */
using GameWork.Serialization;

namespace Inversion2D.MainLoop
{
    public struct ArenaDesc
    {
        [DiskSerializable]
        public string FriendlyName;

        [DiskSerializable]
        public string Filename;

        [DiskSerializable]
        public string BookName;

        [DiskSerializable]
        public string PreviewImageName;

        [DiskSerializable]
        public string Description;
        [DiskSerializable]
        public string Quote;

        [DiskSerializable]
        public float PlaySize;
    }
}
