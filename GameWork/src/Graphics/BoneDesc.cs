using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork.Serialization;

namespace GameWork.Graphics
{
    /// <summary>
    /// Contains a visual description of a SpriteSkeleton bone.
    /// </summary>
    public struct BoneVisualDesc
    {
        /// <summary>
        /// Texture of the sprite to be rendered.
        /// </summary>
        [DiskSerializable] public string TextureName;

        /// <summary>
        /// Pixel of the sprite's top left.
        /// </summary>
        [DiskSerializable] public Vector2 SpriteTopLeft;

        /// <summary>
        /// Pixel of the sprite's bottom right.
        /// </summary>
        [DiskSerializable] public Vector2 SpriteBottomRight;
    }

    /// <summary>
    /// Bones form a tree through ParentIndex. Angle is absolute for a bone with no parent and
    /// relative to the parent otherwise.
    /// </summary>
    public struct BoneDesc
    {
        /// <summary>
        /// Length of the bone in pixels.
        /// </summary>
        public float Length;

        /// <summary>
        /// Angle of the bone. This is either an absolute angle (if the bone has no parents) or relative to the parent if one exists.
        /// </summary>
        public float Angle;

        /// <summary>
        /// Index of the bone to which this one is attached.
        /// </summary>
        public int ParentIndex;

        /// <summary>
        /// This is here to encapsulate our visual representation of thebone.
        /// </summary>
        public Material SpriteMaterial;

        /// <summary>
        /// Basic description of the bone sprite. (needed for resets)
        /// </summary>
        public BoneVisualDesc SpriteDesc;

        /// <summary>
        /// Allows for different rendering depending on whether we want to draw certain types of bones for developer-specific use. 
        /// </summary>
        public bool bHidden;
    }
}
