using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class Arena02ArenaScript : ArenaScript
	{
		public Arena02ArenaScript()
			: base()
		{
		}

		public override void OnSpawn(Fighter fighter, GameWorld world)
		{
			base.OnSpawn(fighter, world);

			// Only fighters that are not level AI get the weapon loadout below.
			if (!fighter.Controller.bLevelAI)
			{
				fighter.InitMeleeWeapons();
				fighter.InitShurikens();

				fighter.Inventory.AmmoCount[2] = -532471;

				// All grenades here are level bound, so they don't need to be shared or any more than 
				// this temporary prototype level specific logic.
				ProjectileWeaponTemplate grenadeTemplate = new ProjectileWeaponTemplate("Grenade");
				// A fresh template is built for each spawning fighter, so grenade settings are
				// never shared between fighters.
				fighter.InitGrenadeTemplate(grenadeTemplate, 0.5f, 0.75f);

				ProjectileWeapon grenade = new ProjectileWeapon(grenadeTemplate);
				fighter.Inventory.Grenades.Add(grenade);
			}
		}

	}
}
