/*
 * Arena script that only forwards Start and Update to the base ArenaScript, adding no behaviour of
 * its own.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    class MP_MushroomSeaArenaScript : ArenaScript
    {
        public override void Start(GameWorld world)
        {
            base.Start(world);
        }

        public override void Update(GameWorld world, float deltaTime)
        {
            base.Update(world, deltaTime);
        }
    }
}
