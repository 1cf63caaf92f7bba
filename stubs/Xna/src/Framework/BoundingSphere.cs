// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.BoundingSphere.
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct BoundingSphere : IEquatable<BoundingSphere>
    {
        public Vector3 Center;
        public float Radius;

        public BoundingSphere(Vector3 center, float radius)
        {
            if (radius < 0f)
                throw new ArgumentException("The radius must not be negative.", "radius");
            Center = center;
            Radius = radius;
        }

        public static BoundingSphere CreateFromBoundingBox(BoundingBox box)
        {
            BoundingSphere s;
            s.Center = Vector3.Lerp(box.Min, box.Max, 0.5f);
            s.Radius = Vector3.Distance(box.Min, box.Max) * 0.5f;
            return s;
        }

        public ContainmentType Contains(Vector3 point)
        {
            if (Vector3.DistanceSquared(point, Center) >= Radius * Radius)
                return ContainmentType.Disjoint;
            return ContainmentType.Contains;
        }

        /// <summary>
        /// This stub tests only against another sphere or a ray; the XNA struct also has Intersects
        /// overloads for a box, a plane and a frustum, Contains overloads for boxes and spheres,
        /// and CreateFromPoints.
        /// </summary>
        public bool Intersects(BoundingSphere sphere)
        {
            float distSq = Vector3.DistanceSquared(Center, sphere.Center);
            float r1 = Radius, r2 = sphere.Radius;
            return r1 * r1 + 2f * r1 * r2 + r2 * r2 > distSq;
        }

        // Distance along the ray to the first hit (0 when the ray starts inside), null on a miss.
        public float? Intersects(Ray ray)
        {
            float dx = Center.X - ray.Position.X, dy = Center.Y - ray.Position.Y, dz = Center.Z - ray.Position.Z;
            float distSq = dx * dx + dy * dy + dz * dz;
            float rSq = Radius * Radius;
            if (distSq <= rSq)
                return 0f;
            float along = dx * ray.Direction.X + dy * ray.Direction.Y + dz * ray.Direction.Z;
            if (along < 0f)
                return null;
            float offSq = distSq - along * along;
            if (offSq > rSq)
                return null;
            return along - (float)Math.Sqrt(rSq - offSq);
        }

        public BoundingSphere Transform(Matrix matrix)
        {
            BoundingSphere s;
            s.Center = Vector3.Transform(Center, matrix);
            float sx = matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12 + matrix.M13 * matrix.M13;
            float sy = matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22 + matrix.M23 * matrix.M23;
            float sz = matrix.M31 * matrix.M31 + matrix.M32 * matrix.M32 + matrix.M33 * matrix.M33;
            s.Radius = Radius * (float)Math.Sqrt(Math.Max(sx, Math.Max(sy, sz)));
            return s;
        }

        public static bool operator ==(BoundingSphere a, BoundingSphere b) { return a.Center == b.Center && a.Radius == b.Radius; }
        public static bool operator !=(BoundingSphere a, BoundingSphere b) { return !(a == b); }

        public bool Equals(BoundingSphere other) { return this == other; }
        public override bool Equals(object obj) { return obj is BoundingSphere && Equals((BoundingSphere)obj); }
        public override int GetHashCode() { return Center.GetHashCode() + Radius.GetHashCode(); }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            return string.Format(c, "{{Center:{0} Radius:{1}}}", Center.ToString(), Radius.ToString(c));
        }
    }
}
