namespace Inversion2D
{
    using System;
    using System.Linq;
    using System.Xml.Serialization;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    using GameWork;
    using GameWork.Collision;
    using GameWork.Performance;
    using Inversion2D.Physics;
    using Math = System.Math;

    public partial class Fighter : ScriptableObject
    {
        /// <summary>
        /// Runs one frame of movement in up to five sub-steps. Each sub-step moves by the active
        /// ground state until a collision or the end of deltaTime. Gravity is added to velocity
        /// once, after the loop, using the full deltaTime.
        /// </summary>
        public void ProcessPhysics(GameWorld world, float deltaTime)
        {
            PerformanceWarningTimer pwTimer = new PerformanceWarningTimer("Fighter.ProcessPhysics", 1.0f / 1000.0f);

            PerformanceWarningTimer pwLoopProcess = new PerformanceWarningTimer("Fighter.ProcessPhysics.CollisionLoop", 1.0f / 1000.0f);

            // swap the touching last frame and touching this frame data structures
            SwapTouchingArrays();

            // handle knockback
            if (KnockbackTimeRemaining > 0.0f)
            {
                Velocity2D += KnockbackVector * deltaTime;
                KnockbackTimeRemaining -= deltaTime;
            }

            // Solve movement by way of rapid advance.  Allow the movement code to enter the
            // ground and place the character back onto the reported collision normal without
            // any additional computation for collision

            // This function will determine the direction to accumulate velocity into, as well as
            // allowing for friction to scrub off from the collision normal Velocity

            int kMaxLoop = 5;

            PreCollisionVelocity = this.Velocity2D;
            bProcessedAirControlThisFrame = false;

            bool bMoved = false;

            float remainingTime = deltaTime;
            for(int loopIndex = 0; remainingTime > 0.0f && loopIndex < kMaxLoop; ++loopIndex)
            {
                var previousRemainingTime = remainingTime;

                // A result at or above -1/32768 means the mesh is touching or inside the plane hit
                // last. Backing out by 1/2048 along the normal stops the next sweep from starting
                // embedded.
                var collisionNormal = CollisionMesh.GetConvexPenetration(LastCollisionPlane);
                if (collisionNormal >= -(1.0f / 32768.0f))
                {
                    Location -= (1.0f / 2048.0f) * new Vector2(LastCollisionPlane.Normal.X, LastCollisionPlane.Normal.Y);
                    Logger.Assert(MiscMath.IsFinite(this.Location), "non-finite Fighter location", false);
                }

                if (FrozenTimeRemaining > 0.0f)
                {
                    Velocity = Vector3.Zero;
                }

                // store off the original ground state, in case a state change occurs between frames
                EGroundInteractionState origGroundState = this.GroundState;
                var nativeLocation = this.Location;

                // process physics per the active state
                switch(GroundState)
                {
                case EGroundInteractionState.Sliding:
                case EGroundInteractionState.Airbourne:
                    bMoved = ProcessPhysicsAirbourne(world, ref remainingTime);
                    break;
                case EGroundInteractionState.Running:
                    bMoved = ProcessPhysicsRunning(world, ref remainingTime);
                    break;
                }

                // The physics routines reduce remainingTime by what they consumed. A routine that
                // returns early after a gravity flip consumes nothing, so usedTime can be zero.
                float usedTime = previousRemainingTime - remainingTime;

                if (FrozenTimeRemaining > 0.0f)
                {
                    FrozenTimeRemaining = Math.Max(FrozenTimeRemaining - usedTime, 0.0f);
                }

                // The last pass is either the fifth one or the one that used up all the time. The
                // groundedness sweep below gets the whole previous remaining time on that pass, so
                // time the loop never simulated still counts.
                bool bLastLoop = kMaxLoop - 1 == loopIndex || remainingTime <= 0.0f;

                // Perform groundedness sweep
                if(((origGroundState != EGroundInteractionState.Running) && bMoved) || (EGroundInteractionState.Airbourne != origGroundState) && bLastLoop)
                {
                    DetermineGroundedness(world, bLastLoop ? previousRemainingTime : usedTime, bLastLoop);
                }
                else if(EGroundInteractionState.Airbourne == origGroundState)
                {
                    TimeSinceGrounded += usedTime;

                    // A fighter already marked airborne has SetAirbourne reapplied once it has
                    // been off the ground for more than 0.05 s. That call also clears slide
                    // stickiness and the running edge.
                    var maxAirborneMoveTime = 0.05f;
                    if (TimeSinceGrounded > maxAirborneMoveTime)
                    {
                        SetAirbourne();
                    }
                }

                // broadcast ground state eventing
                if(origGroundState != GroundState)
                {
                    if (Animator != null)
                    {
                        Animator.OnChangeGroundState(GroundState, origGroundState);
                    }

                    // Sliding only counts as a landing when arriving from the air. A change from
                    // running to sliding fires no grounded event.
                    switch(GroundState)
                    {
                    case EGroundInteractionState.Running:
                        OnGrounded(world);
                        break;
                    case EGroundInteractionState.Sliding:
                        if(EGroundInteractionState.Airbourne == origGroundState)
                        {
                            OnGrounded(world);
                        }
                        break;
                    case EGroundInteractionState.Airbourne:
                        OnAirbourne();
                        break;
                    }

                    AnalyticsSystem.RecordFighterEvent((int)AnalyticsEvents.EventType.AnalyticsGroundStateChange, this, "GroundState", (float)GroundState);
                }

                // update slide state
                if (origGroundState == EGroundInteractionState.Running && GroundState == EGroundInteractionState.Running)
                {
                    // Distance is only gathered while running stays unbroken across the pass. Any
                    // other transition sets it back to zero.
                    RunDistance += (this.Location - nativeLocation).Length();
                }
                else
                {
                    RunDistance = 0.0f;
                }

                if (EGroundInteractionState.Sliding == GroundState)
                {
                    TimeSliding += usedTime;
                }
                else
                {
                    bSlideSticking = false;
                    SlideStickiness = 0.0f;
                    TimeSliding = 0.0f;
                }

                // update running edge info
                if(EGroundInteractionState.Running == GroundState)
                {
                    this.TimeSinceNotRunning += usedTime;

                    // Select the ground plane as the plane we are colliding against.
                    if (GroundPlane.Block != null)
                    {
                        LayersToCollideAgainst = GroundPlane.Block.Layers;
                    }

                    // Detach, if you are not supposed to be attached
                    if (!IsAttachedTo(CurrentRunningSurface, false))
                    {
                        Detach();
                    }
                    else
                    {
                        // Determine if the fighter has moved since last attached. If the fighter
                        // has moved, we have to redetach and reattach to get the fighter to
                        // go along with the moved surface
                        var attachment = CurrentRunningSurface.GetAttachment(this);
                        var surfaceInverse = CurrentRunningSurface.GetInvTransform();
                        var objectsLocalTransform = Transform * surfaceInverse;

                        var objectsLocalPosition = objectsLocalTransform.Translation;
                        // 2 × 1.1920929e-07 is twice the float epsilon, used as a squared-distance
                        // tolerance. Drift in the fighter's position relative to the surface
                        // beyond this means the surface moved, so the fighter detaches here and is
                        // reattached below.
                        if (Vector3.DistanceSquared(objectsLocalPosition, attachment.Value.LocalTransform.Translation) > 2.0f * 1.1920929e-07f)
                        {
                            Detach();
                        }
                        else
                        {
                            var objTransRight = objectsLocalTransform.Right;
                            // A change in the local Right axis means the surface rotated under the
                            // fighter. This also forces a reattach.
                            if (Vector3.DistanceSquared(objTransRight, attachment.Value.LocalTransform.Right) > 2.0f * 1.1920929e-07f)
                            {
                                Detach();
                            }
                        }
                    }

                    // reorient
                    if (!IsAttachedTo(CurrentRunningSurface, false))
                    {
                        SynchOrientationToGravity(usedTime);
                        CurrentRunningSurface.AttachObject(this);
                    }

                    // if the running surface supports changing gravity, let it do so
                    if (CurrentRunningSurface.bGravityChangesWithInteractions)
                    {
                        CurrentRunningSurface.bActiveMovement = true;
                    }
                }
                else
                {
                    TimeSinceNotRunning = 0.0f;

                    // If we're not running, check and see if there is a running surface under our feet and reset the running plane to that if there is
                    if (GroundState != EGroundInteractionState.Airbourne)
                    { 
                        // no collisions at all, let do and accept any offered collisions
                        LayersToCollideAgainst = CollisionQueryFlags.AllLayers;
                    }
                    else
                    {
                        // Probe 1/64 of a unit against gravity, which is upward for the fighter.
                        // Layer filtering is only dropped to all layers when no block is hit
                        // there.
                        CollisionQueryFlags layersToCollideAgainst = CollisionQueryFlags.Arena | CollisionQueryFlags.AllLayers;
                        const float NudgeFactor = 64;
                        Vector3 distancetoAdd = new Vector3(GravityDirection * -(1.0f / NudgeFactor), 0);
                        var cmbInfo = new MeshCollisionQuery(CollisionMesh, distancetoAdd, 1.0f, layersToCollideAgainst, this);
                        CollisionResult collisionInfo = world.CollisionWorld.GetCollision(cmbInfo, true);

                        if (collisionInfo.ArenaResult.Block == null)
                        {
                            LayersToCollideAgainst = CollisionQueryFlags.AllLayers;
                        }
                        // The collision result must be cleaned up on every path once it has been
                        // read.
                        collisionInfo.Cleanup();
                    }
                }                
            }
            pwLoopProcess.Stop();

            // evaluate lateral movement
            LastDesiredLateralMovement = DesiredLateralMovement;
            // The desired lateral input is used up each frame. The controller has to set it again
            // before the next call.
            DesiredLateralMovement = 0.0f;

            // reset transient data
            JumpAcceleration = 0.0f;

            // Mark up velocity with gravity contribution
            // v = v + g * t
            this.Velocity2D = Velocity2D + GravityDirection * GravityScale * deltaTime;

            // set the transform for dependents / scriptableobject navigation to use
            SetDependentTransforms(GetTransform(), GetInvTransform());

            // Update collisual
            UpdateCollisual();
            
            // add entry to the location history
            AddLocationHistoryEntry();

            CheckWedgy(world, deltaTime);

            // If we're running on an object, wake that object up as we are using it, and thus we want it to keep waking up as long as we are running on it.
            if (IsAttachedToAny())
            {
                // Refreshing the attachment keeps the object the fighter stands on awake as long
                // as the attachment lasts.
                this.AttachedTo.RefreshAttachment(this);
            }

            pwTimer.Stop();
        }

        /// <summary>
        /// Moves the fighter through the air for the remaining time. Returns true when the move hit
        /// something, and reduces remainingTime by the time actually moved.
        /// </summary>
        public bool ProcessPhysicsAirbourne(GameWorld world, ref float remainingTime)
        {
            PerformanceWarningTimer pwTimer = new PerformanceWarningTimer("Fighter.ProcessPhysicsAirbourne", 1.0f / 1000.0f);
            // within this scope, we want this object to be bounced by gravity but not by friction

            // evaluate player movement. friction isn't considered involved in this particular calculation
            var processTime = remainingTime;
            // Air control runs only once per frame, even though this method can run on several
            // sub-steps.
            if (!bProcessedAirControlThisFrame)
            {
                EvaluateAirControl(processTime);
            }

            // perform flip commit
            if (bInvertRequest && Controller.Settings.bAirInvertAllowed && HasInversionCapability())
            {
                // The flip is held back while an old recording plays back. It stays requested
                // until that ends.
                if (!PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.102f))
                {
                    InvertGravity(world.CollisionWorld);
                    bInvertRequest = false;
                    pwTimer.Stop();
                    // Returns without moving or consuming time. The caller's loop uses another
                    // pass, and bMoved is false for that pass.
                    return false;
                }
            }

            // Apply Gravity
            // v = v + g * t

            // estimate the portion of remaining time that will be spent airborne
            float maxAirborneJumpTime = System.Math.Max(System.Math.Min(remainingTime, (this.JumpMaxAccelerationTime - this.TimeSinceGrounded)), 0.0f);

            // make fighter subject to gravity with jump factor adjustment
            // The subtracted time is added back in on future airborne frames
            // gravity can never fully negate the jump to slow the player.
            const float sidestickLoss = 1.0f;
            // While the jump acceleration is active, it cancels part of the gravity scale.
            // sidestickLoss at 1 cancels it fully.
            var everythinElseGravity = GravityScale - JumpAcceleration * sidestickLoss;

            var preGravitySpeed = Velocity2D;
            Vector2 fallingSpeed = preGravitySpeed + GravityDirection * everythinElseGravity * maxAirborneJumpTime;

            // Displacement is split into two parts. The jump-window part uses the average of the
            // start and end velocity. The remaining time uses the velocity at the end of the
            // window plus ½·g·t².
            var airborneDistance = maxAirborneJumpTime * 0.5f * (Velocity2D + fallingSpeed);
            float remainingGravityTime = remainingTime - maxAirborneJumpTime;

            airborneDistance += fallingSpeed * remainingGravityTime;
            airborneDistance += GravityDirection * (0.5f * GravityScale * remainingGravityTime * remainingGravityTime);

            // apply movement + collision
            MoveCollisionData moveCollisionData;
            var bMoved = MoveWithCollision(world, airborneDistance, remainingTime, this, out moveCollisionData);

            // decide if the current collision constitutes a ground plane, or is in fact more akin to a 'wall'
            if (bMoved)
            {
                // Apply Collision Response - including appropriate friction response
                Vector3 origCollisionContactNormal = moveCollisionData.CollisionNormal;
                var collisionNormal = new Vector2(origCollisionContactNormal.X, origCollisionContactNormal.Y);
                var pushInto = Collide(ref moveCollisionData, ref collisionNormal);

                // Friction here uses a fixed 1/30 s contact duration, independent of the sub-step
                // time.
                float hackTime = 1.0f / 30.0f;
                // Friction applies while sliding, or when the contact normal has more than a 1/64
                // component along gravity. A nearly vertical wall while airborne therefore gets no
                // friction.
                if (Fighter.EGroundInteractionState.Sliding == GroundState ||
                    Math.Abs(Vector2.Dot(collisionNormal, GravityDirection)) > (1.0f / 64.0f))
                {
                    ApplyFriction(pushInto, hackTime, -collisionNormal);
                }

                this.LastCollisionPlane = new Plane(moveCollisionData.CollisionNormal, -Vector3.Dot(moveCollisionData.ContactPoint, moveCollisionData.CollisionNormal));
                this.bInverting = false;
            }
            else
            {
                // An airborne pass with no hit clears the stored plane. The penetration check at
                // the top of the next pass then compares against the default plane.
                this.LastCollisionPlane = default(Plane);
            }

            //-----------------------------------------------------//
            // DETERMINE WHETHER OR NOT TO APPLY JUMP IMPULSE
            // Only apply jump force if you are not going into the ground, or you are jumping off of a ceiling
            if ((!bMoved) ||
                (Vector3.Dot(moveCollisionData.CollisionNormal, new Vector3(GravityDirection, 0.0f)) > -(1.0f / 2048.0f)))
            {
                if (bMoved)
                {
                    // On a hit, the jump impulse is limited to the time actually moved before the
                    // contact.
                    maxAirborneJumpTime = System.Math.Min(maxAirborneJumpTime, moveCollisionData.MoveTime);
                }
                this.Velocity2D += this.JumpDirection * (this.JumpAcceleration * maxAirborneJumpTime);
            }

            remainingTime = remainingTime - moveCollisionData.MoveTime;

            // update rotation
            if (this.FlipRotation > 0.0f)
            {
                if (this.FlipRotation >= 1.0f)
                {
                    this.FlipRotation = 0.0f;
                }
                // Estimated time until upward speed along gravity reaches zero, assuming constant
                // gravity. The flip finishes at that apex, provided it lies within one second.
                float remainingRotationTime = -Vector2.Dot(this.Velocity2D, this.GravityDirection) / this.GravityScale;
                if (remainingRotationTime > 0.0f && remainingRotationTime <= 1.0f)
                {
                    // Rate needed to carry FlipRotation from its current value to 1 by the apex.
                    // For example, at 0.4 with 0.3 s left, the rate is 2 per second.
                    float requiredSpeedForCompletion = (1.0f - this.FlipRotation) / remainingRotationTime;
                    this.FlipRotation += requiredSpeedForCompletion * moveCollisionData.MoveTime;
                }
                else
                {
                    this.FlipRotation = 0.0f;
                }
            }

            pwTimer.Stop();

            return bMoved;
        }

        /// <summary>
        /// Applies air steering toward the desired lateral input. It is skipped while sliding or
        /// when input is disabled. The flag is set either way, so it still counts as processed for
        /// this frame.
        /// </summary>
        private void EvaluateAirControl(float deltaTime)
        {
            // update lateral velocity
            if (Fighter.EGroundInteractionState.Sliding != GroundState && !this.Controller.IsInputDisabled())
            {
                const float kNegligableMovementEpsilon = 0.15f;

                float airControlAccel = (Math.Abs(this.DesiredLateralMovement) > kNegligableMovementEpsilon) ? Controller.Settings.AirAccel : Controller.Settings.AirDecel;
                if (bSlideJumping && !bClimbJumping)
                {
                    float outLateral, outMax;
                    ComputeSlideJumpAirControlParameters(out airControlAccel, out outLateral, out outMax);
                    // During a slide jump that is not a climb jump, the desired input is clamped
                    // to [outLateral, outMax].
                    DesiredLateralMovement = System.Math.Min(System.Math.Max(this.DesiredLateralMovement, outLateral), outMax);
                }

                UpdateLateralVelocity(deltaTime, Controller.Settings.AirControlSpeed, airControlAccel, Controller.Settings.MaxAirSpeed);
            }
            bProcessedAirControlThisFrame = true;
        }

        /// <summary>
        /// Moves the fighter along the current running edge with no gravity. Each step is capped at
        /// the time needed to reach the next corner, so the edge can be changed there.
        /// </summary>
        public bool ProcessPhysicsRunning(GameWorld world, ref float remainingTime)
        {
            PerformanceWarningTimer pwTimer = new PerformanceWarningTimer("Fighter.ProcessPhysicsRunning", 1.0f / 1000.0f);
            // Within this scope, we want no gravity applied to this object
            // new local velocity = velocity with an X component = the velocity along X.
            // new velocity = velocity_Local.X * transform.Right.
            float origRemainingTime = remainingTime;

            // Magnetize online, to online
            // Perform overall acceleration - we want our current velocity between 0 and the maximum allowed velocity. 
            // What that maximum velocity is, is what is bound next, after the acceleration on a new frame is computed.
            Vector2 CurrentVelocity = ComputeRunningEdgeDir();
            // Velocity is projected onto the unit edge direction. Any part off the edge is dropped
            // before moving.
            Velocity2D = CurrentVelocity * Vector2.Dot(Velocity2D, CurrentVelocity);

            // perform flip commit
            if (bInvertRequest && HasInversionCapability())
            {
                if (!PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.102f))
                {
                    InvertGravity(world.CollisionWorld);
                    bInvertRequest = false;
                    pwTimer.Stop();
                    return false;
                }
            }

            // Potentially apply speed adjustments when running near edges
            ComputeSlowdownFactors();

            // do collision
            float totalMoveTime = remainingTime;
            float cornerRemoveIfTime = 0.0f;

            // if the movement will bring us past the current edge, do movement pivot logic.

            // determine...
            // 1. the vector from the character to the final running edge xyz
            // 2. how close to doing that... this amounts to a timestep t representing the time taken to arrive at the edge
            // 3. how much time exists remaining after you would arrive - this the time_remaining_after_corner value
            // 4. ... The total expended time T = t + time_remaining_after_corner
            // 5. the corner DP = DP(Sliding right direction, Vector to the final running edge)
            // 6. The X,Y vector representing the final xyz - the vector that is to be added when the running normal is determined.
            // 7. The initial X,Y value representing the initial normal. the vector that is being removed when the running normal is determined.
            var cornerVector = ComputerCornerVector();
            float length = cornerVector.Length();
            // At zero lateral speed the corner time falls back to 1 s. With a zero step this would
            // otherwise divide by zero.
            var cornerTime = CurrentLateralSpeed != 0.0f ? length / Math.Abs(CurrentLateralSpeed) : 1.0f;

            // perform move - use an epsilon to prevent floating point errors
            float moveTime = Math.Min(remainingTime, cornerTime * 1.01f);
            ScriptableObject collideWithObject = this;
            // When running on a collision block, that block is passed as the object to collide
            // with instead of the fighter itself.
            if (GroundPlane.Object is Arena.CollisionBlock)
            {
                collideWithObject = GroundPlane.Object as Arena.CollisionBlock;
            }
            MoveCollisionData moveCollisionData;
            var bMoved = MoveWithCollision(world, this.Velocity2D * moveTime, moveTime, collideWithObject, out moveCollisionData);

            // could be ignoring everything
            if (bMoved)
            {
                // Apply Collision Response - including appropriate friction response
                Vector3 origCollisionContactNormal = moveCollisionData.CollisionNormal;
                var collisionNormal = new Vector2(origCollisionContactNormal.X, origCollisionContactNormal.Y);
                float pushInto = Collide(ref moveCollisionData, ref collisionNormal);

                const float frictionTimespan = 1.0f / 10.0f;            // 10fps is the approx landing frame
                ApplyFriction(pushInto, frictionTimespan, -collisionNormal);
            }
            else if(default(Plane) == this.LastCollisionPlane)
            {
                //if we never moved and are still running and didn't have anything to run on, figure out something to run on. (only the best times)
                LastCollisionPlane = ComputeRunningPlane();
            }

            // remaining time to process the lateral movement
            remainingTime = remainingTime - moveCollisionData.MoveTime;

            // update running edge to check for toppage
            if (GroundState == EGroundInteractionState.Running)
            {
                // Update running edge info to see if you need to get saucy with the running arena. That being said, only do
                // this if you are still considered to be running. otherwise the peel off might lead you back to sliding
                FollowEdges(world);
                
                // evaluate remaining travel. this should be done even if you did not go anwyhere, so that your current velocity is expressed as some factor of your new actual right / running direction
                var ccTime = totalMoveTime - cornerRemoveIfTime;
                var targetLateralSpeed = Controller.Settings.RunSpeed * RunSpeedModifier;
                var kNegligableMovementEpsilon = .15f;
                var accel = Math.Abs(this.DesiredLateralMovement) > kNegligableMovementEpsilon ? Controller.Settings.RunAccel * RunAccelModifier : Controller.Settings.RunDecel;
                UpdateLateralVelocity(ccTime, targetLateralSpeed, accel, targetLateralSpeed);
            }

            // Zero out small velocity changes. Small being an estimate of how much we jitter from running from point to point 
            float dp = Vector2.Dot(this.Velocity2D, this.Right);
            // Speeds along Right below 0.01 are dropped, which stops jitter while standing still.
            if (Math.Abs(dp) < 0.01f)
            {
                this.Velocity2D -= dp * Right;
            }

            pwTimer.Stop();

            return bMoved;
        }

        public bool HasInversionCapability()
        {
            return Controller.Settings.bInvertAllowed && bCanReorient;
        }

        #region EdgePositionManagement

        // During Running, Compute where along the edge the Fighter is. It is expressed as a value from 0 to 1, representing how close it is
        // along from its position at the start of the current running edge to its position at the end of the current edge
        private float ComputeEdgePosition()
        {
            Vector2 edgeDir = ComputeRunningEdgeDir();
            Vector3 corner0, corner1;
            // The out arguments are swapped on purpose. corner0 here receives the point at the
            // running edge index, and corner1 receives the next point.
            GetRunningEdgeCorners(out corner1, out corner0);

            return ComputeEdgePosition(Position, edgeDir, corner0, corner1);
        }

        /// <summary>
        /// Returns the parameter t of the position projected onto edgeDir, where corner0 is 0 and
        /// corner1 is 1. For example, d0=2, d1=6 and a projection of 3 give 0.25. The result is not
        /// clamped. It divides by zero when the corners project to the same point.
        /// </summary>
        public static float ComputeEdgePosition(Vector2 position, Vector2 edgeDir, Vector3 corner0, Vector3 corner1)
        {
            float d0 = Vector2.Dot(edgeDir, new Vector2(corner0.X, corner0.Y));
            float d1 = Vector2.Dot(edgeDir, new Vector2(corner1.X, corner1.Y));
            float deltaDist = (d1 - d0);
            float rawDist = Vector2.Dot(position, edgeDir);
            float parameterDist = (rawDist - d0) / deltaDist;
            return parameterDist;
        }

        /// <summary>
        /// Moves the fighter along the surface normal so it sits exactly offset units from the line
        /// through the running edge's first corner.
        /// </summary>
        private void PopToSurface( float offset)
        {
           
            var originCorner = Vector3.Transform(CurrentRunningSurface.CollisionMesh.Points[CurrentRunningEdge], CurrentRunningSurface.CollisionMesh.TransformMatrix);
            var pos0 = new Vector2(originCorner.X, originCorner.Y);
            Vector2 norm = GetSurfaceNormal();
            var d0 = Vector2.Dot(pos0, norm);
            var d1 = Vector2.Dot(Position, norm);
            var distance = d0 - d1;
            var deltaDist = distance + offset;

            this.Position += deltaDist * norm;
        }
        #endregion

        private Vector2 ComputerCornerVector()
        {
            // Moving in the positive direction targets the point at the edge index. Otherwise it
            // targets the next point, wrapping around the mesh.
            int cornerIndex = CurrentLateralSpeed >= 0f ? CurrentRunningEdge : CurrentRunningEdge + 1;
            cornerIndex = cornerIndex % CurrentRunningSurface.CollisionMesh.Points.Length;
            var origCorner = CurrentRunningSurface.CollisionMesh.Points[cornerIndex];
            var cornerPoint = Vector3.Transform(origCorner, CurrentRunningSurface.CollisionMesh.TransformMatrix);
            Vector2 cornerPoint2 = new Vector2(cornerPoint.X, cornerPoint.Y);
            Vector2 cornerVector = cornerPoint2 - Location;
            return cornerVector;
        }

        /// <summary>
        /// corner0 is the point after the running edge index, wrapping to 0 past the end. corner1
        /// is the point at that index.
        /// </summary>
        private void GetRunningEdgeCorners(out Vector3 corner0, out Vector3 corner1)
        {
            int numPoints = CurrentRunningSurface.CollisionMesh.Points.Length;
            int corner0Index = (CurrentRunningEdge + 1) % numPoints;
            int corner1Index = CurrentRunningEdge % numPoints;

            corner0 = Vector3.Transform(CurrentRunningSurface.CollisionMesh.Points[corner0Index], CurrentRunningSurface.CollisionMesh.TransformMatrix);
            corner1 = Vector3.Transform(CurrentRunningSurface.CollisionMesh.Points[corner1Index], CurrentRunningSurface.CollisionMesh.TransformMatrix);
        }

        private Vector2 ComputeRunningEdge()
        {
            Vector3 corner0, corner1;
            GetRunningEdgeCorners(out corner0, out corner1);
            Vector3 diff = corner1 - corner0;

            Vector2 edgeDir = new Vector2(diff.X, diff.Y);
            return edgeDir;
        }

        private Vector2 ComputeRunningEdgeDir()
        {
            Vector2 edgeDir = ComputeRunningEdge();
            edgeDir.Normalize();
            return edgeDir;
        }

        private Plane ComputeRunningPlane()
        {
            // determine the running edge directid at the given step
            Vector3 corner0, corner1;
            GetRunningEdgeCorners(out corner0, out corner1);
            Vector3 diff = corner1 - corner0;

            // compute the running plane.  Note that this is currently sensitive
            // to concavity and doesn't have a good success rate when managing
            // crossovers
            Vector3 normal = new Vector3(diff.Y, -diff.X, 0);
            normal.Normalize();
            Plane RunningPlane = new Plane(normal, -Vector3.Dot(normal, corner1));
            return RunningPlane;
        }

        public void OnGrounded(GameWorld world)
        {
            // reset the airborne time clock
            this.TimeSinceGrounded = 0.0f;

            // reset slide jump state
            bSlideJumping = false;
            bClimbJumping = false;
            SlideJumpOrigin = default(Vector2);

            if (EGroundInteractionState.Running == GroundState)
            {
                // Snaps onto the new ground by moving half a unit along gravity, at unit speed
                // over 0.5 s.
                Velocity2D = GravityDirection;
                MoveCollisionData moveCollisionData;
                const float snapVelMultiplier = 0.5f;
                bool bCollisionOccurred = MoveWithCollision(world, Velocity2D * snapVelMultiplier, snapVelMultiplier, this, out moveCollisionData);
                SameSideSlideJumpCount = 0;
            }

            CollisionMesh = GroundedCollisionMesh;
            FlipRotation = 0.0f;

            Controller.GoToState("StandingState");
            Controller.PlaySound("land");
        }

        public void SetAirbourne()
        {
            if (EGroundInteractionState.Airbourne != GroundState && Animator != null)
            {
                Animator.OnChangeGroundState(EGroundInteractionState.Airbourne, GroundState);
            }
            GroundState = EGroundInteractionState.Airbourne;

            // Reset any slide states
            bSlideSticking = false;
            SlideStickiness = 0.0f;

            // Unattach if no longer on a plane
            SetRunningEdge(null, -1, World);
        }

        private void OnAirbourne()
        {
            Controller.GoToState("AirbourneState");
        }

        /// <summary>
        /// A surface counts as ground or runnable by the dot product of its normal with gravity. In
        /// the air, surfaces whose normal opposes the pre-collision velocity by more than 1/64 are
        /// also rejected.
        /// </summary>
        private void GetGroundParameters(ref Vector2 norm, out bool bGroundSlope, out bool bRunnableSlope)
        {
            float dp = Vector2.Dot(norm, GravityDirection);

            var bDirectionCheck = this.GroundState != EGroundInteractionState.Airbourne || Vector2.Dot(norm, this.PreCollisionVelocity) > -(1.0f / 64.0f);

            bGroundSlope = dp >= Controller.GroundedDPThreshold && bDirectionCheck;

            float THRESHOLD = GetHillClimbThreshold();
            bRunnableSlope = dp >= THRESHOLD && bDirectionCheck;
        }

        private void ComputeSlowdownFactors()
        {
            // Both modifiers stay at 1 when edge slowdown is off, or when curvature slowdown is
            // also off, or when it is on but the fighter has not yet run for any time this step.
            if (!Controller.Settings.bReduceAccelerationNearEdges && (!Controller.Settings.bReduceLandingSpeedBasedOnCurvature || TimeSinceNotRunning == 0.0f))
            {
                RunSpeedModifier = 1.0f;
                RunAccelModifier = 1.0f;
                return;
            }

            float curvature;
            bool bEdgeDetected;

            // Moving right, or not moving, walks the edges backwards. Moving left walks them
            // forwards.
            int forwardDirection = (DesiredLateralMovement >= 0.0f) ? -1 : 1;
            GetSurfaceCurvature(PhysicalSize.Y, forwardDirection, out curvature, out bEdgeDetected);

            if (Controller.Settings.bReduceLandingSpeedBasedOnCurvature)
            {
                curvature = Math.Min(curvature, 90.0f);

                // Right after the fighter lands, reduce speed as a factor of curvature
                float portion = MiscMath.Clamp((Controller.Settings.LandingSlowdownDuration - TimeSinceNotRunning) / Controller.Settings.LandingSlowdownDuration, 0.0f, 1.0f);
                float slowdown = Controller.Settings.LandingCurvatureSlowdownFactor * portion;
                float factor = 1.0f - slowdown * curvature;

                RunSpeedModifier = MiscMath.Clamp(factor, 0.0f, 1.0f);
            }

            // reduce acceleration near edges
            if (bEdgeDetected)
            {
                // scale when close to an edge
                RunAccelModifier = Controller.Settings.EdgeAccelerationSlowdownFactor;
                return;
            }

            // do not scale
            RunAccelModifier = 1.0f;
        }

        public float GetHillClimbThreshold()
        {
            float THRESHOLD = World.TheArena.Properties.HillclimbDPThreshold;
            // Zero in the arena properties means no override, so the controller's threshold is
            // used.
            if(THRESHOLD == 0.0f)
            {
                THRESHOLD = Controller.HillclimbDPThreshold;
            }
            return THRESHOLD;
        }

        /// <summary>
        /// Walks neighbouring edges for up to measuringDistance, or at most once around the mesh.
        /// It adds up the angle between consecutive edge normals, in degrees. It stops with
        /// bEdgeDetected set when a step is steeper than the hill-climb threshold.
        /// </summary>
        private void GetSurfaceCurvature(float measuringDistance, int direction, out float curvature, out bool bEdgeDetected)
        {
            bEdgeDetected = false;

            float dist = 0.0f;
            float angleTraversed = 0.0f;
            int edgesTraversed = 0;

            // derive the axis to use as a normalized direction vector
            int xAxisStart = Math.Max(0, direction);

            // project current location into the running object's local space
            Vector3 origLoc = Vector3.Transform(new Vector3(Location, 0f), CurrentRunningSurface.CollisionMesh.InvTransformMatrix);

            // determine the surface transformation math
            Matrix collisionTransform = CurrentRunningSurface.CollisionMesh.TransformMatrix;

            var surfNormal = GetSurfacePlane(CurrentRunningSurface, CurrentRunningEdge).Normal;

            var edgeCosAngleThresh = GetHillClimbThreshold();

            // perform a travel and sweep along the collision - traveling in the direction of travel but only keeping a running tab of their angles
            Vector3[] points = CurrentRunningSurface.CollisionMesh.Points;
            int pointsLength = points.Length;
            while (dist < measuringDistance && edgesTraversed < pointsLength)
            {
                // determine the index of the point that is being compared to
                int originIndex = (CurrentRunningEdge + (edgesTraversed * direction) + pointsLength) % pointsLength;
                // Walking forwards, the far point of each edge is the next index. Walking
                // backwards, it is the edge's own index.
                int axisIndex = (originIndex + xAxisStart + pointsLength) % pointsLength;

                // determine the point in local space
                var point = points[axisIndex];

                // compute the distance
                Vector3 vecOffset3 = Vector3.TransformNormal(point - origLoc, collisionTransform);
                var distance = vecOffset3.Length();

                // compute the dp comparison
                var cmpSurfNormal = GetSurfacePlane(CurrentRunningSurface, originIndex).Normal;
                // The clamp to [0,1] keeps Acos defined, and treats turns past 90° as exactly 90°.
                double cmpAngle = MiscMath.Clamp(Vector3.Dot(surfNormal, cmpSurfNormal), 0.0f, 1.0f);

                // do a quick early return for LipJumps where steep edges are contiguous to cut down on iteration count
                if (cmpAngle < edgeCosAngleThresh)
                {
                    bEdgeDetected = true;
                    break;
                }

                double cmpAnglerad = Math.Acos(cmpAngle);
                angleTraversed += (float)Math.Abs(cmpAnglerad);

                // update our loop vars
                origLoc = point;
                surfNormal = cmpSurfNormal;
                dist += distance;
                edgesTraversed++;
            }

            // give back the results
            curvature = (float)(angleTraversed * 180.0 / Math.PI);
        }

        /// <summary>
        /// Scales velocity by a friction factor. Pushing into the normal, plus gravity pressing
        /// into it, increases the effect. SlideStickiness blends the drag from normal friction
        /// toward slide-stick friction.
        /// </summary>
        private void ApplyFriction(float pushInto, float contactDuration, Vector2 normal)
        {
            // apply gravity to the normal push
            float gravityDistIntoNormal = -Vector2.Dot(GravityDirection * GravityScale, normal);
            if (gravityDistIntoNormal > 0)
            {
                pushInto += gravityDistIntoNormal;
            }

            float drag = MiscMath.Lerp(Controller.Settings.Friction, Controller.Settings.SlideStickFriction, SlideStickiness);

            float coef = PhysicsHelpers.GetFrictionCoefficent(pushInto, 1.0f / drag, contactDuration);
            this.Velocity2D *= coef;
        }

        private float Collide(ref MoveCollisionData moveCollisionData, ref Vector2 norm)
        {
            // Apply an additional slight nudge to free the fighter
            if (moveCollisionData.Penetration > -(1.0f / 32768.0f))
            {
                // Pushes out along -norm by the penetration depth plus 0.005 of clearance.
                float ActualPenetration = Math.Abs(moveCollisionData.Penetration);

                Vector2 movementVec = norm * (-ActualPenetration - 0.005f);
                this.Move(movementVec);
            }

            float outVelocity = Vector2.Dot(this.Velocity2D, norm);
            // Only velocity moving into the surface along norm is removed. Velocity separating
            // from it is kept. The amount removed is returned as the push into the surface, used
            // for friction.
            outVelocity = Math.Max(outVelocity, 0.0f);

            this.PreCollisionVelocity = this.Velocity2D;
            Vector2 changeInVelocity = -norm * outVelocity;
            Velocity2D += changeInVelocity;

            Logger.Assert(!float.IsNaN(Velocity2D.X) && !float.IsNaN(Velocity2D.Y), "Fighter has NaN velocity after collision", false);
            Logger.Assert(Velocity2D.Length() < MaxValidVelocity, "Fighter has velocity that is too large", false);
            return outVelocity;
        }
        
        #region ExplicitMovement
        /// <summary>
        /// Supports world-space translation in X and Y only. Rotation, local motion and Z motion
        /// are asserted against. With null passed as the object to collide with, the returned
        /// collision data is ignored.
        /// </summary>
        public override void Move(GameWorld world, CollisionQueryFlags flags, Matrix motion, bool bLocalMotion)
        {
            Logger.Assert(!bLocalMotion, "Fighter.Move() does not support local motion", false);
            Logger.Assert(motion.Right == new Vector3(1.0f, 0.0f, 0.0f) && motion.Up == new Vector3(0.0f, 1.0f, 0.0f) && motion.Backward == new Vector3(0.0f, 0.0f, 1.0f), "Tried to rotate fighter with Move() function, which is not implemented", false);
            Logger.Assert(motion.Translation.Z == 0.0f, "Tried to translate fighter along Z axis using Move() function. This is not supported", false);
            
            // Use the Fighter's regular collision move behavior. Probably does not produce the results you want, in all likelihood, if used on a Fighter
            MoveCollisionData dummiesMoveCollisionData = default(MoveCollisionData); // whatever MoveWithCollision returns doesn't matter for this context
            MoveWithCollision(world, new Vector2(motion.Translation.X, motion.Translation.Y), 1.0f, null, out dummiesMoveCollisionData);

            MoveAttachedObjects(world);
        }
        #endregion
    }
}
