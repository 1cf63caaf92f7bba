using System;

using GameWork.Threading;
using GameWork.Types;

using Microsoft.Xna.Framework;

namespace GameWork.Graphics
{
    /// <summary>
    /// One sprite queued for the batcher. SortKey packs layer (bits 32-39), material handle
    /// (bits 16-31) and texture handle (bits 0-15; 0 = no texture).
    /// </summary>
    public struct Sprite2D
    {
        public UInt64 SortKey;
        public RenderCamera.ERenderPass RenderPasses;
        public uint LayerIndex;
        public Vector2 XAxis;
        public Vector2 Size;
        public Vector2 Center;
        public Color Color;
        public Vector4 CustomData;
    }

    /// <summary>
    /// Game-thread side of the sprite batcher. Materials and textures are registered once and
    /// referred to by handle (material 0 is the default sprite material, texture 0 is none); the
    /// sprites drawn each frame are handed to the render object by Propagate.
    /// </summary>
    public class SpriteBatcher2DControlProxy : RenderControlProxy
    {
        protected DynamicArray<Sprite2D> Sprites = new DynamicArray<Sprite2D>(500);
        protected DynamicArray<SpriteBatcher2D.MaterialEntry> Materials = new DynamicArray<SpriteBatcher2D.MaterialEntry>(100);
        protected DynamicArray<SpriteBatcher2D.TechniqueEntry> Techniques = new DynamicArray<SpriteBatcher2D.TechniqueEntry>(100);
        protected DynamicArray<String> Textures = new DynamicArray<String>(100);

        public SpriteBatcher2DControlProxy(Scene scene) : base(scene)
        {
            RegisterMaterial(new Material(SpriteBatcher2D.DefaultEffectName, null));
            SetRenderFlags();
        }

        public override ThreadedRenderObject CreateRenderObject()
        {
            return new SpriteBatcher2D(this);
        }

        /// <summary>
        /// The renderer expects the batcher first among the sorted render objects, so it takes the
        /// lowest layer and sort order.
        /// </summary>
        public void SetRenderFlags()
        {
            RenderFlags.Layer = 0;
            RenderFlags.SortOrder = RenderFlags.MinSortOrder;
        }

        /// <summary>
        /// Handle of the material; the same material object always gets the same handle.
        /// </summary>
        public uint RegisterMaterial(Material material)
        {
            for (int i = 0; i < Materials.Count; ++i)
            {
                if (Materials[i].Material == material)
                {
                    return (uint)i;
                }
            }

            string effect = material.Effect;
            string technique = material.Technique;
            int techniqueIndex = Techniques.Count;
            for (int i = 0; i < Techniques.Count; ++i)
            {
                if (Techniques[i].Effect == effect && Techniques[i].Techinque == technique)
                {
                    techniqueIndex = i;
                    break;
                }
            }
            if (techniqueIndex == Techniques.Count)
            {
                Techniques.Add(new SpriteBatcher2D.TechniqueEntry(effect, technique));
            }

            SpriteBatcher2D.MaterialEntry entry = new SpriteBatcher2D.MaterialEntry();
            entry.Material = material;
            entry.Technique = (uint)techniqueIndex;
            return (uint)Materials.Add(entry) - 1;   // Add returns the new count
        }

        /// <summary>
        /// Handle of the texture; 0 means no texture.
        /// </summary>
        public uint RegisterTexture(string texture)
        {
            if (String.IsNullOrEmpty(texture))
            {
                return 0;
            }
            for (int i = 0; i < Textures.Count; ++i)
            {
                if (Textures[i] == texture)
                {
                    return (uint)i + 1;
                }
            }
            return (uint)Textures.Add(texture);
        }

        public void DrawSprite(Material material, string texture, uint layer, RenderCamera.ERenderPass renderPasses,
            Vector2 location, Vector2 size, Vector2 xAxis, Color color, Vector4 customData)
        {
            uint materialHandle = null == material ? 0 : RegisterMaterial(material);
            DrawSprite(materialHandle, RegisterTexture(texture), layer, renderPasses, location, size, xAxis, color, customData);
        }

        /// <summary>
        /// Draws in the default render passes.
        /// </summary>
        public void DrawSprite(uint materialHandle, uint textureHandle, uint layer,
            Vector2 location, Vector2 size, Vector2 xAxis, Color color, Vector4 customData = new Vector4())
        {
            DrawSprite(materialHandle, textureHandle, layer, RenderCamera.ERenderPass.Default, location, size, xAxis, color, customData);
        }

        public void DrawSprite(uint materialHandle, uint textureHandle, uint layer, RenderCamera.ERenderPass renderPasses,
            Vector2 location, Vector2 size, Vector2 xAxis, Color color, Vector4 customData = new Vector4())
        {
            Sprite2D sprite = new Sprite2D();
            sprite.SortKey = ((UInt64)(layer & 0xff) << 32) | ((UInt64)(materialHandle & 0xffff) << 16) | (textureHandle & 0xffff);
            sprite.RenderPasses = renderPasses;
            sprite.LayerIndex = layer;
            sprite.XAxis = xAxis;
            sprite.Size = size;
            sprite.Center = location;
            sprite.Color = color;
            sprite.CustomData = customData;
            Sprites.Add(sprite);
        }

        /// <summary>
        /// Hands this frame's sprites to the render object (swapping arrays, then emptying this
        /// side's) and brings its material, technique and texture tables up to date.
        /// </summary>
        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);
            SpriteBatcher2D obj = (SpriteBatcher2D)o;

            DynamicArray<Sprite2D> swapSprites = obj.Sprites;
            obj.Sprites = Sprites;
            Sprites = swapSprites;
            Sprites.Count = 0;

            obj.Materials.Copy(Materials);
            obj.Techniques.Copy(Techniques);
            obj.Textures.Copy(Textures);
        }
    }
}
