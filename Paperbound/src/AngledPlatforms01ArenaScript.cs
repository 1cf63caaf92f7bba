using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;

namespace Inversion2D {
	/**
	 * Custom messaging and logic for the Angled Platforms 01 arena.
	 */
	class AngledPlatforms01ArenaScript : ArenaScript {
		public override void Start( GameWorld world ) {
			base.Start( world );
			
			// set dust to have a green color, it matches the textures
			Vector4 DustColor = new Vector4( 0.0f, 0.2f, 0.0f, 0.9f );
			// The regular dust colour is kept as is; only the second colour set is replaced with
			// the dark green.
			world.TheArena.SetDustColors( world.TheArena.DustColors.Regular, DustColor );

			// iterate through all collision blocks. Any blocks that don't have actions on them (e.g. just plain ground and walls that
			// don't do anything except act as barriers) hide the regular raw texture rendering, so we only see the fill 
			// texture that looks fancier.
			for ( int i = 0; i < world.TheArena.Blocks.Count; ++i ) {
				Arena.CollisionBlock block = world.TheArena.Blocks[i];
				// A null action list and an empty one are treated alike; blocks with actions keep
				// their raw rendering, so they stay visible.
				if ( block.Actions == null || block.Actions.Length == 0 ) {
					block.DebugDrawer.Collisuals.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.None;
				}
			}
		}


		public override void OnSpawn( Fighter fighter, GameWorld world ) {
			base.OnSpawn( fighter, world );

			// blank out the render color of our fighters because they look better as solid black and can be easier to see against the
			// busy background if you wear all black because it stand out more.
			fighter.Color = Color.Black;
		}

		/// <summary>
		/// Colour is re-applied every frame because the black set in OnSpawn alone would not
		/// survive pickup recolouring.
		/// </summary>
		public override void Update( GameWorld world, float deltaTime ) {
			base.Update( world, deltaTime );
			
			// constantly blank out fighters as pickups may have re-colored them.
			for ( int i = 0; i < world.CollisionWorld.Fighters.Count; ++i ) {
				world.CollisionWorld.Fighters[i].Color = Color.Black;
			}
		}
	}
}
