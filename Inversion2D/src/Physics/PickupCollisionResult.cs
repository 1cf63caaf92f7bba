/*
 * Carries a single Pickup reference, TouchedPickup, as a collision result.
 */
using GameWork;
using GameWork.Serialization;
using Inversion2D;

namespace Inversion2D.Physics
{
    public struct PickupCollisionResult
    {
        public Pickup TouchedPickup;
    }
}
