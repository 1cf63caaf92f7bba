/*
 * Lets a fighter use an exit point only when the fighter's team matches the team that exit point
 * specifies.
 */
using Inversion2D;
using GameWork;

namespace Inversion2D
{
    public class NoneShallPassCondition : PreventEscapeFinishedCondition
    {
        public NoneShallPassCondition(HordeWavesGameType gameLogic, int maxEscapers) : base(gameLogic, maxEscapers)
        {

        }

        public override bool CanUseExitPoint(ExitPoint exitPoint, Fighter fighter)
        {
            // A null exit point is refused before its team is read.
            if (exitPoint == null) { return false; }
            return fighter.GetTeam() == exitPoint.SpecifiedTeam;
        }


    }
}
