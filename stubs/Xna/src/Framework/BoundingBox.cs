// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.BoundingBox.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct BoundingBox : IEquatable<BoundingBox>
    {
        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 min, Vector3 max) { Min = min; Max = max; }

        public ContainmentType Contains(Vector3 point)
        {
            if (Min.X <= point.X && point.X <= Max.X && Min.Y <= point.Y && point.Y <= Max.Y &&
                Min.Z <= point.Z && point.Z <= Max.Z)
                return ContainmentType.Contains;
            return ContainmentType.Disjoint;
        }

        public ContainmentType Contains(BoundingBox box)
        {
            if (!Intersects(box))
                return ContainmentType.Disjoint;
            if (Min.X <= box.Min.X && box.Max.X <= Max.X && Min.Y <= box.Min.Y && box.Max.Y <= Max.Y &&
                Min.Z <= box.Min.Z && box.Max.Z <= Max.Z)
                return ContainmentType.Contains;
            return ContainmentType.Intersects;
        }

        /// <summary>
        /// Only box-to-box intersection is defined in this stub; the XNA struct also has Intersects
        /// overloads for a sphere, a plane, a ray and a frustum, as well as GetCorners and
        /// CreateMerged.
        /// </summary>
        public bool Intersects(BoundingBox box)
        {
            return !(Max.X < box.Min.X || Min.X > box.Max.X || Max.Y < box.Min.Y || Min.Y > box.Max.Y ||
                     Max.Z < box.Min.Z || Min.Z > box.Max.Z);
        }

        public static BoundingBox CreateFromPoints(IEnumerable<Vector3> points)
        {
            if (points == null)
                throw new ArgumentNullException("points");
            bool any = false;
            Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);
            foreach (Vector3 p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                any = true;
            }
            if (!any)
                throw new ArgumentException("The collection of points is empty.", "points");
            return new BoundingBox(min, max);
        }

        public static BoundingBox CreateFromSphere(BoundingSphere sphere)
        {
            Vector3 r = new Vector3(sphere.Radius);
            return new BoundingBox(sphere.Center - r, sphere.Center + r);
        }

        public static bool operator ==(BoundingBox a, BoundingBox b) { return a.Min == b.Min && a.Max == b.Max; }
        public static bool operator !=(BoundingBox a, BoundingBox b) { return !(a == b); }

        public bool Equals(BoundingBox other) { return this == other; }
        public override bool Equals(object obj) { return obj is BoundingBox && Equals((BoundingBox)obj); }
        public override int GetHashCode() { return Min.GetHashCode() + Max.GetHashCode(); }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{{Min:{0} Max:{1}}}", Min.ToString(), Max.ToString());
        }
    }
}
