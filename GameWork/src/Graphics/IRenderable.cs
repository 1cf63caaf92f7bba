using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// This is the specification for an object that can be rendered. 
    /// It should be noted that IRenderable objects have *no bearing* on whether they will actually get rendered (
    /// or processed). That is the rendering context's decision.
    /// It is recommended to use an IRenderableContext instead when creating new managers
    /// </summary>
    public interface IRenderable
    {
        /// <summary>
        /// Processes this object for rendering (but does not actually render).
        /// </summary>
        /// <param name="currentTime"></param>
        void Process(GameTime currentTime);

        /// <summary>
        /// Renders the data to the rendering device.
        /// </summary>
        void Render(RenderSettings settings);

        /// <summary>
        /// This is used for line rendering (to clean up a line renderer's device back to an original state).
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="settings"></param>
        void PostRenderCleanup(Effect effect, RenderSettings settings);

        /// <summary>
        /// Instructs this object to initialize its render proxies.
        /// </summary>
        /// <param name="device"></param>
        bool Initialize(GraphicsDevice device);

        /// <summary>
        /// Whether this object uses the passed-in effect. If returns false, then this object should use render settings to determine what effect it will use.
        /// </summary>
        /// <returns></returns>
        bool UsesEffect();

        /// <summary>
        /// When the render logic calls UsesEffect, it will determine whether a call to GetEffect() is reasonable. GetEffect should return the appropriate effect for this object.
        /// </summary>
        /// <returns></returns>
        Effect GetEffect();

        /// <summary>
        /// This function is called so that a renderable object can make the effect deem it necessary.
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="settings"></param>
        void SetEffectParameters(Effect effect, RenderSettings settings);

        /// <summary>
        /// Used to determine whether this renderable object should be rendered or processed.
        /// </summary>
        /// <returns></returns>
        bool IsEnabled();

        /// <summary>
        /// This is used (if in use) to determine whether to render this renderable object.
        /// </summary>
        /// <returns></returns>
        bool IsVisible();

        /// <summary>
        /// Gets the render flags (how this object will ultimately render).
        /// </summary>
        /// <returns></returns>
        RenderFlags GetRenderFlags();

        /// <summary>
        /// Returns the name of this object.
        /// </summary>
        /// <returns></returns>
        string GetName();
    }
}
