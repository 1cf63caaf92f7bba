/*
 * Thread message of type UIExitGame between the UI and simulation threads, with no payload.
 */
using GameWork.Threading;

namespace Inversion2D.ThreadMessages
{
    public class UIExitGameMessage : ThreadMessage
    {
        public UIExitGameMessage() : base((int)EThreadMessageTypes.UIExitGame, (int)EThreadID.UI, (int)EThreadID.Simulation)
        {
        }
    }
}
