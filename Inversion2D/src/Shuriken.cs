/*
 * Supplies the hit and draw callbacks for the shuriken projectile, exposed as static delegates for
 * a projectile template. A wall hit always kills the projectile, first spawning a sparkle and,
 * under the stick-to-walls options, a pickup. An entity hit is decided by what was struck: other
 * projectiles, melee weapons, non-fighters, the owner, teammates and damageable fighters each get
 * their own response. Drawing adds a distortion sprite before the default draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Serialization;

namespace Inversion2D
{
	public static class Shuriken
	{
		// Note: Unlike most OnHitEntity/OnHitWall deleages, the projectile may actually be self here, since this is the scissors
		// projectile's OnHitEntity delegate.
		static public bool IsShuriken(Projectile projectile)
		{
			// Recognises a shuriken by its template's hit callback matching this class's delegate,
			// not by any type or name.
			return Shuriken.HitEntityDelegate == projectile.Template.OnHitEntity;
		}

		public static EProjectileCollisionResponse OnHitWall(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
		{
			Vector2 worldPos = new Vector2(self.Transform.Translation.X, self.Transform.Translation.Y);
			SpawnShurikenHitWallSparkle(world, worldPos);

            Arena.CollisionBlock block = other as Arena.CollisionBlock;
            // A pickup is left only when sticking is enabled, ammo is finite, and the block deals
            // neither initial nor ongoing damage.
            if (EYesNo.Yes == GameGlobalSettings.GameOptions.ScissorsStickToWalls && GameGlobalSettings.GameOptions.StartingScissorsCount != EWeaponAmmoCount.Infinite
                && block != null && block.DamagePerSecond.DamageAmount == 0.0f && block.InitialDamage.DamageAmount == 0.0f
                && !GameWork.PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.107f))
            {
	            if (!world.TheReplaySystem.IsPlayingBack() || world.TheReplaySystem.ReplayVersion < 6) // this conveniently replicates the previously released bug
	            {
                    Projectile.SpawnPickup(self.Template.Pickup, self, other as Arena.CollisionBlock, collisionPlane, 0.0f, world);
	            }
            }

			// Returned whether or not a pickup was spawned.
			return EProjectileCollisionResponse.Die;
		}

		public static void SpawnShurikenHitWallSparkle(GameWorld world, Vector2 center)
		{
			Vector2 size = new Vector2(2.5f);
			Projectile.SpawnSparkle(world, center, size);
		}

		public static EProjectileCollisionResponse OnHitEntity(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
		{
			if (null == other && world.TheReplaySystem.IsPlayingBack())
			{
				// we don't do this during normal playback because the old code would disable it anyway when deserializing
				return EProjectileCollisionResponse.None;
			}
			
			var otherProjectile = other as Projectile;
			if (null != otherProjectile)
			{
				// Another shuriken or a soccer ball is ignored, a melee weapon projectile makes
				// this one drop harmlessly, and any other projectile kills it.
				if (IsShuriken(otherProjectile) || SoccerBall.IsSoccerBall(otherProjectile))
				{
					return EProjectileCollisionResponse.None;
				}

                if (MeleeWeaponProjectile.IsMeleeWeaponProjectile(otherProjectile))
                {
                    self.NullifyAndFall();
                    return EProjectileCollisionResponse.None;
                }

                // not a projectile we know about - die
				return EProjectileCollisionResponse.Die;
			}

			// Striking a melee weapon reflects the shuriken and notifies the weapon's owner.
			if (other is MeleeWeapon)
			{
				var meleeWeapon = (other as MeleeWeapon);
				if (meleeWeapon.Owner == self.Owner)
				{
					// don't reflect back at ourselves unless we cross the threshold, to prevent jitteriness
					if (self.AliveTime < 0.25f || Vector3.Dot(self.Velocity, meleeWeapon.Owner.CollisionMesh.WorldSpaceBoundingSphere.Center - self.CollisionMesh.WorldSpaceBoundingSphere.Center) <= 0)
					{
						return EProjectileCollisionResponse.None;
					}
				}

				// Reached by any other owner's weapon, or by the thrower's own weapon once the
				// shuriken is at least 0.25 s old and heading toward the thrower.
				meleeWeapon.Owner.NoteShurikenReflection();
				return EProjectileCollisionResponse.ReflectAttack;
			}

			if (!TypeHelpers.IsA(other, typeof(Fighter)))
			{
				return EProjectileCollisionResponse.None; // Projectiles don't do much to random gameObjects....
			}

			var template = self.GetTemplate();
			var otherFighter = other as Fighter;
			if (otherFighter == self.Owner)
			{
				return EProjectileCollisionResponse.None; // can't shoot yourself....
			}

			if (null != otherFighter && EYesNo.Yes != GameGlobalSettings.GameOptions.FriendlyFire
				&& otherFighter.GetTeam() == self.Owner.GetTeam())
			{
				// Teammates catch it only after it has had collision-free frames and more than 0.1
				// s since its last collision; earlier contacts pass through.
				if (self.bHasHadNonCollisionFrames && self.TimeSinceCollision > 0.1f)
				{
					// Ammo slot 0 is incremented unless it holds -532471.
					if (-532471 != otherFighter.Inventory.AmmoCount[0])
					{
						otherFighter.Inventory.AmmoCount[0]++;

					}

					self.PlaySound("Caught");
					return EProjectileCollisionResponse.Die;
				}
				else
				{
					return EProjectileCollisionResponse.None;
				}
			}

			// Damage values come from the template, are scaled by the projectile's multiplier, and
			// originate at the projectile's bounding-sphere center.
			DamageEvent dmgEvent = new DamageEvent();
			dmgEvent.Source = self;
			dmgEvent.AttackID = self.AttackID;
			dmgEvent.ReflectionAttackID = self.ReflectionAttackID;
			dmgEvent.DamageDesc = new DamageDescriptor();
			dmgEvent.DamageDesc.Filter = EDamageRecipient.All;
			dmgEvent.DamageDesc.Type = EDamageType.Default;
			dmgEvent.DamageDesc.DamageAmount = template.DefaultDamage;
			dmgEvent.DamageDesc.Knockback = template.Knockback;
			dmgEvent.DamageDesc.KnockbackDuration = template.KnockbackDuration;
			dmgEvent.DamageDesc.PopUp = template.PopUp;
			dmgEvent.DamageDesc.Name = "Shuriken";

			dmgEvent.DamageScale = self.DamageMultiplier;
			dmgEvent.Origin = self.CollisionMesh.WorldSpaceBoundingSphere.Center;

			otherFighter.TryTakeDamage(ref dmgEvent, world);
			return EProjectileCollisionResponse.Die;
		}

		/// <summary>
		/// HitEntityDelegate is the value IsShuriken compares templates against.
		/// </summary>
		static public ProjectileTemplate.DrawFunc DrawDelegate = DrawProjectile;
		static public ProjectileTemplate.OnHitFunc HitEntityDelegate = OnHitEntity;
		static public ProjectileTemplate.OnHitFunc HitWallDelegate = OnHitWall;

		static public void DrawProjectile(Projectile self, Scene scene)
		{
			// The distortion sprite is queued before the projectile's own default drawing.
			DrawParticleDistortionSprite(self, scene);

			self.DefaultDraw(scene);
		}

		private static void DrawParticleDistortionSprite(Projectile self, Scene scene)
		{
			// The distortion covers three times the sprite size and InvRadius uses its width, so a
			// 4-wide sprite gives a size of 12 and an InvRadius of 1/12.
			Vector2 size = self.Template.SpriteSize * 3.0f;

			// AdditionalData must hold a Material here; the cast fails otherwise.
			Material distortMaterial = (Material)self.AdditionalData;

			distortMaterial.SetVectorParameter("Origin", new Vector4(self.Transform.Translation, 1.0f));
			distortMaterial.SetFloatParameter("InvRadius", 1.0f / size.X);
			distortMaterial.SetFloatParameter("Scale", -1000.0f);

			Vector2 worldPos = new Vector2(self.Transform.Translation.X, self.Transform.Translation.Y);
			Vector2 dir = new Vector2(self.Transform.Right.X, self.Transform.Right.Y);
			uint materialIndex = scene.SpriteBatcher.RegisterMaterial(distortMaterial);
			scene.SpriteBatcher.DrawSprite(materialIndex, 0/*depth*/, 1 << 4/*PARTICLE_ANY*/, RenderCamera.ERenderPass.Regular,
				worldPos, size, dir, Color.White);
		}
	}
}
