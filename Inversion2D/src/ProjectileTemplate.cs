/*
 * Holds the settings shared by one kind of projectile: physics, hit and bounce tuning, explosion,
 * rendering and audio values, plus optional delegate hooks for lifecycle and collision events. It
 * has no methods, and every member is a public field that callers set and read directly. Fields
 * without initializers start at C# defaults: zero, false or null.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Audio;
using GameWork.Collision;
using GameWork.Graphics;

namespace Inversion2D
{
    public class ProjectileTemplate
    {
        //Define projectile Delegates here
        public delegate void SpawnFunc( Projectile projectile, Fighter owner );
        public delegate void DieFunc( Projectile projectile, Fighter owner );
        public delegate void UpdateFunc( Projectile projectile, GameWorld world, float deltaTime );
        /// <summary>
        /// The plane is passed by ref, so a hit handler can change the plane the caller goes on to
        /// use, and the returned response value tells the caller how the hit was resolved.
        /// </summary>
        public delegate EProjectileCollisionResponse OnHitFunc( Projectile self, GameWorld world, object other, ref Plane collisionPlane );
        public delegate SoundClip GetCollisioSoundFunc( Projectile self, GameWorld world, object other, EProjectileCollisionResponse response );
        public delegate void ExplodeFunc( Projectile self, GameWorld world, object other );
        public delegate void BounceFunc( Projectile self, Object other, ref Plane plane );
        public delegate void StickFunc( Projectile self, Object other, ref Plane plane );
        public delegate void DrawFunc( Projectile self, Scene scene );

        //Physics Props
        public float MaxLifetime = float.MaxValue;
        public float GravityScale= 0.0f;
        public bool bCollideWihOwner = false;

        //Interaction Props
        public float DefaultDamage = 0.0f;
        public float Knockback = 0.0f;
        public float KnockbackDuration = 0.0f;
        public float PopUp = 0.0f;
        /// <summary>
        /// This field has no initializer, like the other bounce and roll settings below that lack
        /// one, so it stays 0 (or false) until set.
        /// </summary>
        public float CollisionDamping;
        public int MaxCollisions = 0;
        public int MinBouncesBeforeRoll = 0;
        public float BounceHeightThresholdScale;
        public float BounceFriction;
        public float RollFriction;
        public bool bAllowRolling;
        public float ExplosionRadius = 0.0f;

        //Lifecycle Callbacks
        public SpawnFunc OnSpawn;
        public DieFunc OnDie;
        /// <summary>
        /// This hook shares the DieFunc signature with OnDie, so one method can be assigned to
        /// both.
        /// </summary>
        public DieFunc OnDeactivate;
        public UpdateFunc PreUpdate;
        public UpdateFunc PostUpdate;

        //Interaction Callbacks
        public OnHitFunc OnHitWall;
        public OnHitFunc OnHitEntity;
        public GetCollisioSoundFunc GetCollisionSound;
        public ExplodeFunc OnExplode;
        public BounceFunc OnBounce;
        public StickFunc OnStick;

        
        //Animation Props
        public float InitialRotationRate = 0.0f;
        public bool bPhysicalRotation = true;

        public float IdleThreshold = 0.0f;
        public float IdleTimeout = 0.0f;

        //Rendering Props
        public Vector2 SpriteSize;
        public Color Color = Color.White;
        public CollisionMesh CollisionMesh = null;

        public Material Material = null;
        public string Texture;
        public SimpleSpriteAnimationTemplate ExplosionSprite;
        public float ExplosionCameraShakeMagnitude = 0.0f;
        public float ExplosionForce = 0.0f;

        public string Name;
        public float MinAliveTime = 0.0f; //Minimum time a projectile may not die before this time passes
        public float MinTravelDistance = 0.0f;
        public int BounceCount;
        public bool bBounceOffFighters;

        public DrawFunc CustomDraw = null;
        
        //Audio
        public AssetReference<SoundLibrary> Sounds;
        
        //Default Pickup
        public PickupTemplate Pickup = null;
    }
}
