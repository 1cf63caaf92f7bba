/*
 * Provides per-projectile pooled data and the collision and draw callbacks for thrown melee weapon
 * projectiles. AssignProjectileData takes a pooled data object and borrows a vector field
 * material; ReturnProjectileData hands both back. The static delegates are the template callbacks,
 * and comparing a template's OnHitEntity to HitEntityDelegate is how such projectiles are
 * recognised. Hitting a wall spawns a pickup carrying the weapon. Hitting an entity deflects,
 * returns or catches the weapon, or deals damage. Drawing adds a distortion sprite under the
 * default draw.
 */
using System;
using GameWork;
using GameWork.Graphics;
using Microsoft.Xna.Framework;

using Inversion2D.Camera;

namespace Inversion2D
{
	/// <summary>
	/// Hangs off Projectile.AdditionalData for melee weapon projectiles and carries the thrown
	/// weapon and its distortion material.
	/// </summary>
	public class MeleeWeaponProjectileAdditionalData
	{
		public Material VectorFieldMaterial;
		public MeleeWeapon Weapon;

		/// <summary>
		/// Shared pool; an empty pool gets a fresh object, so taking from it never fails.
		/// </summary>
		private static DynamicArray<MeleeWeaponProjectileAdditionalData>	Pool	= new DynamicArray<MeleeWeaponProjectileAdditionalData>();
		
		public static void AssignProjectileData(Projectile projectile, Fighter owner)
		{
			if(Pool.Count == 0)
				Pool.Add(new MeleeWeaponProjectileAdditionalData());

			MeleeWeaponProjectileAdditionalData data	= Pool.PopLast();
			// Weapon is not set here, so it is null for a fresh object and for a returned one.
			data.VectorFieldMaterial	= Projectile.BorrowVectorFieldMaterial();
			
			projectile.AdditionalData	= data;
		}
		
		public static void ReturnProjectileData(Projectile projectile, Fighter owner)
		{
			// The cast throws unless AdditionalData holds an object of this type, as set by
			// AssignProjectileData.
			MeleeWeaponProjectileAdditionalData data	= (MeleeWeaponProjectileAdditionalData)projectile.AdditionalData;
			Projectile.ReturnVectorFieldMaterial(data.VectorFieldMaterial);
			data.VectorFieldMaterial	= null;
			data.Weapon					= null;
			
			Pool.Add(data);
		}
	}
	
	public static class MeleeWeaponProjectile
	{
		/// <summary>
		/// OnHitEntity is called with a null other during playback, and IsMeleeWeaponProjectile
		/// relies on a template's OnHitEntity being HitEntityDelegate.
		/// </summary>
		public static ProjectileTemplate.DrawFunc	DrawDelegate		= DrawProjectile;
		public static ProjectileTemplate.OnHitFunc	HitEntityDelegate	= OnHitEntity;
		public static ProjectileTemplate.OnHitFunc	HitWallDelegate		= OnHitWall;
		
		public static bool IsMeleeWeaponProjectile(Projectile projectile)
		{
			return projectile.Template.OnHitEntity == HitEntityDelegate;
		}
		
		public static EProjectileCollisionResponse OnHitWall(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
		{
			Vector2 SparkleSize	= new Vector2(2.5f);
			Projectile.SpawnSparkle( self, world, SparkleSize );

			MeleeWeaponProjectileAdditionalData	Data	= (MeleeWeaponProjectileAdditionalData)self.AdditionalData;

			// A quarter turn in radians, passed to SpawnPickup as its deviation.
			const float MAX_DEVIATION = (float)System.Math.PI * .5f;

			float deviation				= MAX_DEVIATION;
			Pickup PickupSpawned		= Projectile.SpawnPickup(self.Template.Pickup, self, other as Arena.CollisionBlock, collisionPlane, deviation, world);

			// SpawnPickup may return null, in which case no pickup carries the weapon.
			if( PickupSpawned != null )
			{
				PickupSpawned.AdditionalData	= Data.Weapon;
			}

			// A wall hit always ends the projectile.
			return EProjectileCollisionResponse.Die;
		}

		public static EProjectileCollisionResponse OnHitEntity(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
		{
			if( other == null && world.TheReplaySystem.IsPlayingBack() )
			{
				// Because OnHitEntity is called every frame when replaying
				// and the other Projectile has likely already disappeared.
				return EProjectileCollisionResponse.None; 
			}

			if(other is Projectile)
			{
				Projectile Other = (other as Projectile);

				// A clash between two melee projectiles only sparkles and plays the sound if the
				// other one still carries damage, but this one is nullified either way.
				if( MeleeWeaponProjectile.IsMeleeWeaponProjectile( Other ) )
				{
					MeleeWeaponProjectileAdditionalData AdditionalData	= (MeleeWeaponProjectileAdditionalData)Other.AdditionalData;
					if(Other.DamageMultiplier != 0 )
					{
						Vector2 sparkleSize	= new Vector2(6.5f);
						Projectile.SpawnSparkle( self, world, sparkleSize );

						self.PlaySound("ReflectedBySword");
					}

					self.NullifyAndFall();
				}
				
				// Non-melee projectiles are passed through.
				return EProjectileCollisionResponse.None;
			}
			else if( other is MeleeWeapon )
			{
				// A nullified projectile, with a multiplier of 0, passes through weapons.
				if( self.DamageMultiplier != 0 )
				{
					MeleeWeapon Other = other as MeleeWeapon;

					if( Other.Owner == self.Owner )
					{
						// Against the owner's own weapon it is ignored for its first 0.25 s, or
						// while the velocity points away from or sideways to the owner (dot
						// product ≤ 0). For example, a projectile flying back toward its owner
						// gives a positive dot product and is deflected.
						if( self.AliveTime < 0.25f || 
							Vector3.Dot( self.Velocity, Other.Owner.CollisionMesh.WorldSpaceBoundingSphere.Center - self.CollisionMesh.WorldSpaceBoundingSphere.Center ) <= 0 )
						{
							return EProjectileCollisionResponse.None;
						}
					}

					Vector2 sparkleSize	= new Vector2(6.5f);
					Projectile.SpawnSparkle( self, world, sparkleSize );

					self.PlaySound("ReflectedBySword");
					self.NullifyAndFall();
				}
				
				return EProjectileCollisionResponse.None;
			}
			else if(other is Fighter)
			{
				MeleeWeaponProjectileAdditionalData AdditionalData	= (MeleeWeaponProjectileAdditionalData)self.AdditionalData;
				ProjectileTemplate template	= self.GetTemplate();

				Fighter f	= (Fighter)other;
				
				// Checked before the owner test, so a falling weapon can be picked up by any
				// fighter with no melee weapons, the owner included.
				if(self.DamageMultiplier == 0 && f.Inventory.MeleeWeapons.Count == 0)
				{
					MeleeWeaponPickupTemplate.AddWeaponToFighterInventory(f, AdditionalData.Weapon);
					
					return EProjectileCollisionResponse.Die;
				}
				
				// A live projectile never damages its own owner.
				if(f == self.Owner)
					return EProjectileCollisionResponse.None;
				
				
				// With friendly fire off, a teammate catches the projectile once it has had frames
				// without collision and more than 0.1 s has passed since its last collision. Until
				// then it passes through them.
				if(f != null && GameGlobalSettings.GameOptions.FriendlyFire == EYesNo.No && f.GetTeam() == self.Owner.GetTeam() )
				{
					if( self.bHasHadNonCollisionFrames && self.TimeSinceCollision > 0.1f )
					{
						// Restore the ammo
						if(-532471 != f.Inventory.AmmoCount[0])
							f.Inventory.AmmoCount[0]++;

						self.PlaySound("Caught");
						return EProjectileCollisionResponse.Die;
					}
					else
						return EProjectileCollisionResponse.None;
				}
				
				// Damage comes from the template, scaled by DamageMultiplier and originating at
				// the projectile's center. The projectile keeps flying after the hit.
				DamageEvent dmgEvent		= new DamageEvent();
				dmgEvent.Source				= self;
				dmgEvent.AttackID			= self.AttackID;
				dmgEvent.ReflectionAttackID	= self.ReflectionAttackID;
				
				dmgEvent.DamageDesc			= new DamageDescriptor();
				dmgEvent.DamageDesc.Filter	= EDamageRecipient.All;
				dmgEvent.DamageDesc.Type	= EDamageType.Default;

				dmgEvent.DamageDesc.DamageAmount	= template.DefaultDamage;
				dmgEvent.DamageDesc.Knockback		= template.Knockback;
				dmgEvent.DamageDesc.KnockbackDuration	= template.KnockbackDuration;
				dmgEvent.DamageDesc.PopUp			= template.PopUp;
				// Requires Data.Weapon to be set, since its damage name is read.
				dmgEvent.DamageDesc.Name			= AdditionalData.Weapon.Damage.Name;
				
				dmgEvent.DamageScale		= self.DamageMultiplier;
				
				dmgEvent.Origin				= self.CollisionMesh.WorldSpaceBoundingSphere.Center;
				
				f.TryTakeDamage( ref dmgEvent, world );
				
				return EProjectileCollisionResponse.None;
			}
			else
			{
				return EProjectileCollisionResponse.None;
			}
		}

		/// <summary>
		/// The distortion sprite is submitted before the projectile's own draw.
		/// </summary>
		public static void DrawProjectile( Projectile self, Scene scene )
		{		
			DrawParticleDistortionSprite(self, scene);
			self.DefaultDraw(scene);		
		}

		private static void DrawParticleDistortionSprite(Projectile self, Scene scene)
		{
			// The distortion is three times the sprite size; a 1×0.5 sprite gives 3×1.5 and
			// InvRadius = 1/3.
			Vector2 DistortionSize	= self.Template.SpriteSize * 3.0f;
			
			MeleeWeaponProjectileAdditionalData	Data	= (MeleeWeaponProjectileAdditionalData)self.AdditionalData;
			Material	VectorFieldMat	= Data.VectorFieldMaterial;
			VectorFieldMat.SetVectorParameter("Origin", new Vector4( self.Transform.Translation, 1.0f ) );
			VectorFieldMat.SetFloatParameter("InvRadius", 1.0f / DistortionSize.X );
			VectorFieldMat.SetFloatParameter("Scale", -1000.0f);

			Vector2	ProjectilePosition	= new Vector2( self.Transform.Translation.X, self.Transform.Translation.Y );
			// The sprite is oriented along the projectile's Right axis projected onto the XY
			// plane.
			Vector2	ProjectileRight		= new Vector2( self.Transform.Right.X, self.Transform.Right.Y );

			uint	MatId	= scene.SpriteBatcher.RegisterMaterial(VectorFieldMat);
			scene.SpriteBatcher.DrawSprite(MatId, 0, (byte)RenderLayers.ParticleDistortion, 
										RenderCamera.ERenderPass.Regular, ProjectilePosition, DistortionSize, ProjectileRight, Color.White);
		}
	}
}
