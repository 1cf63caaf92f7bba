using System;
using System.Linq;
using GameWork;
using GameWork.Collision;
using Microsoft.Xna.Framework;
using GameWork.Graphics;

namespace Inversion2D
{
    /// <summary>
    /// Shooting weapon that spawns a pooled projectile on each shot.
    /// </summary>
    public class ProjectileWeapon : ShootingWeapon
    {
        public ProjectileWeapon(ProjectileWeaponTemplate template)
        {
            Template = template;
        }

        public float ExplosionScale = 1f;

        // Accessors

        public ProjectileWeaponTemplate ProjWeapTemplate
        {
            get { return (ProjectileWeaponTemplate)Template; }
        }

        public override ScriptableObject Shoot(Fighter owner, GameWorld world)
        {
            base.Shoot(owner, world);

            Projectile proj = SpawnProjectile(owner, world);

            // Recorded after spawning so the replay event can refer to the projectile just
            // created.
            world.TheReplaySystem.WriteProjectileAttackEvent(this, proj);
            
            return proj;
        }

        public Projectile SpawnProjectile(Fighter owner, GameWorld world)
        {
            ProjectileWeaponTemplate ptemplate = (ProjectileWeaponTemplate)Template;

            // Actually perform shooting the weapon (fire a projectile or set the weapon to beginning shooting).
            Projectile projectile = world.GetAvailableProjectile();

            // Setup the trail
            TrailComponent trailComp = world.GetAvailableTrail();
            // Trails come from a pool, so the template and layer are set again on every shot.
            trailComp.SetTemplate(owner.Scene, world.DefaultTrailTemplate);
            trailComp.Visual.RenderFlags.Layer = world.TheArena.Properties.FighterLayer;
            
            projectile.AddComponent(world, trailComp);

            // Extract and apply the transform of the weapon.
            Matrix transform = owner.GetShootingWeaponTransform(this);
            projectile.SetTransform(transform);

            Vector3 velocity = ptemplate.ProjectileSpeed * transform.Right;
            // Unit shot direction in the XY plane, used only to measure how much the owner's
            // motion agrees with the shot.
            Vector2 xyVelocity = Vector2.Normalize(new Vector2(velocity.X, velocity.Y));

            // Inherit the velocity of the shooter if they are moving in the direction of the shot, ignore velocity components that are in the opposite direction
            float lateralSpeed = Math.Max(Vector2.Dot(owner.Right * owner.DesiredLateralMovement, owner.Velocity2D), 0f) * Math.Max(Vector2.Dot(xyVelocity, owner.Velocity2D), 0f);
            // Work out the sign of the lateral speed factor
            lateralSpeed *= (owner.DesiredLateralMovement / System.Math.Max(owner.Velocity2D.Length(), 0.001f));
            velocity += new Vector3(owner.Right, 0f) * lateralSpeed;

            Vector3 gravityDirection = new Vector3(owner.GravityDirection, 0.0f);

            Arena.CollisionBlock overlapping = world.TheArena.GetOverlappingCollisionBlock(projectile.CollisionMesh, Inversion2D.Physics.CollisionQueryFlags.AllLayers, true, true);

            if (overlapping != null)
            {
                // Ensure that tall projectiles aren't spawned inside ceilings etc.
                Plane surface;
                Vector3 outPosition;
                float deltaDistance = CollisionHelpers.FindSurfaceOfLeastPenetration(overlapping.CollisionMesh, projectile.CollisionMesh, out surface, out outPosition);
                // Pushes the projectile out along the surface normal by the penetration depth plus
                // a small margin, so it starts just clear of the block instead of touching it.
                transform.Translation -= (deltaDistance + 0.015625f) * surface.Normal;
                projectile.SetTransform(transform);
            }


            // Spawn receives the corrected transform, which overrides the placement made earlier
            // before the overlap test.
            projectile.Spawn(ref ptemplate.Projectile, transform, velocity, gravityDirection, world, owner);
            // Set after Spawn so the group given to this weapon is the one that stays.
            projectile.CollisionMesh.CollisionGroup = this.CollisionGroup;
            projectile.ExplosionScale = ExplosionScale;

            // reset the projectile draw layer to the top
            projectile.DrawLayer = 255;
            return projectile;
        }


        protected override void DrawReloadedIndicator(Fighter owner, Scene scene)
        {
            Vector2 position = owner.Location;
            position.Y += owner.PhysicalSize.Y * 1.5f;

            // draw the projectile that the user can hit with the melee
            uint materialID = 0;
            uint texID = scene.SpriteBatcher.RegisterTexture(ProjWeapTemplate.Projectile.Texture);
            scene.SpriteBatcher.DrawSprite(
                    materialID, texID, 255, position,
                    new Vector2(owner.PhysicalSize.Y * 0.6f), new Vector2(1.0f, 0.0f),
                    new Color(255, 255, 255, 255));
        }
    }
}
