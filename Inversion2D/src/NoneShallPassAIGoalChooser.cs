/*
 * Gives each escaper AI the goal of leaving through an exit point open for its team. It rechecks
 * after a random 1 to 3 interval, or sooner when the brain asks for a new high-level goal.
 */
using System;
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	class NoneShallPassAIGoalChooser : IGoalChooser
	{
		float TimeBetweenGoalChoices;
		float TimeElapsedSinceLastHighLevelGoalChoice;

		public NoneShallPassAIGoalChooser()
		{
			TimeBetweenGoalChoices = (float)MiscMath.DeterministicRandDouble(1, 3);
		}
		
		public void ChooseGoals( GameWorld world, AIBrain brain, float deltaTime )
		{
			// The timer resets only when a new goal is set, so once it has run out the search
			// repeats every call until a matching exit appears.
			if( ( false == brain.bChooseHighLevelGoal ) && ( TimeElapsedSinceLastHighLevelGoalChoice < TimeBetweenGoalChoices) )
			{
				TimeElapsedSinceLastHighLevelGoalChoice += deltaTime;
				return;
			}

			HighLevelGoalData highLevelGoal;

			highLevelGoal.Goal = EHighLevelGoal.EscapeArena;
			highLevelGoal.Object = FindEscapePoint(world, brain.ThisFighter);
			if( ( null != highLevelGoal.Object.Object ) && ( false == brain.HighLevelGoal.IsEqualTo(ref highLevelGoal) ) )
			{
				brain.HighLevelGoal = highLevelGoal;
				brain.QueueShortTermGoalChoice();

				brain.bChooseHighLevelGoal = false;
				TimeElapsedSinceLastHighLevelGoalChoice = 0.0f;
			}
		}

		/// <summary>
		/// Returns the first enabled exit in list order whose SpecifiedTeam matches the fighter's
		/// team, not the nearest one, or null.
		/// </summary>
		private ExitPoint FindEscapePoint( GameWorld world, Fighter fighter )
		{
			var fighterPos = fighter.Transform.Translation;
			int fighterTeam = fighter.GetTeam();

			var exitPoints = world.TheArena.ExitPoints;
			for( int i = 0; i < exitPoints.Count; i++ )
			{
				ExitPoint exitPoint = exitPoints[i];
				if( ( fighterTeam == exitPoint.SpecifiedTeam ) && ( exitPoint.IsFunctionalityEnabled() ) )
				{
					return exitPoint;
				}
			}

			return null;
		}
	}
}
