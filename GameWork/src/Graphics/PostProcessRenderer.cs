using System;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// Object controlled by the render thread, which handles a post processing effect.
    /// </summary>
    public class PostProcessRenderer : IThreadedControlObject
    {
        /// <summary>
        /// Represents a user-function callback for rendering.
        /// </summary>
        /// <param name="self"></param>
        /// <param name="settings"></param>
        /// <param name="effect"></param>
        /// <param name="sceneTexture"></param>
        public delegate void RenderCallback(PostProcessRenderer self, RenderSettings settings, Effect effect, Texture2D sceneTexture);

        /// <summary>
        /// The material being rendered with.
        /// </summary>
        public Material Material { get; protected set; }

        /// <summary>
        /// Gets the ID of this renderer.
        /// </summary>
        int ID;

        /// <summary>
        /// Used to convert a screen-space quad to viewspace quad.
        /// </summary>
        protected VertexPositionColorTexture[] QuadVerts = null;

        /// <summary>
        /// Quad resources.
        /// </summary>
        protected int[] QuadIndices = null;

        /// <summary>
        /// Gets or sets the callback for rendering.
        /// </summary>
        public RenderCallback OnRender = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public PostProcessRenderer()
        {
        }

        /// <summary>
        /// Initialization
        /// </summary>
        public virtual bool Initialize(PostProcessControlProxy proxy)
        {
            // The renderer owns a separate Material that Propagate fills by CopyFrom, so this must
            // exist before the first propagation.
            Material = new Material();

            QuadVerts = new VertexPositionColorTexture[4];
            QuadVerts[0].Color = Color.White;
            // These four corners span clip space from -1 to 1 at depth 0.5, so the quad covers the
            // whole screen without view or projection transforms. Texture v runs downward: the
            // top-left corner (-1, 1) maps to (0, 0).
            QuadVerts[0].Position = new Vector3(-1, 1, 0.5f);
            QuadVerts[0].TextureCoordinate = new Vector2(0, 0);

            QuadVerts[1].Color = Color.White;
            QuadVerts[1].Position = new Vector3(-1, -1, 0.5f);
            QuadVerts[1].TextureCoordinate = new Vector2(0, 1);

            QuadVerts[2].Color = Color.White;
            QuadVerts[2].Position = new Vector3(1, -1, 0.5f);
            QuadVerts[2].TextureCoordinate = new Vector2(1, 1);

            QuadVerts[3].Color = Color.White;
            QuadVerts[3].Position = new Vector3(1, 1, 0.5f);
            QuadVerts[3].TextureCoordinate = new Vector2(1, 0);

            QuadIndices = new int[6];
            // Two triangles, (0,1,2) and (0,2,3), cover the quad; this matches the 4 vertices and
            // 2 primitives drawn in Render.
            QuadIndices[0] = 0;
            QuadIndices[1] = 1;
            QuadIndices[2] = 2;
            QuadIndices[3] = 0;
            QuadIndices[4] = 2;
            QuadIndices[5] = 3;

            return true;
        }

        public virtual void Destroy()
        {
        }

        /// <summary>
        /// Gets the ID of this control.
        /// </summary>
        /// <returns></returns>
        public int GetID()
        {
            return ID;
        }

        /// <summary>
        /// Gets the effect this renderer is using.
        /// </summary>
        /// <returns></returns>
        public virtual Effect GetEffect()
        {
            // If the effect is missing this returns null. Render does not check for that and will
            // fail on it.
            Effect e = GraphicsResourceManager<Effect>.Get(Material.Effect);
            if (null == e) return null;

            // An empty or null technique name keeps whatever technique is current, which may be
            // one left over from the previous user unless PostRenderCleanup reset it.
            if (null == Material.Technique || Material.Technique.Length == 0) return e;

            EffectTechnique technique = e.Techniques[Material.Technique];
            if (null != technique) e.CurrentTechnique = technique;
                return e;
        }

        /// <summary>
        /// Sets up the effect parameters for a post-processing effect.
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="settings"></param>
        /// <param name="sceneTexture"></param>
        public virtual void SetEffectParameters(Effect effect, RenderSettings settings, Texture2D sceneTexture)
        {
            GraphicsHelpers.SetEffectParameters(effect, Matrix.Identity, settings, false);

            EffectParameter ep = effect.Parameters["InvViewProjection"];
            if (null != ep)
            {
                ep.SetValue(settings.GameInvViewProjectionMatrix);
            }

            ep = effect.Parameters["SceneTexture"];
            if (null != ep)
            {
                ep.SetValue(sceneTexture);
            }

            Material.SetParameters(effect, settings, 0xFF);
        }

        /// <summary>
        /// Optional, called after Render() has completed.
        /// </summary>
        public virtual void PostRenderCleanup(Effect effect, RenderSettings settings)
        {
            // Restores the first technique, because GetEffect may have switched the shared effect
            // to a named technique.
            effect.CurrentTechnique = effect.Techniques[0];
        }

        /// <summary>
        /// Single call to render this post processing effect.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="sceneTexture"></param>
        public virtual void Render(RenderSettings settings, Texture2D sceneTexture)
        {
            Effect effect = GetEffect();

            // Parameters are set before the user callback so that OnRender can override any of
            // them before the passes are applied.
            SetEffectParameters(effect, settings, sceneTexture);

            //User-callback.
            OnRender?.Invoke(this, settings, effect, sceneTexture);

            // Each pass draws the full quad once, so an effect with two passes draws two
            // full-screen quads.
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                settings.Device.DrawUserIndexedPrimitives<VertexPositionColorTexture>
                    (PrimitiveType.TriangleList, QuadVerts, 0, 4, QuadIndices, 0, 2);
            }

            PostRenderCleanup(effect, settings);
        }
    }
}
