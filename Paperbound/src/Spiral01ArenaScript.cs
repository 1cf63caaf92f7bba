/*
 * Arena script with an empty constructor and an OnSpawn that only runs base spawn logic.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	public class Spiral01ArenaScript : ArenaScript
	{
		public Spiral01ArenaScript()
			: base()
		{
		}

		public override void OnSpawn(Fighter fighter, GameWorld world)
		{
			base.OnSpawn(fighter, world);
		}

	}
}
