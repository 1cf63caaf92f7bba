namespace Inversion2D
{
    /// <summary>
    /// Arena script for a playtest: human fighters spawn with only shurikens, which deal heavy damage.
    /// </summary>
    class MelrifenPlaytest01ArenaScript : ArenaScript
    {
        public override void OnSpawn(Fighter fighter, GameWorld world)
        {
            base.OnSpawn(fighter, world);

            // Only non-AI fighters lose their other shooting weapons and get shurikens.
            if (!fighter.Controller.bLevelAI)
            {
                // InitShurikens builds a new projectile template for this fighter, so the damage
                // change reaches this fighter's shurikens alone.
                fighter.Inventory.ShootingWeapons.Count = 0;
                fighter.InitShurikens();
                ((ProjectileWeaponTemplate)fighter.Inventory.ShootingWeapons[0].Template).Projectile.DefaultDamage = 100f;
            }
        }
    }
}
