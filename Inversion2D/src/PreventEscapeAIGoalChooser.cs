/*
 * Steers an AI fighter toward the nearest enabled exit point meant for escapers. On each
 * ChooseGoals call it either re-evaluates the high-level goal or adds the frame's time to its
 * timer. It re-evaluates when the brain requests it or when this instance's random interval has
 * run out. A new goal is applied only when it differs from the current one. Applying it queues a
 * short-term goal choice, clears the brain's request flag and restarts the timer.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D
{
	class PreventEscapeAIGoalChooser : IGoalChooser
	{
		public PreventEscapeAIGoalChooser()
		{
			// Drawn once per instance from the deterministic random source, in the range 1.0 to
			// 3.0.
			this.TimeBetweenGoalChoices = (float)MiscMath.DeterministicRandDouble( 1.0, 3.0 );
		}

		public void ChooseGoals( GameWorld world, AIBrain brain, float deltaTime )
		{
			if( brain.bChooseHighLevelGoal || this.TimeElapsedSinceLastHighLevelGoalChoice >= this.TimeBetweenGoalChoices )
			{
				HighLevelGoalData goal;
				goal.Goal = EHighLevelGoal.EscapeArena;
				// FindEscapePoint returns null when no escaper exit point is currently enabled.
				goal.Object = (ObjectNetIDReference)this.FindEscapePoint( world, brain.ThisFighter );

				// If the goal is unchanged, neither the timer nor the request flag is reset, so
				// the check repeats on every later call until the goal changes.
				if( !brain.HighLevelGoal.IsEqualTo( ref goal ) )
				{
					brain.HighLevelGoal = goal;

					brain.QueueShortTermGoalChoice();

					brain.bChooseHighLevelGoal = false;

					this.TimeElapsedSinceLastHighLevelGoalChoice = 0.0f;
				}
			}
			else
			{
				this.TimeElapsedSinceLastHighLevelGoalChoice += deltaTime;
			}
		}

		/// <summary>
		/// Linear scan comparing squared distances, which order points the same way as real
		/// distances without a square root; on a tie the earlier point in the list is kept.
		/// </summary>
		private ExitPoint FindEscapePoint( GameWorld world, Fighter fighter )
		{
			Vector3 fighterTranslation = fighter.Transform.Translation;

			ExitPoint nearestEscapePoint = null;
			float nearestDistanceSqr = float.MaxValue;
			DynamicArray<ExitPoint> exitPoints = world.TheArena.ExitPoints;
			for( int i = 0; i < exitPoints.Count; ++i )
			{
				ExitPoint exitPoint = exitPoints[i];
				if( (exitPoint.Purpose & EExitPointPurpose.Escapers) != 0 && exitPoint.IsFunctionalityEnabled() )
				{
					Vector3 toExitPoint = exitPoint.Transform.Translation - fighterTranslation;
					float distanceSqr = toExitPoint.LengthSquared();

					if( distanceSqr < nearestDistanceSqr )
					{
						nearestEscapePoint = exitPoint;
						nearestDistanceSqr = distanceSqr;
					}
				}
			}

			return nearestEscapePoint;
		}

		// The maximum time which must elapse between high-level goal searches
		private float TimeBetweenGoalChoices = 0.0f;

		// Records the time elapsed since the last high-level goal search was conducted
		private float TimeElapsedSinceLastHighLevelGoalChoice = 0.0f;
	}
}
