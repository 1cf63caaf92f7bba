// Part of the XNA Framework stand-in (stubs/Xna, see README.md): textures keep their size, format and
// pixel data (GetData/SetData); FromStream decodes images and SaveAsPng encodes them with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public abstract class Texture : GraphicsResource
    {
        public SurfaceFormat Format { get; protected set; }
        public int LevelCount { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly int width, height;
        private readonly byte[] data;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
            : this(graphicsDevice, width, height, false, SurfaceFormat.Color)
        {
        }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            GraphicsDevice = graphicsDevice;
            this.width = width;
            this.height = height;
            Format = format;
            // LevelCount is always 1 here, even when mipMap is true, whereas XNA's Texture2D then
            // allocates a full mip chain and reports its level count.
            LevelCount = 1;
            data = new byte[DataSize(width, height, format)];
        }

        public int Width { get { return width; } }
        public int Height { get { return height; } }

        /// <summary>Bytes of the top level for a format (block-compressed formats count 4x4 blocks).</summary>
        internal static int DataSize(int width, int height, SurfaceFormat format)
        {
            switch (format)
            {
                case SurfaceFormat.Dxt1: return Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 8;
                case SurfaceFormat.Dxt3:
                case SurfaceFormat.Dxt5: return Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 16;
                case SurfaceFormat.Alpha8: return width * height;
                case SurfaceFormat.Bgr565:
                case SurfaceFormat.Bgra5551:
                case SurfaceFormat.Bgra4444:
                case SurfaceFormat.NormalizedByte2:
                case SurfaceFormat.HalfSingle: return width * height * 2;
                case SurfaceFormat.Rg32:
                case SurfaceFormat.Rgba64:
                case SurfaceFormat.Vector2:
                case SurfaceFormat.HalfVector4: return width * height * 8;
                case SurfaceFormat.Vector4: return width * height * 16;
                default: return width * height * 4;
            }
        }

        /// <summary>
        /// GetData and SetData copy only as many elements as both the array and the top level hold,
        /// whereas XNA throws ArgumentException when the array's byte size does not match the
        /// level.
        /// </summary>
        public void GetData<T>(T[] data) where T : struct
        {
            Copy(data, 0, Math.Min(data.Length, this.data.Length / Marshal.SizeOf(typeof(T))), this.data, 0, false);
        }

        public void SetData<T>(T[] data) where T : struct
        {
            Copy(data, 0, Math.Min(data.Length, this.data.Length / Marshal.SizeOf(typeof(T))), this.data, 0, true);
        }

        internal void SetBytes(byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, data.Length));
        }

        /// <summary>Decodes a PNG/JPEG/BMP/GIF image into a Color texture (R, G, B, A bytes per pixel).</summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream)
        {
            using (Bitmap bitmap = new Bitmap(stream))
            {
                Texture2D texture = new Texture2D(graphicsDevice, bitmap.Width, bitmap.Height);
                BitmapData locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[bitmap.Width * 4];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(locked.Scan0, y * locked.Stride), row, 0, row.Length);
                        int offset = y * row.Length;
                        for (int x = 0; x < row.Length; x += 4)
                        {
                            // GDI+ stores B, G, R, A; a packed XNA Color is R, G, B, A in memory.
                            texture.data[offset + x] = row[x + 2];
                            texture.data[offset + x + 1] = row[x + 1];
                            texture.data[offset + x + 2] = row[x];
                            texture.data[offset + x + 3] = row[x + 3];
                        }
                    }
                }
                finally
                {
                    bitmap.UnlockBits(locked);
                }
                return texture;
            }
        }

        /// <summary>Writes the (Color format) texture as a PNG of the given size, scaled if it differs.</summary>
        public void SaveAsPng(Stream stream, int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(this.width, this.height, PixelFormat.Format32bppArgb))
            {
                BitmapData locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, this.width, this.height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[this.width * 4];
                    for (int y = 0; y < this.height; y++)
                    {
                        int offset = y * row.Length;
                        for (int x = 0; x < row.Length; x += 4)
                        {
                            row[x] = data[offset + x + 2];
                            row[x + 1] = data[offset + x + 1];
                            row[x + 2] = data[offset + x];
                            row[x + 3] = data[offset + x + 3];
                        }
                        Marshal.Copy(row, 0, IntPtr.Add(locked.Scan0, y * locked.Stride), row.Length);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(locked);
                }
                if (width == this.width && height == this.height)
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return;
                }
                using (Bitmap scaled = new Bitmap(bitmap, width, height))
                    scaled.Save(stream, ImageFormat.Png);
            }
        }
    }

    public class RenderTarget2D : Texture2D
    {
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : this(graphicsDevice, width, height, mipMap, preferredFormat, preferredDepthFormat, 0, RenderTargetUsage.DiscardContents)
        {
        }

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat, int preferredMultiSampleCount, RenderTargetUsage usage)
            : base(graphicsDevice, width, height, mipMap, preferredFormat)
        {
            DepthStencilFormat = preferredDepthFormat;
            MultiSampleCount = preferredMultiSampleCount;
            RenderTargetUsage = usage;
        }

        public DepthFormat DepthStencilFormat { get; private set; }
        public int MultiSampleCount { get; private set; }
        public RenderTargetUsage RenderTargetUsage { get; private set; }
    }

    public struct RenderTargetBinding
    {
        private readonly Texture renderTarget;

        public RenderTargetBinding(RenderTarget2D renderTarget)
        {
            this.renderTarget = renderTarget;
        }

        public Texture RenderTarget { get { return renderTarget; } }
    }
}
