/*
 * Dust particle amounts; None is zero and each higher setting has a larger value.
 */
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public enum EDustParticleQuantity
    {
        None = 0,
        Low = 0x1000,
        Med = 0x4000,
        High = 0x8000,
        Extra = 0x10000,
    }
}
