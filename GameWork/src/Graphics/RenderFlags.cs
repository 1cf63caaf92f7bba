/*
 * Packs a render layer and a signed sort order into one unsigned SortKey, with the layer in the
 * top 8 bits and the biased sort order in the low 24. Comparing keys therefore orders by layer
 * first and then by sort order, and each setter rewrites only its own bits.
 */
using System;

namespace GameWork.Graphics
{
    public struct RenderFlags
    {
        // TOP 8 BITS OF A 32 BIT INTEGER
        public const int LayerBitShift = 24;
        /// <summary>
        /// MinSortOrder is -8388608 and MaxSortOrder 8388607, the range a biased 24-bit field
        /// holds; NumLayers is 256 and MaxLayer 255.
        /// </summary>
        public const int MinSortOrder = -(1 << (LayerBitShift - 1));
        public const int MaxSortOrder = ~unchecked((int)(uint.MaxValue << (LayerBitShift - 1)));
        public const uint DefaultLayer = 16; 

        public const uint NumLayers = (uint.MaxValue >> LayerBitShift) + 1;
        public const uint MaxLayer = NumLayers - 1;

        public uint CameraIDBits;
        public RenderCamera.ERenderPass SupportedRenderPasses;

        private int _SortOrder;
        public int SortOrder
        {
            get { return _SortOrder; }

            set
            {
                const uint LayerBitsOf32 = MaxLayer << LayerBitShift;
                _SortOrder = value;
                // Subtracting MinSortOrder biases the value, so layer 16 with sort order 0 puts
                // 0x800000 in the low bits, giving SortKey 0x10800000. The Layer assignment below
                // masks the key back to 24 bits, so an out-of-range sort order loses its high bits
                // in the key.
                uint SortOrderBits = (uint)(_SortOrder - MinSortOrder);
                SortKey = (SortKey & LayerBitsOf32) + SortOrderBits;

                // force layer to recompute bit representation with new word
                Layer = _Layer;
            }
        }
        
        private uint _Layer;
        public uint Layer
        {
            get { return _Layer; }

            set
            {
                if (value > MaxLayer)
                {
                    throw new Exception(GetType().Name + " RenderLayer being set to " + value);
                }

                const uint BottomThreeBytesOf32 = (1u << LayerBitShift) - 1;

                _Layer = value;
                SortKey = (SortKey & BottomThreeBytesOf32) + ((value & MaxLayer) << LayerBitShift);
            }
        }
        public uint SortKey { get; private set; }

        public RenderFlags(RenderCamera.ERenderPass supportedPasses, uint layer, int sortOrder)
        {
            this = default(RenderFlags);

            CameraIDBits = 0XFFFFFFFF; //Render for ALL cameras at FIRST (change later if needed)
            SupportedRenderPasses = supportedPasses;
            Layer = layer;
            SortOrder = sortOrder;
        }

        public void InitDefaults()
        {
            CameraIDBits = 0XFFFFFFFF;
            SupportedRenderPasses = RenderCamera.ERenderPass.Default;
            Layer = DefaultLayer;
        }
    }
}
