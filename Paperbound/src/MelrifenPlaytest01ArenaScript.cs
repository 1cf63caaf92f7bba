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
                // The damage change is written to the shared projectile template, so it reaches
                // every user of that template, not just this fighter.
                fighter.Inventory.ShootingWeapons.Count = 0;
                fighter.InitShurikens();
                ((ProjectileWeaponTemplate)fighter.Inventory.ShootingWeapons[0].Template).Projectile.DefaultDamage = 100f;
            }
        }
    }
}
