using GameWork;
using GameWork.Input;
namespace Inversion2D
{
    class CannonJumping01ArenaScript : ArenaScript
    {
        public override void OnSpawn(Fighter fighter, GameWorld world)
        {
            base.OnSpawn(fighter, world);

            // just get rid of the rest of the fighter's shurikens.
            // it sure would have been nice if CinderCollections had the 'Clear' method.
            if (!fighter.Controller.bLevelAI)
            {
                // Empties the weapon list by setting Count, so InitShurikens refills it from
                // scratch.
                fighter.Inventory.ShootingWeapons.Count = 0;
                
                // hack so the level can end
                fighter.InitShurikens();
                (((ProjectileWeaponTemplate)fighter.Inventory.ShootingWeapons[0].Template).Projectile).DefaultDamage = 100.0f;
            }
        }
    }
}
