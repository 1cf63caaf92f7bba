using System;
using Microsoft.Xna.Framework;

namespace GameWork.Collision
{
    /// <summary>
    /// Time window of a collision with the contact point and the surface normal there.
    /// </summary>
    public struct BasicCollisionResult
    {
        public Interval IntersectTime;
        public Vector3 Location;
        public Vector3 Normal;

        public BasicCollisionResult(Interval intersectTime, Vector3 location, Vector3 normal)
        {
            IntersectTime = intersectTime;
            Location = location;
            Normal = normal;
        }
    }

    /// <summary>
    /// Collision against one convex volume: which volume and which of its planes was hit.
    /// A result whose IntersectTime is invalid means no collision.
    /// </summary>
    public struct ConvexCollisionResult
    {
        public static ConvexCollisionResult InvalidResult = new ConvexCollisionResult(Interval.InvalidInterval, new Vector3(), new Vector3(), null, new Plane(), -1, new Vector3());

        public BasicCollisionResult BaseResult;
        public ConvexVolume Volume;
        public Plane Plane;
        public int PlaneIndex;
        public Vector3 SourceMeshCollisionVertex;
        public Vector3 VelocityComponent;

        public ConvexCollisionResult(BasicCollisionResult baseResult, ConvexVolume volume, Plane plane, int planeIndex, Vector3 velocityComponent)
        {
            BaseResult = baseResult;
            Volume = volume;
            Plane = plane;
            PlaneIndex = planeIndex;
            SourceMeshCollisionVertex = new Vector3();
            VelocityComponent = velocityComponent;
        }

        public ConvexCollisionResult(Interval intersectTime, Vector3 location, Vector3 normal, ConvexVolume volume, Plane plane, int planeIndex, Vector3 velocityComponent)
            : this(new BasicCollisionResult(intersectTime, location, normal), volume, plane, planeIndex, velocityComponent)
        {
        }
    }

    /// <summary>
    /// Collision against a collision mesh: the convex result and the mesh and volume it came from.
    /// </summary>
    public struct MeshCollisionResult
    {
        public ConvexCollisionResult ConvexResult;
        public CollisionMesh Mesh;
        public int VolumeIndex;

        public MeshCollisionResult(ref ConvexCollisionResult convexResult, CollisionMesh mesh, int volumeIndex)
        {
            ConvexResult = convexResult;
            Mesh = mesh;
            VolumeIndex = volumeIndex;
        }
    }
}
