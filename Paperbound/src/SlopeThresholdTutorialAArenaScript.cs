/*
 * Arena script whose OnSpawn only calls the base ArenaScript spawn logic.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class SlopeThresholdTutorialAArenaScript : ArenaScript
	{
		public override void OnSpawn(Fighter fighter, GameWorld world)
		{
			base.OnSpawn(fighter, world);
		}

	}
}
