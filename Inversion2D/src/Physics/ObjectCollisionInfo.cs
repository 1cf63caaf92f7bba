/*
 * Value types that carry collision hits back to callers. ObjectCollisionInfo holds the object,
 * edge index and world-space plane reported by OverlapCheck. CollisionInfo holds the object,
 * plane, point and penetration depth reported by OverlapCheck_PenetrationBased.
 */
using System;
using GameWork.Graphics;
using GameWork.Collision;

using Microsoft.Xna.Framework;

namespace Inversion2D.Physics
{
    public struct ObjectCollisionInfo
    {
        public ObjectCollisionInfo( ScriptableObject obj, int edge, Plane plane )
        {
            Object = obj;
            EdgeIndex = edge;
            Plane = plane;
        }

        public Arena.CollisionBlock Block
        {
            get
            {
                // A plain cast, so it throws when Object is some other type.
                return (Arena.CollisionBlock)Object;
            }
        }

        public ScriptableObject Object;
        public int EdgeIndex;
        public Plane Plane;
    }

    public struct CollisionInfo
    {
        public CollisionInfo( ScriptableObject obj, Plane plane, Vector3 point, float penetration )
        {
            Object = obj;
            Plane = plane;
            Point = point;
            Penetration = penetration;
        }

        public ScriptableObject Object;
        public Plane Plane;
        public Vector3 Point;
        public float Penetration;
    }
}
