/*
 * Static helpers that combine XNA matrices to apply a transform within a local frame or around a
 * pivot point, and that normalize, rescale or orthonormalize a matrix's three basis axes. The
 * helpers build on each other: RotateMatrixAroundSelf calls ApplyTransformCenteredAroundOrigin,
 * which pivots on the matrix's own translation through ApplyTransformCenteredAroundPoint, and
 * SetAxesScale normalizes the axes before scaling them. Every method except
 * ApplyTransformInLocalSpace changes the caller's matrix in place through ref; that one writes a
 * separate out result.
 */
using System;

using Microsoft.Xna.Framework;

namespace GameWork
{
    /* Some extra methods that do not belong to the Matrix class */
    public static class MatrixHelpers
    {
        /* Assuming worldSpace is a transform matrix relative to the world, applies it in local space 
         * which the provided localSpace represents */
        public static void ApplyTransformInLocalSpace(ref Matrix localSpace, ref Matrix transform, out Matrix result)
        {
            Matrix inverseLocalSpace;
            Matrix.Invert(ref localSpace, out inverseLocalSpace);
            Matrix result_;
            // The product is inverse(localSpace) × transform × localSpace; with XNA's row vectors
            // a point leaves localSpace, is transformed, then returns.
            Matrix.Multiply(ref inverseLocalSpace, ref transform, out result_);
            Matrix.Multiply(ref result_, ref localSpace, out result);
        }

        /* Applies a transform in the basis matrix space, around the given center */
        public static void ApplyTransformCenteredAroundPoint(ref Matrix basisMatrix, ref Matrix transform, ref Vector3 center)
        {
            Matrix centerToOrigin = Matrix.CreateTranslation(-center);
            Matrix originToCenter = Matrix.CreateTranslation(center);

            // Send const variable to _out parameter!
            Matrix basisMatrixCopy = basisMatrix;
            // Shifts the basis so center sits at the origin, transforms, then shifts back: center
            // (1,0,0) with a 90° Z rotation takes (2,0,0) to (1,1,0).
            Matrix centerToRealSpace = Matrix.Multiply(basisMatrixCopy, centerToOrigin);
            Matrix res = Matrix.Identity;
            Matrix.Multiply(ref centerToRealSpace, ref transform, out res);
            Matrix.Multiply(ref res, ref originToCenter, out basisMatrix);
        }

        public static void ApplyTransformCenteredAroundOrigin(ref Matrix basisMatrix, ref Matrix transform)
        {
            // Pivoting on its own translation keeps the matrix in place while only its axes turn
            // or scale.
            Vector3 center = basisMatrix.Translation;
            ApplyTransformCenteredAroundPoint(ref basisMatrix, ref transform, ref center);
        }

        public static void RotateMatrixAroundSelf(ref Matrix matrix, float angle)
        {
            Matrix zrot = Matrix.CreateRotationZ(angle);
            ApplyTransformCenteredAroundOrigin(ref matrix, ref zrot);
        }

        public static void RemoveScaling(ref Matrix matrix)
        {
            matrix.Right = Vector3.Normalize(matrix.Right);
            matrix.Up = Vector3.Normalize(matrix.Up);
            matrix.Forward = Vector3.Normalize(matrix.Forward);
        }

        public static void ScaleAxes(ref Matrix matrix, float scale)
        {
            ScaleAxes(ref matrix, new Vector3(scale));
        }

        public static void ScaleAxes(ref Matrix matrix, Vector3 scale)
        {
            // Only the three axis rows change, so the translation stays as it was.
            matrix.Right = matrix.Right * scale.X;
            matrix.Up = matrix.Up * scale.Y;
            matrix.Forward = matrix.Forward * scale.Z;
        }

        public static void SetAxesScale(ref Matrix matrix, float scale)
        {
            // Existing scale is removed first, so an axis of length 3 given scale 2 ends at length
            // 2 rather than 6.
            RemoveScaling(ref matrix);
            ScaleAxes(ref matrix, scale);
        }

        public static void SetAxesScale(ref Matrix matrix, Vector3 scale)
        {
            RemoveScaling(ref matrix);
            ScaleAxes(ref matrix, scale);
        }

        public static void OrthonormalizeMatrix(ref Matrix matrix)
        {
            // Right is fixed against Up first, Up then against the new Right, and Forward against
            // both.
            matrix.Right = MiscMath.OrthoNormalize(matrix.Right, matrix.Up);
            matrix.Up = MiscMath.OrthoNormalize(matrix.Up, matrix.Right);
            matrix.Forward = MiscMath.OrthoNormalize(matrix.Forward, matrix.Right);
            matrix.Forward = MiscMath.OrthoNormalize(matrix.Forward, matrix.Up);
        }
    }
}
