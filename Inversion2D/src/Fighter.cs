/*
 * Holds the state of one fighter and how it is built, brought to life and torn down:
 * network-replicated fields (marked NetTransmit with a delta priority), movement and
 * ground-contact state, melee and grenade state, inventory, and visuals (skeleton, skinned model,
 * flipbook sprite). Create is the usual entry point. It wires an optional AI brain into the
 * controller, runs the constructor (defaults, size, collision boxes, buffers, inventory), then
 * sets team, render layer and visuals, and logs the creation to the replay system and analytics.
 * SetAlive couples the alive flag to the activation lifecycle. Destroy must run exactly once
 * before finalization, and the finalizer asserts that it did. SetRenderLayer, Color and
 * SetGlobalColorUse push their values to whichever visual representations currently exist, so
 * calling them before the visuals are created only affects the stored value.
 */
using System;
using System.Linq;
using System.Text;
using Inversion2D.Physics;
using GameWork;
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Inversion2D.Graphics;
using GameWork.Audio;
using GameWork.Graphics;
using GameWork.Animation;

namespace Inversion2D
{
    public partial class Fighter : ScriptableObject
    {
        protected override void OnActivated(GameWorld world)
        {
            base.OnActivated(world);
        }

        protected override void OnBeginDeactivation(GameWorld world)
        {
            base.OnBeginDeactivation(world);
        }

        /// <summary>
        /// The constructor multiplies the character height by this to get the physical width, e.g.
        /// height 2.0 gives PhysicalSize (1.4, 2.0).
        /// </summary>
        private float WidthRatio = 0.7f;

        /// <summary>
        /// Carries the largest deltapriority of any replicated field in this class; only SetTeam
        /// writes it.
        /// </summary>
        [NetTransmit(deltapriority = 10000.0f)]
        private int Team;

        /// <summary>
        /// Written by SetAlive, which also activates or deactivates the object to match.
        /// </summary>
        [NetTransmit(deltapriority = 1000.0f)]
        protected bool bAlive;

        /// <summary>
        /// Destroy sets this to null, so any code running after Destroy sees no world.
        /// </summary>
        public GameWorld World
        {
            get;
            protected set;
        }

        public float CurrentLifeDuration
        {
            get;
            private set;
        }

        public float TotalAliveTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Reset to 0 by BeginRound together with TotalAliveTime.
        /// </summary>
        public double LastAliveTime
        {
            get;
            protected set;
        }

        [NetTransmit(deltapriority = 5.0f)]
        public Vector2 Location;
        private Vector2 PreCollisionVelocity;
        private float FrozenTimeRemaining;
        private Vector3 PreFrozenVelocity;

        /// <summary>
        /// Returns the same weight regardless of PointOfReference, so distance from the reference
        /// point never changes a fighter's outgoing priority.
        /// </summary>
        public override float GetOutgoingNetPriority(Vector3 PointOfReference)
        {
            return 1.0f;
        }

        /// <summary>
        /// Projects the base object's 3D Velocity onto X/Y; the setter asserts the value is finite
        /// and leaves Velocity.Z untouched.
        /// </summary>
        public Vector2 Velocity2D
        {
            get
            {
                return new Vector2(Velocity.X, Velocity.Y);
            }
            set
            {
                GameWork.Logger.Assert(MiscMath.IsFinite(value), "Invalid Velocity2D value being set");
                Velocity.X = value.X;
                Velocity.Y = value.Y;
            }
        }

        /// <summary>
        /// Setting the position applies the difference through Move instead of writing Location,
        /// e.g. from (2,3) to (5,3) calls Move((3,0)), so whatever Move does for a displacement
        /// also happens here.
        /// </summary>
        public Vector2 Position
        {
            get
            {
                return Location;
            }
            set
            {
                Move(value - Location);
            }
        }

        /// <summary>
        /// Location sits at the gravity-side edge of the body, so the center is half the height
        /// against gravity: with gravity (0,-1), height 2 and Location (0,0) this gives (0,1).
        /// </summary>
        public Vector2 GetCenter()
        {
            return Location - GravityDirection * PhysicalSize.Y * 0.5f;
        }

        public bool IsAlive()
        {
            return bAlive;
        }

        /// <summary>
        /// Sets bAlive first, then syncs activation. Reviving returns after either activating an
        /// inactive fighter or cancelling a pending deactivation. Killing deactivates only when
        /// active and not already pending, so a second kill in a row issues no second Deactivate.
        /// </summary>
        public void SetAlive(bool value)
        {
            bAlive = value;
            if (value)
            {
                if (!IsActive())
                {
                    Activate(World);
                    return;
                }
                if (IsPendingDeactivation())
                {
                    CancelDeactivation(World);
                    return;
                }
            }
            else
            {
                // Cleared on death so the flag is false again by the time the fighter next becomes
                // alive.
                bHasHadInitialVisualTransform = false;
                if (IsActive() && !IsPendingDeactivation())
                {
                    Deactivate(World);
                }
            }
        }

        /// <summary>
        /// Resets per-round timers, the four shuriken reflect timestamps and the pending-kill flag,
        /// then lets the controller reset itself; health and movement are left to SetDefaults.
        /// </summary>
        public void BeginRound(GameWorld world)
        {
            LastAliveTime = 0;
            TotalAliveTime = 0;
            ShurikenReflectTime0 = 0;
            ShurikenReflectTime1 = 0;
            ShurikenReflectTime2 = 0;
            ShurikenReflectTime3 = 0;
            bKillThisFrame = false;
            Controller.BeginRound(world);
        }

        public bool IsMeleeing()
        {
            return bMeleeing;
        }

        /// <summary>
        /// During replay playback melee is always allowed, so recorded actions are not blocked by
        /// local cooldown state.
        /// </summary>
        public bool CanMelee()
        {
            if (World.TheReplaySystem.IsPlayingBack())
            {
                return true;
            }
            // Compares the cooldown with exactly 0.0, so melee becomes available only once the
            // cooldown timer has been set to exactly zero.
            return !IsMeleeing() && 0.0f == MeleeCooldownTimer;
        }

        public override void GetTransform(out Matrix xform)
        {
            xform = Transform;
        }

        /// <summary>
        /// Unlike GetTransform, this reads the collision mesh's inverse matrix, so the two agree
        /// only while the mesh is kept in step with Transform.
        /// </summary>
        public override void GetInvTransform(out Matrix invXform)
        {
            invXform = CollisionMesh.InvTransformMatrix;
        }

        /// <summary>
        /// SetDefaults resets Right to (1,0) and GravityDirection to (0,-1); GetCenter and
        /// CreateFlipbookSprite offset along GravityDirection.
        /// </summary>
        public Vector2 Right;
        [NetTransmit(deltapriority = 50.0f)]
        public Vector2 GravityDirection;
        [NetTransmit(deltapriority = 5.0f)]
        public float GravityScale;
        public Vector2 JumpDirection;
        private float MaxHealth;

        [NetTransmit(deltapriority = 10.0f)]
        public float Health;
        private short LastDamagerNetID;
        public string LastDamageType
        {
            get;
            private set;
        }
        public Vector3 LastDamageOrigin
        {
            get;
            private set;
        }
        [NetTransmit(deltapriority = 50.0f)]
        public float Friction;

        [NetTransmit(deltapriority = 50.0f)]
        public float DesiredLateralMovement;
        public float LastDesiredLateralMovement;
        public float CurrentLateralSpeed
        {
            get;
            private set;
        }

        private float JumpAcceleration;
        private float JumpMaxAccelerationTime;
        public float FacingDir
        {
            get;
            private set;
        }
        /// <summary>
        /// The replicated value lives in this backing field; FlipRotation wraps it with a private
        /// setter.
        /// </summary>
        [NetTransmit(deltapriority = 20.0f)]
        private float _FlipRotation;
        public float FlipRotation
        {
            get
            {
                return _FlipRotation;
            }
            private set
            {
                _FlipRotation = value;
            }
        }
        [NetTransmit(deltapriority = 20.0f)]
        private sbyte RotationDirection;

        private bool bSlideJumping;
        private bool bClimbJumping;
        private int SameSideSlideJumpCount;
        private Vector2 SlideJumpOrigin;
        private Vector2 LastJumpNormal;
        private float StickingTime;

        public ArenaCollisionResult LastCollisionResult;
        public Plane LastCollisionPlane;

        public bool bCanReorient;
        public bool bInvertRequest;
        public float TimeSinceGrounded
        {
            get;
            private set;
        }
        public float TimeSinceNotRunning
        {
            get;
            private set;
        }

        /// <summary>
        /// Both lists are sized to LocationHistoryDepth (30) by the full constructor; the
        /// parameterless constructor leaves them null.
        /// </summary>
        DynamicArray<ObjectCollisionInfo> TouchingPlanes;
        DynamicArray<ObjectCollisionInfo> FootPlanes;
        ObjectCollisionInfo GroundPlane;
        /// <summary>
        /// Preallocated with room for 20 entries.
        /// </summary>
        DynamicArray<ObjectCollisionInfo> OverlapCheckBuffer = new DynamicArray<ObjectCollisionInfo>(20);

        public Arena.CollisionBlock CurrentRunningSurface
        {
            get;
            private set;
        }
        public int CurrentRunningEdge
        {
            get;
            private set;
        }
        bool bProcessedAirControlThisFrame;
        public bool bInverting
        {
            get;
            private set;
        }

        Vector2 KnockbackVector;
        float KnockbackTimeRemaining;

        float RunSpeedModifier;
        float RunAccelModifier;
        public float RunDistance;

        /// <summary>
        /// SetDefaults starts every fighter in Airbourne.
        /// </summary>
        public enum EGroundInteractionState
        {
            Airbourne,
            TouchingSurface,
            Running,
            Sliding,
            Inverting
        }
        /// <summary>
        /// Reset to Airbourne by SetDefaults.
        /// </summary>
        public EGroundInteractionState GroundState;

        bool bSlideSticking;
        float SlideStickiness;
        float TimeSliding;
        bool bUnwedging;

        public GameWork.Graphics.Sprite2DAnimating MeleeWeaponSprite;
        public float MeleeAttackHandedness;
        float MeleeAttackProgress;
        public Vector2 MeleeAttackVector;
        float MeleeCooldownTimer;

        /// <summary>
        /// Replicated with no explicit deltapriority; read through IsMeleeing and CanMelee.
        /// </summary>
        [NetTransmit]
        private bool bMeleeing;

        [NetTransmit]
        private bool bChargingGrenade;

        [NetTransmit]
        public float AccumulatedGrenadeCharge;
        float GrenadeChargeTime;

        Vector2 WeaponAttachmentOffset;

        /// <summary>
        /// Four timestamps cleared together by BeginRound.
        /// </summary>
        double ShurikenReflectTime0;
        double ShurikenReflectTime1;
        double ShurikenReflectTime2;
        double ShurikenReflectTime3;

        /// <summary>
        /// Cleared at the start of each round by BeginRound.
        /// </summary>
        bool bKillThisFrame;

        public int FlagBearerAchievementStep;

        public Vector2 GrenadeSpawnPosition;

        public SpawnPoint RespawnPoint;

        public FighterController Controller;
        public FighterAnimator Animator;
        public Inventory Inventory;

        protected DynamicArray<BlockAttachment> AttachedBlocks;

        private GameWork.Graphics.PolygonListControlProxy InversionDustModifier;

        protected ProjectileTemplate HeadGibTemplate;
        protected ProjectileTemplate BodyGibTemplate;

        public GameWork.AssetReference<CharacterDefinition> CharacterDef;

        public GameWork.Graphics.SkinnedModelControlProxy RenderModel;
        public GameSprite FlipbookSprite;
        public Vector2 FlipbookRelativeScale = Vector2.One;
        public Vector2 FlipbookRelativeOffset;
        public Matrix ModelRelativeTransform = Matrix.Identity;

        private Color _Color = Color.White;

        /// <summary>
        /// Starts equal to Transform in SetDefaults and is the base transform for the skeleton and
        /// model when they are created.
        /// </summary>
        public Matrix VisualTransform;
        private bool bHasHadInitialVisualTransform;

        public Inversion2D.Graphics.FighterSkeleton Skeleton
        {
            get;
            private set;
        }

        public Vector2 PhysicalSize;
        private uint RenderLayer;

        private GameWork.Collision.CollisionMesh JumpingCollisionMesh;
        private GameWork.Collision.CollisionMesh GroundedCollisionMesh;
        private GameWork.Collision.CollisionMesh FootCollisionMesh;

        public uint GetRenderLayer()
        {
            return RenderLayer;
        }

        /// <summary>
        /// Rejects any layer above 255 by throwing, e.g. 256. Otherwise it stores the layer and
        /// copies it to the model, skeleton and flipbook sprite where present. Attached sprite
        /// objects that have a sprite go one layer higher, e.g. fighter layer 10 puts them on 11.
        /// </summary>
        public void SetRenderLayer(uint layer)
        {
            if (layer > 255)
            {
                throw new Exception("Fighter " + CharacterDef.Asset.Name + " RenderLayer being set to " + layer);
            }
            RenderLayer = layer;
            if (RenderModel != null)
            {
                RenderModel.RenderFlags.Layer = layer;
            }
            if (Skeleton != null)
            {
                Skeleton.RenderFlags.Layer = layer;
            }
            if (FlipbookSprite != null)
            {
                FlipbookSprite.Layer = layer;
            }
            if (Attachments != null)
            {
                for (int i = 0; i < Attachments.Count; ++i)
                {
                    SpriteObject attachSprite = Attachments[i].Attached as SpriteObject;
                    if (attachSprite != null && attachSprite.Sprite != null)
                    {
                        attachSprite.Sprite.Layer = layer + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the base object's Layers under a read-only public face.
        /// </summary>
        public Inversion2D.Physics.CollisionQueryFlags LayersToCollideAgainst
        {
            get { return Layers; }
            private set { Layers = value; }
        }

        /// <summary>
        /// The getter returns the last requested color even when bApplyColor is false and white is
        /// what is actually displayed.
        /// </summary>
        public Color Color
        {
        	get
        	{
        		return _Color;
        	}
        	set
        	{
        		_Color = value;
        		Color actualSetColor = value;
        		if (bApplyColor == false)
        		{
        			actualSetColor = Color.White;
        		}

        		if (Skeleton != null)
                {
                    Skeleton.SetSkeletonColor(actualSetColor);
                }

                if (RenderModel != null)
                {
                    Vector4 modelColor = actualSetColor.ToVector4();
                    // Empty material slots get a fresh Material so every slot receives the three
                    // color parameters.
                    for (int i = 0; i < RenderModel.Materials.Length; ++i)
                    {
                        if (RenderModel.Materials[i] == null)
                        {
                            RenderModel.Materials[i] = new GameWork.Graphics.Material();
                        }
                        RenderModel.Materials[i].SetVectorParameter("EmissiveColor", modelColor);
                        RenderModel.Materials[i].SetVectorParameter("DiffuseColor", modelColor);
                        RenderModel.Materials[i].SetVectorParameter("ObjectColor", modelColor);
                    }
                }

                if (FlipbookSprite != null)
                {
                    FlipbookSprite.Color = actualSetColor;
                }
        	}
        }

        public bool bMeleeAttackBlocked
        {
            get;
            private set;
        }

        Vector3 SkeletonOffset;
        float RunningEdgeHeight;

        public ObjectCollisionInfo GetGroundPlane()
        {
        	return GroundPlane;
        }

        /// <summary>
        /// Asserts that aiChar belongs to charDef, then gives the controller its AIBrain before the
        /// constructor hands the controller to the fighter.
        /// </summary>
        public static Fighter Create(short owningClient, GameWorld world, FighterController controller, AICharacter aiChar, CharacterDefinition charDef, int team)
        {
            if (aiChar != null)
            {
                Logger.Assert(aiChar.CharDef == charDef, "Mismatched AICharacter");
                controller.Brain = new AIBrain(aiChar, controller, world.AIBotDifficulty);
            }

            Fighter fighter = new Fighter(owningClient, world.Scene, charDef, controller);
            // SetTeam returns early when the team equals the current Team, and a new fighter's
            // Team is 0, so creating a fighter on team 0 records no SetTeam analytics event.
            fighter.SetTeam(team);
            fighter.SetRenderLayer(world.TheArena.Properties.FighterLayer);
            fighter.ApplyVisuals((FighterVisualProperties)charDef.Visuals);

            fighter.SetupDustModifier(world);

            // Written only after team, layer, visuals and dust modifier are set up.
            world.TheReplaySystem.WriteFighterCreationEvent(null, fighter); 
            // The metrics payload reads "CharacterDef:" followed by the definition's asset path.
            StringBuilder SB = StringHelpers.BorrowStringBuilder("CharacterDef");
            SB.Append(":");
            SB.Append(charDef.AssetPath);
            AnalyticsSystem.RecordMetrics(StringHelpers.BorrowStringBuilder("Player:CreateFighter"), -1, fighter.NetID, SB);
            return fighter;
        }

        /// <summary>
        /// Taken from ConstructionCounter, which both constructors increment, so each construction
        /// receives the next value.
        /// </summary>
        public readonly int FighterID;

        public FighterStatsCollection Stats;

        /// <summary>
        /// SetDefaults runs before PhysicalSize is computed from the definition height. Collision
        /// boxes are built before the contact buffers and inventory, and the constructor ends with
        /// a zero-length Move so Move's position handling runs once for the starting Location.
        /// </summary>
        public Fighter(short inOwningClient, GameWork.Graphics.Scene scene, CharacterDefinition charDef, FighterController controller)
            : base(inOwningClient)
        {
            this.SetScene(scene);

            CharacterDef = new AssetReference<CharacterDefinition>(charDef);

            SetDefaults();

            PhysicalSize = new Vector2(charDef.Height * WidthRatio, charDef.Height);

            this.SetController(controller);

            CreateCollisionBoxes();
            FootPlanes = new DynamicArray<ObjectCollisionInfo>(LocationHistoryDepth);
            TouchingPlanes = new DynamicArray<ObjectCollisionInfo>(LocationHistoryDepth);
            TouchingBlocks_LastFrame = new DynamicArray<Arena.CollisionBlock>(10);
            TouchingBlocks_ThisFrame = new DynamicArray<Arena.CollisionBlock>(10);
            InitInventory();

            FighterID = ConstructionCounter++;
            Stats = new FighterStatsCollection();
            LocationHistory = new LocationHistoryEntry[LocationHistoryDepth];

            Move(new Vector2(0, 0));
        }

        /// <summary>
        /// Sets only the owning client (-1) and FighterID; scene, definition, buffers, inventory
        /// and location history stay unset.
        /// </summary>
        public Fighter()
            : base(-1)
        {
            FighterID = ConstructionCounter++;
        }

        // Destructors are called on a separate thread by the garbage collector, so this needs to be a
        // careful dance.

        ~Fighter()
        {
            GameWork.Logger.Assert(bDestroyed, "Fighter was not destroyed before finalization");
        }
       
        bool bDestroyed;
        public bool IsDestroyed()
        {
            return bDestroyed;
        }

        /// <summary>
        /// Asserts a single call and a matching world. With a world, the replay destruction event
        /// is written before Vanish, and Vanish prefers the fighter's own World. The controller is
        /// destroyed and unlinked both ways, then each visual is destroyed and nulled. Attachments
        /// are deactivated before being destroyed, using World, which is still set at that point.
        /// World is cleared before base.Destroy, and bDestroyed is set last for the finalizer's
        /// check.
        /// </summary>
        public override void Destroy(GameWorld world)
        {
            GameWork.Logger.Assert(!bDestroyed, "Doubly calling Fighter.Destroy()");
            GameWork.Logger.Assert(world == World || world == null || null == World, "Fighter being destroyed in a different world");

            if (world != null)
            {
                if (world.TheReplaySystem != null)
                {
                    world.TheReplaySystem.WriteFighterDestructionEvent(this);
                }
                Vanish(World ?? world);
            }

            if (Controller != null)
            {
                Controller.Destroy();
                Controller.SetFighter(null);
                Controller = null;
            }

            if (Skeleton != null)
            {
                Skeleton.Destroy();
                this.Skeleton = null;
            }

            if (RenderModel != null)
            {
                RenderModel.Destroy();
                this.RenderModel = null;
            }
            if (FlipbookSprite != null)
            {
                // Undoes the registration made in CreateFlipbookSprite before clearing the sprite.
                GameWork.Types.ArrayHelpers.RemoveUniqueReference<Sprite2DAnimating>(Scene.NoRecycleSprites, FlipbookSprite);
                FlipbookSprite.Clear();
                FlipbookSprite = null;
            }

            if (InversionDustModifier != null)
            {
                InversionDustModifier.Destroy();
            }

            if (Attachments != null)
            {
                for (int i = 0; i < Attachments.Count; ++i)
                {
                    Attachments[i].Attached.Deactivate(World);
                    Attachments[i].Attached.Destroy(World);
                }
            }

            if (Collisual != null)
            {
                Collisual.Destroy();
                Collisual = null;
            }

            if (this.Inventory != null)
            {
                this.Inventory.Destroy(world);
            }

            World = null;

            base.Destroy(world);
            bDestroyed = true;
        }

        /// <summary>
        /// Rebuilds Transform from the current Location, so resetting keeps the fighter where it
        /// is. Health, gravity, movement, jump, slide, knockback, aim, melee and grenade state all
        /// return to their starting values, and any attachment is dropped through Detach.
        /// </summary>
        public void SetDefaults()
        {
            GravityDirection = new Vector2(0.0f, -1.0f);
            Right = new Vector2(1.0f, 0.0f);
            Transform = Matrix.CreateTranslation(new Vector3(Location, 0.0f));
            VisualTransform = Transform;
            bHasHadInitialVisualTransform = false;

            if (Animator != null)
            {
                Animator.Reset();
            }

            GravityScale = 100;

            MaxHealth = DefaultMaxHealth;
            Health = MaxHealth;

            DesiredLateralMovement = 0;
            LastDesiredLateralMovement = 0;
            CurrentLateralSpeed = 0;
            FacingDir = 1;
            FlipRotation = 0;
            RotationDirection = 0;
            // MaxValue makes it read as an arbitrarily long time since the fighter was last
            // grounded.
            TimeSinceGrounded = float.MaxValue;
            TimeSinceNotRunning = 0;

            GroundState = EGroundInteractionState.Airbourne;

            RunSpeedModifier = 1;
            RunAccelModifier = 1;

            bSlideSticking = false;
            SlideStickiness = 0;
            TimeSliding = 0;

            bSlideJumping = false;
            bClimbJumping = false;
            SameSideSlideJumpCount = 0;
            SlideJumpOrigin = new Vector2();
            LastJumpNormal = new Vector2();

            bUnwedging = false;

            Detach();

            CurrentRunningSurface = null;
            // -1 means no running edge, matching the null running surface.
            CurrentRunningEdge = -1;
            bCanReorient = true;
            bInvertRequest = false;
            bInverting = false;
            bProcessedAirControlThisFrame = false;

            KnockbackVector = new Vector2();
            KnockbackTimeRemaining = 0;

            CurrentLifeDuration = 0;

            AimAngle = 0;
            if (Controller != null)
            {
                Controller.AimDir = new Vector2();
            }
            bMeleeing = false;
            bMeleeAttackBlocked = false;
            MeleeAttackProgress = 0;

            bChargingGrenade = false;
            AccumulatedGrenadeCharge = 0;
            GrenadeChargeTime = 0;

            // Half the physical height along +Y, e.g. height 2 gives (0,1).
            GrenadeSpawnPosition = new Vector2(0.0f, 0.5f) * PhysicalSize.Y;
        }

        /// <summary>
        /// Places the skeleton 0.45 of its size up in local space, then applies VisualTransform. It
        /// starts hidden and white on the current render layer, and the Color setter recolors it
        /// later.
        /// </summary>
        public void CreateSkeleton()
        {
            this.Skeleton = new FighterSkeleton(Scene, CharacterDef.Asset.Height);
            SkeletonOffset = new Vector3(0.0f, Skeleton.SkeletonSize * 0.45f, 0.0f);
            Skeleton.Transform = Matrix.CreateTranslation(SkeletonOffset) * VisualTransform;
            Skeleton.bVisible = false;
            Skeleton.RenderFlags.Layer = RenderLayer;
            this.Skeleton.SetSkeletonColor(Color.White);
        }

        /// <summary>
        /// The model starts hidden, flattened to 2D, on the current render layer and at
        /// VisualTransform.
        /// </summary>
        public void CreateModel(Model model)
        {
            this.RenderModel = new SkinnedModelControlProxy(this.Scene, model);
            this.RenderModel.RenderFlags.Layer = RenderLayer;
            this.RenderModel.bFlattenTo2D = true;
            this.RenderModel.SetTransform(VisualTransform);
            this.RenderModel.bVisible = false;
        }

        /// <summary>
        /// Returns at once if a sprite already exists. Otherwise it spawns one at the same center
        /// GetCenter computes, as a square 1.2 times the height (height 2 gives 2.4 by 2.4), tinted
        /// with the character color unless bApplyColor is off. It is kept in NoRecycleSprites until
        /// Destroy removes it.
        /// </summary>
        public void CreateFlipbookSprite()
        {
            if (FlipbookSprite != null)
            {
                return;
            }
            Material flipbookMaterial = new Material();
            flipbookMaterial.Effect = "SpriteBatcher.fx";
            flipbookMaterial.Technique = "TransparentNoInterpFlipbookTechnique";
            Color spriteColor = bApplyColor ? CharacterDef.Asset.Visuals.Asset.Color : Color.White;
            FlipbookSprite = (GameSprite)Scene.SpawnAnimatingSprite(Location - PhysicalSize.Y * 0.5f * GravityDirection,
                                                                     new Vector2(PhysicalSize.Y, PhysicalSize.Y) * 1.2f,
                                                                     Right,
                                                                        GameWork.Graphics.RenderCamera.ERenderPass.Regular,
                                                                        RenderLayer,
                                                                        flipbookMaterial,
                                                                        null,
                                                                        spriteColor,
                                                                        0.0f,
                                                                        true,
                                                                        1,
                                                                        1);
            FlipbookSprite.AnimationComputationFunc = FlipbookAnimationDelegate;
            FlipbookSprite.bVisible = false;
            Scene.NoRecycleSprites.Add(FlipbookSprite);
        }
        /// <summary>
        /// Clamps progress into [0.0001, 0.999] and writes it back, e.g. 1.0 becomes 0.999 and 0
        /// becomes 0.0001, so the animation never sits exactly at either end.
        /// </summary>
        static float FlipbookAnimator(Sprite2DAnimating sprite, Scene destScene)
        {
            float progress = MiscMath.Clamp(sprite.AnimationProgress, 0.0001f, 0.9990f);
            sprite.AnimationProgress = progress;
            return progress;
        }

        public int GetTeam()
        {
            return Team;
        }

        /// <summary>
        /// A repeat call with the current team changes nothing and records no analytics event.
        /// </summary>
        public void SetTeam(int team)
        {
            if (team == this.Team)
            {
                return;
            }
            Team = team;
            AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EFighterEvent.SetTeam, this, "SetTeam", team, null);
        }

        /// <summary>
        /// Returns early when the setting is unchanged. Otherwise it fills empty model material
        /// slots so the flag reaches every slot, and sets the flipbook material's flag too.
        /// </summary>
        public void SetGlobalColorUse(bool useGlobal)
        {
            if (bUseGlobalColor == useGlobal)
            {
                return;
            }
            bUseGlobalColor = useGlobal;

            if (RenderModel != null)
            {
                for (int i = 0; i < RenderModel.Materials.Length; ++i)
                {
                    if (RenderModel.Materials[i] == null)
                    {
                        RenderModel.Materials[i] = new GameWork.Graphics.Material();
                    }
                    RenderModel.Materials[i].bUseGlobalColorTransform = useGlobal;
                }
            }

            if (FlipbookSprite != null)
            {
                FlipbookSprite.Material.bUseGlobalColorTransform = useGlobal;
            }
        }

        bool bUseGlobalColor = false;

        private void InitInventory()
        {
            Inventory = new Inventory();
        }

        public void AddToInventory(Pickup pickup, GameWorld world)
        {
            pickup.AddTo(this, world);
        }

        /// <summary>
        /// Builds the shuriken weapon in code rather than from an asset. Both projectile speed and
        /// damage reuse DefaultMaxHealth (40), so one hit equals a full default health bar. The
        /// projectile ignores gravity, and its ammo pickup holds one shuriken. Sounds load from two
        /// preset assets, and the weapon goes into the inventory's shooting weapons.
        /// </summary>
        public void InitShurikens()
        {
            ProjectileWeaponTemplate shurikenTemp = new ProjectileWeaponTemplate("Shuriken");
            shurikenTemp.AmmoType = EAmmoType.Shuriken;
            shurikenTemp.bContinuousShooting = false;
            shurikenTemp.TimeBetweenShots = 0.5f;
            shurikenTemp.ProjectileSpeed = DefaultMaxHealth;
            shurikenTemp.Projectile = new ProjectileTemplate();
            shurikenTemp.Projectile.Name = "Shuriken";
            shurikenTemp.Projectile.GravityScale = 0.0f;
            shurikenTemp.Projectile.DefaultDamage = DefaultMaxHealth;
            shurikenTemp.Projectile.Knockback = 10.0f;
            shurikenTemp.Projectile.PopUp = 20.0f;
            shurikenTemp.Projectile.KnockbackDuration = 0.25f;
            shurikenTemp.Projectile.CollisionDamping = 0.0f;
            shurikenTemp.Projectile.ExplosionRadius = 0.0f;
            shurikenTemp.Projectile.InitialRotationRate = 3.0f;
            shurikenTemp.Projectile.CollisionMesh = null;
            shurikenTemp.Projectile.Texture = "Shuriken";
            shurikenTemp.Projectile.SpriteSize = new Vector2(1.5f);
            shurikenTemp.Projectile.OnSpawn = Projectile.AssignVectorFieldMaterial;
            shurikenTemp.Projectile.OnDie = Projectile.UnassignVectorFieldMaterial;
            shurikenTemp.Projectile.OnHitWall = Shuriken.HitWallDelegate;
            shurikenTemp.Projectile.OnHitEntity = Shuriken.HitEntityDelegate;
            shurikenTemp.Projectile.CustomDraw = Shuriken.DrawDelegate;

            AmmoPickupTemplate shurikenAmmoTemp = new AmmoPickupTemplate();
            shurikenAmmoTemp.AmmoCount = 1;
            shurikenAmmoTemp.AmmoType = EAmmoType.Shuriken;
            shurikenAmmoTemp.SpriteTemplate.Color = Color.White;
            shurikenAmmoTemp.SpriteTemplate.RenderPasses = GameWork.Graphics.RenderCamera.ERenderPass.Regular;
            shurikenAmmoTemp.SpriteTemplate.Size = shurikenTemp.Projectile.SpriteSize;
            shurikenAmmoTemp.SpriteTemplate.Texture = "Shuriken";
            shurikenTemp.Projectile.Pickup = shurikenAmmoTemp;
            
            shurikenTemp.Sounds = new AssetReference <SoundLibrary>((SoundLibrary)AssetDatabase.GetAsset("Presets/Weapons/ShurikenWeaponSounds.xml"));
            shurikenTemp.Projectile.Sounds = new AssetReference<SoundLibrary>((SoundLibrary)AssetDatabase.GetAsset("Presets/Weapons/ShurikenProjectileSounds.xml"));

            // An eight-vertex circle of radius 0.75, matching the 1.5 sprite size as a diameter.
            Vector3[] shurikenCollisionPolygon = Inversion2D.Physics.CollisionUtils.CreateCircleVerts(0.75f, 8);
            shurikenTemp.Projectile.CollisionMesh = new GameWork.Collision.CollisionMesh(Matrix.Identity, shurikenCollisionPolygon, false);

            ShootingWeapon shuriken = new ProjectileWeapon(shurikenTemp);    
            Inventory.ShootingWeapons.Add(shuriken);
            Inventory.AmmoCount[(int)EAmmoType.Shuriken] = -532471;
        }

        /// <summary>
        /// Rebuilds the collision meshes of every melee weapon in the inventory from the current
        /// cheat settings.
        /// </summary>
        public void UpdateMeleeWeaponsTiming()
        {
            for (int i = 0; i < Inventory.MeleeWeapons.Count; ++i)
            {
                UpdateMeleeWeaponTiming(Inventory.MeleeWeapons[i]);
              
            }
        }

        private void UpdateMeleeWeaponTiming(MeleeWeapon weap)
        {
            SetMeleeCollisionBasedOnTiming(weap);
        }

        /// <summary>
        /// Update the collision meshes for a weapon based on the current global melee speed
        /// </summary>
        private void SetMeleeCollisionBasedOnTiming(MeleeWeapon weap)
        {
            CheatManager cheats = CheatManager.GetManager();
            weap.SlashAnimDuration = cheats.MeleeSwingDuration;
            bool bInstantCollisionTime = cheats.bInstantMeleeCollision;
            GetMaximalSkeletonBounds();
            if (bInstantCollisionTime)
            {
                weap.UpRightCollisionMesh = CreateInstantMeleeCollisionMesh(weap, new Vector2(0.0f, 1.0f), 1.0f);
                weap.UpLeftCollisionMesh = CreateInstantMeleeCollisionMesh(weap, new Vector2(0.0f, 1.0f), -1.0f);
                weap.DownRightCollisionMesh = CreateInstantMeleeCollisionMesh(weap, new Vector2(0.0f, -1.0f), 1.0f);
                weap.DownLeftCollisionMesh = CreateInstantMeleeCollisionMesh(weap, new Vector2(0.0f, -1.0f), -1.0f);
                weap.ForwardCollisionMesh = CreateInstantMeleeCollisionMesh(weap, new Vector2(1.0f, 0.0f), 1.0f);
                // The backward mesh uses direction (-1,0) and handedness -1, unlike the forward
                // mesh's (1,0) and 1.
                weap.BackwardCollisionMesh = CreateInstantMeleeCollisionMesh(weap, new Vector2(-1.0f, 0.0f), -1.0f);

                weap.CollisionMesh = weap.ForwardCollisionMesh; // default
            }
            else
            {
                // For VisualLength 1.0 this gives length 1.35 and half-height 0.25, a rectangle
                // from (0,-0.25) to (1.35,0.25) starting at the fighter's origin.
                float meleeLength = 0.35f + weap.VisualLength;
                float meleeHeight = weap.VisualLength * 0.25f;
                Vector3[] meleeMeshPolys = new Vector3[4];
                meleeMeshPolys[0] = new Vector3(0.0f, -meleeHeight, 0.0f);
                meleeMeshPolys[1] = new Vector3(meleeLength, -meleeHeight, 0.0f);
                meleeMeshPolys[2] = new Vector3(meleeLength, meleeHeight, 0.0f);
                meleeMeshPolys[3] = new Vector3(0.0f, meleeHeight, 0.0f);
                weap.CollisionMesh = new GameWork.Collision.CollisionMesh(Matrix.Identity, meleeMeshPolys, false);
                weap.UpRightCollisionMesh = weap.CollisionMesh;
                weap.UpLeftCollisionMesh = weap.CollisionMesh;
                weap.DownRightCollisionMesh = weap.CollisionMesh;
                weap.DownLeftCollisionMesh = weap.CollisionMesh;
                weap.ForwardCollisionMesh = weap.CollisionMesh;
                weap.BackwardCollisionMesh = weap.CollisionMesh;
            }
        }

        public const float MinCoarseGrenadeAimAngle = 0.15625f;
        /// <summary>
        /// Sets the capacity of the location history and of the touching and foot plane lists.
        /// </summary>
        private const int LocationHistoryDepth = 30;

        private const float MaxValidVelocity = 400f;

        /// <summary>
        /// SetDefaults resets this to 0.
        /// </summary>
        [NetTransmit(deltapriority = 20.0f)]
        public byte AimAngle;
        /// <summary>
        /// Allocated with LocationHistoryDepth entries by the full constructor; the parameterless
        /// constructor leaves it null.
        /// </summary>
        private Fighter.LocationHistoryEntry[] LocationHistory;
        private int LocationHistoryIndex;

        bool bMeleeingAtWeaponCollisionTime;
        public bool bUseAimOverride;
        public float AimOverrideAngle = 0.0f;

        public const float DefaultMaxHealth = 40.0f;
        /// <summary>
        /// Read by the Color setter and CreateFlipbookSprite, which fall back to white when it is
        /// false.
        /// </summary>
        public bool bApplyColor = true; //Use this to disable color and have the fighter appear white

        public const string AimingReticleTexture = "UI/AimingReticle";
        public DynamicArray<DamageEvent> DamagesTakenThisFrame = new DynamicArray<DamageEvent>();
    }
}
