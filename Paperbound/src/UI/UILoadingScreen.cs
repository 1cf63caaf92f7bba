/*
 * Loading screen that asks the simulation thread to load the arena and waits for an "arenaloaded"
 * reply before the player may continue. Gaining focus requests the load status, switches the book
 * page to screen dimensions and resets the hidden continue prompt and VisibleTime. Once the
 * screen's animation is done, Update sends "loadarena" one time. It shows the prompt after the
 * level is loaded and InputEnableDelay has passed. TryStartGame can be reached from input or from
 * the StartGame callback, and it only pops the screen and sends UIBeginGameMessage once that
 * prompt is visible.
 */
using System;
using System.Linq;

using GameWork;
using GameWork.Callbacks;
using GameWork.UI;
using GameWork.Threading;
using GameWork.Threading.Messages;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Inversion2D.ThreadMessages;
using GameWork.Input;

namespace Inversion2D.UI
{
    public class UILoadingScreen : UIControlsScreen
    {
        /// <summary>
        /// Set by NotifyGameThread and never cleared, so "loadarena" goes out at most once for each
        /// screen object, even if the screen regains focus.
        /// </summary>
        bool bNotifiedGameThread;
        ContinuePromptButton ContinuePrompt;
        bool bLevelLoaded;
        float VisibleTime;

        public UILoadingScreen( UIScreenArchetype arch, UserInterface owner )
            : base( arch, owner )
        {
			// Besides delaying input, this 1.5 seconds is also the minimum time Update waits after
			// the level loads before it shows the continue prompt.
			this.InputEnableDelay = 1.5f;
			bAllowChanges = false;
        }

        public override void PreGainedFocus()
        {
            // This calls the base PreGainedFocus.
            base.PreGainedFocus();
            LibraryScene.BookPage.bRenderingToScreenDimensions = true;

            GenericMessage message = new GenericMessage( "RequestLoadStatus", null, EThreadID.UI, EThreadID.Simulation ); 
            ThreadMessageManager.GetManager().SendMessage( message );
        }

        public override void PostGainedFocus()
        {
            base.PostGainedFocus();
            // The prompt is created only on the first focus and reused afterwards, but it is
            // hidden again on every focus so each visit starts without it.
            if( false == ContinuePrompt.IsCreated() )
            {
                ContinuePrompt.Create( this, true );
            }
            ContinuePrompt.SetVisibility( false );
            VisibleTime = 0.0f;
        }

        public override void PreLostFocus()
        {
            base.PreLostFocus();
            LibraryScene.BookPage.bRenderingToScreenDimensions = false;
        }

        public override bool HandleInputEvent( InputReceiverEvent e )
        {
            switch( e.Name )
            {
                // Swallowing PopScreen stops the player from backing out while the arena is
                // loading.
                case "PopScreen":
                {
                    // Ignore pop screen command
					return true;
                }
            }

            // With AnyInputContinues set, any other input tries to start the game and is consumed,
            // even when TryStartGame does nothing because loading isn't finished.
            if( ( ( UILoadingScreenArchetype )Archetype ).AnyInputContinues )
            {
                TryStartGame();
                return true;
            }

            return base.HandleInputEvent( e );
        }

        public override void Update( GameTime time )
        {
            base.Update( time );

            // Calculate delta time for visible time
            float deltaTime = ( float )( time.ElapsedGameTime.Milliseconds / 1000.0 );
            VisibleTime += deltaTime;

            // Enable prompt to tell user to continue
            if( bLevelLoaded )
            {
                // Both conditions must hold, so a fast load still waits out InputEnableDelay; once
                // true, the prompt is shown and SelectNextItem is called again on every later
                // frame.
                if( VisibleTime >= InputEnableDelay )
                {
                    ContinuePrompt.SetVisibility( true );
                    SelectNextItem();
                }
            }

            // Tell the engine it can load the game
            if( false == bNotifiedGameThread && Owner.ScreenNeedsToFinishAnimation( this ) == false )
            {
                NotifyGameThread();
            }

			InversionUserInterface iui = ( InversionUserInterface )Owner;
			iui.BeginBettingConditional( 1000000 );
        }

        public override Vector2 GetPhysicalDimensions()
        {
            return new Vector2( 1280.0f, 792.0f );
        }

        public override Vector4 GetBorderZone()
        {
            // Vector4.Max works per component, so a base border of 0.1 on the first side becomes
            // 0.130 while larger base values are kept.
            return Vector4.Max( base.GetBorderZone(), new Vector4( 0.130f, 0.100f, 0.130f, 0.120f ) );
        }

        public override bool ReceiveMessage( ThreadMessage msg )
        {
            GenericMessage generic = msg as GenericMessage;
            if( generic != null )
            {
                if( generic.MessageName.Equals( "arenaloaded" ) )
                {
                    this.bLevelLoaded = true;
                    return true;
                }
            }
            return base.ReceiveMessage( msg );
        }

        private void NotifyGameThread()
        {
            GenericMessage message = new GenericMessage( "loadarena", null, EThreadID.UI, EThreadID.Simulation ); 
            ThreadMessageManager.GetManager().SendMessage( message );
            bNotifiedGameThread = true;
        }

        private bool IsLevelLoaded()
        {
            // Tying readiness to the prompt's visibility means the game can't start before the
            // delay in Update has shown the prompt.
            return bLevelLoaded && ContinuePrompt.IsVisible();
        }

        #region Callbacks

        public static new void StaticInit()
        {
            CallbackManager cm = CallbackManager.GetManager();
            cm.RegisterUICallback( "UI", StartGame );
        }

        public static void StartGame( UIScreen screen, PlayerIndex player )
        {
            ( ( UILoadingScreen )screen ).TryStartGame();
        }

        #endregion

        /// <summary>
        /// Does nothing until the level is loaded and the prompt is visible. After that, the screen
        /// is popped before the begin message is sent.
        /// </summary>
        private void TryStartGame()
        {
            if( IsLevelLoaded() )
            {
                // Remove loading screen from user interface
                Owner.PopScreen();

                // Tell the game to start running
                UIBeginGameMessage beginGame = new UIBeginGameMessage();
                ThreadMessageManager.GetManager().SendMessage( beginGame );
            }
        }
    }
}
