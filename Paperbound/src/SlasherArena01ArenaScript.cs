/*
 * Arena script that, on each spawn of a fighter whose controller is not level AI, gives it
 * shurikens and a grenade weapon built from the "Grenade" template.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class SlasherArena01ArenaScript : Inversion2D.ArenaScript
    {
        public SlasherArena01ArenaScript()
        {

        }

        public override void OnSpawn(Fighter fighter, GameWorld world)
        {
            base.OnSpawn(fighter, world);
            // Fighters driven by level AI keep whatever loadout the base spawn gave them.
            if (!fighter.Controller.bLevelAI)
            {
                fighter.InitShurikens();
                fighter.Inventory.AmmoCount[(int)EAmmoType.FragGrenade] = -532471;

                ProjectileWeaponTemplate GrenadeTemplate = new ProjectileWeaponTemplate("Grenade");
                fighter.Inventory.Grenades.Add(new ProjectileWeapon(GrenadeTemplate));
                fighter.InitGrenadeTemplate(GrenadeTemplate, 0.5f, 0.75f);
            }
        }
    }
}
