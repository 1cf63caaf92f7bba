/*
 * Runs a fighter's melee swing as a scriptable object in the owner's world, and can also turn the
 * weapon into a throwable projectile. BeginAttack starts a swing. It resets the timer, picks a
 * collision mesh from the input direction, attaches a trail or swoosh sprite, and records the
 * attack for replays and AI. DoStatusUpdate advances ActiveTime each frame and turns on collision
 * once the delay has passed. CanHitEnemy and OnHitEnemy share HitEnemies to stop repeat hits
 * within a swing, and FinishAttack clears that state. CreateProjectileWeapon must run before
 * Throw, which fires the projectile and takes the weapon out of the owner's melee slot.
 */
using System;
using Microsoft.Xna.Framework;
using Inversion2D.Physics;
using GameWork;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Audio;
using GameWork.Graphics;
using GameWork.Types;

namespace Inversion2D
{
    /// <summary>
    /// A melee attack object driven by its owner fighter. Each attack picks a direction mesh,
    /// enables collision after CollisionDelay, and hits each enemy at most once.
    /// </summary>
    public class MeleeWeapon : ScriptableObject
	{
        /// <summary>
        /// Nearly every method dereferences Owner, so an instance built by the parameterless
        /// constructor needs SetOwner before use.
        /// </summary>
        public Fighter              Owner { get; private set;}
        public SimpleSpriteAnimationTemplate       SpriteTemplate;
        public DamageDescriptor     Damage;
        public Vector2              NormalizedSize;
        public Vector3              SlashInitialNormalizedOffset;
        public Vector3              SlashFinalNormalizedOffset;

        public float                StabInitialNormalizedOffset;
        public float                StabFinalNormalizedOffset;

        public float                SlashInitialAngle;
        public float                SlashFinalAngle;
        public float                SlashDuration;
        public float                SlashAnimDuration;
        public float                StabDuration;
        public float                StabAnimDuration;
        public float                CollisionDelay;
        public float                AttackInterval;
        public float                BlockedAttackInvterval;
        public bool                 bOmniDirectionalSlash;
        /// <summary>
        /// Set by BeginAttack. A zero vector keeps the base mesh transform in
        /// UpdateCollisionMeshTransform, and its X decides the swoosh scale in
        /// ConditionalAttachTrail.
        /// </summary>
        private Vector2             AttackDirection;
        public float                HorizontalAttackCollisionOffset;
        public float                VerticalAttackCollisionOffset;
        public float                VisualLength;
        public Matrix               PreviousCollisionTransform;
        public uint                 AttackID {get; private set;}
        public TrailTemplate        TrailDef;           // Required for trail
        public string               TrailSpriteName;    // Required for sprite
        /// <summary>
        /// Read only in InitSwooshMaterial, so changing it after construction leaves the material's
        /// key color as it was.
        /// </summary>
        public Color                SwooshKeyColor = new Color(109, 207, 246, 255);
        private Material            SwooshMaterial;

        public GameWork.Collision.CollisionMesh      UpRightCollisionMesh;
        public GameWork.Collision.CollisionMesh      UpLeftCollisionMesh;
        public GameWork.Collision.CollisionMesh      DownRightCollisionMesh;
        public GameWork.Collision.CollisionMesh      DownLeftCollisionMesh;
        public GameWork.Collision.CollisionMesh      ForwardCollisionMesh;
        public GameWork.Collision.CollisionMesh      BackwardCollisionMesh;

        /// <summary>
        /// Starts with capacity 4. Only FinishAttack empties it, so hits stay remembered across
        /// repeated BeginAttack calls until the swing ends.
        /// </summary>
        public DynamicArray<Fighter>        HitEnemies = new DynamicArray<Fighter>(4);
        /// <summary>
        /// Starts at 0 and is set back to 0 by BeginAttack. FinishAttack sets it to -1, which
        /// freezes it.
        /// </summary>
        private float						ActiveTime;

        public ProjectileWeapon             ThrowingWeapon;
		
		/// <summary>
		/// Owner is assigned before InitSwooshMaterial because that method reads Owner.Color.
		/// </summary>
		public MeleeWeapon(Fighter owner)
            : base( -1 )
		{
            Owner  = owner;
            SetScene(owner.Scene);

            InitSwooshMaterial();
		}

        // Required by deserializer
        private MeleeWeapon()
            : base( -1 )
        {            
        }

        /// <summary>
        /// Only Owner changes here. The scene and the swoosh material's replacement color stay as
        /// they were set at construction.
        /// </summary>
        public void SetOwner( Fighter owner )
        {
            Owner = owner;
        }

        /// <summary>
        /// Builds a material whose color-replacement technique takes SwooshKeyColor as the color to
        /// replace and the owner's color as its replacement.
        /// </summary>
        private void InitSwooshMaterial()
        {
            SwooshMaterial = new Material();
            SwooshMaterial.Effect = "SpriteBatcher.fx";
            SwooshMaterial.Technique = "TransparentColorReplacementTechnique";
            FighterVisualProperties.ReplaceColor(SwooshMaterial, SwooshKeyColor, Owner.Color, "ColorToReplace1", "ReplacementColor1");
        }

        /// <summary>
        /// Reads Damage.Name, SpriteTemplate.Texture and NormalizedSize, so these must be set
        /// first. Each call adds another ProjectileWeapon to the owner's ShootingWeapons.
        /// </summary>
        public void CreateProjectileWeapon()
        {
            // The thrown weapon's circle collider has a radius of 45% of the owner's height. For
            // example, a height of 2 gives a radius of 0.9.
            float CircleMeshRadius = Owner.PhysicalSize.Y * 0.45f;
            ProjectileWeaponTemplate weaponTemplate = new ProjectileWeaponTemplate(Damage.Name);
            weaponTemplate.AmmoType = EAmmoType.Melee;
            weaponTemplate.bContinuousShooting = false;
            weaponTemplate.TimeBetweenShots = 0.5f;
            weaponTemplate.ProjectileSpeed = 35f;
            weaponTemplate.Projectile = new ProjectileTemplate();
            weaponTemplate.Projectile.Name = Damage.Name;
            weaponTemplate.Projectile.GravityScale = 0;
            weaponTemplate.Projectile.DefaultDamage = 40f;
            weaponTemplate.Projectile.Knockback = 20f;

            // Height plus a tenth of the gravity scale. For example, height 2 and gravity scale 3
            // give 2.3.
            weaponTemplate.Projectile.PopUp = Owner.PhysicalSize.Y + Owner.GravityScale * 0.1f;
            weaponTemplate.Projectile.KnockbackDuration = 0.25f;
            weaponTemplate.Projectile.CollisionDamping = 0.00f;
            weaponTemplate.Projectile.ExplosionRadius = 0.0f;
            weaponTemplate.Projectile.InitialRotationRate = 3f;
            weaponTemplate.Projectile.CollisionMesh = null;
            weaponTemplate.Projectile.Texture = SpriteTemplate.Texture;
            // Scales the sprite by 64/59, about 1.085, relative to the owner's skeleton height.
            float spriteFactor = 64.0f / 59.0f;
            // With NormalizedSize (0.5, 1) and a skeleton height of 2, the factor is 2 × 64/59 ≈
            // 2.17, giving a sprite size of about (1.08, 2.17).
            weaponTemplate.Projectile.SpriteSize = NormalizedSize * (Owner.GetMaximalSkeletonBounds().Y * spriteFactor);
            weaponTemplate.Projectile.Sounds = new AssetReference<SoundLibrary>((SoundLibrary)AssetDatabase.GetAsset("Presets/Weapons/ShurikenProjectileSounds.xml"));
            // These handlers give each spawned projectile the MeleeWeaponProjectileAdditionalData
            // object that Throw casts, and take it back when the projectile dies.
            weaponTemplate.Projectile.OnSpawn = MeleeWeaponProjectileAdditionalData.AssignProjectileData;
            weaponTemplate.Projectile.OnDie = MeleeWeaponProjectileAdditionalData.ReturnProjectileData;
            weaponTemplate.Projectile.OnHitWall = MeleeWeaponProjectile.HitWallDelegate;
            weaponTemplate.Projectile.OnHitEntity = MeleeWeaponProjectile.HitEntityDelegate;
            weaponTemplate.Projectile.CustomDraw = MeleeWeaponProjectile.DrawDelegate;

            weaponTemplate.Sounds = new AssetReference<SoundLibrary>((SoundLibrary)AssetDatabase.GetAsset("Presets/Weapons/ShurikenWeaponSounds.xml"));
            weaponTemplate.Projectile.Sounds = new AssetReference<SoundLibrary>((SoundLibrary)AssetDatabase.GetAsset("Presets/Weapons/ShurikenProjectileSounds.xml"));

            // An 8-vertex circle approximates the round collider.
            Vector3[] circle = CollisionUtils.CreateCircleVerts( CircleMeshRadius, 8 );

            weaponTemplate.Projectile.CollisionMesh = new GameWork.Collision.CollisionMesh(Matrix.Identity, circle, false);
            MeleeWeaponPickupTemplate meleeWeaponPickupTemplate = new MeleeWeaponPickupTemplate();
            meleeWeaponPickupTemplate.SpriteTemplate.Color = Color.White;
            meleeWeaponPickupTemplate.SpriteTemplate.RenderPasses = (RenderCamera.ERenderPass)4;
            // The pickup reuses the projectile's sprite size, so a dropped weapon looks the same
            // size as a thrown one.
            meleeWeaponPickupTemplate.SpriteTemplate.Size = weaponTemplate.Projectile.SpriteSize;
            meleeWeaponPickupTemplate.SpriteTemplate.Texture = SpriteTemplate.Texture;
            meleeWeaponPickupTemplate.CollisionMesh = Inversion2D.Pickup.AllocateCollisionMesh(meleeWeaponPickupTemplate.SpriteTemplate.Size);
            weaponTemplate.Projectile.Pickup = meleeWeaponPickupTemplate;

            ThrowingWeapon = new ProjectileWeapon(weaponTemplate);
            Owner.Inventory.ShootingWeapons.Add(ThrowingWeapon);
        }

        public Projectile Throw( GameWorld world )
        {
            // Requires CreateProjectileWeapon to have run first. The projectile's extra data is
            // filled by its OnSpawn handler before it is read here.
            Projectile bullet = (Projectile)ThrowingWeapon.Shoot( Owner, world );
            MeleeWeaponProjectileAdditionalData additionalData = (MeleeWeaponProjectileAdditionalData)bullet.AdditionalData;
            additionalData.Weapon = this;
            // The projectile still points back to this weapon through additionalData.Weapon after
            // it leaves the owner's melee slot.
            Owner.Inventory.RemoveCurrentMeleeWeapon(Owner);

            return bullet;
        }
        protected override void UpdateCollisionMeshTransform( ref Matrix xform, ref Matrix inverseXform )
        {
            // The base transform is used unless an attack direction is set and instant melee
            // collision is on. In that case the mesh snaps to the owner's transform.
            if ( 0 == AttackDirection.LengthSquared() || !CheatManager.GetManager().bInstantMeleeCollision )
            {
                base.UpdateCollisionMeshTransform(ref xform, ref inverseXform);
            }
            else
            {
                // This branch clears the flag, and nothing in this method sets it back to true.
                bCollisionMeshTransformMustMatchObjectTransform = false;
                Matrix t = Owner.Transform;
                CollisionMesh.SetTransform(ref t);
            }
        }

        /// <summary>
        /// A call while the weapon is already active skips Activate but still resets the id,
        /// direction, timer, mesh and trail.
        /// </summary>
        public void BeginAttack( Vector2 attackDirection )
        {
            // A new attack id on every attack lets targets tell consecutive swings apart.
            AttackID = Owner.World.GetNextAttackID();
            if (!IsActive())
            {
                Activate(Owner.World);
            }
            AttackDirection = attackDirection;
            // A zero delay collides from the first frame. Otherwise DoStatusUpdate turns collision
            // on later.
            if (0 == CollisionDelay)
                bCollide = true;
            else
                bCollide = false;
            ActiveTime = 0;

            // The old mesh transform is captured before the mesh is swapped, and is then applied
            // to the new mesh so the swept collision starts from the previous pose.
            PreviousCollisionTransform = CollisionMesh.TransformMatrix;
            bool bFacingRight = Owner.FacingDir >= 0;
            // Horizontal input beats vertical. Only a near-zero X within 0.1 falls through to up
            // or down, and anything not above 0.1 in Y counts as down.
            if ( attackDirection.X > 0.1f )
                CollisionMesh = ForwardCollisionMesh;
            else if ( attackDirection.X < -0.1f )
                CollisionMesh = BackwardCollisionMesh;
            else if ( attackDirection.Y > 0.1f )
                CollisionMesh = bFacingRight ? UpRightCollisionMesh : UpLeftCollisionMesh;
            else
                CollisionMesh = bFacingRight ? DownRightCollisionMesh : DownLeftCollisionMesh;

            Logger.Assert(null != CollisionMesh, "Missing melee weapon collision mesh" );
            CollisionMesh.SetTransform(ref PreviousCollisionTransform);
            // Runs after AttackDirection is stored, since the swoosh scale depends on it.
            ConditionalAttachTrail();
            Owner.World.TheReplaySystem.WriteMeleeAttackEvent(this);
            Owner.World.TheGameType.BroadcastAIEvent(Owner.World, AIBrain.EEvent.Melee, Owner);
        }

        /// <summary>
        /// Deactivation is skipped when the weapon is inactive or already pending, but trail
        /// collection and the state reset below still run.
        /// </summary>
        public void FinishAttack()
        {
            if ( IsActive() && ! IsPendingDeactivation() )
            {
                Deactivate(Owner.World);
            }
            // Conditional detach trail
            Owner.World.CollectTrailsFromObject(this);

            // -1 stops ActiveTime from counting in DoStatusUpdate until the next BeginAttack.
            ActiveTime = -1;
            // Setting Count to 0 empties the list.
            HitEnemies.Count = 0;
            bCollide = false;
        }

        /// <summary>
        /// Sprite components are pulled one at a time until none remain, so every swoosh attached
        /// by repeated BeginAttack calls goes back to the pool.
        /// </summary>
        protected override void OnFinishDeactivation(GameWorld world)
        {
            base.OnFinishDeactivation(world);
            Owner.World.CollectTrailsFromObject(this);
			// Every sprite component is removed and handed back to the world pool, since one is
			// taken per attack.
			for(SpriteComponent spriteComponent = GetComponent<SpriteComponent>(); spriteComponent != null; spriteComponent = GetComponent<SpriteComponent>())
            {
                RemoveComponent( world, spriteComponent );
				Owner.World.ReturnSpriteComponent( spriteComponent );
			}
        }

        private void ConditionalAttachTrail()
        {
            CheatManager cheatManager = CheatManager.GetManager();
            // The trail component wins when TrailDef is set and the trail cheats allow it. The
            // swoosh sprite is the fallback and needs TrailSpriteName.
            if ( null != TrailDef && cheatManager.bMeleeTrails && !cheatManager.bInstantMeleePose)
            {
                TrailComponent trailComponent = Owner.World.GetAvailableTrail();
                trailComponent.SetTemplate(Owner.Scene, TrailDef);
                trailComponent.SetLocalSpace(Owner);
                AddComponent( Owner.World, trailComponent );
            }
            else if ( null != TrailSpriteName )
            {
                // This pooled component goes back to the world in OnFinishDeactivation.
                SpriteComponent spriteComponent = Owner.World.GetAvailableSpriteComponent();
                // Horizontal swings get a swoosh stretched 1.7 by 1.3, while vertical swings keep
                // unit scale.
                Vector2 sizeScale = Math.Abs(AttackDirection.X) > 0.1f ? new Vector2(1.7f, 1.3f) : new Vector2(1.0f ,1);
                spriteComponent.Sprite.TextureName = TrailSpriteName;
                spriteComponent.Sprite.bLooping = true;
                // The sprite's axis is fixed from the weapon's right vector at attach time.
                spriteComponent.Sprite.XAxis = new Vector2(Transform.Right.X, Transform.Right.Y);
                spriteComponent.Sprite.Size = VisualLength * sizeScale;
                spriteComponent.Sprite.Color = new Color(255, 255, 255, 170);
                // One layer below the owner, so the swoosh draws behind the fighter.
                spriteComponent.Sprite.Layer = Owner.GetRenderLayer() - 1;
                spriteComponent.Sprite.Material = SwooshMaterial;
                // Offsets the sprite so its far edge lines up with VisualLength along the blade.
                spriteComponent.LocalTransform = Matrix.CreateTranslation(new Vector3(VisualLength-spriteComponent.Sprite.Size.X*0.5f, spriteComponent.Sprite.Size.Y*0.5f, 0.0f));
                AddComponent(Owner.World, spriteComponent);
            }
        }

        /// <summary>
        /// Collision turns on after the first update with ActiveTime above CollisionDelay. For
        /// example, with a delay of 0.5 and steps of 0.25, it turns on at the third update, when
        /// ActiveTime is 0.75. Once on, it stays on even if the owner becomes blocked, until
        /// deactivation or FinishAttack.
        /// </summary>
        public void DoStatusUpdate(GameWorld world, float deltaTime )
        {
            if ( IsPendingDeactivation() )
            {
                // A weapon pending deactivation never collides, whatever its timer.
                bCollide = false;
                return;
            }

            if ( ActiveTime >= 0 )
            {
                ActiveTime += deltaTime;
            }    

            // Collision turns on only after CollisionDelay, and not while the owner's attack is
            // blocked.
            if (!bCollide && !Owner.bMeleeAttackBlocked && ActiveTime > CollisionDelay)
            {
                bCollide = true;
            }
        }

        protected override void DoUpdate(GameWorld world, float deltaTime)
        {
            base.DoUpdate(world, deltaTime);

            TrailComponent trailComponent = GetComponent<TrailComponent>();
            if (trailComponent != null && trailComponent.Visual != null)
            {
                // The trail's layer is reset every frame to one below the arena's fighter layer.
                trailComponent.Visual.RenderFlags.Layer = Owner.World.TheArena.Properties.FighterLayer - 1;
            }
        }

        public bool CanHitEnemy( Fighter fighter )
        {
            // Compares references, so only this exact fighter counts as already hit. -1 means it
            // was not found.
            return ArrayHelpers.FindUniqueReference<Fighter>(HitEnemies, fighter) == -1;
        }

        public void OnHitEnemy( Fighter fighter )
        {
            // The add is unique, so a fighter hit twice in one swing is stored once.
            ArrayHelpers.AddUniqueReference<Fighter>(HitEnemies, fighter);
        }
	}
}
