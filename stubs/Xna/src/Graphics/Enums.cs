// Part of the XNA Framework stand-in (stubs/Xna, see README.md): XNA 4.0's graphics enums with their numeric values.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum GraphicsProfile { Reach = 0, HiDef = 1 }

    public enum BufferUsage { None = 0, WriteOnly = 1 }

    [Flags]
    public enum ClearOptions { Target = 1, DepthBuffer = 2, Stencil = 4 }

    public enum CullMode { None = 0, CullClockwiseFace = 1, CullCounterClockwiseFace = 2 }

    public enum DepthFormat { None = 0, Depth16 = 54, Depth24 = 51, Depth24Stencil8 = 48 }

    public enum IndexElementSize { SixteenBits = 0, ThirtyTwoBits = 1 }

    public enum PrimitiveType { TriangleList = 0, TriangleStrip = 1, LineList = 2, LineStrip = 3 }

    public enum RenderTargetUsage { DiscardContents = 0, PreserveContents = 1, PlatformContents = 2 }

    [Flags]
    public enum SpriteEffects { None = 0, FlipHorizontally = 1, FlipVertically = 2 }

    public enum SpriteSortMode { Deferred = 0, Immediate = 1, Texture = 2, BackToFront = 3, FrontToBack = 4 }

    public enum SurfaceFormat
    {
        Color = 0, Bgr565 = 1, Bgra5551 = 2, Bgra4444 = 3, Dxt1 = 4, Dxt3 = 5, Dxt5 = 6, NormalizedByte2 = 7,
        NormalizedByte4 = 8, Rgba1010102 = 9, Rg32 = 10, Rgba64 = 11, Alpha8 = 12, Single = 13, Vector2 = 14,
        Vector4 = 15, HalfSingle = 16, HalfVector2 = 17, HalfVector4 = 18, HdrBlendable = 19,
    }

    public enum TextureAddressMode { Wrap = 0, Clamp = 1, Mirror = 2 }

    public enum VertexElementFormat
    {
        Single = 0, Vector2 = 1, Vector3 = 2, Vector4 = 3, Color = 4, Byte4 = 5, Short2 = 6, Short4 = 7,
        NormalizedShort2 = 8, NormalizedShort4 = 9, HalfVector2 = 10, HalfVector4 = 11,
    }

    public enum VertexElementUsage
    {
        Position = 0, Color = 1, TextureCoordinate = 2, Normal = 3, Binormal = 4, Tangent = 5, BlendIndices = 6,
        BlendWeight = 7, Depth = 8, Fog = 9, PointSize = 10, Sample = 11, TessellateFactor = 12,
    }
}
