/*
 * Two helpers walk local players One through Four and skip users that are missing or inactive. One
 * turns every UI input handler of each user on or off. The other enables or disables each user's
 * replay controller according to a bit mask.
 */
using GameWork;
using GameWork.Input;
using GameWork.UI;

using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public static class GameUtils
    {
        public static void SetUIInputEnable(bool bEnabled)
        {
            for(PlayerIndex playerIndex = PlayerIndex.One;
                playerIndex <= PlayerIndex.Four;
                playerIndex++)
            {
                LocalUser user = LocalUser.GetUser(playerIndex);
                if(user == null || user.IsActive() == false)
                {
                    continue;
                }

                for(int inputReceiverIndex = 0;
                    inputReceiverIndex < user.GetNumInputReceivers();
                    inputReceiverIndex++)
                {
                    InputReceiver inputReceiver = user.GetInputReceiver(inputReceiverIndex);
                    // Only UserInterfaceInputHandler receivers are toggled; other receivers keep
                    // their state.
                    if(inputReceiver is UserInterfaceInputHandler)
                    {
                        inputReceiver.SetEnabled(bEnabled);
                    }
                }
            }
        }

        public static void SetReplayControllerEnable(ReplaySystem replaySys, uint enableMask)
        {
            for(PlayerIndex playerIndex = PlayerIndex.One;
                playerIndex <= PlayerIndex.Four;
                playerIndex++)
            {
                LocalUser user = LocalUser.GetUser(playerIndex);
                if(user == null || user.IsActive() == false)
                {
                    continue;
                }

                ReplayController controller = user.GetInputReceiver<ReplayController>();
                if(controller != null)
                {
                    // The bit index is the PlayerIndex value, with One at 0. A mask of 5 (binary
                    // 0101) enables One and Three and disables Two and Four. Users without a
                    // replay controller, and missing or inactive users, are left unchanged.
                    int playerEnableFlag = 1 << (int)playerIndex;
                    if((enableMask & playerEnableFlag) != 0)
                    {
                        controller.Enable(replaySys);
                    }
                    else
                    {
                        controller.Disable();
                    }
                }
            }
        }
    }
}
