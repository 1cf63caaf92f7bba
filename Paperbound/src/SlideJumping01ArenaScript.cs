/*
 * Arena script whose constructor and OnSpawn only defer to ArenaScript and add no behavior of
 * their own.
 */
using Inversion2D;

namespace Inversion2D
{
	class SlideJumping01ArenaScript : ArenaScript
	{
		public SlideJumping01ArenaScript()
			: base()
		{
		}

		public override void OnSpawn( Fighter fighter, GameWorld world )
		{
			base.OnSpawn( fighter, world );
		}
	} // end class SlideJumping01ArenaScript
} // end namespace Inversion2D
