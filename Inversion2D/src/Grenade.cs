/*
 * Grenade behaviour supplied as static callbacks that a ProjectileTemplate stores as delegates,
 * with IsGrenade recognizing a grenade by its OnHitEntity callback. On a hit the grenade is caught
 * by its owner or a protected teammate, reflected by melee swings, set off by shurikens, melee
 * projectiles, soccer balls and enemy fighters, and bounces otherwise. An explosion spawns a short
 * vector-field sprite from a borrowed material plus an ink particle batch, then runs the default
 * explosion. Init has to run before any explosion so the sprite callbacks exist.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Audio;
using GameWork.Graphics;

namespace Inversion2D
{
    public class Grenade
    {
        public static ProjectileTemplate.SpawnFunc SpawnDelegate = new ProjectileTemplate.SpawnFunc(OnSpawn);
        public static ProjectileTemplate.DieFunc DieDelegate = new ProjectileTemplate.DieFunc(OnDie);
        public static ProjectileTemplate.ExplodeFunc ExplodeDelegate = new ProjectileTemplate.ExplodeFunc(OnExplode);
        public static ProjectileTemplate.DrawFunc DrawDelegate = new ProjectileTemplate.DrawFunc(DrawProjectile);
        public static ProjectileTemplate.OnHitFunc HitEntityDelegate = new ProjectileTemplate.OnHitFunc(OnHitEntity);
        public static ProjectileTemplate.OnHitFunc HitWallDelegate = new ProjectileTemplate.OnHitFunc(OnHitWall);

        public static bool IsGrenade(Projectile projectile)
        {
            // Delegate equality compares method and target, so any template whose OnHitEntity
            // points at Grenade.OnHitEntity counts, even through another delegate instance.
            return HitEntityDelegate == projectile.Template.OnHitEntity;
        }

        public static void OnSpawn(Projectile projectile, Fighter owner)
        {
            Projectile.AssignVectorFieldMaterial(projectile, owner);
        }

        public static void OnDie(Projectile projectile, Fighter owner)
        {
            Projectile.UnassignVectorFieldMaterial(projectile, owner);
        }

        public static SoundClip GetCollisionSound(Projectile self, GameWorld world, object other, EProjectileCollisionResponse response)
        {
            if (response != EProjectileCollisionResponse.None)
                return self.GetCollisionSoundFromLibrary(other, response);
            else
                return new SoundClip();
        }

        public static EProjectileCollisionResponse OnHitWall(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
        {
            Fighter owner = self.Owner;
            if (null != owner)
            {
                // diff points from the grenade to its owner; a negative dot product means the
                // owner is moving toward the grenade, so a quarter of the owner's velocity is
                // added to judge where the owner is about to be.
                Vector3 diff = owner.CollisionMesh.WorldSpaceBoundingSphere.Center - self.CollisionMesh.WorldSpaceBoundingSphere.Center;
                if (Vector3.Dot(diff, owner.Velocity) < 0.0f)
                    diff += owner.Velocity * 0.25f; // in reality the grenade is probably still going to collide sometime in the next frame...
                float d2 = diff.LengthSquared();

                float ownerCollisionRadius = self.GetExplosionRadius();
                // The threshold is the explosion radius plus 60% of the owner's height: radius 1
                // and height 2 give 2.2, so a wall hit within 2.2 of the owner, before the grenade
                // has travelled 2.2, bounces instead of taking the default response.
                float collisionDist = ownerCollisionRadius + owner.PhysicalSize.Y * 0.6f;

                if(d2 < collisionDist * collisionDist && self.TravelDistance < collisionDist) 
                    return EProjectileCollisionResponse.Bounce;
            }
            return self.GetDefaultCollisionResponse(world, other, ref collisionPlane);
        }

        public static EProjectileCollisionResponse OnHitEntity(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
        {
            Fighter fighter = other as Fighter;
            // Self hits, and with friendly fire off teammate hits, are handled as catches. If
            // other is not a fighter, fighter is null here and no catch happens.
            if ((null != fighter && fighter == self.Owner) || (null != fighter && 0 == GameGlobalSettings.GameOptions.FriendlyFire && fighter.GetTeam() == self.Owner.GetTeam()))
            {
                // A catch needs at least one frame without collision and over 0.1 s since the last
                // collision, so right after a throw this returns None. A caught grenade adds one
                // frag grenade to the catcher unless the slot holds -532471, plays "Caught" and
                // dies.
                if (self.bHasHadNonCollisionFrames && self.TimeSinceCollision > 0.1f)
                {
                    if (-532471 != fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade])
                        fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade]++;
                    self.PlaySound("Caught");
                    return EProjectileCollisionResponse.Die;
                }
                return EProjectileCollisionResponse.None;
            }
            else if (other is Projectile)
            {
                Projectile projectile = other as Projectile;
                // A shuriken or melee-weapon projectile first makes its own owner the grenade's
                // owner, then the grenade explodes; a soccer ball explodes it with no owner change
                // and any other projectile bounces it.
                if (Shuriken.IsShuriken(projectile) || MeleeWeaponProjectile.IsMeleeWeaponProjectile(projectile))
                {
                    self.SetOwner(projectile.Owner); // We become the new owned
                    return EProjectileCollisionResponse.Explode;
                }
                else if (SoccerBall.IsSoccerBall(projectile))
                    return EProjectileCollisionResponse.Explode;
                else
                    return EProjectileCollisionResponse.Bounce;
            }
            else if(other is MeleeWeapon && self.TimeSinceCollision > 0.1f)
            {
                // This reflection applies only more than 0.1 s after the previous collision;
                // otherwise a MeleeWeapon falls through to the final branch.
                MeleeWeapon melee = other as MeleeWeapon;
                Fighter fighter2 = melee.Owner;
                Vector2 attackVector = fighter2.MeleeAttackVector;
                float x = Vector3.Dot(self.Velocity, fighter2.Transform.Right);
                float y = Vector3.Dot(self.Velocity, fighter2.Transform.Up);
                // The new velocity is built in the swinger's right/up frame. A sideways swing
                // gives 40 times the attack's X and a vertical 3 against the current vertical
                // motion: attack (1,0) on a grenade falling at y = -5 yields (40, 3). Otherwise
                // only Y is used: attack (0,-1) yields (0, -40).
                if (Math.Abs(attackVector.X) > 0.0f)
                {
                    x = attackVector.X * 40.0f;
                    y = -Math.Sign(y) * 3;
                }
                else // Up or down
                {
                    y = attackVector.Y * 40.0f;
                    x = 0.0f;
                }

                Vector3 newVel = (x * fighter2.Transform.Right) + (y * fighter2.Transform.Up);
                newVel.Z = 0.0f;
                self.SetVelocity(newVel);
                
                // The swinger becomes owner and the reflection counts toward BounceCount; the
                // result is None since the velocity was set directly.
                self.BounceCount++;
                self.ReflectionAttackID = melee.AttackID; // ID of the melee attack that caused this reflection
                self.SetOwner(fighter2);
                self.PlayCollisionSoundFromLibrary(other, EProjectileCollisionResponse.Bounce);
                return EProjectileCollisionResponse.None;
            }
            else
            {
                // Remaining bounces are used first, and against a fighter only with
                // bBounceOffFighters. After that a grenade that CanDie explodes on a fighter other
                // than its owner and returns None on anything else.
                if (self.Template.BounceCount > self.BounceCount)
                {
                    if (self.Template.bBounceOffFighters || !(other is Fighter))
                        return EProjectileCollisionResponse.Bounce;
                }
                if (!self.CanDie())
                    return EProjectileCollisionResponse.None;
                if (other == self.Owner)
                {
                    if (false == self.bHasHadNonCollisionFrames)
                        return EProjectileCollisionResponse.None;

                    bool bCloseToFighter = self.TravelDistance < self.Owner.PhysicalSize.Y;
                    if (bCloseToFighter)
                        return EProjectileCollisionResponse.None;
                }
                else if(other is Fighter)
                    return EProjectileCollisionResponse.Explode;
            }
            return EProjectileCollisionResponse.None;
        }

        public static void OnExplode(Projectile self, GameWorld world, object other)
        {
            // The material is borrowed from Projectile and handed back by
            // FinishExplosionFieldSprite when the sprite finishes.
            Material mat = Inversion2D.Projectile.BorrowVectorFieldMaterial();
            mat.Effect = "VectorField.fx";
            mat.Technique = "AdditiveSphereTechnique";

            // The field spans three times the explosion radius: radius 2 gives a 6-unit sprite
            // with InvRadius 1/6.
            float explosionRadius = self.GetExplosionRadius() * 3.0f;
            mat.SetVectorParameter("Origin", new Vector4(self.Transform.Translation, 1.0f));
            mat.SetFloatParameter("InvRadius", 1.0f / explosionRadius);
            mat.SetFloatParameter("Scale", 10.0f);
            Vector3 transform = self.Transform.Translation;
            Vector2 location = new Vector2(transform.X, transform.Y);
            Vector3 right = self.Transform.Right;
            Vector2 fwd = new Vector2(right.X, right.Y);
            Sprite2DAnimating animSprite = world.Scene.SpawnAnimatingSprite(location, new Vector2(explosionRadius), fwd, RenderCamera.ERenderPass.Regular, (uint)RenderLayers.Effect, mat, "", Color.White, 0.6f, false);
            animSprite.OnUpdate = ExplosionFieldUpdateDelegate;
            animSprite.OnFinished = ExplosionFieldFinishDelegate;

            GpuParticleSimulation.SpawnBatch simSpawnBatch = new GpuParticleSimulation.SpawnBatch();
            simSpawnBatch.Center = location;
            simSpawnBatch.Extents = new Vector2(self.Template.ExplosionRadius * 0.01f); // reduced radius to ensure that the outer-most faction flag stays along the bomb's radius
            // The batch holds 64 particles when the ink renderer simulates on the CPU and 256
            // otherwise; with no ink renderer it is built but not queued.
            simSpawnBatch.Count = null != world.TheArena.InkRenderer && world.TheArena.InkRenderer.bCPUSimulation ? 64 : 256;
            if(null != world.TheArena.InkRenderer)
                world.TheArena.InkRenderer.SpawnBatches.Add(simSpawnBatch);

            self.DefaultExplode(world);
        }

        /// <summary>
        /// Filled by Init; until then explosion sprites get null callbacks, and the borrowed
        /// material is not returned.
        /// </summary>
        private static Sprite2DAnimating.SpriteFunc ExplosionFieldUpdateDelegate;
        private static Sprite2DAnimating.SpriteFunc ExplosionFieldFinishDelegate;
        
        private static void UpdateExplosionFieldSprite(Sprite2DAnimating self, float deltaTime, Scene scene)
        {
            self.Material.SetVectorParameter("Origin", new Vector4(self.Location, 0.0f, 1.0f));
            if(self.AnimationProgress > 0.9f)
            {
                self.Material.SetFloatParameter("Scale", 0.0f);
                return;
            }
            // Scale follows a damped sine: at progress 0 the angle is 0.5π and Scale is 10, it
            // crosses zero near progress 0.42 (angle π), and at 0.5 it is 0.65 × sin(1.1π) × 10 ≈
            // -2.0. From progress 0.9 on it is held at 0.
            float scaleMul = MiscMath.Clamp(1.0f - 0.7f * self.AnimationProgress, 0.0f, 1.0f);
            double appliedAngle = Math.Min(self.AnimationProgress*1.2 + 0.5, 2.0) * Math.PI;
            self.Material.SetFloatParameter("Scale", scaleMul * (float)Math.Sin(appliedAngle) * 10.0f);
        }
        private static void FinishExplosionFieldSprite(Sprite2DAnimating self, float deltaTime, Scene scene)
        {
            Projectile.ReturnVectorFieldMaterial(self.Material);
        }

        public static void DrawProjectile(Projectile self, Scene scene)
        {
            DrawParticleDistortionSprite(self, scene);
            self.DefaultDraw(scene);
        }

        private static void DrawParticleDistortionSprite(Projectile self, Scene scene)
        {
            Microsoft.Xna.Framework.Vector2 currentSize = self.Template.SpriteSize * 3.0f;

            // AdditionalData must hold a Material or this cast throws; the distortion covers three
            // times the sprite size, with InvRadius from its width and a fixed Scale of -1000.
            Material distortionMat = (Material)self.AdditionalData;
            distortionMat.SetVectorParameter("Origin", new Microsoft.Xna.Framework.Vector4(self.Transform.Translation, 1.0f));
            distortionMat.SetFloatParameter("InvRadius", 1.0f / currentSize.X);
            distortionMat.SetFloatParameter("Scale", -1000f);
            Vector2 currentRight = new Vector2(self.Transform.Right.X, self.Transform.Right.Y);
            Microsoft.Xna.Framework.Vector2 currentLocation = new Microsoft.Xna.Framework.Vector2(self.Transform.Translation.X, self.Transform.Translation.Y);
            uint material = scene.SpriteBatcher.RegisterMaterial(distortionMat);
            uint texture = scene.SpriteBatcher.RegisterTexture(self.Template.Texture);
            scene.SpriteBatcher.DrawSprite(material, texture, (uint)RenderLayers.ParticleDistortion, RenderCamera.ERenderPass.Regular, currentLocation, currentSize, currentRight, Color.White);
        }

        public static void Init()
        {
            ExplosionFieldUpdateDelegate = UpdateExplosionFieldSprite;
            ExplosionFieldFinishDelegate = FinishExplosionFieldSprite;
        }
    }
}
