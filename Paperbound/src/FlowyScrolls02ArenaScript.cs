/*
 * Arena script whose update only defers to the base ArenaScript behaviour.
 */
namespace Inversion2D {
	public class FlowyScrolls02ArenaScript : ArenaScript {

		public FlowyScrolls02ArenaScript() { }

		public override void Update( GameWorld world, float deltaTime ) {
			base.Update( world, deltaTime );
		}
	}
}
