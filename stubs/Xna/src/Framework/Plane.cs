// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Plane.
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        public Vector3 Normal;
        public float D;

        /// <summary>
        /// The XNA struct also has constructors from three points and from a Vector4, plus
        /// Normalize, Dot, Transform and Intersects, which this stub lacks.
        /// </summary>
        public Plane(float a, float b, float c, float d) { Normal = new Vector3(a, b, c); D = d; }
        public Plane(Vector3 normal, float d) { Normal = normal; D = d; }

        public float DotCoordinate(Vector3 value)
        {
            return Normal.X * value.X + Normal.Y * value.Y + Normal.Z * value.Z + D;
        }

        public float DotNormal(Vector3 value)
        {
            return Normal.X * value.X + Normal.Y * value.Y + Normal.Z * value.Z;
        }

        public static bool operator ==(Plane lhs, Plane rhs) { return lhs.Normal == rhs.Normal && lhs.D == rhs.D; }
        public static bool operator !=(Plane lhs, Plane rhs) { return !(lhs == rhs); }

        public bool Equals(Plane other) { return this == other; }
        public override bool Equals(object obj) { return obj is Plane && Equals((Plane)obj); }
        public override int GetHashCode() { return Normal.GetHashCode() + D.GetHashCode(); }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            return string.Format(c, "{{Normal:{0} D:{1}}}", Normal.ToString(), D.ToString(c));
        }
    }
}
