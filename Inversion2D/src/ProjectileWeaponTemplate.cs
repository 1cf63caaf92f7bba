using GameWork;
using GameWork.Audio;
using GameWork.Graphics;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	/// <summary>
	/// Shared description of a firing weapon; projectile weapons extend it.
	/// </summary>
	public class ShootingWeaponTemplate
	{
		/*
		 * Attributes
		 * 
		 */
		public string Name;																// The (unique) name of this shooting weapon

		public EAmmoType AmmoType;														// The type of ammunition used for this weapon

		public float TimeBetweenShots;													// The time between shots in seconds

		public bool bContinuousShooting;												// Automatic fire

		/// <summary>
		/// Flags that the weapon uses a charged shot.
		/// </summary>
		public bool bChargeShot;

		/// <summary>
		/// Flags that a reloaded indicator is shown for this weapon.
		/// </summary>
		public bool bShowReloadedIndicator;

		public SimpleSpriteAnimationTemplate GunVisual;									// The gun visual that will be used when this weapon is held during a strafing animation
		public SimpleSpriteAnimationTemplate MuzzleFlash;								// A muzzle flash visual to be displayed on this guy
		public Vector2 muzzleOffset;													// An offset (relative to the projectile start position) that indicates where the muzzle flash will be displayed
		
		public AssetReference<SoundLibrary> Sounds;										// Any sounds that this shooting weapon wants to play

		/*
		 * Constructor
		 * 
		 */
		public ShootingWeaponTemplate(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// Adds the projectile's own description to the shooting data. The projectile's starting speed
	/// is ProjectileSpeed plus MomentumFactor times the attacker's momentum.
	/// </summary>
	public class ProjectileWeaponTemplate : ShootingWeaponTemplate
	{
		/*
		 * Attributes
		 * 
		 */
		public float MomentumFactor;													// The factor that says how much of the atttacker's momentum gets added to the projectile's momentum

		public float ProjectileSpeed;													// The speed at which projectiles fly after being shot from this weapon

		public ProjectileTemplate Projectile;											// The description of projectiles that are shot by this weapon
		/*
		 * Constructor
		 * 
		 */
		public ProjectileWeaponTemplate(string name)
			: base(name)
		{}
	}
}
