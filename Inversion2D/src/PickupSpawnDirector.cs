/*
 * Keeps the arena stocked with dynamic environment pickups: scissors (shuriken ammo), ink bombs
 * (frag grenade ammo) and goalie gloves, each built from a per-type template. BeginRound resets
 * the timers and sizes the spawn point orderer for the arena. During an active round, each Update
 * counts the fully active dynamic pickups. It spawns scissors or an ink bomb once the count has
 * stayed short long enough, spawns a glove after a long absence of one, and removes the oldest
 * pickup when it is old, far from fighters and seen by none. Spawn points are tried in the
 * orderer's sequence, skipping the last used point, points near fighters and points over existing
 * pickups. Each spawn takes a glow from a small pool and plays a sound, and UpdateGlows returns
 * finished glows to that pool.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using GameWork.Audio;
using GameWork.Serialization;
using GameWork.Sort;
using GameWork.Geometry;
using Inversion2D.Physics;

namespace Inversion2D
{
    /// <summary>
    /// Attempts to ensure that an environment has a certain number of pickups active, and relocates a
    /// neglected pickup in an inactive position when needed.
    /// </summary>
    public class PickupSpawnDirector
    {
        public PickupSpawnDirector()
        {
            // Templates are added in enum order, so PickupTemplates[(int)type] finds the template
            // for each type.
            PickupTemplates = new DynamicArray<PickupTemplate>((int)EPickupType.Count);
            for (EPickupType type = EPickupType.Scissors; type < EPickupType.Count; ++type)
                PickupTemplates.Add(CreateTemplateForPickupType(type));

            InitSpawnPoints();
            InitGlowPool();
            LoadSounds();
        }

        private void LoadSounds()
        {
            // Loads the pickup sound library from XML; its "PickupSpawned" and "PickupRemoved"
            // sounds are played on spawn and on removal.
            SerializableAssetInfo info = default(SerializableAssetInfo);
            info.AssetPath = "Presets/Objects/PickupSounds.xml";
            info.AssetType = typeof(SoundLibrary).FullName;
            info.Format = SerializableAssetInfo.EFileFormat.Xml;

            AssetLoader.LoadAssetReference_Recursive<SoundLibrary>(ref info, null);
            Sounds = new AssetReference<SoundLibrary>((SoundLibrary)info.Asset);
        }

        public void BeginRound(GameWorld world)
        {
            TimeSinceLastEnvironmentPickupSpawned = 0f;
            TimeSinceEnvironmentPickupCountReached = 0f;
            LastUsedSpawnPoint = null;

            // The orderer is re-initialised with this arena's spawn point count, since
            // TrySpawnPickupType draws indices into that list.
            SpawnPointOrderer.Init(world.TheArena.PickupSpawnPoints.Count);
        }

        /// <summary>
        /// Update the state of the pickup spawns and the spawn glows.
        /// </summary>
        public void Update(GameWorld world, double currentTime, float deltaTime, bool bRoundActive)
        {
            // Spawning and recycling happen only while the round is active, but glows keep
            // animating and returning to the pool either way.
            if (bRoundActive)
                CheckPickupSpawning(world, currentTime, deltaTime);

            UpdateGlows(deltaTime);
        }

        /// <summary>
        /// Check whether to spawn a new pickup, and if so, where one should go
        /// </summary>
        private void CheckPickupSpawning(GameWorld world, double currentTime, float deltaTime)
        {
            TimeSinceLastEnvironmentPickupSpawned += deltaTime;

            GameLaunching.GameLaunchParameters launchParams = world.TheGameType.LaunchParams;
            // Each pickup kind is allowed unless its option is set to No.
            bool bScissorsAllowed = (launchParams.GameOptions.ScissorPickups != EYesNo.No);
            bool bInkBombsAllowed = (launchParams.GameOptions.InkBombPickups != EYesNo.No);
            bool bGlovesAllowed = (launchParams.GameOptions.GoalieGlovePickups != EYesNo.No);

            int pickupCount = CountEnvironmentPickups(world);

            if (pickupCount < DesiredEnvironmentPickupCount)
            {
                // This timer grows only while the count is short; it is reset at the end of this
                // method once the count is reached, and on every spawn.
                TimeSinceEnvironmentPickupCountReached += deltaTime;
            }

            EPickupType environPickupType;

            if (bScissorsAllowed || bInkBombsAllowed)
            {
                // With the defaults this needs 0 pickups (below 1), a shortage lasting more than 5
                // s, and more than 3 s since the last spawn.
                if ((pickupCount < DesiredEnvironmentPickupCount) &&
                   TimeSinceEnvironmentPickupCountReached > PickupSpawningInterval &&
                   TimeSinceLastEnvironmentPickupSpawned > MinEnvironmentPickupSpawnDelay)  
                {
                    if (!bInkBombsAllowed)
                        environPickupType = EPickupType.Scissors;
                    else if (!bScissorsAllowed)
                        environPickupType = EPickupType.InkBomb;
                    else
                        environPickupType = (MiscMath.DeterministicRand(100) > 50) ? EPickupType.Scissors : EPickupType.InkBomb;

                    // pickupCount is kept current so the glove and recycle checks below see the
                    // new pickup.
                    if (TrySpawnPickupType(world, environPickupType))
                        ++pickupCount;
                }
            }

            if (bGlovesAllowed)
            {
                // The search covers all arena pickups, not only dynamic ones, and ClassifyPickup
                // throws on any pickup it cannot classify.
                Pickup glovePickup = null;
                var pickups = world.TheArena.Pickups;
                for (int i = 0; i < pickups.Count; ++i)
                {
                    if (EPickupType.GoalieGlove == ClassifyPickup(pickups[i]))
                    {
                        glovePickup = pickups[i];
                        break;
                    }
                }
                if (glovePickup == null)
                {
                    // With the default 60 s delay, a glove may spawn after a minute with no glove
                    // present; it still needs the count to be below the desired count.
                    TimeSinceGoaliePickupExisted += deltaTime;

                    if ( (pickupCount < DesiredEnvironmentPickupCount) &&
                        (TimeSinceGoaliePickupExisted > NoGoaliePickupSpawnDelay))
                    {
                        if (TrySpawnPickupType(world, EPickupType.GoalieGlove))
                            ++pickupCount;
                    }
                }
                else
                {
                    TimeSinceGoaliePickupExisted = 0f;
                }
            }

            Pickup oldestPickup = FindOldestEnvironmentPickup(world);

            // Example with the default 10 s: a pickup activated at 100.0 qualifies for recycling
            // at 110.5.
            if (oldestPickup != null && currentTime - oldestPickup.ActivationTime > EnvironmentPickupRecycleInterval)
            {
                if (TryRemoveNeglectedPickup(world, oldestPickup))
                    --pickupCount;
            }

            if (pickupCount >= DesiredEnvironmentPickupCount)
            {
                // Reaching the desired count restarts the shortage timer, so a later shortage must
                // again last PickupSpawningInterval before a spawn.
                TimeSinceEnvironmentPickupCountReached = 0f;
            }
        }

        private PickupTemplate CreateTemplateForPickupType(EPickupType type)
        {
            PickupTemplate result = null;

            switch (type)
            {
                case EPickupType.Scissors:
                    // The nested SpriteTemplate initializer sets fields on the template's existing
                    // SpriteTemplate rather than assigning a new one.
                    result = new AmmoPickupTemplate
                    {
                        AmmoCount = 1,
                        AmmoType = EAmmoType.Shuriken,
                        SpriteTemplate = { Texture = "Shuriken", Size = new Vector2(1.5f) },
                    };
                    break;
                    
                case EPickupType.InkBomb:
                    result = new AmmoPickupTemplate
                    {
                        AmmoCount = 1,
                        AmmoType = EAmmoType.FragGrenade,
                        SpriteTemplate = { Texture = "Props/InkBomb_Red", Size = new Vector2(1.5f) },
                    };
                    break;

                case EPickupType.GoalieGlove:
                    result = new PickupTemplate
                    {
                        Item = new AssetReference<InventoryItemTemplate>(new GoaliePowerupTemplate()),
                        SpriteTemplate = { Texture = "Props/GoalieGlove", Size = new Vector2(3.0f) }
                    };
                    break;

                default:
                    // Count and any unlisted value throw; the constructor loop stops before Count.
                    throw new NotImplementedException("Unhandled pickup type: " + type);
            }

            // Settings shared by every template: level AI may not pick these up, and sprites are
            // white in the regular render pass.
            result.bAllowLevelAIToPickUp = false;

            result.SpriteTemplate.Color = Color.White;
            result.SpriteTemplate.RenderPasses = RenderCamera.ERenderPass.Regular;

            return result;
        }

        #region Static Functions
        /// <summary>
        /// Works back from the template: ammo templates map by ammo type, and others by item type
        /// for the glove. Anything else throws, including ammo of another type and a missing item
        /// asset.
        /// </summary>
        public static EPickupType ClassifyPickup(Pickup pickup)
        {
            AmmoPickupTemplate ammoTemplate = pickup.Template as AmmoPickupTemplate;
            if (ammoTemplate != null)
            {
                if (EAmmoType.Shuriken == ammoTemplate.AmmoType)
                    return EPickupType.Scissors;
                else if (EAmmoType.FragGrenade == ammoTemplate.AmmoType)
                    return EPickupType.InkBomb;
            }

            if (pickup.Template.Item != null && pickup.Template.Item.Asset != null)
            {
                InventoryItemTemplate itemTemplate = pickup.Template.Item.Asset;
                Type itemType = itemTemplate.GetItemType();

                if (TypeHelpers.TypeIsA(itemType, typeof(GoaliePowerup)))
                    return EPickupType.GoalieGlove;
            }

            throw new NotImplementedException("Could not classify pickup");
        }
        #endregion Static Functions

        public enum EPickupType
        {
            Scissors,
            InkBomb,
            GoalieGlove,
            Count
        };

        /// <summary>
        /// Pick a suitable spawning point and attempt to create and spawn the given pickup type.
        /// </summary>
        /// <returns>true if a pickup was spawned</returns>
        public bool TrySpawnPickupType(GameWorld world, EPickupType pickupType)
        {
            // Tries each spawn point at most once, in the orderer's sequence. A point far from
            // every fighter is taken at once; otherwise the farthest usable point wins.
            var spawnPoints = world.TheArena.PickupSpawnPoints;

            // Establish allowable radius for spawning
            float estimatedSmallRadius = 2f;
            // The first fighter's PhysicalSize.Y is used as the size unit; with no fighters the
            // unit is 2.
            if (world.CollisionWorld.Fighters.Count > 0)
                estimatedSmallRadius = world.CollisionWorld.Fighters[0].PhysicalSize.Y;

            // Example with a unit of 2: points within 6 units of a fighter are unusable, and
            // points beyond 12 are taken at once.
            float minFighterDist = estimatedSmallRadius * 3f;
            float minFighterDistSq = minFighterDist * minFighterDist;

            float bigMinFighterDist = estimatedSmallRadius * 6f;
            float bigMinFighterDistSq = bigMinFighterDist * bigMinFighterDist;

            // We'll use the spawn point farthest away from any characters.
            float farthestFighterDistSq = 0f;
            int bestIdx = -1;

            for (int ii = 0; ii < spawnPoints.Count; ++ii)
            {
                // TryAlternate is called on the orderer after every visited point that is not
                // chosen outright, before the next index is drawn.
                int idx = SpawnPointOrderer.GetNextIndex(spawnPoints.Count);
                var pickupSpawnPt = spawnPoints[idx];

                // The last used point is skipped unless it is the only spawn point.
                if( pickupSpawnPt == LastUsedSpawnPoint && spawnPoints.Count > 1)
                {
                    SpawnPointOrderer.TryAlternate();
                    continue;
                }

                float fighterDistSq = GetFighterDistanceSq(pickupSpawnPt, world);

                if (!IsUsable(pickupSpawnPt, world, fighterDistSq, minFighterDistSq))
                {
                    SpawnPointOrderer.TryAlternate();
                    continue;
                }

                // Squared distances are compared throughout, so no square roots are taken.
                if (fighterDistSq > bigMinFighterDistSq)
                {
                    // Pickup is far enough away to use it!
                    bestIdx = idx;
                    break;
                }
                else if (fighterDistSq > farthestFighterDistSq)
                {
                    farthestFighterDistSq = fighterDistSq;
                    bestIdx = idx;
                }

                SpawnPointOrderer.TryAlternate();
            }

            // Returns false when every visited point was too close to a fighter, overlapped a
            // pickup, or was the last used one.
            if (-1 == bestIdx)
                return false;

            // The chosen index is reported to the orderer before spawning.
            SpawnPointOrderer.ConsumeTargetIndex(bestIdx);
            var bestSpawnPoint = spawnPoints[bestIdx];
            SpawnPickup(world, bestSpawnPoint, pickupType);

            return true;
        }

        /// <summary>
        /// Records the point and resets both spawn timers, so a spawn through this overload also
        /// delays the next automatic spawn.
        /// </summary>
        public Pickup SpawnPickup(GameWorld world, PickupSpawnPoint psp, EPickupType pickupType)
        {
            LastUsedSpawnPoint = psp;
            TimeSinceEnvironmentPickupCountReached = 0f;
            TimeSinceLastEnvironmentPickupSpawned = 0f;

            Matrix xform = psp.Transform;

            return SpawnPickup(world, pickupType, xform);
        }

        /// <summary>Spawn a pickup and its opening effects.</summary>
        public Pickup SpawnPickup(GameWorld world, EPickupType pickupType, Matrix xform)
        {
            Pickup result = SpawnPickupWithoutEffects(world, pickupType, xform);
            SpawnPickupEffects(world, xform);

            // Every effect-spawned pickup is logged to the replay as a SpawnGlow event.
            world.TheReplaySystem.WritePickupEvent(result, ReplaySystem.EPickupEventType.SpawnGlow);

            return result;
        }

        public void SpawnPickupEffects(GameWorld world, Matrix xform)
        {
            // The pool grows on demand, so extra glows made for overlapping effects join the pool
            // later through UpdateGlows.
            if (GlowPool.Count == 0)
                AllocateGlow();

            OcclusionGlow glow = GlowPool.PopLast();
            glow.Transform = xform;
            glow.SetParameters(16, 2f, new Vector2(8f), Color.White, false);
            glow.Create(world.Scene);
            UsedGlows.Add(glow);

            Sounds.Asset.PlayRandomSound("PickupSpawned", 1f);
        }

        /// <summary>Spawn a pickup without its opening effects.</summary>
        public Pickup SpawnPickupWithoutEffects(GameWorld world, EPickupType pickupType, Matrix xform)
        {
            // Takes a pickup from the world's pickup pool and marks it dynamic, which is what
            // counting, overlap and recycle logic look for.
            Pickup pkup = world.PickupPool.PopLast();
            pkup.Init(ref xform, PickupTemplates[(int)pickupType]);
            pkup.bDynamicEnvironmentPickup = true;
            world.TheArena.AddPickup(pkup, world);

            return pkup;
        }

        private float TimeSinceLastEnvironmentPickupSpawned;
        private float TimeSinceEnvironmentPickupCountReached;
        private float TimeSinceGoaliePickupExisted;

        /// <summary>
        /// We don't want to use the same spawn point repeatedly if possible
        /// </summary>
        private PickupSpawnPoint LastUsedSpawnPoint;

        private AssetReference<SoundLibrary> Sounds;

        /// <summary>
        /// The desired number of environment pickups we'll try to make sure remain in the level.
        /// </summary>
        public int DesiredEnvironmentPickupCount = 1;

        /// <summary>
        /// How long the pickup count must stay below the desired count before another pickup is spawned.
        /// </summary>
        public float PickupSpawningInterval = 5f;

        /// <summary>
        /// The minimum amount of time to elapse between spawning environmental pickups
        /// </summary>
        public float MinEnvironmentPickupSpawnDelay = 3f;

        /// <summary>
        /// We don't want pickups to languish too long in the environment in one place, so we need some
        /// way to move them around proactively.  When they've been there this long, we try to move them elsewhere.
        /// </summary>
        public float EnvironmentPickupRecycleInterval = 10f;

        /// <summary>
        /// Seconds without any glove pickup in the arena before a glove may be spawned.
        /// </summary>
        public float NoGoaliePickupSpawnDelay = 60f;

        /// <summary>
        /// One template per pickup type.
        /// </summary>
        private DynamicArray<PickupTemplate> PickupTemplates;

        #region Spawn Point Helpers
        void InitSpawnPoints()
        {
            // BeginRound later calls Init on this orderer with the arena's spawn point count.
            SpawnPointOrderer = new RandomOrderer(16);
        }

        /// <summary>
        /// Returns the closest distance squared of all the living fighters to the given object.
        /// </summary>
        private float GetFighterDistanceSq(ScriptableObject psp, GameWorld world)
        {
            // Only X and Y are used, so distances are measured in the 2D plane.
            Vector2 spawnLoc = new Vector2(psp.Transform.Translation.X, psp.Transform.Translation.Y);

            // Stays float.MaxValue when no living fighter outside level-AI control exists, which
            // makes every point count as far away.
            float closestDistSq = float.MaxValue;

            var fighters = world.CollisionWorld.Fighters;
            for (int ii = 0; ii < fighters.Count; ++ii)
            {
                var fighter = fighters[ii];
                if (!fighter.IsAlive())
                    continue;

                // Skip fighters controlled by the level AI
                if (fighter.Controller.bLevelAI)
                    continue;

                // Identify how far away this pickup is to this fighter
                float distanceSq = (fighter.GetCenter() - spawnLoc).LengthSquared();

                if (distanceSq < closestDistSq)
                {
                    closestDistSq = distanceSq;
                }
            }

            return closestDistSq;
        }

        private bool IsUsable(PickupSpawnPoint psp, GameWorld world, float fighterDistSq, float minFighterDistSq)
        {
            // disallow it if it's too close to a fighter
            if (fighterDistSq < minFighterDistSq)
            {
                return false;
            }

            // If there's an existing pickup overlapping this spawn point, it's not a good place to spawn another
            if (IsOverlappingExistingPickup(psp, world))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only dynamic pickups block a point. The blocking radius is twice the bounding radius, so
        /// a 0.75 radius blocks points within 1.5 units, measured in 3D.
        /// </summary>
        private bool IsOverlappingExistingPickup(PickupSpawnPoint psp, GameWorld world)
        {
            var pickups = world.TheArena.Pickups;
            for (int ii = 0; ii < pickups.Count; ++ii)
            {
                Pickup pickup = pickups[ii];
                if (!pickup.bDynamicEnvironmentPickup)
                    continue;

                float useRadius = pickup.CollisionMesh.WorldSpaceBoundingSphere.Radius * 2;
                float useRadiusSq = useRadius * useRadius;

                float testDistSq = (pickup.Transform.Translation - psp.Transform.Translation).LengthSquared();
                if (testDistSq < useRadiusSq)
                    return true;
            }
            return false;
        }

        private RandomOrderer SpawnPointOrderer;
        #endregion Spawn Point Helpers

        #region Pickup Population Helpers
        /// <summary>
        /// Pickups that are not fully active are left out of the count.
        /// </summary>
        private int CountEnvironmentPickups(GameWorld world)
        {
            int result = 0;

            var pickups = world.TheArena.Pickups;
            for (int ii = 0; ii < pickups.Count; ++ii)
            {
                Pickup pickup = pickups[ii];
                if (!pickup.IsFullyActive())
                    continue;

                if (pickup.bDynamicEnvironmentPickup)
                    ++result;
            }

            return result;
        }

        private Pickup FindOldestEnvironmentPickup(GameWorld world)
        {
            Pickup result = null; // first oldest
            // Starts at the largest float so any real activation time is smaller; on a tie the
            // first pickup found is kept.
            double resultOldestTime = float.MaxValue;

            var pickups = world.TheArena.Pickups;
            for (int ii = 0; ii < pickups.Count; ++ii)
            {
                Pickup pickup = pickups[ii];
                if (!pickup.IsFullyActive())
                    continue;

                if (pickup.bDynamicEnvironmentPickup == false)
                    continue;

                if (pickup.ActivationTime < resultOldestTime)
                {
                    resultOldestTime = pickup.ActivationTime;
                    result = pickup;
                }
            }

            return result;
        }

        /// <summary>
        /// Removal needs two things. The nearest non-level-AI fighter must be farther than 7
        /// bounding radii (5.25 units for a 0.75 radius), and no living fighter, level AI included,
        /// may have an unblocked line to the pickup.
        /// </summary>
        private   bool TryRemoveNeglectedPickup(GameWorld world, Pickup pkup)
        {
            // Don't deactivate this pickup if it's near anybody
            float currentSpawnQuality = GetFighterDistanceSq(pkup, world);
            float neglectedPickupDistUnit = pkup.CollisionMesh.WorldSpaceBoundingSphere.Radius * 7;
            float neglectedPickupDistSq = neglectedPickupDistUnit * neglectedPickupDistUnit;

            if (currentSpawnQuality < neglectedPickupDistSq)
                return false;

            Vector3 Location = pkup.GetTransform().Translation;
            CollisionQueryFlags flags = CollisionQueryFlags.Arena | CollisionQueryFlags.AllLayers;

            // Don't deactivate if any fighters can see it.
            DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
            for (int i = 0; i < fighters.Count; ++i)
            {
                Fighter fighter = fighters[i];
                if (!fighter.IsAlive())
                    continue;

                Vector3 center = fighter.CollisionMesh.WorldSpaceBoundingSphere.Center;
                var testLine = new LineSegment(center, Location);

                // Only arena geometry on all layers can block the line; Cleanup runs before the
                // visibility result is acted on, so it happens on both paths.
                CollisionResult result = world.CollisionWorld.TraceLine(testLine, flags, 0, null);
                bool bSeesLocation = (null == result.ArenaResult.Block);
                result.Cleanup();

                if (bSeesLocation)
                    return false;
            }

            // The caller lowers its count on success, and later updates may spawn a replacement
            // elsewhere.
            pkup.Deactivate(world);

            Sounds.Asset.PlayRandomSound("PickupRemoved", 1f);

            return true;
        }
        #endregion

        #region Glow Helpers
        private void UpdateGlows(float deltaTime)
        {
            for (int i = 0; i < UsedGlows.Count; ++i)
            {
                OcclusionGlow glow = UsedGlows[i];

                // Glows that have stopped rendering go back to the pool; i is stepped back so the
                // slot is read again after removal.
                if (glow.IsRendering())
                {
                    glow.UpdateGlow(deltaTime);
                }
                else
                {
                    GlowPool.Add(glow);
                    UsedGlows.RemoveNoOrder(i);
                    --i;
                }
            }
        }

        private void InitGlowPool()
        {
            // Guards against building the pool twice.
            Logger.Assert(null == GlowPool, "Trying to create glow pool, but it already exists");

            const int poolSize = 5;

            GlowPool = new DynamicArray<OcclusionGlow>(poolSize);
            for (int i = 0; i < poolSize; ++i)
                AllocateGlow();

            UsedGlows = new DynamicArray<OcclusionGlow>(poolSize);
        }

        private void AllocateGlow()
        {
            // Pooled glows start with placeholder values; SpawnPickupEffects sets the real ones
            // through SetParameters before Create.
            OcclusionGlow glow = new OcclusionGlow(16, 0, new Vector2(), Color.White, false, false);
            GlowPool.Add(glow);
        }

        // glows for spawned pickups
        private DynamicArray<OcclusionGlow> GlowPool;
        /// <summary>
        /// Glows that are currently playing.
        /// </summary>
        private DynamicArray<OcclusionGlow> UsedGlows;
        #endregion
    }
}
