/*
 * Team win condition that keeps its own scores: two team slots and four individual slots indexed
 * by PlayerID, reset at construction and at each BeginRound. OnKill turns each kill into a +1 or
 * -1, and AddTeamScore applies it to both the team and the fighter and unbars that team from any
 * ExitPortalCondition. Because GetLeadingScore and GetTeamScore are overridden, the inherited
 * IsMet, GetCompletionPercentage and GetPointsToCompletion judge progress from these arrays rather
 * than from kill stats.
 */
using System.Linq;
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Inversion2D.Camera;

namespace Inversion2D
{
    public class TeamScoreCondition : KillCountCondition
    {
        /// <summary>
        /// Teams are indexed 0 and 1 and individual slots by PlayerID 0 to 3, the sizes InitScores
        /// creates.
        /// </summary>
        protected DynamicArray<int> TeamScores = new DynamicArray<int>(2);
        protected DynamicArray<int> IndividualScores = new DynamicArray<int>(4);
        public bool bCountKills = true;

        public TeamScoreCondition(int killCountThreshold, ELogicOperator combiner, bool countKills = true )
            : base(killCountThreshold, combiner)
        {
            Threshold = killCountThreshold;
            bCountKills = countKills;
            InitScores();
        }

        /// <summary>
        /// Default constructor just used for gameworking purposes
        /// </summary>
        private TeamScoreCondition()
            : base( 0, ELogicOperator.Or )
        {
            InitScores();
        }

        public override int GetLeadingScore(GameWorld world)
        {
            // With two team slots this returns the larger of them, e.g. scores 3 and 5 give 5.
            int highScore = int.MinValue;
            for (int iScore = 0; iScore < TeamScores.Count; ++iScore)
            {
                int score = TeamScores[iScore];
                if (score > highScore)
                {
                    highScore = score;
                }
            }

            return highScore;
        }

        public int GetTeamScore(int team)
        {
            return TeamScores[team];
        }

        public override int GetTeamScore(Fighter fighter)
        {
            return GetTeamScore(fighter.GetTeam());
        }

        public override int GetIndividualScore(Fighter fighter)
        {
            // Fighters without a player controller and owner get -1 here and score 0.
            int fighterIndex = GetFighterIndex(fighter);
            if (fighterIndex >= 0)
            {
                return IndividualScores[fighterIndex];
            }
            return 0;
        }

        public override void BeginRound(GameWorld world)
        {
            base.BeginRound(world);

            // Scores are reset after the base round setup.
            InitScores();
        }

        private void InitScores()
        {
            TeamScores.Count = 0;
            TeamScores.Add(0);
            TeamScores.Add(0);

            IndividualScores.Count = 0;
            IndividualScores.Add( 0 );
            IndividualScores.Add( 0 );
            IndividualScores.Add( 0 );
            IndividualScores.Add( 0 );
        }

        public override void OnKill(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
        {
            base.OnKill(world, victim, ref dmgEvent);

            // With bCountKills off, kills never change scores here, which leaves scoring to direct
            // AddTeamScore calls.
            if (!bCountKills)
            {
                return;
            }

            int victimTeam = victim.GetTeam();
            Fighter killer = Fighter.GetOwningFighter( dmgEvent.Source );
            int killerTeam = -1;


            if( null != killer )
            {
                killerTeam = killer.GetTeam();
            }
            else
            {
                // With no owning fighter, the kill is treated as coming from the victim's own
                // team.
                killerTeam = victimTeam;
            }

            // Count as a suicide if we shot ourself!
            if (killer == null)
            {
                // environmental death!
                if (GameGlobalSettings.GameOptions.EnvironmentalDeathsCountAsSuicides == EYesNo.No)
                {
                    // Ignore environmental deaths
                    return;
                }

                // Unless the options set environmental deaths to No, they are charged to the
                // victim.
                killer = victim;
            }

            // Same-team kills, including suicides, cost a point, and others earn one. Example: a
            // team 0 fighter killing a team 1 fighter gives team 0 +1.
            int adjustScore = (killerTeam == victimTeam) ? -1 : 1;
            AddTeamScore(killer, adjustScore );
        }

        public override void AddTeamScore(Fighter fighter, int score)
        {
            int team = fighter.GetTeam();
            AddTeamScore( fighter.World, team, score );
            AddIndividualScore( fighter, score );
        }

        public void AddIndividualScore( Fighter fighter, int score )
        {
            int fighterIndex = GetFighterIndex( fighter );
            if (fighterIndex >= 0)
            {
                IndividualScores[fighterIndex] += score;
            }
        }

        public override void AddTeamScore( GameWorld world, int team, int score)
        {
            TeamScores[team] += score;

            // Unbar the team from the portal because they are no longer leading
            ExitPortalCondition myPortalCondition = world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
            if (null != myPortalCondition)
            {
                myPortalCondition.RemoveBarredTeam(team);
            }
        }

        private int GetFighterIndex( Fighter fighter )
        {
            // Only fighters under a PlayerFighterController that has an owner get an individual
            // slot.
            var controller = fighter.Controller as PlayerFighterController;
            if ( controller != null && controller.Owner != null)
            {
                return controller.Owner.PlayerID;
            }

            return -1;
        }
    }
}
