/*
 * Handles a fighter's gravity inversion and its ranged, grenade and melee attacks.
 * FindInversionTarget casts three parallel probes against the current gravity.
 * GetInversionDistance only reports the scaled hit distance, while InvertGravity acts on it: it
 * flips gravity, facing and handedness together and moves the fighter toward the far surface. A
 * melee attack is set up by BeginMeleeAttack; UpdateMeleeAttack_Phase1 advances
 * MeleeAttackProgress and ends the attack, and UpdateMeleeAttack_Phase2 places the weapon and runs
 * DoMeleeCollision. A blade clash there calls NullifyMeleeAttack. These methods share fighter
 * fields such as bMeleeing, MeleeAttackProgress, bMeleeAttackBlocked, MeleeAttackHandedness and
 * OverlapCheckBuffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameWork;
using Inversion2D.Physics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameWork.Input;

namespace Inversion2D
{
    /// <summary>
    /// A playable character in the game world
    /// </summary>
    public partial class Fighter : ScriptableObject
    {
        /// <summary>
        /// Runs the inversion probe without acting on it. It returns how far an inversion would
        /// carry the fighter, or 0 when the controller settings forbid inversion or the nearest hit
        /// falls outside [min, max]. The surface found is discarded, and nothing is flipped or
        /// moved.
        /// </summary>
        public float GetInversionDistance(CollisionSet world)
        {
            if (!Controller.Settings.bInvertAllowed)
            {
                return 0.0f;
            }

            float minInvertDist = GetMinInversionDistance();
            float maxInvertDist = GetMaxInversionDistance();
            Plane newGravity;
            float jumpDistance = FindInversionTarget(world, minInvertDist,
                                                           maxInvertDist,
                                                           out newGravity);
            // FindInversionTarget's result is taken as a fraction of the probe length, which is
            // maxInvertDist, so this turns it into a world distance. Example: a hit at 0.4 with a
            // max of 10 gives 4. With no hit the value stays float.MaxValue, the product exceeds
            // any positive max, and 0 is returned.
            jumpDistance *= maxInvertDist;
            if ((jumpDistance >= minInvertDist) && (jumpDistance <= maxInvertDist))
            {
                return jumpDistance;
            } else
            {
                return 0.0f;
            }

        }

        /// <summary>
        /// Attempts a gravity flip toward the surface the probes find. On success the whole
        /// left/right frame flips and the fighter is pushed toward that surface; on failure it gets
        /// a small push instead. Both outcomes end airborne.
        /// </summary>
        public void InvertGravity(CollisionSet world)
        {
            float minInvertDist = GetMinInversionDistance();
            float maxInvertDist = GetMaxInversionDistance();
            
            // figure out how far we should jump.
            Plane jumpToSurface;
            float jumpDistance = FindInversionTarget(world, minInvertDist,
                                                           maxInvertDist,
                                                           out jumpToSurface);
            // Same scaling as in GetInversionDistance: 0.4 of a 10-unit probe is 4 units. With no
            // hit the value is huge and fails the range test below.
            jumpDistance *= maxInvertDist;

            // check: did we find the target we wanted to jump to?
            bool canInvert = true;
            // The surface test runs only when targets are restricted or an old recording is
            // playing. Otherwise canInvert stays true even with no hit, and the Math.Min in the
            // move below caps the distance at RunningEdgeHeight.
            if ((Controller.Settings.bInversionTargetsRestricted) ||
                (PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.102f)))
            {
                canInvert = false;
                if ((jumpDistance >= minInvertDist) && (jumpDistance <= maxInvertDist))
                {
                    // This is the opposite of the current, not yet flipped gravity, which is the
                    // direction the probes travelled. The hit surface's normal must align with it
                    // by at least InversionDPThreshold.
                    Vector3 newGravity = new Vector3(-GravityDirection, 0.0f);
                    float jumpDP = Vector3.Dot(jumpToSurface.Normal, newGravity);
                    canInvert = (jumpDP >= Controller.InversionDPThreshold);
                }
            }

            if (canInvert)
            {
                // The invert motion event goes to the replay system before any fighter state is
                // changed.
                World.TheReplaySystem.WriteFighterMotionEvent(this,
                                                              ReplaySystem.EFighterMotionEvent.Invert,
                                                              0.0f);
                // Gravity and every sideways quantity are negated together. Because Right and
                // DesiredLateralMovement both flip, their product keeps the same world direction,
                // and the same holds for facing and handedness.
                GravityDirection = -GravityDirection;

                Right = -Right;
                MeleeAttackHandedness = -MeleeAttackHandedness;
                DesiredLateralMovement = -DesiredLateralMovement;
                FacingDir = -FacingDir;

                // A running surface whose gravity follows interactions takes on the new direction
                // and is marked as actively moving.
                if (CurrentRunningSurface != null
                    && CurrentRunningSurface.bGravityChangesWithInteractions)
                {
                    CurrentRunningSurface.GravityDirection = GravityDirection;
                    CurrentRunningSurface.bActiveMovement = true;
                }
                // GravityDirection now points the way the probes went, so this moves the fighter
                // toward the target by its height plus the smaller of RunningEdgeHeight and the
                // hit distance. Example: PhysicalSize.Y 2, RunningEdgeHeight 0.5 and jumpDistance
                // 6 move it 2.5 units.
                Move(GravityDirection*(PhysicalSize.Y + Math.Min(RunningEdgeHeight, jumpDistance)));

                if (Fighter.EGroundInteractionState.Airbourne == GroundState)
                {
                    // reverse the projected velocity along the up axis
                    float currDP = Vector2.Dot(GravityDirection, Velocity2D);
                    // currDP is the speed along the new gravity. It is removed, then added back
                    // clamped from below at -10. Motion toward the new ground is kept, and motion
                    // away from it is limited to 10. Example: currDP -25 comes back as -10, while
                    // 8 stays 8.
                    Velocity2D -= currDP*GravityDirection;
                    // moves us back toward a ground that we're likely close to
                    currDP = Math.Max(-10.0f, currDP);
                    Velocity2D += currDP*GravityDirection;
                } else
                {
                    // give enough velocity to blow through to the other
                    // side of the body, up to a fixed distance.
                    Velocity2D = GravityDirection*2.0f;
                }
                // Set only on a successful inversion; this method never clears it.
                this.bInverting = true;

                Controller.Notify("InvertBegin");

                Controller.PlaySound("invert");

                AnalyticsSystem.RecordFighterEvent(1,
                                this, "Invert", 0.0f, null);
            }
            else
            {
                // On a failed inversion gravity is left as it was. The fighter loses 5 units of
                // speed along GravityDirection, which pushes it away from its current ground.
                const float PENALTY = 5.0f;
                Velocity2D -= PENALTY * GravityDirection;
            }

            // Called on both paths, so every inversion attempt leaves the fighter airborne.
            SetAirbourne();
        }

        // Find the best target. Has an upper bound on the distance that
        // it will try to invert from.
        public float FindInversionTarget(CollisionSet world, float minInvertDist,
                                               float maxInvertDist,
                                               out Plane jumpToSurface)
        {
            // The probes run opposite the current gravity. minInvertDist plays no part in the
            // search; only callers compare against it.
            Vector3 gravity = new Vector3(-GravityDirection, 0.0f);
            Vector3 right = new Vector3(Right, 0.0f);
            Vector3 loc = new Vector3(Location, 0.0f);

            jumpToSurface = new Plane();

            int numTrials = 3;
            float closestDist = float.MaxValue;
            for (int tdx = 0; tdx < numTrials; ++tdx)
            {
                // Three probes are spread across the body: modder is 2 and mod is 1, so tdxNorm
                // takes the values -0.5, 0 and 0.5. The lateral offsets are therefore -0.2, 0 and
                // +0.2 of PhysicalSize.X, and each probe starts PhysicalSize.Y from Location along
                // the probe direction.
                float modder = (numTrials - 1);
                float mod = modder*0.5f;
                float tdxNorm = (((float)tdx) - mod)/modder;
                Vector3 lineStart = loc + right * (tdxNorm * PhysicalSize.X * 0.4f) + gravity * PhysicalSize.Y;

                // Each probe is maxInvertDist long, so the intersection value is read as a
                // fraction of that length.
                Vector3 lineEnd = lineStart + gravity*(1.0f * maxInvertDist);
                GameWork.Geometry.LineSegment seg = new GameWork.Geometry.LineSegment(lineStart, lineEnd);

                Plane surf;
                // Fighters are masked out of the query flags, so other fighters cannot be chosen
                // as an inversion target.
                float collisionVal = world.TheArena.GetIntersectionTime(world,
                                                                                  seg,
                                                                                  CollisionQueryFlags.Default
                                                                                  & ~CollisionQueryFlags.Fighters,
                                                                                  CollisionMesh.CollisionGroup,
                                                                                  out surf);

                // Zero or negative values count as misses. The smallest positive value across the
                // three probes wins, and its plane is kept.
                if ((collisionVal > 0.0f) && (collisionVal < closestDist))
                {
                    closestDist = collisionVal;
                    jumpToSurface = surf;
                }
            }
            // Returns float.MaxValue when no probe hit, and jumpToSurface then stays a default
            // Plane.
            return closestDist;
        }

        private Matrix GetModelTransform()
        {
            // Looks for a transform in order: the render model first, then the skeleton, and
            // finally the jump-rotated transform when neither exists.
            if (RenderModel != null)
            {
                return RenderModel.Transform;
            }
            else if (Skeleton != null)
            {
                return Skeleton.Transform;
            }
            else
            {
                return ComputeJumpRotatedTransform();
            }
        }

        /// <summary>
        /// Start shooting.
        /// </summary>   
        public void StartShooting(GameWorld world)
        {
            // A carried soccer ball takes priority over the equipped weapon. With neither one, the
            // call does nothing.
            bool bShootingBall = IsCarryingSoccerBall();
            if ((null == Inventory.EquippedShootingWeapon) && (!bShootingBall))
            {
                return;
            }
            // Only non-continuous weapons log StartShoot here. Continuous weapons are logged when
            // they stop, in FinishShooting and CancelShooting.
            if ((!bShootingBall) &&
                (!Inventory.EquippedShootingWeapon.bContinuouslyShooting))
            {
                AnalyticsSystem.RecordFighterEvent(1,
                    this, "StartShoot",
                    Inventory.EquippedShootingWeaponIndex,
                    null);
            }
            // Runs for both the ball and the weapon, before the shot leaves, so the shooting
            // animation faces the aim.
            SetFacingDirectionBasedOnRangedAttackDirection();
            if (bShootingBall)
            {
                Projectile theBall = GetCarriedSoccerBall();
                // The ball is released from its attachment and given a speed of 30 along the
                // shooting vector. A time bubble with fixed arguments is also added to the game
                // speed manager.
                theBall.Detach();
                Vector2 shootDir = GetShootingVector();
                float shootSpeed = 30.0f;
                theBall.SetVelocity(new Vector3(shootDir * shootSpeed, 0.0f));
                world.GameSpeedMgr.AddTimeBubble(0.2f, 0.4f, float.MaxValue,
                                                       float.MaxValue,
                                                       new Vector3());
            }
            else
            {
                Inventory.EquippedShootingWeapon.BeginShooting(this, world);
            }
        }

        public Projectile GetCarriedSoccerBall()
        {
            // Scans the attachments in order and returns the first Projectile whose AdditionalData
            // is SoccerBallData. Returns null when Attachments is null or nothing matches.
            if (null == Attachments)
                return null;
            for (int i = 0; i < Attachments.Count; ++i)
            {
                ScriptableObject.Attachment attach = Attachments[i];
                Projectile p = (attach.Attached as Projectile);
                if (null != p)
                {
                    if (p.AdditionalData is SoccerBall.SoccerBallData)
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        public bool IsCarryingSoccerBall()
        {
            return (null != GetCarriedSoccerBall());
        }

        public Projectile ThrowMeleeWeapon(GameWorld world)
        {
            MeleeWeapon meleeWeap = Inventory.EquippedMeleeWeapon;
            // A missing melee weapon is rebuilt only during replay playback. Outside playback the
            // equipped weapon must already be non-null when Throw is called below.
            if ((meleeWeap == null) &&
                (world.TheReplaySystem.IsPlayingBack()))
            {
                MeleeWeapon lastUsed = Inventory.GetLastUsedMeleeWeapon();
                // The last used weapon was captured before re-initialising, so its sprite template
                // can still be copied onto the newly equipped slot 0 weapon.
                this.InitMeleeWeapons();

                Inventory.SetEquippedMeleeWeaponIndex(this, 0);
                meleeWeap = Inventory.EquippedMeleeWeapon;
                // transfers the sprite so that the correct sprite will start rendering
                if (lastUsed != null)
                {
                    meleeWeap.SpriteTemplate = lastUsed.SpriteTemplate;
                }
            }
            Projectile result = meleeWeap.Throw(world);
            return result;
        }

        /// <summary>
        /// Update facing direction in case character isn't throwing
        /// in direction he or she is facing. This is needed so shooting animation
        /// looks right
        /// </summary>
        private void SetFacingDirectionBasedOnRangedAttackDirection()
        {
            // Takes the dot product of the shooting weapon's world right axis with the fighter's
            // Right. Facing takes the sign of that dot, but only when its magnitude exceeds 0.01.
            // An aim nearly perpendicular to Right keeps the current facing. Example: a dot of
            // -0.7 sets FacingDir to -1.
            float attackDP = Vector3.Dot(GetShootingWeaponTransform(Inventory.EquippedShootingWeapon).Right,
                                         new Vector3(Right, 0.0f));
            if (Math.Abs(attackDP) > 0.01f)
            {
                this.FacingDir = (attackDP >= 0.0f) ? 1.0f : -1.0f;
            }
        }

        /// <summary>
        /// Runs when a shot happens: refreshes the controller's attack timing and starts the
        /// shooting animation when an animator exists.
        /// </summary>
        public void OnShoot(GameWorld world,
                            ShootingWeapon  weap)
        {
            Controller.UpdateAttackTiming();
            if (null != Animator)
            {
                Animator.StartShooting();
            }
        }
        /// <summary>
        /// Stop shooting equipped shooting weapon
        /// </summary>
        public void FinishShooting(GameWorld world)
        {
            if (null == Inventory.EquippedShootingWeapon)
            {
                return;
            }
            if (Inventory.EquippedShootingWeapon.bContinuouslyShooting)
            {
                AnalyticsSystem.RecordFighterEvent(1,
                            this, "stopshoot",
                            Inventory.EquippedShootingWeaponIndex,
                            null);
            }

            // The weapon is finished first, then the animator is stopped; the animator step is
            // skipped when there is no animator.
            Inventory.EquippedShootingWeapon.FinishShooting(this, world);
            if (null != Animator)
            {
                Animator.StopShooting();
            }
        }

        /// <summary>
        /// Cancel shooting equipped shooting weapon
        /// </summary>
        public void CancelShooting(GameWorld world)
        {
            // Follows the same flow as FinishShooting but calls cancel on the weapon and animator
            // and uses its own analytics tag.
            if (null == Inventory.EquippedShootingWeapon)
            {
                return;
            }
            if (Inventory.EquippedShootingWeapon.bContinuouslyShooting)
            {
                AnalyticsSystem.RecordFighterEvent(1,
                            this, "StopShoot:Cancel",
                            Inventory.EquippedShootingWeaponIndex,
                            null);
            }

            Inventory.EquippedShootingWeapon.CancelShooting(this, world);
            if (null != Animator)
            {
                Animator.CancelShooting();
            }
        }

        public bool IsChargingWeapon()
        {
            // Reports only grenade charging, which the grenade methods below set and clear.
            return bChargingGrenade;
        }

        public void TryChargeGrenade(GameWorld world)
        {
            // Refuses while the playback system is active or a replay is playing back. Otherwise
            // it begins charging directly.
            if (PlaybackSystem.ThePlaybackSystem.IsActive()) return;
            if (world.TheReplaySystem.IsPlayingBack()) return;

            BeginChargingGrenade(world);
        }

        /// <summary>
        /// Start charging the grenade
        /// </summary>
        public void BeginChargingGrenade(GameWorld world)
        {
            // The analytics event is written before CanShoot is checked, so it is recorded even
            // when charging does not start.
            AnalyticsSystem.RecordFighterEvent(5,
                                 this, "Charge:Grenade",
                                 Inventory.EquippedGrenadeIndex,
                                 null);
            ProjectileWeapon grenade = Inventory.Grenades.Data[Inventory.EquippedGrenadeIndex];
            if (grenade.CanShoot(this, World)){
                // A charge always starts from zero accumulated charge and zero charge time.
                bChargingGrenade = true;
                AccumulatedGrenadeCharge = 0;
                GrenadeChargeTime = 0;
            }
        }

        /// <summary>
        /// StopCharging the grenade, restore charge
        /// </summary>
        public void StopChargingGrenade()
        {
            // Clears the same three fields that BeginChargingGrenade sets.
            bChargingGrenade = false;
            AccumulatedGrenadeCharge = 0;
            GrenadeChargeTime = 0;
        }

        public void TryThrowGrenade(GameWorld world)
        {
            // Uses the same playback and replay guards as TryChargeGrenade before throwing.
            if (PlaybackSystem.ThePlaybackSystem.IsActive()) return;
            if (world.TheReplaySystem.IsPlayingBack()) return;

            ThrowGrenade(world);
        }

        /// <summary>
        /// Throw grenade from current inventory
        /// </summary>
        public Projectile ThrowGrenade(GameWorld world)
        {
            Projectile theProj = null;
            // The grenade is looked up by EquippedGrenadeIndex in Grenades.Data, so the index must
            // be in range.
            ProjectileWeapon grenade = Inventory.Grenades.Data[Inventory.EquippedGrenadeIndex];
            if (grenade.CanShoot(this, World))
            {
                SetFacingDirectionBasedOnRangedAttackDirection();
                // Charging is stopped before Shoot is called. When CanShoot fails, nothing
                // changes, including any charge in progress, and null is returned.
                StopChargingGrenade(); 
                theProj = (grenade.Shoot(this, World) as Projectile);
                if (null != Animator)
                {
                    Animator.ThrowGrenade();
                }
                Controller.UpdateAttackTiming();
                AccumulatedGrenadeCharge = 0.0f;
            }

            return theProj;
        }

        /// <summary>
        /// Get the position in local space in which to spawn the grenade
        /// </summary>
        public Vector2 GetGrenadeSpawnLocation_LocalSpace()
        {
            // Returned as stored, in the fighter's local space.
            return GrenadeSpawnPosition;
        }


        /// <summary>
        /// Slash-dash maneuver when attacking
        /// </summary>
        private void SlashDash()
        {
            // move forward toward the enemy at a certain velocity, but also push
            // off a little bit from whatever we're attached to.
            float vertVel = -Vector2.Dot(Velocity2D, GravityDirection);
            // vertVel is the speed opposite gravity, with up as positive. Lateral speed keeps its
            // magnitude, is raised to at least 30 and takes the sign of MeleeAttackHandedness, so
            // its original sign is dropped. Example: a lateral speed of -12 with handedness 1
            // becomes +30 along Right.
            float lateralVel = Vector2.Dot(Velocity2D, Right);
            lateralVel = Math.Max(Math.Abs(lateralVel), 30.0f)*MeleeAttackHandedness;
            
            // if we're on the ground, let off of it
            if (Fighter.EGroundInteractionState.Airbourne != GroundState)
            {
                // A grounded fighter gets a fixed upward speed of 10 and is switched to airborne
                // here, with OnAirbourne called directly.
                vertVel = 10.0f;
                GroundState = Fighter.EGroundInteractionState.Airbourne;
                OnAirbourne();
            }
            // Velocity is rebuilt from just these two parts: the lateral speed along Right plus
            // vertVel opposite gravity.
            Velocity2D = lateralVel*Right;
            Velocity2D += -vertVel * GravityDirection;
            
        }

        /// <summary>
        /// Starts a melee attack. The steps run in order: the aim and facing are set first, then
        /// handedness, then the weapon is positioned, and only then does weap.BeginAttack run.
        /// Handedness feeds the weapon transform and the sprite's mirroring.
        /// </summary>
        public void BeginMeleeAttack()
        {
            if (World.TheReplaySystem.IsPlayingBack() && bMeleeing)
            {
                // need to cancel out a melee that took place this frame,
                // or wait for it to complete. Players released before the
                // melee attack is started... but this can still happen
                // when a replay version is bumped.
                StopMeleeAttack();

            }
            // Any flip rotation is cleared and the transform is re-applied with the collision
            // mesh's inverse transform before the weapon is placed.
            FlipRotation = 0.0f;
            SetTransform(Transform, CollisionMesh.InvTransformMatrix);

            MeleeWeapon weap = Inventory.EquippedMeleeWeapon;
            weap.bDrawCollision = false;

            // During replay playback MeleeAttackVector is not recomputed; the value already in the
            // field is used.
            if (!World.TheReplaySystem.IsPlayingBack())
            {
                // The aim is moved into the collision mesh's local frame by its inverse transform,
                // so later steps read it relative to the fighter.
                MeleeAttackVector = GetShootingVector();
                MeleeAttackVector = Vector2.TransformNormal(MeleeAttackVector, CollisionMesh.InvTransformMatrix);
                if ((CharacterDef.Asset.MeleeAction == EMeleeAction.Slash)
                    && !weap.bOmniDirectionalSlash)
                {
                    // A slash that is not omnidirectional snaps to one of the fixed directions
                    // from GetDiscreteSlashDirection.
                    MeleeAttackVector = GetDiscreteSlashDirection(MeleeAttackVector, GroundState);
                }
                Logger.Assert(MiscMath.IsFinite(MeleeAttackVector), 
                    "MeleeAttackVector is not finite", false);
            }
            if ((null != Animator) && CheatManager.GetManager().bAllowMeleeAnimations)
            {
                Animator.BeginMeleeAttack(MeleeAttackVector);
                // don't call UpdateAnimationState: that will NOT produce correct attach transitions
                WeaponAttachmentOffset = Animator.GetMeleeWeaponAttachmentOffset();
            }
            // Facing follows the sign of the attack's local X. A purely vertical attack keeps the
            // current facing.
            if (MeleeAttackVector.X != 0.0f)
            {
                this.FacingDir = (float)Math.Sign(MeleeAttackVector.X);
            }
            // update handedness
            if ((FacingDir != 0.0f) || (FacingDir == 0.0f))
            {
                // Handedness becomes +1 or -1 from FacingDir, and a zero facing maps to +1.
                MeleeAttackHandedness = (FacingDir >= 0.0f) ? 1.0f : -1.0f;
            }
            else if (MeleeAttackHandedness == 0.0f)
            {
                MeleeAttackHandedness = 1.0f;
            }
            // Resets the attack state: progress is 0, the attack is not blocked, and the cooldown
            // restarts at the weapon's AttackInterval.
            bMeleeing = true;
            MeleeAttackProgress = 0.0f;
            bMeleeAttackBlocked = false;
            MeleeCooldownTimer = weap.AttackInterval;

            Controller.UpdateAttackTiming();
            Controller.PlaySound("sword");
            // The weapon is attached to a bone only when an attack animation plays, a render model
            // exists and the animator's weapon joint resolves to a bone. Otherwise it is placed
            // procedurally.
            bool bPlayingAttackAnim = IsPlayingAttackAnimation();
            string weaponJointName = (null != Animator)
                ? Animator.GetMeleeWeaponJointName()
                : "NoAnimatorPresent";
            if (bPlayingAttackAnim 
                && (null != RenderModel) 
                && (-1 != GetBoneIndex(weaponJointName)))
            {
                // The attachment offset is the sprite set's normalised melee sprite centre plus
                // the animator's offset, applied as a translation in the joint frame.
                Vector3 tempOffset = new Vector3(
                                    CharacterDef.Asset.Visuals.Asset.SpriteSet.MeleeWeapon.NormalizedSpriteCenter
                                                         + WeaponAttachmentOffset, 0.0f);

                this.AttachObject(weap, 
                                  Matrix.CreateTranslation(tempOffset), 
                                  weaponJointName, 
                                  -1);
                // A tiny skeleton step and attachment update put the weapon on the bone within
                // this call.
                AnimateSkeleton (1.0f / 10000.0f);
                // this is necessary to reset the scale and fix position
                UpdateAttachments (World, 0.0001f);
            }
            else
            {
                Matrix weapSetTransform = ComputeMeleeWeaponTransform();
                weap.SetTransform(weapSetTransform);
            }
            weap.BeginAttack(MeleeAttackVector);
            // if there's no animation, make sure things can collide
            if (!bPlayingAttackAnim && CheatManager.GetManager().bInstantMeleeCollision)
            {
                // kind of a hack: supports getting the attachment
                // out of an empty state in case no attach occurred and
                // we would therefore never catch collision and damage
                MeleeAttackProgress = 0.00001f;
                // Nudging progress just above zero lets the procedural transform and the tiny
                // weapon update run here, leaving the weapon collision-ready in the same call.
                Matrix weapSetTransform = ComputeMeleeWeaponTransform();
                weap.SetTransform(weapSetTransform);
                weap.Update(World, 0.00001f);
            }
            // spawn a melee weapon sprite
            if (CharacterDef.Asset.Visuals.Asset.ShowMeleeWeapon)
            {
                SpawnMeleeWeaponSprite(weap);
            }

            AnalyticsSystem.RecordFighterEvent(1,
                this, "Melee",
                Inventory.EquippedMeleeWeaponIndex,
                null);
            
        }

        private Matrix ComputeMeleeWeaponTransform()
        {
            if (IsPlayingAttackAnimation())
            {
                // While an attack animation plays, the weapon's transform is taken from its
                // attachment if one exists. With no attachment, the procedural path below is used.
                var bones = GetAttachment<MeleeWeapon>(Inventory.EquippedMeleeWeapon);
                if (bones.HasValue)
                {
                    return bones.Value.Attached.Transform;
                }
            }
            // Chooses the shape from the character definition's MeleeAction; any action other than
            // Slash gets the stab shape.
            if (CharacterDef.Asset.MeleeAction == EMeleeAction.Slash)
            {
                return ComputeMeleeWeaponTransform_Slash();
            }
            else
            {
                return ComputeMeleeWeaponTransform_Stab();
            }
        }

        private static Vector2 GetDiscreteSlashDirection(Vector2 meleeAttackDir, 
                                                         EGroundInteractionState groundState) 
        {
            // A Y above 0.75 snaps to up, and a Y below -0.75 snaps to down only when airborne.
            // Everything else becomes horizontal by the sign of X. Example: (0.3, -0.9) on the
            // ground gives (1, 0). With X equal to 0 and neither vertical case applying, Math.Sign
            // gives (0, 0).
            if ( meleeAttackDir.Y > 0.75f)
            {
                return new Vector2(0.0f, 1.0f);
            } else if ((meleeAttackDir.Y < -0.75f) && (EGroundInteractionState.Airbourne == groundState))
            {
                return new Vector2(0.0f, -1.0f);
            } else
            {
                return new Vector2((float)Math.Sign(meleeAttackDir.X), 0.0f);
            }
        }
        private Matrix ComputeMeleeWeaponTransform_Slash()
        {
            MeleeWeapon weap = Inventory.EquippedMeleeWeapon;
            // Progress is measured from CollisionDelay and rescaled between the slash timing
            // values. Example: CollisionDelay 0.1, SlashDuration 0.3, SlashAnimDuration 0.5 and
            // MeleeAttackProgress 0.4 give 0.3 × 0.2 / 0.4 = 0.15. With positive durations it is
            // negative before CollisionDelay and is clamped to [-1, 1].
            float animProgress = MiscMath.Clamp(
                (MeleeAttackProgress - weap.CollisionDelay) * (weap.SlashDuration - weap.CollisionDelay) / (weap.SlashAnimDuration - weap.CollisionDelay), -1.0f, 1.0f);

            return ComputeMeleeWeaponTransform_Slash(weap, 
                                                     MeleeAttackVector,
                                                     animProgress,
                                                     MeleeAttackHandedness,
                                                     CheatManager.GetManager().bInstantMeleeCollision);
        }

        private Matrix ComputeMeleeWeaponTransform_Slash(
            MeleeWeapon weap, Vector2 attackDir, float animProgress, float handedness, bool bInstant)
        {
            // start by figuring out the weapon's rotation

			Vector3 skeletonBounds = GetMaximalSkeletonBounds();

			// Progress 0 gives SlashInitialAngle and 1 gives SlashFinalAngle. Negative progress
			// extrapolates beyond the initial angle.
			float rotation = weap.SlashInitialAngle * (1.0f - animProgress) + 
                                    weap.SlashFinalAngle * animProgress;
            // do rotation, "opening" rotation, then translation.
            Matrix transform;
            if (weap.bOmniDirectionalSlash)
            {
                // The arc is applied about Z, signed by handedness, and then combined with the
                // stab rotation, so it sweeps relative to the attack direction. Read in XNA's
                // left-to-right order: push out StabFinalNormalizedOffset along local X, rotate,
                // then move to the fighter's mid-height point.
                Matrix rotMat = Matrix.CreateRotationZ(rotation * handedness);
                Matrix weaponRot = ComputeStabRotation();
                rotMat = rotMat * weaponRot;
                float transOffset = weap.StabFinalNormalizedOffset;
                Vector3 translateVec = Transform.Translation + Transform.Up * (skeletonBounds.Y * 0.5f);
                transform = Matrix.CreateTranslation(
                     new Vector3(transOffset, 0.0f, 0.0f))
                     * rotMat
                     * Matrix.CreateTranslation(translateVec);
            } else
            {
                float rotationBase = 0.0f;
                float translationVertOffset = 0.0f;
                Vector3 translationNormOffset = new Vector3();
                // A mostly vertical aim, with |Y| above 1.1 × |X|, replaces the slash angles with
                // fixed arcs. Up is a lerp from 0.2 to -0.3, plus 0.5, times π, sweeping from 0.7π
                // to 0.2π and lifted by the full skeleton height. Down is a lerp from 0.3 to -0.2,
                // minus 0.5, sweeping from -0.2π to -0.7π with no lift.
                if (Math.Abs(attackDir.Y) > 1.1f*Math.Abs(attackDir.X))
                {
                    // just overwrite rotation: we are aiming up or down.
                    translationVertOffset = skeletonBounds.Y * (0.5f + 0.5f*Math.Sign(attackDir.Y));

                    float rotationStart = 0.2f;
                    float rotationEnd = -0.3f;
                    if (attackDir.Y < 0.0f)
                    {
                        rotationStart = 0.3f;
                        rotationEnd = -0.2f;
                    }
                    rotation = MiscMath.Lerp(rotationStart, rotationEnd, animProgress);
                    rotation += 0.5f*Math.Sign(attackDir.Y);
                    rotation *= MathHelper.Pi;
                }
                else
                {
                    // A horizontal slash interpolates the weapon's normalised offsets and scales
                    // them component-wise by the skeleton bounds to get a position relative to the
                    // body.
                    translationNormOffset = Vector3.Lerp(weap.SlashInitialNormalizedOffset,
                                                         weap.SlashFinalNormalizedOffset,
                                                         animProgress);
                    translationNormOffset = Vector3.TransformNormal(translationNormOffset,
                                                      Matrix.CreateRotationZ(rotationBase));
                    translationNormOffset *= skeletonBounds;
                }
                Matrix rotMat = Matrix.CreateRotationZ(rotation);
                transform = Matrix.CreateTranslation(new Vector3(weap.StabFinalNormalizedOffset, 0.0f, 0.0f))
                     * rotMat;
                transform *= Matrix.CreateTranslation(translationNormOffset
                    + new Vector3(0.0f, translationVertOffset, 0.0f));
                // Scaling X by handedness mirrors the whole local transform for leftward swings
                // before the fighter's Transform takes it to world space.
                transform = transform * Matrix.CreateScale(handedness, 1.0f, 1.0f) * Transform;
            }
            return transform;
        }

        private Matrix ComputeMeleeWeaponTransform_Stab()
        {
            MeleeWeapon weap = Inventory.EquippedMeleeWeapon;
            Vector3 skeletonBounds = GetMaximalSkeletonBounds();
           // Clamped to [0, 1] rather than the slash's [-1, 1], so the stab holds its start pose
           // until CollisionDelay has passed.
           float animProgress = MiscMath.Clamp((MeleeAttackProgress - weap.CollisionDelay) * weap.StabDuration / weap.StabAnimDuration, 0.0f, 1.0f);

            // only modify stab offset.
            float stabOffset = MiscMath.Lerp(weap.StabInitialNormalizedOffset,
                                             weap.StabFinalNormalizedOffset,
                                             animProgress);
            // Example: offsets of 0.2 to 0.8 at progress 0.5 give 0.5, which times a skeleton
            // height of 2 puts the weapon 1 unit out along the attack direction.
            stabOffset *= skeletonBounds.Y;

            Matrix attackRot = ComputeStabRotation();

            // The anchor sits half the skeleton height above the fighter's origin along its up
            // axis.
            Vector3 translateVec = Transform.Translation + Transform.Up * (skeletonBounds.Y * 0.5f);

            Matrix weapTransform = Matrix.CreateTranslation(
                new Vector3(stabOffset, 0.0f, 0.0f))
                * attackRot
                * Matrix.CreateTranslation(translateVec);
            return weapTransform;
        }

        private Matrix ComputeStabRotation()
        {
            // Builds a rotation whose Right axis is the attack direction in world space and whose
            // Up is that direction turned 90° counter-clockwise. Example: an attack of (1, 0)
            // gives an Up of (0, 1), and (0, 1) gives (-1, 0).
            Vector3 attackDir = Vector3.TransformNormal(new Vector3(MeleeAttackVector, 0.0f), Transform);
            Matrix attackRot = Matrix.Identity;
            attackRot.Right = attackDir;
            attackRot.Up = new Vector3(-attackDir.Y, attackDir.X, 0.0f);
            return attackRot;
        }
        protected Vector2 ComputeMeleeWeaponSpriteLocation(MeleeWeapon weap)
        {
            // The sprite centre is half the weapon's VisualLength along its local X, taken to
            // world space by the weapon transform.
            return Vector2.Transform(
                new Vector2(weap.VisualLength*0.5f, 0.0f),
                weap.Transform);
        }

        protected void UpdateMeleeAttack_Phase1(GameWorld world, float deltaTime, bool bStab=true)
        {
            MeleeWeapon weap = Inventory.EquippedMeleeWeapon;
            Controller.UpdateAttackTiming();
            if (null != Animator &&
                Animator.HasMeleeAnimation(MeleeAttackVector)
                && bMeleeAttackBlocked)
            {
                // switch to the blocked animation if you're a hero
                // with an animation that blends on direction.
                Animator.SetMeleeAttackToDeflected();
            }
            float meleeAttackTimeScale = 1.0f; // different attacks have different times.
            // Progress 1.0 means one full SlashDuration or StabDuration has passed. An unblocked
            // attack ends at 1.0 and a blocked one at 2.0. NullifyMeleeAttack raises progress to
            // at least 0.5, so a blocked attack runs at most another 1.5 durations. The attack
            // also stops once progress drops to -0.5 or below.
            float maxAttackProgressEnd = bMeleeAttackBlocked ? 2.0f : 1.0f;
            if (CharacterDef.Asset.MeleeAction == EMeleeAction.Slash)
            {
                // Example: a SlashDuration of 0.25 and a deltaTime of 0.05 add 0.2 per call, so an
                // unblocked slash stops after about five calls.
                MeleeAttackProgress += deltaTime * meleeAttackTimeScale / weap.SlashDuration;
            } else
            {
                MeleeAttackProgress += deltaTime * meleeAttackTimeScale / weap.StabDuration;
            }
            // remove the weapon's collision data when it stabs its
            // final location.
            if ((MeleeAttackProgress <= -0.5f) 
                || (MeleeAttackProgress >= maxAttackProgressEnd))
            {
                StopMeleeAttack();
            }
        }
        protected void UpdateMeleeAttack_Phase2(GameWorld world, float deltaTime, bool bState = true)
        {
            MeleeWeapon weap = Inventory.EquippedMeleeWeapon;
            // update attached weapon XF
            bool bPlayingAttackAnim = IsPlayingAttackAnimation();
            // There are three cases. With no usable bone attachment, the procedural transform is
            // applied. With a fully blended attachment, the bone-driven transform is compared
            // exactly against the computed one and overwritten, with a logged failure, on any
            // difference. While the animation is still blending, the weapon's transform is left
            // alone.
            bool bFullyAttached = bPlayingAttackAnim && IsAttackAnimationFullyBlended();
            Matrix weapSetTransform = ComputeMeleeWeaponTransform();
            if (!bPlayingAttackAnim 
                || (null == RenderModel) 
                || (null == Animator)
                || (GetBoneIndex(Animator.GetMeleeWeaponJointName()) < 0))
            {
                weap.SetTransform(weapSetTransform);
            } else if (bFullyAttached)
            {
                if (!weapSetTransform.Equals(weap.Transform))
                {
                    Logger.LogFailure("Sword transform mismatch!", false);
                    weap.SetTransform(weapSetTransform);
                }
            }
            // update weapon sprite if this is applicable
            if (null == MeleeWeaponSprite
                && CharacterDef.Asset.Visuals.Asset.ShowMeleeWeapon)
            {
                // The weapon sprite is created on demand when it does not exist yet and the
                // visuals ask for one.
                SpawnMeleeWeaponSprite(weap);
            }
            if (null != MeleeWeaponSprite)
            {
                // The sprite follows the weapon on each call: it sits at the blade midpoint and is
                // oriented by the computed transform's right axis.
                MeleeWeaponSprite.Location = ComputeMeleeWeaponSpriteLocation(weap);
                // use the right axis of the weapon for rendering purposes.
                MeleeWeaponSprite.XAxis = new Vector2(weapSetTransform.Right.X,
                                                      weapSetTransform.Right.Y);
            }

            // perform melee collision against physics objects (other projectiles,  mostly)
            const CollisionQueryFlags PHYS_OBJ_COLLISION_FLAGS =
                CollisionQueryFlags.Arena
                | CollisionQueryFlags.Fighters
                | CollisionQueryFlags.PhysObjects;
            // Queries the arena, fighter and physics-object layers in a single call.
            DoMeleeCollision(world, deltaTime, weap, PHYS_OBJ_COLLISION_FLAGS);
            

            // The weapon state is written to the replay after collision on every call.
            World.TheReplaySystem.WriteMeleeWeaponState(weap);
        }

        public void SpawnMeleeWeaponSprite(MeleeWeapon weap)
        {
            Matrix weapSetTransform = weap.GetTransform();
            GameWork.Graphics.SimpleSpriteAnimationTemplate sprTemplate = weap.SpriteTemplate;

			Vector3 skeletonBounds = GetMaximalSkeletonBounds();
            Vector3 sprCenter = Vector3.Transform(
                    new Vector3(weap.CollisionMesh.Points[0].X * 0.5f, 0.0f, 0.0f),
                    weapSetTransform);
            Vector3 weaponLoc = weapSetTransform.Translation;

            // The size is the weapon's normalised size times the skeleton height, then multiplied
            // by a fixed factor.
            sprTemplate.Size = weap.NormalizedSize * skeletonBounds.Y;

            float sizeModifier = 1.0847458f;
            sprTemplate.Size = sprTemplate.Size*sizeModifier;
            // reverse Y to flip for swings to the left
            sprTemplate.Size.Y *= MeleeAttackHandedness;

            // Spawned at the weapon's world position along its right axis, one render layer above
            // the fighter. It is stored in MeleeWeaponSprite so Phase2 can move it later.
            MeleeWeaponSprite = Scene.SpawnAnimatingSprite(
                new Vector2(weaponLoc.X, weaponLoc.Y),
                new Vector2(weap.Transform.Right.X, weap.Transform.Right.Y),
                RenderLayer + 1,
                ref sprTemplate);
        }

        /// <summary>
        /// Perform melee collision against projectiles and fighters (NOT levels)
        /// </summary>
        protected void DoMeleeCollision(GameWorld world, float deltaTime, MeleeWeapon weap, CollisionQueryFlags collisionFlags)
        {
            // don't collide if the weapon isn't collidable...
            if (!weap.bCollide)
            {
                // Returns before any query once the weapon's collision is off, for example after
                // NullifyMeleeAttack.
                return;
            }
            Logger.Assert(!bMeleeAttackBlocked,
                "Inconsistent state for melee weapon. bCollide but not bMeleeAttackBlocked", false);

            // figure out the linear velocity of the weapon during collision
            Vector3 linVel = (weap.CollisionMesh.TransformMatrix.Translation
                            - weap.PreviousCollisionTransform.Translation)
                            / Math.Max(deltaTime, 1.0f/32768.0f);

            // These are the objects that we can check for collisions with
            MeshCollisionQuery query = new MeshCollisionQuery(
                weap.CollisionMesh, // query mesh
                linVel,       // velocity of query
                deltaTime,    // time for query
                collisionFlags, // layers that can collide with this particular mesh
                this);        // ignore this particular fighter's attacks
            // The query uses the weapon's travel since PreviousCollisionTransform divided by
            // deltaTime. The divisor is floored at 1/32768, so a zero deltaTime still gives a
            // finite velocity. GetCollision fills one result set, and OverlapCheck fills
            // OverlapCheckBuffer; both are used below.
            CollisionResult result = world.CollisionWorld.GetCollision(query, true);

            // this code works but (to me) feels obtuse. Sadly that's what current melee
            // weapons require us to do.
            OverlapCheckBuffer.Count = 0;
            // The buffer is emptied before it is filled and emptied again at the end of the
            // method.
            world.CollisionWorld.OverlapCheck(query, true, OverlapCheckBuffer);

            // do physics object collision: mostly deflect and freeze for now
            if ((collisionFlags & CollisionQueryFlags.PhysObjects) != 0)
            {
                // Result arrays end at the first entry with a null Obj, so the loops stop there.
                if (result.PhysObjectResult != null)
                {
                    for (int i = 0; i < result.PhysObjectResult.Length; ++i)
                    {
                        ScriptableObject obj = result.PhysObjectResult[i].Obj;
                        if (obj == null)
                        {
                            break;
                        }
                        HandleMeleePhysObjCollision(world, weap,
                            obj, result.PhysObjectResult[i].MeshResult.ConvexResult.Plane);

                        // remove the object from the overlaps list since it was meleed
                        for (int j = 0; j < OverlapCheckBuffer.Count; ++j)
                        {
                            // An object handled from the collision result is removed from the
                            // overlap list so it is handled once. Decrementing j keeps the index
                            // on the element that moved into slot j.
                            if (obj == OverlapCheckBuffer[j].Object)
                            {
                                OverlapCheckBuffer.Remove(j);
                                --j;
                            }
                        }
                    }
                }
                // Each remaining overlap passes its buffered plane where a contact normal would
                // go.
                for (int i = 0; i < OverlapCheckBuffer.Count; ++i)
                {
                    // could not use actual contact normal: fake it
                    HandleMeleePhysObjCollision(world, weap,
                        OverlapCheckBuffer[i].Object, OverlapCheckBuffer[i].Plane);
                }
            }

            // check fighters 
            if (((collisionFlags & CollisionQueryFlags.Fighters) != 0) &&
                (weap.bCollide))
            {
                // bCollide is checked again because a blade clash in the physics-object pass runs
                // NullifyMeleeAttack, which clears it. A clashed attack therefore deals no fighter
                // damage.
                Logger.Assert(bMeleeingAtWeaponCollisionTime, "Fighter started meleeing in the middle of the frame!", false);
                // One DamageEvent, with a scale of 1 and its origin at the weapon's
                // bounding-sphere centre, is passed by reference to every fighter handled in this
                // call.
                DamageEvent theDamage = new DamageEvent();
                theDamage.Source = this;
                theDamage.AttackID = weap.AttackID;
                theDamage.DamageDesc = weap.Damage;
                theDamage.DamageScale = 1.0f;
                theDamage.Origin = weap.CollisionMesh.WorldSpaceBoundingSphere.Center;

                if (result.PhysObjectResult != null)
                {
                    for (int fighterResultIdx = 0;
                        fighterResultIdx < result.PhysObjectResult.Length; ++fighterResultIdx)
                    {
                        if (result.PhysObjectResult[fighterResultIdx].Obj == null)
                        {
                            break;
                        }
                        ScriptableObject obj = result.PhysObjectResult[fighterResultIdx].Obj;
                        HandleMeleeFighterCollision(world, ref theDamage, obj,
                            result.PhysObjectResult[fighterResultIdx].MeshResult.ConvexResult.BaseResult.Location);
                    }
                }
                // Overlapping objects are treated as hit at the centre of their own bounding
                // sphere. When the physics-object pass ran, objects it handled are already gone
                // from this buffer.
                for (int i = 0; i < OverlapCheckBuffer.Count; ++i)
                {
                    HandleMeleeFighterCollision(world, ref theDamage, OverlapCheckBuffer[i].Object,
                        OverlapCheckBuffer[i].Object.CollisionMesh.WorldSpaceBoundingSphere.Center);
                }
            }

            // The result is cleaned up and the shared buffer emptied, so nothing carries over into
            // the next call.
            result.Cleanup();
            OverlapCheckBuffer.Count = 0;
        }

        /// <summary>
        /// Handle melee collision against a scriptable object (i.e. a physobj)
        /// </summary>
        private void HandleMeleePhysObjCollision(GameWorld world, MeleeWeapon weap, ScriptableObject obj, Plane collisionPlane)
        {
            // A projectile handles the hit itself and receives the plane by reference.
            if (obj is Projectile)
            {
                Projectile projectile = (Projectile)obj;
                projectile.TryHandleCollision(world, weap, ref collisionPlane);
            }
            else if (obj is MeleeWeapon)
            {
                // A clash is processed only while this attack is not yet blocked. The first clash
                // blocks it, so later clashes go straight to the touch handling.
                if (bMeleeAttackBlocked == false)
                {
                    // knock ourselves out of the attack
                    NullifyMeleeAttack(true);

                    // knock everyone involved out of attack
                    MeleeWeapon weapB = (obj as MeleeWeapon);
                    // The other weapon's owner is nullified too, and each NullifyMeleeAttack
                    // asserts that the attack was not already blocked.
                    weapB.Owner.NullifyMeleeAttack(true);

                    // start animation for weapon sparking
                    Vector2 sparkLocation = new Vector2(weap.CollisionMesh.WorldSpaceBoundingSphere.Center.X,
                                                        weap.CollisionMesh.WorldSpaceBoundingSphere.Center.Y);
                    const float SPARK_TIME = 0.5f;

                    // The spark gets a random angle from the non-deterministic generator, turned
                    // into a (sin, cos) vector; it affects only the sprite.
                    double RotationAngle = MiscMath.NonDeterministicRandomNumberGenerator.NextDouble()
                                     * System.Math.PI * 2.0;
                    Vector2 rotation = new Vector2((float)Math.Sin(RotationAngle),
                                                   (float)Math.Cos(RotationAngle));
                    world.Scene.SpawnAnimatingSprite(sparkLocation,
                                                     new Vector2(5.0f, 5.0f),
                                                     rotation,
                                                     GameWork.Graphics.RenderCamera.ERenderPass.Regular,
                                                     RenderLayer + 1,
                                                     null,
                                                     "FX/Sparkle01",
                                                     Color.White,
                                                     SPARK_TIME, false);
                    // play sound
                    Controller.PlaySound("swordclash");
                    // feedback
                    RumbleController(0.8f, 0.3f);
                    weapB.Owner.RumbleController(0.8f, 0.3f);


                }

            }
            // Touch components run for every object type, including projectiles and clashing
            // blades.
            TouchComponent touchComp = obj.GetComponent<TouchComponent>();
            if (null != touchComp)
            {
                touchComp.OnTouch(obj, weap, world);
            }
        }
        private void HandleMeleeFighterCollision(GameWorld world, ref DamageEvent dmg, ScriptableObject obj,
                                                 Vector3 hitLocation)
        {
            Logger.Assert(Inventory.EquippedMeleeWeapon.bCollide,
                          "Applying melee damage to fighter when weapon is not collidable!", false);
            // Only Fighters take damage. The weapon is read from the damage source as a Fighter,
            // so dmg.Source must be a Fighter.
            if (obj is Fighter)
            {
                Fighter enemy = (obj as Fighter);
                MeleeWeapon weap = (dmg.Source as Fighter).Inventory.EquippedMeleeWeapon;
                // some weapons can't hit enemies
                if (weap.CanHitEnemy(enemy))
                {
                    // make sure that weapon can actually reach fighter.
                    GameWork.Geometry.LineSegment testLine = new GameWork.Geometry.LineSegment(weap.Transform.Translation, hitLocation);
                    // Traces a line from the weapon's position to the hit point against the arena
                    // and this fighter's collision layers. Damage applies only when no arena block
                    // lies in between, so hits through level geometry are rejected.
                    CollisionQueryFlags layersToHit = CollisionQueryFlags.Arena
                                                 | this.LayersToCollideAgainst;
                    CollisionResult arenaTrace = world.CollisionWorld.TraceLine(testLine, layersToHit,
                                                                        CollisionMesh.CollisionGroup,
                                                                        this);
                    if (arenaTrace.ArenaResult.Block == null)
                    {
                        enemy.TryTakeDamage(ref dmg, world);
                        weap.OnHitEnemy(enemy);
                    }
                }
            }
        }

        public void NullifyMeleeAttack(bool bFreezeIfAirbourne)
        {
            Logger.Assert(!bMeleeAttackBlocked, "Tried to nullify melee attack twice!", false);
            MeleeWeapon weap = Inventory.EquippedMeleeWeapon;
            // Clearing bCollide stops any further hits from this attack, which DoMeleeCollision
            // checks before the fighter pass.
            weap.bCollide = false;
            // clamp progress through attack to at least 50%.
            MeleeAttackProgress = Math.Max(MeleeAttackProgress, 0.5f);
            bMeleeAttackBlocked = true;


            // extend attack recovery timer
            Controller.AttackCooldownTimer = weap.BlockedAttackInvterval;

            // freeze if we're in the air
            if (bFreezeIfAirbourne && (EGroundInteractionState.Airbourne == GroundState)
                && !PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.11f))
            {
                // Freezes for 0.1 only when the caller asks, the fighter is airborne, and no old
                // recording is playing.
                Freeze(0.1f);
            }
        }

        private void Freeze(float duration)
        {
            // Saves the current velocity in PreFrozenVelocity before zeroing it, and
            // FrozenTimeRemaining holds the duration.
            FrozenTimeRemaining = duration;
            PreFrozenVelocity = Velocity;
            Velocity = new Vector3();
        }
    }
}
