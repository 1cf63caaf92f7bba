// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Ray.
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Unlike XNA's Ray, this stub has no Intersects methods for boxes, spheres, planes or
    /// frustums.
    /// </summary>
    [Serializable]
    public struct Ray : IEquatable<Ray>
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }

        public static bool operator ==(Ray a, Ray b) { return a.Position == b.Position && a.Direction == b.Direction; }
        public static bool operator !=(Ray a, Ray b) { return !(a == b); }

        public bool Equals(Ray other) { return this == other; }
        public override bool Equals(object obj) { return obj is Ray && Equals((Ray)obj); }
        public override int GetHashCode() { return Position.GetHashCode() + Direction.GetHashCode(); }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{{Position:{0} Direction:{1}}}", Position.ToString(), Direction.ToString());
        }
    }
}
