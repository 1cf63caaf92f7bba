/*
 * Thread message of type GameLaunch between the UI and simulation threads, carrying the launch
 * parameters passed to its constructor.
 */
using GameWork.Threading;

namespace Inversion2D.ThreadMessages
{
    public class UILaunchGameMessage : ThreadMessage
    {
        public GameLaunching.GameLaunchParameters LaunchParams;

        public UILaunchGameMessage(GameLaunching.GameLaunchParameters glp) : base((int)EThreadMessageTypes.GameLaunch, (int)EThreadID.UI, (int)EThreadID.Simulation)
        {
            LaunchParams = glp;
        }
    }
}
