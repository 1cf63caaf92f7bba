/*
 * What a projectile does on collision: nothing, die, explode, bounce, reflect the attack, or
 * stick.
 */
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public enum EProjectileCollisionResponse
    {
        None,
        Die,
        Explode,
        Bounce,
        ReflectAttack,
        Stick,
    }
}
