using System;
using Microsoft.Xna.Framework;

using GameWork.Serialization;

namespace GameWork.Collision
{
    /// <summary>
    /// Convex volume as a set of planes plus a bounding sphere. A point counts as inside when every
    /// plane evaluates it at or above the tolerance, so plane normals point into the volume.
    /// </summary>
    public class ConvexVolume
    {
        public struct CollisionPlane
        {
            [DiskSerializable]
            public Plane plane;
            [DiskSerializable]
            public bool bInternal;
            /// <summary>
            /// Takes the plane by ref only to avoid copying it. The value is copied into the field.
            /// </summary>
            public CollisionPlane(ref Plane face, bool internalFace)
            {
                plane = face;
                bInternal = internalFace;
            }
        }
        /// <summary>
        /// Equals 2^-11. It is used as a fixed tolerance for a zero-speed point lying outside a
        /// plane.
        /// </summary>
        public const float Epsilon = .00048828125f;  // For 16-bit floats

        [DiskSerializable] public BoundingSphere SphereBounds;
        /// <summary>
        /// Planes are in form Ax + By + Cz + D = 0 with normal vector <A,B,C>
        /// </summary>
        [DiskSerializable] public CollisionPlane[] Planes;

        public ConvexVolume() {}
        /// <summary>
        /// Every plane starts as external. Callers mark internal faces afterwards if needed.
        /// </summary>
        public ConvexVolume(Plane[] planes, BoundingSphere sphere)
        {
            SphereBounds = sphere;
            Planes = new CollisionPlane[planes.Length];
            for (int i = 0; i < planes.Length; ++i)
            {
                Planes[i].plane = planes[i];
                Planes[i].bInternal = false;
            }
        }


        /// <summary>
        /// A zero or negative sphere radius skips the sphere test. A positive epsilon shrinks the
        /// accepted region, so points within epsilon of a face count as outside.
        /// </summary>
        public bool IsInside(Vector3 point, float epsilon)
        {
            // First check distance from sphere bounds (simplification)
            if ((point - SphereBounds.Center).LengthSquared() > SphereBounds.Radius * SphereBounds.Radius && SphereBounds.Radius > 0.0f)
            {
                return false;
            }

            // The sum is tested against epsilon directly, so a plane with an unnormalised normal
            // scales its own tolerance.
            for (int i = 0; i < Planes.Length; ++i)
            {
                float result = Vector3.Dot(Planes[i].plane.Normal, point) + Planes[i].plane.D;
                if (result < epsilon)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the depth of the point inside the volume (using dot product on planes). A positive depth indicates that the point is inside the volume, a negative depth indicates the point is outside the volume.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public float DepthInside(Vector3 point)
        {
            // minDepth starts at float.MaxValue, so the while condition is false on entry and the
            // first loop never runs. Only the second loop decides the result.
            int i = 0;
            float minDepth = float.MaxValue;

            // Our first pass should classify a point as *outside* the convex volume but finding how far we are from the *first* violated plane. We should make sure we have a valid index first
            while (minDepth <= 0.0f && i < Planes.Length)
            {
                // Plane equation Ax + By + Cz + D = 0 may produce negative distance values
                float dotPlane = Planes[i].plane.DotCoordinate(point);
                if (dotPlane > minDepth)
                {
                    minDepth = dotPlane;
                }
                ++i;
            }
            // Let us see how far our point is from the first violated plane... this is an absolute value still
            for (; i < Planes.Length; ++i)
            {
                // Plane equation Ax + By + Cz + D = 0 may produce negative distance values
                float dotPlane = Planes[i].plane.DotCoordinate(point);
                // The smallest distance over all planes is taken, so a violated plane gives a
                // negative value. With no planes, float.MaxValue is returned.
                if (dotPlane < minDepth)
                {
                    minDepth = dotPlane;
                }
            }
            return minDepth;
        }


        /// <summary>
        /// Finds the time window during which point + velocity * t lies inside every plane. The
        /// window is the intersection of one half-line per plane. With no planes, the unbounded
        /// default result is returned with PlaneIndex -1.
        /// </summary>
        public ConvexCollisionResult CollideTranslation(Vector3 point, Vector3 velocity)
        {
            ConvexCollisionResult result = new ConvexCollisionResult(new Interval(float.MinValue, float.MaxValue), new Vector3(), new Vector3(), null, new Plane(), -1, new Vector3());
            int planeCount = Planes.Length;
            if (planeCount < 1)
            {
                return result;
            }

            bool bFoundExternalPlane = false;
            // Despite its name, this holds the speed of the currently chosen plane and is used as
            // a tie-break between planes with equal entry times.
            float maxIntersectTime = float.MinValue;

            for (int i = 0; i < planeCount; ++i)
            {
                Plane plane = Planes[i].plane;

                // compute distance from point to the plane -- NOTE: Should always be negative if the point is contained inside the volume
                float dist = -(Vector3.Dot(plane.Normal, point) + plane.D);
                // compute the speed at which the point is heading towards the plane
                float speed = Vector3.Dot(velocity, plane.Normal);
                // The window for one plane is kept as t: from dist/speed onwards when speed is
                // positive, up to dist/speed when negative. Example: dist 2, speed 4 gives [0.5,
                // MaxValue).
                Interval t;
                // Two cases to consider here:
                if (speed == 0.0f)
                {
                    // 1.) speed = 0, the particle is moving along the plane - there will be a collision if the point is currently outside the plane, no collision otherwise
                    if (dist < -(Epsilon))
                    {
                        // A zero-speed point outside the plane by more than Epsilon gets an
                        // unbounded window. This follows the code's sign convention for dist.
                        t = new Interval(float.MinValue, float.MaxValue);
                    }
                    else
                    {
                        t = Interval.InvalidInterval;
                    }
                }
                else
                {
                    // 2.) speed != 0, there will be a collision once the plane intersects the ray, from there on it will always be colliding
                    float infinity = dist / speed;
                    if (speed >= 0.0f)
                    {
                        t = new Interval(infinity, float.MaxValue);
                    }
                    else
                    {
                        t = new Interval(float.MinValue, infinity);
                    }
                }

                // Return if the interval does not overlap the current resulting interval
                if (!t.OverlapsOpen(result.BaseResult.IntersectTime))
                {
                    // One disjoint window empties the whole intersection, so the scan stops early.
                    return ConvexCollisionResult.InvalidResult;
                }

                // See if this is an external plane - this is important for determining whether we want to constrain the collision result by this plane if we are colliding with some of the planes
                if (!Planes[i].bInternal)
                {                                                    
                    // Constrain the normal to the largest intersection time plane (and ideally the one we are approaching the most quickly first)
                    if (!bFoundExternalPlane || t.Min >= result.BaseResult.IntersectTime.Min)                    
                    {
                        // Picks the external plane that is entered latest. On equal entry times,
                        // the one approached fastest wins. Internal planes only narrow the window.
                        if (!bFoundExternalPlane || t.Min > result.BaseResult.IntersectTime.Min || speed > maxIntersectTime)
                        {
                            result.BaseResult.Normal = plane.Normal;
                            result.PlaneIndex = i;
                            result.Plane = plane;
                            maxIntersectTime = speed;
                            bFoundExternalPlane = true;
                        }
                    }
                }

                // Constrain the overlapping volume
                result.BaseResult.IntersectTime = Interval.Intersection(result.BaseResult.IntersectTime, t);
            }

            // Fails when no external plane was chosen or the window has no positive time.
            if (-1 == result.PlaneIndex || !CollisionHelpers.ContainsPositiveTime(ref result.BaseResult.IntersectTime))
            {
                return ConvexCollisionResult.InvalidResult;
            }

            result.Volume = this;
            if (CollisionHelpers.ContainsPositiveTime(ref result.BaseResult.IntersectTime))
            {
                // Clamps the entry time to 0 so a point already inside reports its current
                // position.
                result.BaseResult.IntersectTime.Min = Math.Max(result.BaseResult.IntersectTime.Min, 0.0f);
                result.BaseResult.Location = point + velocity * result.BaseResult.IntersectTime.Min;
            }
            
            return result;
        }

        /// <summary>
        /// Same as translation, but for a point rotating around a pivot at angularVelocity. The
        /// window for each plane comes from CollisionHelpers.
        /// </summary>
        public ConvexCollisionResult CollideRotation(Vector3 point, Vector3 pivot, float angularVelocity)
        {
            IntersectionGenerator generator = new IntersectionGenerator();
            generator.v1 = point;
            generator.v2 = pivot;
            generator.f1 = angularVelocity;
            generator.Func = IntersectionGenerator.EIntersectionFunc.PointRotating;
            return Collide(ref generator);
        }

        /// <summary>
        /// Intersects the convex volume with a point that is abiding by the intersectionGenerator, which provides an intersection function to use, as well as the necessary parameters.
        /// </summary>
        /// <param name="generator"></param>
        /// <returns></returns>
        protected ConvexCollisionResult Collide(ref IntersectionGenerator generator)
        {
            // With no planes, the unbounded default result is returned unchanged.
            ConvexCollisionResult result = new ConvexCollisionResult(new Interval(float.MinValue, float.MaxValue), new Vector3(), new Vector3(), null, new Plane(), -1, new Vector3());
            int planeCount = Planes.Length;
            if (planeCount < 1)
            {
                return result;
            }

            bool bFoundExternalPlane = false;
            for (int i = 0; i < planeCount; ++i)
            {
                generator.plane = Planes[i].plane;
                Interval intervalOverlap = generator.GetInterval();

                // Return if the interval does not overlap the current resulting interval
                if (false == intervalOverlap.OverlapsOpen(result.BaseResult.IntersectTime))
                {
                    return ConvexCollisionResult.InvalidResult;
                }

                // Constrain the normal to the largest intersection time plane (and ideally the one we are approaching the most quickly first)
                if (!bFoundExternalPlane || intervalOverlap.Min > result.BaseResult.IntersectTime.Min)
                {
                    if (!Planes[i].bInternal)
                    {
                        result.BaseResult.Normal = generator.plane.Normal;
                        result.PlaneIndex = i;
                        result.Plane = generator.plane;
                        bFoundExternalPlane = true;
                    }
                }

                // Constrain the overlapping volume;
                result.BaseResult.IntersectTime = Interval.Intersection(result.BaseResult.IntersectTime, intervalOverlap);
            }

            // Collide does not clamp the entry time and does not fill in Location.
            if (!bFoundExternalPlane || !CollisionHelpers.ContainsPositiveTime(ref result.BaseResult.IntersectTime))
            {
                return ConvexCollisionResult.InvalidResult;
            }
            result.Volume = this;
            return result;
        }
        #region Internal utility structures
        /// <summary>
        /// Some structures and helpers for passing around parameters more easily. This isn't really necessary, but makes the code cleaner.
        /// </summary>
        protected struct IntersectionGenerator
        {
            /// <summary>
            /// We need to pass up to three parameters (somehow) - we use fields instead
            /// </summary>
            public Vector3 v1;
            public Vector3 v2;
            public Vector3 v3;
            public float f1;
            /// <summary>
            /// This is the plane that I use to determine intersections later on during iteration
            /// </summary>
            public Plane plane;

            /// <summary>
            /// Any value outside the listed ones yields an invalid interval, which makes Collide
            /// fail on the first plane.
            /// </summary>
            public EIntersectionFunc Func;
            /// <summary>
            /// This function is *our* function we will call to determine the timing intersection between the intersection generator and the convex volume.
            /// </summary>
            /// <returns></returns>
            public Interval GetInterval()
            {
                switch (Func)
                {
                case EIntersectionFunc.PointTranslating:
                    return PointTranslatingGetIntersectionInterval(ref v1, ref v2, ref v3, f1, ref plane);
                case EIntersectionFunc.PointRotating:
                    return PointRotatingGetIntersectionInterval(ref v1, ref v2, ref v3, f1, ref plane);
                default:
                    return Interval.InvalidInterval;
                }
            }
            #region Intersection Functions
            /// <summary>
            /// Helper function to get the intersection interval with the plane and the point, while the intersection generator is moving due to a translation (e.g. We have a point translating across the plane)
            /// </summary>
            /// <param name="v1"></param>
            /// <param name="v2"></param>
            /// <param name="v3"></param>
            /// <param name="f1"></param>
            /// <param name="plane"></param>
            /// <returns></returns>
            private static Interval PointTranslatingGetIntersectionInterval(ref Vector3 v1, ref Vector3 v2, ref Vector3 v3, float f1, ref Plane plane)
            {
                // v1 and v2 are passed as point and velocity. v3 and f1 are ignored.
                return CollisionHelpers.PointGetTimeInsideHalfSpace(ref v1, ref v2, ref plane);
            }
            /// <summary>
            /// Helper function to get the intersection interval with the plane and the point, while the intersection generator is moving due to a rotation around some pivot
            /// </summary>
            /// <param name="v1"></param>
            /// <param name="v2"></param>
            /// <param name="v3"></param>
            /// <param name="f1"></param>
            /// <param name="plane"></param>
            /// <returns></returns>
            private static Interval PointRotatingGetIntersectionInterval(ref Vector3 v1, ref Vector3 v2, ref Vector3 v3, float f1, ref Plane plane)
            {
                // v1 is the point, v2 the pivot and f1 the angular velocity. v3 is unused.
                return CollisionHelpers.PointRotatingGetTimeInsideHalfSpace(ref v1, ref v2, f1, ref plane);
            }
            #endregion
            public enum EIntersectionFunc
            {
                PointTranslating,
                PointRotating,
            }
        }
        #endregion
    }
}
