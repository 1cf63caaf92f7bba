using Microsoft.Xna.Framework;

namespace GameWork.Graphics
{
    /// <summary>
    /// Any object that has an overridden render proxy can be rendered in a 2D context, with no concerns
    /// of what is actually being rendered (2D sprite? Image particle? text?). This should be the way that the object chooses to render itself. This allows us to treat complex systems (such as AnimatedSprite, ParticleSystem, or UI) simply.
    /// </summary>
    public interface I2DRenderProxy
    {
        /// <summary>
        /// The position and size are in screen-space pixels. The size depends on the viewport
        /// passed in.
        /// </summary>
        Vector2 GetPosition();
        void SetPosition(Vector2 pos);
        Vector2 GetSizeOnScreen(Vector2 viewportSize);
    }
}
