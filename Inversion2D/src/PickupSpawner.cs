/*
 * An entity that places pickups from the world's pool at its transform, allowed only in
 * OldCampaign mode. EntityBegin either spawns at once or draws a first delay. EntityUpdate counts
 * that delay down, and each spawn draws a new random delay between the minimum and maximum
 * interval. Spawning stops at MaxSpawnedPickups, where zero or less means no limit.
 * LoadDependencies streams the pickup sprite's texture.
 */
using System;
using GameWork;
using Inversion2D.GameLaunching;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Serialization;
using GameWork.Streaming;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class PickupSpawner : IEntity, IDiskSerializable
    {
        [Editable]
        [DiskSerializable]
        public AssetReference<PickupSpawnerSettings> Settings;

        [DiskSerializable]
        [Transactable]
        public Matrix Transform;

        [DiskSerializable]
        [Transactable]
        public System.Guid Guid;

        /// <summary>
        /// Counts pickups spawned so far, checked against MaxSpawnedPickups.
        /// </summary>
        protected int NumSpawned;
        /// <summary>
        /// Seconds left until the next spawn; a value of zero or less spawns on the next update.
        /// </summary>
        protected float NextSpawnDelay;

        public PickupSpawner()
        {
            // Each new spawner gets its own GUID and default settings.
            Guid = TypeHelpers.CreateGuid();
            Settings = new AssetReference<PickupSpawnerSettings>( new PickupSpawnerSettings() );
            Settings.Asset.InitDefaults();
        }

        public Guid GetGuid()
        {
            return Guid;
        }

        public BoundingBox GetBoundingBox()
        {
            // The box is centered on the transform's translation and sized to the pickup sprite,
            // with no depth.
            Vector3 halfSize = new Vector3( Settings.Asset.PickupTemplate.Asset.SpriteTemplate.Size, 0.0f ) * 0.5f;
            return new BoundingBox(Transform.Translation - halfSize, Transform.Translation + halfSize);
        }

        public bool IsAllowed(GameWorld world)
        {
            return ( world.TheGameType.GameMode == EGameType.OldCampaign );
        }

        public void EntityBegin(GameWorld world)
        {
            if( Settings.Asset.bSpawnImmediately )
            {
                SpawnPickup( world );
            }
            else
            {
                ComputeNextSpawnDelay();
            }
        }

        public void EntityUpdate(GameWorld world, float deltaTime)
        {
            // With a maximum of 3, updates return early after the third spawn.
            if( Settings.Asset.MaxSpawnedPickups > 0 && NumSpawned >= Settings.Asset.MaxSpawnedPickups )
            {
                return;
            }
            
            // With no immediate spawn, the first delay is computed at begin, so the first
            // spawn waits for it.
            if( NextSpawnDelay <= 0.0f )
            {
                // Any negative remainder is discarded, because SpawnPickup overwrites the delay
                // with a fresh value.
                SpawnPickup( world );
            }
            else
            {
                NextSpawnDelay -= deltaTime;
            }
        }

        public void EntityEnd(GameWorld world)
        {
            // Nothing to do
        }

        void ComputeNextSpawnDelay()
        {
            // The deterministic generator picks a point between min and max. For example, min 2,
            // max 6 and a draw of 0.25 give 3 seconds.
            NextSpawnDelay = MiscMath.Lerp( Settings.Asset.SpawnIntervalMin, Settings.Asset.SpawnIntervalMax, (float)MiscMath.DeterministicRandomNumberGenerator.NextDouble() );
        }

        void SpawnPickup( GameWorld world )
        {
            // This takes the pool's last pickup, so the pool must not be empty.
            Pickup pickup = world.PickupPool.PopLast();
	        pickup.Init( ref Transform, Settings.Asset.PickupTemplate.Asset);
	        world.TheArena.AddPickup( pickup, world ); 
            ++NumSpawned;
            ComputeNextSpawnDelay();
        }

        public void Destroy(GameWorld world)
        {
        }

        #region IDiskSerializable Members

        public void PreSave()
        {
        }

        public void PostSave()
        {
        }

        public void LoadDependencies()
        {
            // Each link in the chain is checked, and the texture path must be non-empty before it
            // is streamed.
            if (null != Settings.Asset.PickupTemplate &&
                null != Settings.Asset.PickupTemplate.Asset &&
                null != Settings.Asset.PickupTemplate.Asset.SpriteTemplate.Texture &&
                Settings.Asset.PickupTemplate.Asset.SpriteTemplate.Texture.Length > 0)
            {
                ContentStreamer.LoadContent(Settings.Asset.PickupTemplate.Asset.SpriteTemplate.Texture, EContentType.Texture, 0);
            }
        }

        public void PostLoad()
        {
        }

        public void Serialize(DiskSerializer serializer)
        {
        }

        #endregion
    }
}
