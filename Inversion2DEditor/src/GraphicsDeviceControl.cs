using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Xna.Framework.Graphics;

namespace Inversion2DEditor
{
    /// <summary>
    /// A control that draws with the shared XNA graphics device: Paint sets the viewport to the
    /// client area, runs Draw and presents the result.
    /// </summary>
    public abstract class GraphicsDeviceControl : Control
    {
        /// <summary> The services of the first control created; Editor builds its ContentManager on them. </summary>
        public static IServiceProvider FirstServices;

        /// <summary> The default Windows Forms background color as an XNA color. </summary>
        public static Microsoft.Xna.Framework.Color DefaultBackgroundColor_XNA =
            new Microsoft.Xna.Framework.Color(DefaultBackColor.R, DefaultBackColor.G, DefaultBackColor.B);

        GraphicsDeviceService graphicsDeviceService;
        ServiceContainer services = new ServiceContainer();

        public GraphicsDevice GraphicsDevice
        {
            get { return graphicsDeviceService.GraphicsDevice; }
        }

        public ServiceContainer Services
        {
            get { return services; }
        }

        protected override void OnCreateControl()
        {
            if (!DesignMode)
            {
                graphicsDeviceService = GraphicsDeviceService.AddRef(Handle, ClientSize.Width, ClientSize.Height);

                services.AddService<IGraphicsDeviceService>(graphicsDeviceService);
                if (null == FirstServices)
                {
                    FirstServices = services;
                }

                Initialize();
            }

            base.OnCreateControl();
        }

        protected override void Dispose(bool disposing)
        {
            if (null != graphicsDeviceService)
            {
                graphicsDeviceService.Release(disposing);
                graphicsDeviceService = null;
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            string beginDrawError = BeginDraw();

            if (string.IsNullOrEmpty(beginDrawError))
            {
                Draw();
                EndDraw();
            }
            else
            {
                e.Graphics.Clear(System.Drawing.Color.CornflowerBlue);
                using (Brush brush = new SolidBrush(System.Drawing.Color.Black))
                {
                    e.Graphics.DrawString(beginDrawError, Font, brush, new PointF(0, 0));
                }
            }
        }

        /// <summary> Makes the device ready to draw into this control; returns an error text or null. </summary>
        string BeginDraw()
        {
            if (null == graphicsDeviceService)
            {
                return Text + "\n\n" + GetType();
            }

            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            if (ClientSize.Width > pp.BackBufferWidth || ClientSize.Height > pp.BackBufferHeight)
            {
                graphicsDeviceService.ResetDevice(ClientSize.Width, ClientSize.Height);
            }

            GraphicsDevice.Viewport = new Viewport(0, 0, ClientSize.Width, ClientSize.Height);

            return null;
        }

        void EndDraw()
        {
            GraphicsDevice.Present();
        }

        /// <summary>
        /// The viewports invalidate themselves on every Application.Idle. Painting at once keeps
        /// them out of the paint queue, which Mono's Windows Forms serves one window per idle
        /// pass, so that queued paints of other windows are not starved.
        /// </summary>
        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            Update();
        }

        /// <summary> Drawing is done by Draw, so the background is not painted separately. </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected abstract void Initialize();

        protected abstract void Draw();
    }
}
