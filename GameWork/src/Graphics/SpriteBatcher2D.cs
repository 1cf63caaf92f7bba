/*
 * Draws 2D sprites as quads and groups neighbouring sprites that share a 64-bit sort key into one
 * indexed draw call. Sprites are stable-sorted ascending by key. The key packs a layer in bits
 * 32–39, a material handle in bits 16–31 and a texture handle in bits 0–15. Render sorts, then
 * calls RenderNextBatch until every sprite is consumed; each call finds a run of equal keys and
 * hands it to RenderBatch, which fills CPU-side arrays through FillBuffers, picks the effect and
 * technique, sets shader parameters and draws each pass. NumSpritesIteratedThisPass is the shared
 * cursor that these methods and GetNextBatchLayer read.
 */
using System;

using GameWork.Types;
using GameWork.Sort;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;


namespace GameWork.Graphics
{
    public class SpriteBatcher2D : ThreadedRenderObject
    {
        /// <summary>
        /// A material with this effect name, or with a null or empty one, makes SetShaderParameters
        /// bind the batch texture to the SpriteTexture parameter.
        /// </summary>
        public const String DefaultEffectName = "SpriteBatcher.fx";

        public struct TechniqueEntry
        {
            public String Effect;
            public String Techinque;

            public TechniqueEntry(String effect, String technique)
            {
                Effect = effect;
                Techinque = technique;
            }
        }

        // Custom vertex format.
        private struct SpriteVertex : IVertexType
        {
            /// <summary>
            /// Fields take 12 + 4 + 8 + 16 = 40 bytes, which matches the element offsets 0, 12, 16
            /// and 24 declared below.
            /// </summary>
            public Vector3 Position;
            public Color Color;
            public Vector2 TexCoords;
            public Vector4 CustomData;

            /// <summary>
            /// Shared by every SpriteVertex and built on the first Initialize; VertexDeclaration
            /// returns null until then.
            /// </summary>
            static VertexDeclaration VDecl;

            public static bool Initialize(GraphicsDevice device)
            {
                if (null == VDecl)
                {
                    // contains the declartation of this custom vertex format.
                    VertexElement[] Elements = 
                    {
                        // Position - x, y, z;
                        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),      

                        // Color - red, green, blue, alpha.
                        new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0), 

                        // TextureCoordinates - x, y.
                        new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0), 

                        // TextureCoordinates - vec4.
                        new VertexElement(24, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1), 
                    };

                    VDecl = new VertexDeclaration(Elements);

                    // With the four elements above the stride is 24 + 16 = 40 bytes, which passes
                    // the 8-byte check.
                    Logger.Assert(0 == VDecl.VertexStride % 8, "SpriteVertex declaration is not a multiple of 8-bytes", false);
                }

                return null != VDecl;
            }

            public VertexDeclaration VertexDeclaration 
            { 
                get { return VDecl; } 
            }
        }

        // sprite sorter.
        // sorts ascending by sort key
        private class SpriteSorter : TypeRefComparer<Sprite2D, Sprite2D>
        {
            /// <summary>
            /// Equal keys return 0, so the stable sort keeps submission order among sprites of one
            /// batch.
            /// </summary>
            public int Compare(ref Sprite2D a, ref Sprite2D b)
            {
                if (a.SortKey != b.SortKey)
                {
                    return (a.SortKey > b.SortKey) ? 1 : -1;
                }

                return 0;
            }
        }

        // We batch sprites with the same material
        public struct MaterialEntry
        {
            public Material Material;
            /// <summary>
            /// Index into Techniques.
            /// </summary>
            public uint Technique;
        }

        /// <summary>
        /// Pass recorded by BeginPass; sprites whose RenderPasses flags don't overlap it are not
        /// drawn.
        /// </summary>
        private RenderCamera.ERenderPass CurrentPass;
        /// <summary>
        /// Index of the first sorted sprite not yet batched in this pass; RenderNextBatch advances
        /// it by one whole run of equal keys.
        /// </summary>
        private int NumSpritesIteratedThisPass;

        // stat tracking
        private int MaxBatch;

        // vertex buffer
        private SpriteVertex[] VertexBuffer;
        /// <summary>
        /// Sized for BufferCapacity quads, with 4 vertices and 6 indices each.
        /// </summary>
        private int[] IndexBuffer;
        /// <summary>
        /// Quad capacity; it starts at 200 and FillBuffers grows it when a run is larger.
        /// </summary>
        private int BufferCapacity;
        
        // the sprites we'll render
        public DynamicArray<Sprite2D> Sprites = new DynamicArray<Sprite2D>(500);

        // materials +state
        public DynamicArray<MaterialEntry> Materials = new DynamicArray<MaterialEntry>(100);

        // resolved per- frame techniques
        public DynamicArray<TechniqueEntry> Techniques = new DynamicArray<TechniqueEntry>(100);

        // valid resolved textures
        public DynamicArray<String> Textures = new DynamicArray<String>(100);

        private SpriteSorter Sorter = new SpriteSorter();

        /// <summary>
        /// Marker names pushed around the whole render and around each batch.
        /// </summary>
        private static String RenderEventName = "SpriteBatcher2D";
        private static String BatchEventName = "RenderBatch";

        public SpriteBatcher2D(RenderControlProxy proxy)
            : base(proxy)
        {
            bApplyLayerParallax = false;

            // Allocating up front means runs of up to 200 sprites never trigger a reallocation.
            BufferCapacity = 200;
            AllocateBuffers();
        }

        public override Boolean UsesEffect()
        {
            return false;
        }

        public void BeginFrame(RenderSettings settings)
        {
            // Resets the largest-run statistic for the frame.
            MaxBatch = 0;

            Sort();
        }

        public void BeginPass(RenderSettings settings)
        {
            // With no sprites the pass and cursor keep their old values, and Render's loop does
            // not run because Count is zero.
            if (Sprites.Count == 0)
            {
                return;
            }

            CurrentPass = settings.Camera.CurrentRenderPass;
            NumSpritesIteratedThisPass = 0;
        }

        public override void Render(RenderSettings settings)
        {
            settings.Renderer.PushMarker(RenderEventName, Color.Red);

            BeginFrame(settings);

            BeginPass(settings);

            // RenderNextBatch only groups adjacent equal keys, so the sprites must be ordered
            // before the loop.
            Sort();

            Int32 Num = Sprites.Count;
            
            // Each call advances the cursor by at least one sprite, so the loop ends after at most
            // Num calls.
            while (NumSpritesIteratedThisPass < Num)
            {
                RenderNextBatch(settings);
            }

            settings.Renderer.PopMarker();
        }

        public uint GetNextBatchLayer()
        {
            // 256 lies outside the 0–255 range of the 8-bit layer field, so it cannot be mistaken
            // for a real layer.
            const uint NoBatch = 256;

            if (!bVisible)
            {
                return NoBatch;
            }

            if ((CurrentPass & RenderFlags.SupportedRenderPasses) == 0)
            {
                return NoBatch;
            }

            if (NumSpritesIteratedThisPass >= Sprites.Count)
            {
                return NoBatch;
            }

            // Example: key 0x0000000300050002 gives layer 3.
            UInt64 SortKey = Sprites[NumSpritesIteratedThisPass].SortKey;

            // layer
            uint layer = (uint)((SortKey >> 32) & 0xff);
            return layer;
        }

        public void RenderNextBatch(RenderSettings settings)
        {
            // gather all the same sprites we can. they are in order.
            Int32 Num = Sprites.Count;
            Int32 start = NumSpritesIteratedThisPass;

            UInt64 SortKey = Sprites[start].SortKey;

            // render batche
            uint materialHandle = (uint)((SortKey >> 16) & 0xffff);
            // For key 0x0000000300050002 this gives material handle 5, texture handle 2 and layer
            // 3.
            uint textureHandle = (uint)((SortKey) & 0xffff);
            uint layer = (uint)((SortKey >> 32) & 0xff);

            int end = start + 1;

            // terminate at new keys
            while (end < Num && SortKey == Sprites[end].SortKey)
            {
                end++;
            }

            // The count covers the whole run, including sprites the pass filter drops later, so
            // MaxBatch records the longest run of equal keys.
            Int32 NumBatched = end - start;            
            MaxBatch = Math.Max(MaxBatch, NumBatched);

            // filter
            if (0 != (Sprites[start].RenderPasses & CurrentPass))
            {
                // Only the first sprite's flags decide whether the batch is drawn; FillBuffers
                // then checks each sprite's flags again.
                RenderBatch(settings, materialHandle, textureHandle, layer, start, end);
            }

            // The cursor advances even when the batch was skipped, so skipped runs are not
            // revisited.
            NumSpritesIteratedThisPass += NumBatched;
        }

        private void RenderBatch(RenderSettings settings, uint materialHandle, uint textureHandle, uint layer, int startSprite, int endSprite)
        {
            // cache render states
            if (null == settings.Device.RasterizerState ||
                settings.Device.RasterizerState.CullMode != CullMode.None)
            {
                // The render state is changed only when it is not already CullNone, and culling is
                // disabled because a negative ScaleY in FillBuffers reverses the quads' winding.
                settings.Device.RasterizerState = RasterizerState.CullNone;
            }

            DynamicArray<float> dists = GetScene().GetLayerDistances();
            // The layer's distance scaled by the camera's ParallaxStrength; a distance of 10 with
            // strength 0.5 gives 5, which FillBuffers uses for depth and perspective scale.
            float OverrideDist = dists[(int)layer] *settings.Camera.Data.ParallaxStrength;

            settings.Renderer.PushMarker(BatchEventName, Color.Blue);

            int NumBatched = FillBuffers(settings, OverrideDist, startSprite, endSprite);

            if (NumBatched == 0)
            {
                return;
            }

            // The material handle indexes Materials directly.
            MaterialEntry Mat = Materials[(int)materialHandle];
            
            TechniqueEntry Tech = Techniques[(int)Mat.Technique];
            Effect Efx = GraphicsResourceManager<Effect>.Get(Mat.Material.Effect);

            // A named material technique is looked up by name; otherwise the effect's first
            // technique is used.
            if (Mat.Material != null && Mat.Material.Technique != null)
            {
                Efx.CurrentTechnique = Efx.Techniques[Mat.Material.Technique];
            }
            else
            {
                Efx.CurrentTechnique = Efx.Techniques[0];
            }

            Microsoft.Xna.Framework.Graphics.Texture texture = null;

            if (textureHandle != 0)
            {
                // Handle 0 means no texture; other handles are one-based, so handle 2 reads
                // Textures[1].
                texture = GraphicsResourceManager<Texture2D>.Get(Textures[(int)textureHandle - 1]);
            }

            SetShaderParameters(settings, Mat, Efx, texture, (int)layer);

            settings.Camera.OverrideTechnique(Efx);

            foreach (EffectPass pass in Efx.CurrentTechnique.Passes)
            {
                 pass.Apply();

                 // Draws NumBatched * 4 vertices as 2 * NumBatched triangles; 10 sprites use 40
                 // vertices and the first 60 indices, all pre-filled by AllocateBuffers.
                 settings.Device.DrawUserIndexedPrimitives<SpriteVertex>(PrimitiveType.TriangleList, VertexBuffer, 0, NumBatched * 4, IndexBuffer, 0, 2 * NumBatched);
            }

            if (typeof(BasicEffect) == Efx.GetType())
            {
                BasicEffect be = ((BasicEffect)Efx);

                // we need to reset this cuz basic effect caches state internall
                be.TextureEnabled = false;
                be.Texture = null;
            }

            settings.Renderer.PopMarker();
        }

        /// <summary>
        /// A BasicEffect gets fixed unlit settings with the game view and projection. Any other
        /// effect gets whichever named matrix parameters it declares, the texture, a white
        /// ObjectColor and gamma, then the material's own parameters last.
        /// </summary>
        private void SetShaderParameters(RenderSettings settings, MaterialEntry me, Effect effect, Texture texture, int layer)
        {
            if (typeof(BasicEffect) == effect.GetType())
            {
                BasicEffect be = ((BasicEffect)effect);

                be.Alpha = 1;
                be.DiffuseColor = new Vector3(1.0f, 1.0f, 1.0f);
                be.SpecularColor = new Vector3(0.0f, 0.0f, 0.0f);
                be.SpecularPower = 5;
                be.AmbientLightColor = new Vector3(0.0f, 0.0f, 0.0f);

                be.DirectionalLight0.Enabled = false;
                be.DirectionalLight1.Enabled = false;
                be.DirectionalLight2.Enabled = false;

                be.LightingEnabled = false;
                be.VertexColorEnabled = false;

                be.World = Matrix.Identity;
                be.View = settings.GameViewMatrix;
                be.Projection = settings.GameProjectionMatrix;

                // Texturing is switched on exactly when a texture was resolved.
                be.TextureEnabled = (null == texture) == false;
                be.Texture = (Texture2D)texture;
            }
            else
            {
                EffectParameter param;

                param = effect.Parameters["World"];
                if (null != param)
                {
                    param.SetValue(Matrix.Identity);
                }

                param = effect.Parameters["View"];
                if (null != param)
                {
                    param.SetValue(settings.GameViewMatrix);
                }

                param = effect.Parameters["Projection"];
                if (null != param)
                {
                    param.SetValue(settings.GameProjectionMatrix);
                }

                param = effect.Parameters["ViewProjection"];
                if (null != param)
                {
                    param.SetValue(settings.GameViewProjectionMatrix);
                }

                param = effect.Parameters["WorldViewProjection"];
                if (null != param)
                {
                    // World is identity here, so the view-projection product also serves as
                    // WorldViewProjection.
                    param.SetValue(settings.GameViewProjectionMatrix);
                }

                param = effect.Parameters["InvViewProjection"];
                if (null != param)
                {
                    param.SetValue(settings.GameInvViewProjectionMatrix);
                }

                bool bSetTexture = false;

                if (me.Material != null)
                {
                    // The texture goes through SpriteTexture when one exists or when the material
                    // uses the default effect; a custom effect without a texture leaves its own
                    // texture parameter alone.
                    if ((null != texture || 
                        null == me.Material.Effect ||
                        0 == me.Material.Effect.Length ||
                        DefaultEffectName == me.Material.Effect))
                    {
                        EffectParameter texparam = effect.Parameters["SpriteTexture"];

                        if (null != texparam)
                        {
                            texparam.SetValue(texture);
                            bSetTexture = true;
                        }
                    }
                }

                // When SpriteTexture was not set, the texture, possibly null, is bound to device
                // sampler 0 instead.
                if (!bSetTexture)
                {
                    // hack
                    settings.Device.Textures[0] = texture;
                }

                param = effect.Parameters["ObjectColor"];
                if (null != param)
                {
                    param.SetValue(new Vector4(1, 1, 1, 1));
                }

                GraphicsHelpers.SetEffectGamma(effect, settings);

                // Runs after the defaults above, so material values replace them.
                me.Material.SetParameters(effect, settings, layer);
            }
        }

        private int FillBuffers(RenderSettings settings, float layerDistance, int startSprite, int endSprite)
        {
            int NumSprites = endSprite - startSprite;

            // Growth gives the run length plus a quarter plus one; a 300-sprite run grows capacity
            // to 300 + 75 + 1 = 376 quads.
            if (null == VertexBuffer || NumSprites > BufferCapacity)
            {
                // +25%
                BufferCapacity = NumSprites + (NumSprites / 4) + 1;
                AllocateBuffers();
            }

            // Orthographic defaults: depth 0, no perspective scaling, and half of Size as the
            // extent from the centre.
            float CurrDist = 0, CurrScale = 1, SpriteScale = 0.5f;
            // MaxValue makes the first sprite's layer count as a change.
            uint CurrLayer = UInt32.MaxValue;

            RenderCamera.ERenderPass CurrPass = settings.Camera.CurrentRenderPass;

            // UI coordinates flip the vertical extent.
            float ScaleY = bUIcoordinates ? -1.0f : 1.0f;
            int NumBatched = 0;

            // Sprites are now pre-sorted, so fill in relative order
            for (int i = startSprite; i < endSprite; ++i)
            {
                if (0 != (Sprites[i].RenderPasses & CurrPass))
                {
                    uint layer = Sprites[i].LayerIndex;

                    // All sprites in a batch share one key and so one layer, so under a
                    // perspective camera this runs once per batch and sets scale and depth from
                    // layerDistance.
                    if (layer != CurrLayer && false == settings.Camera.Data.bOrthoProjection)
                    {
                        CurrScale = settings.Camera.Data.Compute2DPerspectiveScale(layerDistance);
                        CurrDist = -layerDistance;
                        SpriteScale = 0.5f * CurrScale;
                        CurrLayer = layer;
                    }
                    
                    Vector2 XAxis = Sprites[i].XAxis;
                    // XAxis turned 90 degrees counter-clockwise; XAxis (1,0) gives YAxis (0,1).
                    Vector2 YAxis = new Vector2(-XAxis.Y, XAxis.X);

                    Vector2 Axisize = Sprites[i].Size * SpriteScale;
                    Axisize.Y = Axisize.Y * ScaleY;

                    // The centre is scaled along with the size, so a layer's whole layout shrinks
                    // or grows around the origin.
                    Vector2 Center = Sprites[i].Center * CurrScale;
 
                    SpriteVertex Vert = new SpriteVertex();
                    // Corners go (−x,+y) with UV (0,0), (−x,−y) with (0,1), (+x,−y) with (1,1),
                    // and (+x,+y) with (1,0); indices 0,1,2 and 0,2,3 form the two triangles.
                    Vert.Position = new Vector3(Center - XAxis * Axisize.X + YAxis * Axisize.Y, CurrDist);
                    Vert.Color = Sprites[i].Color;
                    Vert.TexCoords = new Vector2(0, 0);
                    Vert.CustomData = Sprites[i].CustomData;
                    VertexBuffer[NumBatched++] = Vert;

                    Vert.Position = new Vector3(Center - XAxis * Axisize.X - YAxis * Axisize.Y, CurrDist);
                    Vert.TexCoords = new Vector2(0, 1);
                    VertexBuffer[NumBatched++] = Vert;

                    Vert.Position = new Vector3(Center + XAxis * Axisize.X - YAxis * Axisize.Y, CurrDist);
                    Vert.TexCoords = new Vector2(1, 1);
                    VertexBuffer[NumBatched++] = Vert;

                    Vert.Position = new Vector3(Center + XAxis * Axisize.X + YAxis * Axisize.Y, CurrDist);
                    Vert.TexCoords = new Vector2(1, 0);
                    VertexBuffer[NumBatched++] = Vert;                   
                }
            }

            // The count is in quads and includes only sprites that passed the pass filter.
            return NumBatched / 4;
        }

        private void AllocateBuffers()
        {
            VertexBuffer = new SpriteVertex[4 * BufferCapacity];
            IndexBuffer = new Int32[6 * BufferCapacity];

            // fill indices once
            Int32 indOffset = 0;
            // Each quad i uses indices 4i, 4i+1, 4i+2, 4i, 4i+2, 4i+3, so quad 1 uses 4,5,6,4,6,7.
            for (Int32 i = 0; i < BufferCapacity; ++i)
            {
                Int32 o4 = i * 4;

                IndexBuffer[indOffset++] = o4;
                IndexBuffer[indOffset++] = o4 + 1;
                IndexBuffer[indOffset++] = o4 + 2;
                IndexBuffer[indOffset++] = o4;
                IndexBuffer[indOffset++] = o4 + 2;
                IndexBuffer[indOffset++] = o4 + 3;
            }
        }

        public override Boolean Initialize(GraphicsDevice device)
        {
            // Only the shared vertex declaration needs the device.
            return SpriteVertex.Initialize(device);
        }

        public void Sort()
        {
            // A stable sort keeps equal-key sprites in submission order, so they draw in the order
            // they were added.
            Sort<Sprite2D>.FastStableSort(Sprites, Sorter);
        }
    }
}
