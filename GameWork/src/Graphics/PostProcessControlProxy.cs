using System;
using GameWork.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// Represents a post processing effect to be applied on the screen.
    /// </summary>
    public class PostProcessControlProxy : ThreadedControlProxy
    {
        /// <summary>
        /// The material containing the post processing effect
        /// </summary>
        public Material Material;

        /// <summary>
        /// Type of post process renderer to create.
        /// </summary>
        public readonly Type RendererType = null;

        /// <summary>
        /// Optional, callback for when the effect is rendered.
        /// </summary>
        public PostProcessRenderer.RenderCallback OnRender = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mat"></param>
        public PostProcessControlProxy(Material mat)
        {
            Material = mat;
            if (null == RendererType)
            {
                // RendererType is readonly and only this constructor sets it, so every proxy built
                // here creates a plain PostProcessRenderer.
                RendererType = typeof(PostProcessRenderer);
            }
        }

        /// <summary>
        /// Creates a new instance of a Renderer.
        /// </summary>
        /// <returns></returns>
        public virtual PostProcessRenderer CreateRenderThreadObject(RenderCamera cam)
        {
            // The renderer type must have a public parameterless constructor and derive from
            // PostProcessRenderer, or the cast fails. The camera argument is not used.
            PostProcessRenderer renderer = (PostProcessRenderer)Activator.CreateInstance(RendererType);
            renderer.Initialize(this);
            return renderer;
        }

        /// <summary>
        /// Copies data over to the Renderer instance provided. This function is called from a Synchronization callback function. Such as those
        /// provided by Coordinator.SynchronizeDataCopy().
        /// </summary>
        /// <param name="o"></param>
        public override void Propagate(IThreadedControlObject o)
        {
            PostProcessRenderer v_renderer = (PostProcessRenderer)o;
            // Material is copied into the renderer's own instance rather than shared, so the
            // render thread never reads the proxy's material while the game side edits it.
            v_renderer.Material.CopyFrom(Material);
            v_renderer.OnRender = OnRender;
        }
    }
}
