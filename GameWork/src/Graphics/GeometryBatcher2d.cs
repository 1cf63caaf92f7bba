/*
 * Draws 2D geometry held in two public lists: a shared array of SimpleVertex records, and Batch
 * entries that each name a material, an optional texture, a primitive type and a run of that
 * array. Initialize must run first so the static vertex declaration exists. Render walks the
 * batches in order, binds each one's effect and texture, issues user-primitive draws from the
 * array, then lets its capacity shrink; it does not clear either list.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace GameWork.Graphics
{
    /// <summary>
    /// A class used for rendering 2d geometry defined every frame by the main thread.
    /// 
    /// 
    /// </summary>
    public class GeometryBatcher2D : ThreadedRenderObject
    {
        /// <summary>
        /// Field order matches the declaration below: Position at byte 0, TexCoords at 8, a 4-byte
        /// Color at 16 and Pad0 at 20 as a second texture coordinate, giving a 24-byte stride, a
        /// multiple of 8.
        /// </summary>
        public struct SimpleVertex : IVertexType
        {
            public Vector2 Position;
            public Vector2 TexCoords;
            public Color Color;
            public float Pad0;

            public SimpleVertex(Vector2 position, Color color, Vector2 texCoords)
            {
                Position = position;
                Color = color;
                TexCoords = texCoords;
                Pad0 = 0.0f;
            }

            /// <summary>
            /// Shared by every vertex and built once; later Initialize calls reuse it and return
            /// true.
            /// </summary>
            static VertexDeclaration VDecl = null;
            public static bool Initialize(GraphicsDevice device)
            {
                if (VDecl == null)
                {
                    VertexElement[] elems = new VertexElement[]
                    {
                        new VertexElement(0,  VertexElementFormat.Vector2, VertexElementUsage.Position, 0),
                       new VertexElement(0 + 2 * 4,  VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                        new VertexElement(0 + 4 * 4,  VertexElementFormat.Color, VertexElementUsage.Color, 0),
                        new VertexElement(0 + 4 * 4 + 4,  VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 1),
                    };
                    VDecl = new VertexDeclaration(elems);
                    // A failed check only logs, since bThrow defaults to false.
                    Logger.Assert(0 == (VDecl.VertexStride % 8), "GeometryBatcher2D.SimpleVertex declaration is not a multiple of 8-bytes");
                }
                return VDecl != null;
            }

            public VertexDeclaration VertexDeclaration
            {
                get
                {
                    return VDecl;
                }
            }
        }

        public struct Batch
        {
            public Material Material;
            public string Texture;
            public PrimitiveType PrimType;
            /// <summary>
            /// Index into VertexBuffer of the batch's first vertex; NumPrims counts primitives, not
            /// vertices.
            /// </summary>
            public int FirstVertex;
            public int NumPrims;
        }

        public DynamicArray<Batch> Batches = new DynamicArray<Batch>();
        public DynamicArray<SimpleVertex> VertexBuffer = new DynamicArray<SimpleVertex>();

        public GeometryBatcher2D(RenderControlProxy proxy) : base(proxy)
        {
            bApplyLayerParallax = false;
        }

		public override bool UsesEffect()
        {
            return false;
        }

        public override void Render(RenderSettings settings)
        {
            if(Batches.Count == 0)
                return;
            int numBatches = Batches.Count;
            for (int i = 0; i < numBatches; ++i)
            {
                RenderBatch(settings, i);
            }

            //let the vertex buffer shrink a bit after rendering
            if (VertexBuffer.Capacity > 10 && VertexBuffer.Capacity > 2 * VertexBuffer.Count)
            {
                // Halves at most once per frame. Example: capacity 100 with 30 vertices becomes
                // 50; with 60 vertices it stays 100.
                VertexBuffer.Capacity = VertexBuffer.Capacity / 2;
            }
        }

        void RenderBatch(RenderSettings settings, int batchIndex)
        {
            Batch batch = Batches[batchIndex];
            Effect effect = GraphicsResourceManager<Effect>.Get(batch.Material.Effect);
            if (batch.Material.Technique != null)
            {
                // A named technique is looked up on the effect; without a name the first technique
                // is used.
                effect.CurrentTechnique = effect.Techniques[batch.Material.Technique];
            }
            else
            {
                effect.CurrentTechnique = effect.Techniques[0];
            }

            //setup the Texture
            Texture texture = null;
            // With no texture name the texture stays null; a name that is not found returns the
            // manager's default resource.
            if (batch.Texture != null)
            {
                texture =  GraphicsResourceManager<Texture2D>.Get(batch.Texture);
            }

            SetEffectParameters(effect, settings);

            // BasicEffect takes its texture through its own properties and skips
            // Material.SetParameters; every other effect gets the texture by parameter or device
            // slot, then the material's parameters for this object's layer.
            if (typeof(BasicEffect) == effect.GetType())//hack for BasicEffect
            {
                BasicEffect be = (BasicEffect)effect;
                be.TextureEnabled = null != texture;                //hack for BasicEffect to get it to do what you want
                be.Texture = (Texture2D)texture;
            }
            else
            {
                // An effect stored under this exact name receives the texture through its
                // SpriteTexture parameter instead of sampler slot 0.
                if("SpriteBatcher.fx" == batch.Material.Effect)
                {
                    effect.Parameters["SpriteTexture"].SetValue(texture);  //hack for SpriteBatcher
                }
                else
                {
                    settings.Device.Textures[0] = texture;
                }
                batch.Material.SetParameters(effect, settings, (int)this.RenderFlags.Layer);
            }



            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws NumPrims primitives straight from the backing Data array starting at
                // FirstVertex, once per pass after Apply commits that pass's state.
                settings.Device.DrawUserPrimitives<SimpleVertex>(batch.PrimType, VertexBuffer.Data, batch.FirstVertex, batch.NumPrims);
            }
           
            // The effect is the single object stored in the shared manager, so texturing is
            // switched off again to keep it from carrying into later users of that effect.
            if (typeof(BasicEffect) == effect.GetType())//hack for BasicEffect
            {
                BasicEffect be = (BasicEffect)effect;
                be.TextureEnabled = false;                //hack for BasicEffect to get it to do what you want
                be.Texture = null;
            }
            
        }


        public override bool Initialize(GraphicsDevice device)
        {
           // Succeeds once the shared vertex declaration exists; the device is not stored.
           return SimpleVertex.Initialize(device);
        }
    }
}
