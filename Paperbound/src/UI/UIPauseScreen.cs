/*
 * Pause screen that turns the PopScreen input into an unpause request when its archetype allows
 * popping, and offers static UI callbacks for unpausing, dropping logged-out players, restarting a
 * checkpoint or level, and exiting. StaticInit registers these callbacks under "UI". The callbacks
 * act by sending thread messages, and the two restart callbacks also pop the current screen.
 */
using GameWork;
using GameWork.UI;
using GameWork.Input;

using Microsoft.Xna.Framework;

using GameWork.Callbacks;
using GameWork.Threading;
using GameWork.Threading.Messages;
using Inversion2D.ThreadMessages;

namespace Inversion2D.UI
{
    public class UIPauseScreen : UIScreen
    {
        public bool bAllowPopping;

        public UIPauseScreen(UIPauseScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {
            bAllowPopping = arch.AllowPopping;
        }

        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            string eventName = e.Name;
            // PopScreen is always consumed here, so the base screen never handles it; when popping
            // is disallowed the input does nothing.
            switch (eventName)
            {
                case "PopScreen":
                {
                    if (bAllowPopping)//this isn't getting locked on 360
                    {
                        UnpauseGame();
                    }
                    return true;
                }
            }

            return base.HandleInputEvent(e);
        }


        private static void UnpauseGame()
        {
            // Unpausing is requested from the UI thread through a PauseMessage rather than done
            // here.
            PauseMessage unpause = new PauseMessage(EPauseAction.Unpause, EThreadID.UI, -1);
            ThreadMessageManager.GetManager().SendMessage(unpause);
        }

        //=====================================
        //automatic callbacks
        public static void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", UnpauseGame);
            CallbackManager.GetManager().RegisterUICallback("UI", UnpauseGameAndRemoveLoggedOutPlayers);

            CallbackManager.GetManager().RegisterUICallback("UI", RestartCheckpoint);
            CallbackManager.GetManager().RegisterUICallback("UI", RestartLevel);
            CallbackManager.GetManager().RegisterUICallback("UI", ExitGame);
        }

        public static void UnpauseGame(UIScreen screen, PlayerIndex player)
        {
            UnpauseGame();
        }

        public static void UnpauseGameAndRemoveLoggedOutPlayers(UIScreen screen, PlayerIndex player)
        {
            // Logged-out players are removed on the simulation side, then the disconnect pause
            // screen is popped, then the game is unpaused, all sent as messages in that order.
            GenericMessage populateMessage = new GenericMessage("RemoveLoggedOutPlayers", null, EThreadID.UI, EThreadID.Simulation);
            ThreadMessageManager.GetManager().SendMessage(populateMessage);

            UIPopScreenMessage popDisconnectScreen = new UIPopScreenMessage((int)EThreadID.UI, "ControllerDisconnectedPauseScreen", true, false);
            ThreadMessageManager.GetManager().SendMessage(popDisconnectScreen);

            UnpauseGame();
        }

        public static void RestartCheckpoint(UIScreen screen, PlayerIndex player)
        {
            // RestartCheckpoint and RestartLevel differ only in the flag given to
            // UIKillPlayerMessage: false here, true there.
            ThreadMessageManager.GetManager().SendMessage(new UIKillPlayerMessage(player, false));
            
            screen.Owner.PopScreen();
        }

        public static void RestartLevel(UIScreen screen, PlayerIndex player)
        {
            ThreadMessageManager.GetManager().SendMessage(new UIKillPlayerMessage(player, true));

            screen.Owner.PopScreen();
        }

        public static void ExitGame(UIScreen screen, PlayerIndex player)
        {
            // Exiting only sends a message and, unlike the restarts, leaves the screen stack
            // untouched.
            ThreadMessageManager.GetManager().SendMessage(new UIExitGameMessage());
        }
    }
}
