/*
 * Bit flags for the start and end points of two lines; each point has its own bit, so All equals
 * 15.
 */
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace GameWork.Collision
{
    public enum LineEndPointCollisionFlags
    {
        Line1_Start = 1,
        Line1_End = 2,
        Line2_Start = 4,
        Line2_End = 8,

        Line1_Both = Line1_Start|Line1_End,
        Line2_Both = Line2_Start|Line2_End,
        All = Line1_Both|Line2_Both,
    }

}
