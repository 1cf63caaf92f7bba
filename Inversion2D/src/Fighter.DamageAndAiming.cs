using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using GameWork.Collision;
using GameWork.Input;
using Microsoft.Xna.Framework.Graphics;
using Inversion2D;
using Inversion2D.Physics;
using Inversion2D.Camera;

namespace Inversion2D
{
    /// <summary>
    /// Defines the per-frame state of a Fighter, including position,
    /// orientation, an input command, damage events recieved, etc
    /// </summary>


    public partial class Fighter : ScriptableObject
    {
        private ProjectileTemplate CreateGibTemplate(GameWorld world, CharacterDefinition charDef, FighterSpriteDef gibDef)
        {
            ProjectileTemplate gibTemplate = new ProjectileTemplate();

            gibTemplate.bBounceOffFighters = true;
            // Gibs effectively never run out of bounces; they are removed once they stay below
            // IdleThreshold for IdleTimeout seconds.
            gibTemplate.BounceCount = 5000; // bounce forever (we clean up by idle timing)
            gibTemplate.CollisionDamping = 0.25f;
            gibTemplate.MinBouncesBeforeRoll = 3;
            gibTemplate.BounceHeightThresholdScale = 3f;
            gibTemplate.BounceFriction = 0.02f;
            gibTemplate.RollFriction = 1.0f;
            gibTemplate.bAllowRolling = true;
            gibTemplate.GravityScale = 100f;
            gibTemplate.InitialRotationRate = 2.0f;
            gibTemplate.IdleThreshold = 0.05f;
            gibTemplate.IdleTimeout = 0.25f;

            // texture name
			gibTemplate.Name = gibDef.TextureName;

            if (charDef.Visuals.Asset.DarkenGibs)
            {
                gibTemplate.CustomDraw = GibDrawDelegate;
            }
            else
            {
                gibTemplate.CustomDraw = null;
            }

			gibTemplate.OnDie = GibDieDelegate;
			gibTemplate.OnDeactivate = GibDieDelegate;

			float finalSize = charDef.Visuals.Asset.ModelScale * PhysicalSize.Y;

			float normalizedCollisionSize = gibDef.NormalizedCollisionSize;
            // adjust for legacy data
            if (0.0f == normalizedCollisionSize)
            {
                normalizedCollisionSize = gibDef.NormalizedSpriteSize;
            }
			// The collision octagon's radius is half the scaled fighter height times the
			// normalized size; 0.707 is about cos 45 degrees for the diagonal points.
			Vector2 collisionScale = new Vector2(normalizedCollisionSize) * (0.5f * finalSize);

			Vector3[] collisionPoints = new Vector3[8];
			collisionPoints[0] = new Vector3(0.0f, -collisionScale.Y, 0.0f);
			collisionPoints[1] = new Vector3(collisionScale.X * 0.707f, -collisionScale.Y * 0.707f, 0.0f);
			collisionPoints[2] = new Vector3(collisionScale.X, 0.0f, 0.0f);
			collisionPoints[3] = new Vector3(collisionScale.X * 0.707f, collisionScale.Y * 0.707f, 0.0f);
			collisionPoints[4] = new Vector3(0.0f, collisionScale.Y, 0.0f);
			collisionPoints[5] = new Vector3(-collisionScale.X * 0.707f, collisionScale.Y * 0.707f, 0.0f);
			collisionPoints[6] = new Vector3(-collisionScale.X, 0.0f, 0.0f);
			collisionPoints[7] = new Vector3(-collisionScale.X * 0.707f, -collisionScale.Y * 0.707f, 0.0f);

			gibTemplate.CollisionMesh = new CollisionMesh(Matrix.Identity, collisionPoints, false);

			// initialize sprite
			gibTemplate.SpriteSize = new Vector2(gibDef.NormalizedSpriteSize * finalSize);
			gibTemplate.Texture = gibDef.TextureName;
            gibTemplate.Material = new GameWork.Graphics.Material();
			gibTemplate.Material.Effect = "SpriteBatcher.fx";
			gibTemplate.Material.Technique = "TransparentColorReplacementTechnique";
            FighterVisualProperties.ApplyColorReplacements( gibTemplate.Material
                , ref charDef.Visuals.Asset.ModelReplacementColors );
            gibTemplate.Material.bUseColorTransform = true;
            // Each output channel keeps 6/9 of itself and takes 1/9 from each other channel, which
            // desaturates the replacement colors while each row still sums to 1.
            gibTemplate.Material.ColorTransform.Right = new Vector3(6.0f, 1.0f, 1.0f) / 9.0f;
            gibTemplate.Material.ColorTransform.Up = new Vector3(1.0f, 6.0f, 1.0f) / 9.0f;
            gibTemplate.Material.ColorTransform.Backward = new Vector3(1.0f, 1.0f, 6.0f) / 9.0f;

            // CustomDraw is set unconditionally here, so the DarkenGibs choice above does not
            // change the final value.
            gibTemplate.CustomDraw = GibDrawDelegate;

            return gibTemplate;
        } // end of CreateGibTemplate

		public static void DrawGib(Projectile gib, Scene scene)
		{
            Color prevColor = gib.Color;

            float AliveTime = gib.AliveTime;
            // The darkening fades in over the first 0.5 s alive; at full strength it is half-way
            // to grey with 70 percent brightness.
            float FadeInRatio = MiscMath.Clamp( (AliveTime - 0.0f) * 2.0f, 0.0f, 1.0f);
            float DarkenFactor = 0.5f * FadeInRatio;
            float Brightness = MiscMath.Lerp( 1.0f, 0.7f, FadeInRatio);

            float intensity = Vector3.Dot(gib.Color.ToVector3(), new Vector3(0.3f, 0.6f, 0.1f));
            gib.Color = Color.Lerp(gib.Color, new Color(intensity, intensity, intensity), DarkenFactor);

            gib.Color *= Brightness;
            // Alpha is restored so darkening never changes transparency, and the whole color is
            // put back after drawing because the gib's stored color is shared state.
            gib.Color.A = prevColor.A;

			gib.DefaultDraw(scene);

            gib.Color = prevColor;
		} // end of DrawGib

		private static void OnGibDie(Projectile gib, Fighter owner)
        {
            if (null == owner)
            {
                Logger.LogFailure("gib has no owner");
            }
            ReturnSpriteComponentsToPool(gib, owner);
        } // end of OnGibDie

		private static void ReturnSpriteComponentsToPool(Projectile gib, Fighter owner)
        {
            if ((null == gib.Components) || (0 == gib.Components.Count))
            {
                return;
            } // end of if (null == components)

            // Without an owner there is no world, so sprites are deactivated and removed but not
            // returned to a pool.
            GameWorld world = (null != owner) ? (owner.World) : (null);

            // iterate backwards, since we remove as we go
            for (int i = gib.Components.Count - 1; i >= 0; --i)
            {
                SpriteComponent sprite = gib.Components[i] as SpriteComponent;
                if (null != sprite)
                {
                    // disconnect from the gib (and the gib from the component)
                    if (sprite.IsActive())
                    {
                        sprite.Deactivate(world, owner);
                    } // end of if (sprite.IsActive())

                    // return it!
                    if (null != world)
                    {
                        world.ReturnSpriteComponent(sprite);
                    } // end of if (null != world)

                    gib.Components.Remove(i);
                } // end of if (null != sprite)
            } // end of foreach gib component
        } // end of ReturnSpriteComponentsToPool

		public void RumbleController(float magnitude, float duration)
		{
            PlayerFighterController player = Controller as PlayerFighterController;
            // not playing for a player, bail out
			if ( null == player )
			{
				return;
			}

			int index = player.Owner.PlayerID;
			RumbleManager.AddRumble(index, magnitude, duration);
        } // end of RumbleController

        private void AddCameraShake(GameWorld world, float magnitude, float duration)
        {
            CameraShakeData cameraShake = default(CameraShakeData);

            cameraShake.Origin = Transform.Translation;
            cameraShake.Radius = 20f;
            cameraShake.Duration = duration;
            // Random phase offsets keep the horizontal, vertical and rotation oscillations from
            // lining up with each other.
            cameraShake.HorizontalTranslationTimeOffset = (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble();
            cameraShake.HorizontalTranslationMagnitude = 0.025f * magnitude;
            cameraShake.HorizontalTranslationFrequency = 6.0f;

            cameraShake.VerticalTranslationTimeOffset = (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble();
            cameraShake.VerticalTranslationMagnitude = 0.025f * magnitude;
            cameraShake.VerticalTranslationFrequency = 5.0f;

            cameraShake.RotationTimeOffset = (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble();
            // The maximum rotation is 0.1 degrees per unit of magnitude, converted to radians.
            cameraShake.RotationMaxAngle = (float)(0.1 * magnitude * Math.PI / 180.0);
            cameraShake.RotationFrequency = 5.0f;

            world.AddCameraShake(ref cameraShake);
        } // end of AddCameraShake

        // called when the power sword activates, we just remove ourselves from the game world
        // without doing any of the usual game end or round end handling
        public void Vanish(GameWorld world)
        {
            // no longer playing
            SetAlive(false);

            // get rid of weapon, if any
            StopMeleeAttack();
			Inventory.SetEquippedMeleeWeaponIndex(this, -1);
			bMeleeAttackBlocked = false;
			MeleeAttackProgress = 0.0f;
			MeleeCooldownTimer = 0.0f;

            SetVisualsVisibility(false);

            Collisual.bVisible = false;

            // turn off controller, goes to state and gets skipped until respawn.
            Controller.GoToState("DeadState");

            CurrentLifeDuration = 0.0f;

            // reset achievement "tracker"
            FlagBearerAchievementStep = 0;

            // attempt to cause us to no longer exist in the world, but keep the same instance.
            Detach();

            if (Attachments != null)
            {
                for (int i = 0; i < Attachments.Count; i++)
                {
                    ScriptableObject attached = Attachments[i].Attached;
                    // lame test
                    if (attached is Projectile)
                    {
                        // calls the projectile detach method to remove the projectile from the attachment,
                        // we do that because we don't want to go through all of the Fighter specific detach processing.
                        attached.Detach();
                        // remove the attachment.
                        i--;
                    }
                }
            }

            CurrentRunningSurface = null;
            CurrentRunningEdge = -1;
            TouchingBlocks_LastFrame.Count = 0;
            TouchingBlocks_ThisFrame.Count = 0;

            // Completely remove the fighter from the game world.
            world.RemoveFighter(this);
        } // end of Vanish

        public override bool CanTouchVolumeZones()
        {
            return IsAlive();
        } // end of CanTouchVolumeZones

        public static Fighter GetOwningFighter(ScriptableObject obj)
        {
            Fighter owningFighter = obj as Fighter;
            if (null != owningFighter)
                return owningFighter;

            Projectile proj = obj as Projectile;
            if (null != proj)
                owningFighter = proj.Owner;

            if (null != owningFighter)
                return owningFighter;
            return null;
        }

        /// <summary>
        /// Called when this thing recieved a damage event
        /// </summary>
        public override EDamageResult TakeDamage(ref DamageEvent dmgEvent, GameWorld world)
        {
            Fighter dmgSourceOwner = GetOwningFighter(dmgEvent.Source);
            if (dmgSourceOwner != null
            && dmgSourceOwner.DamagesTakenThisFrame.Count > 0
            && dmgSourceOwner.DamagesTakenThisFrame[0].Source == this
            && dmgSourceOwner.DamagesTakenThisFrame[0].DamageDesc.Name.Equals("Sword")
            && dmgEvent.DamageDesc.Name.Equals("Sword"))
            {
                Logger.LogFailure("Double sword death");
            }

            // clear if not reading damage
            if (typeof(PlayerFighterController) == Controller.GetType())
            {
                if (0 == (dmgEvent.DamageDesc.Filter & EDamageRecipient.PlayerFighter))
                {
                    return EDamageResult.None;
                }
            }
            else
            {
                if (0 == (dmgEvent.DamageDesc.Filter & EDamageRecipient.AIFighter))
                {
                    return EDamageResult.None;
                }
            }

            // we're now taking damage, so record it for later
            DamagesTakenThisFrame.Add(dmgEvent);

            // default to being hurt
            EDamageResult result = EDamageResult.Hurt;

            float DamageAmount = dmgEvent.DamageDesc.DamageAmount * dmgEvent.DamageScale;

            // track the health of the fighter that was injured
            Health = Math.Max(0.0f, Health - DamageAmount);
            if (Health == 0.0f)
            {
                // ouchies!
                result = EDamageResult.Die;
            }

            if (dmgEvent.DamageDesc.Knockback != 0.0f)
            {
                // determine which direction to go to push me...
                // (or at least approximate it)
                Vector3 knockback3D = Vector3.Normalize(CollisionMesh.WorldSpaceBoundingSphere.Center - dmgEvent.Origin);
                Vector2 knockback2D = new Vector2(knockback3D.X, knockback3D.Y);
                // PopUp is added against gravity, and the upward part is later raised to at least
                // PopUp, so a knockback aimed downward still lifts the fighter.
                Vector2 knockbackVec = dmgEvent.DamageDesc.Knockback * knockback2D - dmgEvent.DamageDesc.PopUp * GravityDirection;
                float popUpAmount = -Vector2.Dot(knockbackVec, GravityDirection);
                popUpAmount = Math.Max(popUpAmount, dmgEvent.DamageDesc.PopUp);

                // remove all but the right component from the knockback vector
                knockbackVec = Right * Vector2.Dot(knockbackVec, Right) - GravityDirection * popUpAmount;

                // remove ability to control myself for a little bit, at least for bots
                if (Controller.IsAI())
                {
                    Controller.DisableInputForDuration(dmgEvent.DamageDesc.KnockbackDuration);
                }

                // this sets the velocity, and resets the velocity buffer since all variables are initialized as last frame's velocity
                SetKnockback(knockbackVec, dmgEvent.DamageDesc.KnockbackDuration);
                SetAirbourne(); // if the knockback is up, his state will be in the air
            } // end of if (dmgEvent.DamageDesc.Knockback != 0.0f)

            if (world.TheGameType.IsRoundActive())
            {
                Stats.CurrentRound.SecondsSinceDamage = 0.0f;
            }

            // play the damage sound in deathmatch games
            if (TypeHelpers.TypeCanCastTo(world.TheGameType.GetType(), typeof(DeathmatchGameType)))
            {
                PlayDamageSound(dmgEvent.DamageDesc.Name);
            } // end of if deathmatch

			ApplyDamageVisuals();

			// bots cower in pain
			if ( Controller.IsAI() )
			{
				Stun();
			}

            CheckSkillShotCommentary(ref dmgEvent, world);

			// analytics
			StringBuilder attr = StringHelpers.BorrowStringBuilder("TakeDamage:" + dmgEvent.DamageDesc.Name);
			StringBuilder data = StringHelpers.BorrowStringBuilder();
			data.Append("Amount:"); StringHelpers.AppendFloat(data, DamageAmount, 2);
			data.Append(",DamageType:"); StringHelpers.AppendInt(data, (int)dmgEvent.DamageDesc.Type);
			data.Append(",Knockback:"); StringHelpers.AppendFloat(data, dmgEvent.DamageDesc.Knockback, 2);
			data.Append(",KnockbackDuration:"); StringHelpers.AppendFloat(data, dmgEvent.DamageDesc.KnockbackDuration, 2);
			data.Append(",Health:"); StringHelpers.AppendFloat(data, Health, 2);
			StringHelpers.AppendVector(data, "DamageOrigin", new Vector2(dmgEvent.Origin.X, dmgEvent.Origin.Y), 2);
			data.Append(",Source:"); StringHelpers.AppendInt(data, (dmgSourceOwner != null) ? dmgSourceOwner.NetID : 0);
			AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EFighterEventType.TookDamage, this, attr, (float)dmgEvent.DamageDesc.Type, data);

			// record last damage type and source (if any)
			LastDamagerNetID = (dmgEvent.Source != null) ? dmgEvent.Source.NetID : (short)0;
			LastDamageType = dmgEvent.DamageDesc.Name;
			LastDamageOrigin = dmgEvent.Origin;

			return result;
        } // end of TakeDamage

        private static void CheckSkillShotCommentary(ref DamageEvent dmgEvent, GameWorld world)
        {
            if( null == world.TheCommentaryMgr )
            {
                return;
            }

            Projectile proj = dmgEvent.Source as Projectile;
            if( null != proj )
            {
                if( 0u == proj.ReflectionAttackID )
                {
                    Fighter shooter = proj.Owner;
                    // Grenades need to travel 12 fighter heights and other projectiles 8 heights.
                    // Reflected projectiles (a nonzero ReflectionAttackID) never count.
                    float skillShotScale = (ReplaySystem.EProjectileType.Grenade == ReplaySystem.ClassifyProjectile(proj)) ? (12.0f) : (8.0f);
                    if( (null != shooter) && (proj.TravelDistance > (shooter.PhysicalSize.Y * skillShotScale)) )
                    {
                        float lenSq = proj.Velocity.LengthSquared();
                        // Velocities with a squared length at or below 0.01 are skipped to avoid
                        // dividing by a near-zero length.
                        if( lenSq > 0.01f )
                        {
                            Vector3 dir = proj.Velocity / (float)Math.Sqrt(lenSq);
                            float dot = Math.Abs( Vector3.Dot( dir, Vector3.Normalize(shooter.Transform.Right) ) );
                            // A dot product under 0.96 means the flight is more than about 16
                            // degrees off the shooter's horizontal axis, so straight shots are
                            // excluded.
                            if( dot < 0.96f )
                            {
                                world.TheCommentaryMgr.OnSkillShot(world, shooter);
                            }
                        }
                    }
                }
            }
        } // CheckSkillShotCommentary

		private void ApplyDamageVisuals()
		{
        } // end of ApplyDamageVisuals

		private void Stun()
		{
			// just set attack down timer and cause him to stop trying to run
			Controller.DisableInputForDuration(0.25f);
			DesiredLateralMovement = 0.0f;
            // This only raises the cooldown to at least 3 and never shortens a longer one.
            Controller.AttackCooldownTimer = Math.Max(Controller.AttackCooldownTimer, 3);
        } // end of Stun

        public void SetKnockback(Vector2 knockbackVec, float duration)
        {
            KnockbackVector = knockbackVec;
            Velocity2D = KnockbackVector;
            PreCollisionVelocity = Velocity2D;
            KnockbackTimeRemaining = duration;
            SetAirbourne();
        }

        // Set the Model for this Fighter
        public void SetModel(Microsoft.Xna.Framework.Graphics.Model model)
        {
            RenderModel.SetModel(model);
            RenderModel.SetToBindPose();
        } // end of SetModel

        public void AddHealth(float hitpoints)
        {
            // Healing is capped at MaxHealth; a negative amount is not clamped at 0 here.
            Health = Math.Min(Health + hitpoints, MaxHealth);

            // if we'e fully healed, ensure normal HP state visuals
            if (Health >= MaxHealth)
            {
                ApplyVisuals((FighterVisualProperties)CharacterDef.Asset.Visuals);
            } // end of if (Health >= MaxHealth)

			// analytics
			AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EFighterEventType.TookDamage, this, "AddHealth", hitpoints);
		} // end of AddHealth

        public Vector3 GetMaximalSkeletonBounds()
        {
            return new Vector3(PhysicalSize, 0);
        }

        private void AddLocationHistoryEntry()
        {
            LocationHistory[LocationHistoryIndex].WorldLocation = Location;

            Vector2 localLocation = Location;
            bool bLocalSpaceParented = IsAttachedToAny();
            if (bLocalSpaceParented)
            {
                // While attached, the local location is relative to the parent; while grounded it
                // is relative to the supporting block; otherwise it stays in world space.
                localLocation = Vector2.Transform(Location, AttachedTo.GetInvTransform());
            }
            else if ((Fighter.EGroundInteractionState.Airbourne != GroundState) && (null != GroundPlane.Block))
            {
                localLocation = Vector2.Transform(Location, GroundPlane.Block.GetInvTransform());
            }

            LocationHistory[LocationHistoryIndex].LocalLocation = localLocation;
            // LocationHistory is a ring buffer; GetLastWorldLocation reads the slot just before
            // the write index, with wrap-around.
            LocationHistoryIndex = (LocationHistoryIndex + 1) % LocationHistoryDepth;
        }

        public Vector2 GetLastWorldLocation()
        {
            int prevIndex = (LocationHistoryIndex - 1 + LocationHistoryDepth) % LocationHistoryDepth;
            return LocationHistory[prevIndex].WorldLocation;
        } // end of GetLastWorldLocation

        // called to initialize one of our dynamic blocks to push/drag us around
        public void AttachBlock(Arena.CollisionBlock block)
        {
            if (null == AttachedBlocks) AttachedBlocks = new GameWork.DynamicArray<BlockAttachment>();
            Matrix blockTransform, invMyTransform;
            block.GetTransform(out blockTransform);
            GetInvTransform(out invMyTransform);
            BlockAttachment attachment;
            attachment.Block = block;
            attachment.RelativeTransform = blockTransform * invMyTransform;
            AttachedBlocks.Add(attachment);
        } // end of AttachBlock

        public void DetachBlock(Arena.CollisionBlock block)
        {
            // Only the first matching attachment is removed, so a block attached twice needs two
            // calls.
            for (int i = 0; i < AttachedBlocks.Count; ++i)
            {
                if (block == AttachedBlocks[i].Block)
                {
                    AttachedBlocks.Remove(i);
                    return;
                }
            }
        } // end of DetachBlock

        public void UpdateWeaponLogic(GameWorld world, float deltaTime)
        {
            // update any shooting weaons we have
            for (int i = 0; i < Inventory.ShootingWeapons.Count; ++i)
            {
                ShootingWeapon weapon = Inventory.ShootingWeapons[i];
                if (null != weapon)
                {
                    weapon.Update(this, world, deltaTime);
                }
            } // end of foreach weapon

            // update grenades
            if (Inventory.HasGrenades() && Inventory.EquippedGrenadeIndex >= 0)
            {
                ProjectileWeapon grenade = Inventory.Grenades[Inventory.EquippedGrenadeIndex];

                // if we are charging a grenade, animate
                if (bChargingGrenade)
                {
                    GrenadeChargeTime += deltaTime;
                    // Charge builds in units of GrenadeChargeDuration, so after one full duration
                    // AccumulatedGrenadeCharge has grown by 1.
                    AccumulatedGrenadeCharge += deltaTime / Controller.Settings.GrenadeChargeDuration;
                    ApplyGrenadeCharge();
                }

                // update drawables and other thinks
                grenade.Update(this, world, deltaTime);
            } // end of if (Inventory.HasGrenades)

            // melee weapon
            if (bMeleeing)
            {
                UpdateMeleeAttack_Phase1(world, deltaTime, true);
            } // end of if (IsMeleeing())
            else
            {
                MeleeCooldownTimer = Math.Max(MeleeCooldownTimer - deltaTime, 0.0f);
            }
        } // end of UpdateWeaponLogic

        public void UpdateWeaponCollision(GameWorld world, float deltaTime)
        {
            for (int i = 0; i < Inventory.MeleeWeapons.Count; ++i)
            {
                MeleeWeapon weapon = Inventory.MeleeWeapons[i];
                if ((null != weapon) && weapon.IsActive())
                {
                    weapon.DoStatusUpdate(world, deltaTime);
                }
            } // end of for

            // The melee state is captured before phase 2 runs, since phase 2 may end the attack.
            bMeleeingAtWeaponCollisionTime = IsMeleeing();
            if (IsMeleeing())
            {
                UpdateMeleeAttack_Phase2(world, deltaTime, true);
            } // end of if (IsMeleeing())

            for (int i = 0; i < Inventory.MeleeWeapons.Count; ++i)
            {
                MeleeWeapon weapon = Inventory.MeleeWeapons[i];
                if ((null != weapon) && weapon.IsActive())
                {
                    weapon.Update(world, deltaTime);
                }
            } // end of for
        } // end of UpdateWeaponCollision

        public void DoMeleeWeaponDamage(GameWorld world, float deltaTime)
        {
            if (IsMeleeing())
            {
                MeleeWeapon weapon = Inventory.EquippedMeleeWeapon;
                DoMeleeCollision(world, deltaTime, weapon, CollisionQueryFlags.Fighters
                    | CollisionQueryFlags.PhysObjects | LayersToCollideAgainst);
                weapon.PreviousCollisionTransform = weapon.CollisionMesh.TransformMatrix;
            } // end of if (IsMeleeing())
        } // end of DoMeleeWeaponDamage

        public void ApplyGrenadeCharge()
        {
            ProjectileWeapon grenade = Inventory.Grenades[Inventory.EquippedGrenadeIndex];

            // if we're charging up, calculate the appropriate explosion scale...
            double increments = (Controller.Settings.GrenadeChargeScale - 1.0f) / Controller.Settings.GrenadeChargeIncrement;
            double explosionScale = Math.Truncate(AccumulatedGrenadeCharge / increments) * increments;
            grenade.ExplosionScale = (float)Math.Min(1.0 + explosionScale, Controller.Settings.GrenadeChargeScale);
        } // end of ApplyGrenadeCharge

        private void DrawChargingGrenade(GameWorld world, float deltaTime)
        {
            SpriteBatcher2DControlProxy sb = world.Scene.SpriteBatcher;

            Vector3 center = CollisionMesh.WorldSpaceBoundingSphere.Center;
            Vector2 center2D = new Vector2(center.X, center.Y);
			ProjectileWeapon grenade = Inventory.Grenades[Inventory.EquippedGrenadeIndex];

            // color is interpolated from white to red as it fills up
            Color startColor = Color.White;
            Color endColor = Color.Red;

            float alpha = 1.0f;
            // normalizedCharge is 0 at scale 1 and 1 at full GrenadeChargeScale. chargeRatio
            // subtracts 0.2, so the red tint starts only after the first 20 percent.
            float normalizedCharge = (grenade.ExplosionScale - 1.0f) / (Controller.Settings.GrenadeChargeScale - 1.0f);
            float chargeRatio = 1.0f;

            if (grenade.ExplosionScale >= Controller.Settings.GrenadeChargeScale)
            {
                chargeRatio = 1.0f;
            }
            else
            {
                double increments = (Controller.Settings.GrenadeChargeScale - 1.0f) / Controller.Settings.GrenadeChargeIncrement;

                // alpha in [0.2 - 1.0] (uniformly) before chargeRatio tops out
                double angle = 0.5 * Math.PI * AccumulatedGrenadeCharge / increments;
                double sinAngle = Math.Sin(angle);
                // sin squared pulses between 0 and 1 once per charge step, so alpha ranges from
                // 0.2 to 1 (0.2 + 1 is clamped to 1).
                alpha = (float)MiscMath.Clamp(0.2 + (sinAngle * sinAngle), 0.0, 1.0);
                chargeRatio = MiscMath.Clamp(normalizedCharge - 0.2f, 0.0f, 1.0f);
            }

            Color modColor = Color.Lerp(startColor, endColor, chargeRatio);
            modColor.A = (byte)(alpha * 255.0f);

            // draw sprite in front, centered on player
            uint objectId = 0;
            uint textureId = sb.RegisterTexture(grenade.ProjWeapTemplate.Projectile.Texture);
            sb.DrawSprite(objectId, textureId, 255u, center2D,
                new Vector2(this.PhysicalSize.Y), new Vector2(1, 0), modColor);
        } // end of DrawChargingGrenade

        public Vector2 GetAimingCenter()
        {
            float forwardOffsetRadiusScale = 1.00f;
            float forwardOffsetRadius = GroundedCollisionMesh.WorldSpaceBoundingSphere.Radius * forwardOffsetRadiusScale;
            // The aim center lies one grounded bounding radius along local +Y from the fighter's
            // origin.
            Vector2 aimingCenter = new Vector2(0.0f, forwardOffsetRadius);
            Vector2 aimingCenterXf = Vector2.Transform(aimingCenter, Transform);
            return aimingCenterXf;
        } // end of GetAimingCenter

        public Matrix GetShootingWeaponTransform(ShootingWeapon weapon)
        {
            Vector3 aimDir;
            if (bUseAimOverride)
            {
                aimDir = new Vector3( (float)Math.Cos(AimOverrideAngle), (float)Math.Sin(AimOverrideAngle), 0.0f);
            }
            else
            {
                if (null != weapon && EAmmoType.FragGrenade == weapon.Template.AmmoType)
                {
                    aimDir = new Vector3(GetGrenadeThrowingVector(), 0.0f);
                }
                else
                {
                    aimDir = new Vector3(GetShootingVector(), 0.0f);
                }
            }
            return GetAimingTransform(aimDir);
		} // end of GetShootingWeaponTransform

		private Matrix GetAimingTransform(Vector3 aimDir)
		{
			// translate to just forward of the player, adjusted in fighter's aim direction
			// if we just use the collision sphere, then we end up with the hand somewhere too high from the ground
			Vector3 aimingCenter = new Vector3(GetAimingCenter(), 0.0f);
			float forwardOffsetRadius = GroundedCollisionMesh.WorldSpaceBoundingSphere.Radius * 0.3f;

			// if we're standing on the floor and aiming down a bit,
			// we want to move the gun forward to account for the fatness of our legs :)
			Vector3 offsetDir = aimDir;
			// Only while running, the downward part of the aim is removed from the offset so the
			// weapon sits forward of the legs and not inside them.
			if (EGroundInteractionState.Running == GroundState)
			{
				float downDot = Vector3.Dot(offsetDir, Transform.Down);
				float rightDot = Vector3.Dot(offsetDir, Transform.Right);
				// If the aim has no rightward component, offsetDir falls back to Right, because
				// removing the down part could otherwise leave a zero vector and Normalize would
				// give NaN.
				if (0.0f == rightDot)
				{
					offsetDir = Transform.Right;
				}
				else
				{
					offsetDir = Vector3.Normalize(offsetDir - Transform.Down * Math.Max(downDot, 0.0f));
				}
			}

			Vector3 forwardOffset = offsetDir * forwardOffsetRadius;
			aimingCenter += forwardOffset;

			Matrix weaponTransform = Matrix.CreateTranslation(aimingCenter);

			weaponTransform.Right = aimDir;
			// Up is Right rotated 90 degrees, giving an orthonormal basis only when aimDir has
			// unit length and lies in the XY plane.
			weaponTransform.Up = new Vector3(-aimDir.Y, aimDir.X, 0.0f);

			return weaponTransform;
        } // end of GetAimingTransform

        // regular shooting always goes in the direction we're forcing our hand towards,
        // so just give the normalized vector that represents that
        public float GetAttackAngle()
        {
            // AimAngle is stored in 0..255 steps, so 255 maps to 2*PI; for example 64 is about
            // 1.577 rad.
            const float scaleToRad = (float)(2.0 * Math.PI / 255.0);
            return AimAngle * scaleToRad;
        } // end of GetAttackAngle

        /// <summary>
        /// Returns the world-space shooting direction, and while running on a surface it clamps the
        /// aim so shots never go into the floor near the edge being aimed toward.
        /// </summary>
        private Vector2 GetShootingVector()
        {
            float attackAngle = GetAttackAngle();

            // special case: force stand on the floor: never shoot into the floor
            if ((EGroundInteractionState.Running == GroundState) && (null != CurrentRunningSurface))
            {
                // these determine the legal limit angle
                double limitAngle = -Math.PI / 2.0;

                // figure out which direction we're shooting in
                int moveDir = ((attackAngle > Math.PI / 2.0) && (attackAngle < Math.PI * 1.5))
                    ? ( 1 ) : ( -1 );

                // figure out end of the edge we're shooting towards -- move around to that edge
                CollisionMesh mesh = CurrentRunningSurface.CollisionMesh;
                Vector3[] points = mesh.Points;
                // Points are walked around the polygon with wrap-around, so the edge end used is
                // CurrentRunningEdge + 1 moving forward, or CurrentRunningEdge itself moving
                // backward.
                int edgeIndex = moveDir > 0
                    ? ( (CurrentRunningEdge + 1) % points.Length )
                    : ( CurrentRunningEdge );
                Vector3 edgePoint = Vector3.Transform(points[edgeIndex], mesh.TransformMatrix);

                // bail if we're too far away from the edge...
                float distanceToEdge = (edgePoint - Transform.Translation).Length();
                if (distanceToEdge > PhysicalSize.Y)
                {
                    limitAngle = 0.0;
                }
                else
                {

                    // cap firing angle to never point below the perpendicular to the player's lines
                    float offsetMagnitude = 0.75f;
                    Vector2 testAttackDirection = Vector2.TransformNormal(
                        new Vector2((float)Math.Cos(attackAngle), (float)Math.Sin(attackAngle)), Transform);
                    Vector3 testOrigin = GetAimingTransform(new Vector3(testAttackDirection, 0.0f)).Translation;

                    // now check movement across points along the ground...
                    float distanceCutoff = PhysicalSize.Y * 4.0f;
                    float distanceTraveled = 0.0f;
                    Vector3 currentPoint = Transform.Translation;
                    // At most LocationHistoryDepth points are examined, whatever the mesh size.
                    int numPointsToCheck = System.Math.Min(points.Length, LocationHistoryDepth);
                    int baseOffsetIndex = (moveDir > 0) ? ((CurrentRunningEdge + 1) % points.Length) : (CurrentRunningEdge);
                    for (int i = 0; i < numPointsToCheck; ++i)
                    {
                        // figure out where this point is, and how far it is from the previous point
                        int curIndex = (baseOffsetIndex + i * moveDir + points.Length) % points.Length;
                        Vector3 worldPoint = Vector3.Transform(points[curIndex], mesh.TransformMatrix);
                        Vector3 deltaVec = worldPoint - currentPoint;
                        float deltaLength = deltaVec.Length();
                        distanceTraveled += deltaLength;

                        // if this is the wrong direction, we've transitioned to a ceiling, abort
                        Vector3 groundNormal = Vector3.Normalize(moveDir * new Vector3(-deltaVec.Y, deltaVec.X, 0.0f));
                        // A segment whose normal points less than 0.1 along Down is treated as the
                        // start of a ceiling or wall, and the walk stops there.
                        if (Vector3.Dot(groundNormal, Transform.Down) < 0.1f)
                        {
                            break;
                        }

                        // otherwise, see if we're blocking the shot...
                        Vector3 originToPointVec = worldPoint - testOrigin;
                        float originToPointLength = originToPointVec.Length();
                        // This is a small rotation in radians (arc length over radius), so nearer
                        // points get a larger 0.75 offset angle.
                        float rotationAngle = offsetMagnitude / originToPointLength;
                        if( moveDir > 0 )
                        {
                            rotationAngle = -rotationAngle;
                        }
                        Matrix rotation = Matrix.CreateRotationZ(rotationAngle);
                        Vector3 testPointOffsetDir = Vector3.TransformNormal(originToPointVec, rotation);
                        Vector3 testLineDir = Vector3.Normalize((-moveDir) * new Vector3(testPointOffsetDir.Y, -testPointOffsetDir.X, 0.0f));
                        Vector3 testPoint = worldPoint - (testOrigin + 1.05f*offsetMagnitude*testLineDir);

                        Vector2 testPointVec = new Vector2(
                            Math.Abs(Vector3.Dot(testPoint, Transform.Right)),
                            Vector3.Dot(testPoint, Transform.Up) );

                        // this ensures that we don't produce NaNs or even negative angles
                        Vector2 correctedTestPointVec = new Vector2(
                            Math.Max(testPointVec.X, 0.01f),
                            testPointVec.Y);
                        double angleOffDownDir = Math.Atan2(correctedTestPointVec.Y, correctedTestPointVec.X);

                        // find the "worst" angle of all of the points along the ground...
                        if (Math.Abs(Math.PI / 2.0 - angleOffDownDir) < Math.Abs(Math.PI / 2.0 - limitAngle))
                        {
                            limitAngle = angleOffDownDir;
                        }

                        currentPoint = worldPoint;

                        // break if we've gone too far down the ground...
                        if ((i > 0) && (distanceTraveled >= distanceCutoff))
                        {
                            break;
                        }
                    } // end of for each point
                } // end of if (distanceToEdge > PhysicalSize.Y)

                // angle is close to the floor, don't let it shoot into it
                if ((attackAngle < limitAngle) || ((attackAngle >= Math.PI * 1.5) && (attackAngle < 2.0 * Math.PI + limitAngle)))
                {
                    attackAngle = (float)limitAngle;
                }
                else if ((attackAngle > Math.PI - limitAngle) && (attackAngle < Math.PI * 1.5))
                {
                    attackAngle = (float)(Math.PI - limitAngle);
                }
            } // end of if (EGroundInteractionState.Running == GroundState)

            Vector2 shootingVector = Vector2.TransformNormal(
                new Vector2((float)Math.Cos(attackAngle), (float)Math.Sin(attackAngle)), Transform);
            return shootingVector;
		} // end of GetShootingVector

		private Vector2 GetGrenadeThrowingVector()
		{
			float attackAngle = GetAttackAngle();

			// special case: force stand on the floor: never shoot into the floor
			if ((EGroundInteractionState.Running == GroundState) && (0.0f != Controller.Settings.MinGrenadeThrowingAngle))
			{
				// these determine the legal limit angle
				double limitAngle = Controller.Settings.MinGrenadeThrowingAngle * Math.PI / 180.0;

				// The grenade clamp uses 1.75*PI and 1.25*PI as boundaries, so the bands differ
				// from GetShootingVector; with MinGrenadeThrowingAngle 10 the limit is about
				// 0.1745 rad.
				if (attackAngle < limitAngle || attackAngle > (Math.PI * 1.75 - limitAngle))
				{
					attackAngle = (float)limitAngle;
				}
                else if( attackAngle > Math.PI - limitAngle && attackAngle < Math.PI * 1.25 )
                {
                    attackAngle = (float)(Math.PI - limitAngle);
                }
			} // end of if (EGroundInteractionState.Running == GroundState)

			Vector2 shootingVector = Vector2.TransformNormal(
				new Vector2((float)Math.Cos(attackAngle), (float)Math.Sin(attackAngle)), Transform);
			return shootingVector;
		} // end of GetGrenadeThrowingVector

		public bool IsPlayingAttackAnimation()
        {
            return null != Animator && Animator.IsPlayingAttackAnimation();
        }

		public bool IsAttackAnimationFullyBlended()
		{
			return null != Animator && Animator.IsAttackAnimationFullyBlended(0.9f);
		}

		/// <summary>
		/// Moves the fighter by a displacement, clamping runaway values so the location stays
		/// finite, then re-orients to gravity and drags every attached block along with it.
		/// </summary>
		public void Move(Vector2 displacement)
        {
            Matrix location = Transform;

            // needed for local space transform
            Matrix invTransform;
            GetInvTransform(out invTransform);

            // if absurdly large numbers pop up, squash them into the range that god intended
            // that way when we transform data to local space, we don't make it an infinity
            const double maximalLocation = (1 << 22);
            double horizontalRatio = 0.0f == displacement.X ? 0.0f : (double)Math.Abs(displacement.Y / displacement.X);
            double verticalRatio = 0.0f == displacement.Y ? 0.0f : (double)Math.Abs(displacement.X / displacement.Y);
            double horzLocation = (0.0f == displacement.X) || (horizontalRatio >= 20.0) ? 0.0f : (double)Location.X / (double)displacement.X;
            double vertLocation = (0.0f == displacement.Y) || (verticalRatio >= 20.0) ? 0.0f : (double)Location.Y / (double)displacement.Y;
            double horzLocationMag = Math.Abs(horzLocation);
            double vertLocationMag = Math.Abs(vertLocation);
            // The ratios compare location to displacement only when neither axis is near-pure
            // motion (ratio under 20), so a tiny off-axis component cannot trigger rescaling by
            // itself. The threshold is 2^22 = 4,194,304.
            if ((horzLocationMag > maximalLocation) || (vertLocationMag > maximalLocation))
            {
                double mostExtremeCoord = (horzLocationMag > vertLocationMag) ? (horzLocationMag) : (vertLocationMag);
                // When the limit is exceeded, the displacement is multiplied by mostExtremeCoord /
                // 2^22; e.g. a ratio of 8,388,608 doubles the displacement before it is added.
                double extremeScale = mostExtremeCoord / maximalLocation;
                double scaledHorzDisp = displacement.X * extremeScale;
                double scaledVertDisp = displacement.Y * extremeScale;
                double newHorzLocation = Location.X + scaledHorzDisp;
                double newVertLocation = Location.Y + scaledVertDisp;
                Location.X = (float)newHorzLocation;
                Location.Y = (float)newVertLocation;

                Logger.Assert(MiscMath.IsFinite(Location), "non-finite Fighter location");
            }
            else
            {
                Location += displacement;
                Logger.Assert(MiscMath.IsFinite(Location), "non-finite Fighter location");
            }

            // Orientation must be resynced before the attached blocks are placed, because their
            // new transforms are built from the updated Transform.
            SynchOrientationToGravity(0.0f);

            if (null != AttachedBlocks)
            {
                for (int i = 0; i < AttachedBlocks.Count; ++i)
                {
                    Arena.CollisionBlock block = AttachedBlocks[i].Block;
                    // RelativeTransform was captured in AttachBlock as block * inverse(fighter),
                    // so multiplying by the current Transform restores the block's pose relative
                    // to the fighter.
                    Matrix blockTransform = AttachedBlocks[i].RelativeTransform * Transform;
                    block.SetTransform(ref blockTransform);
                }
            } // end of for each attached block
        } // end of Move

        // SPAGHETTI: function should not be here (God Object Fighter).
		// use this to generate an oriented bounding box for attacks or projectiles that don't want to get their 
		// dynamic orientation from a stinkin' animation
		public Matrix CreateOrientedTransform(Vector2 right, Vector2 up)
		{
			Matrix transform =
                Matrix.CreateTranslation(new Vector3(Location, 0.0f));

			transform.Right = new Vector3(right, 0.0f);
			transform.Up = new Vector3(up, 0.0f);

			return transform;
		} // end of CreateOrientedTransform

		// SPAGHETTI: function should not be here (God Object Fighter).
        public Matrix CreateGravityOrientedTransform()
        {
            // Right is the gravity direction rotated 90 degrees and Up points against gravity.
            Matrix transform = CreateOrientedTransform(
                new Vector2(-GravityDirection.Y, GravityDirection.X), -GravityDirection);
            return transform;
        } // end of CreateGravityOrientedTransform

    }// end of Fighter class
}
