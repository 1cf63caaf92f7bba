/*
 * An AI fighter controller whose Think override is empty, so it makes no decisions on any frame.
 */
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class AIDummyController : AIFighterController
    {
        public AIDummyController( AIFighterControllerSettings settings ) : base(settings) { }

        public override void Think(GameWorld world, float deltaTime)
        { }
    }
}
