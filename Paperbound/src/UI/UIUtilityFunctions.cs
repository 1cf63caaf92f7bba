/*
 * Static UI callbacks and helpers that edit the shared GameLaunchParameters and team assignments
 * and pass them to the simulation thread as messages. SetGameType picks teams for the chosen type,
 * then resets the parameters to that type's defaults only when the game type or scoring mode has
 * changed. LaunchGame enables analytics and sends the bot settings and a separate launch parameter
 * object. Team assignments are kept in UIDataStash under "PlayerTeams", must have exactly four
 * entries, and each change is also sent to the simulation. UpdateSimulation runs one frame in a
 * fixed order: input, simulation, non-simulation update, draw, then HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework.Graphics;
using GameWork.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using GameWork;
using GameWork.Input;
using GameWork.Callbacks;
using Inversion2D.GameLaunching;
using GameWork.Threading;
using GameWork.Threading.Messages;
using Inversion2D.ThreadMessages;
using Inversion2D.MainLoop;
using System.Collections;
using GameWork.Types;

namespace Inversion2D.UI
{
	public static class UIUtilityFunctions
	{
		/// <summary>
		/// Registers the callbacks below with the callback manager under "UI"; only the methods
		/// listed here take part in that registration.
		/// </summary>
		public static void StaticInit()
		{
			CallbackManager cm = CallbackManager.GetManager();
            cm.RegisterUICallback( "UI", LaunchGame );
			cm.RegisterUICallback( "UI", SetDefaultCampaignGameLaunchParameters );
			cm.RegisterUICallback( "UI", SetDefaultDeathmatchGameLaunchParameters );
			cm.RegisterUICallback( "UI", SetDefaultTeamDeathmatchGameLaunchParameters );
			cm.RegisterUICallback( "UI", SetDefaultSoccerGameLaunchParameters );
			cm.RegisterUICallback( "UI", SetGameTypeToOldCampaign );
			cm.RegisterUICallback( "UI", SetGameTypeToDeathmatch );
			cm.RegisterUICallback( "UI", SetGameTypeToLastManStanding );
			cm.RegisterUICallback( "UI", SetGameTypeToKillTheKing );
			cm.RegisterUICallback( "UI", SetGameTypeToTeamDeathmatch );
			cm.RegisterUICallback( "UI", SetGameTypeToCaptureTheFlag );
			cm.RegisterUICallback( "UI", SetGameTypeToTeamLastManStanding );
			cm.RegisterUICallback( "UI", SetGameTypeToTeamKillTheKing );
			cm.RegisterUICallback( "UI", SetGameTypeToSoccer );
			cm.RegisterUICallback( "UI", BeginEasyCampaign );
			cm.RegisterUICallback( "UI", BeginNormalCampaign );
			cm.RegisterUICallback( "UI", BeginHardCampaign );
			cm.RegisterUICallback( "UI", BeginMasterCampaign );
			cm.RegisterUICallback( "UI", BeginCampaignCharacterSelection );
			cm.RegisterUICallback( "UI", ReturnToFrontEnd );
		}

        public static void LaunchGame( UIScreen screen, PlayerIndex player )
        {
            InversionUserInterface iui = ( InversionUserInterface ) screen.Owner;

            // Early out if not at front end.
            if ( EProgramState.FrontEnd != iui.ProgramState ) return;

            ThreadMessageManager tmm = ThreadMessageManager.GetManager();

			// Allow analytics
			GenericMessage analyticsMessage = new GenericMessage( "EnableAnalytics", null, EThreadID.UI, EThreadID.Simulation );
			// Analytics is enabled before any launch data is sent, so the simulation receives it
			// ahead of the launch message.
			tmm.SendMessage( analyticsMessage );

            // Notify program
            iui.OnGameLaunched();

            // Queue all screens to return to main menu
            iui.ScreenPopAction = InversionUserInterface.EPageAction.FlipNext;

            // Retrieve game launch options
            GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();

            // Copy params
            GameLaunchParameters launchDupe = new GameLaunchParameters( launchParams );

            // Bot count and difficulty are sent only for non-campaign games, and both go out
            // before the launch message.
            if( false == launchParams.bCampaign )
            {
                int aiBotCount = InversionUserInterface.GetAIBotCount();
                GenericMessage aiBotCountMessage = new GenericMessage( "AIBotCount", aiBotCount, EThreadID.UI, EThreadID.Simulation );
                tmm.SendMessage( aiBotCountMessage );

                EBotDifficulty aiBotDifficulty = InversionUserInterface.GetAIBotDifficulty();
                GenericMessage aiBotDifficultyMessage = new GenericMessage( "AIBotDifficulty", aiBotDifficulty, EThreadID.UI, EThreadID.Simulation );
                tmm.SendMessage( aiBotDifficultyMessage );
            }


            // Send message
            UILaunchGameMessage message = new UILaunchGameMessage( launchDupe );
            // The launch message is sent last, after analytics and any bot settings.
            tmm.SendMessage( message );
        }

        /// <summary>
        /// These callback-shaped wrappers ignore the screen and player and forward to the
        /// parameterless overloads of the same name.
        /// </summary>
        private static void SetDefaultCampaignGameLaunchParameters( UIScreen screen, PlayerIndex player )
        {
			SetDefaultCampaignGameLaunchParameters();
        }

        private static void SetDefaultDeathmatchGameLaunchParameters( UIScreen screen, PlayerIndex player )
        {
			SetDefaultDeathmatchGameLaunchParameters();
        }

		private static void SetDefaultTeamDeathmatchGameLaunchParameters( UIScreen screen, PlayerIndex player )
		{
			SetDefaultTeamDeathmatchGameLaunchParameters();
		}

		private static void SetDefaultCaptureTheFlagGameLaunchParameters( UIScreen screen, PlayerIndex player )
		{
			SetDefaultCaptureTheFlagGameLaunchParameters();
		}

		private static void SetDefaultSoccerGameLaunchParameters( UIScreen screen, PlayerIndex player )
		{
			SetDefaultSoccerGameLaunchParameters();
		}

		/// <summary>
		/// The parameterless overloads change the shared GameLaunchParameters in place; nothing is
		/// sent to the simulation thread from here.
		/// </summary>
		private static void SetDefaultCampaignGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultCampaignValues();
		}

		private static void SetDefaultDeathmatchGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultDeathmatchValues();
		}

		private static void SetDefaultLastManStandingGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultLastManStandingValues();
		}

		private static void SetDefaultKillTheKingGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultKillTheKingValues();
		}

		private static void SetDefaultTeamDeathmatchGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultTeamDeathmatchValues();
		}

		private static void SetDefaultTeamLastManStandingGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultTeamLastManStandingValues();
		}

		private static void SetDefaultTeamKillTheKingGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultTeamKillTheKingValues();
		}

		private static void SetDefaultCaptureTheFlagGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultCaptureTheFlagValues();
		}

		private static void SetDefaultSoccerGameLaunchParameters()
		{
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.SetDefaultSoccerValues();
		}

		/// <summary>
		/// Each SetGameTypeTo callback maps a menu choice to a game type and scoring mode pair; for
		/// example, Kill the King is Deathmatch with Kingliness, and its team version is
		/// TeamDeathmatch with Kingliness.
		/// </summary>
		public static void SetGameTypeToOldCampaign( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.OldCampaign, EScoringMode.Points );
		}

		public static void SetGameTypeToDeathmatch( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.Deathmatch, EScoringMode.Points );
		}

		public static void SetGameTypeToLastManStanding( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.Deathmatch, EScoringMode.LastManStanding );
		}

		public static void SetGameTypeToKillTheKing( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.Deathmatch, EScoringMode.Kingliness );
		}

		public static void SetGameTypeToTeamDeathmatch( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.TeamDeathmatch, EScoringMode.Points );
		}

		public static void SetGameTypeToTeamLastManStanding( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.TeamDeathmatch, EScoringMode.LastManStanding );
		}

		public static void SetGameTypeToTeamKillTheKing( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.TeamDeathmatch, EScoringMode.Kingliness );
		}

		public static void SetGameTypeToCaptureTheFlag( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.CaptureTheFlag, EScoringMode.Points );
		}

		public static void SetGameTypeToSoccer( UIScreen screen, PlayerIndex player )
		{
			SetGameType( EGameType.Soccer, EScoringMode.Points );
		}

		/// <summary>
		/// For example, with Deathmatch and Points current, choosing Last Man Standing sets teams
		/// to {0,1,2,3}, passes the check because the scoring mode differs, keeps GameType as
		/// Deathmatch and applies the last-man-standing defaults.
		/// </summary>
		private static void SetGameType( EGameType gameType, EScoringMode scoringMode )
		{
			// On the front-end return screen, controller 2 can press B and the game type changes to CampaignOld from Deathmatch even though
			// the game did not return from Deathmatch.  So we need to do this to clear the stash entry, so the game doesn't return.
			UIDataStash.SetData( "LaunchParamsToRestore", null );

			// Make sure the teams are in an acceptable state.  This may mean setting new teams.
			GameLaunchParameters glp = InversionUserInterface.GetGameLaunchParameters();
			// Teams are reset before the early return, so selecting the current game type again
			// still resets the team assignments.
			if( GameLaunchParameters.IsTeamGameType( gameType ) )
			{
				SetDefaultTeams();
			}
			else
			{
				SetFreeForAllTeams();
			}

			// Only do the actual reset if we have to.
			// Simply re-selecting the same game type shouldn't blow away the options.
			if(    gameType == glp.GameType 
				&& scoringMode == glp.GameOptions.ScoringMode )
			{
				return;
			}

			// GameType is assigned before the matching SetDefault call runs on the same shared
			// object.
			glp.GameType = gameType;

			switch( gameType )
			{
				case EGameType.OldCampaign:
				{
					SetDefaultCampaignGameLaunchParameters();
				}
				break;

				case EGameType.Deathmatch:
				{
					if( EScoringMode.LastManStanding == scoringMode )
						SetDefaultLastManStandingGameLaunchParameters();
					else if( EScoringMode.Kingliness == scoringMode )
						SetDefaultKillTheKingGameLaunchParameters();
					else
						SetDefaultDeathmatchGameLaunchParameters();
				}
				break;

				case EGameType.TeamDeathmatch:
				{
					if( EScoringMode.LastManStanding == scoringMode )
						SetDefaultTeamLastManStandingGameLaunchParameters();
					else if( EScoringMode.Kingliness == scoringMode )
						SetDefaultTeamKillTheKingGameLaunchParameters();
					else
						SetDefaultTeamDeathmatchGameLaunchParameters();
				}
				break;

				case EGameType.CaptureTheFlag:
				{
					SetDefaultCaptureTheFlagGameLaunchParameters();
				}
				break;

				case EGameType.Soccer:
				{
					SetDefaultSoccerGameLaunchParameters();
				}
				break;

				default:
				{
					// Any EGameType value not listed above throws, so a new game type must get a
					// case here before it can be selected.
					throw new NotImplementedException( "GameType " + gameType + " is not handled in UIUtilityFunctions.SetGameType" );
				}
			}
		}

		/// <summary>
		/// The four difficulties map to levels 0 through 3, which are passed to the metagame's
		/// DoSetup.
		/// </summary>
		public static void BeginEasyCampaign( UIScreen screen, PlayerIndex player )															{ BeginCampaign( screen.Owner, 0 );	}
		public static void BeginNormalCampaign( UIScreen screen, PlayerIndex player )															{ BeginCampaign( screen.Owner, 1 );	}
		public static void BeginHardCampaign( UIScreen screen, PlayerIndex player )																{ BeginCampaign( screen.Owner, 2 );	}
		public static void BeginMasterCampaign( UIScreen screen, PlayerIndex player )															{ BeginCampaign( screen.Owner, 3 );	}

		public static void BeginCampaign( UserInterface ui, int difficultyLevel )														
		{
			InversionUserInterface iui = ( InversionUserInterface )ui;
			GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			// The preview screen is pushed and arena selection begins before the metagame setup
			// runs with the chosen difficulty.
			ui.PushScreen( PaperboundHelpers.GetLevelPreviewScreenName( launchParams, iui.GetRandomFreePlayOptions() ), null );

			iui.BeginSelectingArena();

			// Begin campaign.
			iui.GetMetagame().DoSetup( difficultyLevel );
		}

        public static void BeginCampaignCharacterSelection( UIScreen screen, PlayerIndex player )
        {
            // A campaign starts from the deathmatch defaults, with bCampaign turned on afterwards.
            SetDefaultDeathmatchGameLaunchParameters();

            // Retrieve game launch options
            GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			launchParams.bCampaign = true;

			// The parameters are sent to the simulation before the character select screen is
			// pushed.
			SendLaunchParamsToSimThread( launchParams );

            // Flip page
            InversionUserInterface iui = ( InversionUserInterface )screen.Owner;
            iui.PushScreen( "CharacterSelectScreen", null );
            
            // Don't return
            UIDataStash.SetData( "LaunchParamsToRestore", null );
        }
		
		public static void SendLaunchParamsToSimThread( GameLaunchParameters launchParams )
		{
			// Each send wraps a newly built GameLaunchParameters object, not the shared instance.
			GenericMessage message = new GenericMessage( "GameLaunchParameters", new GameLaunchParameters( launchParams ), EThreadID.UI, EThreadID.Simulation );
			ThreadMessageManager.GetManager().SendMessage( message );
		}

		private static void ReturnToFrontEnd( UIScreen screen, PlayerIndex player )
		{
			ReturnToFrontEnd();
		}

		/// <summary>
		/// The return request is sent through the thread message manager and does not push the
		/// screen directly.
		/// </summary>
		public static void ReturnToFrontEnd()
		{
			UIPushScreenMessage message = new UIPushScreenMessage( 3, "FrontEndMainScreen", true, false, false, true, null );
			ThreadMessageManager.GetManager().SendMessage( message );
		}

		public static int[] GetPlayerTeams()
		{
			// Lazy default: if nothing is stashed, teams are chosen from the current game type and
			// the stash is read again. SetPlayerTeams always stores a valid array, so that second
			// read finds it.
			int[] playerTeams = ( int[] )UIDataStash.GetData( "PlayerTeams", typeof( int[] ) );
			if( null == playerTeams )
			{
				GameLaunchParameters glp = InversionUserInterface.GetGameLaunchParameters();
				if( GameLaunchParameters.IsTeamGameType( glp.GameType ) )
				{
					SetDefaultTeams();
				}
				else
				{
					SetFreeForAllTeams();
				}
				playerTeams = ( int[] )UIDataStash.GetData( "PlayerTeams", typeof( int[] ) );
			}
			return playerTeams;
		}

		public static void SetPlayerTeams( int[] playerTeams )
		{
			// Exactly four entries are required, one per player slot; for example, a two-entry
			// array throws before anything is stashed or sent.
			if( null == playerTeams )
			{
				throw new Exception( "Player teams array is null" );
			}
			if( 4 != playerTeams.Length )
			{
				throw new Exception( "Incorrect number of team assignments" );
			}

			UIDataStash.SetData( "PlayerTeams", playerTeams );

			// Every team change is sent on to the simulation, so the stash and the simulation stay
			// in step.
			SendPlayerTeamsMessage( playerTeams, EThreadID.UI, EThreadID.Simulation );
		}

		public static void SendPlayerTeamsMessage( int[] playerTeams, EThreadID srcThread, EThreadID dstThread )
		{
			// The array passes through Duplicator.DuplicateArray, and the result, not the caller's
			// array, is attached to the message.
			object duplicate = Duplicator.DuplicateArray( playerTeams, true );
			GenericMessage message = new GenericMessage( "PlayerTeams", duplicate, srcThread, dstThread );
			ThreadMessageManager.GetManager().SendMessage( message );
		}

		public static void SetFreeForAllTeams()
		{
			// Each player gets its own team index, which gives free-for-all.
			int[] playerTeams = new int[] { 0, 1, 2, 3 };
			SetPlayerTeams( playerTeams );
		}

		public static void SetDefaultTeams()
		{
			// Players one and three are put on team 0, and players two and four on team 1.
			int[] playerTeams = new int[] { 0, 1, 0, 1 };
			SetPlayerTeams( playerTeams );
		}

        /// <summary>
        /// Each Request helper sends a named request with no payload to the simulation thread; any
        /// answer arrives later as a message.
        /// </summary>
        public static void RequestPlayerClients()
        {
            GenericMessage message = new GenericMessage( "RequestPlayerClients", null, EThreadID.UI, EThreadID.Simulation );
            ThreadMessageManager.GetManager().SendMessage( message );
        }

		public static void RequestGamers()
		{
			GenericMessage message = new GenericMessage( "RequestGamers", null, EThreadID.UI, EThreadID.Simulation );
			ThreadMessageManager.GetManager().SendMessage( message );
		}

		public static void RequestPlayableCharacters()
		{
			GenericMessage message = new GenericMessage( "RequestPlayableCharacters", null, EThreadID.UI, EThreadID.Simulation );
			ThreadMessageManager.GetManager().SendMessage( message );
		}

        public static void RequestAICharacters()
        {
            GenericMessage message = new GenericMessage( "RequestAICharacters", null, EThreadID.UI, EThreadID.Simulation );
            ThreadMessageManager.GetManager().SendMessage( message );
        }

        public static void UpdateSimulation( Inversion2DGameSimulation sim, GameTime time )
        {
            // TotalSeconds gives the full elapsed time as a fraction, so a 16.7 ms frame gives
            // about 0.0167.
            float deltaTime = ( float )time.ElapsedGameTime.TotalSeconds;
            ProcessSimulationInput( sim, deltaTime );

            // Update simulation controller
            sim.Simulate( time );
            sim.PerformNonSimulationUpdate( deltaTime );

            sim.Draw( time );

            // The HUD update is skipped while there is no world, game type or HUD scene, as can
            // happen before an arena is loaded.
            if( null != sim.TheWorld && null != sim.TheWorld.TheGameType && null != sim.TheWorld.TheGameType.HUDScene )
            {
                double roundTime = sim.RoundSimulationTime;
                // The round simulation time is passed for both time arguments.
                sim.TheWorld.TheGameType.UpdateHUD( sim.TheWorld, EngineGlobalSettings.GraphicsSettings.bShowHUD, roundTime, roundTime, deltaTime );
            }
        }

        public static void ProcessSimulationInput( Inversion2DGameSimulation sim, float deltaTime )
        {
            sim.ProcessInput( deltaTime );
        }
	} // end class UIUtilityFunctions
} // end namespace Inversion2D
