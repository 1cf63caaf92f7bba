// Part of the XNA Framework stand-in (stubs/Xna, see README.md): creates the stand-in
// GraphicsDevice (draws nothing) with the game's back-buffer size and serves it to ContentManager.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// XNA's IGraphicsDeviceManager also declares BeginDraw and EndDraw; this stub declares only
    /// CreateDevice.
    /// </summary>
    public interface IGraphicsDeviceManager
    {
        void CreateDevice();
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService, IDisposable, IGraphicsDeviceManager
    {
        public static readonly int DefaultBackBufferWidth = 800;
        public static readonly int DefaultBackBufferHeight = 480;

        private readonly Game game;
        private GraphicsDevice device;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            PreferredBackBufferWidth = DefaultBackBufferWidth;
            PreferredBackBufferHeight = DefaultBackBufferHeight;
            game.Services.AddService(typeof(IGraphicsDeviceManager), this);
            game.Services.AddService(typeof(IGraphicsDeviceService), this);
        }

        public GraphicsDevice GraphicsDevice { get { return device; } }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public bool IsFullScreen { get; set; }
        /// <summary>
        /// PreferMultiSampling and SynchronizeWithVerticalRetrace are only stored here:
        /// CreateParameters never reads them, while XNA applies them to the device it creates.
        /// </summary>
        public bool PreferMultiSampling { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }

        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;

        /// <summary>Creates the device, or resets it to the preferred sizes, and sizes the window's client area to match.</summary>
        public void ApplyChanges()
        {
            if (device == null)
            {
                CreateDevice();
                return;
            }
            Raise(DeviceResetting);
            device.Reset(CreateParameters());
            game.Window.SetClientSize(PreferredBackBufferWidth, PreferredBackBufferHeight);
            Raise(DeviceReset);
        }

        void IGraphicsDeviceManager.CreateDevice()
        {
            if (device == null)
                CreateDevice();
        }

        private void CreateDevice()
        {
            device = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, CreateParameters());
            game.Window.SetClientSize(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }

        private PresentationParameters CreateParameters()
        {
            PresentationParameters pp = new PresentationParameters();
            pp.BackBufferWidth = PreferredBackBufferWidth;
            pp.BackBufferHeight = PreferredBackBufferHeight;
            pp.DeviceWindowHandle = game.Window.Handle;
            pp.IsFullScreen = IsFullScreen;
            return pp;
        }

        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (device != null)
            {
                device.Dispose();
                device = null;
            }
        }
    }
}
