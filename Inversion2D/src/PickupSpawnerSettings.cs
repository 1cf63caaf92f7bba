/*
 * Editable, disk-saved settings asset for a pickup spawner: spawn cap, immediate first spawn, the
 * interval range and the pickup template to spawn.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class PickupSpawnerSettings : GameAsset
    {
        /// <summary>
        /// Zero or below means no cap, because the spawner checks the count only when this is above
        /// zero. InitDefaults leaves it at 0.
        /// </summary>
        [Editable]
        [DiskSerializable]
        public int MaxSpawnedPickups;

        [Editable]
        [DiskSerializable]
        public bool bSpawnImmediately;

        [DiskSerializable]
        [Editable]
        public float SpawnIntervalMin;

        [Editable]
        [DiskSerializable]
        public float SpawnIntervalMax;

        [Transactable]
        [DiskSerializable]
        public AssetReference<PickupTemplate> PickupTemplate;

        public void InitDefaults()
        {
            bSpawnImmediately = true;
            // Default respawn between 50 and 70 seconds.
            SpawnIntervalMin = 50.0f;
            SpawnIntervalMax = 70.0f;
        }

        public override void ClearReferences()
        {
            // A null reference is skipped, otherwise only its asset is cleared and the reference
            // object is kept.
            if( null != PickupTemplate )
            {
                PickupTemplate.Asset = null;
            }
        }
    }
}
