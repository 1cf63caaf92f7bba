/*
 * Arena script whose fighter spawn handling only defers to the base ArenaScript, adding no
 * arena-specific setup.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    class AngledPlatforms02ArenaScript : ArenaScript
    {
        public AngledPlatforms02ArenaScript()
            : base()
        {
        }

		public override void OnSpawn(Fighter fighter, GameWorld world)
		{
			base.OnSpawn(fighter, world);
		}

    }
}
