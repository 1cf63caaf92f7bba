/*
 * Options menu that lists every editable field of the current game launch options by reflection
 * and pairs a text label with an enum or integer selector for each. Values flow both ways:
 * OnActive copies the options into the selectors, Update refreshes visibility and dependent values
 * every frame, and OnDeactivated writes the selectors back into the launch parameters. Some
 * controls are kept in fields so the refresh can rename the score label, hide the scoring-mode and
 * exit-through-tear controls for some game types, and keep the maximum scissors count consistent
 * with the starting count. A bot-count container is added for game types that support bots.
 */
using System;
using GameWork;
using GameWork.Graphics;
using GameWork.UI;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;

namespace Inversion2D.UI {
	public class UIGameLogicOptionsScreen : UILabeledButtonsScreen {

		/// <summary>
		/// Sentinel selector value that RefreshMenu treats as unlimited scissors.
		/// </summary>
		private const int InfiniteScissors = -532471;

		// For special proper display -- Score doesn't make sense for lives scoring mode; Disable some buttons for certain game types
		private UITextLabel ScoreLimitLabel;
		private UIEnumSelectorButton ScoringModeButton;
		private UIEnumSelectorButton StartingScissorsButton;
		private UIEnumSelectorButton MaxScissorsButton;
		private UITextLabel ExitThroughTearLabel;
		private UITextButton ExitThroughTearButton;
		private UITextButton ConfirmChangesButton;
		private AIBotCountButtonContainer AIBotCountContainer;

		/// <summary>
		/// Each entry ties a reflected field to its label and button, so values are read and
		/// written by walking this list.
		/// </summary>
		private DynamicArray<OptionItem> Options = new DynamicArray<OptionItem>( 10 );

		public UIGameLogicOptionsScreen( UIGameLogicOptionsScreenArchetype arch, UserInterface owner )
			: base( arch, owner ) {
			this.AIBotCountContainer = new AIBotCountButtonContainer( this );
			this.PopulateMenu();
		}

		private void PopulateMenu( ) {
			// Get the current values for game launch parameters
			Inversion2D.GameLaunching.GameLaunchParameters launchParams =
				InversionUserInterface.GetGameLaunchParameters();
			
			// Early out if launchParams not initialized correctly
			if ( null == launchParams ) {	return; }

			// The options are held as object for the reflection-based button helpers.
			object boxedOptions = launchParams.GameOptions;

			// // // // // // //
			// Add Labels and Value Select/Buttons groups
			// // // // // // //
			UIItemGroupDesc lblGroupDesc = new UIItemGroupDesc();
			lblGroupDesc.Location = new Vector2( 0.60f, 0.15f );
			lblGroupDesc.ItemAlignment = EImageAlignment.TopRight;
			lblGroupDesc.Name = "Labels";
			lblGroupDesc.UnselectedColor = new Color( 200, 200, 255, 255 );
			lblGroupDesc.SelectedTextHeight = this.SelectedTextHeight;
			lblGroupDesc.UnselectedTextHeight = this.UnselectedTextHeight;
			this.LabelsGroup = new UIItemGroup( lblGroupDesc, this );

			UIItemGroupDesc buttonGroupDesc = new UIItemGroupDesc();
			buttonGroupDesc.Location = new Vector2( 0.63f, 0.15f );
			buttonGroupDesc.ItemAlignment = EImageAlignment.TopLeft;
			buttonGroupDesc.Name = "Buttons";
			buttonGroupDesc.SelectedColor = SelectedColor;
			buttonGroupDesc.UnselectedColor = UnselectedColor;
			buttonGroupDesc.SelectedTextHeight = this.SelectedTextHeight;
			buttonGroupDesc.UnselectedTextHeight = this.UnselectedTextHeight;
			this.ButtonsGroup = new UIItemGroup( buttonGroupDesc, this );

			System.Reflection.FieldInfo[] fields = launchParams.GameOptions.GetType().GetFields( System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy );
			foreach ( System.Reflection.FieldInfo curField in fields ) {
				// Since inherit is true, inherited attributes count too.
				Object[] attribs = curField.GetCustomAttributes( typeof( EditableAttribute ), true );

				// Only list editable fields
				if ( attribs.Length == 0 ) { continue; }

				// Rather than reorder the properties inside the GameLogicOptions object, which would affect both UI and Serialization make sure specific ones are not shown
				if ( curField.Name.Equals( "ScoringMode" ) ) {
					if ( launchParams.GameType == EGameType.PreventEscape || launchParams.GameType == EGameType.NoneShallPass ) { continue; }
				}
				if ( curField.Name.Equals( "FriendlyFire" ) ) {
					if ( launchParams.GameType != EGameType.TeamDeathmatch ) { continue; }
				}
				if ( curField.Name.Equals( "KickPhysics" ) ) {
					if ( launchParams.GameType == EGameType.NoneShallPass ) { continue; }
				}

				Type fieldType = curField.FieldType;
				OptionItem curItem = new OptionItem();
				curItem.Field = curField;

				// Labels take the field's name as text; e.g. field ScoreLimit gives label text
				// ScoreLimit and item name ScoreLimitLabel.
				UITextButtonDesc labelDesc = new UITextLabelDesc();
				labelDesc.Name = curField.Name + "Label";
				labelDesc.Text = curField.Name;
				labelDesc.SelectedColor = LabelsGroup.SelectedColor;
				labelDesc.UnselectedColor = LabelsGroup.UnselectedColor;
				labelDesc.SelectedTextHeight = LabelsGroup.SelectedTextHeight;
				labelDesc.UnselectedTextHeight = LabelsGroup.UnselectedTextHeight;
				curItem.Label = new UITextLabel( labelDesc, this );

				// Only enum, Int32 and UInt32 fields get a selector. A field of any other type is
				// stored with a label but no button, and its label is never added to a group.
				if ( fieldType.IsSubclassOf( typeof( System.Enum ) ) ) {
					curItem = this.AddEnumButton( boxedOptions, curField, curItem );
				}
				else if ( fieldType.Equals( typeof( System.Int32 ) ) || fieldType.Equals( typeof( System.UInt32 ) ) ) {
					curItem = this.AddIntButton( boxedOptions, curField, curItem );
				}
				Options.Add( curItem );

				// The controls RefreshMenu needs are kept by field name; each stays null when its
				// field was skipped for this game type.
				if ( "ScoreLimit".Equals( curField.Name ) ) {
					ScoreLimitLabel = curItem.Label;
				}
				else if ( "ScoringMode".Equals( curField.Name ) ) {
					ScoringModeButton = (UIEnumSelectorButton)curItem.Button;
				}
				else if ( "StartingScissorsCount".Equals( curField.Name ) ) {
					StartingScissorsButton = (UIEnumSelectorButton)curItem.Button;
				}
				else if ( "MaxScissorsCount".Equals( curField.Name ) ) {
					MaxScissorsButton = (UIEnumSelectorButton)curItem.Button;
				}
				else if ( "MustExitThroughTearToWin".Equals( curField.Name ) ) {
					ExitThroughTearLabel = curItem.Label;
					ExitThroughTearButton = (UITextButton)curItem.Button;
				}
			} // foreach( fields )
			// handle ai bots manually
			if ( GameLaunchParameters.SupportsBots( launchParams.GameType ) ) {
				this.AddTextLabel( "AI Bot Count Label", "AIBotCount", this.LabelsGroup );
				this.AddTextLabel( "AI Bot Difficulty Label", "AIBotDifficulty", this.LabelsGroup );
				// The bot rows are not fields of the options, so their labels are added by hand
				// and the container adds its button to the buttons group.
				this.AIBotCountContainer.AddBotCountButton( this.ButtonsGroup, false );
			}

			UITextButtonDesc backButtonDesc = new UITextButtonDesc();
			backButtonDesc.Text = "Back";
			backButtonDesc.Name = "Back";
			backButtonDesc.SelectedColor = this.ButtonsGroup.SelectedColor;
			backButtonDesc.UnselectedColor = this.ButtonsGroup.UnselectedColor;
			backButtonDesc.SelectedTextHeight = this.ButtonsGroup.SelectedTextHeight;
			backButtonDesc.UnselectedTextHeight = this.ButtonsGroup.UnselectedTextHeight;
			backButtonDesc.bPopCurrentScreen = true;
			this.ConfirmChangesButton = new UITextButton( backButtonDesc, this );
			this.ButtonsGroup.AddItem( this.ConfirmChangesButton );
			// RefreshMenu writes ScoreLimitLabel.Text without a null check, so the menu relies on
			// a ScoreLimit field being listed.
			Logger.Assert( null != this.ScoreLimitLabel, "Game Logic Options Menu does not have Score Limit label" );
			// These game types skip the ScoringMode field, so the asserts are checked only for the
			// others.
			if ( launchParams.GameType != EGameType.PreventEscape && launchParams.GameType != EGameType.NoneShallPass ) {
				Logger.Assert( null != this.ScoringModeButton, "Game Logic Options Menu does not have Scoring Mode button" );
				Logger.Assert( null != this.ExitThroughTearLabel, "Game Logic Options Menu does not have Exit Through Tear label" );
				Logger.Assert( null != this.ExitThroughTearButton, "Game Logic Options Menu does not have Exit Through Tear button" );
			}

			this.AddItem( this.LabelsGroup );
			this.AddItem( this.ButtonsGroup );
			// Selecting the next item only when something is selectable gives the menu its first
			// focus.
			if ( this.Selectables.Count > 0 ) {
				this.SelectNextItem();
			}

			this.ComputeButtonLocations();
		}

		private void InitMenuValues() {
			// Get the current values for game launch parameters
			Inversion2D.GameLaunching.GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();

			// Early out if launchParams not initialized correctly
			if ( null == launchParams ) { return; }

			object boxedOptions = launchParams.GameOptions;
			for ( int tempIter = 0; tempIter < Options.Count; ++tempIter ) {
				OptionItem curItem = Options[tempIter];
				Type fieldType = curItem.Field.FieldType;
				if ( fieldType.IsSubclassOf( typeof( System.Enum ) ) ) {
					((UIEnumSelectorButton)curItem.Button).SetValue( ( int )curItem.Field.GetValue( boxedOptions ) );
				}
				else if ( fieldType.Equals( typeof( System.Int32 ) ) || fieldType.Equals( typeof( System.UInt32 ) ) ) {
					((UIIntegerValueSelectButton)curItem.Button).SetValue( ( int )curItem.Field.GetValue( boxedOptions ) );
				}
			}
			// Make sure new options are applied
			this.RefreshMenu();
		}

		private void RefreshMenu() {
			Inversion2D.GameLaunching.GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			if ( null == launchParams) {
				return;
			}
			// Score Limit relates to labels for scoring mode
			ScoreLimitLabel.Text = "ScoreLimit";

			// Make sure scissors count isn't lower than the number to start with
			if ( null != this.MaxScissorsButton && null != this.StartingScissorsButton ) {
				int maxScissors = this.MaxScissorsButton.GetValue();
				int numStartingScissors = this.StartingScissorsButton.GetValue();
				// && binds tighter than ||. The max is raised to the start when a finite max is
				// below it, or set to the sentinel when the start is unlimited. E.g. max 3 with
				// start 5 becomes 5, while an unlimited max is left alone.
				if ( maxScissors != InfiniteScissors && maxScissors < numStartingScissors || numStartingScissors == InfiniteScissors ) {
					this.MaxScissorsButton.SetValue( numStartingScissors );
				}
			}

			bool optionAvailable = true;
			bool bExitThroughTear = true;
			// These game types force points scoring directly into the launch options and hide both
			// the scoring-mode and exit-through-tear controls.
			if ( launchParams.GameType == EGameType.PreventEscape || launchParams.GameType == EGameType.NoneShallPass ) {
				launchParams.GameOptions.ScoringMode = EScoringMode.Points;
				ScoreLimitLabel.Text = "ScoreLimit";
				bExitThroughTear = false;
				optionAvailable = false;
			}
			else if ( null != ScoringModeButton && ScoringModeButton.GetValue() == (int)EScoringMode.LastManStanding ) {
				bExitThroughTear = false;
				ScoreLimitLabel.Text = "Lives";
			}
			if ( null != ScoringModeButton ) {
				ScoringModeButton.SetVisibility( optionAvailable );
				ScoringModeButton.bSelectable = optionAvailable;
			}
			if ( null != ExitThroughTearButton ) {
				ExitThroughTearLabel.SetVisibility( bExitThroughTear );
				ExitThroughTearButton.SetVisibility( bExitThroughTear );
				ExitThroughTearButton.bSelectable = bExitThroughTear;
			}
			// The bot container refreshes before button positions are recomputed.
			this.AIBotCountContainer.Update();
			this.ComputeButtonLocations();
		}

		public void UpdateGameLaunchParameters() {
			// Get the current values for game launch parameters
			Inversion2D.GameLaunching.GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
			if ( null == launchParams ) { return; }
			object boxedOptions = launchParams.GameOptions;
			for ( int tempIter = 0; tempIter < Options.Count; ++tempIter ) {
				OptionItem curItem = Options[tempIter];
				Type fieldType = curItem.Field.FieldType;
				if ( fieldType.IsSubclassOf( typeof( System.Enum ) ) ) {
					curItem.Field.SetValue( boxedOptions, ( ( UIEnumSelectorButton )curItem.Button ).GetValue() );
				}
				else if ( fieldType.Equals( typeof( System.Int32 ) ) || fieldType.Equals( typeof( System.UInt32 ) ) ) {
					curItem.Field.SetValue( boxedOptions, ( ( UIIntegerValueSelectButton )curItem.Button ).CurrentValue );
				}
			}
			// Assign to game launch parameters
			launchParams.GameOptions = (GameLogicOptions)boxedOptions;
		}

		public override void Update( GameTime time ) {
			base.Update( time );
			// Refreshing every frame keeps visibility, the score label and the scissors clamp in
			// step with the selectors.
			this.RefreshMenu();
		}

		private OptionItem AddEnumButton( object boxedOptions, System.Reflection.FieldInfo field, OptionItem item ) {
			this.LabelsGroup.AddItem( item.Label );
			// The label joins LabelsGroup in the same step as its button joins ButtonsGroup, so
			// both groups keep the same order.
			item.Button = base.AddEnumButton( field, boxedOptions, this.ButtonsGroup );
			return item;
		}

		private OptionItem AddIntButton( object boxedOptions, System.Reflection.FieldInfo field, OptionItem item ) {
			this.LabelsGroup.AddItem( item.Label );
			item.Button = base.AddIntButton( field, boxedOptions, this.ButtonsGroup, false );
			return item;
		}

		public override void OnActive() {
			base.OnActive();
			// Reloading on every activation shows launch parameters that changed elsewhere since
			// the menu was built.
			this.InitMenuValues();
		}

		public override void OnDeactivated() {
			base.OnDeactivated();
			// Leaving the screen is where the selector values are committed to the launch
			// parameters.
			this.UpdateGameLaunchParameters();
		}

		public override void PreGainedFocus() {
			base.PreGainedFocus();

			// This is set on gaining focus and cleared in PreLostFocus, so it holds only while
			// this menu has focus.
			LibraryScene.BookPage.bRenderingToScreenDimensions = true;
		}

		public override void PostGainedFocus() {
			base.PostGainedFocus();
			this.AIBotCountContainer.PostGainedFocus();
		}

		public override void PreLostFocus() {
			base.PreLostFocus();

			LibraryScene.BookPage.bRenderingToScreenDimensions = false;

			this.AIBotCountContainer.PreLostFocus();
		}
	}
}
