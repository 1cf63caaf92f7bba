/*
 * Shows the end-of-match result. StaticInit registers two UI callbacks in the "UI" category, and
 * it must run before they can be found through the callback manager. One callback writes the
 * winner statement from the "DeathmatchGameResults" stash entry into "WinnerLabel" and, for
 * capture-the-flag or soccer, moves the label's group. The other tells the simulation thread to
 * start a round and then pops every screen. Animate re-applies the winning team colour each frame.
 */
using Microsoft.Xna.Framework;
using GameWork.UI;
using GameWork.Callbacks;
using GameWork.Threading;
using GameWork.Threading.Messages;

namespace Inversion2D.UI
{
    public class UIMultiplayerGameCompleteScreen : UIScreen
    {
        public UIMultiplayerGameCompleteScreen(UIScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {
        }

        public override void Animate(GameTime time)
        {
            base.Animate(time);

            //Update every frame to apply the winning team color
            UITextButton winnerLabel = (UITextButton)GetItem("WinnerLabel");
            // The results are looked up every frame rather than cached, so the colour always
            // follows what is currently stashed.
            GameResults results = (GameResults)UIDataStash.GetData("DeathmatchGameResults", typeof(GameResults));
            winnerLabel.SelectedColor = results.WinningTeamColor;
            winnerLabel.UnselectedColor = results.WinningTeamColor;
        }

        public static void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", OnDeathmatchCompleteScreenActivated);
            CallbackManager.GetManager().RegisterUICallback("UI", StartGameRound);
        }

        public static void OnDeathmatchCompleteScreenActivated(UIScreen screen, Microsoft.Xna.Framework.PlayerIndex player)
        {
            UITextButton winnerLabel = (UITextButton)screen.GetItem("WinnerLabel");

            GameResults results = (GameResults)UIDataStash.GetData("DeathmatchGameResults", typeof(GameResults));

            winnerLabel.Text = results.GetWinnerStatement();

            Inversion2D.GameLaunching.GameLaunchParameters parms = InversionUserInterface.GetGameLaunchParameters();

            // For either of these game types the label's group is moved to (0.5, 0.65).
            if ((parms.GameType == Inversion2D.GameLaunching.EGameType.CaptureTheFlag) || (parms.GameType == Inversion2D.GameLaunching.EGameType.Soccer))
            {
                winnerLabel.Group.SetPosition(new Vector2(0.5f, 0.65f));
            }
        }

        public static void StartGameRound(UIScreen screen, Microsoft.Xna.Framework.PlayerIndex player)
        {
            // The message goes from the UI thread to the simulation thread before the screens are
            // popped.
            GenericMessage mssg = new GameWork.Threading.Messages.GenericMessage("startround", "", EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(mssg);

            screen.Owner.PopAllScreens();
        }
    }
}
