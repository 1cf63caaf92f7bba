/*
 * Adapts a UserInterface to the InputReceiver interface by forwarding input events and button
 * presses straight to it.
 */
using GameWork.Input;

namespace GameWork
{
namespace UI
{
    public class UserInterfaceInputHandler : InputReceiver
    {
        #region Member Variables
        public readonly UserInterface UI;
        #endregion

        public UserInterfaceInputHandler( UserInterface ui )
        {
            UI = ui;
        }

        #region InputReceiver implementation
        /// <summary>
        /// Returns whatever the interface reports, which tells the input system whether the event
        /// was handled.
        /// </summary>
        public override bool HandleEvent( InputReceiverEvent e )
        {
            return UI.HandleInputEvent( e );
        }
        public override void OnButtonPressed( int button )
        {
            UI.OnButtonPressed( button );
        }
        #endregion
    }
}
}
