/*
 * Tells whether pausing stayed unchanged, just began or just ended.
 */
namespace Inversion2D.MainLoop
{
    public enum EPauseChangeStatus
    {
        NoChange,
        JustPaused,
        JustUnpaused
    }
}
