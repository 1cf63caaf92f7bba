/*
 * Bit-flag AI fighter kinds, so one value can name several.
 */
using GameWork;

namespace Inversion2D
{
    [BitField]
    public enum AIFighterType
    {
        Dummy = 1 << 0,
        Slasher = 1 << 1,
    }
}
