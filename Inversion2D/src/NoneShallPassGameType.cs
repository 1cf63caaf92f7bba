/*
 * Horde-waves variant in which each enemy is an escaper on its own team, trying to leave through
 * an exit point that opens only for it. A living escaper that kills a friendly fighter opens the
 * farthest disabled normal exit for its team, one at a time. That team's exits close again when
 * the escaper dies or leaves through a portal, and all exits close at each wave start and round
 * end. Round completion is decided solely by NoneShallPassCondition with the MaxEnemyVictories
 * option.
 */
using System;
using System.Linq;
using GameWork;
using Microsoft.Xna.Framework;
using Inversion2D;

using Microsoft.Xna.Framework.Graphics;
using GameWork.Graphics;
using GameWork.NetWork;
using Inversion2D.GameLaunching;

namespace Inversion2D
{
	public class NoneShallPassGameType : HordeWavesGameType
	{
		DynamicArray<Material> EscaperScorePortraitMaterials = new DynamicArray<Material>(16);

		public NoneShallPassGameType( GameLaunchParameters launchParams, float minSpawningInterval )
			: base(launchParams, minSpawningInterval)
		{
			// Setting Count to 0 drops the inherited conditions, so only the added one ends a
			// round.
			Rules.RoundCompletionConditions.Count = 0; // Clear the conditions from the parent class
			Rules.RoundCompletionConditions.Add( new NoneShallPassCondition( this, launchParams.GameOptions.MaxEnemyVictories ) );
		}



		/*
		 * NoneShallPassGameType::SetCharacters
		 * 
		 * Sets all of the characters for the game type. This will include the players and the enemies
		 * 
		 */
		#region GameType Interface /////////////////////////////////////////////////

		public override void SetCharacters(NetworkClient client, GameWorld world, DynamicArray<AICharacter> chars)
		{
			base.SetCharacters(client, world, chars);

			// Convert the members of the enemy team into Escapers
			for( int i = 0; i < HordeMembers.Count; i++ )
			{
				var escaper = HordeMembers[i];

				// Every escaper is on its own team
				escaper.Fighter.SetTeam( 2 + i );

				escaper.Brain.Character.Aggressiveness = 1.0f;
				escaper.Brain.SetCustomGoalChooser( new NoneShallPassAIGoalChooser() );
			}

			// The list only grows, so entry i always serves horde member i, as
			// GetScorePortraitCharacterMaterial expects.
			while( HordeMembers.Count > EscaperScorePortraitMaterials.Count )
			{
				EscaperScorePortraitMaterials.Add( DeathmatchGameType.ScoreHUDGraphics.CreateScorePortraitMaterial() );
			}
		}

		public override void BeginRound(GameWorld world, GameWork.UI.UserInterface UI)
		{
			base.BeginRound(world, UI);

			Logger.Assert( 0 == world.TheArena.AIFighters.Count, "Surviving AI fighters when beginning a new prevent escape round", false );
		}

		protected override void EndRound(WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, GameWork.UI.UserInterface UI, double currentTime)
		{
 			base.EndRound(winnerDescription, winners, world, UI, currentTime);
			CloseAllExitPoints( world );
		}

		protected override void BeginWave(GameWorld world, int waveIndex)
		{
			base.BeginWave( world, waveIndex );

			//// Increase the number of simultaneous enemies
			MaxSimultaneousHordeMembers = MiscMath.Clamp( waveIndex + 1, 1, 3 );

			CloseAllExitPoints( world );

			var exitPoints = world.TheArena.ExitPoints;
			for( int i = 0; i < exitPoints.Count; i++ )
			{
				// Every exit gets an OpeningDelay of 5 after being closed.
				exitPoints[i].OpeningDelay = 5;
			}

		}

		private void CloseAllExitPoints( GameWorld world )
		{
			var exitPoints = world.TheArena.ExitPoints;
			for( int i = 0; i < exitPoints.Count; i++ )
			{
				var exitPoint = exitPoints[i];
				if( exitPoint.IsFunctionalityEnabled() )
				{
					exitPoint.DisableFunctionality( world, false );
				}
			}
		}

		public override void Update(GameWorld world, GameWork.UI.UserInterface UI, double currentTime, float deltaTime)
		{
			base.Update(world, UI, currentTime, deltaTime);

			bool bPreventSpawning = IsRoundActive();

			// While a round is active, every horde member has spawning enabled again on each
			// update.
			if( bPreventSpawning )
			{
				for( int i = 0; i < HordeMembers.Count; i++ )
				{
					var enemy = HordeMembers[i];
					enemy.EnableSpawning();
				}
			}
		}

		public override void OnPortalExit(GameWorld world, ExitPoint exitPoint, Fighter fighter)
		{
			DeactivateExitPoint(world, fighter);
		}

		protected override void OnKill_Impl(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
		{
			base.OnKill_Impl(world, victim, ref dmgEvent);

			// A dead escaper's exit is closed. A dead friendly opens an exit for its killer, found
			// through the damage source, if that killer is a living enemy.
			if ( victim.GetTeam() != FriendlyTeam )
			{
				DeactivateExitPoint(world, victim);
			}
			else // This was a friendly
			{
				// If a friendly killed an enemy then there is an opening for that enemies color
				var killer = Fighter.GetOwningFighter(dmgEvent.Source);
				if ( killer != null && killer.GetTeam() != FriendlyTeam && killer.IsAlive() )
				{
					ActivateExitPoint(world, killer);
				}
			}
		}

		private void ActivateExitPoint( GameWorld world, Fighter killer )
		{
			int colorTeam = killer.GetTeam();

			// Keeps at most one open exit per team.
			if( IsExitPointOpen(world, colorTeam) )
				return;

			ExitPoint exitPoint = world.TheArena.FindFarthestDisabledExitPoint( world, 0, EExitPointPurpose.Normal );
			if( null != exitPoint )
			{
				exitPoint.PlayerColor = killer.CharacterDef.Asset.Visuals.Asset.Color;
				exitPoint.SpecifiedTeam = killer.GetTeam();

				exitPoint.EnableFunctionality( world );
			}
		}

		private bool IsExitPointOpen( GameWorld world, int team )
		{
			var exitPoints = world.TheArena.ExitPoints;
			for( int i = 0; i < exitPoints.Count; i++ )
			{
				var exitPoint = exitPoints[i];
				if( team == exitPoint.SpecifiedTeam && exitPoint.IsFunctionalityEnabled() )
				{
					return true;
				}
			}

			return false;
		}

		private void DeactivateExitPoint(GameWorld world, Fighter killer)
		{
			int colorTeam = killer.GetTeam();
			var exitPoints = world.TheArena.ExitPoints;
			for (int i = 0; i < exitPoints.Count; i++)
			{
				var exitPoint = exitPoints[i];
				if (exitPoint.IsFunctionalityEnabled() && colorTeam == exitPoint.SpecifiedTeam)
				{
					exitPoint.DisableFunctionality( world, false );
					// -1 clears the assignment, so team searches no longer match this exit.
					exitPoint.SpecifiedTeam = -1;
				}
			}
		}
		#endregion // GameType Interface

		#region Scoring //////////////////////////////////////////////////////////////
		/// <summary>
		/// Players keep the base portrait; an AI fighter gets the material at its controller's
		/// index in HordeMembers.
		/// </summary>
		protected override Material GetScorePortraitCharacterMaterial(Fighter fighter)
		{
			if( fighter.Controller is PlayerFighterController)
			{
				return base.GetScorePortraitCharacterMaterial(fighter);
			}
			else
			{
				var controller = fighter.Controller;
				int index = -1;
				for (int i = 0; i < HordeMembers.Count; ++i)
				{
					if ( controller == HordeMembers[i] )
					{
						index = i;
						break;
					}
				}

				return EscaperScorePortraitMaterials[index];
			}
		}
		#endregion // Scoring
	}
}
