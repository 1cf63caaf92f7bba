// Part of the XNA Framework stand-in (stubs/Xna, see README.md).
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the flag is set, and later calls still work, where XNA throws
        /// ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }

        /// <summary>Copies elements of a struct array into a byte store (or back, when toBytes is false).</summary>
        internal static void Copy<T>(T[] data, int startIndex, int elementCount, byte[] bytes, int byteOffset, bool toBytes) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr address = IntPtr.Add(handle.AddrOfPinnedObject(), startIndex * size);
                if (toBytes)
                    Marshal.Copy(address, bytes, byteOffset, elementCount * size);
                else
                    Marshal.Copy(bytes, byteOffset, address, elementCount * size);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
