/*
 * Turns one user's input into simulation messages. "Join" asks the simulation to add this user.
 * Pausing happens either on a single press or after a timed hold, depending on the
 * HoldStartToPause setting. The hold path needs HandleEvent to flag the button while it is held
 * and Update to run once per frame afterwards, because Update clears that flag.
 */
using GameWork;
using GameWork.Input;
using GameWork.Threading;
using GameWork.Threading.Messages;

namespace Inversion2D
{
    /// <summary>
    /// Handles a single user's join and pause input.
    /// </summary>
    public class UserHUDController : InputReceiver
    {
        public bool bPaused;
        public readonly int UserIndex;
        private bool bHoldToPauseDepressedThisFrame;
        private float HoldToPauseElapsedTime;
        /// <summary>
        /// Measured in the same units as the deltaTime passed to Update; at 0.016 per frame, about
        /// 63 frames of holding are needed to exceed 1.
        /// </summary>
        private float HoldToPauseTimeThreshold = 1f;

        public UserHUDController(int userIndex)
        {
            UserIndex = userIndex;
        }

        public override bool ShouldAutoActivate()
        {
            return false;
        }

        public override bool HandleEvent(InputReceiverEvent e)
        {
            InversionInputConfig inputConfig = (InversionInputConfig)EngineGlobalSettings.InputSettings;

            switch (e.Name)
            {
                case "Join":
                    // The user index is sent as the message text.
                    GenericMessage mssg = new GenericMessage("addplayer", UserIndex.ToString(), EThreadID.Simulation, EThreadID.Simulation, false);
                    ThreadMessageManager.GetManager().SendMessage(mssg);
                    return true;

                case "Pause":
                    // Both pause events are consumed whatever the setting, but only the path
                    // matching the setting pauses.
                    if (inputConfig.HoldStartToPause == EYesNo.No)
                    {
                        PauseGame();
                    }
                    return true;

                case "HoldToPause":
                    if (EYesNo.Yes == inputConfig.HoldStartToPause)
                    {
                        bHoldToPauseDepressedThisFrame = true;
                    }
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the pause message for this user.
        /// </summary>
        private void PauseGame()
        {
            PauseMessage mssg = new PauseMessage(EPauseAction.Pause, EThreadID.Simulation, UserIndex);
            ThreadMessageManager.GetManager().SendMessage(mssg);
            bPaused = true;
        }

        /// <summary>
        /// Pauses the game once the pause button has been held long enough.
        /// </summary>
        public virtual void Update(float deltaTime)
        {
            if (bHoldToPauseDepressedThisFrame)
            {
                HoldToPauseElapsedTime += deltaTime;
                if (HoldToPauseElapsedTime > HoldToPauseTimeThreshold)
                {
                    // Setting the timer to -100 stops a repeat pause while the button stays held,
                    // since it would need to climb past 1 again. Releasing the button resets it to
                    // 0.
                    HoldToPauseElapsedTime = -100f;
                    PauseGame();
                }
            }
            else
            {
                HoldToPauseElapsedTime = 0f;
            }

            // Cleared every update, so a frame with no HoldToPause event counts as released and
            // resets the timer on the next Update.
            bHoldToPauseDepressedThisFrame = false;
        }
    }
}
