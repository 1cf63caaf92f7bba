/*
 * Gives ammo to a fighter that touches the pickup, then plays the pickup sound and deactivates the
 * pickup.
 */
using GameWork;
using GameWork.Serialization;
using GameWork.Audio;
using Microsoft.Xna.Framework;
using GameWork.Graphics;
using GameWork.Collision;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public class AmmoPickupTemplate : PickupTemplate
    {
        public EAmmoType AmmoType;
        public int AmmoCount = 1;

        public override void OnTouch(Pickup owner, ScriptableObject other, GameWorld world)
        {
            Fighter otherFighter = other as Fighter;
            if (null == otherFighter)
                return;
            if (!IsAllowedToPickup(owner, otherFighter))
                return;

            // Runs in live play and in replays older than version 6; playback of later replays
            // skips the whole pickup here.
            if (!world.TheReplaySystem.IsPlayingBack() || world.TheReplaySystem.ReplayVersion < 6)
            {
                // A slot holding -532471 is left unchanged, but the sound and deactivation below
                // still happen.
                if (-532471 != otherFighter.Inventory.AmmoCount[(int)AmmoType])
                {
                    otherFighter.Inventory.AmmoCount[(int)AmmoType] += AmmoCount;

                    // Only shuriken ammo is capped: 4 held + 1 with MaxScissorsCount 3 clamps to
                    // 3, and a negative cap skips the clamp.
                    int maxAmmoCount = (int)AmmoType == (int)EAmmoType.Shuriken ? (int)GameGlobalSettings.GameOptions.MaxScissorsCount : int.MaxValue;
                    if (0 <= maxAmmoCount)
                        otherFighter.Inventory.AmmoCount[(int)AmmoType] = MiscMath.Clamp(otherFighter.Inventory.AmmoCount[(int)AmmoType], 0, maxAmmoCount);
                }
                AudioSystem.PlaySound(PickupAcquiredSound, 0.5f, false);
                world.TheArena.DeactivatePickup(owner, world);
            }
        }
    }
}
