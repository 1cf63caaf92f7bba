/*
 * Bit-flag stimulus events: activation and the beginning, continuing and end of a touch.
 */
using GameWork;

namespace Inversion2D
{
    [BitField]
    public enum EActionStimulusEvent
    {
        Activate	        = 1 << 0,
        BeginTouch		    = 1 << 1,
        ContinueTouch       = 1 << 2,
        EndTouch		    = 1 << 3,
    }
}
