// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Vector3.
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// This stub lacks much of XNA's Vector3: One, the unit and direction vectors such as UnitX, Up
    /// and Forward, Clamp, Reflect, SmoothStep, the static Add, Subtract, Multiply, Divide and
    /// Negate methods, the Quaternion form of Transform, and every ref/out overload except those of
    /// DistanceSquared and TransformNormal.
    /// </summary>
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public static Vector3 Zero { get { return new Vector3(0f, 0f, 0f); } }

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3(float value) { X = value; Y = value; Z = value; }
        public Vector3(Vector2 value, float z) { X = value.X; Y = value.Y; Z = z; }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z; }

        public void Normalize()
        {
            float inv = 1f / (float)Math.Sqrt(X * X + Y * Y + Z * Z);
            X *= inv; Y *= inv; Z *= inv;
        }

        public static Vector3 Normalize(Vector3 value) { value.Normalize(); return value; }

        public static float Distance(Vector3 value1, Vector3 value2)
        {
            return (float)Math.Sqrt(DistanceSquared(value1, value2));
        }

        public static float DistanceSquared(Vector3 value1, Vector3 value2)
        {
            float dx = value1.X - value2.X, dy = value1.Y - value2.Y, dz = value1.Z - value2.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public static void DistanceSquared(ref Vector3 value1, ref Vector3 value2, out float result)
        {
            result = DistanceSquared(value1, value2);
        }

        public static float Dot(Vector3 vector1, Vector3 vector2)
        {
            return vector1.X * vector2.X + vector1.Y * vector2.Y + vector1.Z * vector2.Z;
        }

        public static Vector3 Cross(Vector3 vector1, Vector3 vector2)
        {
            return new Vector3(vector1.Y * vector2.Z - vector1.Z * vector2.Y,
                               vector1.Z * vector2.X - vector1.X * vector2.Z,
                               vector1.X * vector2.Y - vector1.Y * vector2.X);
        }

        public static Vector3 Min(Vector3 value1, Vector3 value2)
        {
            return new Vector3(value1.X < value2.X ? value1.X : value2.X, value1.Y < value2.Y ? value1.Y : value2.Y,
                               value1.Z < value2.Z ? value1.Z : value2.Z);
        }

        public static Vector3 Max(Vector3 value1, Vector3 value2)
        {
            return new Vector3(value1.X > value2.X ? value1.X : value2.X, value1.Y > value2.Y ? value1.Y : value2.Y,
                               value1.Z > value2.Z ? value1.Z : value2.Z);
        }

        public static Vector3 Lerp(Vector3 value1, Vector3 value2, float amount)
        {
            return new Vector3(value1.X + (value2.X - value1.X) * amount, value1.Y + (value2.Y - value1.Y) * amount,
                               value1.Z + (value2.Z - value1.Z) * amount);
        }

        public static Vector3 Transform(Vector3 position, Matrix matrix)
        {
            return new Vector3(position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
                               position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
                               position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);
        }

        public static Vector3 TransformNormal(Vector3 normal, Matrix matrix)
        {
            return new Vector3(normal.X * matrix.M11 + normal.Y * matrix.M21 + normal.Z * matrix.M31,
                               normal.X * matrix.M12 + normal.Y * matrix.M22 + normal.Z * matrix.M32,
                               normal.X * matrix.M13 + normal.Y * matrix.M23 + normal.Z * matrix.M33);
        }

        public static void TransformNormal(ref Vector3 normal, ref Matrix matrix, out Vector3 result)
        {
            result = TransformNormal(normal, matrix);
        }

        public static Vector3 operator -(Vector3 value) { return new Vector3(-value.X, -value.Y, -value.Z); }
        public static Vector3 operator +(Vector3 value1, Vector3 value2) { return new Vector3(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z); }
        public static Vector3 operator -(Vector3 value1, Vector3 value2) { return new Vector3(value1.X - value2.X, value1.Y - value2.Y, value1.Z - value2.Z); }
        public static Vector3 operator *(Vector3 value1, Vector3 value2) { return new Vector3(value1.X * value2.X, value1.Y * value2.Y, value1.Z * value2.Z); }
        public static Vector3 operator *(Vector3 value, float scaleFactor) { return new Vector3(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor); }
        public static Vector3 operator *(float scaleFactor, Vector3 value) { return new Vector3(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor); }

        public static Vector3 operator /(Vector3 value, float divider)
        {
            float inv = 1f / divider;
            return new Vector3(value.X * inv, value.Y * inv, value.Z * inv);
        }

        public static bool operator ==(Vector3 value1, Vector3 value2) { return value1.X == value2.X && value1.Y == value2.Y && value1.Z == value2.Z; }
        public static bool operator !=(Vector3 value1, Vector3 value2) { return !(value1 == value2); }

        public bool Equals(Vector3 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vector3 && Equals((Vector3)obj); }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode(); }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            return string.Format(c, "{{X:{0} Y:{1} Z:{2}}}", X.ToString(c), Y.ToString(c), Z.ToString(c));
        }
    }
}
