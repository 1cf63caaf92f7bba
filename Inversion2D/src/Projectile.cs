using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Audio;
using GameWork.Input;
using GameWork.Serialization;
using static GameWork.Physics;

using Inversion2D.Camera;
using Inversion2D.Physics;

namespace Inversion2D
{
    /// <summary>
    /// Instance of a projectile
    /// </summary>
    public class Projectile : ScriptableObject
    {
        #region Consts

        public const string FlightSoundName = "Flight";
        public const string DefaultHitSoundName = "Hit";
        public const string BlockHitSoundName = "HitBlock";
        public const string FighterHitSoundName = "HitFighter";
        public const string ProjectileHitSoundName = "HitProjectile";
        public const string MeleeWeaponHitSoundName = "HitSword";
        public const string ExplosionSoundName = "Explode";

        #endregion

        #region Member Vars

        // Spawn context
        public bool bMoving;
        public ProjectileTemplate Template = null;
        public CollisionQueryFlags QueryFlags;
        public Vector3 GravityDir;                          // world space direction in which gravity acts
        public float GravityScale;
        public bool bCollideWihOwner;
        public bool bPhysicalRotation;                      // Given orientation if false, use mesh if true
        public float PhysicalRotationRate;
        public float SpriteRotationRate;
        public float LastRotationDir;
        public Fighter OriginalOwner { get; private set; }
        public Fighter PreviousOwner { get; private set; }
        public Fighter Owner { get; private set; }			// the fighter that created this projectile
        public uint ReflectionAttackID;                     // The ID of the attack that reflected this projectile
        public bool bRecyclable = true;                     // Marks whether this projectile can get recycled if the pool is full

        // Live data
        public float TimeSinceCollision;
        public float AliveTime;
        public float IdleTime;
        public float TravelDistance;
        public Vector3 IdlePosition;
        public Vector3 SpawnPosition;
        public float DamageMultiplier = 1.0f;
        public float ExplosionScale = 1.0f;
        public uint AttackID;                               // Last attack ID from the rule book
        public int BounceCount;
        public bool bCollidedThisFrame;
        public bool bHasHadNonCollisionFrames;              // Determines if the projectile has passed through its owner
        private bool bHandlingCollision;
        private float SpriteRotation;
        public uint DrawLayer;
        public Color Color = Color.White;
        private SoundEffectInstance FlightSound;

        // Additional data that custom handlers can store
        public object AdditionalData;

        // Temporary working vars
        private bool bExploding;
        private DynamicArray<ScriptableObject> ExplosionCache = new DynamicArray<ScriptableObject>(16);

        #endregion

        #region Initialization

        public Projectile()
            : base(-1)
        {

        }

        /// <summary>
        /// Get the template asset that this projectile uses to define its behavior
        /// </summary>
        /// <returns></returns>
        public ProjectileTemplate GetTemplate()
        {
            return Template;
        }

        /// <summary>
        /// Reset the projectile to a pristine state
        /// </summary>
        /// <param name="world"></param>
        public void Reset(GameWorld world)
        {
            Logger.Assert(null == Components || 0 == Components.Count, "Projectile has components assigned when it is being reset");

            SetAlive(world, false);
            bMoving = false;
            bRecyclable = true;
            bHandlingCollision = false;
            QueryFlags = CollisionQueryFlags.Default;
            Transform = Matrix.Identity;
            Velocity = Vector3.Zero;
            GravityDir = Vector3.Zero;
            GravityScale = 0.0f;
            bCollideWihOwner = false;
            bPhysicalRotation = false;
            PhysicalRotationRate = 0.0f;
            SpriteRotationRate = 0.0f;
            LastRotationDir = 1.0f;
            OriginalOwner = null;
            PreviousOwner = null;
            Owner = null;
            ReflectionAttackID = 0;
            TimeSinceCollision = 1000000.0f;
            AliveTime = 0.0f;
            IdleTime = 0.0f;
            TravelDistance = 0.0f;
            IdlePosition = new Vector3(float.MaxValue * 0.5f);
            SpawnPosition = Vector3.Zero;
            if (null != CollisionMesh)
            {
                CollisionMesh.CollisionGroup = 0;
            }
            DamageMultiplier = 1.0f;
            ExplosionScale = 1.0f;
            AttackID = 0;
            BounceCount = 0;
            bCollidedThisFrame = false;
            bHasHadNonCollisionFrames = false;
            bHandlingCollision = false;
            SpriteRotation = 0.0f;
            Color = Color.White;
            DrawLayer = 16;
            FlightSound = null;
            AdditionalData = null;
            ExplosionCache.Count = 0;
            bExploding = false;
        }

        #endregion

        #region ScriptableObject Interface

        /// <summary>
        /// Returns true if the projectile is allowed to be drawn or handle collision.  If false, the projectile still needs to be deactivated and removed from the arena collision system.
        /// </summary>
        /// <returns></returns>
        public bool IsAlive()
        {
            return IsActive() && !IsPendingDeactivation();
        }

        /// <summary>
        /// Mark the projectile as alive/dead.  This also registers/deregisters the projectile with the arena.
        /// </summary>
        /// <param name="world"></param>
        /// <param name="value"></param>
        public void SetAlive(GameWorld world, bool value)
        {
            if (value != IsAlive())
            {
                if (value)
                {
                    Activate(world);
                    world.TheArena.AddPhysObject(this);
                }
                else
                {
                    StopFlightSound();
                    world.TheArena.RemovePhysObject(this);
                    Deactivate(world);
                }
            }
        }

        /// <summary>
        /// Sets the owner of this projectile
        /// </summary>
        /// <param name="newOwner"></param>
        public void SetOwner(Fighter newOwner)
        {
            if (newOwner == Owner)
            {
                return;
            }
            PreviousOwner = Owner;
            Owner = newOwner;
        }

        /// <summary>
        /// Perform additional cleanup when the projectile is deactivated
        /// </summary>
        /// <param name="world"></param>
        protected override void OnFinishDeactivation(GameWorld world)
        {
            base.OnFinishDeactivation(world);

            if (Template.OnDeactivate != null)
            {
                Template.OnDeactivate(this, Owner);
            }

            OriginalOwner = null;
            PreviousOwner = null;
            Owner = null;
        }

        /// <summary>
        /// Initializes the projectile so that it can fly.  Spawned projectiles should not yet be allowed to exist in the arena collision system.
        /// </summary>
        /// <param name="template">Contains data needed to initialize the projectile from an externally defined prototype</param>
        /// <param name="transform">Transform of the projectile</param>
        /// <param name="velocity">Initial velocity</param>
        /// <param name="gravityDir">The direction in which gravity acts upon the projectile</param>
        /// <param name="world"></param>
        /// <param name="owner">The fighter that owns this projectile</param>
        public void Spawn(ref ProjectileTemplate template,
                          Matrix transform,
                          Vector3 velocity,
                          Vector3 gravityDir,
                          GameWorld world,
                          Fighter owner)
        {
            Logger.Assert(null != template.Name, "Projectile has no name");
            Logger.Assert(MiscMath.IsFinite(velocity), "Projectile is being spawned with non-finite velocity");

            Template = template;
            SetScene(world.Scene);
            Transform = transform;
            SetVelocity(velocity);
            GravityDir = gravityDir;
            GravityScale = template.GravityScale;
            bCollideWihOwner = template.bCollideWihOwner;
            bPhysicalRotation = template.bPhysicalRotation;
            SetRotationRate(template.InitialRotationRate);
            if (null != owner)
            {
                LastRotationDir = owner.FacingDir;
            }
            else
            {
                LastRotationDir = 1.0f;
            }
            OriginalOwner = owner;
            PreviousOwner = owner;
            Owner = owner;
            AliveTime = 0.0f;
            IdleTime = 0.0f;
            TravelDistance = 0.0f;
            IdlePosition = new Vector3(float.MaxValue * 0.5f);
            SpawnPosition = transform.Translation;
            AttackID = world.GetNextAttackID();
            BounceCount = 0;
            bCollidedThisFrame = false;
            bHasHadNonCollisionFrames = false;

            // Register with the arena update
            SetAlive(world, true);
            bMoving = true;
            bHandlingCollision = false;

            // Must set it's transform to the world-space transform
            CollisionMesh = template.CollisionMesh.LinkInstance(CollisionMesh);
            CollisionMesh.SetTransform(ref Transform);
            Color = template.Color;

            if (template.OnSpawn != null)
            {
                template.OnSpawn(this, owner);
            }

            PlayFlightSound();
        }

        protected void PlayFlightSound()
        {
            StopFlightSound();

            SoundClip soundClip = GetSoundFromLibrary(FlightSoundName);
            if (null == soundClip.Name || soundClip.Name.Length == 0)
            {
                return;
            }
            FlightSound = AudioSystem.PlaySound(soundClip);
        }

        protected void StopFlightSound()
        {
            if (FlightSound != null)
            {
                FlightSound.Stop();
                FlightSound = null;
            }
        }

        /// <summary>
        /// Updates the projectile
        /// </summary>
        /// <param name="world">The game world that contains this projectile</param>
        /// <param name="deltaTime">The amount of time that has passed since the last update, in seconds</param>
        protected override void DoUpdate(GameWorld world, float deltaTime)
        {
            Logger.Assert(MiscMath.IsFinite(Velocity), "Projectile has non-finite velocity at beginning of update");

            if (!IsAlive())
            {
                return;
            }

            // Call the pre update
            if (Template.PreUpdate != null)
            {
                Template.PreUpdate(this, world, deltaTime);
            }

            // A negative deltaTime runs the simulation backwards; velocity and steps are signed by
            // timeDir while the query and collision times always use the absolute duration.
            float timeDir = deltaTime >= 0.0f ? 1 : -1.0f;

            CollisionMesh.SetTransform(ref Transform);
            
            int collisionLimit = Template.MaxCollisions;
            // A template value of zero or less means no limit was set, so two collisions per frame
            // is used as the fallback.
            if (collisionLimit <= 0)
            {
                collisionLimit = 2;
            }

            int collisionCount = 0;
            // deltaShortCircuit is the part of this frame's duration already stepped through; each
            // later step subtracts it, so the projectile never moves over the same span of time
            // twice.
            float deltaShortCircuit = 0.0f;
            bool bRetry = true;
            // Each pass queries the sweep for the remaining motion, handles the nearest collision
            // set, then retries; the count limit stops a projectile wedged between surfaces from
            // looping forever in one frame.
            while (bRetry && bMoving && collisionCount < collisionLimit)
            {
                bRetry = false;
                MeshCollisionQuery query = new MeshCollisionQuery(CollisionMesh, Velocity * timeDir, Math.Abs(deltaTime), QueryFlags, bCollideWihOwner ? null : Owner);

                CollisionResult results = world.CollisionWorld.GetCollision(query);
                
                // The arena block's hit time bounds the search; object hits at or after it lie
                // beyond the wall and are left for a later pass.
                float maxPhysObjCollisionTime = results.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
                
                // Move up to the collision neareset time
                float lastCollisionTime = 0.0f;
                if (results.PhysObjectResult != null)
                {
                    for (int i = 0; i < results.PhysObjectResult.Length && IsAlive(); ++i)
                    {
                        ScriptableObject collider = results.PhysObjectResult[i].Obj;
                        if (null == collider)
                        {
                            break;
                        }

                        float currentCollisionTime = results.PhysObjectResult[i].MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
                        if (currentCollisionTime >= maxPhysObjCollisionTime)
                        {
                            // Collision with block is not closer (outside of this result set), Don't try to handle it now, it may be handled in a later collision callback
                            continue;
                        }

                        // Once a response has been handled in this pass, only hits at the same or
                        // an earlier time are still handled, because a response may change the
                        // velocity and make later results from this query stale.
                        if (bRetry && currentCollisionTime > lastCollisionTime)
                        {
                            // A collision was already handled in this pass; later collisions are handled in the next pass
                            continue;
                        }

                        Vector3 lastVelocity = Velocity;

                        // Move up to the collision, ensuring we don't move backwards in time.
                        if (bMoving)
                        {
                            float stepFrac = Math.Max(0.0f, results.PhysObjectResult[i].MeshResult.ConvexResult.BaseResult.IntersectTime.Min);
                            Logger.Assert(stepFrac <= Math.Abs(deltaTime), "Projectile collision time is greater than physics delta time (1)");
                            Step(world, Math.Max(0.0f, stepFrac - deltaShortCircuit) * timeDir);

                            deltaShortCircuit = Math.Max(stepFrac, deltaShortCircuit);
                        }

                        // Try to handle the physics object collision
                        bool bResponded = TryHandleCollision(
                            world, 
                            results.PhysObjectResult[i].Obj, 
                            ref results.PhysObjectResult[i].MeshResult.ConvexResult.Plane) != EProjectileCollisionResponse.None;
                        // A handler can change the velocity without reporting a response; that
                        // still counts, so the sweep is redone along the new path.
                        if (Velocity != lastVelocity)
                        {
                            bResponded = true;
                        }

                        if (bResponded)
                        {
                            lastCollisionTime = currentCollisionTime;
                            bRetry = true;
                            ++collisionCount;
                        }

                        if (!IsAlive())
                        {
                            break;
                        }
                    }
                }

                // Handle arena collision after handling physics collision
                if (false == bRetry && results.ArenaResult.Block != null && IsAlive())
                {
                    if (bMoving)
                    {
                        // Move up to the collision
                        float stepFrac = Math.Max(0.0f, results.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min);
                        Logger.Assert(stepFrac <= Math.Abs(deltaTime), "Projectile collision time is greater than physics delta time (2)");
                        // The small extra subtraction stops the projectile just short of the wall
                        // so the next query does not start out already touching it.
                        Step(world, Math.Max(0.0f, stepFrac - deltaShortCircuit - 0.000030517578125f) * timeDir);

                        deltaShortCircuit = Math.Max(stepFrac, deltaShortCircuit);
                    }

                    // Try to handle the collision
                    if (TryHandleCollision(world, results.ArenaResult.Block, ref results.ArenaResult.MeshResult.ConvexResult.Plane) != EProjectileCollisionResponse.None)
	                {
                        bRetry = true;
                        ++collisionCount;
                    }
                }

                results.Cleanup();
            }

            if (collisionCount == 0)
            {
                TimeSinceCollision += Math.Abs(deltaTime);
            }

            // Move up to the end of the remaining time
            if (bMoving)
            {
                // Once the collision limit is reached, the rest of the frame is not stepped, so
                // the projectile holds at its last contact point until the next update.
                if (collisionCount < collisionLimit)
                {
                    // Step remaining time
                    Step(world, Math.Max(0.0f, Math.Abs(deltaTime) - deltaShortCircuit) * timeDir);
                    deltaShortCircuit = Math.Abs(deltaTime);

                    // Check for idle position
                    Vector3 idleDif = Transform.Translation - IdlePosition;
                    // The projectile counts as idle only if it stays within IdleThreshold of
                    // IdlePosition and is also more than IdleThreshold away from where it spawned,
                    // so a projectile still sitting near its spawn point is never stopped as idle.
                    if (idleDif.LengthSquared() < Template.IdleThreshold * Template.IdleThreshold &&
                        (Transform.Translation - SpawnPosition).LengthSquared() > Template.IdleThreshold * Template.IdleThreshold)
                    {
                        IdleTime += Math.Abs(deltaTime);
                        if (IdleTime >= Template.IdleTimeout)
                        {
                            bMoving = false;
                        }
                    }
                    else
                    {
                        // Any movement past the threshold resets the reference point and the idle
                        // timer.
                        IdlePosition = Transform.Translation;
                        IdleTime = 0.0f;
                    }
                }
            }
            else
            {
                Velocity = Vector3.Zero;
            }

            // This flag is set after the first update with no collision and never cleared until
            // the next spawn; GetDefaultCollisionResponse uses it to ignore hits on the owner
            // right after launch.
            if (!bCollidedThisFrame && !bHasHadNonCollisionFrames)
            {
                bHasHadNonCollisionFrames = true;
            }
            bCollidedThisFrame = false;

            // Update any collision meshes
            if (deltaShortCircuit > 0.0f)
            {
                OnSetTransform();
            }

            AliveTime += deltaTime;
            // A negative AliveTime can only come from running backwards past spawn, so that also
            // kills the projectile; a MaxLifetime of zero or less means no time limit.
            if ((AliveTime >= Template.MaxLifetime && Template.MaxLifetime > 0) || AliveTime < 0.0f)
            {
                TryDie(world);
            }
            else
            {
                // Touch events run only when the projectile survives; Die already processes touch
                // events itself.
                world.ProcessTouchEvents(this);
            }

            // Call the post update
            if (Template.PostUpdate != null)
            {
                Template.PostUpdate(this, world, deltaTime);
            }
        }

        #endregion

        #region Simulation

        /// <summary>
        /// Move the projectile, modifying its velocity and orientation accordingly
        /// Collision detection is used to avoid colliding while modifying the projectile's orientation
        /// </summary>
        /// <param name="world"></param>
        /// <param name="deltaTime"></param>
        private void Step(GameWorld world, float deltaTime)
        {
            Vector3 deltaTranslation = Velocity * deltaTime;
            Transform.Translation += deltaTranslation;
            TravelDistance += deltaTranslation.Length();

            // Update the physical transform to account for rotation change
            Matrix newPhysicalTransform = Transform;

            // Update the last rotation direction
            // This direction is used when the projectile comes to a stop, allowing it to continue spinning in the same direction
            Matrix testCollisionTransform = Transform;
            float newRotationDir = LastRotationDir;
            float speed = Velocity.Length();
            // The Z of gravity crossed with velocity gives the turning sense; dividing by speed
            // above 1 makes it the sine of the angle, and only a clear angle (above 0.3) flips the
            // spin direction, so near-parallel motion keeps the last direction.
            float angle = Vector3.Cross(GravityDir, Velocity).Z;
            if (speed > 1.0f)
            {
                angle /= speed;
            }
            if (Math.Abs(angle) > 0.3f)
            {
                newRotationDir = Math.Sign(angle);
            }

            // Compute the rotation transform
            float rotationDelta = (float)(-PhysicalRotationRate * newRotationDir * deltaTime * Math.PI * 2.0);
            Matrix rotationTransform = Matrix.CreateRotationZ(rotationDelta);
            testCollisionTransform.Right = Vector3.TransformNormal(Transform.Right, rotationTransform);
            testCollisionTransform.Up = Vector3.TransformNormal(Transform.Up, rotationTransform);
            // The rotated pose is tested against the arena and static objects with a tiny sweep;
            // if it would overlap something, the rotation is dropped for this step so spinning
            // cannot push the mesh into a wall.
            CollisionMesh.SetTransform(ref testCollisionTransform);

            // Only test for projectile collisions
            CollisionQueryFlags queryFlags = CollisionQueryFlags.Default & ~CollisionQueryFlags.Fighters & ~CollisionQueryFlags.PhysObjects;
            MeshCollisionQuery query = new MeshCollisionQuery(CollisionMesh, Velocity, 0.0001f, queryFlags, Owner);
            CollisionResult results = world.CollisionWorld.GetCollision(query);
            if (results.ArenaResult.Block == null && results.PhysObjectResult == null)
            {
                // No collision, so keep the updated physical transform
                Transform = testCollisionTransform;
            }
            else
            {
                // There's a collision, so don't update the physical transform
                CollisionMesh.SetTransform(ref newPhysicalTransform);
            }

            // Update the sprite's transform
            float spriteRotationDelta = (float)(-SpriteRotationRate * newRotationDir * deltaTime * Math.PI * 2.0);
            SpriteRotation += spriteRotationDelta;

            results.Cleanup();

            LastRotationDir = newRotationDir;

            // Recompute the velocity
            SetVelocity(Velocity + GravityDir * GravityScale * deltaTime);
        }

        /// <summary>
        /// Set the velocity vector, with appropriate error checks
        /// </summary>
        /// <param name="newVelocity"></param>
        public void SetVelocity(Vector3 newVelocity)
        {
            Logger.Assert(MiscMath.IsFinite(Velocity), "Projectile's old velocity is not finite");
            Logger.Assert(MiscMath.IsFinite(newVelocity), "Projectile new velocity is not finite");
            // Motion is two-dimensional; a Z component would fail the Z-only rotation and plane
            // math.
            Logger.Assert(0.0f == newVelocity.Z, "Projectile's velocity has non-zero Z component");

            Velocity = newVelocity;
        }

        /// <summary>
        /// Assign rotation rate to the proper contribution of rotation (sprite vs. physical)
        /// </summary>
        /// <param name="rotationRate"></param>
        private void SetRotationRate(float rotationRate)
        {
            // Only one kind of rotation is active at a time: the collision mesh spins if
            // bPhysicalRotation is set, otherwise only the sprite spins.
            if (bPhysicalRotation)
            {
                PhysicalRotationRate = rotationRate;
                SpriteRotationRate = 0.0f;
            }
            else
            {
                SpriteRotationRate = rotationRate;
                PhysicalRotationRate = 0.0f;
            }
        }

        /// <summary>
        /// Nullify damage done by this projectile, and let it fall to the ground
        /// This is used when the projectile can no longer inflict damage, but would otherwise be utilized by the combatant
        /// </summary>
        public void NullifyAndFall()
        {
            // The reversal and zeroing happen only once; on later calls DamageMultiplier is
            // already zero, so velocity is not flipped again.
            if(0.0f != DamageMultiplier)
            {
                // The projectile is knocked back at a fifth of its speed, and then a quarter of
                // the new gravity is subtracted to give it a small upward hop; for example, a
                // velocity of (10,0) becomes (-2,0) first.
                Velocity *= -0.2f;
                DamageMultiplier = 0.0f;
            }

            // Without an owner, a gravity scale of 100 is assumed before the 0.6 factor.
            float gravityScale = null != Owner ? Owner.GravityScale : 100.0f;
            GravityScale = 0.6f * gravityScale;
            Velocity -= GravityDir * GravityScale * 0.25f;
            // The projectile no longer collides with fighters or arena blocks, so it falls through
            // the level without dealing damage.
            CollisionQueryFlags removeFlags = CollisionQueryFlags.Fighters | CollisionQueryFlags.Arena;
            QueryFlags = QueryFlags & ~removeFlags;
            bCollideWihOwner = true;
        }

        #endregion

        #region Event Handling

        private bool AreProjectileEventsAllowed(GameWorld world)
        {
            // During replay playback only gibs run their own events; all others are driven by
            // recorded replay events.
            return !world.TheReplaySystem.IsPlayingBack() || ReplaySystem.EProjectileType.Gib == ReplaySystem.ClassifyProjectile(this);
        }

        /// <summary>
        /// Run collision processing pass; collision response depends upon the collider 
        /// </summary>
        /// <param name="world"></param>
        public EProjectileCollisionResponse TryHandleCollision(GameWorld world, object other, ref Plane plane)
        {
            // Only some projectiles can handle collision events if we're playing back
            if (world.TheReplaySystem.IsPlayingBack())
            {
                if (!AreProjectileEventsAllowed(world))
                {
                    return EProjectileCollisionResponse.None;
                }
            }

            return HandleCollision(world, other, ref plane);
        }

        /// <summary>
        /// Run collision processing pass, ignoring replay playback restrictions
        /// This is used when one projectile has to trigger another
        /// </summary>
        /// <param name="world"></param>
        public EProjectileCollisionResponse ForceHandleCollision(GameWorld world, object other, ref Plane plane)
        {
            return HandleCollision(world, other, ref plane);
        }

        private EProjectileCollisionResponse HandleCollision(GameWorld world, object other, ref Plane plane)
        {
            // This guard stops re-entry: the other projectile's handler below calls back into this
            // one, and without the guard the two would recurse forever.
            if (bHandlingCollision)
            {
                return EProjectileCollisionResponse.None;
            }
            bHandlingCollision = true;

            Logger.Assert(IsAlive(), "Projectile is handling collision, but it is not alive");
            bCollidedThisFrame = true;

            // The collision is recorded before any response runs, so playback can reproduce it in
            // the same order.
            world.TheReplaySystem.WriteProjectileEvent(this, ReplaySystem.EProjectileEvent.Collision, other as GameStateObject, plane);

            StopFlightSound();

            // We keep the state of what we collided with even if the other object no longer exists
            // Blocks are static so they're always there.  Other guys may not be, but they don't care
            bool bCollidedWithBlock = other is Arena.CollisionBlock;

            // Determine where to get the collision delegate from
            ProjectileTemplate.OnHitFunc onHitFunc = bCollidedWithBlock ? Template.OnHitWall : Template.OnHitEntity;
            EProjectileCollisionResponse response = EProjectileCollisionResponse.None;
            if (null == onHitFunc)
            {
                // Default response
                response = DefaultCollisionResponseProcess(world, other, ref plane);
            }
            else
            {
                response = ProcessCollisionResponse(onHitFunc(this, world, other, ref plane), world, other, ref plane);
            }

            // The other projectile gets its own response to the same contact, and the same plane
            // is passed to it.
            if (other is Projectile)
            {
                Projectile otherProjectile = (Projectile)other;
                if (otherProjectile.IsAlive())
                {
                    ((Projectile)other).TryHandleCollision(world, this, ref plane);
                }
            }
            else if (other is Arena.CollisionBlock)
            {
                if (EProjectileCollisionResponse.Bounce == response || EProjectileCollisionResponse.Stick == response)
                {
                    // Make sure we don't still collider with other by translating outside of other
                    float radius = CollisionMesh.WorldSpaceBoundingSphere.Radius;
                    Vector3 center = CollisionMesh.WorldSpaceBoundingSphere.Center;
                    // DotCoordinate gives the signed distance of the sphere center from the plane;
                    // the center lies on the negative side, so it is negated to get the gap before
                    // the bounding sphere is pushed back out along the normal.
                    float dist = -plane.DotCoordinate(center);
                    float depth = radius - dist;
                    if (depth > 0.0f)
                    {
                        // Without this push-out, the next sweep would start inside the block and
                        // report the same contact again.
                        Transform.Translation -= depth * plane.Normal;
                        CollisionMesh.SetTransform(ref Transform);
                    }

                    // A stuck projectile is attached to the block so it moves along with it.
                    if (EProjectileCollisionResponse.Stick == response)
                    {
                        ((Arena.CollisionBlock)other).AttachObject(this);
                    }
                }
            }

            // Reset this as we've been interacted with
            TimeSinceCollision = 0.0f;

            bHandlingCollision = false;

            return response;
        }

        /// <summary>
        /// Returns true if the projectile can "die", that is, it can explode or be destroyed
        /// </summary>
        /// <returns></returns>
        public bool CanDie()
        {
            // The projectile must reach x millisenconds of existence and x units of distance traveled before it can die
            if (Template.MinAliveTime > 0.0f && AliveTime < Template.MinAliveTime)
            {
                return false;
            }

            if (Template.MinTravelDistance > 0.0f && TravelDistance < Template.MinTravelDistance)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes the default collision behavior
        /// </summary>
        /// <param name="world"></param>
        /// <param name="other"></param>
        /// <returns>Returns the default collision response</returns>
        public EProjectileCollisionResponse GetDefaultCollisionResponse(GameWorld world, object other, ref Plane plane)
        {
	        // Determine the base response type
	        EProjectileCollisionResponse response = EProjectileCollisionResponse.Explode;
            if (!CanDie())
            {
                response = EProjectileCollisionResponse.Bounce;
            }
            else if (Template.BounceCount > BounceCount)
            {
                // Fighters are bounced off only when the template allows it; otherwise a hit
                // fighter triggers an explosion even while bounces remain.
                if (Template.bBounceOffFighters || !(other is Fighter))
                {
                    response = EProjectileCollisionResponse.Bounce;
                }
            }

            // Regardless, we should ignore owner early hits
	        if (other == Owner && !bHasHadNonCollisionFrames)
            {
		        return EProjectileCollisionResponse.None;
            }

	        return response;
        }

        /// <summary>
        /// Computes and processes the default collision response
        /// </summary>
        /// <param name="world"></param>
        /// <param name="other"></param>
        /// <returns>Returns the processed collision response</returns>
        private EProjectileCollisionResponse DefaultCollisionResponseProcess(GameWorld world, object other, ref Plane plane)
        {
            return ProcessCollisionResponse(GetDefaultCollisionResponse(world, other, ref plane), world, other, ref plane);
        }

        /// <summary>
        /// Plays the specified sound clip via its template
        /// </summary>
        public void PlaySound(string soundName)
        {
            if (null == Template.Sounds || null == Template.Sounds.Asset)
            {
                return;
            }
            Template.Sounds.Asset.PlayRandomSound(soundName);
        }

        protected void PlayCollisionSound(GameWorld world, object other, EProjectileCollisionResponse response)
        {
            if (EProjectileCollisionResponse.None == response)
            {
                return;
            }

            if (Template.GetCollisionSound != null)
            {
                SoundClip soundClip = Template.GetCollisionSound(this, world, other, response);
                if (null != soundClip.Name && soundClip.Name.Length > 0)
                {
                    AudioSystem.PlaySound(soundClip);
                }
                return;
            }

            PlayCollisionSoundFromLibrary(other, response);
        }

        public void PlayCollisionSoundFromLibrary(object other, EProjectileCollisionResponse response)
        {
            SoundClip soundClip = GetCollisionSoundFromLibrary(other, response);
            if (null == soundClip.Name || soundClip.Name.Length == 0)
            {
                return;
            }
            AudioSystem.PlaySound(soundClip);
        }

        public SoundClip GetCollisionSoundFromLibrary(object other, EProjectileCollisionResponse response)
        {
            string soundName = DefaultHitSoundName;
            if (EProjectileCollisionResponse.Explode == response)
            {
                soundName = ExplosionSoundName;
            }
            else if (other is Arena.CollisionBlock)
            {
                soundName = BlockHitSoundName;
            }
            else if (other is Fighter)
            {
                soundName = FighterHitSoundName;
            }
            else if (other is Projectile)
            {
                soundName = ProjectileHitSoundName;
            }
            else if(other is MeleeWeapon)
            {
                soundName = MeleeWeaponHitSoundName;
            }

            return GetSoundFromLibrary(soundName);
        }

        private SoundClip GetSoundFromLibrary(string soundName)
        {
            if (null == Template.Sounds || null == Template.Sounds.Asset)
            {
                return new SoundClip();
            }

            // Return the sound from the asset
            SoundCollection collection = Template.Sounds.Asset.FindCollection(soundName);
            if (null == collection)
            {
                return new SoundClip();
            }
            SoundClip clip = collection.GetSound();
            return clip;
        }

        private EProjectileCollisionResponse ProcessCollisionResponse(EProjectileCollisionResponse response, GameWorld world, object other, ref Plane plane)
        {
            Logger.Assert(IsAlive(), "Projectile is processing collision response but is not alive");

            // The sound is chosen before the response runs, so it still plays when the response
            // kills the projectile.
            PlayCollisionSound(world, other, response);

            switch (response)
            {
                case EProjectileCollisionResponse.Die:
                {
                    TryDie(world);
                    break;
                }
                case EProjectileCollisionResponse.Bounce:
                {
                    Bounce(world, ref plane, other);
                    break;
                }
                case EProjectileCollisionResponse.ReflectAttack:
                {
                    // Run the reflection handler
                    ReflectAttack(world, other);
                    break;
                }
                case EProjectileCollisionResponse.Explode:
                {
                    TryExplode(world, other);
                    break;
                }
                case EProjectileCollisionResponse.Stick:
                {
                    // Stick only stops movement; the push-out and attachment to the block are done
                    // in HandleCollision.
                    bMoving = false;
                    break;
                }
                case EProjectileCollisionResponse.None:
                default:
                {
                    break;
                }
            }

            return response;
        }

        /// <summary>
        /// Runs the explosion handler
        /// </summary>
        /// <param name="world"></param>
        /// <param name="other"></param>
        public void TryExplode(GameWorld world, object other)
        {
            // Only some projectiles can explode if we're playing back
            if (AreProjectileEventsAllowed(world))
            {
                Explode(world, other);
            }
        }

        /// <summary>
        /// Runs the explosion handler
        /// This is used when one projectile has to trigger another explosion
        /// </summary>
        /// <param name="world"></param>
        /// <param name="other"></param>
        public void ForceExplode(GameWorld world, object other)
        {
            Explode(world, other);
        }

        private void Explode(GameWorld world, object other)
        {
            // This guard stops re-entry, because explosion handlers can damage other projectiles,
            // whose own reactions can call back into this one.
            if (bExploding)
            {
                return;
            }
            bExploding = true;

	        // The explosion event is written to the replay before the damage, and the Die event
	        // that TryDie writes follows it.
	        world.TheReplaySystem.WriteProjectileEvent(this, ReplaySystem.EProjectileEvent.Explode, other as GameStateObject, new Plane());

            if (Template.OnExplode == null)
            {
                // Apply a default explosion
                DefaultExplode(world);
            }
            else
            {
                Template.OnExplode(this, world, other);
            }

            // Call the generic die
            TryDie(world);

            bExploding = false;
        }

        /// <summary>
        /// Plays the standard death sequence
        /// </summary>
        public void TryDie(GameWorld world)
        {
            // Only some projectiles can die if we're playing back
            if (AreProjectileEventsAllowed(world))
            {
                Die(world);
            }
        }

        /// <summary>
        /// Plays the standard death sequence
        /// This is used when one projectile has to trigger this one to die
        /// </summary>
        public void ForceDie(GameWorld world)
        {
            Die(world);
        }

        private void Die(GameWorld world)
        {
	        world.TheReplaySystem.WriteProjectileEvent(this, ReplaySystem.EProjectileEvent.Die, null, new Plane());

            // Die expects a live projectile; SetAlive below deregisters it from the arena and
            // stops the flight sound.
            Logger.Assert(IsAlive(), "Projecile.Die is being called when the projectile is not alive");

            // Call the death method
            if (Template.OnDie != null)
            {
                Template.OnDie(this, Owner);
            }

            SetAlive(world, false);
            bMoving = false;

            // Touch events are processed one last time so that anything the projectile was
            // touching learns that it has died.
            world.ProcessTouchEvents(this);
        }

        private void Bounce(GameWorld world, ref Plane plane, object other)
        {
            // The count is raised even when a custom OnBounce handler takes over the whole bounce.
            BounceCount++;

            if (Template.OnBounce != null)
            {
                Template.OnBounce(this, other, ref plane);
                return;
            }

            // Compute the collision normal
            Vector3 normal;
            if (other is Projectile)
            {
                // Between projectiles, the normal runs from one bounding-sphere center to the
                // other, not along the reported plane.
                normal = CollisionMesh.WorldSpaceBoundingSphere.Center - ((Projectile)other).CollisionMesh.WorldSpaceBoundingSphere.Center;
                normal.Normalize();
            }
            else
            {
                normal = -plane.Normal;
            }

            // Compute how faster moving away from the collision than the opposite of velocity
            float additionalBounceVelocity = -Vector3.Dot(Velocity, normal);
            if (additionalBounceVelocity < 0.0f)
            {
                // Don't boost if additional bounce is negative
                additionalBounceVelocity *= -0.5f;
            }

            // Combine the old velocity with the boosted velocity
            const float POST_COLLISION_EPSILION = 0.000030517578125f;
            // Adding twice the inward speed along the normal mirrors the velocity; the tiny
            // epsilon makes the outward component strictly positive.
            Vector3 targetVelocity = Velocity + 2.0f * (additionalBounceVelocity + POST_COLLISION_EPSILION) * normal;

            // Compute the bounce parameters
            float totalDotP = Vector3.Dot(targetVelocity, normal);
            Logger.Assert(totalDotP >= 0.0f, "Projectile is bouncing off a normal to which its velocity is perpendicular");

            // Compute the vector in the normal direction
            Vector3 normalVel = totalDotP * normal;

            // Compute the vector tangent to the surface
            Vector3 rollDir = targetVelocity - normalVel;

            // Compute a new normal component given the combination of normal and tangential directions
            Vector3 newVelocity;
            float speed = normalVel.Length();
            float bounceVelocityScale = Template.CollisionDamping;
            bool bIsStillBouncing = true;
            // Only after MinBouncesBeforeRoll bounces does the code predict the bounce height, and
            // below the threshold it switches to rolling.
            if (Template.MinBouncesBeforeRoll > 0 && BounceCount > Template.MinBouncesBeforeRoll)
            {
                // Compute the time to the apex of bouncing (y velocity = 0)
                float estApexTime = speed / Template.GravityScale;

                // Compute the estimated height of our bounce
                float estHeight = (speed - 0.5f * GravityScale * estApexTime) * estApexTime;

                if (estHeight < CollisionMesh.LocalSpaceBoundingSphere.Radius * Template.BounceHeightThresholdScale)
                {
                    // Stop bouncing, start rolling / tumbling
                    bIsStillBouncing = false;
                    bounceVelocityScale = 0.0f;
                }
            }

            float rollVelocityScale;
            if (bIsStillBouncing)
            {
                // Harder bounces lose more tangential speed: for example, with a friction of 0.1,
                // a normal speed of 5 and a damping of 0.5, the factor is 1 - 0.25, which is 0.75;
                // the result is kept between 0 and 1.
                rollVelocityScale = MiscMath.Clamp(1.0f - Template.BounceFriction * (speed * bounceVelocityScale), 0.0f, 1.0f);
            }
            else
            {
                // When rolling, friction is applied at a fixed rate of 0.0167 per bounce.
                rollVelocityScale = MiscMath.Clamp(1.0f - Template.RollFriction * 0.0167f, 0.0f, 1.0f);
            }
            newVelocity = normalVel * bounceVelocityScale + rollDir * rollVelocityScale;

            if (!bIsStillBouncing && !Template.bAllowRolling)
            {
                // We want to stop invoking bounce.  If we don't want the projectile to roll, we should 
                // just set the velocities to zero.  The projectile should still constantly fall even if 
                // it's not bouncing, so the projectile will be left floating and lying on the block if we don't.
                bounceVelocityScale = 0.0f;
                rollVelocityScale = 0.0f;
                newVelocity = Vector3.Zero;
            }

            SetVelocity(newVelocity);

            // Boost the rotation rate if the object falls to the ground
            if (Template.bAllowRolling)
            {
                float remainingSpeed = rollDir.Length() * rollVelocityScale;
                // The roll speed divided by the circumference gives turns per second, so a rolling
                // projectile spins to match its ground speed.
                float rotationRate = remainingSpeed / (CollisionMesh.LocalSpaceBoundingSphere.Radius * 2.0f * (float)Math.PI);
                SetRotationRate(rotationRate);
            }

            // A tiny step moves the projectile along its new velocity, so the next query does not
            // report the same contact again.
            Step(world, 0.0001f);
        }

        /// <summary>
        /// Reflects the attack back at its source
        /// </summary>
        public void ReflectAttack(GameWorld world, object other)
        {
            // Determine who reflected us
            Fighter reflector = other as Fighter;
            if (null == reflector)
            {
                MeleeWeapon weapon = other as MeleeWeapon;
                if (null != weapon)
                {
                    reflector = weapon.Owner;
                }
                else if (other is Projectile)
                {
                    Projectile otherProjectile = (Projectile)other;
                    if (null != otherProjectile)
                    {
                        reflector = otherProjectile.Owner;
                    }
                }
            }

            // Rumble the owner if someone else reflected the projectile
            if (null != Owner && reflector != Owner)
            {
                Owner.RumbleController(0.30f, 0.25f);
            }

            // Rumble the reflector unless it's the owner and the projectile was only just spawned
            if (null != reflector)
            {
                // The reflector does not feel the reflection when it is the owner and the
                // projectile was spawned within the last quarter second.
                if (reflector != Owner || AliveTime > 0.25f)
                {
                    reflector.RumbleController(0.20f, 0.20f);
                }
            }

            // Spawn some special fx / sounds
            Vector2 reflectSparkleSize = new Vector2(5.0f);
            SpawnSparkle(this, world, reflectSparkleSize);
            PlaySound("ReflectedBySword");

            // Invert the owner
            // Double the damage multiplier and target the new owner
            if (reflector == Owner)
            {
                // When the owner reflects its own projectile, the projectile simply reverses; the
                // owner, the damage and the aim stay the same.
                SetVelocity(-Velocity);
            }
            else
            {
                Fighter oldOwner = Owner;
                SetOwner(reflector);
                // Each reflection by another fighter doubles the damage, clamped between 1 and
                // 100, so a nullified projectile at zero returns to 1.
                DamageMultiplier = MiscMath.Clamp(DamageMultiplier * 2.0f, 1.0f, 100.0f);
                float speed = Velocity.Length();
                // The projectile is aimed back at the previous owner at unchanged speed; one that
                // had no owner simply reverses.
                if (null == oldOwner)
                {
                    SetVelocity(-Velocity);
                }
                else
                {
                    Vector3 aimPos = oldOwner.CollisionMesh.WorldSpaceBoundingSphere.Center;
                    SetVelocity(Vector3.Normalize(aimPos - CollisionMesh.WorldSpaceBoundingSphere.Center) * speed);
                }
            }
            BounceCount++;

            // Copy the attack id so we don't process the attack again if we collide
            if (other is MeleeWeapon)
            {
                // The weapon's attack ID is stored so the same swing does not process this
                // projectile again.
                ReflectionAttackID = ((MeleeWeapon)other).AttackID;
            }
        }

        /// <summary>
        /// Applies default explosion behavior
        /// </summary>
        /// <param name="world"></param>
        public void DefaultExplode(GameWorld world)
        {
            if (0.0f == Template.ExplosionRadius)
            {
                return;
            }

            DoExplosionDamageToFighters(world);
            ApplyExplosionToPhysObjects(world);
        }

        private void DoExplosionDamageToFighters(GameWorld world)
        {
            // ExplosionCache is a shared scratch list; each user fills it and clears it again
            // before returning, which both explosion passes assert.
            Logger.Assert(0 == ExplosionCache.Count, "ExplosionCache has old results");

            world.CollisionWorld.GetScriptableObjects(Transform.Translation, GetExplosionRadius(), CollisionQueryFlags.Fighters, ExplosionCache);

            // Explode everyone
            DamageDescriptor damageDesc;
            damageDesc.Filter = EDamageRecipient.All;
            damageDesc.DamageAmount = Template.DefaultDamage;
            damageDesc.Knockback = Template.Knockback;
            damageDesc.KnockbackDuration = Template.KnockbackDuration;
            damageDesc.PopUp = Template.PopUp;
            damageDesc.Type = EDamageType.Explosive;
            damageDesc.Name = Template.Name;
            DamageEvent explodeEvent = new DamageEvent();
            explodeEvent.Source = this;
            explodeEvent.AttackID = AttackID;
            explodeEvent.ReflectionAttackID = ReflectionAttackID;
            explodeEvent.DamageDesc = damageDesc;
            explodeEvent.DamageScale = DamageMultiplier;
            explodeEvent.Origin = CollisionMesh.WorldSpaceBoundingSphere.Center;    
            for (int fighterIndex = 0; fighterIndex < ExplosionCache.Count; ++fighterIndex)
            {
                Fighter f = (Fighter)ExplosionCache[fighterIndex];
                f.TryTakeDamage(ref explodeEvent, world);
            }

            // Spawn the explosion sprite
            if (null != Template.ExplosionSprite.Material || null != Template.ExplosionSprite.Texture)
            {
                SpawnExplosionSprite(world, ref Template.ExplosionSprite);
            }

            // Create a camera shake, if specified
            float cameraShakeDuration = 0.5f;
            float cameraShakeMagnitude = Template.ExplosionCameraShakeMagnitude * ExplosionScale;
            if (ExplosionCache.Count > 0)
            {
                // Each fighter caught adds one to the shake, plus one more; for example, two
                // fighters add 3 and the shake lasts 1 second instead of 0.5.
                cameraShakeMagnitude += 1 + ExplosionCache.Count;
                cameraShakeDuration = 1.0f;
            }
            AddCameraShake(world, cameraShakeMagnitude, cameraShakeDuration);

            ExplosionCache.Count = 0;
        }

        private void ApplyExplosionToPhysObjects(GameWorld world)
        {
            Logger.Assert(0 == ExplosionCache.Count, "ExplosionCache has old results");
            world.CollisionWorld.GetScriptableObjects(Transform.Translation, GetExplosionRadius(), CollisionQueryFlags.PhysObjects, ExplosionCache);

            // Allow explosions to affect other physics objects
            for (int i = 0; i < ExplosionCache.Count; ++i)
            {
                ScriptableObject victim = ExplosionCache[i];
                // An object that handles the explosion itself is skipped for the
                // projectile-specific reactions below.
                if (victim.ReceiveExplosion(world, this, Template.ExplosionForce, Template.ExplosionRadius))
                {
                    // Object handled explosion
                    continue;
                }

                Projectile victimProj = victim as Projectile;
                if (null == victimProj || !victimProj.IsAlive() || victimProj == this)
                {
                    continue;
                }

                if (Shuriken.IsShuriken(victimProj))
                {
                    // Direct Die and Explode calls bypass the replay playback checks; victims are
                    // found through this explosion, which already passed the check.
                    victimProj.Die(world);
                }
                else if (Grenade.IsGrenade(victimProj))
                {
                    victimProj.Explode(world, this);
                }
                else if (MeleeWeaponProjectile.IsMeleeWeaponProjectile(victimProj))
                {
                    victimProj.NullifyAndFall();
                }
                else
                {
                    // Compute relative distance
                    Vector3 dif = victimProj.Transform.Translation - Transform.Translation;
                    float dist = dif.Length();
                    Vector3 dir = dif;
                    if (dist > 0.000030517578125f)
                    {
                        dir /= dist;
                    }

                    // Compute the radial fall-off of the explosion
                    float explosionDamping = 0.0f;
                    if ((victimProj.CollisionMesh.Flags & GameWork.Collision.CollisionMesh.EFlags.AffectedByExplosions) != 0)
                    {
                        // Without the AffectedByExplosions flag the damping stays zero, so full
                        // force is applied at any distance; with it, the force falls off linearly
                        // to zero at ExplosionRadius.
                        explosionDamping = dist / Math.Max(Template.ExplosionRadius, 0.001f);
                    }

                    // Apply the explosion
                    victimProj.Velocity = Template.ExplosionForce * MiscMath.Clamp(1.0f - explosionDamping, 0.0f, 1.0f) * dir;
                }

            }

            ExplosionCache.Count = 0;
        }

        /// <summary>
        /// Spawn an explosion animated sprite
        /// </summary>
        private void SpawnExplosionSprite(GameWorld world, ref SimpleSpriteAnimationTemplate spriteTemplate)
        {
            Vector2 pos = new Vector2(Transform.Translation.X, Transform.Translation.Y);
            Vector2 rotation = new Vector2(Transform.Right.X, Transform.Right.Y);
            world.Scene.SpawnAnimatingSprite(pos, spriteTemplate.Size * ExplosionScale, rotation, spriteTemplate.RenderPasses, world.TheArena.Properties.FighterLayer+1, spriteTemplate.Material, spriteTemplate.Texture, spriteTemplate.Color, spriteTemplate.AnimationDuration, false, 1, 1);
        }

        /// <summary>
        /// Return the target explosion radius of the projectile, combining the template and internal scaling
        /// </summary>
        /// <returns></returns>
        public float GetExplosionRadius()
        {
	        return Template.ExplosionRadius * ExplosionScale;
        }

        /// <summary>
        /// Apply the damage to the projectile
        /// </summary>
        /// <param name="dmgEvent"></param>
        /// <returns></returns>
        public override EDamageResult TakeDamage(ref DamageEvent dmgEvent, GameWorld world)
        {
            TryExplode(world, dmgEvent.Source);
            // Any damage counts as fatal; TryExplode may still do nothing during playback or while
            // already exploding.
            return EDamageResult.Die;
        }

        public override bool ReceiveExplosion(GameWorld world, ScriptableObject source, float force, float radius)
        {
            ScriptableProjectileData projectileData = AdditionalData as ScriptableProjectileData;
            if (null != projectileData)
            {
                return projectileData.ReceiveExplosion(world, source, force, radius);
            }

            return base.ReceiveExplosion(world, source, force, radius);
        }

        private void AddCameraShake(GameWorld world, float magnitude, float duration)
        {
            // Create the camera shake
            CameraShakeData cameraShake = new CameraShakeData();
            cameraShake.Origin = Transform.Translation;
            cameraShake.Radius = 20.0f;
            cameraShake.Duration = duration;
            cameraShake.HorizontalTranslationTimeOffset = (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble();
            cameraShake.HorizontalTranslationMagnitude = 0.025f * magnitude;
            cameraShake.HorizontalTranslationFrequency = 6.0f;
            cameraShake.VerticalTranslationTimeOffset = (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble();
            cameraShake.VerticalTranslationMagnitude = 0.025f * magnitude;
            cameraShake.VerticalTranslationFrequency = 5.0f;
            cameraShake.RotationTimeOffset = (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble();
            cameraShake.RotationMaxAngle = (float)(0.1 * magnitude * Math.PI / 180.0);
            cameraShake.RotationFrequency = 5.0f;
            world.AddCameraShake(ref cameraShake);

            // Add some light player rumble based on distance
            for (int i = 0; i < world.Players.Count; ++i)
            {
                Player player = world.Players[i];
                if (null == player || null == player.Fighter || !player.Fighter.IsAlive())
                {
                    continue;
                }

                float dist = (player.Fighter.GetTransform().Translation - GetTransform().Translation).Length();
                // Rumble falls off with distance but never below a fifth, so players outside the
                // shake radius still feel the blast.
                float distScale = MiscMath.Clamp(1.0f - dist / cameraShake.Radius, 0.2f, 1.0f);
                // The square root softens the magnitude after clamping to 0 to 1, so the result
                // ranges from 0 to 0.5.
                float maxRumbleMagnitude = (float)(0.5 * Math.Sqrt(MiscMath.Clamp(magnitude * distScale * 0.1f, 0.0f, 1.0f)));
                float maxRumbleDuration = (float)(0.5 * Math.Sqrt(MiscMath.Clamp(duration * distScale, 0.0f, 1.0f)));
                RumbleManager.AddRumble(i, maxRumbleMagnitude, maxRumbleDuration);
            }
        }

        #endregion

        #region Graphics

        /// <summary>
        /// Draws the projectile
        /// </summary>
        /// <param name="scene"></param>
        public void Draw(Scene scene)
        {
            if (null != Template.CustomDraw)
            {
                Template.CustomDraw(this, scene);
                return;
            }

            DefaultDraw(scene);
        }
        
        /// <summary>
        /// Performs a draw without custom handling logic
        /// </summary>
        public void DefaultDraw(Scene scene)
        {
            Vector2 pos = new Vector2(Transform.Translation.X, Transform.Translation.Y);
            Vector2 rotation = new Vector2(Transform.Right.X, Transform.Right.Y);
            Matrix spriteRotation = Matrix.CreateRotationZ(SpriteRotation);
            rotation = Vector2.TransformNormal(rotation, spriteRotation);
            uint matID = null != Template.Material ? scene.SpriteBatcher.RegisterMaterial(Template.Material) : 0;
            uint textureID = scene.SpriteBatcher.RegisterTexture(Template.Texture);
            scene.SpriteBatcher.DrawSprite(matID, textureID, DrawLayer, pos, Template.SpriteSize, rotation, Color);
        }

        #endregion

        #region Spawners

        public static Pickup SpawnPickup(PickupTemplate pickupTemplate, Projectile self, Arena.CollisionBlock block, Plane collisionPlane, float rotation, GameWorld world)
        {
            Pickup pickup = null;

            // We cannot spawn pickups outside of the gameworld
            if (!world.TheGameType.IsRoundActive())
            {
                // Pickups are spawned only while a round is active; outside a round this returns
                // null.
                return null;
            }

            // Instantiate the pickup if we have none
            if (world.PickupPool.Count != 0)
            {
                pickup = world.PickupPool.PopLast();
            }
            else
            {
                pickup = new Pickup();
            }

            Matrix xform = self.Transform;
            // The pickup is placed ahead of the impact point, by 0.3 times the largest sprite
            // dimension along the direction of travel; a zero velocity would make this normal NaN.
            xform.Translation = xform.Translation + Vector3.Normalize(self.Velocity) * Math.Max(self.Template.SpriteSize.X, self.Template.SpriteSize.Y) * 0.3f;

            Vector3 normal = collisionPlane.Normal;
            normal = Vector3.TransformNormal(normal, Matrix.CreateRotationZ(rotation));
            // A random jitter tilts the pickup's up axis, and this uses the non-deterministic
            // generator, so the result is not reproduced on replay.
            normal.X += (float)MiscMath.NonDeterministicRandDouble(-0.6, 0.6);
            normal.Y += (float)MiscMath.NonDeterministicRandDouble(-0.6, 0.6);
            normal.Normalize();
            // Right is set perpendicular to the new up vector, and the original axis lengths are
            // kept so any scale is preserved.
            xform.Right = new Vector3(normal.Y, -normal.X, 0.0f) * xform.Right.Length();
            xform.Up = normal * xform.Up.Length();

            pickup.Init(ref xform, pickupTemplate);
            world.TheArena.AddPickup(pickup, world);
            if (null != block)
            {
                block.AttachObject(pickup);
            }

            return pickup;
        }

        public static void SpawnSparkle(Projectile self, GameWorld world, Vector2 sparkleSize)
        {
            Vector2 pos = new Vector2(self.Transform.Translation.X, self.Transform.Translation.Y);
            SpawnSparkle(world, pos, sparkleSize);
        }

        public static void SpawnSparkle(GameWorld world, Vector2 center, Vector2 sparkleSize)
        {
            double dir = MiscMath.NonDeterministicRandomNumberGenerator.NextDouble() * Math.PI * 2.0;
            Vector2 rotation = new Vector2((float)Math.Sin(dir), (float)Math.Cos(dir));
            world.Scene.SpawnAnimatingSprite(center, sparkleSize, rotation, RenderCamera.ERenderPass.Regular, 18, null, "FX/Sparkle01", Color.White, 0.5f, false, 1, 1);
        }

        #endregion

        #region VectorField

        public static void AssignVectorFieldMaterial(Projectile projectile, Fighter owner)
        {
            projectile.AdditionalData = BorrowVectorFieldMaterial();
        }

        public static void UnassignVectorFieldMaterial(Projectile projectile, Fighter owner)
        {
            Material projectileMat = (Material)projectile.AdditionalData;
            ReturnVectorFieldMaterial(projectileMat);
            projectile.AdditionalData = null;
        }

        /// <summary>
        /// Materials come from a pool and new ones are allocated when it runs dry; each borrow must
        /// be matched by a return, as Assign and Unassign do through AdditionalData.
        /// </summary>
        public static Material BorrowVectorFieldMaterial()
        {
            if (0 == VectorFieldMaterials.Count)
            {
                AllocateVectorFieldMaterial();
            }

            var mat = VectorFieldMaterials.Last();
            VectorFieldMaterials.Remove(VectorFieldMaterials.Count - 1);

            return mat;
        }

        public static void ReturnVectorFieldMaterial(Material mat)
        {
            if (null == mat)
            {
                Logger.LogFailure("Trying to return null material to vector field material pool");
                return;
            }

            VectorFieldMaterials.Add(mat);
        }

        public static void Init()
        {
            // The pool is prefilled up to its initial capacity of 20.
            for (int i = 0; i < VectorFieldMaterials.Capacity; ++i)
            {
                AllocateVectorFieldMaterial();
            }
        }

        private static void AllocateVectorFieldMaterial()
        {
            Material mat = new Material();
            mat.Effect = "VectorField.fx";
            mat.Technique = "AdditiveSphereTechnique";
            mat.VectorParameters = new Material.MaterialParameter<Vector4>[1];
            mat.VectorParameters[0].Name = "Origin";
            mat.VectorParameters[0].ComponentCount = 4;
            mat.VectorParameters[0].Value = new Vector4();

            mat.FloatParameters = new Material.MaterialParameter<float>[2];
            mat.FloatParameters[0].Name = "InvRadius";
            mat.FloatParameters[0].ComponentCount = 1;
            mat.FloatParameters[0].Value = 0.25f;
            mat.FloatParameters[1].Name = "Scale";
            mat.FloatParameters[1].ComponentCount = 1;
            mat.FloatParameters[1].Value = 20.0f;

            VectorFieldMaterials.Add(mat);
        }

        private static DynamicArray<Material> VectorFieldMaterials = new DynamicArray<Material>(20);

        #endregion
    }
}
