/*
 * Goal choices for AI: high-level match objectives and short-term goals, covering killing,
 * evading, moving to points and flags.
 */
using GameWork;

namespace Inversion2D
{
    public enum EHighLevelGoal
    {
        KillAnyone,
        KillTarget,
        EvadeEveryone,
        EvadeIndividual,
        EscapeArena,
        DefendExitPoint,
        CaptureFlag,
        DefendFlag,
        ReturnFlag,
    }

    public enum EShortTermGoal
    {
        KillTarget,
        EvadeIndividual,
        GoToPoint,

		GetFlag,
    }
}
