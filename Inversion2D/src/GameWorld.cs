/*
 * Owns one match's simulation state: the arena, the collision set holding the fighters, a geometry
 * batcher, and reusable pools of projectiles, trails, sprite components and pickups. SetArena
 * drives the lifecycle. Replacing the arena destroys the old one and rebuilds the batcher, and the
 * pools are filled when a scene exists or torn down when it does not; Destroy, also reached from
 * the finalizer, does this with a null arena. Start clears the fighters and projectiles before
 * starting the arena. Touch handling compares an object's block lists from this frame and last
 * frame to send begin, continue and end stimuli, and it also updates volume zones. The damage and
 * death gates defer to replay, match and consume recorded playback events, or apply the
 * friendly-fire option.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using GameWork;
using GameWork.Graphics;
using GameWork.Collision;
using GameWork.Types;
using System;
using System.Text;

namespace Inversion2D
{
    public class GameWorld
    {
        /// <summary>
        /// Pool sizes. The trail, pickup and sprite component pools are topped up to these counts,
        /// while projectiles are appended in this number on each init.
        /// </summary>
        private const int InitialProjectileCount = 40;
        private const int InitialSpriteComponentPoolCount = 20;
        private const int InitialTrailCount = 40;
        private const int InitialPickupCount = 20;

        /// <summary>
        /// Created when the first trail allocation happens; returned trails are reset to this
        /// template.
        /// </summary>
        public TrailTemplate DefaultTrailTemplate { get; private set; }

        private Inversion2D.Physics.CollisionSet _CollisionWorld;
        private Arena _TheArena;
        public GameType TheGameType;
        private GameWork.Graphics.GeometryBatcher2DControlProxy _GeometryBatcher;

        public double CurrentTime = 0.0;
        public DynamicArray<Projectile> Projectiles = new DynamicArray<Projectile>(InitialProjectileCount);

        /// <summary>
        /// Holds only the idle components: GetAvailableSpriteComponent pops from it and
        /// ReturnSpriteComponent pushes back.
        /// </summary>
        private GameWork.DynamicArray<SpriteComponent> SpriteComponentPool = new GameWork.DynamicArray<SpriteComponent>(InitialSpriteComponentPoolCount);
        /// <summary>
        /// Idle trails. Ones still active here are deactivated and updated by UpdateTrails until
        /// they finish.
        /// </summary>
        private GameWork.DynamicArray<TrailComponent> Trails = new GameWork.DynamicArray<TrailComponent>(InitialTrailCount);

        public DynamicArray<Pickup> PickupPool = new DynamicArray<Pickup>(InitialPickupCount);
        private PickupTemplate DefaultPickupTemplate = null;

        public DynamicArray<Player> Players = null;
        public GameSpeedManager GameSpeedMgr = null;
        public EBotDifficulty AIBotDifficulty = EBotDifficulty.Normal;
        public ReplaySystem TheReplaySystem = null;
        /// <summary>
        /// Starts at 1, so the first GetNextAttackID call returns 1, then 2, and so on.
        /// </summary>
        private uint NextAttackID = 1;

        public CommentaryManager TheCommentaryMgr = null;

        public uint GetNextAttackID()
        {
            return NextAttackID++;
        }

        /// <summary>
        /// Set by Destroy so the finalizer does not run the teardown a second time.
        /// </summary>
        private bool bDestroyed = false;

        /// <summary>
        /// Recorded events that TryDamageEvent and TryDieEvent match against and remove as they are
        /// consumed.
        /// </summary>
        public DynamicArray<GameWork.PlaybackSystem.PlaybackDatapoint> PlaybackEvents = new GameWork.DynamicArray<GameWork.PlaybackSystem.PlaybackDatapoint>(100);

        public Arena TheArena
        {
            get
            {
                return _TheArena;
            }
        }
        public Inversion2D.Physics.CollisionSet CollisionWorld
        {
            get
            {
                return _CollisionWorld;
            }
        }
        /// <summary>
        /// Null whenever no arena is set, and SetArena uses this to decide between filling and
        /// destroying the pools.
        /// </summary>
        public GameWork.Graphics.Scene Scene
        {
            get
            {
                if (null == _TheArena)
                {
                    return null;
                }
                return _TheArena.GetScene();
            }
        }
        public GameWork.Graphics.GeometryBatcher2DControlProxy GeometryBatcher
        {
            get
            {
                return _GeometryBatcher;
            }
        }

        /// <summary>
        /// Keeps the caller's player array by reference; the pools stay empty until SetArena
        /// provides a scene.
        /// </summary>
        public GameWorld(GameWork.DynamicArray<Player> simPlayers)
        {
            Players = simPlayers;
            _CollisionWorld = new Inversion2D.Physics.CollisionSet();
        }

        ~GameWorld()
        {
            if (false == bDestroyed)
            {
                Destroy();
            }
        }

        /// <summary>
        /// SetArena(null) also destroys the arena and the batcher, and its own teardown pass then
        /// finds the pools already empty.
        /// </summary>
        public void Destroy()
        {
            DestroyProjectiles();
            DestroySpriteComponentPool();
            DestroyPickups();
            SetArena(null);
            bDestroyed = true;
        }


        /// <summary>
        /// Calling this with the current arena does not destroy it, but it still rebuilds the
        /// batcher and reruns the pool setup.
        /// </summary>
        public void SetArena(Arena arena)
        {
            if (null != _TheArena && arena != _TheArena)
            {
                _TheArena.Destroy(this);
            }

            _TheArena = arena;
            // Keeps the collision set pointing at the same arena as this world.
            _CollisionWorld.TheArena = arena;
            if (null == arena)
            {
                if (null != _GeometryBatcher)
                {
                    _GeometryBatcher.Destroy();
                }
                _GeometryBatcher = null; ;
            }
            else
            {
                // A new batcher is made on every non-null set, and the previous batcher is
                // destroyed first.
                if (null != _GeometryBatcher)
                {
                    _GeometryBatcher.Destroy();
                }
                _GeometryBatcher = new GameWork.Graphics.GeometryBatcher2DControlProxy(arena.GetScene());
            }

            // Scene comes from the arena just stored, so a null arena always reaches the teardown
            // branch.
            if (null != Scene)
            {
                InitProjectiles();
                InitSpriteComponentPool();
                InitPickups();
            }
            else
            {
                DestroyProjectiles();
                DestroySpriteComponentPool();
                DestroyPickups();
            }
        }

        public string DescribeArena(Arena arena)
        {
            if (null == arena)
            {
                return "null";
            }
            return arena.Name;
        }

        /// <summary>
        /// The loop ends only if each Vanish call removes that fighter from
        /// CollisionWorld.Fighters. It needs GameSpeedMgr and TheArena to be set.
        /// </summary>
        public void Start()
        {
            while (CollisionWorld.Fighters.Count > 0)
            {
                CollisionWorld.Fighters.Last().Vanish(this);
            }
            ResetProjectiles();
            GameSpeedMgr.Reset();
            
            TheArena.Start(this);
        }
        public void End()
        {
            TheArena.End(this);
        }

        /// <summary>
        /// With no game type, spawning is always allowed. While playback or a replay runs, it is
        /// always refused; otherwise the rules decide.
        /// </summary>
        public bool RequestSpawn(Fighter fighter, SpawnPoint sp)
        {
            if (null == TheGameType)
            {
                return true;
            }
            if (PlaybackSystem.ThePlaybackSystem.IsActive() || TheReplaySystem.IsPlayingBack())
            {
                return false;
            }
            return TheGameType.Rules.RequestSpawn(fighter, sp, this);
        }

        /// <summary>
        /// Level-AI fighters are also listed in the arena's AIFighters, which needs TheArena to be
        /// set here.
        /// </summary>
        public void AddFighter(Fighter fighter)
        {
            CollisionWorld.Fighters.Add(fighter);
            if (fighter.Controller.bLevelAI)
            {
                TheArena.AIFighters.Add(fighter);
            }
        }

        public void RemoveFighter(Fighter fighter)
        {
            // Manually process touch events for this fighter while he still exists in the
            // appropriate arrays, so the rules get notified that he's gone.
            this.ProcessTouchEvents(fighter);

            // The arena list is only touched when an arena exists, but the collision list is
            // always updated.
            ArrayHelpers.RemoveUniqueReference(CollisionWorld.Fighters, fighter);

            if (null != TheArena)
            {
                ArrayHelpers.RemoveUniqueReference(TheArena.AIFighters, fighter);
            }
        }
        public void ProcessTouchEvents(ScriptableObject obj)
        {
            EActionStimulusSource stimSource = ScriptableObject.ClassifySource(obj);

            ProcessCollisionBlockTouchEvents(obj, stimSource);
            ProcessVolumeZoneTouchEvents(obj);
        }

        /// <summary>
        /// Works per zone as a small state machine. Touching and already touching sends Continue,
        /// touching and not yet touching sends Begin, and not touching but previously touching
        /// sends End. Objects that cannot touch zones therefore only ever receive End.
        /// </summary>
        private void ProcessVolumeZoneTouchEvents(ScriptableObject obj)
        {
            if (null == TheArena)
            {
                return;
            }

            for (int zIdx = 0; zIdx < TheArena.VolumeZones.Count; ++zIdx)
            {
                VolumeZone zone = TheArena.VolumeZones[zIdx];
                zone.VerifyIntegrity();
                if (true == obj.CanTouchVolumeZones() && true == zone.IsTouching(obj.CollisionMesh))
                {
                    if (true == zone.IsAlreadyTouching(obj))
                    {
                        // CONTINUE
                        zone.ContinueTouch(this, obj);
                    }
                    else
                    {
                        // BEGIN
                        zone.BeginTouch(this, obj);
                    }
                }
                else
                {
                    if (true == zone.IsAlreadyTouching(obj))
                    {
                        // END
                        zone.EndTouch(this, obj);
                    }
                }
            }
        }
        private void ProcessCollisionBlockTouchEvents(ScriptableObject obj, EActionStimulusSource stimSource)
        {
            // touch events
            // start
            if (true == obj.IsActive())
            {
                // Only active objects send Begin or Continue for the blocks touched this frame.
                for (int blockIdx = 0; blockIdx < obj.TouchingBlocks_ThisFrame.Count; ++blockIdx)
                {
                    Arena.CollisionBlock block = obj.TouchingBlocks_ThisFrame[blockIdx];
                    if (null != block.Actions)
                    {
                        // The stimulus is sent once per block, on the first action entry.
                        for (int aIdx = 0; aIdx < block.Actions.Length; ++aIdx)
                        {
                            ScriptableAction action = block.Actions[aIdx];
                            EActionStimulusEvent stimEvent = EActionStimulusEvent.BeginTouch;
                            // Continue if the block was also touched last frame, otherwise Begin.
                            if (-1 != GameWork.Types.ArrayHelpers.FindUniqueReference(obj.TouchingBlocks_LastFrame, block))
                            {
                                stimEvent = EActionStimulusEvent.ContinueTouch;
                            }
                            block.ProcessStimulus(this, stimEvent, stimSource, obj);
                            break;
                        }
                    }
                }
            }
            // end
            for (int blockIdx = 0; blockIdx < obj.TouchingBlocks_LastFrame.Count; ++blockIdx)
            {
                Arena.CollisionBlock block = obj.TouchingBlocks_LastFrame[blockIdx];
                // For active objects, blocks still touched already got ContinueTouch above, so
                // this pass skips them.
                if (null != block.Actions)
                {
                    // An inactive object that still touches a block gets ContinueTouch from this
                    // pass instead, and never gets BeginTouch for newly touched blocks.
                    EActionStimulusEvent stimEvent = EActionStimulusEvent.ContinueTouch;
                    if (-1 == GameWork.Types.ArrayHelpers.FindUniqueReference(obj.TouchingBlocks_ThisFrame, block))
                    {
                        stimEvent = EActionStimulusEvent.EndTouch;
                    }
                    else if (true == obj.IsActive())
                    {
                        continue;
                    }
                    block.ProcessStimulus(this, stimEvent, stimSource, obj);
                }
            }
        }

        /// <summary>
        /// Tops the pool up to 20 and then resets every entry, deactivating any that are still
        /// active.
        /// </summary>
        private void InitSpriteComponentPool()
        {
            AllocateArray(ref SpriteComponentPool, InitialSpriteComponentPoolCount);
            for (int i = 0; i < SpriteComponentPool.Count; ++i)
            {
                InitializeSpriteComponent(SpriteComponentPool[i]);
            }
        }
        /// <summary>
        /// A large time step of 1000 lets the deactivation finish in a single update before the
        /// component is reused.
        /// </summary>
        private void InitializeSpriteComponent(SpriteComponent spriteComp)
        {
            if (spriteComp.IsActive())
            {
                spriteComp.Deactivate(this, null);
                // run a deactivation update just to wrap it up
                spriteComp.Update(this, null, 1000.0f);
            }
            spriteComp.LocalTransform = Matrix.Identity;
            spriteComp.SpriteGuid = System.Guid.Empty;

            if (null == spriteComp.Sprite)
            {
                spriteComp.Sprite = new GameSprite();
            }
            spriteComp.Sprite.Init(new Microsoft.Xna.Framework.Vector2(), new Vector2(1.0f), new Microsoft.Xna.Framework.Vector2(1.0f, 0.0f), Color.White, RenderCamera.ERenderPass.Regular, 0x10, null, null, 0.0f, false, 1, 1);
        }
        private void DestroySpriteComponentPool()
        {
            for (int i = 0; i < SpriteComponentPool.Count; ++i)
            {
                SpriteComponent spriteComp = SpriteComponentPool[i];
                spriteComp.Destroy();
            }
            SpriteComponentPool.Count = 0;
        }
        /// <summary>
        /// Only the components sitting in the pool are checked; ones handed out are not reached
        /// here.
        /// </summary>
        public void KillOrphanedSpriteComponents()
        {
            for (int i = 0; i < SpriteComponentPool.Count; ++i)
            {
                SpriteComponent spriteComp = SpriteComponentPool[i];
                if (spriteComp.IsActive())
                {
                    if (false == spriteComp.IsPendingDeactivation())
                    {
                        spriteComp.Deactivate(this, null);
                    }
                    spriteComp.Update(this, null, 1000.0f);
                }
            }
        }

        /// <summary>
        /// An empty pool yields a new component, so a caller always gets a freshly initialised one.
        /// </summary>
        public SpriteComponent GetAvailableSpriteComponent()
        {
            SpriteComponent spriteComp = null;
            if (SpriteComponentPool.Count > 0)
            {
                spriteComp = SpriteComponentPool.PopLast();
            }
            else
            {
                spriteComp = new SpriteComponent();
            }
            InitializeSpriteComponent(spriteComp);
            return spriteComp;
        }
        public void ReturnSpriteComponent(SpriteComponent spriteComp)
        {
            Logger.Assert(null != spriteComp, "Tried to return null SpriteComponent to pool");
            // Components are reset on return as well as on hand-out.
            InitializeSpriteComponent(spriteComp);
            SpriteComponentPool.Add(spriteComp);
        }

        /// <summary>
        /// Passed by ref so a null array can be created. It grows only: Count 5 with count 20 adds
        /// 15 new items, and a longer array is left as it is.
        /// </summary>
        private void AllocateArray<T>(ref DynamicArray<T> arr, int count) where T : new() 
        {
            if (null == arr)
            {
                arr = new DynamicArray<T>(count);
            }
            else if (arr.Capacity < count)
            {
                arr.Capacity = count;
            }
            for (int i = arr.Count; i < count; ++i)
            {
                T obj = new T();
                arr.Add(obj);
            }
        }

        /// <summary>
        /// Appends InitialProjectileCount projectiles on each call, without checking how many
        /// already exist.
        /// </summary>
        private void InitProjectiles()
        {
            AllocateTrails();

            {
                ProjectileTemplate emptyType = new ProjectileTemplate();
                emptyType.Name = "Empty";
                Microsoft.Xna.Framework.Vector3[] verts = new Microsoft.Xna.Framework.Vector3[4];
                {
                    // A 2×2 square centred on the origin, shared as the collision mesh of every
                    // pooled projectile's "Empty" template.
                    verts[0] = new Microsoft.Xna.Framework.Vector3(-1, -1, 0);
                    verts[1] = new Microsoft.Xna.Framework.Vector3(1, -1, 0);
                    verts[2] = new Microsoft.Xna.Framework.Vector3(1, 1, 0);
                    verts[3] = new Microsoft.Xna.Framework.Vector3(-1, 1, 0);
                }

                emptyType.CollisionMesh = new CollisionMesh(Matrix.Identity, verts, false);
                for (int i = 0; i < InitialProjectileCount; ++i)
                {
                    Projectile projectile = new Projectile();
                    projectile.Spawn(ref emptyType, Matrix.Identity, new Vector3(), new Vector3(), this, null);

                    projectile.Components = new DynamicArray<ScriptableComponent>(4);
                    projectile.Reset(this);
                    Projectiles.Add(projectile);
                }
            }
        }
        public void UpdateProjectiles(float deltaTime)
        {
            for (int i = 0; i < Projectiles.Count; ++i)
            {
                Projectile projectile = Projectiles[i];
                if (projectile.IsActive())
                {
                    float projDeltaTime = deltaTime;
                    // Projectiles that do not query fighters, or that ignore screen wrap, run on
                    // the local time factor at their position; the rest use the global deltaTime.
                    if (Inversion2D.Physics.CollisionQueryFlags.Fighters != (projectile.QueryFlags & Inversion2D.Physics.CollisionQueryFlags.Fighters) || 0 != (projectile.CollisionMesh.Flags & GameWork.Collision.CollisionMesh.EFlags.IgnoreScreenWrap))
                    {
                        projDeltaTime = GameSpeedMgr.GetTimeFactorLocal(projectile.Transform.Translation) * deltaTime;
                    }
                    // Wraps the projectile before updating it.
                    TheArena.ScreenWrapObject(this, projectile);
                    projectile.Update(this, projDeltaTime);
                }
            }
        }
        private void ResetProjectiles()
        {
            foreach (Projectile projectile in Projectiles)
            {
                // Trails go back to the pool before the reset, so the projectile does not keep
                // them.
                CollectTrailsFromObject(projectile);
                projectile.Reset(this);
            }
        }
        private void DestroyProjectiles()
        {
            for (int i = 0; i < Projectiles.Count; ++i)
            {
                CollectTrailsFromObject(Projectiles[i]);
                Projectiles[i].Destroy(this);
            }
            Projectiles.Count = 0;

            // Runs after the projectile loop so the trails just collected are destroyed too.
            DestroyTrails();
        }
        public Projectile GetAvailableProjectile()
        {
            Projectile projectile;
            for (int i = 0; i < Projectiles.Count; ++i)
            {
                projectile = Projectiles[i];
                // Reusable only when recyclable, inactive and not still deactivating.
                if (true == projectile.bRecyclable && false == projectile.IsActive() && false == projectile.IsPendingDeactivation())
                {
                    CollectTrailsFromObject(projectile);
                    projectile.Reset(this);
                    return projectile;
                }
            }
            // no projectiles in the pool available
            projectile = new Projectile();
            Projectiles.Add(projectile);
            return projectile;
        }
        private void AllocateTrails()
        {
            if (null == DefaultTrailTemplate)
            {
                CreateDefaultTrailTemplate();
            }
            // Tops up to InitialTrailCount; it needs a scene, because each trail is built from
            // Scene.
            for (int i = Trails.Count; i < InitialTrailCount; ++i)
            {
                TrailComponent trail = AllocateTrailComponent();
                Trails.Add(trail);
            }
        }
        private void CreateDefaultTrailTemplate()
        {
            DefaultTrailTemplate = new TrailTemplate();
            DefaultTrailTemplate.Texture = @"FX/DefaultTrail";
        }
        private TrailComponent AllocateTrailComponent()
        {
            TrailComponent trail = new TrailComponent(Scene, DefaultTrailTemplate);
            return trail;
        }
        public void UpdateTrails(float deltaTime)
        {
            for (int i = 0; i < Trails.Count; ++i)
            {
                TrailComponent trail = Trails[i];
                if (trail.IsActive())
                {
                    if (false == trail.IsPendingDeactivation())
                    {
                        trail.Deactivate(this, null);
                    }
                    // Each active pooled trail is deactivated once and then updated with local
                    // time until it ends.
                    trail.Update(this, null, GameSpeedMgr.GetTimeFactorLocal(trail.Visual.Transform.Translation) * deltaTime);
                }
            }
        }
        private void DestroyTrails()
        {
            for (int i = 0; i < Trails.Count; ++i)
            {
                Trails[i].Destroy();
            }
            Trails.Count = 0;
        }
        public void ReturnTrailToPool(TrailComponent trail)
        {
            if (trail.IsActive())
            {
                trail.Deactivate(this, null);
            }
            trail.Reset();
            // Restores the default template so a previous owner's template is not carried over.
            trail.Template = DefaultTrailTemplate;
            Trails.Add(trail);
        }
        public void CollectTrailsFromObject(ScriptableObject obj)
        {
            if (null == obj.Components)
            {
                return;
            }

            // Iterates backwards so that Remove(i) does not shift entries that have not been
            // visited yet.
            for (int i = obj.Components.Count - 1; i >= 0; --i)
            {
                TrailComponent trail = obj.Components[i] as TrailComponent;

                if (null != trail)
                {
                    ReturnTrailToPool(trail);
                    obj.Components.Remove(i);
                }
            }
        }
        public TrailComponent GetAvailableTrail()
        {
            TrailComponent trail = null;
            for (int i = 0; i < Trails.Count; ++i)
            {
                TrailComponent trailComponent = Trails[i];
                // Takes the first pooled trail that is not still deactivating. If none qualifies,
                // a new one is made, and it only joins the pool when it is returned.
                if (false == trailComponent.IsPendingDeactivation())
                {
                    trail = trailComponent;
                    Trails.RemoveNoOrder(i);
                    break;
                }
            }
            if (null == trail)
            {
                trail = AllocateTrailComponent();
            }
            return trail;
        }

        private void InitPickups()
        {
            if (null == DefaultPickupTemplate)
            {
                CreateDefaultPickupTemplate();
            }
            Matrix iden = Matrix.Identity;
            // Tops the pool up to InitialPickupCount, all sharing the default template.
            for (int i = PickupPool.Count; i < InitialPickupCount; ++i)
            {
                Pickup pickup = new Pickup(ref iden, DefaultPickupTemplate);
                
                PickupPool.Add(pickup);
            }
        }

        private void DestroyPickups()
        {
            for (int pickupIdx = 0; pickupIdx < PickupPool.Count; ++pickupIdx)
            {
                PickupPool[pickupIdx].Destroy(this);
            }
            PickupPool.Count = 0;
        }


        private void CreateDefaultPickupTemplate()
        {
            DefaultPickupTemplate = new PickupTemplate();
            DefaultPickupTemplate.SpriteTemplate = new SimpleSpriteAnimationTemplate();
            DefaultPickupTemplate.SpriteTemplate.Size = new Vector2(1.0f);
            DefaultPickupTemplate.SpriteTemplate.Color = Color.White;
            DefaultPickupTemplate.SpriteTemplate.RenderPasses = RenderCamera.ERenderPass.Regular;
        }

        public void AddCameraShake(ref Inversion2D.Camera.CameraShakeData shake)
        {
            // Players and camera styles that are null are skipped.
            for (int i = 0; i < Players.Count; ++i)
            {
                Player ply = Players[i];
                if (null != ply)
                {
                    Camera.CameraStyle camStyle = ply.CamStyle;
                    if (null != camStyle)
                    {
                        camStyle.AddShake(ref shake);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether the damage may apply. During replay it is always false, and for targets
        /// that are not fighters it is always true. While playback is active it is true only when a
        /// matching recorded event is found and consumed; otherwise friendly fire decides.
        /// </summary>
        public bool TryDamageEvent(ScriptableObject target, ref DamageEvent dmgEvent)
        {
            if (TheReplaySystem.IsPlayingBack())
            {
                // The replay system handles everyone's damage event responses,
                // so we need to skip this logic during replay playback
                return false;
            }
            Fighter fighterTarget = target as Fighter;
            if (null == fighterTarget)
            {
                return true;
            }
            PlaybackSystem playbackSystem = PlaybackSystem.ThePlaybackSystem;
            if (playbackSystem.IsActive())
            {
                StringBuilder logMsg = StringHelpers.BorrowStringBuilder("Fighter:TakeDamage:");
                logMsg.Append(dmgEvent.DamageDesc.Name);
                bool bFoundEvent = false;
                for (int evIdx = 0; evIdx < PlaybackEvents.Count; ++evIdx)
                {
                    if (StringHelpers.AreStringsEqual(logMsg, PlaybackEvents[evIdx].EventName))
                    {
                        short sourceID = playbackSystem.GetPlaybackNetID((short)PlaybackEvents[evIdx].GetTheIntVal());
                        if (sourceID == target.NetID)
                        {
                            // the way we're comparing the amount damage assumes the damage amount
                            // is static; eg it doesn't need to be damage scale dependent
                            if (dmgEvent.DamageDesc.DamageAmount * dmgEvent.DamageScale == PlaybackEvents[evIdx].GetFloat("Amount"))
                            {
                                if (PlaybackEvents[evIdx].GetInt("DamageType") == (int)dmgEvent.DamageDesc.Type)
                                {
                                    PlaybackEvents.Remove(evIdx);
                                    bFoundEvent = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // The builder is handed back before returning, on both the found and the not-found
                // path.
                StringHelpers.ReturnStringBuilder(logMsg);
                return bFoundEvent;
            }
            Fighter dmgSourceFighter = Fighter.GetOwningFighter(dmgEvent.Source);
            // A same-team hit is refused only when the FriendlyFire option is No.
            if (null != dmgSourceFighter && dmgSourceFighter.GetTeam() == fighterTarget.GetTeam())
            {
                // friendly fire.
                // Note: for the purpose of knockback update, we might want to 
                // allow friendly fire events to occur without doing damage
                if (GameGlobalSettings.GameOptions.FriendlyFire == GameWork.EYesNo.No)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Mirrors TryDamageEvent for deaths: false during replay, a consumed match on net id while
        /// playback is active, and true otherwise.
        /// </summary>
        public bool TryDieEvent(Fighter target, ref DamageEvent dmg, short killerNetID)
        {
            if (TheReplaySystem.IsPlayingBack())
            {
                return false;
            }
            PlaybackSystem playbackSystem = PlaybackSystem.ThePlaybackSystem;
            if (playbackSystem.IsActive())
            {
                StringBuilder logMsg = StringHelpers.BorrowStringBuilder("Fighter:Die:");
                logMsg.Append(dmg.DamageDesc.Name);
                bool bFoundEvent = false;
                for (int evIdx = 0; evIdx < PlaybackEvents.Count; ++evIdx)
                {
                    if (StringHelpers.AreStringsEqual(logMsg, PlaybackEvents[evIdx].EventName))
                    {
                        short effectedNetID = playbackSystem.GetPlaybackNetID((short)PlaybackEvents[evIdx].GetTheIntVal());
                        if (effectedNetID == target.NetID)
                        {
                            PlaybackEvents.Remove(evIdx);
                            bFoundEvent = true;
                            break;
                        }
                    }
                }
                StringHelpers.ReturnStringBuilder(logMsg);
                if (false == bFoundEvent)
                {
                    System.Console.WriteLine(string.Format("Simulated damage event '{0}' not in playback stream. Skipping...", logMsg));
                }
                return bFoundEvent;
            }
            return true;
        }

        public bool AreFourPlayersPresentAndActivelyPlayingTheEntireRound()
        {
            if (null == TheGameType)
            {
                return false;
            }
            LifeCountCondition lifeLimitCondition = TheGameType.Rules.FindCondition<LifeCountCondition>();

            int numActivePlayers = 0;
            for (int i = 0; i < Players.Count; ++i)
            {
                Player player = Players[i];
                if (null == player)
                {
                    continue;
                }

                double TimeSinceEnteredGame = (CurrentTime - player.EnabledTimeThisRound);
                if (TimeSinceEnteredGame > 5.0)
                {
                    // Player entered a game already in progress
                    continue;
                }

                Fighter fighter = player.Fighter;
                if (null == fighter)
                {
                    continue;
                }
                // Excludes a fighter whose whole seconds without input exceed 15% of its alive
                // time; with 100 alive, 16 idle seconds exclude it.
                if (fighter.Controller.WholeSecondsWithNoInput > fighter.TotalAliveTime * 0.15f)
                {
                    // Player can't be actively playing for the whole round if they haven't actually been alive for the whole round.
                    continue;
                }

                // In FFA, we can only count "Alive" time against the player.
                // In Team and Duel, the respawn timer also counts against a player.
                float respawnWindow = Math.Max(10.0f, 1.1f * TheGameType.AutoRespawnTime);
                if (null != lifeLimitCondition
                    || (fighter.TotalAliveTime >= (CurrentTime * 0.7f)
                    && fighter.LastAliveTime >= (CurrentTime - respawnWindow)))
                {
                    ++numActivePlayers;
                }
            }

            return numActivePlayers >= 4;
        }

        public void StorePossibleSquish(ScriptableObject obj, ScriptableObject squisher)
        {
            // Queued for this frame's squish checks in the collision set.
            CollisionWorld.SquishChecks_ThisFrame.Add(new Inversion2D.Physics.CollisionSet.PotentialSquish(obj, squisher));
        }

        public void Log(object obj)
        {
            // Null objects are ignored.
            if (null != obj)
            {
                Logger.Log(obj.ToString());
            }
        }
    }
}
