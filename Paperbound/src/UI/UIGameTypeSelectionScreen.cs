/*
 * Drives a game-type selection menu. On gaining focus it switches the book page to double-page
 * rendering and lays out a description label; if the screen has a "TeamGameTypesGroup" group, it
 * also builds a faint hint made of a text label and a button icon. The description is re-chosen
 * from the selected item's name on every Update and on each focus gain. A "ScreenSpecialAction"
 * event on a screen whose name contains "Team" adds a spacer and an extra button to that group,
 * then hides the hint. Losing focus turns double-page rendering off again.
 */
using Microsoft.Xna.Framework;
using GameWork.UI;
using GameWork.Graphics;
using GameWork.Input;
using Inversion2D;

namespace Inversion2D.UI
{
    /// <summary>
    /// Manages the game type selection screen.
    /// </summary>
    public class UIGameTypeSelectionScreen : UIScreen
    {
        /// <summary>
        /// The regular spacer
        /// </summary>
        private const string SpacerLabelName = "EmptyStringSmall";

        /// <summary>
        /// Easter egg element name
        /// </summary>
        private const string SoccerButtonName = "Soccer";

        /// <summary>
        /// The game type description label
        /// </summary>
        private UITextLabel GameTypeDescriptionLabel;

        /// <summary>
        /// The hint that displays whenever you move onto the X button
        /// </summary>
        private UITextLabel SecretButtonHintText;

        /// <summary>
        /// The icon that displays whenever you move onto the X button
        /// </summary>
        private UISpriteLabel SecretButtonHintImage;

        /// <see cref="UIScreen.UIScreen"/>
        public UIGameTypeSelectionScreen(UIGameTypeSelectionScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {
        }

        /// <see cref="UIRenderableItem.OnActive"/>
        public override void OnActive()
        {
            base.OnActive();
        }

        /// <see cref="UIScreen.PreGainedFocus"/>
        public override void PreGainedFocus()
        {
            base.PreGainedFocus();

            // Double-page rendering is switched on here and back off in PreLostFocus, so the flag
            // only holds while this screen has focus.
            LibraryScene.BookPage.bRenderingDoublePages = true;

            //Create GameTypeDescriptionLabel
            if (GameTypeDescriptionLabel == null)
            {
                // The label is created only on the first focus gain and kept in the field; the
                // settings below are re-applied on every gain.
                GameTypeDescriptionLabel = AddTextLabel("GameTypeDescription");
            }
            // Centred at x 0.25 with a width of 0.42, the text spans about 0.04 to 0.46, which
            // keeps it in the left half; clearing bAutoLocation keeps the group layout from moving
            // it.
            GameTypeDescriptionLabel.MultiLineMaxWidth = 0.42f;
            GameTypeDescriptionLabel.bAutoLocation = false;
            GameTypeDescriptionLabel.SetPosition(new Vector2(0.25f, 0.5f));
            GameTypeDescriptionLabel.UnselectedColor = new Color(175, 175, 175, 230);

            // Fills the text at once so the first frame already describes whatever item is
            // selected.
            UpdateDescription();

            // Only screens whose layout has this group get the hint; on other screens the whole
            // block is skipped.
            UIItemGroup teamGroup = GetGroup("TeamGameTypesGroup");
            if (teamGroup != null)
            {
                Color hintColor = new Color(200, 200, 150, 100);
                
                InversionUserInterface invUI = (InversionUserInterface)Owner;

                // The null guard keeps a later focus gain from adding a second hint label and
                // icon.
                if (SecretButtonHintText == null)
                {
                    SecretButtonHintText = AddTextLabel("Psst");
                    SecretButtonHintText.SetPosition(new Vector2(0.75f, 0.90f));
                    SecretButtonHintText.bAutoLocation = false;
                    SecretButtonHintText.Proxy.Justification = EImageAlignment.BottomCenter;
                    SecretButtonHintText.UnselectedColor = hintColor;

                    GetBorderZone();

                    UISpriteLabelDesc spriteDesc = new UISpriteLabelDesc();
                    spriteDesc.Effect = "SpriteBatcher.fx";
                    spriteDesc.Technique = "TransparentTechnique";
                    spriteDesc.Texture = invUI.YButtonImage;
                    spriteDesc.Width = 0.03f;
                    spriteDesc.Height = -1f;
                    spriteDesc.bForceSquareSize = true;
                    spriteDesc.SelectionSizeRatio = 1.2f;
                    spriteDesc.SelectedColor = Color.White;
                    spriteDesc.UnselectedColor = Color.White;
                    spriteDesc.Name = "Secret button icon";

                    SecretButtonHintImage = AddSpriteLabel(spriteDesc);

                    // The icon is placed 1.6 text heights toward smaller y than the hint text;
                    // with a text height of 0.05 it sits 0.08 away.
                    SecretButtonHintImage.SetPosition(SecretButtonHintText.GetPosition() -
                        new Vector2(0.0f, SecretButtonHintText.UnselectedTextHeight * 1.6f));
                    SecretButtonHintImage.bAutoLocation = false;
                    // Uses the same faint colour as the hint text so both parts of the hint match.
                    SecretButtonHintImage.SetUnselectedColor(hintColor);

                    SecretButtonHintText.SetVisibility(true);
                    SecretButtonHintImage.SetVisibility(true);
                }
            }
        }

        /// <see cref="UIScreen.PreLostFocus"/>
        public override void PreLostFocus()
        {
            base.PreLostFocus();

            LibraryScene.BookPage.bRenderingDoublePages = false;
        }

        /// <see cref="UIScreen.PostGainedFocus"/>
        public override void PostGainedFocus()
        {
            base.PostGainedFocus();

            UpdateDescription();

            // Don't disable campaign if you are coming back from the options screen.
            InversionUserInterface invInterface = (InversionUserInterface)Owner;
            // Campaign mode is disabled and SetRandomFreePlayOptions is called with null only when
            // no game is active and none is launching.
            if (!invInterface.bGameActive && !invInterface.bGameLaunching)
            {
                invInterface.DisableCampaign();
                invInterface.SetRandomFreePlayOptions(null);
            }
        }

        /// <summary>
        /// Handles selecting the game type.
        /// </summary>
        /// <returns>True if the event was handled</returns>
        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            // The screen-name check means only "Team" screens take this event; on any other screen
            // it goes to the base handler.
            if (e.Name.Equals("ScreenSpecialAction") && Name.Contains("Team")) // We're easter eggin here
            {
                // If GetItem already finds the button, an earlier press added it, so no second
                // spacer or button is inserted.
                UITextButton teamButtonToInsert = (UITextButton)GetItem(SoccerButtonName);
                if (teamButtonToInsert == null)
                {
                    UIItemGroup teamGroup = GetGroup("TeamGameTypesGroup");
                    if (teamGroup != null)
                    {
                        // The spacer is added before the button, so in the group it comes ahead of
                        // the new button.
                        AddNamedItemToGroup(SpacerLabelName, teamGroup);
                        teamButtonToInsert = (UITextButton)(AddNamedItemToGroup(SoccerButtonName, teamGroup));
                    }
                }

                if (teamButtonToInsert != null)
                {
                    // Copies the group's unselected colour onto the button so it looks like its
                    // neighbours when it is not selected.
                    teamButtonToInsert.UnselectedColor = teamButtonToInsert.Group.UnselectedColor;
                }

                HideSecretButtonHint();

                // The event counts as handled even when the group is missing and nothing was
                // added.
                return true;
            }

            return base.HandleInputEvent(e);
        }

        /// <summary>
        /// Hides the little hint icon
        /// </summary>
        private void HideSecretButtonHint()
        {
            // The IsVisible check makes repeat calls do nothing. Only the text is null-checked;
            // the image is created in the same block, so it exists whenever the text does.
            // bAutoVisible is cleared before the items are hidden.
            if (this.SecretButtonHintText != null && this.SecretButtonHintText.IsVisible)
            {
                this.SecretButtonHintText.bAutoVisible = false;
                this.SecretButtonHintImage.bAutoVisible = false;
                this.SecretButtonHintImage.SetVisibility(false);
                this.SecretButtonHintText.SetVisibility(false);
            }
        }

        /// <see cref="UIScreen.Update"/>
        public override void Update(GameTime time)
        {
            base.Update(time);

            // Refreshed every frame, so the description follows selection changes without any
            // selection callback.
            UpdateDescription();
            if (this.Owner.ActiveScreen == this)
            {
                var secret_button = (UITextButton)GetItem(SoccerButtonName);
                // Moving the selection onto the extra button also resets its colour and hides the
                // hint, just as the special action does.
                if (secret_button != null && GetSelectedItem() == secret_button)
                {
                    secret_button.UnselectedColor = secret_button.Group.UnselectedColor;
                    HideSecretButtonHint();
                }
            }
        }

        /// <summary>
        /// Updates the text of the label showing the currently selected game description.
        /// </summary>
        private void UpdateDescription()
        {
            // Update can run before PreGainedFocus has created the label.
            if (GameTypeDescriptionLabel == null) { return; }

            UITextButton button = GetSelectedItem() as UITextButton;

            // No selection, or a selected item that is not a UITextButton, clears the description.
            if (button == null) { GameTypeDescriptionLabel.Text = ""; return; }

            string name = button.Name;
            // The checks run in order and the first match wins, so a name containing both "King"
            // and "Flag" gets the King text; a name matching none, such as "Soccer", clears it.
            if (name.Contains("Deathmatch"))
            {
                GameTypeDescriptionLabel.Text = "Deathmatch Description";
            }
            else if (name.Contains("Standing"))
            {
                GameTypeDescriptionLabel.Text = "Last Man Standing Description";
            }
            else if (name.Contains("King"))
            {
                GameTypeDescriptionLabel.Text = "Long Live the King Description";
            }
            else if (name.Contains("Flag"))
            {
                GameTypeDescriptionLabel.Text = "Capture the Quill Description";
            }
            else
            {
                GameTypeDescriptionLabel.Text = "";
            }
        }
    }
}
