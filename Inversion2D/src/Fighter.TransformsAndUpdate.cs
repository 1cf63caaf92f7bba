using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Performance;


namespace Inversion2D
{
    /// <summary>
    /// Scriptable Fighter.
    /// </summary>
    public partial class Fighter : ScriptableObject
    {
        public void SynchOrientationToGravity(float deltaTime)
        {
            // update the transformation matrix
            Transform = CreateGravityOrientedTransform();

            // update the roll orientation accumulator without regard to facing direction
            if (Math.Abs(CurrentLateralSpeed) < 0.01f)
            {
                // When standing nearly still, the roll direction comes from facing. Facing right
                // rolls with -1, matching the sign used when moving right.
                RotationDirection = (sbyte)((FacingDir > 0) ? -1 : 1);
            }
            else
            {
                if (CurrentLateralSpeed > 0)
                {
                    RotationDirection = -1;
                }
                else if (CurrentLateralSpeed < 0)
                {
                    RotationDirection = +1;
                }
            }

            if (!bMeleeing && !IsPlayingAttackAnimation())
            {
                if (GroundState == EGroundInteractionState.Sliding)
                {
                    if (!bUnwedging)
                    {
                        // ensure that the new gravity direction is pointed away from the ground (such a thing is possible when moving around corners quickly, and this ensures that we remain consistent with the surface we're on)
                        Vector2 NewGravityDirection = new Vector2(LastCollisionPlane.Normal.X, LastCollisionPlane.Normal.Y);
                        bool bOutOfBounds, bRecoveredDirection;
                        // The facing is taken from velocity only when the ground query could not
                        // recover a direction.
                        GetGroundParameters(ref NewGravityDirection, out bOutOfBounds, out bRecoveredDirection);
                        if (!bRecoveredDirection)
                        {
                            float FacingDirDotProduct = Math.Sign(Vector2.Dot(Velocity2D, Right));
                            if (FacingDirDotProduct != 0)
                            {
                                FacingDir = FacingDirDotProduct;
                            }
                        }
                    }
                }
                else
                {
                    if (DesiredLateralMovement != 0)
                    {
                        FacingDir = DesiredLateralMovement > 0 ? 1 : -1;
                    }
                }
            }






            #region Model VisualTransform
            // update VisualTransform to reflect transform
            if (EGroundInteractionState.Airbourne == GroundState || !bHasHadInitialVisualTransform)
            {
                // make sure we have one frame of objective CollisionMesh to solve for barrel roll visual correctly transform
                UpdateVisualTransformMatrix(deltaTime);
            }
            #endregion


            #region Collision Meshes
            // The dependent transforms need the inverse. The collision meshes receive both so they
            // do not invert per mesh.
            Matrix InvTransform = Matrix.Invert(Transform);
            SetDependentTransforms(Transform, InvTransform);
            #endregion
        }



        void SetDependentTransforms(Matrix transform, Matrix invTransform)
        { 
            // update useful quantities
            Location = new Vector2(transform.Translation.X, transform.Translation.Y);
            Logger.Assert(MiscMath.IsFinite(Location), "non-finite Fighter location");
            Right = new Vector2(transform.Right.X, transform.Right.Y);
            // Gravity is the right vector rotated -90 degrees, so it always points toward the
            // fighter's feet.
            GravityDirection = new Vector2(transform.Right.Y, -transform.Right.X);

            PropagateVisualTransforms();

            #region Collision Meshes
            JumpingCollisionMesh.SetTransform(ref transform, ref invTransform); 
            GroundedCollisionMesh.SetTransform(ref transform, ref invTransform);
            FootCollisionMesh.SetTransform(ref transform, ref invTransform);
            #endregion
        }





        /// <summary>
        /// update fighter's 3D model transforms based on the 2D fields, transforms, and visualcomponents
        /// </summary>
        public void PropagateVisualTransforms()
        {
            float Facing = (Animator != null) ? Animator.GetFacing() : 1;
            Matrix FacingMatrix = Matrix.CreateScale(Facing * FacingDir, 1, 1);
            Matrix JumpRotatedXForm = ComputeJumpRotatedTransform();

            #region Skeleton
            if (Skeleton != null)
            {
                // The facing scale is applied first, in local space, so the mirror happens about
                // the skeleton's own axis before the offset and roll.
                Skeleton.Transform = FacingMatrix * Matrix.CreateTranslation(SkeletonOffset) * JumpRotatedXForm;
            }
            #endregion

            #region Model
            if (RenderModel != null)
            {
                RenderModel.SetTransform(ModelRelativeTransform * Matrix.CreateScale(PhysicalSize.Y) * FacingMatrix * JumpRotatedXForm);
            }
            #endregion

            #region FlipbookSprite
            if (FlipbookSprite != null)
            {
                UpdateFlipbookSpriteTransform(Facing, JumpRotatedXForm);
            }
            #endregion
        }




        public void UpdateFlipbookSpriteTransform(float facing)
        {
            UpdateFlipbookSpriteTransform(facing, ComputeJumpRotatedTransform());
        }


        void UpdateFlipbookSpriteTransform(float facing, Matrix jumpRotatedXForm)
        {
            facing *= FacingDir;
            // this scale is derived from the ratio between the 3D character model up at PhysicalSize.Y up scale, which looks proportional,
            // and the flipbook sprite sizes which we can't use directly due to telegraphing, so we have to scale the flipbooks
            // to match the general, non special size of the character model represented by PhysicalSize
            const float epsilon = 1.2f;
            // 1.2 is a fixed tuning scale that matches the flipbook size to the model height.
            var flipbookModelScale = epsilon * PhysicalSize.Y * CharacterDef.Asset.Visuals.Asset.ModelScale * FlipbookRelativeScale;

            FlipbookSprite.XAxis = new Vector2(jumpRotatedXForm.Right.X, jumpRotatedXForm.Right.Y);
            // A negative X size mirrors the sprite when facing left.
            FlipbookSprite.Size = flipbookModelScale * new Vector2(facing, 1);
            FlipbookSprite.Location = new Vector2(jumpRotatedXForm.Translation.X, jumpRotatedXForm.Translation.Y);
            // shift the flipbook sprite midway across our drawn model
            FlipbookSprite.Location += new Vector2(jumpRotatedXForm.Up.X, jumpRotatedXForm.Up.Y) * (0.5f * flipbookModelScale.Y);
            // shift it by the model-relative translation
            var modelTranslation = Vector3.TransformNormal(ModelRelativeTransform.Translation, jumpRotatedXForm);
            FlipbookSprite.Location += new Vector2(modelTranslation.X, modelTranslation.Y);


            // apply the relative flipbook model offset
            Vector2 offset = FlipbookRelativeOffset * flipbookModelScale * new Vector2(facing, 1);
            offset = Vector2.TransformNormal(offset, jumpRotatedXForm);

            FlipbookSprite.Location += offset;
        }



        /// <summary>
        /// compute the rolling transform/rotation to apply to each hierarchical part of a jumping fighter to get it to roll,
        /// factoring in the relative position of the skeleton to the physical object
        /// and the amount the fighter is rotated, for input to the rendering APIs
        ///
        /// @return transformation matrix describing the rotation
        /// </summary>
        private Matrix ComputeJumpRotatedTransform()
        {
            // do not flip if attacking, it's really bad for melee!
            if (IsPlayingAttackAnimation() || !CharacterDef.Asset.Visuals.Asset.FlipJump)
            {
                return VisualTransform;
            }

            float RotationDirectionF = RotationDirection;

            // The roll pivots about the skeleton offset instead of the transform origin. A
            // FlipRotation of 1 is one full turn.
            Matrix JumpRotation = Matrix.CreateTranslation(-SkeletonOffset) * 
                Matrix.CreateRotationZ(FlipRotation * RotationDirectionF * 2 * MathHelper.Pi) * 
                Matrix.CreateTranslation(SkeletonOffset);


            Matrix JumpRotatedXForm = JumpRotation * VisualTransform;

            return JumpRotatedXForm;
        }












        private void CreateCollisionBoxes()
        {

            Vector3[] Vertexes = new Vector3[4];



            Vector3 MaximalSkeletonBounds = GetMaximalSkeletonBounds();
            // The width is halved because the box spans -X..+X. The full height is kept because
            // the box runs from the feet at 0 up to Y.
            Vector2 CollisionHalfExtents = new Vector2(MaximalSkeletonBounds.X, MaximalSkeletonBounds.Y) * new Vector2(0.5f, 1);

            Vector2 HorizontalReflection = new Vector2(-1f, 1f);
            Vertexes[0] = new Vector3(new Vector2(CollisionHalfExtents.X, 0) * HorizontalReflection, 0);
            Vertexes[1] = new Vector3(new Vector2(CollisionHalfExtents.X, 0), 0);
            Vertexes[2] = new Vector3(CollisionHalfExtents, 0);
            Vertexes[3] = new Vector3(CollisionHalfExtents * HorizontalReflection, 0);


            Matrix IdentityTransform = Matrix.Identity;
            JumpingCollisionMesh = new CollisionMesh(IdentityTransform, Vertexes, false);



            // construct passive collision box by extending the jumping box by running edge
            Vector3[] PassiveVertexes = new Vector3[5];

            const float deg2rad = MathHelper.Pi / 180;
            // The running edge rises 1.5 times the height of a slope at the hillclimb threshold
            // across the half width. For example, at 45 degrees with a half width of 0.5 it rises
            // 0.75.
            RunningEdgeHeight = 1.5f * (float)Math.Tan(Controller.Settings.HillclimbAngleThreshold * deg2rad) * CollisionHalfExtents.X;

            Vector3 Displacement = new Vector3(0, RunningEdgeHeight, 0);
            PassiveVertexes[0] = Vertexes[0] + Displacement;
            // The point at the origin makes the grounded mesh's bottom a V, so it can ride over
            // bumps up to the threshold angle.
            PassiveVertexes[1] = Vector3.Zero;
            PassiveVertexes[2] = Vertexes[1] + Displacement;
            PassiveVertexes[3] = Vertexes[2];
            PassiveVertexes[4] = Vertexes[3];

            GroundedCollisionMesh = new CollisionMesh(IdentityTransform, PassiveVertexes, false);

            // The fighter starts with the grounded mesh.
            CollisionMesh = GroundedCollisionMesh;







            #region Collisual
            // debugging tool to inspect the collision box
            Collisual = new PolygonListControlProxy(Scene, "FighterCollisual");
            Collisual.bVisible = false;
            Collisual.Polygons = new DynamicArray<RenderPolygon>(1);          
            #endregion






            #region FootCollisionMesh
            float FootBoxOffset = CollisionHalfExtents.X * 0.7f;
            Vector3 FootBoxXOffset = new Vector3(FootBoxOffset, 0, 0);
            Vector3 FootBoxYOffset = new Vector3(0, CollisionHalfExtents.Y * 0.15f, 0);
            Vector3[] FootVertexes = new Vector3[4];
            FootVertexes[0] = -FootBoxXOffset - FootBoxYOffset;
            FootVertexes[1] = FootBoxXOffset - FootBoxYOffset;
            FootVertexes[2] = FootBoxXOffset + FootBoxYOffset;
            FootVertexes[3] = -FootBoxXOffset + FootBoxYOffset;

            FootCollisionMesh = new CollisionMesh(IdentityTransform, FootVertexes, false);
            #endregion


            // jumping and grounded geometry
            RenderPolygon PassiveFighterCollision = new RenderPolygon(5);
            PassiveFighterCollision.bClosed = true;
            Collisual.Polygons.Add(PassiveFighterCollision);
            Collisual.SetColor(Color.Blue);
            // The single RenderPolygon added above must exist at index 0, because UpdateCollisual
            // reads Polygons[0] unconditionally.
            UpdateCollisual();
        }








        /// <summary>
        /// update the debugging collision drawing geometry 
        /// </summary>
        protected override void UpdateCollisual()
        {
            if (Collisual == null)
            {
                return;
            }
            PerformanceWarningTimer T = new PerformanceWarningTimer("Fighter.UpdateCollisual", 0.001f); // 1ms
            #region passive
            // A layer of +2 draws the collision above the sprites drawn at +1.
            Collisual.RenderFlags.Layer = GetRenderLayer() + 2; // draw the collision above the map, if any
            RenderPolygon PassiveFighterCollision = Collisual.Polygons[0];
            // copy in the points
            PassiveFighterCollision.Count = 0;
            for (int PointIdx = 0; PointIdx < CollisionMesh.NumPoints; ++PointIdx)
            {
                PassiveFighterCollision.AddPoint(CollisionMesh.Points[PointIdx]);
            }
            #endregion




            #region foot
            if (EGroundInteractionState.Airbourne != GroundState)
            {
                if (Collisual.Polygons.Count < 2)
                {
                    Collisual.Polygons.Add(new RenderPolygon());
                }
                RenderPolygon FootFighterCollision = Collisual.Polygons[1];
                FootFighterCollision.Capacity = FootCollisionMesh.NumPoints;
                for (int PointIdx = 0; PointIdx < FootCollisionMesh.NumPoints; ++PointIdx)
                {
                    FootFighterCollision.Data[PointIdx].Position = FootCollisionMesh.Points[PointIdx];
                }
            }
            else if (Collisual.Polygons.Count > 1)
            {
                // get rid of extraneous footpoints when airbourne
                for (int PolygonIdx = 1; PolygonIdx < Collisual.Polygons.Count; ++PolygonIdx)
                {
                    // Extra polygons are emptied rather than removed, so the slot at index 1 is
                    // reused when the fighter lands.
                    Collisual.Polygons[PolygonIdx].Count = 0;
                }
            }
            #endregion


            Collisual.Transform = CollisionMesh.TransformMatrix;
            Collisual.bVisible = CheatManager.GetManager().bShowCollision;

            T.Stop();
        }














        public void Jump(float impulse, float acceleration, float maxAccelerationTime)
        {
            var LastVelocity = Velocity2D.Length();
            Vector2 NormalAtJump = GetSurfaceNormal();
            if (impulse != 0)
            {
                var SurfaceNormal = new Vector2(GroundPlane.Plane.Normal.X, GroundPlane.Plane.Normal.Y);
                // Only velocity leaving the surface is cancelled before the impulse, so jump
                // height does not depend on the speed the fighter was already moving away from the
                // ground. Motion into the surface is kept.
                var SurfaceNormalVelocity = Math.Max(Vector2.Dot(Velocity2D, SurfaceNormal), 0);
                var StopNormalVelocity = -SurfaceNormalVelocity * SurfaceNormal;
                Velocity2D += StopNormalVelocity;
            }


            if (EGroundInteractionState.Airbourne != GroundState)
            {
                StopMeleeAttack();
            }


            if (EGroundInteractionState.Sliding == GroundState)
            {
                var LastSideFactor = Math.Sign(Vector2.Dot(Right, LastJumpNormal));
                var SideFactor = Math.Sign(Vector2.Dot(Right, NormalAtJump));
                // Jumping off the opposite wall resets the same-side count, so alternating walls
                // always allows a climb jump.
                if (SideFactor * LastSideFactor < 0)
                    SameSideSlideJumpCount = 0;

                var UpwardSpeed = Vector2.Dot(Velocity2D, -GravityDirection);
                // A climb jump goes straight up. It is allowed only on the first jump from a side,
                // while still moving upward, with input pushing into the wall. Otherwise the jump
                // is angled away from the wall.
                if (SameSideSlideJumpCount < 1 && UpwardSpeed > 0 && DesiredLateralMovement * SideFactor < 0)
                {
                    JumpDirection = -GravityDirection;
                    bClimbJumping = true;
                }
                else
                {
                    JumpDirection = SideFactor * Right * Controller.Settings.SlideJumpHorizontality - GravityDirection * Controller.Settings.SlideJumpVerticality;
                }

                bSlideJumping = true;
                SlideJumpOrigin = Location;
                SameSideSlideJumpCount++;

                float InertiaFactorFactor = 0;
                // Below a speed of 1/64 the inertia factor is zero, and the jump velocity replaces
                // the current velocity outright.
                if (LastVelocity > 1 / 64f)
                    InertiaFactorFactor = MiscMath.Clamp(Controller.Settings.SlideJumpInertiaFactor, 0, 1);

                // An inertia factor of 1 keeps the old velocity entirely, and 0 takes the full
                // impulse. The input is clamped to 0..1 so the lerp never extrapolates.
                Velocity2D = Vector2.Lerp(Velocity2D, impulse * JumpDirection, 1 - InertiaFactorFactor);

                // After the velocity is set, the sustained jump acceleration points straight up
                // against gravity, whatever the launch angle was.
                JumpDirection = -GravityDirection;
            }
            else
            {
                JumpDirection = -GravityDirection;

                var InitialJumpImpulse = impulse * JumpDirection;
                Velocity2D += InitialJumpImpulse;
            }

            if (impulse != 0)
            {
                // A tiny nonzero value starts the flip. Zero is presumably read as not flipping.
                FlipRotation = 1f/1000f;
                Controller.PlaySound("jump");
                Animator.Jump();

            }

            LastJumpNormal = NormalAtJump;
            JumpAcceleration = acceleration;
            JumpMaxAccelerationTime = maxAccelerationTime;

            // The previous jump normal is recorded before SetAirbourne and the state change, so
            // the side test on the next slide jump compares against this jump.
            SetAirbourne();

            Controller.GoToState("JumpingState");
        }

        private void ComputeSlideJumpAirControlParameters(out float airAccel, out float minLateralMovement, out float maxLateralMovement)
        {
            Vector2 Origin2SidePlusVertical = Location - SlideJumpOrigin;
            Vector2 OffsetFromOrigin = new Vector2(Vector2.Dot(Origin2SidePlusVertical, Right),
                                                    Vector2.Dot(Origin2SidePlusVertical, -GravityDirection));


            var bSlideJumpingSameDirectionAsOrigin = OffsetFromOrigin.X * DesiredLateralMovement > 0;
            // Once the fighter drifts away from the wall, or drops more than a hair below the
            // origin height, normal air control applies with the full stick range.
            if (bSlideJumpingSameDirectionAsOrigin || OffsetFromOrigin.Y < -1 / 2048f)
            {
                airAccel = Controller.Settings.AirAccel;
                minLateralMovement = -1;
                maxLateralMovement = 1;
            }
            else
            {
                Vector2 Speed2SidePlusVertical = new Vector2(Vector2.Dot(Velocity2D, Right),
                                                                -Vector2.Dot(Velocity2D, GravityDirection));


                // we want to compute values for airAccel and clamp(TargetAirVelocity, minLateralMovement, maxLateralMovement) * AirControlSpeed,
                // where clamp(TargetAirVelocity, minLateralMovement, maxLateralMovement) is the DesiredLateralMovement we want.
                if (Speed2SidePlusVertical.Y > 0) // speed is upwards, hence traveling the direction of velocity
                {
                    // we're still going upwards

                    // predict the fighter speed we'll have over the time remaining in our vertical interval
                    float TimeRemaining = Math.Max(Controller.Settings.JumpAccelerationTime - TimeSinceGrounded, 0);
                    float VerticalIntegratedImpulse = Controller.Settings.JumpAcceleration * TimeRemaining;
                    float FinalUpwardsSpeed = Speed2SidePlusVertical.Y + VerticalIntegratedImpulse;

                    // using that speed and the direction of our velocity, solve for the vertical time before we hit the zero velocity point
                    float GravityScale = this.GravityScale;
                    // This is the time for gravity to bring the predicted upward speed to zero, v
                    // / g. For example, a speed of 6 under a gravity scale of 20 gives 0.3 s over
                    // which the braking acceleration is spread.
                    float VerticalTime = FinalUpwardsSpeed / GravityScale;

                    // next figure out the lateral movement to stop us at a particular distance from the desired target...
                    float OriginalLateralSpeed = Math.Abs(Speed2SidePlusVertical.X);
                    float ThrustSpeed = Controller.Settings.AirControlSpeed + OriginalLateralSpeed;
                    float DesiredLateralAirBrakingDistance = PhysicalSize.Y * 4;
                    float ClampedLateralAirBrakingDistance = Math.Max(0, OriginalLateralSpeed - DesiredLateralAirBrakingDistance);

                    // The 1/2048 floor keeps the division finite when the thrust speed is zero.
                    float LateralBrakingHalfLife = ClampedLateralAirBrakingDistance / Math.Max(ThrustSpeed, 1 / 2048f);

                    // The log base 0.5 of 1 - x is never negative for x in [0,1). A braking ratio
                    // of 1 or more gives an infinite or NaN constant, and the assert below only
                    // catches a negative one.
                    float airConstant = (float)Math.Log(1 - LateralBrakingHalfLife, 0.5);

                    Logger.Assert(airConstant >= 0, "negative lateral speed acceleration half-life");
                    float PerSecondAirAccel = airConstant / VerticalTime;
                    airAccel = PerSecondAirAccel;

                    minLateralMovement = -1;
                    maxLateralMovement = 1;
                }
                else // descending below vertex point.
                {
                    float A = 0.5f * GravityScale;
                    float B = -Speed2SidePlusVertical.Y;
                    float C = -OffsetFromOrigin.Y;


                    // This solves 0.5*g*t^2 - vy*t - y = 0 for the time left until the fighter
                    // falls back to the slide-jump origin's height.
                    float VerticalHorizon = (float)MiscMath.SolveQuadratic(A, B, C, 0, 1);
                    float XDisplacement = Math.Abs(OffsetFromOrigin.X);

                    float PhysicalDim = PhysicalSize.Y * 2;
                    // This is the lateral speed that would end the fall two physical heights from
                    // the origin side. The tiny term avoids division by zero when the horizon is
                    // zero.
                    float TargetXVelocity = (XDisplacement - PhysicalDim) / (VerticalHorizon + 1 / 32768f);

                    float NewDesiredLateralMovement = TargetXVelocity / Controller.Settings.AirControlSpeed;        // new speed / max speed = percentage

                    airAccel = Controller.Settings.AirAccel;

                    // pin desired lateral movement to positive or negative part of the joystick
                    if (OffsetFromOrigin.X > 0)
                    {
                        // Only one side of the stick is limited, the side pushing back toward the
                        // wall. Moving away from the wall stays free up to full input.
                        minLateralMovement = -NewDesiredLateralMovement;
                        maxLateralMovement = 1;
                    }
                    else
                    {
                        minLateralMovement = -1;
                        maxLateralMovement = NewDesiredLateralMovement;
                    }
                }
            }


        }


        /// <summary>
        /// base method for executing updates to general Fighter state & effects
        /// </summary>
        /// <param name="world"></param>
        /// <param name="deltaTime"></param>
        protected override void DoUpdate(GameWorld world, float deltaTime)
        {
            base.DoUpdate(world, deltaTime);

            #region lifetime measurements
            if (IsAlive())
            {
                LastAliveTime = world.CurrentTime;
                CurrentLifeDuration += deltaTime;

                TotalAliveTime += deltaTime;
            }
            #endregion


            #region aiming
            if (FacingDir >= 0)
            { 
                AimAngle = 0;
            }
            else
            {
                // This places the aim angle at half of a 256-step circle, pointing backward when
                // facing left.
                AimAngle = 128;
            }

            #endregion



            #region Update visualcomponents
            if (RenderModel != null)
            {
                RenderModel.ConditionalUpdateBones();
            }
            #endregion
        }


        /// <summary>
        /// apply DPS of blocks touched since last frame
        /// </summary>
        /// <param name="world"></param>
        /// <param name="deltaTime"></param>
        public void ProcessDamage(GameWorld world, float deltaTime)
        {
            #region process damage - damage-enabled blocks
            for (int TouchingBlocksIdx = 0; TouchingBlocksIdx < TouchingBlocks_LastFrame.Count; ++TouchingBlocksIdx)
            {
                Arena.CollisionBlock Block = TouchingBlocks_LastFrame[TouchingBlocksIdx];

                if (Block.DamagePerSecond.DamageAmount != 0)
                {
                    var Event = new DamageEvent();
                    Event.Source = Block;
                    // Each tick gets a new attack ID, so repeated ticks from the same block are
                    // never treated as one duplicate hit.
                    Event.AttackID = world.GetNextAttackID();
                    Event.DamageDesc = Block.DamagePerSecond;
                    // The per-second damage is scaled by the frame time, so damage over time is
                    // independent of frame rate.
                    Event.DamageScale = deltaTime;
                    Event.Origin = Block.CollisionMesh.WorldSpaceBoundingSphere.Center;

                    TryTakeDamage(ref Event, world);
                }
            }


            // Death takes the last recorded damage as its cause. The damage list is cleared every
            // call, so it only ever covers this frame.
            if (Health <= 0)
            {
                Logger.Assert(DamagesTakenThisFrame.Count > 0, "Fighter sustained unrecorded damage");
                var LastDamage = DamagesTakenThisFrame.Last();
                this.TryDie(world, ref LastDamage, LastDamage.Source.NetID);
            }

            DamagesTakenThisFrame.Count = 0;
            #endregion
        }
        /// <summary>
        /// predictive ammo/charging display
        /// </summary>
        public void DrawSprites()
        {
            #region ammo/recharge display
            if (IsAlive())
            {
                Inventory.DrawAmmoIndicators(World, this);

                if (IsChargingWeapon())
                {
                    ProjectileWeapon Weapon = Inventory.Grenades[Inventory.EquippedGrenadeIndex];
                    ProjectileTemplate ProjectileTemplate = Weapon.ProjWeapTemplate.Projectile;
                    var SpriteSize = ProjectileTemplate.SpriteSize;


                    // determine where the bone we'll hold our weapon with is, default to left elbow
                    string ProjectileJointName = (Animator != null) ? Animator.GetProjectileWeaponJointName() : "L_Weapon_Joint";
                    ProjectileJointName = ProjectileJointName ?? "L_Weapon_Joint";
                    Matrix ProjectileJoint;
                    if (string.IsNullOrWhiteSpace(ProjectileJointName) || !GetBoneTransform(ProjectileJointName, out ProjectileJoint))
                    {
                        // if this joint is missing, and we have a regular human skeleton, attempt to compute the carry joint based on
                        // fixed length and the properties of the fighter.

                        if (GetBoneTransform("L_Elbow_01", out ProjectileJoint))
                        {
                            // The elbow fallback turns the joint half a turn and moves it 0.15 of
                            // the height along the joint's rotated X axis.
                            ProjectileJoint = Matrix.CreateRotationZ(MathHelper.Pi) * Matrix.CreateTranslation(new Vector3(PhysicalSize.Y * 0.15f, 0, 0)) * ProjectileJoint;
                        }
                        else
                        {
                            // compute local state - the fighter's real orientation
                            var LocalCarryTransform = ComputeJumpRotatedTransform();

                            // apply the offset, vertical, and forward facing settings
                            FighterVisualProperties Visuals = CharacterDef.Asset.Visuals.Asset;
                            var CarryOffset = Visuals.ProjectileCarryOffset;
                            var BounceMagnitude = Visuals.ProjectileCarryBounceMagnitude;
                            var BounceSpeed = Visuals.ProjectileCarryBounceSpeed;

                            ProjectileJoint.Translation += CarryOffset.X * PhysicalSize.X * FacingDir * LocalCarryTransform.Right;

                            var OffsetBounce = 0f;
                            if (EGroundInteractionState.Running == GroundState)
                            {
                                var NormalizedLinearSpeed = MiscMath.Clamp(Math.Abs(CurrentLateralSpeed) / Controller.Settings.RunSpeed, 0f, 1f);
                                var BounceMagnitudeLerp = MiscMath.Lerp(0.1f, 1f, NormalizedLinearSpeed) * BounceMagnitude;
                                OffsetBounce = BounceMagnitudeLerp * (float)Math.Sin(World.CurrentTime * BounceSpeed);
                            }
                            
                            ProjectileJoint.Translation += (CarryOffset.Y + OffsetBounce) * PhysicalSize.Y * LocalCarryTransform.Up;


                            // assign forwards and upwards direction
                            ProjectileJoint.Right = LocalCarryTransform.Right * FacingDir;
                            ProjectileJoint.Up = LocalCarryTransform.Up;
                        }
                    }



                    // The Y size is flipped rather than X because the sprite's axis follows the
                    // joint's right vector, which is already mirrored.
                    SpriteSize.Y *= FacingDir;


                    Vector2 SpriteOrigin = Vector2.Transform(ProjectileTemplate.SpriteSize * new Vector2(-0.15f, 0.35f), ProjectileJoint);
                    var spriteRotation = new Vector2(ProjectileJoint.Right.X, ProjectileJoint.Right.Y);

                    Color Color = ProjectileTemplate.Color;
                    Scene.SpriteBatcher.DrawSprite(ProjectileTemplate.Material, ProjectileTemplate.Texture, GetRenderLayer() + 1, RenderCamera.ERenderPass.Simulation, SpriteOrigin, SpriteSize, spriteRotation, Color, new Vector4());
                }
            }
            #endregion





            #region aiming reticle for keyboard/mouse input in 2d motion mode
            PlayerFighterController PlayerController = Controller as PlayerFighterController;
            if (PlayerController != null)
            {
                bool bShowKeyboardReticle = PlayerController.bAllowKeyboardInput;
                // The reticle is drawn only when the mouse was used after the gamepad, the HUD is
                // on, and mouse aiming is enabled.
                if (bShowKeyboardReticle
                    && PlayerController.LastMouseAimTime > PlayerController.LastGamepadAimTime                   
                    && EngineGlobalSettings.GraphicsSettings.bShowHUD
                    && EYesNo.Yes == ((InversionInputConfig)EngineGlobalSettings.InputSettings).MouseAiming 
                    && World.TheGameType.HUDScene != null)
                {
                    const float ReticleSize = 0.065f;
                    var HalfExtent = new Vector2(0.5f * ReticleSize);
                    Scene scene = World.TheGameType.HUDScene;
                    SpriteBatcher2DControlProxy spriteBatcher = scene.SpriteBatcher;
                    Vector2 WorldMousePos = PlayerController.MouseHUDCursorPosition;
                    CameraControlProxy camera = scene.GetCameraControlProxy(0);
                    float aspectRatio = GraphicsHelpers.GetAspectRatio(camera);
                    // The cursor is clamped so the whole reticle stays inside the HUD's -1..1 by
                    // ±aspect area.
                    WorldMousePos = Vector2.Clamp(WorldMousePos, new Vector2(-1, -aspectRatio) + HalfExtent,
                                                  new Vector2(+1, +aspectRatio) - HalfExtent);

                    uint RenderMaterial = 0; // normal fill
                    uint ReticleSprite = spriteBatcher.RegisterTexture(AimingReticleTexture);
                    spriteBatcher.DrawSprite(RenderMaterial, ReticleSprite, GetRenderLayer() + 3, 
                                        WorldMousePos, new Vector2(ReticleSize), new Vector2(1, 0), Color.White);
                        
                }
            }
            #endregion
        }



        /// <summary>
        /// update the visual transform matrix in concert with overriding entity's transform property
        /// </summary>
        protected override void OnSetTransform()
        {
            base.OnSetTransform();


            if (EGroundInteractionState.Airbourne == GroundState || !bHasHadInitialVisualTransform)
            {
                // make sure we have one frame of objective CollisionMesh to solve for barrel roll visual correctly transform
                UpdateVisualTransformMatrix(1 / 60f);
            }

            // The stored inverse is reused instead of inverting again. It is assumed to match the
            // transform just set by the base.
            SetDependentTransforms(Transform, CollisionMesh.InvTransformMatrix);
        }




        /// <summary>
        /// a convenience method which both updates the VisualTransform and propagates it to dependents including the Skeleton, RenderModel, and FlipbookSprite
        /// </summary>
        /// <param name="deltaTime"></param>
        public void UpdateVisualTransforms(float deltaTime)
        {
            UpdateVisualTransformMatrix(deltaTime);
            PropagateVisualTransforms();
        }


        /// <summary>
        /// update the visual transform matrix by comparing transform of model's 2D fields
        /// </summary>
        /// <param name="deltaTime"></param>
        private void UpdateVisualTransformMatrix(float deltaTime)
        {
            // With a zero or negative delta nothing is smoothed, and the initial-transform flag
            // stays unset, so the next call with time still performs the first update.
            if (deltaTime <= 0)
            {
                return;
            }
            bHasHadInitialVisualTransform = true;

            if (EGroundInteractionState.Airbourne == GroundState)
            {
                // While airborne the visual transform tracks the physical one exactly, with no
                // position or angle smoothing.
                VisualTransform = Transform;
                return;
            }

            // update the position of the visual transform (which may be cropped from the specified transform)
            if (CurrentRunningSurface != null && 0f != CurrentRunningSurface.RunPositionSmoothing)
            {
                var DesiredPosition = Transform.Translation - VisualTransform.Translation;
                var DesiredDistance = DesiredPosition.Length();
                var TargetDistance = CurrentRunningSurface.RunPositionSmoothing * PhysicalSize.Y;
                // set delta via a fractional distance which is calculated in terms of the actual distance and how far we want it to be at the target distance
                var FractionalDistance = MiscMath.Clamp(DesiredDistance / TargetDistance, 0.05f, 1f);
                VisualTransform.Translation = Vector3.Lerp(VisualTransform.Translation, Transform.Translation, FractionalDistance);
            }
            else
            {
                VisualTransform.Translation = Transform.Translation;
            }


            // interpolate the visual transform's orientation to the new physical orientation
            var OrientationDot = Vector3.Dot(VisualTransform.Right, Transform.Right);
            // A dot product above 0.9985 is within about 3 degrees, so the visual orientation
            // snaps to the physical one rather than creeping toward it forever. Below -0.1 the two
            // are more than about 96 degrees apart, and lerping the right vector could pass near
            // zero length before the normalize, so it snaps there too.
            if (OrientationDot > 0.9985f)
            {
                VisualTransform.Right = Transform.Right;
                VisualTransform.Up = Transform.Up;
                VisualTransform.Backward = Transform.Backward;
            }
            else if (OrientationDot < -0.1f)
            {
                VisualTransform = Transform;
            }
            else
            {
                float HalfLifeSeconds = 0.025f;
                if (!IsMeleeing() && CurrentRunningSurface != null && 0 != CurrentRunningSurface.RunAngleSmoothing)
                {
                    HalfLifeSeconds *= CurrentRunningSurface.RunAngleSmoothing;
                }
                // Exponential smoothing by half-life: the step is the fraction of the remaining
                // angle closed this frame. With deltaTime 1/60 and a half-life of 0.025, the step
                // is 1 - 0.5^0.667, about 0.37. A larger RunAngleSmoothing lengthens the
                // half-life, so the turn is slower.
                var WaveFormStep = 1 - (float)Math.Pow(0.5, deltaTime / HalfLifeSeconds);
                Vector3 TargetRight = Vector3.Lerp(VisualTransform.Right, Transform.Right, WaveFormStep); // right vector used in comparison, since Up is a trivial extension in this 2D space

                // re-normal-ize TargetRight into Right
                TargetRight.Normalize();
                VisualTransform.Right = TargetRight;
                // Up is rebuilt as the right vector rotated 90 degrees in the XY plane, which
                // keeps the 2D basis orthonormal after the lerp. Backward is left as it was.
                VisualTransform.Up = new Vector3(-TargetRight.Y, TargetRight.X, 0);
            }
        } // end UpdateVisualTransfomMatrix()


    }



    
}
