/*
 * Checks CollisionMesh line traces and a 2D translation query against small squares. One square is
 * built from an array of local corners placed by a translation; the other is built from a
 * DynamicArray of world corners.
 */
using GameWork.Collision;
using GameWork.Geometry;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameWork.Tests
{
    public class CollisionTests
    {
        static CollisionMesh MakeBox()
        {
            // A 2x2 square around (10, 0), counter-clockwise.
            Vector3[] corners = { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
            return new CollisionMesh(Matrix.CreateTranslation(10, 0, 0), corners, true);
        }

        /// <summary>
        /// The ray's direction is the whole segment and its maximum time is 1.0, so hits lie on the
        /// segment and IntersectTime is a fraction of its length.
        /// </summary>
        static bool Trace(CollisionMesh mesh, LineSegment line, out MeshCollisionResult result)
        {
            // The same query the game makes for a segment (ScriptableObject.IntersectLine).
            result = new MeshCollisionResult(ref ConvexCollisionResult.InvalidResult, null, -1);
            Ray ray = new Ray(line.Start, line.End - line.Start);
            return mesh.TraceLine(ref ray, ref result, 1.0f);
        }

        [Fact]
        public void SegmentThroughTheMeshHitsItsNearSide()
        {
            MeshCollisionResult result;
            bool bHit = Trace(MakeBox(), new LineSegment(new Vector3(0, 0, 0), new Vector3(20, 0, 0)), out result);

            Assert.True(bHit);
            // The segment from (0, 0) to (20, 0) meets the square's left side at x = 10 - 1 = 9,
            // which is 9 / 20 = 0.45 of the way along.
            Assert.Equal(0.45f, result.ConvexResult.BaseResult.IntersectTime.Min, 4);
            Assert.Equal(9.0f, result.ConvexResult.BaseResult.Location.X, 4);
            Assert.Equal(0.0f, result.ConvexResult.BaseResult.Location.Y, 4);
        }

        [Fact]
        public void SegmentPassingBesideOrShortOfTheMeshMisses()
        {
            MeshCollisionResult result;
            // The first segment passes at y = 2, above the square's top at y = 1; the second stops
            // at x = 8, short of the left side at x = 9.
            Assert.False(Trace(MakeBox(), new LineSegment(new Vector3(0, 2, 0), new Vector3(20, 2, 0)), out result));
            Assert.False(Trace(MakeBox(), new LineSegment(new Vector3(0, 0, 0), new Vector3(8, 0, 0)), out result));
        }

        [Fact]
        public void MeshBuiltFromAListWithSpareRoomHasNoPointAtItsOrigin()
        {
            // A 2x2 square around (10, 0) in a list with room for eight points, as Arena builds its blocks.
            DynamicArray<Vector3> corners = new DynamicArray<Vector3>(8);
            // Only four of the eight slots are filled; if the unused ones were read as points, the
            // square would reach the origin.
            corners.Add(new Vector3(9, -1, 0));
            corners.Add(new Vector3(11, -1, 0));
            corners.Add(new Vector3(11, 1, 0));
            corners.Add(new Vector3(9, 1, 0));
            CollisionMesh square = new CollisionMesh(Matrix.Identity, corners, false);

            // A 2x2 box around the origin, far from the square.
            Vector3[] box = { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
            CollisionMesh atOrigin = new CollisionMesh(Matrix.Identity, box, true);

            // The square's x range of 9 to 11 lies 8 units from the box's right side at x = 1, so
            // a hit could only come from a point at the origin; the sphere around (5, 0) with
            // radius 20 holds both meshes.
            MeshCollisionResult result = square.CollideTranslation2D(new Vector3(0, 1, 0), atOrigin, new BoundingSphere(new Vector3(5, 0, 0), 20), 1.0f);

            Assert.Null(result.Mesh);
        }
    }
}
