/*
 * Per-pass render state handed to render objects: device, renderer, scene, time, viewport, camera,
 * per-layer color transforms and gamma, plus game view/projection matrices and a global color
 * transform that start as identity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;

namespace GameWork.Graphics
{
    public class RenderSettings
    {
        public readonly GraphicsDevice Device;
        public GameRenderer Renderer;
        public Scene Scene;
        public GameTime CurrentTime;
        public Viewport Viewport;
        public RenderCamera Camera;
        public DynamicArray<Matrix> LayerColorTransforms;
        public float Gamma;

        public Matrix GameViewMatrix = Matrix.Identity;
        public Matrix GameProjectionMatrix = Matrix.Identity;
        public Matrix GameViewProjectionMatrix = Matrix.Identity;
        public Matrix GameInvViewMatrix = Matrix.Identity;
        public Matrix GameInvViewProjectionMatrix = Matrix.Identity;

        // Global color transform
        public Matrix GlobalColorTransform = Matrix.Identity;

        public RenderSettings(GraphicsDevice device)
        {
            Device = device;
            // Viewport is a struct copied here, so later changes to the device viewport aren't
            // seen until this field is set again.
            Viewport = device.Viewport;
            CurrentTime = new GameTime();    // this is just to satisfy the non-null reference quirk, it's basically overwritten immediately.
        }
    }
}
