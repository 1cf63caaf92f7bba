/*
 * Eases the camera's view matrix toward the public target ViewMatrix on each Update, moving a
 * fixed share of the remaining gap per frame and snapping the last small distance. Rotation and
 * translation can each be switched off, which leaves that part of the current matrix as it is.
 */
namespace Inversion2D.Camera
{
    using System;
    using GameWork;
    using Microsoft.Xna.Framework;
    using GameWork.Graphics;
    using GameWork.Input;
    using Microsoft.Xna.Framework.Graphics;
    public class CameraBehaviorSetTransform : CameraBehavior
    {
        public Matrix ViewMatrix = Matrix.Identity;
        public float LerpSpeed = 2.0f;
        public bool bAdjustRotation = true;
        public bool bAdjustTranslation = true;
        public float RotationSnapThreshold = 0.001f;
        public float TranslationSnapThreshold = 0.01f;

        protected override void Update(float deltaTime, CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
        {
            Matrix startMatrix = camera.Data.GetViewMatrix();
            Matrix endMatrix = startMatrix;
            // With LerpSpeed 2 at 60 frames per second, t ≈ 0.033, so each frame covers about 3%
            // of what remains. The clamp stops a long frame from overshooting.
            float t = MiscMath.Clamp(LerpSpeed * deltaTime, 0.0f, 1.0f);

            if (bAdjustRotation)
            {
                endMatrix.Right = Vector3.Normalize(Vector3.Lerp(startMatrix.Right, ViewMatrix.Right, t));
                Vector3 deltaRight = endMatrix.Right - ViewMatrix.Right;
                // Blending by a fraction only ever approaches the target, so once the axis is
                // within the threshold it is set exactly.
                if (deltaRight.Length() < RotationSnapThreshold)
                {
                    endMatrix.Right = ViewMatrix.Right;
                }
                endMatrix.Up = Vector3.Lerp(startMatrix.Up, ViewMatrix.Up, t);
                // Up and Forward are blended, then have their parts along the earlier axes removed
                // and are renormalized, so the three axes stay perpendicular unit vectors.
                endMatrix.Up -= endMatrix.Right * Vector3.Dot(endMatrix.Right, endMatrix.Up);
                endMatrix.Up = Vector3.Normalize(endMatrix.Up);
                endMatrix.Forward = Vector3.Lerp(startMatrix.Forward, ViewMatrix.Forward, t);
                endMatrix.Forward -= endMatrix.Right * Vector3.Dot(endMatrix.Right, endMatrix.Forward);
                endMatrix.Forward -= endMatrix.Up * Vector3.Dot(endMatrix.Up, endMatrix.Forward);
                endMatrix.Forward = Vector3.Normalize(endMatrix.Forward);
            }
            if (bAdjustTranslation)
            {
                endMatrix.Translation = Vector3.Lerp(startMatrix.Translation, ViewMatrix.Translation, t);
                if ((endMatrix.Translation - ViewMatrix.Translation).Length() < TranslationSnapThreshold)
                {
                    endMatrix.Translation = ViewMatrix.Translation;
                }
            }

            camera.Data.SetViewMatrix(endMatrix);
        }
    }
}
