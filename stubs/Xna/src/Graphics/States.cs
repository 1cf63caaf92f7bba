// Part of the XNA Framework stand-in (stubs/Xna, see README.md): render states hold their settings only.
namespace Microsoft.Xna.Framework.Graphics
{
    public class BlendState : GraphicsResource
    {
        /// <summary>
        /// Unlike XNA's, these two states carry only a name, with no blend settings.
        /// </summary>
        public static readonly BlendState Opaque = new BlendState { Name = "BlendState.Opaque" };
        public static readonly BlendState AlphaBlend = new BlendState { Name = "BlendState.AlphaBlend" };
    }

    public class RasterizerState : GraphicsResource
    {
        /// <summary>
        /// These built-in states stay settable here, whereas XNA throws when their properties are
        /// changed.
        /// </summary>
        public static readonly RasterizerState CullNone = new RasterizerState { Name = "RasterizerState.CullNone", CullMode = CullMode.None };
        public static readonly RasterizerState CullCounterClockwise = new RasterizerState { Name = "RasterizerState.CullCounterClockwise", CullMode = CullMode.CullCounterClockwiseFace };

        public RasterizerState()
        {
            CullMode = CullMode.CullCounterClockwiseFace;
        }

        public CullMode CullMode { get; set; }
    }

    public class SamplerState : GraphicsResource
    {
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
    }

    public sealed class SamplerStateCollection
    {
        private readonly SamplerState[] states = new SamplerState[16];

        internal SamplerStateCollection() { }

        public SamplerState this[int index]
        {
            get { return states[index]; }
            set { states[index] = value; }
        }
    }

    public sealed class TextureCollection
    {
        private readonly Texture[] textures = new Texture[16];

        internal TextureCollection() { }

        public Texture this[int index]
        {
            get { return textures[index]; }
            set { textures[index] = value; }
        }
    }
}
