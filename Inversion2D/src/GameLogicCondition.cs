/*
 * Defines round-ending conditions and how they score and rank fighters. The abstract base builds
 * its default ranking on GetIndividualScore, which subclasses must supply; team score falls back
 * to individual score, and the spawn, kill, round and HUD hooks do nothing by default. The
 * composite variant forwards nearly every call to an owned GameRules instance, so one condition
 * can stand for a whole set of rules.
 */
using System;
using System.Linq;
using GameWork;
using GameWork.Serialization;
using GameWork.Threading;
using GameWork.Graphics;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	public enum ELogicOperator
	{
		Or,
		And,
	}
	public abstract class GameLogicCondition
	{
		public ELogicOperator Combiner;
		/// <summary>
		/// Reused buffer that GetWinners returns; its contents are replaced on every call, so
		/// callers holding the returned array see later results.
		/// </summary>
		protected DynamicArray<Fighter> Winners = new DynamicArray<Fighter>(4);
		protected bool bRoundEnded;

		public GameLogicCondition(ELogicOperator combiner)
		{
			this.Combiner = combiner;
		}

		public virtual void Destroy()
		{
		}

		public abstract bool IsMet(GameWorld world, double currentTime);

		public virtual bool RequestSpawn(Fighter fighter, SpawnPoint sp, GameWorld world)
        {
	        return true;
        }

		public virtual void UpdateGameLogic(GameWorld world, double currentTime)
		{
		}

		public virtual void GetLeadingPlayers(GameWorld world, DynamicArray<Player> outTopPlayers)
		{
			outTopPlayers.Count = 0;
			DynamicArray<Player> Players = world.Players;
			// Starting at 1 means fighters scoring 0 or less are never listed as leaders; with no
			// positive score the output stays empty.
			int currentMaxScore = 1;
			for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
			{
				if (Players[playerIndex] != null)
				{
					Fighter fighter = Players[playerIndex].Fighter;
					if (null != fighter)
					{
						int score = GetTeamScore(fighter);
						// Example: team scores 0, 2, 2, 3 in order give [] then [second] then
						// [second, third] then [fourth]. Unlike GetWinners, this does not check
						// bEnabled.
						if (score > currentMaxScore)
						{
							outTopPlayers.Count = 1;
							outTopPlayers[0] = Players[playerIndex];

							currentMaxScore = score;
						}
						else if (score == currentMaxScore)
						{
							outTopPlayers.Add(Players[playerIndex]);
						}
					}
				}
			}
		}

		public virtual DynamicArray<Fighter> GetWinners(GameWorld world)
		{
			Winners.Count = 0;
			DynamicArray<Player> Players = world.Players;
			// Starting at int.MinValue lets every enabled player with a fighter qualify, so the
			// result is empty only when there is none. Ties all stay in.
			int currentMaxScore = int.MinValue;
			for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
			{
				Player player = Players[playerIndex];
				if (null != player && player.bEnabled)
				{
					Fighter fighter = player.Fighter;
					if (null != fighter)
					{
						int score = GetTeamScore(fighter);
						if (score >= currentMaxScore)
						{
							if (score > currentMaxScore)
							{
								Winners.Count = 1;
								Winners[0] = fighter;
								currentMaxScore = score;
							}
							else
							{
								Winners.Add(fighter);
							}
						}
					}
				}
			}

			return Winners;
		}

		public virtual int GetLeadingScore(GameWorld world)
		{
			// Starting at 0 means the result is 0 when no one is counted or every score is
			// negative.
			int currentMaxScore = 0;
			DynamicArray<Player> Players = world.Players;
			for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
			{
				Player player = Players[playerIndex];
				if (null != player && player.bEnabled)
				{
					Fighter fighter = player.Fighter;
					if (null != fighter)
					{
						var score = GetTeamScore(fighter);
						currentMaxScore = Math.Max(score, currentMaxScore);
					}
				}
			}

			return currentMaxScore;
		}

		public abstract int GetIndividualScore(Fighter fighter);

        /// <summary>
        /// By default a fighter's team score is its own score; the three ranking methods above all
        /// rank by this value.
        /// </summary>
        public virtual int GetTeamScore(Fighter fighter)
        {
            return GetIndividualScore(fighter);
        }

		public virtual float GetCompletionPercentage(GameWorld world, double currentTime)
		{
			return 0.0f;
		}

		public virtual int GetPointsToCompletion(GameWorld world, double currentTime)
		{
			// Default when a subclass gives no count of points remaining.
			return Int32.MaxValue;
		}

		public virtual void BeginRound(GameWorld world)
		{
			bRoundEnded = false;
		}

		public virtual void EndRound(GameType.WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, double currentTime)
		{
			bRoundEnded = true;
		}

		public virtual void OnSpawn(GameWorld world, Fighter fighter)
		{
		}

		public virtual void OnKill(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
		{
		}

		public virtual void AddTeamScore(GameWorld world, int team, int score)
		{
		}

		public virtual void AddTeamScore(Fighter fighter, int score)
        {
        }

		public virtual void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
		{
		}
	}

	public class CompositeGameLogicCondition : GameLogicCondition
	{
		protected class SubRules : GameRules
		{
		}

		/// <summary>
		/// Default instance of the empty nested GameRules subclass, marked for transactions and
		/// disk serialization.
		/// </summary>
		[Transactable]
		[DiskSerializable]
		public GameRules Rules = new SubRules();

		public CompositeGameLogicCondition(ELogicOperator combiner)
			: base(combiner)
		{
		}

		/// <summary>
		/// The parameterless form fixes the combiner to Or.
		/// </summary>
		protected CompositeGameLogicCondition()
			: base(ELogicOperator.Or)
		{
		}

		public override void Destroy()
		{
			base.Destroy();
			Rules.Destroy();
		}

		public override bool IsMet(GameWorld world, double currentTime)
		{
			return Rules.AreRoundCompletionConditionsMet(world, currentTime);
		}

		public override DynamicArray<Fighter> GetWinners(GameWorld world)
		{
			return Rules.GetWinners(world);
		}

		public override void GetLeadingPlayers(GameWorld world, DynamicArray<Player> outTopPlayers)
		{
			// Asks each sub-condition in order and keeps the first non-empty result. The output is
			// cleared before each attempt, so an empty sub-result leaves nothing behind. With no
			// sub-conditions, the output is left as passed in.
			for (int ruleIndex = 0; ruleIndex < Rules.RoundCompletionConditions.Count; ++ruleIndex)
			{
				outTopPlayers.Count = 0;
				GameLogicCondition condition = Rules.RoundCompletionConditions[ruleIndex];
				condition.GetLeadingPlayers(world, outTopPlayers);
				if (outTopPlayers.Count > 0)
				{
					break;
				}
			}
		}

		public override int GetIndividualScore(Fighter fighter)
		{
			return Rules.GetIndividualScore(fighter);
		}

		public override int GetTeamScore(Fighter fighter)
		{
			return Rules.GetTeamScore(fighter);
		}

		public override void BeginRound(GameWorld world)
		{
			// Base state (bRoundEnded) is set before the rules begin or end their own round.
			base.BeginRound(world);
			Rules.BeginRound(world);
		}

		public override void EndRound(GameType.WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, double currentTime)
		{
			base.EndRound(winnerDescription, winners, world, currentTime);
			Rules.EndRound(winnerDescription, winners, world, currentTime);
		}

		public override int GetPointsToCompletion(GameWorld world, double currentTime)
		{
			return Rules.GetPointsToCompletion(world, currentTime);
		}

		public override float GetCompletionPercentage(GameWorld world, double currentTime)
		{
			return Rules.GetCompletionPercentage(world, currentTime);
		}

		public override void UpdateGameLogic(GameWorld world, double currentTime)
		{
			Rules.UpdateGameLogic(world, currentTime);
		}

		public override void OnSpawn(GameWorld world, Fighter fighter)
		{
			base.OnSpawn(world, fighter);
			Rules.OnSpawn(world, fighter);
		}

		public override void OnKill(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
		{
			base.OnKill(world, victim, ref dmgEvent);
			Rules.OnKill(world, victim, ref dmgEvent);
		}

		public override void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
		{
			base.UpdateHUD(world, bVisible, currentSimTime, currentRealTime, deltaTime);
			Rules.UpdateHUD(world, bVisible, currentSimTime, currentRealTime, deltaTime);
		}
	}
}
