/*
 * Builds on the Arena02 script: after the base start-up, every collision block flagged as a
 * trigger zone stops being drawn, because its debug drawer's supported render passes become None.
 * Spawning is left to the base class.
 */
using System;
using GameWork;
using GameWork.Collision;
using GameWork.Input;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    // tutorial arena 3
    public class Arena02BArenaScript : Arena02ArenaScript
    {
        public Arena02BArenaScript()
        {
        }

        // the most important thing this does is disable the grid mesh block
        public override void Start(GameWorld world)
        {
            base.Start(world);

            for (int i = 0; i < world.TheArena.Blocks.Count; i++)
            {
                Arena.CollisionBlock Block = world.TheArena.Blocks[i];
                // The mask tests only the TriggerZone bit, so blocks that carry other flags as
                // well still match.
                if ((Block.Flags & Arena.CollisionBlock.EBlockFlags.TriggerZone) != 0)
                {
                    // stop rendering the grid
                    Block.DebugDrawer.Collisuals.RenderFlags.SupportedRenderPasses = GameWork.Graphics.RenderCamera.ERenderPass.None;
                }
            }
        }

        public override void OnSpawn(Fighter fighter, GameWorld world)
        {
            base.OnSpawn(fighter, world);
        }
    }
}
