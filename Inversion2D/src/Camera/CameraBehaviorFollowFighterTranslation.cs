using System;
using System.Linq;

using Microsoft.Xna.Framework;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork;

namespace Inversion2D.Camera
{
    /// <summary>
    /// Moves the camera in its own view plane toward the average centre of the followed fighters,
    /// keeping its depth and rotation.
    /// </summary>
    public class CameraBehaviorFollowFighterTranslation : CameraBehavior
    {
        public float SnapThreshold = 1.0f; // Distance in Game Units that we should lag before we snap back to where we should be.  Want to set this around 1.0 for tight control, but set it bigger (maybe 2.0) to keep players coming back for more.
        public float MaxDistance = 1.0f; // Distance beyond which to just snap the camera
        public float CameraAccelMaxHalfLife = 0.2f; // seconds
        public float CameraAccelMinHalfLife = 0.1f; // seconds
        public Vector3 LastCameraVelocity = new Vector3( 0.0f, 0.0f, 0.00f );

        public float CurveExponent = 1.5f; // Curve used to smooth out how fast or slow the camera should be moving, raise it to be more constant speed, lower to be more exponentially speeding up and down.
        public float FollowPercentage = 1.0f;
        public float MaxSpeed = 100; // no restrictions by default

        public int FighterToFollow = FollowAllFighters;

        public const int FollowAllFighters = -1;

        public double StartingTime = 0;

        override protected void Update( float deltaTime, CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller )
        {
            if (!this.bEnabled)
            {
                return;
            }

            //
            // We will modify the position values that are used by the camera while preserving the z and rotation values.
            //

            Matrix mtxViewRotationOnly = camera.Data.GetViewMatrix();
            // Stripping translation leaves a pure rotation, whose transpose is its inverse.
            mtxViewRotationOnly.Translation = Vector3.Zero;
            Matrix mtxInverseViewRotationOnly = Matrix.Transpose( mtxViewRotationOnly );

            // Expresses the camera origin in view-rotated space so it can be compared with fighter
            // positions.
            Vector3 viewVector = Vector3.Transform( camera.Data.GetOrigin(), mtxInverseViewRotationOnly );

            // Stays at float.MaxValue when the fighter has no world, and StartingTime is then left
            // untouched.
            double time = float.MaxValue;
            Vector3 entityLocation = new Vector3( 0.0f, 0.0f, 0.0f ); // where the fighter(s) is
            if (null != controller.Fighter.World)
            {
                time = controller.Fighter.World.CurrentTime; 
                // Zero marks "not started"; the first frame with a world records the start time.
                if (0 == StartingTime)
                {
                    StartingTime = time;
                }

                float numFightersFound = 0.0f;
                DynamicArray<Fighter> fighters = controller.Fighter.World.CollisionWorld.Fighters;
                for (int i = 0; i < fighters.Count; ++i)
                {
                    Fighter fighter = fighters[i];
                    bool thisFighterShouldBeWatched = ((FollowAllFighters == FighterToFollow) || (fighter.NetID == FighterToFollow));
                    if (thisFighterShouldBeWatched && fighter.IsAlive())
                    {
                        entityLocation += new Vector3( fighter.GetCenter(), 0 );
                        ++numFightersFound;
                    }
                }
                // With no live followed fighters the sum stays zero, so the target becomes the
                // origin rather than a division by zero.
                entityLocation /= (float)Math.Max( numFightersFound, 1 ); // find the average position of all of the fighters, but don't allow a potential divide by zero
            }
            // Scales about the origin, so a value below 1.0 pulls the target toward the world
            // origin.
            entityLocation = entityLocation * FollowPercentage; // gives the users the ability to position the fighter(s) closer to the edge of the screeen if it gives a better appearance

            Vector3 resultantVector = (entityLocation - viewVector); // get the resultant vector between the current time and where the camera is supposed to be
            // Depth is excluded so only in-plane distance decides snapping and speed.
            resultantVector.Z = 0.0f; // it is useless when calculating where to focus on the entities
            float resultantDistance = resultantVector.Length(); // get the distance that the camera should be capable of moving

            Vector3 newProjectedLocation;
            // Within SnapThreshold the camera locks directly onto the target; beyond MaxDistance
            // it jumps there. Smoothing only runs between the two, so with both at 1.0 it never
            // runs.
            if (resultantDistance > SnapThreshold)
            {
                // Length of the vector is larger than clipping distance
                if (resultantDistance > MaxDistance)
                {
                    // set the new position of the camera to that of the entities as well as the velocity of the camera to zero
                    newProjectedLocation = entityLocation;
                    LastCameraVelocity = new Vector3( 0.0f, 0.0f, 0.0f );
                }
                else
                {
                    Vector3 resultVelocity;
                    if (0.0f == deltaTime)
                    {
                        resultVelocity = new Vector3(0.0f, 0.0f, 0.0f);
                    }
                    else
                    {
                        resultVelocity = resultantVector / deltaTime;
                    }

                    float scaleFactor = 0.0f;
                    // The speed-based blend only applies when following one fighter who is on the
                    // ground; otherwise the minimum half-life is used.
                    if ((-1 != FighterToFollow) && (Fighter.EGroundInteractionState.Airbourne != controller.Fighter.GroundState))
                    {
                        // calculate if moving in same direction or opposite direction
                        float dirCheck = Vector3.Dot( resultVelocity, LastCameraVelocity ) / ( 0.0001f + resultVelocity.Length() * LastCameraVelocity.Length() );
                        // dirCheck is the cosine between desired and previous velocity; only
                        // agreement above 0.5 contributes, up to 0.3, plus 0.4 per unit of fighter
                        // speed, capped at 1.
                        float movementScaler = Math.Min(1.0f, (0.3f * Math.Max(0.0f, (dirCheck - 0.5f) / 0.5f)) + (0.4f * controller.Fighter.Velocity2D.Length()));
                        movementScaler = (float)Math.Pow(movementScaler, CurveExponent);
                        scaleFactor = movementScaler;
                    }

                    float acceleration = (CameraAccelMaxHalfLife * scaleFactor) + (CameraAccelMinHalfLife * (1.0f - scaleFactor));
                    if (0 != StartingTime)
                    {
                        // At the start, the camera starts out fast and then slows down
                        double timeSinceStarted = time - StartingTime;
                        // The boost starts at 4 and falls linearly to 1 over the first two
                        // seconds, e.g. after one second frac is 0.5 and the half-life is
                        // multiplied by 2.5.
                        float frac = 1.0f - (float)Math.Min(timeSinceStarted * 0.5f, 1.0f);
                        float boost = MiscMath.Clamp(1.0f + 3.0f * frac, 1.0f, 4.0f);
                        acceleration = acceleration * boost;
                    }

                    // Fraction closed per frame for this half-life; e.g. deltaTime equal to the
                    // half-life gives 0.5.
                    float lerpValue = 1.0f - (float)Math.Pow( 0.5, ( deltaTime / acceleration ) );
                    Vector3 newVelocity = Vector3.Lerp(LastCameraVelocity, resultVelocity, lerpValue);

                    // cap so it doesn't go above max speed
                    if (newVelocity.LengthSquared() > MaxSpeed * MaxSpeed )
                    {
                        newVelocity *= MaxSpeed / newVelocity.Length();
                    }

                    // add the new velocity to the old velocity to make a statement about the new location of the camera
                    Vector3 toMove = deltaTime * newVelocity;

                    // If we are trying to move farther than we are away from the fighter, reduce it to exactly the thing.
                    float toMoveAmt = toMove.Length();
                    // Caps the step so the camera never overshoots the target.
                    if (toMoveAmt > resultantDistance)
                    {
                        float scale = resultantDistance / toMoveAmt;
                        newVelocity *= scale;
                        toMove *= scale;
                    }

                    newProjectedLocation = viewVector + toMove;
                    LastCameraVelocity = newVelocity;

                    // Move a percentage of the way toward the correct position
                    newProjectedLocation = Vector3.Lerp( viewVector, entityLocation, lerpValue );
                }
            }
            else
            {
                newProjectedLocation = entityLocation;
                if (deltaTime != 0.0f)
                {
                    // Remembers the velocity implied by snapping so the next smoothed frame starts
                    // from it.
                    LastCameraVelocity = resultantVector / deltaTime;
                }
                else
                {
                    LastCameraVelocity = resultantVector;
                }
            }

            // Insert new location into the camera's data
            Vector3 newLocationVector = Vector3.Transform(newProjectedLocation, mtxViewRotationOnly);
            // Depth is taken from the current view translation rather than from the projected
            // position.
            newLocationVector.Z = -camera.Data.ViewMatrix.Translation.Z; // maintain the current Z distance of the camera
            camera.Data.SetOrigin(newLocationVector);
        }

    }
}
