/*
 * Holds a fighter's shooting and melee weapons, grenades, generic pickups, powerups and per-type
 * ammo counts. Melee equipping and removal go through SetEquippedMeleeWeaponIndex, which keeps
 * only the equipped melee weapon registered as a physics object in the arena. Destroy must be
 * called once, and only once, before finalization; both cases are asserted. DrawAmmoIndicators
 * adds HUD icons above the fighter for ammo and the goalie powerup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameWork;
using GameWork.Types;
using Inversion2D.GameLaunching;
using GameWork.Collision;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class Inventory
    {
        /// <summary>
        /// This is a sentinel count. HasGrenades treats it as available; it is negative, so the
        /// "&gt; 0" icon checks in DrawAmmoIndicators do not draw for it.
        /// </summary>
        public const int InfiniteAmmo = -532471;

        /// <summary>
        /// A value of -1 means no melee weapon is equipped.
        /// </summary>
        public int EquippedMeleeWeaponIndex { get; private set; }
        /// <summary>
        /// Updated as a side effect of reading EquippedMeleeWeapon, so it keeps the last weapon
        /// returned even after that weapon is unequipped.
        /// </summary>
        MeleeWeapon LastUsedMeleeWeapon;
        public int EquippedShootingWeaponIndex;
        public int EquippedGrenadeIndex;

        /// <summary>
        /// The index is not bounds-checked and must be valid whenever the list is non-empty.
        /// </summary>
        public ShootingWeapon EquippedShootingWeapon { get { return ShootingWeapons.Count != 0 ? ShootingWeapons[ EquippedShootingWeaponIndex ] : null; } }

        public MeleeWeapon EquippedMeleeWeapon { get
        {
            if (MeleeWeapons.Count == 0 || -1 == EquippedMeleeWeaponIndex) { return null; }
            MeleeWeapon weap = MeleeWeapons[EquippedMeleeWeaponIndex];
            LastUsedMeleeWeapon = weap;
            return weap;
        } }

        public DynamicArray<ShootingWeapon> ShootingWeapons = new DynamicArray<ShootingWeapon>();
        public DynamicArray<MeleeWeapon> MeleeWeapons = new DynamicArray<MeleeWeapon>();
        public DynamicArray<ProjectileWeapon> Grenades = new DynamicArray<ProjectileWeapon>();
        public DynamicArray<Pickup> GenericPickups = new DynamicArray<Pickup>();
        public DynamicArray<Powerup> Powerups = new DynamicArray<Powerup>();

        /// <summary>
        /// Indexed by casting an EAmmoType to int.
        /// </summary>
        public int[] AmmoCount = new int[ (int)EAmmoType.Count ];

        bool bDestroyed;

        public Inventory()
        {
            EquippedMeleeWeaponIndex = -1;
        }

        ~Inventory()
        {
            Logger.Assert(bDestroyed, "Inventory was not destroyed before finalization" );
        }

	    public void   Destroy(GameWorld world)
        {
            Logger.Assert(false == bDestroyed, "Inventory.Destroy() doubly called");
		    // Only melee weapons are destroyed; the other lists are left as they are.
		    DestroyMeleeWeapons(world);
            bDestroyed = true;
        }

        void DestroyMeleeWeapons(GameWorld world)
        {
            foreach (MeleeWeapon weap in MeleeWeapons)
            {
                weap.Destroy(world);
            }
        }

        public void Empty(GameWorld world)
        {
            DestroyMeleeWeapons(world);
            MeleeWeapons.Count = 0;
            // The count must be zeroed first. SetEquippedMeleeWeaponIndex then returns at its
            // empty check before it touches the null owner.
            SetEquippedMeleeWeaponIndex( null, -1 );

            ShootingWeapons.Count = 0;
            EquippedShootingWeaponIndex = -1;
        }

        public void SetEquippedMeleeWeaponIndex(Fighter owner, int index)
        {
            // With no melee weapons, the index is forced to -1 and the arena is not touched.
            if (0 == MeleeWeapons.Count) { EquippedMeleeWeaponIndex = -1; return; }
            if (index == EquippedMeleeWeaponIndex) { return; }
            Arena arena = owner.World.TheArena;
            // The current weapon's physics object leaves the arena before the index changes, and
            // the new one is added after.
            if (null != EquippedMeleeWeapon)
            {
                arena.RemovePhysObject(EquippedMeleeWeapon);
            }
            EquippedMeleeWeaponIndex = index;
            if (-1 != index)
            {
                arena.AddPhysObject(EquippedMeleeWeapon);
            }
        }

        public MeleeWeapon GetLastUsedMeleeWeapon() { return LastUsedMeleeWeapon; }

        public void EquipMeleeWeapon(Fighter owner, MeleeWeapon weap)
        {
            // A negative result means the weapon is not in the list yet, so it is appended and
            // takes the last index.
            int weapIndex = ArrayHelpers.FindUniqueReference(MeleeWeapons, weap);
            if( weapIndex < 0 )
            {
                weapIndex = MeleeWeapons.Count;
                MeleeWeapons.Add( weap );
            }
            // The owner is set before equipping, and equipping also registers the weapon in the
            // owner's arena.
            weap.SetOwner( owner );
            // Equips the index just found or added.
            SetEquippedMeleeWeaponIndex( owner, weapIndex );
        }

        public ShootingWeapon GetShootingWeapon(string name)
        {
            for (int i = 0; i < ShootingWeapons.Count; ++i)
            {
                if (ShootingWeapons[i].Template.Name.Equals(name))
                {
                    return ShootingWeapons[i];
                }
            }
            return null;
        }

        public void CycleToNextShootingWeapon()
        {
            if( 0 == ShootingWeapons.Count )
            {
                return;
            }

            // The index wraps forward; with 3 weapons, index 2 moves to 0.
            EquippedShootingWeaponIndex = ( EquippedShootingWeaponIndex + 1 ) % ShootingWeapons.Count;
        }

        public void CycleToPreviousShootingWeapon()
        {
            if( 0 == ShootingWeapons.Count )
            {
                return;
            }

            // Adding Count keeps the value non-negative; with 3 weapons, index 0 moves to (0 - 1 +
            // 3) % 3 = 2.
            EquippedShootingWeaponIndex = (EquippedShootingWeaponIndex - 1 + ShootingWeapons.Count ) % ShootingWeapons.Count;
        }

        public void RemoveCurrentMeleeWeapon(Fighter owner)
        {
            int removedWeaponIndex = EquippedMeleeWeaponIndex;
            // Unequipping first takes the weapon's physics object out of the arena before the
            // weapon leaves the list.
            SetEquippedMeleeWeaponIndex(owner, -1);

            MeleeWeapons.Remove(removedWeaponIndex);

            // After a removal, the first remaining weapon becomes equipped.
            if( MeleeWeapons.Count > 0 )
            {
                SetEquippedMeleeWeaponIndex(owner, 0);
            }
        }

        public bool HasGrenades()
        {
            if( null == Grenades || 0 == Grenades.Count ) { return false; }

            // Only the equipped grenade's ammo type is checked.
            int ammo = AmmoCount[ (int)Grenades[ EquippedGrenadeIndex ].Template.AmmoType ];
            return ammo > 0 || InfiniteAmmo == ammo;
        }

        /// <summary>
        /// Matches by reference and removes only the first match.
        /// </summary>
        public bool RemovePowerup( Powerup powerup, GameWorld world )
        {
            for( int p=0; p<Powerups.Count; ++p )
            {
                if( powerup == Powerups[ p ] )
                {
                    RemovePowerup( p, world );
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first powerup that casts to T, or null.
        /// </summary>
        public T GetPowerup<T>() where T : Powerup
        {
            for (int p = 0; p < Powerups.Count; ++p)
            {
                T poo = Powerups[p] as T;
                if (null != poo) { return poo; }
            }

            return null;
        }

        public bool RemovePowerup( Type powerupType, GameWorld world )
        {
            for( int p=0; p<Powerups.Count; ++p )
            {
                if( TypeHelpers.IsA( Powerups[ p ], powerupType ) )
                {
                    RemovePowerup( p, world );
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An active powerup is deactivated before it is removed.
        /// </summary>
        public void RemovePowerup( int p, GameWorld world )
        {
            if( Powerups[ p ].bActive )
            {
                Powerups[ p ].Deactivate( world );
            }
            Powerups.Remove( p );
        }

        public void AddPowerup( Powerup powerup, GameWorld world )
        {
            Powerups.Add( powerup );
            // The powerup is already in the list when OnAdded runs.
            powerup.OnAdded( world );
        }

        public void DrawAmmoIndicators(GameWorld world, Fighter fighter)
        {
            // Nothing is drawn when the HUD is off or there is no game mode.
            if( false == EngineGlobalSettings.GraphicsSettings.bShowHUD || EGameType.None == world.TheGameType.GameMode )
            {
                return;
            }

            // Icon size follows fighter width. For example, a width of 2 gives a scale of 1.2,
            // with icons 0.6 to either side and 1.2 above the fighter's height.
            float scale = 0.6f * fighter.PhysicalSize.X;

            float xOffset = 0.5f * scale;
            float yOffset = scale;

            Vector2 baseRight = new Vector2( fighter.VisualTransform.Right.X, fighter.VisualTransform.Right.Y );

            if( AmmoCount[ (int)EAmmoType.Shuriken ] > 0 )
            {
                // Offsets are in the fighter's local space and are moved by VisualTransform, so
                // the icons follow its rotation.
                Vector2 loc = Vector2.Transform( new Vector2( -xOffset, fighter.PhysicalSize.Y + yOffset ), fighter.VisualTransform );
                DrawAmmoIcon( fighter, "Shuriken", loc, baseRight, scale, Color.White );
            }
            if( AmmoCount[ (int)EAmmoType.FragGrenade ] > 0 )
            {
                Vector2 loc = Vector2.Transform( new Vector2( xOffset, fighter.PhysicalSize.Y + yOffset ), fighter.VisualTransform );
                // The grenade icon turns red while the fighter is charging a weapon.
                DrawAmmoIcon( fighter, "Props/InkBomb_Red", loc, baseRight, scale, fighter.IsChargingWeapon() ? Color.Red : Color.White );
            }

            if( null != GetPowerup<GoaliePowerup>() )
            {
                // The glove sits at three quarters of the fighter's height, at 1.5 times that
                // height in size.
                Vector2 loc = Vector2.Transform( new Vector2( 0.0f, fighter.PhysicalSize.Y * 0.75f ), fighter.VisualTransform );
                DrawAmmoIcon( fighter, "Props/GoalieGlove", loc, baseRight, fighter.PhysicalSize.Y * 1.5f, fighter.IsChargingWeapon() ? Color.Red : Color.White );
            }
        }

        void DrawAmmoIcon( Fighter fighter, string texture, Vector2 location, Vector2 right, float size, Color color )
        {
            uint passes = 0;
            uint textureId = fighter.Scene.SpriteBatcher.RegisterTexture( texture );
            // Icons are drawn one render layer below the fighter's.
            fighter.Scene.SpriteBatcher.DrawSprite( passes, textureId, fighter.GetRenderLayer() - 1, location, new Vector2( size ), right, color );
        }

        public void SetInfiniteAmmo()
        {
            // Every ammo type from Shuriken up to Count is set to the infinite sentinel.
            for( EAmmoType type = EAmmoType.Shuriken; type < EAmmoType.Count; ++type )
            {
                AmmoCount[ (int)type ] = InfiniteAmmo;
            }
        }
    }
}
