/*
 * Arena script that adds nothing to spawning; OnSpawn passes each fighter straight to the base
 * ArenaScript.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    class Arena04ArenaScript : ArenaScript
	{
        public Arena04ArenaScript()
            : base()
        {
        }

		public override void OnSpawn(Fighter fighter, GameWorld world)
		{
			base.OnSpawn(fighter, world);
		}
	}
}
