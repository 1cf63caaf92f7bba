/*
 * Ends a round when fighters leave through an arena exit point. The base class calls AddListener
 * on every exit point on each update, tracks the last enabled one, and records each fighter that
 * reaches an inner volume and passes CanUseExitPoint. ExitPortalCondition opens an exit for the
 * winners of its nested Rules once those rules are met. It counts as met as soon as anyone has
 * exited, and the exiters become its winners.
 */
using GameWork;
using GameWork.Types;

namespace Inversion2D
{
	/// <summary>
	/// A condition that listens to the arena's exit points and records the fighters that leave
	/// through their inner volume.
	/// </summary>
	public abstract class ExitPortalConditionBase : CompositeGameLogicCondition, IExitPointListener
	{
		protected DynamicArray<Fighter> Exiters = new DynamicArray<Fighter>(4);
		protected ExitPoint LastExitPoint;

		public override void BeginRound(GameWorld world)
		{
			base.BeginRound(world);
			Exiters.Count = 0;
			LastExitPoint = null;
		}

		public override void UpdateGameLogic(GameWorld world, double currentTime)
		{
			base.UpdateGameLogic(world, currentTime);
			DynamicArray<ExitPoint> exitPoints = world.TheArena.ExitPoints;
			for (int i = 0; i < exitPoints.Count; ++i)
			{
				exitPoints[i].AddListener(this);
				// LastExitPoint becomes the last enabled point in array order. When none is
				// enabled it keeps its earlier value, so IsExitPortalVisible checks enablement
				// again.
				if (exitPoints[i].IsFunctionalityEnabled())
				{
					LastExitPoint = exitPoints[i];
				}
			}
		}

		public virtual bool CanUseExitPoint(ExitPoint exitPoint, Fighter fighter)
		{
			return true;
		}

		public ExitPoint GetExitPoint()
		{
			return LastExitPoint;
		}

		public bool IsExitPortalVisible()
		{
			return null != LastExitPoint && LastExitPoint.IsFunctionalityEnabled();
		}

		public bool HasExited(Fighter fighter)
		{
			return null != fighter && Exiters.FindUniqueReference(fighter) >= 0;
		}

		/// <summary>
		/// Takes up to maxCount fighters that have exited out of the world, oldest first.
		/// </summary>
		public void RemoveExiters(int maxCount, GameWorld world)
		{
			// Stops at maxCount or when no exiters remain; Exiters is in exit order, so index 0 is
			// the oldest.
			for (int removed = 0; removed < maxCount && Exiters.Count > 0; ++removed)
			{
				Fighter fighter = Exiters[0];
				Exiters.Remove(0);
				fighter.Vanish(world);
			}
		}

		protected virtual void ExitThroughPortal(GameWorld world, ExitPoint exitPoint, Fighter fighter)
		{
			Exiters.Add(fighter);
		}

		public void OnTouchingOnlyExitPointOuterVolume(ExitPoint exitPoint, Fighter fighter, GameWorld world)
		{
		}

		public void OnTouchingExitPointInnerVolume(ExitPoint exitPoint, Fighter fighter, GameWorld world)
		{
			// A fighter is recorded once, only while alive and before the round ends, and only if
			// the subclass allows this exit point.
			if (!bRoundEnded && fighter.IsAlive() && !HasExited(fighter) && CanUseExitPoint(exitPoint, fighter))
			{
				ExitThroughPortal(world, exitPoint, fighter);
			}
		}
	}

	/// <summary>
	/// Must-exit-through-the-tear rule: once the nested Rules are met, an exit point opens for the
	/// leaders, and the round ends when one of them leaves through it.
	/// </summary>
	public class ExitPortalCondition : ExitPortalConditionBase
	{
		protected DynamicArray<Fighter> Qualifiers = new DynamicArray<Fighter>(4);
		protected int BarredTeamMask;

		public override void BeginRound(GameWorld world)
		{
			base.BeginRound(world);
			Qualifiers.Count = 0;
			BarredTeamMask = 0;
		}

		public override void UpdateGameLogic(GameWorld world, double currentTime)
		{
			base.UpdateGameLogic(world, currentTime);
			// Runs only until an exit point has been opened; if the arena finds no disabled point,
			// the search repeats on the next update.
			if (null == LastExitPoint && Rules.AreRoundCompletionConditionsMet(world, currentTime))
			{
				DynamicArray<Fighter> leaders = Rules.GetWinners(world);
				int teamMask = 0;
				Qualifiers.Count = 0;
				for (int i = 0; i < leaders.Count; ++i)
				{
					Qualifiers.Add(leaders[i]);
					// One bit per leader's team: leaders on teams 0 and 2 give 1 | 4 = 5.
					teamMask |= 1 << leaders[i].GetTeam();
				}
				ExitPoint exitPoint = world.TheArena.FindFarthestDisabledExitPoint(world, teamMask);
				if (null != exitPoint)
				{
					exitPoint.EnableFunctionality(world);
					LastExitPoint = exitPoint;
				}
			}
		}

		public override bool IsMet(GameWorld world, double currentTime)
		{
			return Exiters.Count > 0;
		}

		public override DynamicArray<Fighter> GetWinners(GameWorld world)
		{
			Winners.Count = 0;
			for (int i = 0; i < Exiters.Count; ++i)
			{
				Winners.Add(Exiters[i]);
			}
			return Winners;
		}

		public override bool CanUseExitPoint(ExitPoint exitPoint, Fighter fighter)
		{
			// The fighter must be one of the leaders captured when the exit opened, and its team
			// bit must be clear in BarredTeamMask.
			return Qualifiers.FindUniqueReference(fighter) >= 0 && 0 == (BarredTeamMask & (1 << fighter.GetTeam()));
		}

		public void RemoveBarredTeam(int team)
		{
			// Clears only this team's bit: removing team 1 from mask 6 leaves 4.
			BarredTeamMask &= ~(1 << team);
		}
	}
}
