// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Quaternion.
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W); }

        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle)
        {
            float half = angle * 0.5f;
            float s = (float)Math.Sin(half), c = (float)Math.Cos(half);
            return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, c);
        }

        public static Quaternion CreateFromRotationMatrix(Matrix matrix)
        {
            float trace = matrix.M11 + matrix.M22 + matrix.M33;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f);
                q.W = s * 0.5f;
                s = 0.5f / s;
                q.X = (matrix.M23 - matrix.M32) * s;
                q.Y = (matrix.M31 - matrix.M13) * s;
                q.Z = (matrix.M12 - matrix.M21) * s;
            }
            else if (matrix.M11 >= matrix.M22 && matrix.M11 >= matrix.M33)
            {
                float s = (float)Math.Sqrt(1f + matrix.M11 - matrix.M22 - matrix.M33);
                float n = 0.5f / s;
                q.X = 0.5f * s;
                q.Y = (matrix.M12 + matrix.M21) * n;
                q.Z = (matrix.M13 + matrix.M31) * n;
                q.W = (matrix.M23 - matrix.M32) * n;
            }
            else if (matrix.M22 > matrix.M33)
            {
                float s = (float)Math.Sqrt(1f + matrix.M22 - matrix.M11 - matrix.M33);
                float n = 0.5f / s;
                q.X = (matrix.M21 + matrix.M12) * n;
                q.Y = 0.5f * s;
                q.Z = (matrix.M32 + matrix.M23) * n;
                q.W = (matrix.M31 - matrix.M13) * n;
            }
            else
            {
                float s = (float)Math.Sqrt(1f + matrix.M33 - matrix.M11 - matrix.M22);
                float n = 0.5f / s;
                q.X = (matrix.M31 + matrix.M13) * n;
                q.Y = (matrix.M32 + matrix.M23) * n;
                q.Z = 0.5f * s;
                q.W = (matrix.M12 - matrix.M21) * n;
            }
            return q;
        }

        public static Quaternion Slerp(Quaternion quaternion1, Quaternion quaternion2, float amount)
        {
            float cos = quaternion1.X * quaternion2.X + quaternion1.Y * quaternion2.Y + quaternion1.Z * quaternion2.Z + quaternion1.W * quaternion2.W;
            bool flip = false;
            if (cos < 0f) { flip = true; cos = -cos; }
            float w1, w2;
            if (cos > 0.999999f)
            {
                w1 = 1f - amount;
                w2 = flip ? -amount : amount;
            }
            else
            {
                float angle = (float)Math.Acos(cos);
                float invSin = (float)(1.0 / Math.Sin(angle));
                w1 = (float)Math.Sin((1f - amount) * angle) * invSin;
                w2 = flip ? (float)-Math.Sin(amount * angle) * invSin : (float)Math.Sin(amount * angle) * invSin;
            }
            return new Quaternion(w1 * quaternion1.X + w2 * quaternion2.X, w1 * quaternion1.Y + w2 * quaternion2.Y,
                                  w1 * quaternion1.Z + w2 * quaternion2.Z, w1 * quaternion1.W + w2 * quaternion2.W);
        }

        /// <summary>
        /// Subtraction is the only arithmetic operator in this stub. The XNA struct also has
        /// addition, multiplication, division and negation, along with Identity, Normalize,
        /// Conjugate, Inverse, Dot and Lerp.
        /// </summary>
        public static Quaternion operator -(Quaternion quaternion1, Quaternion quaternion2)
        {
            return new Quaternion(quaternion1.X - quaternion2.X, quaternion1.Y - quaternion2.Y,
                                  quaternion1.Z - quaternion2.Z, quaternion1.W - quaternion2.W);
        }

        public static bool operator ==(Quaternion a, Quaternion b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
        public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }

        public bool Equals(Quaternion other) { return this == other; }
        public override bool Equals(object obj) { return obj is Quaternion && Equals((Quaternion)obj); }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode(); }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            return string.Format(c, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X.ToString(c), Y.ToString(c), Z.ToString(c), W.ToString(c));
        }
    }
}
