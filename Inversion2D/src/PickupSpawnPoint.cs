/*
 * A scriptable object with no behavior of its own; both Destroy overloads only forward to the base
 * class.
 */
using GameWork;

namespace Inversion2D
{
    public class PickupSpawnPoint : ScriptableObject
    {
        public PickupSpawnPoint(): base(-1)
        {
        }

        public override void Destroy()
        {
            base.Destroy();
        }

        public override void Destroy(GameWorld world)
        {
            base.Destroy(world);
        }
    }
}
