// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Vector2.
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// This stub lacks much of XNA's Vector2: UnitX and UnitY, the static Add, Subtract, Multiply,
    /// Divide and Negate methods, Reflect, SmoothStep, Hermite, CatmullRom, Barycentric, the
    /// ref/out overloads and the Quaternion form of Transform.
    /// </summary>
    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public static Vector2 Zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 One { get { return new Vector2(1f, 1f); } }

        public Vector2(float x, float y) { X = x; Y = y; }
        public Vector2(float value) { X = value; Y = value; }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }
        public float LengthSquared() { return X * X + Y * Y; }

        public void Normalize()
        {
            float inv = 1f / (float)Math.Sqrt(X * X + Y * Y);
            X *= inv; Y *= inv;
        }

        public static Vector2 Normalize(Vector2 value) { value.Normalize(); return value; }

        public static float Distance(Vector2 value1, Vector2 value2)
        {
            float dx = value1.X - value2.X, dy = value1.Y - value2.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public static float DistanceSquared(Vector2 value1, Vector2 value2)
        {
            float dx = value1.X - value2.X, dy = value1.Y - value2.Y;
            return dx * dx + dy * dy;
        }

        public static float Dot(Vector2 value1, Vector2 value2) { return value1.X * value2.X + value1.Y * value2.Y; }

        public static Vector2 Min(Vector2 value1, Vector2 value2)
        {
            return new Vector2(value1.X < value2.X ? value1.X : value2.X, value1.Y < value2.Y ? value1.Y : value2.Y);
        }

        public static Vector2 Max(Vector2 value1, Vector2 value2)
        {
            return new Vector2(value1.X > value2.X ? value1.X : value2.X, value1.Y > value2.Y ? value1.Y : value2.Y);
        }

        public static Vector2 Clamp(Vector2 value1, Vector2 min, Vector2 max)
        {
            float x = value1.X > max.X ? max.X : value1.X;
            x = x < min.X ? min.X : x;
            float y = value1.Y > max.Y ? max.Y : value1.Y;
            y = y < min.Y ? min.Y : y;
            return new Vector2(x, y);
        }

        public static Vector2 Lerp(Vector2 value1, Vector2 value2, float amount)
        {
            return new Vector2(value1.X + (value2.X - value1.X) * amount, value1.Y + (value2.Y - value1.Y) * amount);
        }

        public static Vector2 Transform(Vector2 position, Matrix matrix)
        {
            return new Vector2(position.X * matrix.M11 + position.Y * matrix.M21 + matrix.M41,
                               position.X * matrix.M12 + position.Y * matrix.M22 + matrix.M42);
        }

        public static Vector2 TransformNormal(Vector2 normal, Matrix matrix)
        {
            return new Vector2(normal.X * matrix.M11 + normal.Y * matrix.M21,
                               normal.X * matrix.M12 + normal.Y * matrix.M22);
        }

        public static Vector2 operator -(Vector2 value) { return new Vector2(-value.X, -value.Y); }
        public static Vector2 operator +(Vector2 value1, Vector2 value2) { return new Vector2(value1.X + value2.X, value1.Y + value2.Y); }
        public static Vector2 operator -(Vector2 value1, Vector2 value2) { return new Vector2(value1.X - value2.X, value1.Y - value2.Y); }
        public static Vector2 operator *(Vector2 value1, Vector2 value2) { return new Vector2(value1.X * value2.X, value1.Y * value2.Y); }
        public static Vector2 operator *(Vector2 value, float scaleFactor) { return new Vector2(value.X * scaleFactor, value.Y * scaleFactor); }
        public static Vector2 operator *(float scaleFactor, Vector2 value) { return new Vector2(value.X * scaleFactor, value.Y * scaleFactor); }
        public static Vector2 operator /(Vector2 value1, Vector2 value2) { return new Vector2(value1.X / value2.X, value1.Y / value2.Y); }

        public static Vector2 operator /(Vector2 value1, float divider)
        {
            float inv = 1f / divider;
            return new Vector2(value1.X * inv, value1.Y * inv);
        }

        public static bool operator ==(Vector2 value1, Vector2 value2) { return value1.X == value2.X && value1.Y == value2.Y; }
        public static bool operator !=(Vector2 value1, Vector2 value2) { return value1.X != value2.X || value1.Y != value2.Y; }

        public bool Equals(Vector2 other) { return X == other.X && Y == other.Y; }
        public override bool Equals(object obj) { return obj is Vector2 && Equals((Vector2)obj); }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode(); }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            return string.Format(c, "{{X:{0} Y:{1}}}", X.ToString(c), Y.ToString(c));
        }
    }
}
