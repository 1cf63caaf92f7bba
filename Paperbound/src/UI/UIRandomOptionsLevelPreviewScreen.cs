/*
 * Previews the level for the random-options metagame. On focus and before launch, it sends the
 * current challenge's launch parameters to the sim thread. When a match exits, it has the metagame
 * set up the next challenge. It then waits two seconds, counted only while the screen is active,
 * before selecting that challenge's arena.
 */
using Microsoft.Xna.Framework;
using GameWork;
using Inversion2D;
using Inversion2D.MainLoop;
using Inversion2D.Physics;
using Inversion2D.GameLaunching;


namespace Inversion2D.UI
{
    public class UIRandomOptionsLevelPreviewScreen : UICampaignLevelPreviewScreen
    {
        /// <summary>
        /// Sets how long, in seconds, to wait after a match exits before the next arena is
        /// selected.
        /// </summary>
        private float ArenaSelectionCountdownDuration = 2f;
        private float ArenaSelectionCountdownTimer = 0f;

        public UIRandomOptionsLevelPreviewScreen(UILevelPreviewScreenArchetype arch, GameWork.UI.UserInterface owner) : base(arch, owner)
        {
            MutatorIconHeight = 0.125f;
        }

        public override void PreGainedFocus()
        {
            base.PreGainedFocus();

            SendChallengeToSimThread();
        }
        public override void PostLostFocus()
        {
            base.PostLostFocus();
        }

        public override void Update(GameTime time)
        {
            base.Update(time);

            if (this == Owner.ActiveScreen)
            {
                // The timer is above zero only after OnMatchExited. For example, starting from 2
                // and losing about 0.0167 per update, it runs out after roughly 120 active
                // updates.
                if (ArenaSelectionCountdownTimer > 0)
                {
                    float elapsedTime = ((float)time.ElapsedGameTime.TotalMilliseconds / 1000f);
                    ArenaSelectionCountdownTimer -= elapsedTime;

                    if (ArenaSelectionCountdownTimer <= 0)
                    {
                        InversionUserInterface ui = (InversionUserInterface)Owner;
                        RandomOptionsMetagame ro_mg = (RandomOptionsMetagame)(ui.GetMetagame());
                        // Selects the arena of the challenge that SetupChallenge prepared in
                        // OnMatchExited.
                        ui.SelectArena(ro_mg.GetCurrentChallenge().Arena);
                    }
                }
            }
        }

        protected override void PreLaunchGame()
        {
            SendChallengeToSimThread();
        }

        protected override void SendChallengeToSimThread()
        {
            // The base class sends its data first. The current challenge's launch parameters are
            // then stored on InversionUserInterface and sent to the sim thread.
            base.SendChallengeToSimThread();

            InversionUserInterface ui = (InversionUserInterface)Owner;
            RandomOptionsMetagame ro_mg = (RandomOptionsMetagame)(ui.GetMetagame());
            GameLaunchParameters launchParams = ro_mg.GetCurrentChallenge().LaunchParams;

            InversionUserInterface.SetGameLaunchParameters(launchParams);
            UIUtilityFunctions.SendLaunchParamsToSimThread(launchParams);
        }

        public override void OnMatchExited()
        {
            base.OnMatchExited();// important to make sure simulation is ended before moving on!!!

            InversionUserInterface ui = (InversionUserInterface)Owner;
            RandomOptionsMetagame ro_mg = (RandomOptionsMetagame)(ui.GetMetagame());

            // The next challenge is prepared right away, but its arena is only selected in Update,
            // once the timer set below runs out.
            ro_mg.SetupChallenge();

            // we have to wait a little bit for the simulation to shut down and change over to the next one we want.
            // Otherwise it overwrites it.  A hack.
            ArenaSelectionCountdownTimer = ArenaSelectionCountdownDuration;
        }
    }
}
