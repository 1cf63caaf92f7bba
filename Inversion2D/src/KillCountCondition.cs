/*
 * Win condition met when the leading score reaches Threshold and no other team shares it. IsMet,
 * GetCompletionPercentage and GetPointsToCompletion read the score through the virtual
 * GetLeadingScore, and IsMet matches teams through GetTeamScore, so a subclass that overrides
 * those two changes how all three judge progress.
 */
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Inversion2D.Camera;

namespace Inversion2D
{
    public class KillCountCondition : GameLogicCondition
    {
        [DiskSerializable]
        [Editable]
        public int Threshold;

        public KillCountCondition(int killCountThreshold, ELogicOperator combiner)
            : base(combiner)
        {
            Threshold = killCountThreshold;
        }

        /// <summary>
        /// Default constructor just used for gameworking purposes
        /// </summary>
        private KillCountCondition()
            : base( ELogicOperator.Or )
        {
        }

        public override bool IsMet(GameWorld world, double currentTime)
        {
            int leadingScore = GetLeadingScore(world);
            // Reaching the threshold is not enough, because a tie at the top blocks the win.
            // Example: Threshold 10 with team scores 10 and 10 returns false, and with 10 and 7 it
            // returns true.
            if ( leadingScore >= Threshold )
            {
                int leadingTeam = -1;

                DynamicArray<Player> players = world.Players;
                for (int iPlayer = 0; iPlayer < players.Count; ++iPlayer)
                {
                    if (null != players[iPlayer] && players[iPlayer].bEnabled)
                    {
                        Fighter fighter = players[iPlayer].Fighter;
                        if (null != fighter)
                        {
                            int fighterTeamScore = GetTeamScore(fighter);
                            if (fighterTeamScore == leadingScore)
                            {
                                int fighterTeam = fighter.GetTeam();
                                // leadingTeam is -1 until a fighter at the leading score is found.
                                // Another fighter from that same team keeps it, while one from a
                                // different team means a tie.
                                if (leadingTeam < 0 || fighterTeam == leadingTeam)
                                {
                                    leadingTeam = fighterTeam;
                                }
                                else
                                {
                                    return false; // Multiple teams contesting for 1st place!
                                }
                            }
                        }
                    }
                }

                // Also reached when no enabled fighter's team matches the leading score.
                return true; // Not contested
            }

            return false;
        }

        public override float GetCompletionPercentage(GameWorld world, double currentTime)
        {
            int leadingScore = GetLeadingScore(world);
            return (float)leadingScore / (float)Threshold;
        }

        public override int GetPointsToCompletion(GameWorld world, double currentTime)
        {
            int leadingScore = GetLeadingScore(world);
            // Goes negative once the threshold is passed. For example, Threshold 10 and leading
            // score 12 give -2.
            return Threshold - leadingScore;
        }

        public override int GetIndividualScore(Fighter fighter)
        {
            // Can be negative: 2 kills and 3 suicides give -1.
            return fighter.Stats.CurrentRound.KillCount - fighter.Stats.CurrentRound.SuicideCount;
        }
    }
}
