/*
 * Defines a powerup and the template that creates it; while the powerup is active, every other
 * fighter's gravity is turned to match the owner's. Activate and Deactivate switch reorientation
 * off and on for the other fighters and swap the owner's camera behaviors, with Activate saving
 * the idle zoom that Deactivate restores. Update rotates each other fighter about a point offset
 * from its location and tries to push it out of arena blocks, undoing the rotation if the push
 * fails. Camera work is skipped when replaying recordings made with program versions below 0.102.
 */
using System;
using System.Linq;
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using static GameWork.PlaybackSystem;
using Inversion2D.Physics;

namespace Inversion2D
{
    public class UniversalGravityPowerupTemplate : PowerupTemplate
    {
        [DiskSerializable]
        public float ReorientationHalflife = 0.1f;

        public override Type GetItemType()
        {
            return typeof(UniversalGravityPowerup);
        }

        /// <summary>
        /// Copies the half-life onto the new powerup before the base template does its own setup.
        /// </summary>
        protected override void InitItem(InventoryItem item)
        {
            UniversalGravityPowerup ugPowerup = (UniversalGravityPowerup)item;
            ugPowerup.ReorientationHalflife = ReorientationHalflife;
            base.InitItem(item);
        }

        public override void ClearReferences()
        {
            //This is a light object. Nothing to do.
        }
    }

    public class UniversalGravityPowerup : Powerup
    {
        public float ReorientationHalflife = 0.1f;
        public float ZoomOutFactor = 9.0f / 16.0f;
        /// <summary>
        /// Reused overlap buffer; OverlapCheck appends to it, so Count is reset to 0 before each
        /// check.
        /// </summary>
        private DynamicArray<ObjectCollisionInfo> CollidedPlanes = new DynamicArray<ObjectCollisionInfo>(30);
        public float OriginalStillZoom;
        public float OriginalMovingZoom;
        /// <summary>
        /// Set only when Activate finds an idle-zoom behavior and saves its values; Update needs it
        /// before it adjusts the zoom.
        /// </summary>
        private bool bZoomSaved = false;

        public override void Activate(GameWorld world)
        {
            base.Activate(world);

            DynamicArray<Fighter> Fighters = world.CollisionWorld.Fighters;
            for (int i = 0; i < Fighters.Count; ++i)
            {
                Fighter f = Fighters[i];

                if (f != Owner)
                {
                    // Other fighters stop reorienting themselves, so the rotation applied in
                    // Update is the only change to their gravity.
                    f.bCanReorient = false;
                }
            }

            PlayerFighterController pfc = (Owner.Controller as PlayerFighterController);
            if (!IsPreCameraRotationPlayback() &&
                null != pfc)
            {
                //use pfc directly since the powerup may be copied onto another non-player controlled fighter
                Camera.CameraBehavior cb = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorFollowFighterRotation));
                if (cb != null)
                {
                    // Swaps the set-transform behavior for fighter-rotation following so the
                    // owner's camera turns with its gravity; Deactivate reverses both switches.
                    cb.bEnabled = true;
                }
                cb = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorSetTransform));
                if (cb != null)
                {
                    cb.bEnabled = false;
                }

                Camera.CameraBehaviorIdleZoom cb_iz = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorIdleZoom)) as Camera.CameraBehaviorIdleZoom;
                if (cb_iz != null)
                {
                    OriginalStillZoom = cb_iz.Parameters.StillCameraZoom;
                    OriginalMovingZoom = cb_iz.Parameters.MovingCameraZoom;
                    bZoomSaved = true;
                }
            }
        }
        public override void Deactivate(GameWorld world)
        {
            base.Deactivate(world);

            DynamicArray<Fighter> Fighters = world.CollisionWorld.Fighters;
            for (int i = 0; i < Fighters.Count; ++i)
            {
                Fighter f = Fighters[i];

                if (f != Owner)
                {
                    f.bCanReorient = true;
                }
            }

            PlayerFighterController pfc = (Owner.Controller as PlayerFighterController);
            if (!IsPreCameraRotationPlayback() &&
                null != pfc)
            {
                //use pfc directly since the powerup may be copied onto another non-player controlled fighter
                Camera.CameraBehaviorFollowFighterRotation cb = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorFollowFighterRotation)) as Camera.CameraBehaviorFollowFighterRotation;
                if (cb != null)
                {
                    cb.bEnabled = false;
                }

                Camera.CameraBehavior cb2 = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorSetTransform));
                if (cb2 != null)
                {
                    cb2.bEnabled = true;
                }

                Camera.CameraBehaviorIdleZoom cb_iz = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorIdleZoom)) as Camera.CameraBehaviorIdleZoom;
                if (cb_iz != null)
                {
                    cb_iz.Parameters.StillCameraZoom = OriginalStillZoom;
                    cb_iz.Parameters.MovingCameraZoom = OriginalMovingZoom;
                }
            }
        }

        bool IsPreCameraRotationPlayback()
        {
            // True only while a recording is played back whose stored program version is below
            // 0.102.
            return ThePlaybackSystem.IsActive() &&
                   ThePlaybackSystem.GetCurrentRecordingProgramVersion() < 0.102f;
        }

        public override void Update(GameWorld world, float deltaTime)
        {
            base.Update(world, deltaTime);

            if (!IsPreCameraRotationPlayback() && bZoomSaved)
            {
                // Runs even when inactive so the zoom can ease back. It only adjusts the owner's
                // camera, once Activate has saved its zoom.
                PlayerFighterController ownerPfc = Owner.Controller as PlayerFighterController;
                if (null != ownerPfc)
                {
                    AdjustCameraZoom(ownerPfc, deltaTime);
                }
            }

            if (!bActive)
            {
                return;
            }

            DynamicArray<Fighter> Fighters = world.CollisionWorld.Fighters;
            for (int i = 0; i < Fighters.Count; ++i)
            {
                Fighter f = Fighters[i];

                if (f != Owner)
                {
                    // Set again on every update, so this also covers fighters that join the
                    // collision world after Activate.
                    f.bCanReorient = false;

                    //pGravityScale determines how strongly the Orientation target rotates towards the Owner's gravity direction
                    double pGravityScale = 1.0;

                    // Find the angle between the victim and owner's gravity direction
                    Vector2 oldGrav = f.GravityDirection;
                    Vector2 oldRight = f.Right;
                    Vector2 oldLoc = f.Location;

                    // The clamp keeps Acos defined when rounding pushes the dot product just past
                    // ±1.
                    double angle = Math.Acos(MiscMath.Clamp(Vector2.Dot(oldGrav, Owner.GravityDirection), -1.0f, 1.0f));
                    Vector3 cross = Vector3.Cross(new Vector3(Owner.GravityDirection, 0.0f), new Vector3(oldGrav, 0.0f));
                    // Sets the turn direction; e.g. owner gravity (0,-1) and victim gravity (1,0)
                    // give an angle of π/2 and cross.Z of 1, so the angle becomes -π/2, which
                    // rotates (1,0) onto (0,-1).
                    if (cross.Z > 0)
                    {
                        angle = -angle;
                    }

                    // The pivot lies half the fighter's physical height from its location, against
                    // its old gravity.
                    Vector3 rotOrigin = new Vector3(f.Location + (f.PhysicalSize.Y * -0.5f) * oldGrav, 0.0f);

                    // With XNA's row-vector matrices these apply left to right: move the pivot to
                    // the origin, rotate, then move back.
                    Matrix xform = Matrix.CreateTranslation(-rotOrigin) *
                                Matrix.CreateRotationZ((float)((angle * pGravityScale))) *
                                Matrix.CreateTranslation(rotOrigin);

                    f.GravityDirection = Vector2.TransformNormal(f.GravityDirection, xform);
                    f.GravityDirection.Normalize();
                    // Right is gravity turned a quarter turn, e.g. gravity (0,-1) gives Right
                    // (1,0).
                    f.Right = new Vector2(-f.GravityDirection.Y, f.GravityDirection.X);
                    f.Location = Vector2.Transform(oldLoc, xform);
                    f.SynchOrientationToGravity(deltaTime);

                    CollidedPlanes.Count = 0;
                    CollisionUtils.OverlapCheck(world.TheArena.Blocks, f.CollisionMesh, CollisionQueryFlags.Arena | f.LayersToCollideAgainst, f, f.CollisionMesh.CollisionGroup, true, CollidedPlanes);

                    bool noResolve = true;

                    if (CollidedPlanes.Count > 0)
                    {
                        //Average the colliding planes for the try-unstuck method
                        //The Unstuck doesn't actually guarantee it won't collide still. However, it just pushes the hitbox out as best it can. If it still collides, then the hitbox is flipping into permanently colliding situation
                        //Averaging the collision planes seems to work better than iterating, despite having a greater level of possible collision afterwards
                        float collidedPlaneWeight = 1.0f / CollidedPlanes.Count;
                        // Each plane pushes by -radius/count times its normal; e.g. radius 2 with
                        // normals (0,1) and (1,0) gives a translation of (-1,-1).
                        Vector2 unstuckTranslation = new Vector2();
                        for (int j = 0; j < CollidedPlanes.Count; ++j)
                        {
                            Vector2 ColNormal = new Vector2(CollidedPlanes[j].Plane.Normal.X, CollidedPlanes[j].Plane.Normal.Y);
                            unstuckTranslation -= f.CollisionMesh.WorldSpaceBoundingSphere.Radius * collidedPlaneWeight * ColNormal;
                        }
                        f.Location = f.Location + unstuckTranslation;
                        f.SynchOrientationToGravity(deltaTime);
                        CollidedPlanes.Count = 0;

                        //See if we're now colliding
                        CollisionUtils.OverlapCheck(world.TheArena.Blocks, f.CollisionMesh, CollisionQueryFlags.Arena | f.LayersToCollideAgainst, f, f.CollisionMesh.CollisionGroup, true, CollidedPlanes);

                        // If the pushed position still overlaps, the gravity, Right and location
                        // saved before the rotation are all put back.
                        if (CollidedPlanes.Count > 0)
                        {
                            //still colliding. Restore Position of f
                            f.GravityDirection = oldGrav;
                            f.Right = oldRight;
                            f.Location = oldLoc;
                            f.SynchOrientationToGravity(deltaTime);
                            noResolve = false;
                        }
                        else
                        {
                            //Unstuck fine? Move this character a little closer, so that in case the characters are floating, they don't stay floating
                            Fighter.MoveCollisionData moveCollisionData;
                            // Moves back along the push with collision, so the fighter stops at
                            // the first contact instead of staying where the push left it.
                            f.MoveWithCollision(world, -1.0f*unstuckTranslation, 1.0f, f, out moveCollisionData);

                            f.SynchOrientationToGravity(deltaTime);
                        }
                    }

                    //If the rotation was kept, a fighter turned too far from its old gravity direction becomes airbourne
                    if (noResolve)
                    {
                        // Runs for a kept rotation, including one with no overlaps at all; e.g. a
                        // quarter turn gives a dot of 0, which is below any positive threshold.
                        float min_dot = Vector2.Dot(oldGrav, f.GravityDirection);
                        //Same threshold that determines floor/wall/ceiling-ness
                        float hillClimbThreshold = f.GetHillClimbThreshold();
                        if (min_dot < hillClimbThreshold)
                        {
                            f.SetAirbourne();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The target is the saved zoom times ZoomOutFactor while more than 2 time units remain,
        /// otherwise the saved zoom itself, e.g. 1.0 × 9/16 = 0.5625.
        /// </summary>
        private void AdjustCameraZoom(PlayerFighterController pfc, float deltaTime)
        {
            Camera.CameraBehaviorIdleZoom cb_iz = pfc.CameraStyle.FindBehavior(typeof(Camera.CameraBehaviorIdleZoom)) as Camera.CameraBehaviorIdleZoom;

            if (cb_iz != null)
            {
                float zoomFactor;
                if (RemainingTime > 2)
                {
                    zoomFactor = ZoomOutFactor;
                }
                else
                {
                    zoomFactor = 1;
                }
                // The blend factor is deltaTime × 0.5, so at 1/60 per frame each update closes
                // about 0.8% of the gap, easing toward the target rather than jumping to it.
                cb_iz.Parameters.StillCameraZoom = MiscMath.Lerp(cb_iz.Parameters.StillCameraZoom, OriginalStillZoom * zoomFactor, deltaTime * 0.5f);
                cb_iz.Parameters.MovingCameraZoom = MiscMath.Lerp(cb_iz.Parameters.MovingCameraZoom, OriginalMovingZoom * zoomFactor, deltaTime * 0.5f);
            }
        }
    }
}
