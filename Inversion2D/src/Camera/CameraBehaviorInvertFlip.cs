/*
 * Turns the camera until its up axis matches the reverse of the fighter's gravity direction,
 * limiting how far it turns each frame. When the set duration has run out, it squares up the view
 * matrix. OnActivated must run first because it sets the time left and the turn rate that Update
 * uses. Update counts that time down and calls OnFinished.
 */
namespace Inversion2D.Camera
{
    using System;
    using System.Linq;
    using GameWork;
    using Microsoft.Xna.Framework;
    using GameWork.Graphics;
    using GameWork.Input;

    public class CameraBehaviorInvertFlip : CameraBehavior
    {
        public float RotationDuration = 0.5f;
        protected float RotationSpeed;
        protected float TimeRemaining;

        public override void OnActivated(CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
        {
            TimeRemaining = RotationDuration;
            // Allows half a turn over the duration: with the default 0.5 s this is about 6.28
            // radians per second.
            RotationSpeed = (float)(Math.PI / RotationDuration);
        }

        protected override void Update(float deltaTime, CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
        {
            Matrix view = camera.Data.GetViewMatrix();
            Vector3 curGravity = new Vector3(view.M12, view.M22, view.M32);
            curGravity.Normalize();
            Vector3 idealGravity = new Vector3(-controller.Fighter.GravityDirection.X, -controller.Fighter.GravityDirection.Y, 0.0f);
            // The dot product is clamped because rounding can push it just outside [-1, 1], where
            // Acos returns NaN.
            float angleBetween = Math.Max(-1.0f, Math.Min(1.0f, Vector3.Dot(curGravity, idealGravity)));
            var angle = (float)Math.Acos(angleBetween);
            // Acos gives 0 to π, so the sign is 0 or 1 and the step is capped at RotationSpeed *
            // deltaTime, e.g. 6.28 * 0.016 ≈ 0.1 radians.
            angle = Math.Min(Math.Abs(angle), RotationSpeed * deltaTime) * Math.Sign(angle);

            Vector3 right = new Vector3(view.M11, view.M21, view.M31);
            Matrix rotation = Matrix.CreateFromAxisAngle(right, angle);

            camera.Data.SetViewMatrix(rotation * view);

            // The check comes before the decrement, so one more turn step runs on the frame after
            // time reaches zero.
            if (TimeRemaining <= 0.0f)
            {
                OnFinished(camera, cameraStyle, controller);
            }
            else
            {
                TimeRemaining -= deltaTime;
            }
        }

        protected void OnFinished(CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
        {
            cameraStyle.QueueEvent("InvertEnd", camera, controller);

            // Clears drift left by the per-frame rotations by renormalizing the XY parts of the
            // first two columns and zeroing their Z parts and the third-column entries.
            Vector2 right = Vector2.Normalize(new Vector2(camera.Data.ViewMatrix.M11, camera.Data.ViewMatrix.M21));
            Vector2 forward = Vector2.Normalize(new Vector2(camera.Data.ViewMatrix.M12, camera.Data.ViewMatrix.M22));

            camera.Data.ViewMatrix.M11 = right.X;
            camera.Data.ViewMatrix.M21 = right.Y;
            camera.Data.ViewMatrix.M31 = 0.0f;

            camera.Data.ViewMatrix.M12 = forward.X;
            camera.Data.ViewMatrix.M22 = forward.Y;
            camera.Data.ViewMatrix.M32 = 0.0f;
            
            camera.Data.ViewMatrix.M13 = 0.0f;
            camera.Data.ViewMatrix.M23 = 0.0f;
            camera.Data.ViewMatrix.M33 = Math.Sign(camera.Data.ViewMatrix.M33); // Preserve scaling sign

            TimeRemaining = 0.0f;
        }
    }
}
