/*
 * Settings for a tiled sprite animation: material, texture, size, tint colour, duration, looping,
 * tile counts on each axis and the render passes it belongs to.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Serialization;

namespace GameWork.Graphics
{
    public struct SimpleSpriteAnimationTemplate
    {
        /// <summary>
        /// Every field here carries DiskSerializable, so the whole template is stored on disk.
        /// </summary>
        [DiskSerializable] public Material Material;
        [DiskSerializable] public string Texture;
        [DiskSerializable] public Vector2 Size;
        [DiskSerializable] public Color Color;
        [DiskSerializable] public float AnimationDuration;        // Length of the particle.
        [DiskSerializable] public bool bLooping;
        [DiskSerializable] public int TilesX;        // The X Tiles
        [DiskSerializable] public int TilesY;        // The Y Tiles
        [DiskSerializable] public RenderCamera.ERenderPass RenderPasses;
    }

}
