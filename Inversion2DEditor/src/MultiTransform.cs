/*
 * Builds the matrices that scale and rotate the editor's selection and hands them to the editor.
 * Scale matrices are formed in the selection frame around an origin, then wrapped between
 * worldToLocal and localToWorld before they reach Editor.UpdateScaling. Rotation is the angle
 * between two drag vectors in world space, passed to Editor.ApplyTransform.
 * GetMouseDragScaleFactors turns a mouse drag into the per-axis factors that the first
 * ScaleSelection overload takes.
 */
using GameWork;
using GameWork.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace Inversion2DEditor
{
    public class MultiTransform
    {
        // #-----------------------------
        public static void ScaleSelection(Editor editor, Vector2 scales, Vector2 origin, Matrix worldToLocal, Matrix localToWorld)
        {
            // Calculate transform matrix between selection frame and local space
            Vector3 vecScale = new Vector3(scales, 1);
            // XNA uses row vectors, so the left factor acts first: move the origin to zero, scale,
            // move back. Example: origin (2, 0) and scales (3, 1) take point (3, 0) to (1, 0),
            // then (3, 0), then (5, 0), while the origin stays fixed.
            Matrix scaleFromOrigin = Matrix.Multiply(Matrix.Multiply(Matrix.CreateTranslation(new Vector3(-origin, 0)), Matrix.CreateScale(vecScale)),
                Matrix.CreateTranslation(new Vector3(origin, 0)));

            ScaleSelection(editor, scaleFromOrigin, worldToLocal, localToWorld);
        }

        // #-----------------------------
        public static void ScaleSelection(Editor editor, Vector2 dir, float scale, Vector2 origin, Matrix worldToLocal, Matrix localToWorld)
        {
            // dirMat turns the x axis onto dir and the y axis onto its perpendicular, and its
            // inverse undoes that, so the chain scales only along dir. Any non-zero dir works
            // because its length cancels. Example: dir (0, 1), scale 2, origin (0, 0) takes point
            // (1, 1) to (1, 2).
            Matrix dirMat = Matrix.Identity;
            dirMat.Right = new Vector3(dir, 0);
            dirMat.Up = new Vector3(-dir.Y, dir.X, 0);
            Matrix invDirMat = Matrix.Invert(dirMat);
            Vector3 origin3 = new Vector3(origin, 0);
            Matrix scaleFromOrigin = Matrix.CreateTranslation(-origin3) * invDirMat * Matrix.CreateScale(scale, 1f, 1f) * dirMat * Matrix.CreateTranslation(origin3);

            ScaleSelection(editor, scaleFromOrigin, worldToLocal, localToWorld);
        }

        // #-----------------------------
        public static void ScaleSelection(Editor editor, Matrix scaleMat, Matrix worldToLocal, Matrix localToWorld)
        {
            // The scale is defined in the selection frame, so points go from world into that
            // frame, are scaled, and come back; the combined matrix is passed to the editor as it
            // is.
            Matrix localScale = worldToLocal * scaleMat * localToWorld;

            // Apply local scale directly to each object
            Matrix newTransform = localScale;
            editor.UpdateScaling(newTransform);
        }

        // #-----------------------------
        public static void RotateSelection(EditorViewportControl viewport, Vector2 origin, Vector2 dragStartWorldPos, Vector2 mouseWorldPos, Matrix worldToLocal, Matrix localToWorld)
        {
            // The origin arrives in the selection frame and is moved into world space to match the
            // drag positions.
            origin = Vector2.Transform(origin, localToWorld);
            Vector2 startDrag = dragStartWorldPos - origin;
            Vector2 curDrag = mouseWorldPos - origin;
            // The rotation is the difference of the two Atan2 angles around the origin. Example:
            // with origin (0, 0), a drag from (1, 0) to (0, 1) gives angles 0 and π/2, so a π/2
            // turn. The difference is not wrapped, so it can exceed π in magnitude, which still
            // gives the same rotation.
            double startAngle = Math.Atan2(startDrag.Y, startDrag.X);
            double finalAngle = Math.Atan2(curDrag.Y, curDrag.X);
            double dragAngleRad = finalAngle - startAngle;
            Matrix rotationMat = Matrix.CreateRotationZ((float)dragAngleRad);

            Matrix newTransform = Matrix.Identity;
            Vector3 origin3 = new Vector3(origin, 0);
            // The helper writes the rotation about the world-space origin into newTransform, which
            // starts as identity.
            MatrixHelpers.ApplyTransformCenteredAroundPoint(ref newTransform, ref rotationMat, ref origin3);

            viewport.GetEditor().ApplyTransform(newTransform);
        }

        public static Vector2 GetMouseDragScaleFactors(Vector2 origin, Vector2 dragStartWorldPos, Vector2 mouseWorldPos, bool bUniform, Matrix worldToLocal, Matrix localToWorld)
        {
            // Both drag points move into the selection frame, where origin already lives.
            Vector2 dragStart_sel = Vector2.Transform(dragStartWorldPos, worldToLocal);
            Vector2 dragCenter_sel = Vector2.Transform(mouseWorldPos, worldToLocal);

            Vector2 selDragStartVec = dragStart_sel - origin;
            Vector2 selDragCenterVec = dragCenter_sel - origin;

            Vector2 vecScale;
            if (bUniform)
            {
                float selDragStartLen = selDragStartVec.Length();
                float selDragCenterLen = selDragCenterVec.Length();

                // Uniform mode takes the ratio of distances from the origin, with the start
                // distance clamped to at least 0.001. Example: start 2 away and mouse 3 away give
                // 1.5 on both axes.
                float uniformScale = selDragCenterLen / Math.Max(selDragStartLen, 0.001f);
                vecScale = new Vector2(uniformScale);
            }
            else
            {
                // Non-uniform mode divides per axis. Example: start vector (2, 1) and current
                // vector (4, 3) give (2, 3).
                vecScale = selDragCenterVec / selDragStartVec;
            }

            return vecScale;
        }
    }
}
