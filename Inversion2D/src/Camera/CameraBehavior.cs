/*
 * Camera behaviors are per-frame hooks that a caller drives through DoUpdate, which runs the
 * abstract Update only while bEnabled is set. The rotation-following behavior turns the camera's
 * view matrix about Z so that its up vector eases toward the opposite of the fighter's gravity
 * direction. Both the turn speed and the acceleration limit scale with the remaining angle.
 * CurrentAngularSpeed carries the last speed between frames so each step can bound the
 * acceleration. Each call reads the view matrix, builds a small rotation and writes the product
 * back.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;

namespace Inversion2D.Camera
{
    public abstract class CameraBehavior
    {
        /// <summary>
        /// When false, DoUpdate skips Update; OnActivated is not gated by this flag.
        /// </summary>
        public bool bEnabled = true;

        public virtual void OnActivated(CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
        {
        }

        public void DoUpdate(float deltaTime, CameraControlProxy camera,
                             CameraStyle cameraStyle, FighterController controller)
        {
            if (bEnabled)
            {
                Update(deltaTime, camera, cameraStyle, controller);
            }
        }

        protected abstract void Update(float deltaTime, CameraControlProxy camera,
                                       CameraStyle cameraStyle, FighterController controller);
    }

    public class CameraBehaviorFollowFighterRotation : CameraBehavior
    {
        public float MaxAngularSpeedFactor = 5;              // units: radians-ish / sec
        public float MaxAngularAccelerationFactor = 40;

        /// <summary>
        /// Signed speed from the previous frame; only its magnitude is used to cap how much faster
        /// the next frame may turn.
        /// </summary>
        public float CurrentAngularSpeed = 0;

        protected override void Update(float deltaTime, CameraControlProxy camera,
                                       CameraStyle cameraStyle, FighterController controller)
        {
            // The target up is the negated gravity direction, so gravity (0,-1) gives up (0,1).
            Vector3 targetUpVector = new Vector3(-controller.Fighter.GravityDirection, 0);

            Matrix currentCameraTransform = camera.Data.GetViewMatrix();
            // The camera's up axis is read from the second column of the view matrix.
            Vector3 currentUpVector = new Vector3(currentCameraTransform.M12, currentCameraTransform.M22, 0);

            // Both angles are measured from +Y, counterclockwise positive, and shifted into [0,
            // 2π) so they can be compared.
            float currentUpAngle = (float)Math.Atan2(-currentUpVector.X, currentUpVector.Y);
            if (currentUpAngle < 0)
            {
                currentUpAngle += (float)Math.PI * 2.0f;
            }

            float targetUpAngle = (float)Math.Atan2(-targetUpVector.X, targetUpVector.Y);
            if (targetUpAngle < 0)
            {
                targetUpAngle += (float)Math.PI * 2.0f;
            }
            
            // The difference is wrapped into [-π, π] so the camera turns the short way: target 0.1
            // and current 6.2 give -6.1, which becomes about +0.18.
            float angleDiff = targetUpAngle - currentUpAngle;
            if (angleDiff > Math.PI)
            {
                angleDiff -= (float)Math.PI * 2.0f;
            }
            else if (angleDiff < -Math.PI)
            {
                angleDiff += (float)Math.PI * 2.0f;
            }

            // factors in speed and acceleration
            float targetAngularSpeed = MaxAngularSpeedFactor * (float)Math.Abs(angleDiff);
            // Both limits shrink as the angle closes, so the turn eases in; a remaining angle of
            // 0.5 rad gives 2.5 rad/s and 20 rad/s².
            float targetAngularAcceleration = MaxAngularAccelerationFactor * (float)Math.Abs(angleDiff);

            // compute the speed to go at for this frame without overshooting the target
            float maxTransitionAngle = (float)deltaTime * targetAngularSpeed;
            // The step never exceeds the remaining angle: with diff 0.5 and deltaTime 0.016 it is
            // 0.04 rad, keeping the sign of diff.
            float adjustedAngleDiff = (float)(Math.Min(Math.Abs(angleDiff), maxTransitionAngle) * Math.Sign(angleDiff));
            // The 0.0001 floor prevents division by zero when deltaTime is 0.
            float adjustedAngularSpeed = adjustedAngleDiff / (float)Math.Max(deltaTime, 0.0001);

            // clamp to max acceleration to avoid sudden turns
            float maxDeltaAngularVelocity = targetAngularAcceleration * deltaTime;
            // Only growth in speed is limited, to the previous magnitude plus acceleration times
            // deltaTime; slowing down is not limited here.
            adjustedAngularSpeed = (float)(Math.Min(Math.Abs(adjustedAngularSpeed),
                                                    Math.Abs(CurrentAngularSpeed) + maxDeltaAngularVelocity) * Math.Sign(adjustedAngularSpeed));
            adjustedAngleDiff = adjustedAngularSpeed * deltaTime;
            CurrentAngularSpeed = adjustedAngularSpeed;

            // switch the rotation direction based on the view matrix, otherwise the tilt is backwards
            float inversionFixFactor = -Math.Sign(currentCameraTransform.M33);
            // A zero M33 makes the factor 0, so that frame applies no rotation.
            Matrix deltaRotation = Matrix.CreateRotationZ(inversionFixFactor * adjustedAngleDiff);
            // Post-multiplying applies the delta after the existing view transform, so it rolls
            // the view about its own Z axis.
            Matrix newTransform = Matrix.Multiply(currentCameraTransform, deltaRotation);
            camera.Data.SetViewMatrix(newTransform);
        }
    }
}
