using GameWork;
using GameWork.UI;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using GameWork.Callbacks;
using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;

namespace Inversion2D.UI {
	/// <summary>
	/// Match setup screen: score or lives limit, friendly fire, AI bots and game logic options,
	/// kept in sync with the shared launch parameters.
	/// </summary>
	public class UILaunchGameScreen : UIBotCountScreen {
		// score limit controls
		private UITextLabel ScoreLimitLabel;
		private UIIntegerValueSelectButton ScoreLimitButton;

		// friendly fire controls
		private UIEnumSelectorButton FriendlyFireButton;

		// has the UI been displayed the first time?
		private bool bAlreadyDisplayed = false;
			




		/**
		 * Constructor.
		 */
		public UILaunchGameScreen( UIScreenArchetype arch, UserInterface owner ) : base( arch, owner ) {
			GameLaunchParameters LaunchParams = InversionUserInterface.GetGameLaunchParameters();
			// Which buttons exist depends on the launch parameters at construction time; a later
			// change of game type does not add or remove any.
			AddProgrammaticButtons( LaunchParams );

			// after the programmatic buttons, compute button locs again
			ComputeButtonLocations( );
		}

		


		/**
		 * Adds the programmatic buttons to the menu.
		 */
		private void AddProgrammaticButtons( GameLaunchParameters launchParams ) {
			// find our buttons group
			UIItemGroup Buttons = GetGroup( "ButtonsGroup" );

			// find our labels group
			UIItemGroup Labels = null;
			for ( int i = 0; i < GetNumGroups(); ++i ) {
				UIItemGroup Group = GetGroup( i );
				if ( Group.Name.Contains( "Labels" ) ) {
					Labels = Group;
					break;
				}
			}
			Logger.Assert( Groups != null, "Could not find labels group for launch game menu", false );

			// an empty label for spacing
			AddTextLabel( "Empty", "", Labels );

			// Message: Begin Selecting Arena
			AddNamedTextButtonToGroup( "Begin Selecting Arena", Buttons );

			
			// ScoreLimitIfApplicable	
			object goptions = launchParams.GameOptions;
			InversionUserInterface inv = (InversionUserInterface) Owner;
			InversionUserInterface.RandomGameModesOptions rfpo = inv.GetRandomFreePlayOptions();
			// The limit button only exists when there are no random mode options or the score
			// limit is not randomised; later code checks for null.
			if ( rfpo == null || rfpo.RandomScoreLimit == EYesNo.No ) {
				ScoreLimitLabel = (UITextLabel) AddNamedItemToGroup( "ScoreLimit Label", Labels );
				ScoreLimitButton = AddIntButton( goptions.GetType().GetField( "ScoreLimit" ), goptions, Buttons, false );
			}
			
			// FriendlyFire if applicable
			if ( GameLaunchParameters.IsTeamGameType( launchParams.GameType ) ) {
				AddNamedItemToGroup( "FriendlyFire Label", Labels );
				FriendlyFireButton = AddEnumButton( goptions.GetType().GetField( "FriendlyFire" ), goptions, Buttons, null, null );
			}
			

			// AI bot controls if applicable	
			if ( GameLaunchParameters.SupportsBots( launchParams.GameType ) ) {
				AddTextLabel( "AI Bot Count Label", "AIBotCount", Labels );
				AddTextLabel( "AI Bot Difficulty Label", "AIBotDifficulty", Labels );

				AddBotCountButton( Buttons, false );
			}


			// Random Hud Stuff if applicable
			if ( rfpo == null ) {
				AddNamedItemToGroup( "Game Logic Options Label", Labels );
				AddNamedTextButtonToGroup( "Game Logic Options Button", Buttons );
			}


			// Message: Back
			AddNamedTextButtonToGroup( "Back", Buttons );


			// after adding new buttons, refresh our selection... since we may have added some
			if ( Selectables.Count > 0 ) {
				// Starting from -1, SelectNextItem lands on the first selectable item.
				CurrentSelectionIndex = -1;	// force a selection refresh by setting to an invalid index
				SelectNextItem();
			}
		}


		/**
		 * Adds a named text button to a group.
		 */
		private void AddNamedTextButtonToGroup( string name, UIItemGroup group ) {
			UITextButton Button = (UITextButton) AddNamedItemToGroup( name, group );
		}

		/**
		 * Enables double-page rendering and, the first time the screen is shown, sets up the AI bot count.
		 */
		public override void PreGainedFocus() {
			base.PreGainedFocus();
			LibraryScene.BookPage.bRenderingDoublePages = true;
			// Default bot counts are worked out only on the first display, so later visits keep
			// the player's choice.
			if ( !bAlreadyDisplayed ) {
				bAlreadyDisplayed = true;

				// determine AI bot count
				InversionUserInterface inv = (InversionUserInterface) Owner;
				if ( inv.IsMainBook( inv.LibraryScene.GetCurrentBook() ) ) {
					GameLaunchParameters LaunchParams = InversionUserInterface.GetGameLaunchParameters();
					AIBotCountContainer.AIBotCount = InversionUserInterface.GetAIBotCount();
					int HumanPlayerCount = InversionUserInterface.GetHumanPlayerCount();

					if ( !GameLaunchParameters.SupportsBots( LaunchParams.GameType ) ) {
						AIBotCountContainer.AIBotCount = 0;
					} else if ( GameLaunchParameters.IsTeamGameType( LaunchParams.GameType ) ) {
						// Team games fill up to four fighters: 1 human gives 3 bots, and 5 humans
						// give 0 rather than a negative count.
						AIBotCountContainer.AIBotCount = Math.Max( 4 - HumanPlayerCount, 0 );
					} else if ( HumanPlayerCount < 2 ) {
						// This raises the stored count to at least one but never lowers it.
						AIBotCountContainer.AIBotCount = Math.Max( AIBotCountContainer.AIBotCount, 1 );	// with fewer than two human players, we want at least one AI opponent
					}

					// Stored so later reads of the bot count see the adjusted value.
					InversionUserInterface.StoreAIBotCount( AIBotCountContainer.AIBotCount );
				}
			}
		}

		/**
		 * Called everytime the screen gains focus.
		 */
		public override void PostGainedFocus() {
			base.PostGainedFocus();
			
			// copy over values from launch params to the buttons
			GameLaunchParameters LaunchParams = InversionUserInterface.GetGameLaunchParameters();

			// score limit
			if ( ScoreLimitButton != null ) {
				ScoreLimitButton.SetValue( LaunchParams.GameOptions.ScoreLimit );
			}

			// friendly fire
			if ( FriendlyFireButton != null ) {
				// Index 1 is Yes, and index 0 is No.
				FriendlyFireButton.SetCurrentIndex( EYesNo.Yes == LaunchParams.GameOptions.FriendlyFire ? 1 : 0 );
			}
		}

		public override void PreLostFocus() {
			base.PreLostFocus();
			LibraryScene.BookPage.bRenderingDoublePages = false;
		}

		/**
		 * Update visuals each frame
		 */
		public override void Update( GameTime time ) {
			base.Update( time );

			GameLaunchParameters LaunchParams = InversionUserInterface.GetGameLaunchParameters();

			// sync up our game options with the launch parameters
			if ( this == Owner.ActiveScreen ) {
				if ( FriendlyFireButton != null ) {
					LaunchParams.GameOptions.FriendlyFire = FriendlyFireButton.CurrentValueIndex > 0 ? EYesNo.Yes : EYesNo.No;
				}
				if ( ScoreLimitButton != null ) {
					LaunchParams.GameOptions.ScoreLimit = ScoreLimitButton.CurrentValue;
				}
			} else {
				if ( FriendlyFireButton != null ) {
					FriendlyFireButton.SetValue( (int) LaunchParams.GameOptions.FriendlyFire );
				}
				if ( ScoreLimitButton != null ) {
					ScoreLimitButton.SetValue( LaunchParams.GameOptions.ScoreLimit );
				}
			}

			// tutorial mode and buff match mode force the scoring mode to score
			if ( LaunchParams.GameType == EGameType.OldCampaign ) {
				// This is forced after the sync on every frame, so these modes always show the
				// ScoreLimit label.
				LaunchParams.GameOptions.ScoringMode = EScoringMode.Points;
			}

			RefreshMenu( LaunchParams );
		}

		private void RefreshMenu( GameLaunchParameters launchParams ) {
			// label the limit button according to the scoring mode
			if ( ScoreLimitLabel != null ) {
				if ( launchParams.GameOptions.ScoringMode == EScoringMode.LastManStanding ) {
					ScoreLimitLabel.Text = "Lives";
				} else {
					ScoreLimitLabel.Text = "ScoreLimit";
				}
			}

			// grab groups
			UIItemGroup ButtonGroup = GetGroup( 0 );
			UIItemGroup LabelGroup = GetGroup( 1 );

			// first force both groups to fit to size 1x
			ButtonGroup.ForcedShrinkFactor = 1;
			LabelGroup.ForcedShrinkFactor = 1;
			ComputeButtonLocations();

			// find minimum shrink factor and use that
			float Shrink = ( (UITextLabel) ButtonGroup.GetItem( 0 ) ).TextShrink;
			float Shrink2 = ( (UITextButton) LabelGroup.GetItem( 0 ) ).TextShrink;
			float bigshrink = Math.Min( Shrink, Shrink2 );

			LabelGroup.ForcedShrinkFactor = bigshrink;
			ButtonGroup.ForcedShrinkFactor = bigshrink;
			ComputeButtonLocations();
		}

		/**
		 * This gets called when this screen becomes active
		 */
		public override void OnActive() {
			base.OnActive();
			GameLaunchParameters LaunchParams = InversionUserInterface.GetGameLaunchParameters();
			// Without launch parameters there is nothing to refresh.
			if ( LaunchParams == null ) {
				return;
			}

			// because items can be changed when this screen is in the background, refresh
			RefreshMenu( LaunchParams );
		}



		//
		// Static UI functions
		//

		/**
		 * This has to be called on startup to register callbacks.
		 */
		public static void StaticInit() {
			// Registers UseCurrentMapForName under the name "UI".
			CallbackManager.GetManager().RegisterUIUpdateFunc( "UI", UseCurrentMapForName );
		}

		public static void UseCurrentMapForName( UIRenderableItem item, UIScreen screen, Microsoft.Xna.Framework.PlayerIndex player, GameTime time ) {
			// grab the text button
			UITextButton TextButton = (UITextButton) item;

			// pull friendly name out of the list based on the selected map
			GameLaunchParameters LaunchParams = InversionUserInterface.GetGameLaunchParameters();
			// A whitespace-only level name counts as none. The first map in the game type's list
			// is then used and its filename written back, so later reads see it; an empty list
			// would throw.
			if ( !string.IsNullOrWhiteSpace( LaunchParams.LevelName ) ) {
				TextButton.Text = InversionGameCode.GetFriendlyMapName( LaunchParams.LevelName, LaunchParams.GameType );
			} else {
				// if no level name was specified, use the first map in the appropriate list
				DynamicArray<ArenaDesc> MapList = InversionGameCode.GetMapListForGameType( LaunchParams.GameType );
				TextButton.Text = MapList[0].FriendlyName;
				LaunchParams.LevelName = MapList[0].Filename;
			}
		}
	}
}
