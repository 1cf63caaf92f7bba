using GameWork;

namespace Inversion2D
{
	/// <summary>
	/// The set of conditions that ends a round. Conditions are joined in list order by each one's
	/// Combiner; the first condition is the one that keeps the score.
	/// </summary>
	public class GameRules
	{
		public DynamicArray<GameLogicCondition> RoundCompletionConditions = new DynamicArray<GameLogicCondition>(4);
		public bool bRememberSpawnPoint = false;

		public void AddCondition(GameLogicCondition condition)
		{
			RoundCompletionConditions.Add(condition);
		}

		/// <summary>
		/// Depth first: a condition is found before the conditions nested inside it.
		/// </summary>
		public T FindCondition<T>() where T : GameLogicCondition
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				GameLogicCondition condition = RoundCompletionConditions[i];
				T found = condition as T;
				if (null == found && condition is CompositeGameLogicCondition)
				{
					found = ((CompositeGameLogicCondition)condition).Rules.FindCondition<T>();
				}
				if (null != found)
				{
					return found;
				}
			}
			return null;
		}

		public virtual void Destroy()
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].Destroy();
			}
		}

		public bool AreRoundCompletionConditionsMet(GameWorld world, double currentTime)
		{
			bool bMet = false;
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				GameLogicCondition condition = RoundCompletionConditions[i];
				bool bConditionMet = condition.IsMet(world, currentTime);
				if (0 == i)
				{
					bMet = bConditionMet;
				}
				else if (ELogicOperator.And == condition.Combiner)
				{
					bMet = bMet && bConditionMet;
				}
				else
				{
					bMet = bMet || bConditionMet;
				}
			}
			return bMet;
		}

		/// <summary>
		/// Rounds a player (with its team) must win to win the match.
		/// </summary>
		private const int RoundWinsToWinMatch = 2;

		/// <summary>
		/// A match is a series of rounds, each ended by the round conditions (score limit, lives,
		/// time as king, exit). It is complete once a player has won RoundWinsToWinMatch rounds;
		/// this is seen only while a round is active, so the last round's end screens show first
		/// and the match ends as the next round begins. A campaign challenge ends with its round
		/// (its round-complete screen moves on, retries or exits), so its match never completes.
		/// </summary>
		public bool AreMatchCompletionConditionsMet(GameWorld world, double currentTime)
		{
			if (!world.TheGameType.IsRoundActive() || world.TheGameType.LaunchParams.bCampaign)
			{
				return false;
			}
			for (int i = 0; i < world.Players.Count; ++i)
			{
				Player player = world.Players[i];
				if (null != player && player.Stats.FighterStats.CurrentMatch.WinCount >= RoundWinsToWinMatch)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The winners of the first condition that is met, or of the scoring condition if none is.
		/// </summary>
		public virtual DynamicArray<Fighter> GetWinners(GameWorld world)
		{
			double currentTime = world.CurrentTime;
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				if (RoundCompletionConditions[i].IsMet(world, currentTime))
				{
					return RoundCompletionConditions[i].GetWinners(world);
				}
			}
			if (RoundCompletionConditions.Count > 0)
			{
				return RoundCompletionConditions[0].GetWinners(world);
			}
			return new DynamicArray<Fighter>(0);
		}

		public int GetIndividualScore(Fighter fighter)
		{
			return RoundCompletionConditions.Count > 0 ? RoundCompletionConditions[0].GetIndividualScore(fighter) : 0;
		}

		public int GetTeamScore(Fighter fighter)
		{
			return RoundCompletionConditions.Count > 0 ? RoundCompletionConditions[0].GetTeamScore(fighter) : 0;
		}

		public int GetPointsToCompletion(GameWorld world, double currentTime)
		{
			int points = int.MaxValue;
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				points = System.Math.Min(points, RoundCompletionConditions[i].GetPointsToCompletion(world, currentTime));
			}
			return points;
		}

		public float GetCompletionPercentage(GameWorld world, double currentTime)
		{
			float percentage = 0.0f;
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				percentage = System.Math.Max(percentage, RoundCompletionConditions[i].GetCompletionPercentage(world, currentTime));
			}
			return percentage;
		}

		public bool RequestSpawn(Fighter fighter, SpawnPoint sp, GameWorld world)
		{
			// A fighter is also put to the game type's spawn rules (team and AI spawn points); the
			// collision-mesh path asks with no fighter, and only the conditions.
			if (null != fighter && !world.TheGameType.RequestSpawn(fighter, sp, world))
			{
				return false;
			}
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				if (!RoundCompletionConditions[i].RequestSpawn(fighter, sp, world))
				{
					return false;
				}
			}
			return true;
		}

		public void BeginRound(GameWorld world)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].BeginRound(world);
			}
		}

		public void EndRound(GameType.WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, double currentTime)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].EndRound(winnerDescription, winners, world, currentTime);
			}
		}

		public void UpdateGameLogic(GameWorld world, double currentTime)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].UpdateGameLogic(world, currentTime);
			}
		}

		public void OnSpawn(GameWorld world, Fighter fighter)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].OnSpawn(world, fighter);
			}
		}

		public void OnKill(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].OnKill(world, victim, ref dmgEvent);
			}
		}

		public void AddTeamScore(GameWorld world, int team, int score)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].AddTeamScore(world, team, score);
			}
		}

		public void AddTeamScore(Fighter fighter, int score)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].AddTeamScore(fighter, score);
			}
		}

		public void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
		{
			for (int i = 0; i < RoundCompletionConditions.Count; ++i)
			{
				RoundCompletionConditions[i].UpdateHUD(world, bVisible, currentSimTime, currentRealTime, deltaTime);
			}
		}
	}
}
