/*
 * Manages the UI for choosing how many AI bots join a game and how hard they are, through a
 * container that a screen owns and drives from its focus and update hooks. On gaining focus the
 * container reloads the stored count and difficulty from InversionUserInterface. Each update
 * clamps the count so humans plus bots stay at most four, toggles selectability and grey-out
 * colours of both buttons, and recomputes layout when selectability changes. On losing focus it
 * zeroes the count if the game type has no bots, sends it to the simulation thread and stores it.
 * The buttons only exist after AddBotCountButton runs, and the other methods check for null
 * buttons before touching them.
 */
using System.Reflection;

using GameWork;
using Inversion2D;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using GameWork.Input;
using GameWork.UI;
using GameWork.Threading;
using GameWork.Threading.Messages;

namespace Inversion2D.UI
{
    public class AIBotCountButtonContainer
    {
        /// <summary>
        /// Screen the buttons are added to; Update compares it with its owner's active screen.
        /// </summary>
        private UIScreen Owner;
        public int AIBotCount;
        public UIIntegerValueSelectButton AIBotCountButton;
        public EBotDifficulty AIBotDifficulty;
        public UIEnumSelectorButton AIBotDifficultyButton;

        public AIBotCountButtonContainer(UIScreen screen)
        {
            Owner = screen;
        }

        public void AddBotCountButton(UIItemGroup buttonsGroup, bool bShowName)
        {
            GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
            Logger.Assert(GameLaunchParameters.SupportsBots(launchParams.GameType), "Trying to create bot count button when game type does not support bots");

            // Looks up the AIBotCount field by its name, so renaming that field would make
            // GetField return null.
            FieldInfo thisByReference = this.GetType().GetField("AIBotCount", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            AIBotCountButton = Owner.AddIntButton(thisByReference, this, buttonsGroup, bShowName);

            AIBotDifficultyButton = Owner.AddEnumButton("AIBotDifficulty", bShowName, typeof(EBotDifficulty), buttonsGroup);
        }

        /// <summary>
        /// Reloads count and difficulty so changes made on another screen show here; the difficulty
        /// button is hidden until Update matches its visibility to the count button's.
        /// </summary>
        public void PostGainedFocus()
        {
            //stay synced with controller selection screen
            AIBotCount = InversionUserInterface.GetAIBotCount();
            if (AIBotCountButton != null)
            {
                AIBotCountButton.SetValue(AIBotCount);
            }

            AIBotDifficulty = InversionUserInterface.GetAIBotDifficulty();
            if (AIBotDifficultyButton != null)
            {
                AIBotDifficultyButton.SetValue((int)AIBotDifficulty);
                AIBotDifficultyButton.SetVisibility(false);
            }
        }

        public void PreLostFocus()
        {
            GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
            // Game types without bot support always report zero bots, whatever the button shows.
            if ( !GameLaunchParameters.SupportsBots(launchParams.GameType) )
            {
                AIBotCount = 0;
            }

            // The count goes from the UI thread to the simulation thread, and is then stored for
            // the UI side.
            GenericMessage botCountMessage = new GenericMessage("AIBotCount", AIBotCount, EThreadID.UI, EThreadID.Simulation);
            ThreadMessageManager.GetManager().SendMessage(botCountMessage);

            InversionUserInterface.StoreAIBotCount(AIBotCount);

            // Difficulty is stored only when both buttons exist and the count button is currently
            // selectable, which Update sets from the human player count.
            if (AIBotCountButton != null && AIBotDifficultyButton != null && AIBotCountButton.IsCurrentlySelectable())
            {
                InversionUserInterface.StoreAIBotDifficulty(AIBotDifficulty);
            }
        }

        public void Update()
        {
            if (Owner == Owner.Owner.ActiveScreen && AIBotCountButton != null) // only show these buttons if this screen is currently active (not any of it's parents)
            {
                int currentPlayerCount = InversionUserInterface.GetHumanPlayerCount();
                // Four players in total: with 3 humans maxBots is 1, with 4 humans it is 0.
                int maxBots = 4 - currentPlayerCount;

                int desiredAIBotCount = MiscMath.Clamp(AIBotCountButton.CurrentValue, 0, maxBots);//clamp, can't have more than 4 total, limiting the bot count to within bounds of how many more players can join
                //sync up player count button value
                if (desiredAIBotCount != AIBotCount || desiredAIBotCount != AIBotCountButton.CurrentValue)
                {
                    // Example: with 3 humans and the button at 2, desiredAIBotCount is 1, so the
                    // field, the button and the stored count are all reset to 1.
                    AIBotCount = desiredAIBotCount;
                    AIBotCountButton.SetValue(AIBotCount);
                    InversionUserInterface.StoreAIBotCount(AIBotCount);
                }

                bool bButtonsDirty = false;//set to true if the number of selectable buttons changes
                // Read before bSelectable is changed below, so the difficulty logic later in this
                // call still sees the previous selectability.
                bool bCurrentlyAllowBotsToBeSelected = AIBotCountButton.IsCurrentlySelectable();

                //if a player count of 4 is currently selected, this button should be disabled
                bool bShouldBeSelectable = currentPlayerCount < 4;
                if ( bCurrentlyAllowBotsToBeSelected != bShouldBeSelectable )
                {
                    // Selection moves off the count button before it is disabled, so no disabled
                    // item stays selected.
                    if (bShouldBeSelectable == false && AIBotCountButton.IsSelected == true)
                    {
                        Owner.SelectNextItem();
                    }
                    AIBotCountButton.bSelectable = bShouldBeSelectable;
                    bButtonsDirty = true;
                }
                SetButtonColorsBasedOnSelectability(AIBotCountButton);


                if (AIBotDifficultyButton != null)
                {
                    //only show bot selection button if theres at least one bot
                    bool bShowDifficultyButton = AIBotDifficultyButton.IsVisible && bCurrentlyAllowBotsToBeSelected && AIBotCount > 0;
                    if (AIBotDifficultyButton.IsCurrentlySelectable() != bShowDifficultyButton)
                    {
                        AIBotDifficultyButton.bSelectable = bShowDifficultyButton;
                        bButtonsDirty = true;
                    }

                    if (bShowDifficultyButton == false && AIBotDifficultyButton.IsSelected == true)//if currently selected AND not currently selectable
                    {
                        Owner.SelectNextItem();
                    }

                    //sync bot count button visibility and bot difficulty button visibility
                    if (AIBotCountButton.IsVisible != AIBotDifficultyButton.IsVisible)
                    {
                        AIBotDifficultyButton.SetVisibility(AIBotCountButton.IsVisible);
                    }

                    // The difficulty field follows the button only while bots were selectable at
                    // the start of this update; otherwise the last value is kept.
                    if (bCurrentlyAllowBotsToBeSelected)
                    {
                        AIBotDifficulty = (EBotDifficulty)AIBotDifficultyButton.GetValue();
                    }

                    SetButtonColorsBasedOnSelectability(AIBotDifficultyButton);
                }

                // Layout is recomputed only when selectability changed, since that alters the set
                // of selectable buttons.
                if (bButtonsDirty)
                {
                    Owner.ComputeButtonLocations();
                }
            }
        }

        /// <summary>
        /// Enabled buttons take their group's colours; disabled ones keep their alpha but turn grey
        /// at 100,100,100, and the proxy colour is then set from the pair that matches the current
        /// selection state.
        /// </summary>
        private static void SetButtonColorsBasedOnSelectability(UITextButton button)
        {
            if (button.bSelectable)
            {
                button.SelectedColor = button.Group.SelectedColor;
                button.UnselectedColor = button.Group.UnselectedColor;
            }
            else
            {
                //disabled! greyed out
                button.SelectedColor = new Color(100, 100, 100, button.SelectedColor.A);
                button.UnselectedColor = new Color(100, 100, 100, button.UnselectedColor.A);

            }
            button.Proxy.Color = button.IsSelected ? button.SelectedColor : button.UnselectedColor;
        }

        /// <summary>
        /// Neither stores nor clamps the value; clamping happens in the next Update while this
        /// screen is the active one.
        /// </summary>
        public void SetAIBotCount(int botCount)
        {
            AIBotCount = botCount;
            if (AIBotCountButton != null)
            {
                AIBotCountButton.SetValue(botCount);
            }
        }
    }

    /// <summary>
    /// Screen base class that forwards focus and update hooks to its bot count container after the
    /// base screen has handled them.
    /// </summary>
    public class UIBotCountScreen : UIScreen
    {
        protected AIBotCountButtonContainer AIBotCountContainer;

        public UIBotCountScreen(UIScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {
            AIBotCountContainer = new AIBotCountButtonContainer(this);
        }

        protected void AddBotCountButton(UIItemGroup buttonsGroup, bool bShowName)
        {
            AIBotCountContainer.AddBotCountButton(buttonsGroup, bShowName);
        }

        public override void PostGainedFocus()
        {
            base.PostGainedFocus();
            AIBotCountContainer.PostGainedFocus();
        }

        public override void PreLostFocus()
        {
            base.PreLostFocus();
            AIBotCountContainer.PreLostFocus();
        }

        public override void Update(GameTime time)
        {
            base.Update(time);
            AIBotCountContainer.Update();
        }

        //==========thread messages

        public void SetAIBotCount(int botCount)
        {
            AIBotCountContainer.SetAIBotCount(botCount);
        }
    }

}
