/*
 * Round-end condition met once currentTime reaches TimeLimit, which is stored as minutes times 60.
 * A limit of zero or less never triggers and reports no progress.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class TimeLimitCondition : GameLogicCondition
    {
        [DiskSerializable, Editable]
        public double TimeLimit;

        public TimeLimitCondition(double minutes, ELogicOperator combiner)
            : base(combiner)
        {
            // Example: 2.5 minutes are stored as 150.
            TimeLimit = minutes * 60;
        }

        /// <summary>
        /// Default constructor just used for gameworking purposes
        /// </summary>
        private TimeLimitCondition()
            : base( ELogicOperator.Or )
        {
        }

        public override bool IsMet(GameWorld world, double currentTime)
        {
            return currentTime >= TimeLimit && TimeLimit > 0;
        }

        public override DynamicArray<Fighter> GetWinners( GameWorld world )
        {
            // This condition names no winners.
            return null;
        }

        public override float GetCompletionPercentage( GameWorld world, double currentTime )
        {
            if (TimeLimit <= 0)
            {
                return 0;
            }

            // Example: currentTime 75 of 150 gives 0.5, and past the limit the value exceeds 1.
            return (float)(currentTime / TimeLimit);
        }

        public override int GetIndividualScore( Fighter fighter )
        {
            return int.MinValue;
        }
    }
}
