/*
 * Bit-flag spawn point filters by object type and by team. All is -1, which sets every bit, so it
 * matches any flag.
 */
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    [BitField]
    public enum ESpawnPointSupportedType
    {
        PlayerFighter   = 1 << 0,
        AIFighter       = 1 << 1,
        Flag            = 1 << 2,	// Capture the Flag game type
        EscaperGroup0   = 1 << 3,	// Escape flag - escaper flags
        All             = -1,
    }

    [BitField]
    public enum ESpawnPointTeam
    {
        BlueTeam    = 1 << 0,
        RedTeam     = 1 << 1,
        All         = -1,
    };
}
