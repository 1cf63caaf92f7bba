// Part of the XNA Framework stand-in (stubs/Xna, see README.md): a graphics device that draws nothing
// but keeps the state the code reads back (viewport, render targets, bound buffers and states).
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public bool IsFullScreen { get; set; }

        public PresentationParameters Clone()
        {
            return (PresentationParameters)MemberwiseClone();
        }
    }

    public class DisplayMode
    {
        internal DisplayMode(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public sealed class GraphicsAdapter
    {
        private static GraphicsAdapter defaultAdapter;

        private GraphicsAdapter() { }

        /// <summary>The stand-in adapter; its display mode is the primary screen's size.</summary>
        public static GraphicsAdapter DefaultAdapter
        {
            get
            {
                if (defaultAdapter == null)
                    defaultAdapter = new GraphicsAdapter();
                return defaultAdapter;
            }
        }

        /// <summary>
        /// These names are fixed, where XNA reports the real adapter's description and device name.
        /// </summary>
        public string Description { get { return "XNA stand-in adapter"; } }
        public string DeviceName { get { return "StandIn"; } }

        public DisplayMode CurrentDisplayMode
        {
            get
            {
                System.Drawing.Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                return new DisplayMode(screen.Width, screen.Height);
            }
        }
    }

    public class GraphicsDevice : IDisposable
    {
        private PresentationParameters parameters;
        private RenderTargetBinding[] renderTargets = new RenderTargetBinding[0];

        public GraphicsDevice(GraphicsAdapter adapter, GraphicsProfile graphicsProfile, PresentationParameters presentationParameters)
        {
            Adapter = adapter;
            GraphicsProfile = graphicsProfile;
            SamplerStates = new SamplerStateCollection();
            Textures = new TextureCollection();
            BlendState = BlendState.Opaque;
            RasterizerState = RasterizerState.CullCounterClockwise;
            Reset(presentationParameters);
        }

        public GraphicsAdapter Adapter { get; private set; }
        public GraphicsProfile GraphicsProfile { get; private set; }
        public PresentationParameters PresentationParameters { get { return parameters; } }
        public Viewport Viewport { get; set; }
        public BlendState BlendState { get; set; }
        public RasterizerState RasterizerState { get; set; }
        public SamplerStateCollection SamplerStates { get; private set; }
        public TextureCollection Textures { get; private set; }
        public IndexBuffer Indices { get; set; }
        public bool IsDisposed { get; private set; }

        internal VertexBufferBinding[] VertexBuffers { get; private set; }

        /// <summary>Takes new back-buffer parameters; the viewport becomes the whole back buffer.</summary>
        public void Reset(PresentationParameters presentationParameters)
        {
            parameters = presentationParameters.Clone();
            Viewport = new Viewport(0, 0, parameters.BackBufferWidth, parameters.BackBufferHeight);
        }

        public void Reset()
        {
            Reset(parameters);
        }

        public void Present() { }

        public void Clear(Color color) { }
        public void Clear(ClearOptions options, Color color, float depth, int stencil) { }

        /// <summary>
        /// The draw calls are empty and check nothing. Drawing with no vertex buffer, indices or
        /// applied effect pass set passes silently here, where XNA throws
        /// InvalidOperationException.
        /// </summary>
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount) { }

        public void DrawInstancedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount, int instanceCount) { }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct { }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount) where T : struct { }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, int[] indexData, int indexOffset, int primitiveCount) where T : struct { }

        public void SetRenderTarget(RenderTarget2D renderTarget)
        {
            if (renderTarget == null)
                SetRenderTargets(null);
            else
                SetRenderTargets(new RenderTargetBinding(renderTarget));
        }

        /// <summary>Binds render targets (none: the back buffer); the viewport becomes the whole of the first target.</summary>
        public void SetRenderTargets(params RenderTargetBinding[] renderTargets)
        {
            this.renderTargets = renderTargets ?? new RenderTargetBinding[0];
            if (this.renderTargets.Length == 0)
            {
                Viewport = new Viewport(0, 0, parameters.BackBufferWidth, parameters.BackBufferHeight);
            }
            else
            {
                Texture2D target = (Texture2D)this.renderTargets[0].RenderTarget;
                Viewport = new Viewport(0, 0, target.Width, target.Height);
            }
        }

        public void SetVertexBuffer(VertexBuffer vertexBuffer)
        {
            VertexBuffers = vertexBuffer == null ? new VertexBufferBinding[0] : new[] { new VertexBufferBinding(vertexBuffer) };
        }

        public void SetVertexBuffers(params VertexBufferBinding[] vertexBuffers)
        {
            VertexBuffers = vertexBuffers ?? new VertexBufferBinding[0];
        }

        /// <summary>
        /// This only sets the flag, and the device stays usable afterwards, where XNA throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public struct Viewport
    {
        private int x, y, width, height;

        public Viewport(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int X { get { return x; } set { x = value; } }
        public int Y { get { return y; } set { y = value; } }
        public int Width { get { return width; } set { width = value; } }
        public int Height { get { return height; } set { height = value; } }
    }
}
