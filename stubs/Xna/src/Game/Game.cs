// Part of the XNA Framework stand-in (stubs/Xna, see README.md): Game runs the real XNA loop
// (Initialize -> LoadContent, Update/Draw with GameTime) inside a Windows Forms form.
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Unlike XNA's Game, this stub has no Components collection, no BeginRun, EndRun, BeginDraw or
    /// EndDraw hooks, and no ResetElapsedTime or SuppressDraw, so each tick runs only Update and
    /// then Draw.
    /// </summary>
    public class Game : IDisposable
    {
        private readonly GameServiceContainer services = new GameServiceContainer();
        private readonly ContentManager content;
        private readonly GameWindow window;
        private readonly Stopwatch clock = new Stopwatch();
        private Timer timer;
        private TimeSpan lastTime, accumulated, totalGameTime;
        private volatile bool exitRequested;
        private bool initialized, exiting;
        private Exception failure;

        public Game()
        {
            content = new ContentManager(services);
            window = new GameWindow(this);
            IsFixedTimeStep = true;
            TargetElapsedTime = TimeSpan.FromTicks(166667);
        }

        public GameServiceContainer Services { get { return services; } }
        public ContentManager Content { get { return content; } }
        public GameWindow Window { get { return window; } }
        public bool IsFixedTimeStep { get; set; }
        public TimeSpan TargetElapsedTime { get; set; }
        public bool IsActive { get { return window.IsActive; } }

        public bool IsMouseVisible
        {
            get { return window.MouseVisible; }
            set { window.MouseVisible = value; }
        }

        public GraphicsDevice GraphicsDevice
        {
            get
            {
                IGraphicsDeviceService service = (IGraphicsDeviceService)services.GetService(typeof(IGraphicsDeviceService));
                return service == null ? null : service.GraphicsDevice;
            }
        }

        public event EventHandler<EventArgs> Exiting;

        /// <summary>Shows the window and runs the loop on its message loop until Exit or the window closes.</summary>
        public void Run()
        {
            IGraphicsDeviceManager manager = (IGraphicsDeviceManager)services.GetService(typeof(IGraphicsDeviceManager));
            if (manager != null)
                manager.CreateDevice();
            if (!initialized)
            {
                Initialize();
                initialized = true;
            }
            clock.Start();
            lastTime = clock.Elapsed;
            timer = new Timer();
            timer.Interval = 1;
            timer.Tick += delegate { TickOrStop(); };
            timer.Start();
            window.Form.FormClosed += delegate { OnLoopEnded(); };
            Application.Run(window.Form);
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
            OnLoopEnded();
            UnloadContent();
        }

        /// <summary>An exception in Update/Draw ends the loop and leaves Run, as in XNA.</summary>
        private void TickOrStop()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                failure = e;
                exiting = true;
                timer.Stop();
                window.Form.Close();
            }
        }

        private void OnLoopEnded()
        {
            if (exiting)
                return;
            exiting = true;
            if (timer != null)
                timer.Stop();
            OnExiting(this, EventArgs.Empty);
        }

        /// <summary>One step of the loop: one or more updates (fixed step) or one update (variable step), then a draw.</summary>
        public void Tick()
        {
            if (exitRequested)
            {
                if (!exiting)
                    window.Form.Close();
                return;
            }
            TimeSpan now = clock.Elapsed;
            TimeSpan elapsed = now - lastTime;
            if (elapsed < TimeSpan.FromMilliseconds(1))
                return;
            lastTime = now;
            if (IsFixedTimeStep)
            {
                accumulated += elapsed;
                if (accumulated < TargetElapsedTime)
                    return;
                int steps = 0;
                while (accumulated >= TargetElapsedTime && !exitRequested)
                {
                    accumulated -= TargetElapsedTime;
                    totalGameTime += TargetElapsedTime;
                    Update(new GameTime(totalGameTime, TargetElapsedTime, steps > 0));
                    // Catch up at most a few steps; drop the rest as XNA does when it runs slowly.
                    if (++steps >= 5)
                        accumulated = TimeSpan.Zero;
                }
                if (!exitRequested)
                    Draw(new GameTime(totalGameTime, TargetElapsedTime, steps > 1));
            }
            else
            {
                totalGameTime += elapsed;
                GameTime gameTime = new GameTime(totalGameTime, elapsed);
                Update(gameTime);
                if (!exitRequested)
                    Draw(gameTime);
            }
        }

        /// <summary>Ends the loop; may be called from any thread.</summary>
        public void Exit()
        {
            exitRequested = true;
        }

        protected virtual void Initialize()
        {
            if (GraphicsDevice != null)
                LoadContent();
        }

        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        protected virtual void OnExiting(object sender, EventArgs args)
        {
            EventHandler<EventArgs> handler = Exiting;
            if (handler != null)
                handler(sender, args);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            content.Dispose();
            IGraphicsDeviceService service = (IGraphicsDeviceService)services.GetService(typeof(IGraphicsDeviceService));
            if (service != null && service.GraphicsDevice != null)
                service.GraphicsDevice.Dispose();
            if (timer != null)
                timer.Dispose();
            window.Form.Dispose();
        }
    }
}
