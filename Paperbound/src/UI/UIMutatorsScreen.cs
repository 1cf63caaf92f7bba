/*
 * Runs a match-options screen: a score limit selector and three groups of toggleable mutator icons
 * (combinations, pickups and mutators) that edit the shared game launch parameters and send each
 * change to the simulation thread. On first focus PopulateMutatorButtons lays out the icons for
 * the current game type, and RefreshOptionButtons then derives every icon's on/off state and frame
 * from the launch parameters. When bDoLevelLoading is set, Update sends "loadarena" once the
 * screen stops animating. The "arenaloaded" reply in ReceiveMessage lets the start button become
 * selectable once the input delay has passed, and activating it pops the screen and sends the
 * begin-game message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Reflection;

using Inversion2D.GameLaunching;
using Inversion2D.ThreadMessages;

using GameWork;
using GameWork.Callbacks;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.UI;
using GameWork.Localization;

namespace Inversion2D.UI
{
    internal class UIMutatorsScreen : UIScreen
    {
        /// <summary>
        /// Icon width in screen units. It also sets the spacing between icons in a row: 0.075 * 1.2
        /// = 0.09.
        /// </summary>
        public static Vector2 IconSize = new Vector2(0.075f, -1);
        /// <summary>
        /// As set here this equals the enabled colour used in SetOptionButtonColor, so on/off state
        /// shows only through the icon frame that RefreshOptionButtons picks.
        /// </summary>
        public static Color DisabledButtonColor = Color.White;
        public static float MutatorButtonSelectionSizeRatio = 1.2f;

        /// <summary>
        /// Pairs one mutator definition with the sprite button created for it and whether that
        /// mutator is currently on. Button stays null until AddMutatorButtonsRow runs for its row.
        /// </summary>
        protected class MutatorButtonInfo
        {
            public Mutators.MutatorInfo Mutator;
            public UISpriteButton Button;
            public bool bEnabled;

            public MutatorButtonInfo( ref Mutators.MutatorInfo mutator )
            {
                Mutator = mutator;
                Button = null;
                bEnabled = false;
            }
        }

        /// <summary>
        /// Top-left row ("Combinations"), filled from GetValidCombinationMutators. GetRow puts it
        /// in row 0 together with PickupButtons.
        /// </summary>
        protected DynamicArray<MutatorButtonInfo> SpecialEditionButtons = new DynamicArray<MutatorButtonInfo>( 6 );
        protected DynamicArray<MutatorButtonInfo> MutatorButtons = new DynamicArray<MutatorButtonInfo>( 6 );
        /// <summary>
        /// Top-right row ("Pickups"). It has two entries, or three in Soccer.
        /// </summary>
        protected DynamicArray<MutatorButtonInfo> PickupButtons = new DynamicArray<MutatorButtonInfo>( 2 );

        /// <summary>
        /// Holds every MutatorButtonInfo from all three groups. PostGainedFocus uses its emptiness
        /// to decide whether the buttons still need to be built.
        /// </summary>
        protected DynamicArray<MutatorButtonInfo> AllOptionButtons = new DynamicArray<MutatorButtonInfo>( 20 );
        /// <summary>
        /// When true, on/off mutators that are off still use their "on" icon frame (offset 0).
        /// Nothing in this class sets it to true.
        /// </summary>
        protected bool bForceAllToAppearEnabled = false;

        protected UITextButton StartGameButton;
        protected UIIntegerValueSelectButton ScoreLimitButton;

        protected UITextLabel MutatorDescriptionLabel;

        /// <summary>
        /// Guards NotifyGameThread so that "loadarena" is sent at most once per screen instance.
        /// </summary>
        private bool bNotifiedGameThread = false;
        /// <summary>
        /// Set by the "arenaloaded" message. It gates both enabling the start button and
        /// TryStartGame.
        /// </summary>
        private bool bLevelLoaded = false;
        /// <summary>
        /// Chooses between the loading flow (start button, back navigation blocked) and the plain
        /// flow (Back button). It comes from the archetype and can be replaced by
        /// SetInstantiationData.
        /// </summary>
        protected bool bDoLevelLoading
        {
            get;
            private set;
        }

        /// <summary>
        /// Seconds summed over Update calls and never reset in this class.
        /// ConditionalEnableStartGameButton compares it with InputEnableDelay.
        /// </summary>
        protected float VisibleTime = 0;

        //Store the parameters before we've made alterations so we can go back if necessary
        protected GameLaunchParameters GameTypeDefaultLaunchParams = null;

        /// <summary>
        /// The loading flag is read before SetInputDelay because the delay depends on it.
        /// </summary>
        public UIMutatorsScreen( UIMutatorsScreenArchetype arch, UserInterface owner )
            :   base( arch, owner )
        {
            bDoLevelLoading = arch.DoLevelLoading;

            SetInputDelay();
        }

        /// <summary>
        /// Loading screens wait 1.5 s before input, the others 0.25 s. When loading, the same value
        /// also delays enabling the start button.
        /// </summary>
        protected virtual void SetInputDelay()
        {
            this.InputEnableDelay = ( bDoLevelLoading ? 1.5f : 0.25f );
        }

        /// <summary>
        /// A non-null data must be a boxed bool; any other type makes the cast throw. The delay is
        /// recomputed in both cases because the flag may have changed.
        /// </summary>
        public override void SetInstantiationData( System.Object data )
        {
            if ( data != null )
            {
                bDoLevelLoading = ( bool )data;
            }

            SetInputDelay();
        }

        /// <summary>
        /// Sets the book page render flag that PreLostFocus clears, and asks the simulation thread
        /// for its load status.
        /// </summary>
        public override void PreGainedFocus()
        {
            base.PreGainedFocus();

            LibraryScene.BookPage.bRenderingToScreenDimensions = true;

            //Send bandwidth heavy status update requests
            GenericMessage request = new GenericMessage( "RequestLoadStatus", null, EThreadID.UI, EThreadID.Simulation );
            ThreadMessageManager.GetManager().SendMessage( request );

            // Only in the loading flow is BeginBettingConditional called on the owning interface.
            if ( bDoLevelLoading )
            {
                ( ( InversionUserInterface )this.Owner ).BeginBettingConditional( 1000000 );
            }
        }

        /// <summary>
        /// Order matters here. Defaults are captured before any toggle can use them, the layout is
        /// built once, and RefreshOptionButtons then syncs the icons with the current parameters.
        /// </summary>
        public override void PostGainedFocus()
        {
            base.PostGainedFocus();

            this.StoreDefaultGameTypeParameters();

            // The null check keeps a second focus gain from running CreateStartGameButton again.
            if ( bDoLevelLoading && null == StartGameButton )
            {
                this.CreateStartGameButton();
            }
            else if ( !bDoLevelLoading )
            {
                // Without level loading, a Back item takes the start button's spot at (0.5, 0.15)
                // and receives the initial selection.
                UIRenderableItem backButton = this.AddNamedItem( "Back" );
                backButton.SetPosition( new Vector2( 0.5f, 0.15f ) );
                backButton.bAutoLocation = false;

                this.SelectItem( ( IUISelectableItem )backButton );
            }

            // The buttons are built only the first time. A later focus gain reuses the existing
            // layout even if the game type has changed since.
            if ( AllOptionButtons.Count == 0 )
            {
                PopulateMutatorButtons();
            }
            
            RefreshOptionButtons();
        }

        /// <summary>
        /// Undoes the render-to-screen flag set in PreGainedFocus.
        /// </summary>
        public override void PreLostFocus()
        {
            base.PreLostFocus();

            LibraryScene.BookPage.bRenderingToScreenDimensions = false;
        }

        /// <summary>
        /// Asks the simulation thread to load the arena. The reply is handled in ReceiveMessage.
        /// </summary>
        private void NotifyGameThread()
        {
            GenericMessage loadMessage = new GenericMessage( "loadarena", null, EThreadID.UI, EThreadID.Simulation );
            ThreadMessageManager.GetManager().SendMessage( loadMessage );

            bNotifiedGameThread = true;
        }

        /// <summary>
        /// Consumes "arenaloaded" and only records that loading finished. Every other message goes
        /// to the base screen.
        /// </summary>
        public override bool ReceiveMessage( ThreadMessage msg )
        {
            GenericMessage genMsg = msg as GenericMessage;
            if ( genMsg != null && genMsg.MessageName.Equals( "arenaloaded" ) )
            {
                bLevelLoaded = true;
                return true;
            }

            return base.ReceiveMessage( msg );
        }

        /// <summary>
        /// Each frame it advances VisibleTime, tries to enable the start button, and sends the load
        /// request once the owner no longer needs this screen to finish animating.
        /// </summary>
        public override void Update( GameTime time )
        {
            base.Update( time );

            // Converts the elapsed milliseconds to seconds, for example 16 ms gives 0.016.
            float deltaT = ( float )( time.ElapsedGameTime.Milliseconds / 1000.0 );
            VisibleTime += deltaT;

            ConditionalEnableStartGameButton();

            if ( bDoLevelLoading && !bNotifiedGameThread && !this.Owner.ScreenNeedsToFinishAnimation( this ) )
            {
                NotifyGameThread();
            }
        }

        /// <summary>
        /// All four conditions must hold: the loading flow, a loaded arena, a button that is still
        /// unselectable, and a visible time at least as long as the input delay. For example, with
        /// a 1.5 s delay and the arena loaded at 0.8 s, the button turns selectable on the first
        /// Update after 1.5 s.
        /// </summary>
        protected virtual void ConditionalEnableStartGameButton()
        {
            if ( bDoLevelLoading && bLevelLoaded && !StartGameButton.bSelectable && VisibleTime >= InputEnableDelay )
            {
                StartStartGameButtonSelectability( true );
            }
        }

        /// <summary>
        /// Takes the larger of the base margins and these minimums in each component. For example,
        /// a base of (0.05, 0.2, 0.05, 0.05) gives (0.13, 0.2, 0.13, 0.12).
        /// </summary>
        public override Vector4 GetBorderZone()
        {
            return Vector4.Max( base.GetBorderZone(),
                                new Vector4( 0.13f, 0.10f, 0.13f, 0.12f ) );
        }

        /// <summary>
        /// The button is created (once) with the "StartGameWithMutators" callback, placed at a
        /// fixed spot, and always left unselectable until the arena is loaded.
        /// </summary>
        protected virtual void CreateStartGameButton()
        {
            if ( null == StartGameButton )
            {
                StartGameButton = this.AddTextButton( "StartGameButton",
                                                    "Start Match",
                                                    "StartGameWithMutators" );
            }
            StartGameButton.bAutoLocation = false;
            StartGameButton.SetPosition( new Vector2( 0.5f, 0.15f ) );

            StartStartGameButtonSelectability( false );
        }

        /// <summary>
        /// When selectable, the button takes the screen's normal colours and is shown, and it takes
        /// focus if nothing else is selected. When not selectable, both colours become the same
        /// dark translucent grey so that selection gives no visual change.
        /// </summary>
        protected void StartStartGameButtonSelectability( bool bButtonSelectable )
        {
            if ( null == StartGameButton )
            {
                return;
            }

            StartGameButton.bSelectable = bButtonSelectable;
            if ( bButtonSelectable )
            {
                StartGameButton.SelectedColor = this.SelectedColor;
                StartGameButton.UnselectedColor = this.UnselectedColor;
                StartGameButton.SetVisibility( true );
            }
            else
            {
                StartGameButton.SelectedColor = new Color( 20, 20, 20, 200 );
                StartGameButton.UnselectedColor = new Color( 20, 20, 20, 200 );
            }

            if ( bButtonSelectable && null == this.GetSelectedItem() )
            {
                this.SelectItem( StartGameButton );
            }
        }

        public override void SelectItem( int index )
        {
            base.SelectItem( index );

            UpdateMutatorDescription();
        }

        /// <summary>
        /// Shows text for the selected icon. Multi-toggle mutators show the localized description
        /// followed by the localized name of their current value. On/off mutators show Description
        /// exactly as stored, and any other selection shows a single space.
        /// </summary>
        void UpdateMutatorDescription()
        {
            if ( MutatorDescriptionLabel != null )
            {
                UISpriteButton selectedButton = GetSelectedItem() as UISpriteButton;
                if ( selectedButton != null )
                {
                    MutatorButtonInfo selectedMutatorInfo = GetMutatorFromButton( selectedButton );
                    if ( selectedMutatorInfo.Mutator.bMultiToggle )
                    {
                        MutatorDescriptionLabel.Text = LocalizationDatabase.GetLocalizedString( selectedMutatorInfo.Mutator.Description )
                                                       + ": "
                                                       + LocalizationDatabase.GetLocalizedString( selectedMutatorInfo.Mutator.GetCurrentValueName( InversionUserInterface.GetGameLaunchParameters() ) );
                    }
                    else
                    {
                        MutatorDescriptionLabel.Text = selectedMutatorInfo.Mutator.Description;
                    }
                }
                else
                {
                    MutatorDescriptionLabel.Text = " ";
                }
            }
        }

        /// <summary>
        /// Builds the combinations list in display order. Deathmatch and TeamDeathmatch get all six
        /// (BombsAway, RunningWithScissors, Standoff, Vampire, Scavengers, HeavyWeapons). Other
        /// game types get the four without BombsAway and Standoff.
        /// </summary>
        protected DynamicArray<Mutators.MutatorInfo> GetValidCombinationMutators()
        {
            GameLaunchParameters currentParams = InversionUserInterface.GetGameLaunchParameters();
            bool bIsFFATeam = currentParams.GameType == EGameType.Deathmatch || currentParams.GameType == EGameType.TeamDeathmatch;
            DynamicArray<Mutators.MutatorInfo> validArray = new DynamicArray<Mutators.MutatorInfo>( 10 );
            if ( bIsFFATeam )
            {
                validArray.Add( Mutators.BombsAwayMutator );
            }

            validArray.Add( Mutators.RunningWithScissorsMutator );
            
            if ( bIsFFATeam )
            {
                validArray.Add( Mutators.StandoffMutator );
            }
            validArray.Add( Mutators.VampireMutator );
            validArray.Add( Mutators.ScavengersMutator );
            validArray.Add( Mutators.HeavyWeaponsMutator );

            return validArray;
        }

        /// <summary>
        /// Creates the score limit selector, the description label and the three icon rows for the
        /// current game type. Each row is centred on its x by starting half the row's span to the
        /// left.
        /// </summary>
        protected virtual void PopulateMutatorButtons()
        {
            GameLaunchParameters currentParams = InversionUserInterface.GetGameLaunchParameters();
            bool bIsFFATeam = currentParams.GameType == EGameType.Deathmatch || currentParams.GameType == EGameType.TeamDeathmatch;

            // The score limit selector is bound by reflection to the ScoreLimit field of the
            // current GameOptions.
            ScoreLimitButton = AddIntButton( typeof( GameLogicOptions ).GetField( "ScoreLimit" ), currentParams.GameOptions, null, true );
            ScoreLimitButton.bAutoLocation = false;
            ScoreLimitButton.SetPosition( new Vector2( 0.5f, 0.225f ) );

            MutatorDescriptionLabel = this.AddTextLabel( "Mutator Description", " " );
            MutatorDescriptionLabel.SetPosition( new Vector2( 0.5f, 0.8f ) );
            MutatorDescriptionLabel.bAutoLocation = false;

            // Group labels sit on one y, and their icons sit one row spacing lower: combinations
            // and pickups at 0.30/0.425, mutators at 0.55/0.675.
            float buttonRowSpacing = 0.125f;
            float combinationsRowHeight = 0.30f;
            float mutatorsRowHeight = combinationsRowHeight + buttonRowSpacing;
            float mutatorButtonSpacing = IconSize.X * 1.2f;

            
            float xComboStart = currentParams.GameType == EGameType.Soccer ? 0.32f : 0.36f;

            AddMutatorGroupLabel( new Vector2( xComboStart, combinationsRowHeight ), "Combinations" );
            DynamicArray<Mutators.MutatorInfo> specialMutators = GetValidCombinationMutators();
            for ( int i = 0; i < specialMutators.Count; ++i )
            {
                AddMutatorButton( SpecialEditionButtons, ref specialMutators.Data[i] );
            }
            // For six combinations with a spacing of 0.09: 0.36 - 0.5 * 0.09 * 5 = 0.135, so the
            // icons run from 0.135 to 0.585 and are centred on 0.36.
            Vector2 startingPoint = new Vector2( xComboStart - 0.5f * mutatorButtonSpacing * ( SpecialEditionButtons.Count - 1 ), mutatorsRowHeight );
            AddMutatorButtonsRow( SpecialEditionButtons, mutatorButtonSpacing, startingPoint );

            // The pickup start moves left outside Deathmatch and TeamDeathmatch, and moves further
            // left in Soccer: 0.72 - 0.065 = 0.655.
            float xPickupStart = bIsFFATeam ? 0.785f : 0.72f;
            if ( currentParams.GameType == EGameType.Soccer )
            {
                xPickupStart -= 0.065f;
            }


            AddMutatorGroupLabel( new Vector2( xPickupStart, combinationsRowHeight ), "Pickups" );
            AddMutatorButton( PickupButtons, ref Mutators.ScissorPickupsMutator );
            AddMutatorButton( PickupButtons, ref Mutators.InkBombPickupsMutator );
            if ( currentParams.GameType == EGameType.Soccer )
            {
                AddMutatorButton( PickupButtons, ref Mutators.GoalieGlovePickupsMutator );
            }

            // The offset here is half of one spacing. This centres a pair: in Deathmatch the two
            // icons land at 0.74 and 0.83. With Soccer's three pickups they land at 0.61, 0.70 and
            // 0.79.
            startingPoint = new Vector2( xPickupStart - 0.5f * mutatorButtonSpacing, mutatorsRowHeight );
            AddMutatorButtonsRow( PickupButtons, mutatorButtonSpacing, startingPoint );

            float yMutatorsRowHeight = 0.55f;
            // The mutator icons go one row spacing below their label: 0.55 + 0.125 = 0.675.
            float yScoreRowHeight = yMutatorsRowHeight + buttonRowSpacing;
            float xMutatorsStart = 0.50f;
            AddMutatorGroupLabel( new Vector2( xMutatorsStart, yMutatorsRowHeight ), "Mutators" );

            if ( bIsFFATeam )
            {
                AddMutatorButton( MutatorButtons, ref Mutators.ScoringModeMutator );
            }
            AddMutatorButton( MutatorButtons, ref Mutators.StartingScissorsMutator );
            AddMutatorButton( MutatorButtons, ref Mutators.StartingInkBombsMutator );
            AddMutatorButton( MutatorButtons, ref Mutators.FragsRestoreAmmoMutator );
            AddMutatorButton( MutatorButtons, ref Mutators.MeleeWeaponsMutator );

            if ( bIsFFATeam )
            {
                AddMutatorButton( MutatorButtons, ref Mutators.EnvironmentalDeathPenaltyMutator );
            }
            if ( bIsFFATeam )
            {
                AddMutatorButton( MutatorButtons, ref Mutators.MustEscapeThroughTearMutator );
            }

            AddMutatorButton( MutatorButtons, ref Mutators.FriendlyFireMutator );

            // In Deathmatch or TeamDeathmatch there are eight mutators, so the start is 0.5 - 0.09
            // * 7 * 0.5 = 0.185. Otherwise there are five, and it starts at 0.32.
            startingPoint = new Vector2( xMutatorsStart - mutatorButtonSpacing * ( this.MutatorButtons.Count - 1 ) * 0.5f,
                                         yScoreRowHeight );
            AddMutatorButtonsRow( MutatorButtons, mutatorButtonSpacing, startingPoint );

            // The groups are gathered in this order. GetMutatorFromButton and RefreshOptionButtons
            // walk AllOptionButtons in the same order.
            AllOptionButtons.Add( SpecialEditionButtons );
            AllOptionButtons.Add( MutatorButtons );
            AllOptionButtons.Add( PickupButtons );

            // Each description is placed in the label and the label shrunk, so its sizing has seen
            // every description before any is displayed.
            for ( int i = 0; i < AllOptionButtons.Count; ++i )
            {
                MutatorDescriptionLabel.Text = AllOptionButtons[i].Mutator.Description;
                MutatorDescriptionLabel.ShrinkToFitSafeArea();
            }
            MutatorDescriptionLabel.Text = " ";
        }

        /// <summary>
        /// Only queues the mutator. Its button is created later by AddMutatorButtonsRow.
        /// </summary>
        protected void AddMutatorButton( DynamicArray<MutatorButtonInfo> buttons, ref Mutators.MutatorInfo mutator )
        {
            MutatorButtonInfo buttonInfo = new MutatorButtonInfo( ref mutator );
            buttons.Add( buttonInfo );
        }

        /// <summary>
        /// Creates one sprite button per entry, named by its description and placed buttonSpacing
        /// further right each time. The buttons start in the disabled colour until
        /// RefreshOptionButtons restyles them.
        /// </summary>
        protected void AddMutatorButtonsRow( DynamicArray<MutatorButtonInfo> buttonInfos, float buttonSpacing, Vector2 startingLocation )
        {
            for ( int i = 0; i < buttonInfos.Count; ++i )
            {
                UISpriteButtonDesc buttonDesc = new UISpriteButtonDesc();
                buttonDesc.Effect = "SpriteBatcher.fx";
                buttonDesc.Technique = "TransparentFlipbookTechnique";
                buttonDesc.Texture = "UI/MutatorIcons";
                buttonDesc.Width = IconSize.X;
                buttonDesc.Height = IconSize.Y;
                buttonDesc.bForceSquareSize = true;
                buttonDesc.SelectionSizeRatio = MutatorButtonSelectionSizeRatio;
                buttonDesc.SelectedColor = DisabledButtonColor;
                buttonDesc.UnselectedColor = DisabledButtonColor;

                buttonDesc.Name = buttonInfos[i].Mutator.Description;
                buttonDesc.Location = startingLocation + new Vector2( buttonSpacing * i, 0 );
                // The write goes through Data[i] so that the stored MutatorButtonInfo receives its
                // button.
                buttonInfos.Data[i].Button = this.AddSpriteButton( buttonDesc );
            }
        }

        /// <summary>
        /// Adds a fixed-position, dimmed heading above a group of icons.
        /// </summary>
        private void AddMutatorGroupLabel( Vector2 location, string text )
        {
            UITextLabel label = this.AddTextLabel( text );
            label.bAutoLocation = false;
            label.SetPosition( location );
            label.Proxy.Size = new Vector2( -1, 0.04f );
            label.UnselectedColor = new Color( 200, 200, 200, 210 );
        }

        /// <summary>
        /// Customises navigation among the icons. Cases that return true skip the base handler; the
        /// rest fall through to it. If the score limit button was selected, its value is then
        /// written back to the launch parameters and sent on.
        /// </summary>
        public override bool HandleInputEvent( InputReceiverEvent e )
        {
            IUISelectableItem selectedOption = this.GetSelectedItem();

            // Activating an icon toggles its mutator. Activating anything else, such as the start
            // button, is left to the base handler.
            if ( e.Name.Equals( "Activate" ) )
            {
                UISpriteButton mutatorButton = selectedOption as UISpriteButton;
                if ( mutatorButton != null )
                {
                    ToggleMutator( mutatorButton );
                    return true;
                }
            }
            else if ( e.Name.Equals( "PopScreen" ) )
            {
                // In the loading flow the event is consumed, so this screen cannot be popped back
                // out.
                if ( bDoLevelLoading )
                {
                    return true;
                }
            }
            else if ( e.Name.Equals( "NextValue" ) )
            {
                // Moves through the items, skipping any that are not sprite buttons, so these
                // events step only among the icons. The event still reaches the base handler
                // afterwards.
                if ( selectedOption is UISpriteButton )
                {
                    do
                    {
                        this.SelectNextItem();
                    } while ( !( this.GetSelectedItem() is UISpriteButton ) );
                }
            }
            else if ( e.Name.Equals( "PreviousValue" ) )
            {
                if ( selectedOption is UISpriteButton )
                {
                    do
                    {
                        this.SelectPreviousItem();
                    } while ( !( this.GetSelectedItem() is UISpriteButton ) );
                }
            }
            else if ( e.Name.Equals( "SelectNext" ) )
            {
                // From an icon or the score limit button this moves down a row. From the score
                // limit button, GetRow returns -1, so the target is the top icon row.
                if ( selectedOption is UISpriteButton
                     || selectedOption == ScoreLimitButton )
                {
                    IncrementSelectionRow( 1 );
                    return true;
                }
            }
            else if ( e.Name.Equals( "SelectPrevious" ) )
            {
                if ( selectedOption is UISpriteButton )
                {
                    IncrementSelectionRow( -1 );
                    return true;
                }

                // At the first item in the selection order, the event is swallowed instead of
                // being passed to the base handler.
                if ( this.CurrentSelectionIndex < 1 )
                {
                    return true;
                }
            }
            
            bool returnVal = base.HandleInputEvent( e );

            // This runs after any event handled while the score limit button was selected. The
            // parameters take its value, the icons and button label are refreshed, and the
            // parameters are sent to the simulation thread.
            if ( selectedOption == ScoreLimitButton )
            {
                GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();
                launchParams.GameOptions.ScoreLimit = this.ScoreLimitButton.CurrentValue;

                this.RefreshOptionButtons();
                UIUtilityFunctions.SendLaunchParamsToSimThread( launchParams );
            }

            return returnVal;
        }

        /// <summary>
        /// Moves between the top icon row (0), the bottom icon row (1) and the score limit button,
        /// choosing the icon in the target row whose x is closest to the current item.
        /// </summary>
        private void IncrementSelectionRow( int direction )
        {
            IUISelectableItem selectedOption = this.GetSelectedItem();
            UISpriteButton spriteButton = selectedOption as UISpriteButton;

            Vector2 currPos;
            if ( spriteButton != null )
            {
                UISpriteButton sprite = spriteButton;
                currPos = sprite.GetPosition();
            }
            else if ( selectedOption is UITextButton )
            {
                UITextButton textButton = ( UITextButton )selectedOption;
                currPos = textButton.GetPosition();
            }
            else
            {
                Logger.LogFailure( "Selected item is not a sprite or text button: " + ( null != selectedOption ? selectedOption.GetName() : "null" ) );
                return;
            }

            // When the selection is not a sprite button, spriteButton is null and GetRow returns
            // -1.
            int currentRow = GetRow( spriteButton );

            // The bottom row has nothing below it, and moving up from the top row goes to the
            // score limit button.
            if ( 1 == currentRow && direction > 0 )
            {
                return;
            }

            if ( currentRow == 0 && direction < 0 )
            {
                SelectItem( this.ScoreLimitButton );
                return;
            }

            // Picks the other row: row 0 gives 1, row 1 gives 0, and -1 gives 0.
            int startingRow = ( currentRow + 1 ) % 2;
            UISpriteButton closestButton = null;
            if ( startingRow == 0 )
            {
                // The first result is passed into the second search, so the nearest icon across
                // the combinations and pickups together wins. On a tie the earlier icon is kept.
                closestButton = FindClosestButton( this.SpecialEditionButtons, closestButton,
                                                   currPos );
                closestButton = FindClosestButton( this.PickupButtons, closestButton, currPos );
            }
            else
            {
                closestButton = FindClosestButton( this.MutatorButtons, closestButton, currPos );
            }

            if ( null != closestButton )
            {
                SelectItem( closestButton );
            }
            else
            {
                Logger.LogFailure( "Could not select a sprite button in mutators screen" );
            }
        }

        /// <summary>
        /// Returns the button in buttons, or the incoming closest, with the smallest horizontal
        /// distance to startingPos. A candidate replaces the current best only when strictly
        /// closer.
        /// </summary>
        private UISpriteButton FindClosestButton( DynamicArray<MutatorButtonInfo> buttons, UISpriteButton closest,
                                                  Vector2 startingPos )
        {
            // With no prior candidate, the first button checked always wins the comparison.
            float closestDist = closest != null ? ( Math.Abs( closest.GetPosition().X - startingPos.X ) ) : float.MaxValue;

            for ( int i = 0; i < buttons.Count; ++i )
            {
                UISpriteButton spriteButton = buttons[i].Button;
                float dist = Math.Abs( spriteButton.GetPosition().X - startingPos.X );
                if ( dist < closestDist )
                {
                    closestDist = dist;
                    closest = spriteButton;
                }
            }

            return closest;
        }

        /// <summary>
        /// Row 0 is the combinations or pickups, row 1 is the mutators.
        /// </summary>
        private int GetRow( UISpriteButton spriteButton )
        {
            for ( int i = 0; i < SpecialEditionButtons.Count; ++i )
            {
                if ( spriteButton == SpecialEditionButtons[i].Button )
                {
                    return 0;
                }
            }

            for ( int i = 0; i < PickupButtons.Count; ++i )
            {
                if ( spriteButton == PickupButtons[i].Button )
                {
                    return 0;
                }
            }

            for ( int i = 0; i < MutatorButtons.Count; ++i )
            {
                if ( spriteButton == MutatorButtons[i].Button )
                {
                    return 1;
                }
            }

            // Any button not in the three groups, including null, falls to -1.
            return -1;
        }

        /// <summary>
        /// Linear search through all groups that returns the first entry owning the button, or null
        /// if none does.
        /// </summary>
        private MutatorButtonInfo GetMutatorFromButton( UISpriteButton button )
        {
            MutatorButtonInfo foundInfo = null;
            for ( int i = 0; i < AllOptionButtons.Count; ++i )
            {
                if ( button == AllOptionButtons[i].Button )
                {
                    foundInfo = AllOptionButtons[i];
                    break;
                }
            }

            return foundInfo;
        }

        #region Toggling Mutators

        /// <summary>
        /// Throws for a button with no entry. Multi-toggle mutators are always marked on, while
        /// on/off mutators flip. The change is then applied, sent, and reflected on every icon.
        /// </summary>
        private void ToggleMutator( UISpriteButton button )
        {
            MutatorButtonInfo buttonInfo = GetMutatorFromButton( button );
            if ( null == buttonInfo )
            {
                throw new System.Exception( "Could not find mutator button in array: " + button.GetName() + " - " + button.GetTextureName() );
            }

            if ( buttonInfo.Mutator.bMultiToggle )
            {
                buttonInfo.bEnabled = true;
            }
            else
            {
                buttonInfo.bEnabled = !buttonInfo.bEnabled;
            }
            
            SetOptionButtonColor( buttonInfo );

            ApplyMutator( buttonInfo, InversionUserInterface.GetGameLaunchParameters(), GameTypeDefaultLaunchParams );
            RefreshOptionButtons();
        }

        /// <summary>
        /// Mutators.ApplyMutator is given the current state and the stored game type defaults. The
        /// current parameters are then sent to the simulation thread, and the description is
        /// refreshed so that a multi-toggle's value text stays current.
        /// </summary>
        protected void ApplyMutator( MutatorButtonInfo buttonInfo, GameLaunchParameters currentLaunchParams, GameLaunchParameters defaultLaunchParams )
        {
            Mutators.ApplyMutator( buttonInfo.Mutator, buttonInfo.bEnabled,
                                   currentLaunchParams,
                                   defaultLaunchParams );

            UIUtilityFunctions.SendLaunchParamsToSimThread( currentLaunchParams );

            UpdateMutatorDescription();
        }

        /// <summary>
        /// Sets both colours from the on/off state.
        /// </summary>
        private void SetOptionButtonColor( MutatorButtonInfo buttonInfo )
        {
            if ( buttonInfo.bEnabled )
            {
                buttonInfo.Button.SetUnselectedColor( Color.White );
                buttonInfo.Button.SetSelectedColor( Color.White );
            }
            else
            {
                buttonInfo.Button.SetUnselectedColor( DisabledButtonColor );
                buttonInfo.Button.SetSelectedColor( DisabledButtonColor );
            }
        }

        /// <summary>
        /// Normalises the launch parameters, syncs the score limit button with them, then derives
        /// every icon's state and animation frame from the parameters.
        /// </summary>
        private void RefreshOptionButtons()
        {
            GameLaunchParameters launchParams = InversionUserInterface.GetGameLaunchParameters();

            // Last Man Standing forces MustExitThroughTearToWin off.
            if ( EScoringMode.LastManStanding == launchParams.GameOptions.ScoringMode )
            {
                launchParams.GameOptions.MustExitThroughTearToWin = EYesNo.No;
            }

            // Starting and max scissors are compared by their position in EWeaponAmmoCount. If the
            // starting count comes later in the enum, the max is raised to match it.
            if ( TypeHelpers.GetEnumValueEntryIndex( typeof( EWeaponAmmoCount ), launchParams.GameOptions.StartingScissorsCount.ToString() ) 
                 > TypeHelpers.GetEnumValueEntryIndex( typeof( EWeaponAmmoCount ), launchParams.GameOptions.MaxScissorsCount.ToString() ) )
            {
                launchParams.GameOptions.MaxScissorsCount = launchParams.GameOptions.StartingScissorsCount;
            }

            object paramObject = launchParams.GameOptions;

            if ( ScoreLimitButton != null )
            {
                ScoreLimitButton.SetValue( launchParams.GameOptions.ScoreLimit );
                string fieldName = "ScoreLimit";
                // The selector keeps showing the ScoreLimit value but is renamed "Lives" under
                // Last Man Standing. The display string is rebuilt only when the name actually
                // changes.
                if ( launchParams.GameOptions.ScoringMode == EScoringMode.LastManStanding )
                {
                    fieldName = "Lives";
                }
                if ( ScoreLimitButton.Name != fieldName )
                {
                    ScoreLimitButton.Name = fieldName;
                    ScoreLimitButton.UpdateDisplayString();
                }
            }

            for ( int i = 0; i < AllOptionButtons.Count; ++i )
            {
                MutatorButtonInfo buttonInfo = AllOptionButtons[i];

                // A multi-toggle's first field must be an enum. Its frame is BaseIconIndex plus
                // the position of the current value in the enum; for example, a base of 10 with
                // the third entry gives 12.
                if ( buttonInfo.Mutator.bMultiToggle )
                {
                    FieldInfo field = buttonInfo.Mutator.FieldsToSet[0].Key;
                    Logger.Assert( field.FieldType.IsEnum, "multi-toggle mutator does not have an enum as its first field" );

                    string curValue = field.GetValue( paramObject ).ToString();
                    int index = TypeHelpers.GetEnumValueEntryIndex( field.FieldType, curValue );

                    buttonInfo.Mutator.IconIndex = buttonInfo.Mutator.BaseIconIndex + index;

                    buttonInfo.bEnabled = true;
                }
                else
                {
                    // An on/off mutator is on exactly when every field it sets already holds its
                    // target value.
                    if ( DoGameLaunchParametersMatchButton( buttonInfo, launchParams ) != buttonInfo.bEnabled )
                    {
                        buttonInfo.bEnabled = !buttonInfo.bEnabled;
                    }
                    
                    // The "on" frame is BaseIconIndex and the "off" frame is BaseIconIndex + 1,
                    // unless bForceAllToAppearEnabled is set.
                    buttonInfo.Mutator.IconIndex = buttonInfo.Mutator.BaseIconIndex + ( ( buttonInfo.bEnabled || bForceAllToAppearEnabled ) ? 0 : 1 );
                }

                Sprite2DAnimating anim = buttonInfo.Button.GetSprite();
                if ( anim != null )
                {
                    anim.InitAnimation( 6, 7, buttonInfo.Mutator.IconIndex, 1 );
                }
                
                
                SetOptionButtonColor( buttonInfo );
            }
        }

        /// <summary>
        /// Multi-toggles always match. Otherwise it returns false at the first field whose value
        /// differs from the mutator's target, and an empty FieldsToSet gives true.
        /// </summary>
        bool DoGameLaunchParametersMatchButton( MutatorButtonInfo buttonInfo, GameLaunchParameters launchParams )
        {
            if ( buttonInfo.Mutator.bMultiToggle )
            {
                return true;
            }

            DynamicArray<KeyValuePair<FieldInfo, object>> array = buttonInfo.Mutator.FieldsToSet;
            for ( int i = 0; i < array.Count; ++i )
            {
                KeyValuePair<FieldInfo, object> field = array[i];

                // Both the field value and the target are unboxed as int, so they must hold
                // int-compatible values.
                if ( ( int )field.Key.GetValue( launchParams.GameOptions) != ( int )array[ i ].Value )
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Game Parameter Utilities

        /// <summary>
        /// Fills GameTypeDefaultLaunchParams with the defaults for the current game type, and for
        /// Deathmatch or TeamDeathmatch its scoring mode. It runs on each focus gain.
        /// </summary>
        private void StoreDefaultGameTypeParameters()
        {
            // The defaults object is created once and refilled each call. An unhandled case only
            // logs and leaves the earlier contents.
            if ( null == GameTypeDefaultLaunchParams )
            {
                GameTypeDefaultLaunchParams = new GameLaunchParameters();
            }

            GameLaunchParameters currLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            // The current score limit is saved first and copied into the defaults at the end, so
            // that reverting to defaults keeps the user's limit.
            int originalScoreLimit = currLaunchParams.GameOptions.ScoreLimit;



            switch ( currLaunchParams.GameType )
            {
                case EGameType.Deathmatch:
                {
                    switch ( currLaunchParams.GameOptions.ScoringMode )
                    {
                        case EScoringMode.Points:
                            GameTypeDefaultLaunchParams.SetDefaultDeathmatchValues();
                            break;
                        case EScoringMode.LastManStanding:
                            GameTypeDefaultLaunchParams.SetDefaultLastManStandingValues();
                            break;
                        case EScoringMode.Kingliness:
                            GameTypeDefaultLaunchParams.SetDefaultKillTheKingValues();
                            break;
                        default:
                            Logger.LogFailure( "Unhandled FFA scoring mode in mutator screen: " + currLaunchParams.GameOptions.ScoringMode );
                            break;
                    }
                    break;
                }
                case EGameType.TeamDeathmatch:
                {
                    switch ( currLaunchParams.GameOptions.ScoringMode )
                    {
                        case EScoringMode.Points:
                            GameTypeDefaultLaunchParams.SetDefaultTeamDeathmatchValues();
                            break;
                        case EScoringMode.LastManStanding:
                            GameTypeDefaultLaunchParams.SetDefaultTeamLastManStandingValues();
                            break;
                        case EScoringMode.Kingliness:
                            GameTypeDefaultLaunchParams.SetDefaultTeamKillTheKingValues();
                            break;
                        default:
                            Logger.LogFailure( "Unhandled team scoring mode in mutator screen: " + currLaunchParams.GameOptions.ScoringMode );
                            break;
                    }
                    break;
                }
                case EGameType.CaptureTheFlag:
                {
                    GameTypeDefaultLaunchParams.SetDefaultCaptureTheFlagValues();
                    break;
                }
                case EGameType.Soccer:
                {
                    GameTypeDefaultLaunchParams.SetDefaultSoccerValues();
                    break;
                }
                default:
                {
                    Logger.LogFailure( "Unhandled game type in mutator screen: " + currLaunchParams.GameType );
                    break;
                }
            }

            GameTypeDefaultLaunchParams.GameOptions.ScoreLimit = originalScoreLimit;
        }

        #endregion


        /// <summary>
        /// Hides the base StaticInit and registers StartGameWithMutators with the callback manager
        /// under "UI".
        /// </summary>
        public static new void StaticInit()
        {            
            CallbackManager.GetManager().RegisterUICallback( "UI", StartGameWithMutators );
        }

        /// <summary>
        /// Casts the screen unconditionally, so it must only be invoked for a UIMutatorsScreen.
        /// </summary>
        public static void StartGameWithMutators( UIScreen screen, PlayerIndex player )
        {
            ( ( UIMutatorsScreen )screen ).TryStartGame();
        }

        /// <summary>
        /// Starting does nothing until the arena has loaded. When it has, this screen is popped
        /// before the begin-game message is sent.
        /// </summary>
        private void TryStartGame()
        {
            if ( !bLevelLoaded )
            {
                return;
            }

            this.Owner.PopScreen();

            UIBeginGameMessage message = new UIBeginGameMessage();
            ThreadMessageManager.GetManager().SendMessage( message );
        }
    }
}
