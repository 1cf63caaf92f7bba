/*
 * Presents a form for the Twitch chat bot: username, a protected OAuth entry, channel name,
 * mutator voting, vote duration, winner betting and a connect or disconnect button with two status
 * lines. The screen edits its own TwitchSettings object, taken from the shared UI data stash at
 * construction. Each Update copies the widgets' values into that object and refreshes the button
 * and status from the user interface's connection state. Saving stores the object back in the
 * stash and sends a copy to the simulation thread in a SaveTwitchSettings message. Saving happens
 * on confirm, before connecting, and on losing focus when the settings are valid. The static
 * callbacks must be registered through StaticInit so that button activation names resolve to them.
 */
using System;

using GameWork;
using GameWork.Callbacks;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Threading;
using GameWork.Types;
using GameWork.UI;

using Microsoft.Xna.Framework;

namespace Inversion2D.UI
{
    public class UITwitchOptionsScreen : UIScreen
    {
        public UITwitchOptionsScreen(UIScreenArchetype arch, UserInterface owner) : base(arch, owner)
        {
            InversionUserInterface inversionUI = (InversionUserInterface)Owner;

            // GetOrCreateData makes sure a TwitchSettings exists under this key. The screen keeps
            // the result of Duplicator.Duplicate in Settings, and StashSettings later stores
            // Settings back under the same key.
            TwitchSettings globalSettings = (TwitchSettings)UIDataStash.GetOrCreateData("TwitchSettings", typeof(TwitchSettings));
            Settings = (TwitchSettings)(Duplicator.Duplicate(globalSettings, true));

            LabelColor = Color.LightGreen;

            {
                UITextLabel BotUsernameLabel = AddTextLabel("BotUsernameLabel", "TwitchBot_username", null);
                BotUsernameLabel.UnselectedColor = LabelColor;
                // Each text entry field starts from the stored value and is drawn at 80 percent of
                // its default text height, both selected and unselected.
                UsernameField = AddTextEntryField("BotUsername", Settings.ChatbotUsername, 0, null);
                UsernameField.SelectedTextHeight = UsernameField.SelectedTextHeight * 0.8f;
                UsernameField.UnselectedTextHeight = UsernameField.UnselectedTextHeight * 0.8f;
            }

            {
                AddNamedItem("EmptyStringSmall");

                UITextLabel Bot_oauth_label = AddTextLabel("Bot_oauth_label", "TwitchBot_oauth", null);
                Bot_oauth_label.UnselectedColor = LabelColor;
                OauthField = AddTextEntryField("oauthCode", Settings.ChatbotOauth, 0, null);
                // The OAuth field is marked protected and limited to 0.8 of the screen width for
                // multi-line wrapping.
                OauthField.IsProtected = true;
                OauthField.MultiLineMaxWidth = 0.8f;
                OauthField.SelectedTextHeight = OauthField.SelectedTextHeight * 0.8f;
                OauthField.UnselectedTextHeight = OauthField.UnselectedTextHeight * 0.8f;
            }

            {
                AddNamedItem("EmptyStringSmall");

                UITextLabel Twitch_channel_name = AddTextLabel("Twitch_channel_name", "TwitchBot_Channel", null);
                Twitch_channel_name.UnselectedColor = LabelColor;
                ChannelField = AddTextEntryField("channel_name", Settings.ChannelName, 0, null);
                ChannelField.SelectedTextHeight = ChannelField.SelectedTextHeight * 0.8f;
                ChannelField.UnselectedTextHeight = ChannelField.UnselectedTextHeight * 0.8f;
                
            }

            AddNamedItem("EmptyStringSmall");

            Type type = Settings.GetType();

            // Yes/no selectors use index 1 for yes and 0 for no, matching the 1 == GetValue() test
            // in CopyUserDataToSettings.
            MutatorVotingButton = new UIEnumSelectorButton(new UIEnumSelectorButtonDesc()
            {
                Name = "EnableMutatorVoting",
                bShowName = true,
                Enum = "EYesNo",
                SelectedColor = SelectedColor,
                UnselectedColor = UnselectedColor,
                SelectedTextHeight = SelectedTextHeight,
                UnselectedTextHeight = UnselectedTextHeight
            }, this);

            AddItem(MutatorVotingButton);

            MutatorVotingButton.SetValue(Settings.EnableMutatorVoting ? 1 : 0);


            // Vote duration is an integer button bound by reflection to the VoteDuration field of
            // Settings and clamped to the range 15 to 60.
            VoteDurationButton = AddIntButton(type.GetField("VoteDuration"), Settings, null, true);
            VoteDurationButton.MinimumValue = 15;
            VoteDurationButton.MaximumValue = 60;


            WinnerBettingButton = new UIEnumSelectorButton(new UIEnumSelectorButtonDesc()
            {
                Name = "EnableWinnerBetting",
                bShowName = true,
                Enum = "EYesNo",
                SelectedColor = SelectedColor,
                UnselectedColor = UnselectedColor,
                SelectedTextHeight = SelectedTextHeight,
                UnselectedTextHeight = UnselectedTextHeight
            }, this);

            AddItem(WinnerBettingButton);

            WinnerBettingButton.SetValue(Settings.EnableWinnerBetting ? 1 : 0);



            AddNamedItem("EmptyString");

            // The activation callback is looked up by the name TwitchConnectDisconnect, so
            // StaticInit must have registered that method.
            ConnectButton = new UITextButton(new UITextButtonDesc()
            {
                Text = "Connect_Action",
                Name = "ConnectToTwitch",
                SelectedTextHeight = SelectedTextHeight,
                UnselectedTextHeight = UnselectedTextHeight,
                ActivationCallback = "TwitchConnectDisconnect"
            }, this); ;

            AddItem(ConnectButton);

            // First status line, showing the user interface's connection description or a prompt
            // to fill in every field.
            UITextLabel StatusIndicator = new UITextLabel(new UITextLabelDesc()
                {
                    Text = inversionUI.GetTwitchStatusDescription(),
                    Name = "ConnectionStatus",
                    UnselectedColor = Color.DarkGray,
                    UnselectedTextHeight = UnselectedTextHeight * 0.5f,
                    ActivationCallback = "ConnectToTwitch",
                    Location = new Vector2(0.5f, 0.82f)
               }, this);

            this.StatusIndicator = StatusIndicator;
            AddItem(StatusIndicator);

            // Second status line, just below the first, which Update fills with the error message
            // only after a failed connection.
            UITextLabel StatusIndicator2 = new UITextLabel(new UITextLabelDesc()
            {
                Text = "",
                Name = "ConnectionStatus",
                UnselectedColor = Color.DarkGray,
                UnselectedTextHeight = UnselectedTextHeight * 0.5f,
                ActivationCallback = "ConnectToTwitch",
                Location = new Vector2(0.5f, 0.84f)
            }, this);

            this.StatusIndicator2 = StatusIndicator2;
            AddItem(StatusIndicator2);

            SelectNextItem();
        }

        /// <summary>
        /// Leaving the screen saves only settings that pass IsValid; invalid edits stay in this
        /// screen's Settings object and are not stashed.
        /// </summary>
        public override void PreLostFocus()
        {
            base.PreLostFocus();

            TwitchSettings settings = GetSettings();


            if (settings.IsValid())
            {
                SaveSettingsToDisk();
            }
        }

        /// <summary>
        /// Runs every frame: copies the widget values into Settings, then derives the button label,
        /// whether it can be selected, its colours and both status lines from the current
        /// connection status.
        /// </summary>
        public override void Update(GameTime time)
        {
            base.Update(time);

            TwitchSettings settings = GetSettings();

            CopyUserDataToSettings(settings);

            InversionUserInterface inversionUI = (InversionUserInterface)Owner;

            ETwitchConnectionStatus status = inversionUI.TwitchStatus;

            // Any status other than not connected or failed counts as connected or in progress, so
            // the button offers disconnect.
            bool bIsDisconnectedOrFailed = status == ETwitchConnectionStatus.NotConnected || status == ETwitchConnectionStatus.ConnectionFailed;

            

            if (bIsDisconnectedOrFailed)
            {
                ConnectButton.Text = "Connect_Action";
                // Connecting is offered only when the settings are valid, while disconnecting is
                // always allowed.
                ConnectButton.bSelectable = settings.IsValid();
            }
            else
            {
                ConnectButton.Text = "Disconnect_Action";
                ConnectButton.bSelectable = true;
            }

            if (ConnectButton.bSelectable)
            {
                ConnectButton.UnselectedColor = UnselectedColor;
                ConnectButton.SelectedColor = SelectedColor;
            }
            else
            {
                ConnectButton.UnselectedColor = Color.DarkGray;
                ConnectButton.SelectedColor = Color.DarkGray;
            }

            // The red prompt appears only when disconnected with incomplete settings; otherwise
            // the user interface's status description is shown in grey.
            if (bIsDisconnectedOrFailed && !settings.IsValid())
            {
                StatusIndicator.Text = "Enter_All_Fields";
                StatusIndicator.UnselectedColor = new Color(255, 100, 100, 255);
            }
            else
            {
                StatusIndicator.Text = inversionUI.GetTwitchStatusDescription();
                StatusIndicator.UnselectedColor = Color.DarkGray;
            }

            // The error text shows only while the status is ConnectionFailed and is cleared in
            // every other state.
            if (status == ETwitchConnectionStatus.ConnectionFailed)
            {
                StatusIndicator2.Text = inversionUI.TwitchErrMsg;
            }
            else
            {
                StatusIndicator2.Text = "";
            }

        }

        /// <summary>
        /// Registers the two UI callbacks under the "UI" group so that activation names in item
        /// descriptions can reach them.
        /// </summary>
        public static void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", ConfirmTwitchSettings);
            CallbackManager.GetManager().RegisterUICallback("UI", TwitchConnectDisconnect);
        }

        static void ConfirmTwitchSettings(UIScreen screen, PlayerIndex player)
        {
            UITwitchOptionsScreen settingsScreen = (UITwitchOptionsScreen)screen;

            settingsScreen.SaveSettingsToDisk();
        }

        /// <summary>
        /// Shared handler for the connect/disconnect button.
        /// </summary>
        static void TwitchConnectDisconnect(UIScreen screen, PlayerIndex player)
        {
            InversionUserInterface gameUI = (InversionUserInterface)screen.Owner;
            TwitchChatClient chatClient = TwitchChatClient.TheTwitchClient;

            UITwitchOptionsScreen optionsScreen = (UITwitchOptionsScreen)screen;
            TwitchSettings settings = optionsScreen.GetSettings();

            // If we want to connect
            if (optionsScreen.ConnectButton.Text == "Connect_Action")
            {
                // The branch depends on the button text, which Update sets from the live
                // connection status; a connect attempt resets the attempt counter to 0.
                gameUI.TwitchConnectAttemptCount = 0;

                if (settings.IsValid())
                {
                    // Saves first, so the connect uses the settings just typed.
                    ConfirmTwitchSettings(screen, player);
                    optionsScreen.ConnectChatBot();
                }
                else
                {
                    ((InversionUserInterface)screen.Owner).FailTwitchConnection();
                }
            }
            else
            {
                // The disconnect branch sets the attempt counter to int.MaxValue before telling
                // the shared chat client to disconnect.
                gameUI.TwitchConnectAttemptCount = int.MaxValue;
                chatClient.Disconnect();
            }
        }

        private TwitchSettings GetSettings()
        {
            return Settings;
        }

        /// <summary>
        /// Casts the callback's screen to this type and calls ConnectChatBot on it.
        /// </summary>
        static void Disconnect(UIScreen screen, PlayerIndex player)
        {
            UITwitchOptionsScreen optionsScreen = (UITwitchOptionsScreen)screen;

            optionsScreen.ConnectChatBot();
        }

        /// <summary>
        /// Stashes the current widget values first, then sends a duplicate of the settings to the
        /// simulation thread.
        /// </summary>
        private void SaveSettingsToDisk()
        {
            TwitchSettings profile = StashSettings();

            // This just has to have no references to render data - if it has references to Sprites it will crash during serialization
            TwitchSettings settingsDup = (TwitchSettings)Duplicator.Duplicate(profile, false);

            ThreadMessageManager.GetManager().SendMessage(new GameWork.Threading.Messages.GenericMessage("SaveTwitchSettings", settingsDup, EThreadID.UI, EThreadID.Simulation));
        }

        /// <summary>
        /// Copies the widget values into Settings and stores that object in the UI data stash under
        /// "TwitchSettings".
        /// </summary>
        private TwitchSettings StashSettings()
        {
            TwitchSettings settings = GetSettings();
            CopyUserDataToSettings(settings);
            UIDataStash.SetData("TwitchSettings", settings);
            return settings;
        }

        /// <summary>
        /// The yes/no selectors map index 1 to true, and vote duration takes the integer button's
        /// current value.
        /// </summary>
        private void CopyUserDataToSettings(TwitchSettings settings)
        {
            settings.ChatbotUsername = UsernameField.Value;
            settings.ChatbotOauth = OauthField.Value;
            settings.ChannelName = ChannelField.Value;
            settings.EnableMutatorVoting = (1 == MutatorVotingButton.GetValue());
            settings.VoteDuration = VoteDurationButton.CurrentValue;
            settings.EnableWinnerBetting = (1 == WinnerBettingButton.GetValue());
        }

        /// <summary>
        /// Hands the connection request to the owning user interface.
        /// </summary>
        void ConnectChatBot()
        {
            InversionUserInterface inversionUI = ((InversionUserInterface)Owner);

            inversionUI.ConnectTwitchChatBot();
        }

        private UITextEntryField UsernameField = null;

        private UITextEntryField OauthField = null;

        private UITextEntryField ChannelField = null;

        private UIEnumSelectorButton MutatorVotingButton = null;

        private UIIntegerValueSelectButton VoteDurationButton = null;

        private UIEnumSelectorButton WinnerBettingButton = null;

        private UITextButton ConnectButton = null;

        private UITextLabel StatusIndicator = null;
        private UITextLabel StatusIndicator2 = null;

        /// <summary>
        /// This screen's working settings object, filled from the widgets each Update and stored
        /// back by StashSettings.
        /// </summary>
        private TwitchSettings Settings = null;

        private Color LabelColor;
    }
}
