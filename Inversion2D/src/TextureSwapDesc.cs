using GameWork.Serialization;
using GameWork;

// NCrunch pragmas
#pragma warning disable 1591   // Disable "missing XML comment" warning

namespace Inversion2D
{
    /// <summary>
    /// Describes a request to swap one mesh's texture for some other texture.
    /// </summary>
    public struct TextureSwapDesc
    {
        /// <summary>
        /// Original names the texture to replace, and Replacement names the texture used in its
        /// place.
        /// </summary>
        public string Original;
        public string Replacement;
    }
}
