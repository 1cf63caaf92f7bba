using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D
{
    public struct HighLevelGoalData
    {
        public EHighLevelGoal Goal;
        public ObjectNetIDReference Object;

        /// <summary>
        /// Determines whether this high-level goal is equal to another.
        /// </summary>
        /// <param name="other">The goal to compare this to.</param>
        /// <returns>True if the high-level goals are equal, false otherwise.</returns>
        public bool IsEqualTo(ref HighLevelGoalData other)
        {
            // The objects are compared by reference
            return other.Goal == Goal && other.Object.Object == Object.Object;
        }
    }
}
