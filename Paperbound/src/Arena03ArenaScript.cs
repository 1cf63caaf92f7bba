namespace Inversion2D {
	/**
	 * Arena 03 
	 */
	class Arena03ArenaScript : ArenaScript {
		/// <summary>
		/// Base spawn setup runs first; only fighters whose controller isn't level AI are then
		/// given melee weapons and shurikens.
		/// </summary>
		public override void OnSpawn(Fighter fighter, GameWorld world ) {
			base.OnSpawn( fighter, world );

			// fighters that aren't driven by the level's AI get melee weapons and shurikens
			if ( !fighter.Controller.bLevelAI ) {
				fighter.InitMeleeWeapons();
				fighter.InitShurikens();
			}
		}
	}
}
