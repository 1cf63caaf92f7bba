/*
 * Defines a scriptable navigation marker and the pickup templates that decide what happens when
 * something touches a pickup. The default touch gives the pickup to an allowed fighter, plays a
 * click and deactivates it in the arena. The melee variant instead equips the weapon stored on the
 * pickup, and only for a fighter holding no melee weapon.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Audio;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.UI;

namespace Inversion2D
{
	public class NavPoint : ScriptableObject
	{
		public NavPoint() : base( -1 ) { }
		/// <summary>
		/// The transform is applied after base construction with -1.
		/// </summary>
		public NavPoint( Matrix xform ) : base( -1 ) { SetTransform( xform ); }

		public override void Destroy()
		{
			base.Destroy();
		}		

		public override void Destroy( GameWorld world )
		{
			base.Destroy( world );
		}
	}


	public class PickupTemplate : GameAsset
	{
		public delegate void ActivationDelegate( Pickup pickup, GameWorld world );

		public const string			PickupAcquiredSound = "shotgun_single_click";
		public const float			PickupAcquiredVolume = 0.5f;

		[DiskSerializable]
		public SimpleSpriteAnimationTemplate SpriteTemplate;
		[DiskSerializable]
		public AssetReference<InventoryItemTemplate> Item;

		public bool							bAllowLevelAIToPickUp = false;
		public CollisionMesh				CollisionMesh;
		public ActivationDelegate			OnActivated;
		public ActivationDelegate			OnDeactivated;

		public override void ClearReferences()
		{
			// Only the loaded asset is dropped; the reference object itself is kept.
			if( Item != null ) Item.Asset = null;
		}

		// Internal entry point for handling touch events
		public virtual void OnTouch( Pickup owner, ScriptableObject other, GameWorld world )
		{
			// Subclasses override this to replace the default behaviour; the melee template below
			// does not call it.
			DefaultTouch( owner, other, world );
		}

		// Common default pickup touch behavior
		public static void DefaultTouch( Pickup owner, ScriptableObject other, GameWorld world )
		{
			// Only fighters can pickup inventory items
			Fighter fighter = other as Fighter;
			if( null != fighter && IsAllowedToPickup( owner, fighter ) )
			{
				AudioSystem.PlaySound( PickupAcquiredSound, PickupAcquiredVolume );
				// The fighter receives the item before the pickup is deactivated, so the pickup
				// still exists when it is added to the inventory.
				fighter.AddToInventory( owner, world );
				world.TheArena.DeactivatePickup( owner, world );
			}
		}

		protected static bool IsAllowedToPickup( Pickup owner, Fighter fighter )
		{
			// Level-AI fighters are refused unless the pickup itself allows them.
			return !fighter.Controller.bLevelAI || owner.bAllowLevelAIToPickUp;
		}
	}


	public class MeleeWeaponPickupTemplate : PickupTemplate
	{
		// Internal entry point for handling touch events
		public override void OnTouch( Pickup owner, ScriptableObject other, GameWorld world )
		{
			// Only fighters can pickup inventory items
			Fighter fighter = other as Fighter;
			if( null != fighter && IsAllowedToPickup( owner, fighter ) && 0 == fighter.Inventory.MeleeWeapons.Count )
			{
				// Attempt to add melee weapon to inventory if we don't already have one.
				MeleeWeapon weapon = (MeleeWeapon)owner.AdditionalData;
				Logger.Assert( null != weapon, "Melee weapon pickup has no associated weapon" );
				AddWeaponToFighterInventory( fighter, weapon );
				world.TheArena.DeactivatePickup( owner, world );
			}
		}
		public static void AddWeaponToFighterInventory( Fighter fighter, MeleeWeapon weapon )
		{
			weapon.SetOwner( fighter );
			fighter.Inventory.MeleeWeapons.Add( weapon );
			// Index 0 is the weapon just added, because OnTouch only calls this when the list was
			// empty.
			fighter.Inventory.SetEquippedMeleeWeaponIndex( fighter, 0 );
		}
	}
}
