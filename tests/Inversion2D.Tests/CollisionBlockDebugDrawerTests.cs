/*
 * Checks that AddCollisionDebugMesh builds the first outline polygon from segment start points in
 * segment order, not in vertex-array order.
 */
using GameWork;
using GameWork.Geometry;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class CollisionBlockDebugDrawerTests
    {
        [Fact]
        public void TheOutlineJoinsThePolygonsPointsInSegmentOrder()
        {
            var tw = new TestWorld();
            var drawer = new CollisionBlockDebugDrawer(tw.Scene);
            // A square whose corners are numbered 0, 2, 1, 3 around it.
            Vector3[] vertices = { new Vector3(0, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };
            // Segments 0, 2, 1, 3 walk (0,0), (1,0), (1,1), (0,1), the square's corners in turn.
            var poly = new DynamicArray<MeshLineSegment>();
            poly.Add(new MeshLineSegment(0, 2));
            poly.Add(new MeshLineSegment(2, 1));
            poly.Add(new MeshLineSegment(1, 3));
            poly.Add(new MeshLineSegment(3, 0));
            var polys = new DynamicArray<DynamicArray<MeshLineSegment>>();
            polys.Add(poly);

            // Identity world matrix, so the test compares outline positions directly against the
            // vertex array.
            drawer.AddCollisionDebugMesh(polys, vertices, Matrix.Identity, new Arena.BlockMaterial { TextureTransform = Matrix.Identity });

            var outline = drawer.Collisuals.Polygons[0];
            Assert.Equal(4, outline.Count);
            for (int i = 0; i < 4; ++i)
                Assert.Equal(vertices[poly[i].StartIndex], outline.Data[i].Position);
        }
    }
}
