namespace Inversion2D {
	internal class FallingAtAnAngleArenaScript : ArenaScript {
		public override void OnSpawn( Fighter fighter, GameWorld world ) {
			// Prevent AI bots from ever shooting their Shuriken.
			base.OnSpawn( fighter, world );
			// Only non-AI fighters get their shuriken set up, which keeps level AI bots from ever
			// firing them.
			if ( !fighter.Controller.bLevelAI ) {
				fighter.InitShurikens();
			}
		}
	}
}
