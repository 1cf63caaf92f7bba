using System;

using Microsoft.Xna.Framework;

namespace GameWork.Geometry
{
    /// <summary>
    /// Centripetal Catmull-Rom spline segment: passes through p1 (t = 0) and p2 (t = 1), shaped by
    /// the outer points p0 and p3. Knot spacing is the square root of the distance between points.
    /// </summary>
    public static class CatmullRomSpline
    {
        public static Vector3 EvaluatePosition(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // Coincident points would give a zero knot interval; a tiny one keeps the division finite.
            const float MinKnotInterval = 1e-4f;
            float t0 = 0.0f;
            float t1 = t0 + Math.Max((float)Math.Sqrt(Vector3.Distance(p0, p1)), MinKnotInterval);
            float t2 = t1 + Math.Max((float)Math.Sqrt(Vector3.Distance(p1, p2)), MinKnotInterval);
            float t3 = t2 + Math.Max((float)Math.Sqrt(Vector3.Distance(p2, p3)), MinKnotInterval);
            float u = t1 + (t2 - t1) * t;

            // Barry-Goldman pyramid of linear blends.
            Vector3 a1 = Blend(p0, p1, t0, t1, u);
            Vector3 a2 = Blend(p1, p2, t1, t2, u);
            Vector3 a3 = Blend(p2, p3, t2, t3, u);
            Vector3 b1 = Blend(a1, a2, t0, t2, u);
            Vector3 b2 = Blend(a2, a3, t1, t3, u);
            return Blend(b1, b2, t1, t2, u);
        }

        private static Vector3 Blend(Vector3 a, Vector3 b, float ta, float tb, float u)
        {
            return a * ((tb - u) / (tb - ta)) + b * ((u - ta) / (tb - ta));
        }
    }
}
