/*
 * After base spawn handling, initializes shurikens for fighters whose controller's bLevelAI flag
 * is false.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class CombatitudeArenaScript : ArenaScript
	{
		public override void OnSpawn(Fighter fighter, GameWorld world)
		{
			base.OnSpawn(fighter, world);

			if (!fighter.Controller.bLevelAI)
			{
				fighter.InitShurikens();
			}
		}
	}
}
