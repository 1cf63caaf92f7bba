using System;
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class DizzifyingArenaScript : Inversion2D.ArenaScript
    {
        public DizzifyingArenaScript()
        {

        }

        /// <summary>
        /// Hides every surface block from all render passes while leaving its collision flags in
        /// place.
        /// </summary>
        public override void Start(GameWorld world)
        {
            base.Start(world);

            for (int i = 0; i < world.TheArena.Blocks.Count; i++)
            {
                Arena.CollisionBlock block = world.TheArena.Blocks[i];

                // Only blocks carrying the surface aspect flag are hidden; others keep rendering
                // as before.
                if ( (block.Flags & Arena.CollisionBlock.EBlockFlags.Collision) != 0 )
                {
                    // Rendering is switched off through the debug drawer's render flags, so it is
                    // the one drawable this script touches.
                    block.DebugDrawer.Collisuals.RenderFlags.SupportedRenderPasses = GameWork.Graphics.RenderCamera.ERenderPass.None;//should really make this be it's own material class, rather than just dig through the debug drawing code to achieve this
                }
            }
        }

        public override void OnSpawn(Fighter fighter, GameWorld world)
        {
            base.OnSpawn(fighter, world);

        }
    }
}
