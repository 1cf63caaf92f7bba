/*
 * Finds where line segments meet in the XY plane, and where a segment first meets a sphere in 3D.
 * GetIntersectValue2D gives the position along the first segment (0 at Start, 1 at End) where the
 * second segment's line crosses it. The error-tolerant wrapper snaps values just outside [0,1]
 * onto the ends. Every 2D query runs that wrapper both ways, (A,B) and (B,A), and compares both
 * positions to [0,1] with its own endpoint strictness. Misses come back as positive infinity,
 * except in the sphere test, which returns float.MaxValue.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;

using GameWork.Geometry;

namespace GameWork.Collision {
    public static class LineSegmentCollision {
        private const float GEOMETRIC_TOLERANCE = 3.0517578125E-05f;
        /// <summary>
        /// Squared so it can be compared with a squared cross-product length without taking a
        /// square root.
        /// </summary>
        private const float SQUARED_GEO_TOL_2 = GEOMETRIC_TOLERANCE * GEOMETRIC_TOLERANCE; 
        private const float ERROR_TOLERANCE = 0.00048828125f;

        #region 2D Methods
        public static float GetIntersectValue2D(LineSegment A, LineSegment B) {
            /*
             (Xb - Xa)(Ay - By) - (Yb - Ya)(Ax - Bx)				
            ----------------------2dCross(AB)-----		
                
             (Yb - Ya)(Cx - Ax) - (Xb - Xa)(Cy - Ay)				
            ----------------------2dCross(CB)-----		
             

             if AB and CB are colinear, (Xc is on AB line) 
             check whether the segments overlap;
             if not, Return "infinity" rejection,
             otherwise Return the geometric tolerance

            if CB is parallel(not colinear),(Xc is on parallel lines to AB line) 
                Return: "infinity" 	rejection
            */
            float t0 = (B.End.X - B.Start.X) * (A.Start.Y - B.Start.Y) - (B.End.Y - B.Start.Y) * (A.Start.X - B.Start.X);
            // t0 / t1 solves the two line equations for A's parameter. Example: A (0,0)->(2,0) and
            // B (1,-1)->(1,1) give t0 = 2 and t1 = 4, so the result is 0.5, the point (1,0). A
            // zero t1 means the lines are parallel, or A has zero length.
            float t1 = (B.End.Y - B.Start.Y) * (A.End.X - A.Start.X) - (B.End.X - B.Start.X) * (A.End.Y - A.Start.Y);
            if(0 != t1) {
                float value = t0 / t1;
                return value;
            }

            Vector3 d = A.End - A.Start;
            Vector3 s = B.Start - A.Start;
            Vector3 c = Vector3.Cross(d, s);
            
            // A cross product larger than the tolerance means B.Start is off A's line, so the
            // segments are parallel but not colinear.
            if(c.LengthSquared() > SQUARED_GEO_TOL_2) {
                return float.PositiveInfinity;
            }

            Vector3 axis = A.End - A.Start;
            // The axis is not normalized, but every projection is scaled by the same |axis|², so
            // the order is kept and endPos - startPos = |axis|² ≥ 0. For a zero-length A all
            // projections are 0, so the check below returns infinity.
            float startPos = Vector3.Dot(A.Start, axis);
            float endPos = Vector3.Dot(A.End, axis);
            float startPosOther = Vector3.Dot(B.Start, axis);
            float endPosOther = Vector3.Dot(B.End, axis);

            // Segments that only touch at A's ends, or lie wholly outside them, are rejected.
            if(startPosOther <= startPos && endPosOther <= startPos) {
                return float.PositiveInfinity;
            }
            if(startPosOther >= endPos && endPosOther >= endPos) {
                return float.PositiveInfinity;
            }

            // A small positive value inside (0,1), so overlapping colinear segments count as
            // crossing in every query below.
            return GEOMETRIC_TOLERANCE;
        }
        public static float GetErrorTolerantIntersectValue2D(LineSegment A, LineSegment B) {
            float value = GetIntersectValue2D(A, B);
            if(value < 0.0f) {
                // Example: -0.0003 becomes 0 and 1.0004 becomes 1. -0.001 and infinity pass
                // through unchanged.
                if(-value < ERROR_TOLERANCE)
                    return 0.0f;
            } else if(value > 1.0f) {
                if(value < 1.0f + ERROR_TOLERANCE)
                    return 1.0f;
            }
            return value;
        }
        public static Vector2 GetIntersectionPoint2D(LineSegment A, LineSegment B) {
            float value = GetErrorTolerantIntersectValue2D(A, B);
            float otherValue = GetErrorTolerantIntersectValue2D(B, A);
            if(value >= 0.0f && value <= 1.0f && otherValue >= 0.0f && otherValue <= 1.0f) {
                // The point is taken along A. For overlapping colinear segments the value is
                // GEOMETRIC_TOLERANCE, so the point lies just past A.Start.
                Vector3 point = (A.Start) + A.Diff * value;
                return new Vector2(point.X, point.Y);
            }
            return new Vector2(float.PositiveInfinity);
        }
        public static float GetIntersectionCoordinate2D(LineSegment A, LineSegment B) {
            float value = GetErrorTolerantIntersectValue2D(A, B);
            float otherValue = GetErrorTolerantIntersectValue2D(B, A);
            if(value >= 0.0f && value <= 1.0f && otherValue >= 0.0f && otherValue <= 1.0f) {
                return value;
            }
            return float.PositiveInfinity;
        }
        public static bool Intersects2D(LineSegment A, LineSegment B) {
            float value = GetErrorTolerantIntersectValue2D(A, B);
            float otherValue = GetErrorTolerantIntersectValue2D(B, A);
            return value >= 0.0f && value <= 1.0f && otherValue >= 0.0f && otherValue <= 1.0f;
        }
        public static bool Intersects2DNoEndPoints(LineSegment A, LineSegment B) {
            float value = GetErrorTolerantIntersectValue2D(A, B);
            float otherValue = GetErrorTolerantIntersectValue2D(B, A);
            // Segments sharing an endpoint give 0 or 1 after snapping and are rejected.
            return value > 0.0f && value < 1.0f && otherValue > 0.0f && otherValue < 1.0f;
        }
        public static bool Intersects2DMiddle(LineSegment A, LineSegment B) {
            float value = GetErrorTolerantIntersectValue2D(A, B);
            float otherValue = GetErrorTolerantIntersectValue2D(B, A);
            // Rejected only when both positions fall on an endpoint, for example two segments
            // joined end to start (0 and 1).
            return (value > 0.0f && value < 1.0f && otherValue >= 0.0f && otherValue <= 1.0f) || (value >= 0.0f && value <= 1.0f && otherValue > 0.0f && otherValue < 1.0f);
        }
        public static bool Intersects2D(LineSegment A, LineSegment B, LineEndPointCollisionFlags endPointFlags) {
            float value = GetErrorTolerantIntersectValue2D(A, B);
            float otherValue = GetErrorTolerantIntersectValue2D(B, A);
            
            bool ignoreStartPoint = (0 != ((int)endPointFlags & (int)LineEndPointCollisionFlags.Line1_Start));
            bool ignoreEndPoint = (0 != ((int)endPointFlags & (int)LineEndPointCollisionFlags.Line1_End));
            bool ignoreOtherStartPoint = (0 != ((int)endPointFlags & (int)LineEndPointCollisionFlags.Line2_Start));
            bool ignoreOtherEndPoint = (0 != ((int)endPointFlags & (int)LineEndPointCollisionFlags.Line2_End));
            // A set flag lets that exact endpoint count: with Line1_Start set, a value of 0
            // passes. With it clear, the value must be strictly above 0.
            if(ignoreStartPoint && value < 0.0f)
                return false;
            if(!ignoreStartPoint && value <= 0.0f)
                return false;
            if(ignoreEndPoint && value > 1.0f)
                return false;
            if(!ignoreEndPoint && value >= 1.0f)
                return false;
            
            if(ignoreOtherStartPoint && otherValue < 0.0f)
                return false;
            if(!ignoreOtherStartPoint && otherValue <= 0.0f)
                return false;
            if(ignoreOtherEndPoint && otherValue > 1.0f)
                return false;
            if(!ignoreOtherEndPoint && otherValue >= 1.0f)
                return false;
            
            
            return true;
        }


        #endregion

        #region 3D Comparisons
        public static float GetSphereIntersectionCoordinate(LineSegment L, BoundingSphere sphere) {
            Vector3 d = L.End - L.Start;
            float a = Vector3.Dot(d, d);
            // Expands |Start + t·d - Center|² = r² into a·t² + b·t + c = 0.
            float b = 2.0f * ( Vector3.Dot(L.Start, d) - Vector3.Dot(d, sphere.Center) );
            float c = Vector3.Dot(L.Start, L.Start) - 2.0f * Vector3.Dot(L.Start, sphere.Center) + Vector3.Dot(sphere.Center, sphere.Center) - sphere.Radius * sphere.Radius;
            float bSq_minus_4ac = b * b - 4.0f * a * c;
            if(bSq_minus_4ac < 0.0f) {
                // A negative discriminant means the line misses the sphere.
                return float.MaxValue;
            }
            float d2 = (float)System.Math.Sqrt(bSq_minus_4ac);
            float r = 1.0f / (2.0f * a);
            float x1 = -b * r;
            float x2 = d2 * r;
            float t1 = x1 - x2;
            float t2 = x1 + x2;
            float min = (float)System.Math.Min(t1, t2);
            float max = (float)System.Math.Max(t1, t2);

            // Returns the nearer root, or the farther one when the nearer is behind Start, as
            // happens when Start is inside the sphere. The result is not clamped to [0,1].
            // Example: Start (0,0,0), End (10,0,0), center (5,0,0), radius 1 give roots 0.4 and
            // 0.6, so the result is 0.4.
            return min < 0.0f ? max : min;
        }


        #endregion
    }
}
