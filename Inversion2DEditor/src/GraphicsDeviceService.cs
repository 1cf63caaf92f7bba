using System;
using System.Threading;

using Microsoft.Xna.Framework.Graphics;

namespace Inversion2DEditor
{
    /// <summary>
    /// The one graphics device that every editor viewport shares. The first AddRef creates it on
    /// the given window; the last Release disposes it.
    /// </summary>
    public class GraphicsDeviceService : IGraphicsDeviceService
    {
        static GraphicsDeviceService SingletonInstance;
        static int ReferenceCount;

        PresentationParameters Parameters;

        public GraphicsDevice GraphicsDevice { get; private set; }

        GraphicsDeviceService(IntPtr windowHandle, int width, int height)
        {
            Parameters = new PresentationParameters();
            Parameters.BackBufferWidth = Math.Max(width, 1);
            Parameters.BackBufferHeight = Math.Max(height, 1);
            Parameters.DeviceWindowHandle = windowHandle;
            Parameters.IsFullScreen = false;

            GraphicsDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, Parameters);
        }

        public static GraphicsDeviceService AddRef(IntPtr windowHandle, int width, int height)
        {
            if (1 == Interlocked.Increment(ref ReferenceCount))
            {
                SingletonInstance = new GraphicsDeviceService(windowHandle, width, height);
            }

            return SingletonInstance;
        }

        public void Release(bool disposing)
        {
            if (0 == Interlocked.Decrement(ref ReferenceCount))
            {
                if (disposing)
                {
                    GraphicsDevice.Dispose();
                }

                GraphicsDevice = null;
            }
        }

        /// <summary> Grows the back buffer so a control of the given size fits into it. </summary>
        public void ResetDevice(int width, int height)
        {
            Parameters.BackBufferWidth = Math.Max(Parameters.BackBufferWidth, width);
            Parameters.BackBufferHeight = Math.Max(Parameters.BackBufferHeight, height);

            GraphicsDevice.Reset(Parameters);
        }
    }
}
