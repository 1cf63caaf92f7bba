// Part of the XNA Framework stand-in (stubs/Xna, see README.md): vertex and index buffers keep their
// declaration, counts and data; vertex declarations compute their stride from their elements.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IVertexType
    {
        VertexDeclaration VertexDeclaration { get; }
    }

    public struct VertexElement
    {
        private readonly int offset, usageIndex;
        private readonly VertexElementFormat format;
        private readonly VertexElementUsage usage;

        public VertexElement(int offset, VertexElementFormat elementFormat, VertexElementUsage elementUsage, int usageIndex)
        {
            this.offset = offset;
            format = elementFormat;
            usage = elementUsage;
            this.usageIndex = usageIndex;
        }

        public int Offset { get { return offset; } }
        public VertexElementFormat VertexElementFormat { get { return format; } }
        public VertexElementUsage VertexElementUsage { get { return usage; } }
        public int UsageIndex { get { return usageIndex; } }

        internal int Size
        {
            get
            {
                switch (format)
                {
                    case VertexElementFormat.Vector2: return 8;
                    case VertexElementFormat.Vector3: return 12;
                    case VertexElementFormat.Vector4: return 16;
                    case VertexElementFormat.Short4:
                    case VertexElementFormat.NormalizedShort4:
                    case VertexElementFormat.HalfVector4: return 8;
                    default: return 4;
                }
            }
        }
    }

    public class VertexDeclaration : GraphicsResource
    {
        private readonly VertexElement[] elements;
        private readonly int vertexStride;

        public VertexDeclaration(params VertexElement[] elements)
        {
            this.elements = (VertexElement[])elements.Clone();
            foreach (VertexElement element in elements)
                vertexStride = Math.Max(vertexStride, element.Offset + element.Size);
        }

        public VertexDeclaration(int vertexStride, params VertexElement[] elements)
        {
            this.elements = (VertexElement[])elements.Clone();
            this.vertexStride = vertexStride;
        }

        public int VertexStride { get { return vertexStride; } }

        public VertexElement[] GetVertexElements()
        {
            return (VertexElement[])elements.Clone();
        }

        internal static VertexDeclaration FromType(Type vertexType)
        {
            IVertexType vertex = Activator.CreateInstance(vertexType) as IVertexType;
            if (vertex == null)
                throw new ArgumentException(vertexType + " does not implement IVertexType.", "vertexType");
            return vertex.VertexDeclaration;
        }
    }

    public class VertexBuffer : GraphicsResource
    {
        private readonly byte[] data;

        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int vertexCount, BufferUsage usage)
            : this(graphicsDevice, VertexDeclaration.FromType(vertexType), vertexCount, usage)
        {
        }

        /// <summary>
        /// A null graphicsDevice is accepted here, where XNA throws ArgumentNullException. The
        /// contents exist only in the byte array below.
        /// </summary>
        public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage usage)
        {
            GraphicsDevice = graphicsDevice;
            VertexDeclaration = vertexDeclaration;
            VertexCount = vertexCount;
            BufferUsage = usage;
            data = new byte[vertexCount * vertexDeclaration.VertexStride];
        }

        public VertexDeclaration VertexDeclaration { get; private set; }
        public int VertexCount { get; private set; }
        public BufferUsage BufferUsage { get; private set; }

        /// <summary>
        /// Data longer than the buffer is quietly cut to fit, where XNA throws.
        /// </summary>
        public void SetData<T>(T[] data) where T : struct
        {
            Copy(data, 0, Math.Min(data.Length, this.data.Length / Marshal.SizeOf(typeof(T))), this.data, 0, true);
        }

        /// <summary>
        /// BufferUsage is never checked, so this also reads back a WriteOnly buffer, where XNA
        /// throws NotSupportedException.
        /// </summary>
        public void GetData<T>(T[] data) where T : struct
        {
            Copy(data, 0, Math.Min(data.Length, this.data.Length / Marshal.SizeOf(typeof(T))), this.data, 0, false);
        }

        internal void SetBytes(byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, data.Length));
        }
    }

    public class IndexBuffer : GraphicsResource
    {
        private readonly byte[] data;

        /// <summary>
        /// As with VertexBuffer, XNA throws in three cases this stub allows: a null graphicsDevice,
        /// oversized data in SetData (cut to fit here) and GetData on a WriteOnly buffer.
        /// </summary>
        public IndexBuffer(GraphicsDevice graphicsDevice, IndexElementSize indexElementSize, int indexCount, BufferUsage usage)
        {
            GraphicsDevice = graphicsDevice;
            IndexElementSize = indexElementSize;
            IndexCount = indexCount;
            BufferUsage = usage;
            data = new byte[indexCount * (indexElementSize == IndexElementSize.SixteenBits ? 2 : 4)];
        }

        public IndexElementSize IndexElementSize { get; private set; }
        public int IndexCount { get; private set; }
        public BufferUsage BufferUsage { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            Copy(data, 0, Math.Min(data.Length, this.data.Length / Marshal.SizeOf(typeof(T))), this.data, 0, true);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            Copy(data, 0, Math.Min(data.Length, this.data.Length / Marshal.SizeOf(typeof(T))), this.data, 0, false);
        }

        internal void SetBytes(byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, data.Length));
        }
    }

    public struct VertexBufferBinding
    {
        private readonly VertexBuffer vertexBuffer;
        private readonly int vertexOffset, instanceFrequency;

        public VertexBufferBinding(VertexBuffer vertexBuffer)
            : this(vertexBuffer, 0, 0)
        {
        }

        public VertexBufferBinding(VertexBuffer vertexBuffer, int vertexOffset, int instanceFrequency)
        {
            this.vertexBuffer = vertexBuffer;
            this.vertexOffset = vertexOffset;
            this.instanceFrequency = instanceFrequency;
        }

        public VertexBuffer VertexBuffer { get { return vertexBuffer; } }
        public int VertexOffset { get { return vertexOffset; } }
        public int InstanceFrequency { get { return instanceFrequency; } }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VertexPositionColorTexture : IVertexType
    {
        public Vector3 Position;
        public Color Color;
        public Vector2 TextureCoordinate;

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

        public VertexPositionColorTexture(Vector3 position, Color color, Vector2 textureCoordinate)
        {
            Position = position;
            Color = color;
            TextureCoordinate = textureCoordinate;
        }

        VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }
    }
}
