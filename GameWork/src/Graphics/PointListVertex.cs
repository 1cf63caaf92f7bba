/*
 * Describes a vertex for point-list drawing: a position, a packed color, a point size and one
 * padding float. Initialize must run before VertexDeclaration returns anything but null, and it
 * builds the declaration only once, in a static field shared by every instance.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    public struct PointListVertex : IVertexType
    {
        public Vector3 Position;
        public Color Color;
        public float PointSize;
        public float Pad0; // pad to 16 bytes in Xbox360

        static VertexDeclaration VDecl;

        public PointListVertex(Vector3 pos, Color color, float pointSize)
        {
            Position = pos;
            Color = color;
            PointSize = pointSize;
            Pad0 = 0.0f;
        }

        public static bool Initialize(GraphicsDevice device)
        {
            if (null == VDecl)
            {
                // Offsets follow the field order: position at 0 (12 bytes), color at 12 (4 bytes),
                // size at 16 and pad at 20, giving a 24-byte stride, which passes the
                // multiple-of-8 check.
                VertexElement[] elements = new VertexElement[]
				{
				    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
				    new VertexElement(sizeof(float)*3, VertexElementFormat.Color, VertexElementUsage.Color, 0),
				    new VertexElement(sizeof(float)*4, VertexElementFormat.Single, VertexElementUsage.PointSize, 0),
                    new VertexElement(sizeof(float)*5, VertexElementFormat.Single, VertexElementUsage.Tangent, 0),
				};

                VDecl = new VertexDeclaration(elements);
                Logger.Assert(0 == (VDecl.VertexStride % 8), "PointListVertex declaration is not a multiple of 8-bytes", false);
            }

            // Repeated calls skip the build and return true.
            return (null != VDecl);
        }

        public VertexDeclaration VertexDeclaration
        {
            get { return VDecl; }
        }
    }
}
