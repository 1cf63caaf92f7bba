using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.UI;
using GameWork.Input;

namespace Inversion2D.UI
{
    public class UIRoundCompleteScreen : UIScreen
    {
        private bool bBettingBegan;

        public UIRoundCompleteScreen(UIScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {
        }

        /// <summary>
        /// Sets the colors of the winner label.
        /// </summary>
        public override void PreGainedFocus()
        {
            base.PreGainedFocus();

            // Both colors are set to the winning team color so the label looks the same whether or
            // not it is selected.
            UITextButton winnerLabel = (UITextButton)GetItem("WinnerLabel");
            GameResults results = (GameResults)UIDataStash.GetData("DeathmatchGameResults", typeof(GameResults));
            winnerLabel.SelectedColor = results.WinningTeamColor;
            winnerLabel.UnselectedColor = results.WinningTeamColor;
        }

        /// <summary>
        /// Updates betting
        /// </summary>
        /// <param name="time"></param>
        public override void Update(GameTime time)
        {
            base.Update(time);

            UpdateBetting();
        }

        /// <summary>
        /// Begins betting once this screen is active.
        /// </summary>
        protected virtual void UpdateBetting()
        {
            // Check if this screen is currently active and betting hasn't begun
            if (!bBettingBegan && (Owner.ActiveScreen == this))
            {
                InversionUserInterface invUI = (InversionUserInterface)Owner;
                // BeginBettingConditional can return false, so the call is retried each frame
                // while this screen stays active; once it returns true the flag stops further
                // attempts for this screen's lifetime.
                bBettingBegan = invUI.BeginBettingConditional(1000000f);
            }
        }
    }
}
