/*
 * This is the main front-end menu screen of the library-book UI. Its constructor registers a cheat
 * sequence (next, next, previous, previous, special action) that fires the ToggleCampaignSkip
 * callback. Input handling swallows PopScreen. On an Activate while the first-time flag is set, it
 * switches to a gamepad recommendation screen unless the press came from a controller the owner is
 * using. Gaining focus turns on custom left-page rendering and, when no game is active, launching
 * or selecting an arena, disables the campaign and randomizes free-play options; losing focus
 * turns that rendering off. While this is the active screen, each update sets the previous book
 * page's backside to a group photo once the scene is initialized, and cancels betting.
 */
using GameWork.Audio;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Serialization;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.UI;
using GameWork.Localization;
using Microsoft.Xna.Framework;
using GameWork.Callbacks;

namespace Inversion2D.UI
{
    public class UIFrontEndMainScreen : UIScreen
    {
        public UIFrontEndMainScreen(UIScreenArchetype arch, UserInterface owner) : base(arch, owner)
        {
            AddCheatSequence(new CheatSequence
            {
                Sequence = new []{ "NextValue", "NextValue", "PreviousValue", "PreviousValue", "ScreenSpecialAction" },
                Callback = "ToggleCampaignSkip",
                SequenceIndex = 0,
            });
        }

        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            switch (e.Name)
            {
                case "PopScreen":
                    // we don't support popping this screen with the back button
                    return true;
                case "Activate":
                    if (InversionUserInterface.bFirstTimeUI)
                    {
                        // The recommendation shows when the owner isn't using a controller for
                        // that player or the triggering button isn't controller input. The flag is
                        // cleared only on that path, so a genuine controller press falls through
                        // to the base handler and leaves it set for a later Activate.
                        if (!Owner.IsUsingController((int)e.Player) || !PlayerInputState.IsControllerInput(e.InstigatingButton))
                        {
                            Owner.PushScreen("GamepadRecommendationScreen", null);
                            InversionUserInterface.bFirstTimeUI = false;
                            return true;
                        }
                    }
                    break;
            }

            return base.HandleInputEvent(e);
        }

        public override void PostGainedFocus()
        {
            base.PostGainedFocus();
            LibraryScene.BookPage.bCustomLeftPageRendering = true;

            InversionUserInterface IOwner = (InversionUserInterface)Owner;
            if (!IOwner.bGameActive && !IOwner.bGameLaunching && !IOwner.bSelectingArena)
            {
                IOwner.DisableCampaign();
                IOwner.SetRandomFreePlayOptions(null);
            }
        }

        public override void PreLostFocus()
        {
            base.PreLostFocus();
            LibraryScene.BookPage.bCustomLeftPageRendering = false;
        }

        public override void Update(Microsoft.Xna.Framework.GameTime time)
        {
            base.Update(time);

            if (this == Owner.ActiveScreen)
            {
                InversionUserInterface IOwner = (InversionUserInterface)Owner;
                LibraryScene Scene = IOwner.LibraryScene;
                if (Scene.IsInitialized())
                {
                    LibraryScene.Book Book = Scene.GetCurrentBook();
                    Matrix BacksideTexTransform = LibraryScene.BookPage.ComputeSecondaryTextureTransform(false);
                    Book.Pages[Book.PrevPageIndex].SetBacksideTexture("UI/PaperboundCharsGroupPhoto", BacksideTexTransform);
                }

                // characters aren't available in character select if we go back here, so cancel any awarded match winnings
                IOwner.CancelBetting();
            }
        }

        public static void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", ExitProgram);
        }

        public static void ExitProgram(UIScreen screen, PlayerIndex player)
        {
            // The exit is requested by sending a message tagged for the UI thread rather than by
            // shutting down directly.
            var Message = new ExitProgramMessage(EThreadID.UI);
            ThreadMessageManager.GetManager().SendMessage(Message);
        }
    }
}
