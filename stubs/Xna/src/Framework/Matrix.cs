// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Matrix
// (row vectors: v' = v * M; right-handed; translation in M41..M43).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11; public float M12; public float M13; public float M14;
        public float M21; public float M22; public float M23; public float M24;
        public float M31; public float M32; public float M33; public float M34;
        public float M41; public float M42; public float M43; public float M44;

        public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
                      float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public static Matrix Identity
        {
            get { return new Matrix(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f); }
        }

        public Vector3 Up
        {
            get { return new Vector3(M21, M22, M23); }
            set { M21 = value.X; M22 = value.Y; M23 = value.Z; }
        }

        public Vector3 Down
        {
            get { return new Vector3(-M21, -M22, -M23); }
            set { M21 = -value.X; M22 = -value.Y; M23 = -value.Z; }
        }

        public Vector3 Right
        {
            get { return new Vector3(M11, M12, M13); }
            set { M11 = value.X; M12 = value.Y; M13 = value.Z; }
        }

        public Vector3 Left
        {
            get { return new Vector3(-M11, -M12, -M13); }
            set { M11 = -value.X; M12 = -value.Y; M13 = -value.Z; }
        }

        public Vector3 Forward
        {
            get { return new Vector3(-M31, -M32, -M33); }
            set { M31 = -value.X; M32 = -value.Y; M33 = -value.Z; }
        }

        public Vector3 Backward
        {
            get { return new Vector3(M31, M32, M33); }
            set { M31 = value.X; M32 = value.Y; M33 = value.Z; }
        }

        public Vector3 Translation
        {
            get { return new Vector3(M41, M42, M43); }
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        public static Matrix CreateTranslation(Vector3 position)
        {
            return CreateTranslation(position.X, position.Y, position.Z);
        }

        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition)
        {
            Matrix m = Identity;
            m.M41 = xPosition; m.M42 = yPosition; m.M43 = zPosition;
            return m;
        }

        public static Matrix CreateScale(float xScale, float yScale, float zScale)
        {
            Matrix m = Identity;
            m.M11 = xScale; m.M22 = yScale; m.M33 = zScale;
            return m;
        }

        public static Matrix CreateScale(Vector3 scales) { return CreateScale(scales.X, scales.Y, scales.Z); }
        public static Matrix CreateScale(float scale) { return CreateScale(scale, scale, scale); }

        public static Matrix CreateRotationX(float radians)
        {
            float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
            Matrix m = Identity;
            m.M22 = c; m.M23 = s;
            m.M32 = -s; m.M33 = c;
            return m;
        }

        public static Matrix CreateRotationY(float radians)
        {
            float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
            Matrix m = Identity;
            m.M11 = c; m.M13 = -s;
            m.M31 = s; m.M33 = c;
            return m;
        }

        public static Matrix CreateRotationZ(float radians)
        {
            float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
            Matrix m = Identity;
            m.M11 = c; m.M12 = s;
            m.M21 = -s; m.M22 = c;
            return m;
        }

        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle)
        {
            float x = axis.X, y = axis.Y, z = axis.Z;
            float s = (float)Math.Sin(angle), c = (float)Math.Cos(angle);
            float xx = x * x, yy = y * y, zz = z * z, xy = x * y, xz = x * z, yz = y * z;
            Matrix m = Identity;
            m.M11 = xx + c * (1f - xx); m.M12 = xy - c * xy + s * z; m.M13 = xz - c * xz - s * y;
            m.M21 = xy - c * xy - s * z; m.M22 = yy + c * (1f - yy); m.M23 = yz - c * yz + s * x;
            m.M31 = xz - c * xz + s * y; m.M32 = yz - c * yz - s * x; m.M33 = zz + c * (1f - zz);
            return m;
        }

        public static Matrix CreateFromQuaternion(Quaternion quaternion)
        {
            float xx = quaternion.X * quaternion.X, yy = quaternion.Y * quaternion.Y, zz = quaternion.Z * quaternion.Z;
            float xy = quaternion.X * quaternion.Y, zw = quaternion.Z * quaternion.W, zx = quaternion.Z * quaternion.X;
            float yw = quaternion.Y * quaternion.W, yz = quaternion.Y * quaternion.Z, xw = quaternion.X * quaternion.W;
            Matrix m = Identity;
            m.M11 = 1f - 2f * (yy + zz); m.M12 = 2f * (xy + zw); m.M13 = 2f * (zx - yw);
            m.M21 = 2f * (xy - zw); m.M22 = 1f - 2f * (zz + xx); m.M23 = 2f * (yz + xw);
            m.M31 = 2f * (zx + yw); m.M32 = 2f * (yz - xw); m.M33 = 1f - 2f * (yy + xx);
            return m;
        }

        public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            Vector3 z = Vector3.Normalize(cameraPosition - cameraTarget);
            Vector3 x = Vector3.Normalize(Vector3.Cross(cameraUpVector, z));
            Vector3 y = Vector3.Cross(z, x);
            return new Matrix(x.X, y.X, z.X, 0f,
                              x.Y, y.Y, z.Y, 0f,
                              x.Z, y.Z, z.Z, 0f,
                              -Vector3.Dot(x, cameraPosition), -Vector3.Dot(y, cameraPosition), -Vector3.Dot(z, cameraPosition), 1f);
        }

        public static Matrix CreateWorld(Vector3 position, Vector3 forward, Vector3 up)
        {
            Vector3 z = -Vector3.Normalize(forward);
            Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
            Vector3 y = Vector3.Cross(z, x);
            return new Matrix(x.X, x.Y, x.Z, 0f,
                              y.X, y.Y, y.Z, 0f,
                              z.X, z.Y, z.Z, 0f,
                              position.X, position.Y, position.Z, 1f);
        }

        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance)
        {
            if (fieldOfView <= 0f || fieldOfView >= Math.PI) throw new ArgumentOutOfRangeException("fieldOfView");
            if (nearPlaneDistance <= 0f) throw new ArgumentOutOfRangeException("nearPlaneDistance");
            if (farPlaneDistance <= 0f) throw new ArgumentOutOfRangeException("farPlaneDistance");
            if (nearPlaneDistance >= farPlaneDistance) throw new ArgumentOutOfRangeException("nearPlaneDistance");
            float yScale = 1f / (float)Math.Tan(fieldOfView * 0.5f);
            Matrix m = new Matrix();
            m.M11 = yScale / aspectRatio;
            m.M22 = yScale;
            m.M33 = farPlaneDistance / (nearPlaneDistance - farPlaneDistance);
            m.M34 = -1f;
            m.M43 = nearPlaneDistance * farPlaneDistance / (nearPlaneDistance - farPlaneDistance);
            return m;
        }

        public static Matrix Transpose(Matrix matrix)
        {
            return new Matrix(matrix.M11, matrix.M21, matrix.M31, matrix.M41,
                              matrix.M12, matrix.M22, matrix.M32, matrix.M42,
                              matrix.M13, matrix.M23, matrix.M33, matrix.M43,
                              matrix.M14, matrix.M24, matrix.M34, matrix.M44);
        }

        public static Matrix Invert(Matrix matrix)
        {
            Matrix result;
            Invert(ref matrix, out result);
            return result;
        }

        public static void Invert(ref Matrix matrix, out Matrix result)
        {
            // Cofactor expansion over 2x2 minors of rows 1-2 and rows 3-4.
            float a00 = matrix.M11, a01 = matrix.M12, a02 = matrix.M13, a03 = matrix.M14;
            float a10 = matrix.M21, a11 = matrix.M22, a12 = matrix.M23, a13 = matrix.M24;
            float a20 = matrix.M31, a21 = matrix.M32, a22 = matrix.M33, a23 = matrix.M34;
            float a30 = matrix.M41, a31 = matrix.M42, a32 = matrix.M43, a33 = matrix.M44;

            float b00 = a00 * a11 - a01 * a10, b01 = a00 * a12 - a02 * a10, b02 = a00 * a13 - a03 * a10;
            float b03 = a01 * a12 - a02 * a11, b04 = a01 * a13 - a03 * a11, b05 = a02 * a13 - a03 * a12;
            float b06 = a20 * a31 - a21 * a30, b07 = a20 * a32 - a22 * a30, b08 = a20 * a33 - a23 * a30;
            float b09 = a21 * a32 - a22 * a31, b10 = a21 * a33 - a23 * a31, b11 = a22 * a33 - a23 * a32;

            float det = b00 * b11 - b01 * b10 + b02 * b09 + b03 * b08 - b04 * b07 + b05 * b06;
            float inv = 1f / det;

            result.M11 = (a11 * b11 - a12 * b10 + a13 * b09) * inv;
            result.M12 = (a02 * b10 - a01 * b11 - a03 * b09) * inv;
            result.M13 = (a31 * b05 - a32 * b04 + a33 * b03) * inv;
            result.M14 = (a22 * b04 - a21 * b05 - a23 * b03) * inv;
            result.M21 = (a12 * b08 - a10 * b11 - a13 * b07) * inv;
            result.M22 = (a00 * b11 - a02 * b08 + a03 * b07) * inv;
            result.M23 = (a32 * b02 - a30 * b05 - a33 * b01) * inv;
            result.M24 = (a20 * b05 - a22 * b02 + a23 * b01) * inv;
            result.M31 = (a10 * b10 - a11 * b08 + a13 * b06) * inv;
            result.M32 = (a01 * b08 - a00 * b10 - a03 * b06) * inv;
            result.M33 = (a30 * b04 - a31 * b02 + a33 * b00) * inv;
            result.M34 = (a21 * b02 - a20 * b04 - a23 * b00) * inv;
            result.M41 = (a11 * b07 - a10 * b09 - a12 * b06) * inv;
            result.M42 = (a00 * b09 - a01 * b07 + a02 * b06) * inv;
            result.M43 = (a31 * b01 - a30 * b03 - a32 * b00) * inv;
            result.M44 = (a20 * b03 - a21 * b01 + a22 * b00) * inv;
        }

        public static Matrix Multiply(Matrix matrix1, Matrix matrix2)
        {
            Matrix result;
            Multiply(ref matrix1, ref matrix2, out result);
            return result;
        }

        public static void Multiply(ref Matrix a, ref Matrix b, out Matrix result)
        {
            float m11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41;
            float m12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42;
            float m13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43;
            float m14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44;
            float m21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41;
            float m22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42;
            float m23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43;
            float m24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44;
            float m31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41;
            float m32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42;
            float m33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43;
            float m34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44;
            float m41 = a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41;
            float m42 = a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42;
            float m43 = a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43;
            float m44 = a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44;
            result = new Matrix(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44);
        }

        /// <summary>
        /// Only matrix-by-matrix multiplication and addition are defined here. The XNA struct also
        /// has subtraction, negation, division and scaling by a float, plus Lerp, Determinant,
        /// Decompose and orthographic, billboard and yaw-pitch-roll factories.
        /// </summary>
        public static Matrix operator *(Matrix matrix1, Matrix matrix2)
        {
            Matrix result;
            Multiply(ref matrix1, ref matrix2, out result);
            return result;
        }

        public static Matrix operator +(Matrix a, Matrix b)
        {
            return new Matrix(a.M11 + b.M11, a.M12 + b.M12, a.M13 + b.M13, a.M14 + b.M14,
                              a.M21 + b.M21, a.M22 + b.M22, a.M23 + b.M23, a.M24 + b.M24,
                              a.M31 + b.M31, a.M32 + b.M32, a.M33 + b.M33, a.M34 + b.M34,
                              a.M41 + b.M41, a.M42 + b.M42, a.M43 + b.M43, a.M44 + b.M44);
        }

        public static bool operator ==(Matrix a, Matrix b)
        {
            return a.M11 == b.M11 && a.M12 == b.M12 && a.M13 == b.M13 && a.M14 == b.M14 &&
                   a.M21 == b.M21 && a.M22 == b.M22 && a.M23 == b.M23 && a.M24 == b.M24 &&
                   a.M31 == b.M31 && a.M32 == b.M32 && a.M33 == b.M33 && a.M34 == b.M34 &&
                   a.M41 == b.M41 && a.M42 == b.M42 && a.M43 == b.M43 && a.M44 == b.M44;
        }

        public static bool operator !=(Matrix a, Matrix b) { return !(a == b); }

        public bool Equals(Matrix other) { return this == other; }
        public override bool Equals(object obj) { return obj is Matrix && Equals((Matrix)obj); }

        public override int GetHashCode()
        {
            return M11.GetHashCode() + M12.GetHashCode() + M13.GetHashCode() + M14.GetHashCode() +
                   M21.GetHashCode() + M22.GetHashCode() + M23.GetHashCode() + M24.GetHashCode() +
                   M31.GetHashCode() + M32.GetHashCode() + M33.GetHashCode() + M34.GetHashCode() +
                   M41.GetHashCode() + M42.GetHashCode() + M43.GetHashCode() + M44.GetHashCode();
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            return "{ " + string.Format(c, "{{M11:{0} M12:{1} M13:{2} M14:{3}}} ", M11, M12, M13, M14)
                + string.Format(c, "{{M21:{0} M22:{1} M23:{2} M24:{3}}} ", M21, M22, M23, M24)
                + string.Format(c, "{{M31:{0} M32:{1} M33:{2} M34:{3}}} ", M31, M32, M33, M34)
                + string.Format(c, "{{M41:{0} M42:{1} M43:{2} M44:{3}}} ", M41, M42, M43, M44) + "}";
        }
    }
}
