/*
 * Kinds of melee attack motion: a slash or a stab.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public enum EMeleeAction
    {
        Slash,
        Stab,
    }
}
