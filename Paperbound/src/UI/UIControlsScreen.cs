/*
 * Shows a controls screen in one of two modes: a gamepad diagram with action labels and an
 * animated right thumbstick, or a list of keyboard and mouse bindings the player can rebind.
 * Gaining focus picks the mode, either from instantiation data or a default, and builds the labels
 * and thumbstick state; Update then re-lays-out the labels and animates the thumbstick every
 * frame. Rebinding starts in a registered callback that marks the selected button as pending.
 * OnButtonPressed then writes the pressed key or mouse button into a working ControlBindings copy,
 * and other actions holding the same input are cleared. When focus is lost, changed bindings and
 * mouse settings go to the owning interface and input config, and a message is sent to the
 * simulation thread.
 */
using GameWork;
using GameWork.Callbacks;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Localization;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.Types;
using GameWork.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

using static Inversion2D.UI.LibraryScene;

namespace Inversion2D.UI
{
	public class UIControlsScreen : GameWork.UI.UIScreen
	{
		/// <summary>
		/// First sprite button whose name starts with "ControllerImage"; every label and thumbstick
		/// position is derived from its position and on-screen size, so it must be found for the
		/// gamepad layout to work.
		/// </summary>
		private UISpriteButton ControllerImage;
		private UISpriteLabel RightThumbstickImage;
		/// <summary>
		/// The thumbstick animates between the neutral rest point and an offset target; the
		/// starting and target positions are the two ends of the current Lerp.
		/// </summary>
		private Vector2 RightThumbstickNeutralPos;
		private Vector2 RightThumbstickStartingPos;
		private Vector2 RightThumbstickTargetPos;
		/// <summary>
		/// Both progress values run from 0 to 1; hold progress only advances once movement has
		/// reached 1.
		/// </summary>
		private float RightThumbstickMovementProgress;
		private float RightThumbstickHoldProgress;
		/// <summary>
		/// Durations are in seconds, because UpdateRightThumbstick converts elapsed milliseconds to
		/// seconds before dividing by them.
		/// </summary>
		private float RightThumbstickMovementDuration = 0.05f;
		private float RightThumbstickHoldDuration = 0.35f;

		private UITextLabel ArmInkBombLabel;
		private UITextLabel MeleeLabel;
		private UITextLabel InvertGravityLabel;
		private UITextLabel JumpLabel;
		private UITextLabel ThrowProjectileLabel;
		private UITextLabel MoveLabel;

		private UITextLabel KeyboardControlsLabel;
		private UITextLabel ControlsResetLabel;
		/// <summary>
		/// bControlsTypeSpecified stops PostGainedFocus from overriding a mode passed in through
		/// SetInstantiationData.
		/// </summary>
		private bool bShowingKeyboardControls;
		private bool bControlsTypeSpecified;

		private UIItemGroup KeyboardControlsGroup;
		private UIItemGroup KeyboardBindingsGroup;
		/// <summary>
		/// Non-null while a binding button is waiting for the next key or mouse press;
		/// OnButtonPressed reads it, and it is cleared after each assignment or cancel.
		/// </summary>
		private UITextButton CurrentBindingButton;
		private UIEnumSelectorButton MouseAimingButton;
		private UIFloatValueSelectButton MouseSensitivityButton;

		/// <summary>
		/// When false, HandleInputEvent passes everything to the base screen, so the mode toggle,
		/// reset and rebinding cancel are all disabled.
		/// </summary>
		protected bool bAllowChanges = true;

		/// <summary>
		/// Maps each binding button's Name (key) to the input event name stored in ControlBindings
		/// (value). AssignInput, ApplyBindingsToUIButtons and duplicate elimination only act on
		/// buttons and events listed here.
		/// </summary>
		private KeyValuePair<string, string>[] InputNameMapping = new KeyValuePair<string, string>[]
			{
				new KeyValuePair< string, string >( "Move Left", "MoveLeft" ),
				new KeyValuePair< string, string >( "Move Right", "MoveRight" ),
				new KeyValuePair< string, string >( "Move Up", "MoveUp" ),
				new KeyValuePair< string, string >( "Move Down", "MoveDown" ),
				new KeyValuePair< string, string >( "Aim Up", "AimUp" ),
				new KeyValuePair< string, string >( "Aim Right", "AimRight" ),
				new KeyValuePair< string, string >( "Aim Left", "AimLeft" ),
				new KeyValuePair< string, string >( "Aim Down", "AimDown" ),
				new KeyValuePair< string, string >( "Invert Gravity", "Invert" ),
				new KeyValuePair< string, string >( "Jump", "Jump" ),
				new KeyValuePair< string, string >( "Melee", "Slash" ),
				new KeyValuePair< string, string >( "Throw Scissors", "StartShooting" ),
				new KeyValuePair< string, string >( "Throw Grenade", "ThrowGrenade" )
			};

		/// <summary>
		/// Set by any assignment that alters the working bindings or finds a clash; it stays set
		/// across further assignments until ConditionallySaveControls clears it.
		/// </summary>
		private bool bControlsChanged;
		/// <summary>
		/// While true, HandleInputEvent swallows every event; Update clears it once
		/// CurrentBindingButton has been released.
		/// </summary>
		private bool bWaitingForBindingInput;
		/// <summary>
		/// Working copy that assignments edit; it only becomes the owner's CustomControls when
		/// ConditionallySaveControls runs.
		/// </summary>
		private ControlBindings KeyboardUserBindings;

		public UIControlsScreen( GameWork.UI.UIScreenArchetype arch, GameWork.UI.UserInterface owner )
			: base( arch, owner )
		{
			// Takes the first matching sprite button in item order and stops, so any later
			// "ControllerImage" items are ignored.
			for ( int itemIndex = 0; itemIndex < GetNumItems(); ++itemIndex )
			{
				UIRenderableItem item = GetItem( itemIndex );
				UISpriteButton spriteButton = item as UISpriteButton;
				if ( spriteButton != null && spriteButton.Name.StartsWith( "ControllerImage" ) )
				{
					ControllerImage = spriteButton;
					break;
				}
			}

			RightThumbstickImage = (UISpriteLabel)GetItem("RightThumbstick");
			// The PS4 diagram gets no thumbstick overlay; InitRightThumbstick and
			// UpdateRightThumbstick make the same check.
			if (RightThumbstickImage != null && IsControllerImageForPS4())
			{
				RightThumbstickImage.SetVisibility(false);
			}
		}

		public override void SetInstantiationData( object data )
		{
			string stringData = data as string;
			// Matching ignores case; null or any other string leaves both flags unchanged, so
			// PostGainedFocus picks the mode itself.
			if ( stringData != null && StringHelpers.AreStringsEqualIgnoreCase( stringData, "keyboard" ) )
			{
				bShowingKeyboardControls = true;
				bControlsTypeSpecified = true;
			}
			else if ( stringData != null && StringHelpers.AreStringsEqualIgnoreCase( stringData, "gamepad" ) )
			{
				bShowingKeyboardControls = false;
				bControlsTypeSpecified = true;
			}
		}

		public override void PreGainedFocus()
		{
			base.PreGainedFocus();
			// Paired with PreLostFocus, which sets the same flag back to false.
			BookPage.bRenderingToScreenDimensions = true;
		}

		public override void PostGainedFocus()
		{
			//Try and find out if the controls type wasn't specified becuase we don't want to assume that there are
			// multiple players in the game if the player jumped straight to the controls screen from the main menu
			if ( !bControlsTypeSpecified )
			{
				// IsKeyboardPlayerOnlyPlayer returns false, so a screen opened without
				// instantiation data starts in gamepad mode.
				bShowingKeyboardControls = IsKeyboardPlayerOnlyPlayer();
				bControlsTypeSpecified = true;
			}

			base.PostGainedFocus();

			InitRightThumbstick();

			// Labels must exist before SetKeyboardOrControllerMode, which rewrites
			// KeyboardControlsLabel's text and toggles ControlsResetLabel.
			InitTextLabels();

			//Handle the set up of UI elements for keyboard or controller mode
			SetKeyboardOrControllerMode( bShowingKeyboardControls );
		}

		public override void PreLostFocus()
		{
			base.PreLostFocus();
			BookPage.bRenderingToScreenDimensions = false;

			// Saving happens on every focus loss, but ConditionallySaveControls returns early when
			// neither the bindings nor the mouse settings differ.
			ConditionallySaveControls();
		}

		public override Vector4 GetBorderZone()
		{
			float safeZoneBorder = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
			// The safe-zone border is added to all four components; with a border of 0.05 the
			// result is (0.09, 0.08, 0.09, 0.15).
			Vector4 returnValue = new Vector4( 0.04f, 0.03f, 0.04f, 0.1f ) + new Vector4( safeZoneBorder );
			return returnValue;
		}

		public override void Update( GameTime time )
		{
			base.Update( time );

			UpdateRightThumbstick( time );

			// Layout is recomputed every frame, so the labels follow any change in the controller
			// image's position or size.
			PositionTextLabels();

			if ( bWaitingForBindingInput && null == CurrentBindingButton )
			{
				bWaitingForBindingInput = false;
			}
		}

		public override bool HandleInputEvent( InputReceiverEvent e )
		{
			// Consumes everything while a binding is pending, so navigation or confirm events
			// can't act on the menu; the key itself arrives through OnButtonPressed.
			if ( bWaitingForBindingInput )
				return true;

			if ( !bAllowChanges )
			{
				return base.HandleInputEvent( e );
			}

			if ( null != CurrentBindingButton )
			{
				// Any input that is neither a keyboard key nor a mouse input cancels the pending
				// binding; the event is consumed either way.
				if ( !PlayerInputState.IsKeyboardKey( e.InstigatingButton ) &&
					 !PlayerInputState.IsMouseInput( e.InstigatingButton ) )
				{
					CurrentBindingButton = null;
				}

				return true;
			}
			else if ( e.Name.Equals( "AlternateMenu" ) )
			{
				bShowingKeyboardControls = !bShowingKeyboardControls;
				SetKeyboardOrControllerMode( bShowingKeyboardControls );
				return true;
			}
			else if ( e.Name.Equals( "ResetControls" ) )
			{
				if ( bShowingKeyboardControls )
				{
					// Clearing CustomControls makes StoreCopyOfKeyboardBindings start from a fresh
					// ControlBindings. Any event that has no entry there is shown using its
					// state-machine default.
					InversionUserInterface iUI = (InversionUserInterface)Owner;
					iUI.CustomControls = null;

					StoreCopyOfKeyboardBindings();
					ApplyBindingsToUIButtons();

					InversionInputConfig inputConfig = (InversionInputConfig)EngineGlobalSettings.InputSettings;
					// Sensitivity is reset on both the button and the config, so
					// ConditionallySaveControls sees no difference for it later.
					MouseSensitivityButton.SetValue( 1.0f );
					inputConfig.MouseSensitivity = 1.0f;
					// Force client input state machine to grab the current user input
					InformSimThreadOfCustomControls();
				}

				return true;
			}
			else
			{
				return base.HandleInputEvent( e );
			}
		}

		public override void OnButtonPressed( int pressedButton )
		{
			if ( null != CurrentBindingButton )
			{
				if ( PlayerInputState.IsKeyboardKey( pressedButton ) )
				{
					// The raw button index is shifted down by 40 before the cast to Keys.
					Keys key = (Keys)( pressedButton - 40 );

					// Escape cancels: no assignment is made, but the pending button is still
					// released below.
					if ( key != Keys.Escape )
					{
						AssignInput( CurrentBindingButton, key, EInputButton.NullButton );
					}
				}
				else if ( PlayerInputState.IsMouseInput( pressedButton ) )
				{
					AssignInput( CurrentBindingButton, Keys.None, (EInputButton)pressedButton );
				}

				CurrentBindingButton = null;
				// Restores the text of the pending button, which WaitForKeyBindingInput set to
				// "?", even when nothing was assigned.
				ApplyBindingsToUIButtons();
			}
			else
				base.OnButtonPressed( pressedButton );
		}

		protected bool IsControllerImageForPS4()
		{
			// Treats the diagram as PS4 when the controller image's texture name contains "PS4";
			// this check picks the label layout and turns the thumbstick animation on or off.
			return ControllerImage != null && ControllerImage.GetTextureName().Contains( "PS4" );
		}

		private void InitTextLabels()
		{
			//aim labels
			if ( ArmInkBombLabel == null )
			{
				ArmInkBombLabel = AddTextLabel( "Arm Ink Bomb", null, null );
			}
			if ( MeleeLabel == null )
			{
				MeleeLabel = AddTextLabel( "Melee", null, null );
			}

			//move and jump labels
			if ( InvertGravityLabel == null )
			{
				InvertGravityLabel = AddTextLabel( "Invert Gravity", null, null );
			}
			if ( JumpLabel == null )
			{
				JumpLabel = AddTextLabel( "Jump", null, null );
			}

			//throw and move labels
			if ( ThrowProjectileLabel == null )
			{
				ThrowProjectileLabel = AddTextLabel( "Throw/Aim Projectile", null, null );
			}
			if ( MoveLabel == null )
			{
				MoveLabel = AddTextLabel( "Move", null, null );
			}

			// The keyboard and reset hint labels are skipped when this instance is a
			// UILoadingScreen; code that reads ControlsResetLabel checks the same condition first.
			if ( KeyboardControlsLabel == null && !( this is UILoadingScreen ) )
			{
				Vector4 screenBorder = GetBorderZone();
				KeyboardControlsLabel = AddTextLabel( GameWork.Localization.LocalizationDatabase.GetLocalizedString( "Keyboard_Controls" ) + ": " + Keys.F1, null, null );
				KeyboardControlsLabel.SelectedTextHeight = KeyboardControlsLabel.UnselectedTextHeight = 0.03f;
				KeyboardControlsLabel.bAutoLocation = false;
				KeyboardControlsLabel.SetPosition( new Vector2( 0.08f + screenBorder.X, 0.9f - screenBorder.Y ) );

				KeyboardControlsLabel.Proxy.Justification = EImageAlignment.TopRight;

				ControlsResetLabel = AddTextLabel( GameWork.Localization.LocalizationDatabase.GetLocalizedString( "Reset_Controls" ) + ": " + Keys.F3, null, null );
				ControlsResetLabel.SelectedTextHeight = ControlsResetLabel.UnselectedTextHeight = 0.03f;
				ControlsResetLabel.bAutoLocation = false;
				// The reset hint sits directly above the keyboard hint: its position is the
				// keyboard hint's position minus that label's on-screen height in Y.
				ControlsResetLabel.SetPosition( KeyboardControlsLabel.GetPosition() - new Vector2( 0.0f, KeyboardControlsLabel.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue ).Y ) );

				ControlsResetLabel.Proxy.Justification = EImageAlignment.TopRight;

				ControlsResetLabel.SetVisibility( false );
			}

			PositionTextLabels();
		}

		private void PositionTextLabels()
		{
			// Every offset below is a fraction of the controller image size, added to the image
			// position, so the layout scales with the image.
			Vector2 ControllerImgLoc = ControllerImage.GetPosition();
			Vector2 sizeControllerImage = ControllerImage.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue );

			Vector4 screenBorder = GetBorderZone();
			ArmInkBombLabel.bAutoLocation = false;

			Vector2 newLoc = ControllerImgLoc + new Vector2( -0.275f, -0.46f ) * sizeControllerImage;
			Vector2 sizeOnScreen = ArmInkBombLabel.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue );
			// Right edge of the centred label. If it passes 0.48, the label is shifted left by the
			// excess: for example, x 0.5 and width 0.1 give an edge of 0.55, so x becomes 0.43.
			float lBound = newLoc.X + 0.5f * sizeOnScreen.X;
			float desiredLBound = 0.48f;
			float diff = lBound - desiredLBound;
			if ( diff > 0 )
			{
				newLoc.X -= diff;
			}

			ArmInkBombLabel.SetPosition( newLoc );
			ArmInkBombLabel.Proxy.Justification = EImageAlignment.TopRight;

			//melee
			MeleeLabel.bAutoLocation = false;
			// Height is reset from the screen value every frame before the shrink below, so the
			// scaling never compounds across frames.
			MeleeLabel.UnselectedTextHeight = UnselectedTextHeight * 0.8f;
			MeleeLabel.SetPosition( ControllerImgLoc + new Vector2( 0.095f, -0.345f ) * sizeControllerImage );
			MeleeLabel.Proxy.Justification = EImageAlignment.BottomRight;

			//shrink text to fit in expanded window
			float newMeleeWidth;
			{
				float textMeleeWidth = MeleeLabel.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue ).X;
				float meleeRightMostOuterPixel = MeleeLabel.GetPosition().X - textMeleeWidth;
				// Distance by which the label's left end (position minus width, since the text is
				// right-justified) goes past a limit of 17.5% of the image width left of the
				// image's X.
				float xExceeds = ControllerImage.GetPosition().X - ( ControllerImage.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue ).X * 0.175f ) - meleeRightMostOuterPixel;
				if ( xExceeds > 0.0f )
				{
					//calc scale
					newMeleeWidth = ( textMeleeWidth - xExceeds ) / textMeleeWidth;

					//adjust unselectedheight to accomodate scale and set to 1.0f
					newMeleeWidth *= MeleeLabel.TextShrink;
					MeleeLabel.UnselectedTextHeight *= newMeleeWidth;
					// TextShrink is folded into the height and set to 1, so the label's own shrink
					// is not applied on top of it.
					MeleeLabel.TextShrink = 1.0f;
				}
			}

			//invert gravity label
			InvertGravityLabel.bAutoLocation = false;
			newLoc = ControllerImgLoc + new Vector2( 0.3f, -0.44f ) * sizeControllerImage;
			Vector2 sizeInvertGravityLabel = InvertGravityLabel.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue );
			{
				// Left edge of the centred label. If it lies left of 0.52, the label is pushed
				// right by the gap, keeping it on the right half of the screen.
				float lBoundJump = newLoc.X - 0.5f * sizeInvertGravityLabel.X;
				float desiredJumpLBound = 0.52f;//0.5f+delta from midpoint
				float jumpDiff = desiredJumpLBound - lBoundJump;
				if ( jumpDiff > 0 )
				{
					newLoc.X += jumpDiff;
				}
			}
			InvertGravityLabel.SetPosition( newLoc );
			InvertGravityLabel.Proxy.Justification = EImageAlignment.TopRight;
			//jump label
			JumpLabel.bAutoLocation = false;
			JumpLabel.SetPosition( ControllerImgLoc + new Vector2( 0.28f, 0.42f ) * sizeControllerImage );
			JumpLabel.Proxy.Justification = EImageAlignment.Center;
			//throw label
			ThrowProjectileLabel.bAutoLocation = false;
			ThrowProjectileLabel.SetPosition( ControllerImgLoc + new Vector2( 0.05f, 0.52f ) * sizeControllerImage );
			ThrowProjectileLabel.Proxy.Justification = EImageAlignment.Center;

			//move label
			MoveLabel.bAutoLocation = false;

			if ( IsControllerImageForPS4() )
			{
				// On the PS4 image the Move label is centred; its left edge is kept no further
				// left than 23% of the image width left of the image's X.
				Vector2 movePos = ControllerImgLoc + new Vector2( -0.11f, 0.35f ) * sizeControllerImage;
				Vector2 moveSize = MoveLabel.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue );
				float moveLBoundScreenPixel = ControllerImgLoc.X - sizeControllerImage.X * 0.23f;
				float moveLeftOuterMostDifference = moveLBoundScreenPixel - ( movePos.X - 0.5f * moveSize.X );
				if ( moveLeftOuterMostDifference > 0 )
				{
					movePos.X += moveLeftOuterMostDifference;
				}
				MoveLabel.SetPosition( movePos );
				MoveLabel.Proxy.Justification = EImageAlignment.Center;
			}
			else
			{
				MoveLabel.SetPosition( ControllerImgLoc + new Vector2( -0.15f, 0.35f ) * sizeControllerImage );
				MoveLabel.Proxy.Justification = EImageAlignment.TopLeft;
			}
		}

		private bool IsKeyboardPlayerOnlyPlayer()
		{
			// Always returns false, so PostGainedFocus defaults to gamepad mode whenever no type
			// was given.
			return false;
		}
		private void SetKeyboardOrControllerMode( bool bKeyboadMode )
		{
			for ( int itemIndex = 0; itemIndex < DefaultGroup.NumItems; ++itemIndex )
			{
				UIRenderableItem item = DefaultGroup.GetItem( itemIndex );
				// Items in the default group belong to the gamepad view and are shown only in
				// gamepad mode; the hint label stays visible, and groups are handled separately
				// below.
				if ( item != KeyboardControlsLabel && !( item is UIItemGroup ) )
				{
					item.SetVisibility( !bKeyboadMode );
				}
			}

			if ( bKeyboadMode && KeyboardControlsGroup == null )
			{
				// The keyboard binding list is built lazily on the first switch to keyboard mode
				// and then kept; later switches only change its visibility.
				InitKeyboardControlsData();
			}

			if ( KeyboardControlsGroup != null )
			{
				KeyboardControlsGroup.SetVisibility( bKeyboadMode );
			}

			if ( KeyboardControlsLabel != null && !( this is UILoadingScreen ) )
			{
				if ( bKeyboadMode )
				{
					// The hint always names the other mode, the one that F1 switches to.
					KeyboardControlsLabel.Text = GameWork.Localization.LocalizationDatabase.GetLocalizedString( "Gamepad_Controls" ) + ": " + Keys.F1;
					ControlsResetLabel.SetVisibility( true );
				}
				else
				{
					KeyboardControlsLabel.Text = GameWork.Localization.LocalizationDatabase.GetLocalizedString( "Keyboard_Controls" ) + ": " + Keys.F1;
					ControlsResetLabel.SetVisibility( false );
				}
			}

			if ( !bKeyboadMode )
			{
				// Gamepad mode selects item 0. Keyboard mode moves forward only when the selection
				// index is below 1.
				SelectItem( 0 );
			}
			else
			{
				if ( CurrentSelectionIndex < 1 )
				{
					SelectNextItem();
				}
			}
		}

		private void InitKeyboardControlsData()
		{
			//data and controls
			Vector4 screenBorder = GetBorderZone();
			float textHeight = 0.04f;
			float textSizeMoveSelect = 0.045f;
			// Both columns start at the same Y, below the top border, so each action label lines
			// up with its binding button.
			float textYLoc = 0.1f + screenBorder.Y;

			//groups
			UIItemGroupDesc desc = new UIItemGroupDesc();
			desc.Name = "KeyboardControlsGroup";
			desc.Location = new Vector2( 0.5f, textYLoc );//vertical
			desc.ItemAlignment = EImageAlignment.TopCenter;
			KeyboardControlsGroup = new UIItemGroup( desc, this );

			//left group for actions
			UIItemGroupDesc actionGroupDesc = new UIItemGroupDesc();
			actionGroupDesc.Name = "KeyboardActionsGroup";
			// Actions are in a column ending just left of screen centre (0.48), and bindings in
			// one starting just right of it (0.52).
			actionGroupDesc.Location = new Vector2( 0.48f, textYLoc );//horizontal
			actionGroupDesc.ItemAlignment = EImageAlignment.TopCenter;
			actionGroupDesc.UnselectedTextHeight = textHeight;
			actionGroupDesc.SelectedTextHeight = textSizeMoveSelect;
			UIItemGroup actionGroup = new UIItemGroup( actionGroupDesc, this );
			AddTextLabel( "MouseAimingOption", null, actionGroup );
			AddTextLabel( "MouseSensitivityValue", null, actionGroup );
			AddTextLabel( "Move Left", null, actionGroup );
			AddTextLabel( "Move Right", null, actionGroup );
			AddTextLabel( "Move Up", null, actionGroup );
			AddTextLabel( "Move Down", null, actionGroup );
			AddTextLabel( "Aim Left", null, actionGroup );
			AddTextLabel( "Aim Right", null, actionGroup );
			AddTextLabel( "Aim Up", null, actionGroup );
			AddTextLabel( "Aim Down", null, actionGroup );
			AddTextLabel( "Invert Gravity", null, actionGroup );
			AddTextLabel( "Jump", null, actionGroup );
			AddTextLabel( "Melee", null, actionGroup );
			AddTextLabel( "Throw Scissors", null, actionGroup );
			AddTextLabel( "Throw Ink Bomb", null, actionGroup );
			KeyboardControlsGroup.AddItem( actionGroup );

			//right group for binding buttons
			UIItemGroupDesc bindingGroupDesc = new UIItemGroupDesc();
			bindingGroupDesc.Name = "KeyboardBindingsGroup";
			bindingGroupDesc.Location = new Vector2( 0.52f, textYLoc );//horizontal
			bindingGroupDesc.ItemAlignment = EImageAlignment.TopLeft;
			bindingGroupDesc.UnselectedTextHeight = textHeight;
			bindingGroupDesc.SelectedTextHeight = textSizeMoveSelect;
			InversionInputConfig iInputConfig = (InversionInputConfig)EngineGlobalSettings.InputSettings;
			KeyboardBindingsGroup = new UIItemGroup( bindingGroupDesc, this );
			// The enum and float selectors are first in the bindings group, matching the
			// "MouseAimingOption" and "MouseSensitivityValue" rows in the action column; they are
			// seeded from the current input config.
			MouseAimingButton = AddEnumButton( "MouseAimingValue", false, typeof( EYesNo ), KeyboardBindingsGroup );
			MouseAimingButton.SetValue( (int)iInputConfig.MouseAiming );
			MouseSensitivityButton = AddFloatButton( KeyboardBindingsGroup, "MouseSensitivityValue", iInputConfig.MouseSensitivity, 0.1f, 5.0f, 0.1f, 1, false );
			// Each binding button's Name must match a key in InputNameMapping, or AssignInput and
			// ApplyBindingsToUIButtons will skip it.
			AddTextButton( "Move Left", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Move Right", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Move Up", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Move Down", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Aim Left", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Aim Right", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Aim Up", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Aim Down", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Invert Gravity", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Jump", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Melee", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Throw Scissors", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			AddTextButton( "Throw Grenade", null, "WaitForKeyBindingInput", null, KeyboardBindingsGroup );
			KeyboardControlsGroup.AddItem( KeyboardBindingsGroup );

			// Stash a copy of what bindings the user currently has (in case they cancel out)
			StoreCopyOfKeyboardBindings();
			// After storing a copy, call apply to fill out the items
			ApplyBindingsToUIButtons();

			// The group is added to the screen only after the bindings have been filled in.
			AddItem( KeyboardControlsGroup );
		}

		/// <summary>
		/// Lets outside code reload the working copy from the owner's CustomControls, which drops
		/// any unsaved assignments, and refresh the button text.
		/// </summary>
		public void OnKeyBindingsChanged()
		{
			StoreCopyOfKeyboardBindings();
			ApplyBindingsToUIButtons();
		}

		private void StoreCopyOfKeyboardBindings()
		{
			ControlBindings currentBindings = GetCurrentKeyboardBindings();
			if ( currentBindings != null )
			{
				// The working copy comes from Duplicator.Duplicate, so edits to it don't reach
				// CustomControls until ConditionallySaveControls stores it back.
				KeyboardUserBindings = (ControlBindings)Duplicator.Duplicate( currentBindings, true );
			}
			else
			{
				KeyboardUserBindings = new ControlBindings();
			}
		}

		private ControlBindings GetCurrentKeyboardBindings()
		{
			InversionUserInterface iUI = (InversionUserInterface)Owner;

			if ( iUI.CustomControls != null )
			{
				return iUI.CustomControls;
			}

			return null;
		}

		#region Input Assignment

		/// <summary>
		/// Click callback of every binding button. It only captures the currently selected text
		/// button; the actual key arrives later through OnButtonPressed.
		/// </summary>
		private static void WaitForKeyBindingInput( UIScreen screen, PlayerIndex player )
		{
			UIControlsScreen cScreen = (UIControlsScreen)screen;

			cScreen.bWaitingForBindingInput = true;
			// If the selected item is not a UITextButton, nothing is marked pending, and Update
			// clears the waiting flag on the next frame.
			cScreen.CurrentBindingButton = cScreen.GetSelectedItem() as UITextButton;

			if ( null != cScreen.CurrentBindingButton )
			{
				// Show that we are waiting for input from the user
				cScreen.CurrentBindingButton.Text = "?";
			}
		}

		// Will assign a rebound input to the control event specified
		private void AssignInput( GameWork.UI.UITextButton menuButton, Keys key, EInputButton mouseButton )
		{
			// Null only if InitKeyboardControlsData or a reset never ran; the failure is logged
			// and the input is dropped.
			if ( KeyboardUserBindings == null )
			{
				Logger.LogFailure( "Tried to assign keyboard input, but KeyboardBindings is not initialized" );
				return;
			}

			string eventName = null;

			for ( int i = 0; i < InputNameMapping.Length; i++ )
			{
				// Buttons not found in InputNameMapping are ignored, so no event is changed.
				if ( menuButton.Name == InputNameMapping[i].Key )
				{
					eventName = InputNameMapping[i].Value;
					AssignKeyOrButtonToInputEvent( eventName, key, mouseButton );
					break;
				}
			}

			// If no controls changed then the user pressed the same key they had (or the same button).
			// So, for example, if the user is mapping a key to the 'shoot' event and they press
			// 'Num1', then 'Num1' is mapped to the 'run' event, the key they pressed would remain
			// unmapped because the override mapping (the 'shoot' -> 'Num1') is the same as
			// the non-override mapping ('run' -> 'Num1'), thus nothing gets assigned.
			if ( bControlsChanged )
			{
				// Eliminate duplicate bindings for the other controls
				EliminateMultimappedBindings( eventName, key, mouseButton );
				// Elimination may have cleared other rows, so the text of every button is
				// refreshed, not just the one that was rebound.
				ApplyBindingsToUIButtons();
			}
		}

		private void AssignKeyOrButtonToInputEvent( string evtName, Keys key, EInputButton button )
		{
			bool bAddNewEntry = true;
			bool bAbleToEliminateMultimappedBinding = false;

			// Update the keyboard user bindings with the new input 
			// by changing the key binding of the event
			for ( int i = 0; i < KeyboardUserBindings.Bindings.Length; ++i )
			{
				// Updates every entry that has this event name. The loop breaks only after a
				// change to the mouse button, so a key-only change keeps scanning any further
				// entries.
				if ( KeyboardUserBindings.Bindings[i].EventName.Equals( evtName ) )
				{
					bAddNewEntry = false; // We have overwrite an existing entry, don't add new ones to our array

					if ( key != KeyboardUserBindings.Bindings[i].KeyBinding )
					{
						KeyboardUserBindings.Bindings[i].KeyBinding = key;
						bControlsChanged = true;
					}

					if ( button != KeyboardUserBindings.Bindings[i].ButtonBinding )
					{
						KeyboardUserBindings.Bindings[i].ButtonBinding = button;
						bControlsChanged = true;
						break;
					}
				}
			}

			// Update the keyboard user bindings with the new input by 
			// setting the key binding to 'Nothing' for any other controls that 
			// were bound to the key parameter
			for ( int i = 0; i < InputNameMapping.Length; i++ )
			{
				string otherEvt = InputNameMapping[i].Value;

				if ( otherEvt == evtName )
				{
					continue;
				}

				// Clash check against every other mapped event, using the working copy or, where
				// there is no entry, the state-machine default. A clash counts as a change, so
				// AssignInput runs elimination even when this event's own entry already held the
				// input.
				InputBinding otherBinding = GetInputBinding( otherEvt );

				if ( ( key == otherBinding.KeyBinding && key != Keys.None ) ||
					 ( button == otherBinding.ButtonBinding && button != EInputButton.NullButton ) )
				{
					bAbleToEliminateMultimappedBinding = true;
					break;
				}
			}

			bControlsChanged = bControlsChanged ? true : bAbleToEliminateMultimappedBinding;

			// If we haven't found an entry to overwrite, add a new one to our arrays
			if ( bAddNewEntry )
			{
				// No entry for this event yet, so the array grows by one. For example, binding
				// Jump to Space with no Jump entry adds {Jump, Space, NullButton} and marks the
				// controls changed.
				Array.Resize<InputBinding>( ref KeyboardUserBindings.Bindings, KeyboardUserBindings.Bindings.Length + 1 );
				KeyboardUserBindings.Bindings[KeyboardUserBindings.Bindings.Length - 1] = new InputBinding()
				{
					EventName = evtName,
					KeyBinding = key,
					ButtonBinding = button
				};

				bControlsChanged = true;
			}
		}

		private InputBinding GetInputBinding( string evtName )
		{
			// For whatever reason, keyboardbindinggroup.itemcount can != keyboarduserbindings.count
			if ( KeyboardBindingsGroup != null )
			{
				// Removes entries with a null or empty event name by shifting later entries down
				// and shrinking the array. Walking backwards keeps unvisited indices valid, and
				// the Equals lookup below never meets a null name.
				for ( int i = KeyboardUserBindings.Bindings.Length - 1; i >= 0; i-- )
				{
					if ( string.IsNullOrEmpty( KeyboardUserBindings.Bindings[i].EventName ) )
					{
						for ( int j = i + 1; j < KeyboardUserBindings.Bindings.Length; j++ )
						{
							KeyboardUserBindings.Bindings[j - 1] = KeyboardUserBindings.Bindings[j];
						}

						Array.Resize<InputBinding>( ref KeyboardUserBindings.Bindings, KeyboardUserBindings.Bindings.Length - 1 );
					}
				}

				for ( int i = 0; i < KeyboardUserBindings.Bindings.Length; i++ )
				{
					if ( KeyboardUserBindings.Bindings[i].EventName.Equals( evtName ) )
					{
						return KeyboardUserBindings.Bindings[i];
					}
				}
			}

			// Get the current key binding from the state machine
			Keys bindingKey = GetKeyboardBindingFromStateMachine( InputStateMachine.GetArchetype( "PlayerFighterController" ), evtName );
			EInputButton bindingButton = GetMouseButtonBindingFromStateMachine( InputStateMachine.GetArchetype( "PlayerFighterController" ), evtName );

			return new InputBinding()
				{
					EventName = evtName,
					KeyBinding = bindingKey,
					ButtonBinding = bindingButton
				};
		}

		private Keys GetKeyboardBindingFromStateMachine( InputStateMachineArchetype arch, string evtName )
		{
			for ( int state = 0; state < arch.States.Length; state++ )
			{
				InputStateMachineState smState = arch.States[state];
				for ( int i = 0; i < smState.ButtonEvents.Length; i++ )
				{
					// Matches by substring, not equality, and takes the first button of the first
					// matching event whose key is not None.
					if ( smState.ButtonEvents[i].Name.Contains( evtName ) && smState.ButtonEvents[i].Buttons.Length > 0 )
					{
						Keys key = smState.ButtonEvents[i].Buttons[0].RealKey;

						if ( key != Keys.None )
						{
							return key;
						}
					}
				}
			}

			return Keys.None;
		}

		private EInputButton GetMouseButtonBindingFromStateMachine( InputStateMachineArchetype arch, string evtName )
		{
			for ( int state = 0; state < arch.States.Length; state++ )
			{
				InputStateMachineState smState = arch.States[state];
				for ( int i = 0; i < smState.ButtonEvents.Length; i++ )
				{
					if ( smState.ButtonEvents[i].Name.Contains( evtName ) && smState.ButtonEvents[i].Buttons.Length > 0 )
					{
						EInputButton button = smState.ButtonEvents[i].Buttons[0].RealButton;
						// Only mouse inputs are returned, so a gamepad button bound to the same
						// event is reported as NullButton.
						if ( PlayerInputState.IsMouseInput( button ) )
						{
							return button;
						}
					}
				}
			}

			return EInputButton.NullButton;
		}

		private void ApplyBindingsToUIButtons()
		{
			if ( KeyboardBindingsGroup == null )
			{
				return;
			}

			// Rows are matched by name rather than index, because the group also holds the two
			// mouse selectors and the binding array can be in a different order.
			for ( int i = 0; i < KeyboardBindingsGroup.NumItems; i++ )
			{
				UITextButton button = (UITextButton)KeyboardBindingsGroup.GetItem( i );

				for ( int j = 0; j < InputNameMapping.Length; j++ )
				{
					if ( button.Name == InputNameMapping[j].Key )
					{
						InputBinding binding = GetInputBinding( InputNameMapping[j].Value );

						// A key takes precedence over a mouse button; "??" is shown when the event
						// has neither.
						if ( binding.KeyBinding != Keys.None )
						{
							button.Text = binding.KeyBinding.ToString();
							break;
						}
						else if ( binding.ButtonBinding != EInputButton.NullButton )
						{
							button.Text = binding.ButtonBinding.ToString();
							break;
						}
						else
						{
							button.Text = "??";
							break;
						}
					}
				}
			}
		}

		private void EliminateMultimappedBindings( string newlyAssignedEvent, Keys newlyAssignedKey, EInputButton newlyAssignedButton )
		{
			// Nothing to clear when the new input is empty, since only real keys and buttons can
			// clash.
			if (KeyboardBindingsGroup == null || ( newlyAssignedKey == Keys.None && newlyAssignedButton == EInputButton.NullButton ) )
			{
				return;
			}

			for ( int i = 0; i < InputNameMapping.Length; i++ )
			{
				string evt = InputNameMapping[i].Value;

				if ( evt == newlyAssignedEvent )
				{
					continue;
				}

				InputBinding binding = GetInputBinding( evt );

				if ( ( binding.KeyBinding == newlyAssignedKey && newlyAssignedKey != Keys.None ) ||
					 ( binding.ButtonBinding == newlyAssignedButton && newlyAssignedButton != EInputButton.NullButton ) )
				{
					// Rewrites the clashing event with zero values; zero as Keys is Keys.None,
					// which clears its key. For example, binding Jump to Space clears Space from
					// Invert if Invert held it.
					AssignKeyOrButtonToInputEvent( evt, 0, 0 );
				}
			}
		}

		// Saves the control bindings, if we need to
		private void ConditionallySaveControls()
		{
			// Update settings and return if we didn't actually change any settings
			InversionInputConfig inputConfig = (InversionInputConfig)EngineGlobalSettings.InputSettings;

			if ( !bControlsChanged )
			{
				// Without binding changes, saving still happens when either mouse selector differs
				// from the config; null selectors (keyboard view never built) count as unchanged.
				bool bMouseSensitivityChanged = MouseSensitivityButton != null && MouseSensitivityButton.CurrentValue != inputConfig.MouseSensitivity;
				bool bMouseAimingChanged = MouseAimingButton != null && MouseAimingButton.GetValue() != (int)inputConfig.MouseAiming;
				if ( !bMouseSensitivityChanged && !bMouseAimingChanged )
				{
					return;
				}
			}

			InversionUserInterface iUI = (InversionUserInterface)Owner;
			// The owner now holds the same object as the working copy; later assignments edit it
			// directly until the copy is replaced by StoreCopyOfKeyboardBindings.
			iUI.CustomControls = KeyboardUserBindings;

			inputConfig.MouseAiming = (EYesNo)MouseAimingButton.GetValue();
			inputConfig.MouseSensitivity = MouseSensitivityButton.CurrentValue;

			// Update the text shown based on the changes
			ApplyBindingsToUIButtons();

			// Force client input state machine to grab the current user input
			InformSimThreadOfCustomControls();

			// Since we save the controls they are definitely not changed anymore
			bControlsChanged = false;
		}

		private void InformSimThreadOfCustomControls()
		{
			// Inform the thread of the change on the next frame
			InversionUserInterface iUI = (InversionUserInterface)Owner;
			// Sends null when the owner has no custom controls, as after a reset, so the
			// simulation side receives no custom bindings.
			ControlBindings userBindings = iUI.CustomControls != null ? KeyboardUserBindings : null;

			// A UI-to-simulation message named "CustomControls", carrying the result of
			// Duplicator.Duplicate rather than the working copy object.
			GenericMessage message = new GenericMessage( "CustomControls", Duplicator.Duplicate( userBindings, true ),
						EThreadID.UI, EThreadID.Simulation, false );
			ThreadMessageManager.GetManager().SendMessage( message );
		}

		#endregion

		private void InitRightThumbstick()
		{
			if ( IsControllerImageForPS4() )
			{
				if (RightThumbstickImage != null)
				{
					RightThumbstickImage.SetVisibility(false);
				}
				return;
			}

			// Neutral point offset from the image position by (0.6 - 0.5, 0.75 - 0.5), that is 10%
			// of the image width and 25% of its height.
			Vector2 controllerSticksOffsetScaling = new Vector2( 0.6f, 0.75f );//don't ask me why i chose this number

			Vector2 controllerImgLoc = ControllerImage.GetPosition();
			Vector2 sizeControllerImg = ControllerImage.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue );
			RightThumbstickNeutralPos = controllerImgLoc + sizeControllerImg * ( controllerSticksOffsetScaling - new Vector2( 0.5f ) );
			RightThumbstickStartingPos = RightThumbstickNeutralPos;
			// A small initial offset from neutral: the first ChooseThumbstickTarget returns to
			// neutral from here, which gives the following random pick a nonzero previous
			// direction. Starting from (0, -0.002), that direction is (0, -1).
			RightThumbstickTargetPos = RightThumbstickStartingPos + new Vector2( 0.0f, -0.002f );

			SetRightThumbstickSize();

			RightThumbstickImage.SetPosition( RightThumbstickNeutralPos );

			ChooseThumbstickTarget();
		}

		private void SetRightThumbstickSize()
		{
			Vector2 sizeControllerImg = ControllerImage.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue );
			Vector2 controllerImgResolution = GraphicsHelpers.GetTextureResolution( ControllerImage.GetTextureName() );
			Vector2 rightThumbstickResolution = GraphicsHelpers.GetTextureResolution( RightThumbstickImage.GetTextureName() );
			// The thumbstick keeps the same width relative to the controller as in the source
			// textures: its texture width divided by the controller's, times the controller's
			// on-screen width.
			float rightThumbstickScale = rightThumbstickResolution.X / controllerImgResolution.X;
			RightThumbstickImage.SetSize( new Vector2( sizeControllerImg.X * rightThumbstickScale, 0.0f ) );
		}

		private void UpdateRightThumbstick( GameTime time )
		{
			if ( IsControllerImageForPS4() )
			{
				return;
			}

			// Size is recomputed every frame, so the overlay keeps up with any change in the
			// controller image size.
			SetRightThumbstickSize();

			InversionUserInterface iUI = (InversionUserInterface)Owner;
			if ( iUI.DefaultControlsImage != "UI/PS4/DefaultControls_PS4" )
			{
				// Frame time in seconds, capped at 0.05. At 60 fps (dt about 0.0167) a move takes
				// 3 frames and a hold about 21; a long frame can at most finish a move in one
				// step.
				float dt = (float)Math.Min( 0.001 * time.ElapsedGameTime.TotalMilliseconds, 0.05f );
				RightThumbstickMovementProgress += dt / RightThumbstickMovementDuration;
				if ( RightThumbstickMovementProgress >= 1.0f )
				{
					RightThumbstickMovementProgress = 1.0f;
					RightThumbstickHoldProgress += dt / RightThumbstickHoldDuration;

					if ( RightThumbstickHoldProgress >= 1.0f )
					{
						ChooseThumbstickTarget();
						RightThumbstickMovementProgress = 0.0f;
						RightThumbstickHoldProgress = 0.0f;
					}
				}

				// The Lerp runs from the starting to the target position; during a hold, progress
				// stays at 1, so the stick rests on the target.
				Vector2 currentPos = Vector2.Lerp( RightThumbstickStartingPos, RightThumbstickTargetPos, RightThumbstickMovementProgress );
				RightThumbstickImage.SetPosition( currentPos );
			}
		}

		private void ChooseThumbstickTarget()
		{
			// Alternates between two kinds of move. If the target is neutral (squared distance
			// under 1e-6), a new random target is picked; otherwise the stick returns to neutral
			// from where it is.
			if ( ( RightThumbstickTargetPos - RightThumbstickNeutralPos ).LengthSquared() < 0.000001f )
			{
				float maxRadius = RightThumbstickImage.GetSizeOnScreen( UIRenderableItem.ESelectionForce.UseActualValue ).X * 0.25f;

				Vector2 prevDir = Vector2.Normalize( RightThumbstickStartingPos - RightThumbstickTargetPos );
				Vector2 nextDir = prevDir;
				// Redraws random angles until the new direction is at least 60 degrees away from
				// the previous push (dot product at most 0.5). Starting from nextDir equal to
				// prevDir, at least one draw is made.
				while ( Vector2.Dot( nextDir, prevDir ) > 0.5f ) // Don't go backwards (make sure we have some distance)
				{
					double angle = MiscMath.NonDeterministicRandDouble() * 2.0 * Math.PI;
					nextDir = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) );
				}

				// A push reaches a quarter of the thumbstick's on-screen width from neutral.
				Vector2 offset = nextDir * maxRadius;

				RightThumbstickTargetPos = RightThumbstickNeutralPos + offset;
				RightThumbstickStartingPos = RightThumbstickNeutralPos;
			}
			else
			{
				RightThumbstickStartingPos = RightThumbstickTargetPos;
				RightThumbstickTargetPos = RightThumbstickNeutralPos;
			}
		}

		public static void StaticInitControlsScreen()
		{
			// Registers WaitForKeyBindingInput with the callback manager; the binding buttons name
			// it as their press action.
			CallbackManager.GetManager().RegisterUICallback( "UI", WaitForKeyBindingInput );
		}
	}
}
