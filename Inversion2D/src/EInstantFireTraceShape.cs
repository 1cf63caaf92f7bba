/*
 * Shapes for an instant-fire trace; Line is the only one defined.
 */
using GameWork;
using GameWork.Graphics;
using static GameWork.Physics;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public enum EInstantFireTraceShape
    {
        Line
    }
}
