/*
 * Runs a timed chat vote between two mutators picked at random from the valid combinations.
 * PopulateMutatorButtons builds the two options and announces them to Twitch chat, and SetVote,
 * fed from outside with a voter name and a 1-based choice, keeps each voter in at most one
 * option's set. Update counts down and, at zero, fixes WinningVoteIndex once and calls
 * BeginBettingConditional. Animate drives the chat reminders, the countdown label, and spring-like
 * resizing and sliding of the options. ApplyMutatorAndStartGame, the start button's callback,
 * applies the winner if there is one and starts the match.
 */
using System;
using System.Text;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using GameWork;
using GameWork.UI;
using GameWork.Input;
using GameWork.Graphics;
using GameWork.Callbacks;
using GameWork.Types;
using GameWork.Sort;
using GameWork.Localization;


namespace Inversion2D.UI
{
    class UIMutatorVotingScreen : UIMutatorsScreen
    {
        /// <summary>
        /// Per-option state: the set of voter names, the three labels that follow the option's
        /// button, and spring targets and velocities for the button's position and width.
        /// </summary>
        class VotingOptionData
        {
            /// <summary>
            /// A set, so a voter repeating the same choice is still counted once.
            /// </summary>
            public HashSet<string> Voters = new HashSet<string>();
            public UITextLabel VotingPrompt;
            public UITextLabel VoteTallyLabel;
            public UITextLabel Description;

            public UIMutatorsScreen.MutatorButtonInfo Mutator;

            /// <summary>
            /// Set to Voters.Count by RefreshVotingTallies.
            /// </summary>
            public int CachedVoterCount;
            public Vector2 DesiredPosition;
            public Vector2 PositionVelocity;
            public float DesiredSize;
            public float SizeVelocity;

            /// <summary>
            /// Moves the button toward DesiredPosition and its width toward DesiredSize with a
            /// damped spring. The wanted velocity is 15 times the remaining offset (30 for width),
            /// and the current velocity blends toward it by deltaTime/0.2 per call. With the
            /// screen's fixed step of 0.0167 that blend is about 0.083, so a 0.2 offset asks for
            /// speed 3 and the first step reaches about 0.25.
            /// </summary>
            public void Animate(float deltaTime)
            {
                Vector2 currPos = Mutator.Button.GetPosition();
                Vector2 desiredDeriv = (DesiredPosition - currPos) * 15f;
                PositionVelocity = Vector2.Lerp(PositionVelocity, desiredDeriv, deltaTime / 0.2f);

                SetPosition(currPos + PositionVelocity * deltaTime);

                float currSize = Mutator.Button.GetBaseSize().X;
                float desiredSize= (DesiredSize - currSize) * 30f;
                SizeVelocity = MiscMath.Lerp(SizeVelocity, desiredSize, deltaTime / 0.2f);

                float newSize = currSize + SizeVelocity * deltaTime;
                // Only the width comes from the spring; Y is passed as -1 rather than a computed
                // height.
                Mutator.Button.SetSize(new Vector2(newSize, -1f));
            }

            /// <summary>
            /// Every button move goes through here, so the labels are re-placed under the button in
            /// the same call.
            /// </summary>
            public void SetPosition(Vector2 iconPosition)
            {
                Mutator.Button.SetPosition(iconPosition);
                SetRelativePositions();
            }

            public void SetRelativePositions()
            {
                // Safe-area forcing is switched off on all three labels; losing options later head
                // for x = -0.5 or 1.5, outside the 0..1 screen range.
                VotingPrompt.bForceWithinSafeArea = false;
                VoteTallyLabel.bForceWithinSafeArea = false;
                Description.bForceWithinSafeArea = false;
                float btnPos = Mutator.Button.GetPosition().X;
                // The labels share the button's X and sit at fixed heights: prompt 0.3, tally
                // 0.35, description 0.725.
                VotingPrompt.SetPosition(new Vector2(btnPos, 0.3f));
                VoteTallyLabel.SetPosition(new Vector2(btnPos, 0.35f));
                Description.SetPosition(new Vector2(btnPos, 0.725f));
            }
        }

        /// <summary>
        /// Seconds left in the vote, starting at VoteDuration. Update keeps subtracting past zero,
        /// and Animate's fade and slide steps key off the negative values.
        /// </summary>
        float Countdown;
        /// <summary>
        /// The last whole-second value Animate acted on, so each chat announcement fires once; it
        /// stops at 0.
        /// </summary>
        int LastChatWholeSecondsCountdown;
        /// <summary>
        /// -2 means no winner has been computed yet, -1 means it was computed but no option held a
        /// vote, and 0 or more is the winning index into VotingOptions.
        /// </summary>
        int WinningVoteIndex = -2;

        DynamicArray<VotingOptionData> VotingOptions = new DynamicArray<VotingOptionData>(2);

        UITextLabel CountdownLabel;

        public UIMutatorVotingScreen(UIMutatorsScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {

            TwitchSettings settings = InversionUserInterface.GetTwitchSettings();

            this.Countdown = settings.VoteDuration;
            this.LastChatWholeSecondsCountdown = (int)this.Countdown;
            this.bForceAllToAppearEnabled = true;

			// This is a static on UIMutatorsScreen, so the white colour outlives this screen.
			UIMutatorsScreen.DisabledButtonColor = Color.White;

            CountdownLabel = AddTextLabel("CountdownLabel", null, null);
            // Animate clears and refills this builder every frame with the whole seconds left.
            CountdownLabel.TextBuilder = new StringBuilder(8);
            CountdownLabel.TextBuilder.Append(Countdown);
            CountdownLabel.SetPosition(new Vector2(0.5f, 0.3f));
            CountdownLabel.bAutoLocation = false;
        }

		public override void PostGainedFocus()
		{
			base.PostGainedFocus();
			// The launch parameters are copied before ApplyMutatorAndStartGame passes them to
			// ApplyMutator.
			UIDataStash.SetData("LaunchParamsToRestore", Duplicator.Duplicate(InversionUserInterface.GetGameLaunchParameters(), true, false));
			
			// We never enable the start game button here
			if (StartGameButton != null)
			{
				// Hidden each time focus is gained; CreateStartGameButton also leaves it
				// unselectable.
				StartGameButton.SetVisibility(false);
			}
		}

        protected override void SetInputDelay()
        {
            // Input stays disabled for the whole vote plus two seconds.
            InputEnableDelay = this.Countdown + 2f;
        }

        protected override void ConditionalEnableStartGameButton()
        {
            base.ConditionalEnableStartGameButton();
        }

        protected override void PopulateMutatorButtons()
        {
            // The two options come from a RandomOrderer over the valid mutators, with Advance
            // called between the two picks.
            DynamicArray<Mutators.MutatorInfo> validMutators = GetValidCombinationMutators();


            RandomOrderer randOrder = new RandomOrderer(validMutators.Count);
            int optionOneIdx = randOrder.GetNextIndex(validMutators.Count);
            randOrder.Advance();
            int optionTwoIdx = randOrder.GetNextIndex(validMutators.Count);

            // 0.4 is used both as the row width and, minus 0.05, as the description wrap width of
            // 0.35.
            float width = 0.4f;

            AddMutatorButton(SpecialEditionButtons, ref validMutators.Data[optionOneIdx]);
            AddMutatorButton(SpecialEditionButtons, ref validMutators.Data[optionTwoIdx]);
            AddMutatorButtonsRow(SpecialEditionButtons, width, new Vector2(0.3f, 0.55f));
            AllOptionButtons.Add(SpecialEditionButtons);


            // The opening announcement goes out before the per-option prompts sent in the loop
            // below.
            GameWork.TwitchChatClient.TheTwitchClient.SendChatMessage(GameWork.Localization.LocalizationDatabase.GetLocalizedString("MutatorVotingBegan"));

            for (int i = 0; i < AllOptionButtons.Count; i++)
            {
                VotingOptionData data = new VotingOptionData();
                data.Mutator = AllOptionButtons[i];
                data.DesiredPosition = data.Mutator.Button.GetPosition();
                data.DesiredSize = data.Mutator.Button.GetBaseSize().X;

                // The vote number is i + 1 to match SetVote's 1-based choice; the second option's
                // prompt is the Voting_Command text followed by "vote 2".
                data.VotingPrompt = AddTextLabel("VotingPrompt" + i, GameWork.Localization.LocalizationDatabase.GetLocalizedString("Voting_Command")+ @" ""vote " + (i + 1) + @"""", null);
                data.VotingPrompt.bAutoLocation = false;

                data.VoteTallyLabel = AddTextLabel("VotingTally" + i, GameWork.Localization.LocalizationDatabase.GetLocalizedString("Tally") + ": 0", null);
                data.VoteTallyLabel.bAutoLocation = false;
                data.VoteTallyLabel.UnselectedTextHeight = 0.04f;

                float descriptionOffset = 0.05f;
                float maxWidth = width - descriptionOffset;

                data.Description = AddTextLabel("MutatorDescription" + i, AllOptionButtons[i].Mutator.Description, null);
                data.Description.bAutoLocation = false;
                data.Description.Proxy.Justification = EImageAlignment.TopLeft;
                data.Description.MultiLineMaxWidth = maxWidth;
                data.Description.UnselectedTextHeight = 0.035f;

                // The labels must exist before this call, because it places all three under the
                // button.
                data.SetRelativePositions();

                VotingOptions.Add(data);

                // Each option is also posted to chat as its prompt plus its description.
                GameWork.TwitchChatClient.TheTwitchClient.SendChatMessage(data.VotingPrompt.Text + " for " + data.Description.Text);
            }

            MutatorDescriptionLabel = AddTextLabel("Mutator Description", " ", null);
            MutatorDescriptionLabel.SetPosition(new Vector2(0.5f, 0.8f));
            MutatorDescriptionLabel.bAutoLocation = false;

            // Each description is run through ShrinkToFitSafeArea in turn, so any sizing it
            // applies comes from the descriptions and not from the placeholder text.
            for (int i = 0; i < AllOptionButtons.Count; i++)
            {
                MutatorDescriptionLabel.Text = AllOptionButtons[i].Mutator.Description;
                MutatorDescriptionLabel.ShrinkToFitSafeArea();
            }

            // The shared label is blanked; each option shows its text through its own Description
            // label.
            MutatorDescriptionLabel.Text = " ";
        }

        /// <summary>
        /// PopScreen is swallowed only while bDoLevelLoading is set, the navigation events are
        /// always swallowed, and everything else goes to BaseHandleInputEvent.
        /// </summary>
        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            // Do not allow popping screens
            if (e.Name.Equals("PopScreen") && bDoLevelLoading)
            {
                return true;
            }
			// We don't need to select next and previous items
            else if (e.Name.Equals("SelectNext") ||
                e.Name.Equals("SelectPrevious") ||
                e.Name.Equals("SelectNext") ||
                e.Name.Equals("PreviousValue"))
            {
                return true;
            }

            return BaseHandleInputEvent(e);
        }

		/// <summary>
		/// Creates the button only once, bound to the ApplyMutatorAndStartGame callback; every call
		/// then pins it at the top centre and makes it unselectable.
		/// </summary>
		protected override void CreateStartGameButton()
		{
			if (StartGameButton == null)
			{
				StartGameButton = AddTextButton("StartGameButton", "Start Match", "ApplyMutatorAndStartGame", null);
			}
			
			StartGameButton.bAutoLocation = false;
			StartGameButton.SetPosition(new Vector2(0.5f, 0.15f));

            this.StartStartGameButtonSelectability(false);
		}

        public void SetVote(string voter, int choice)
        {
            // Once a winner is fixed, late votes get only a chat reply naming the voter.
            if (HasComputedWinningOption())
            {
                GameWork.TwitchChatClient.TheTwitchClient.SendChatMessage(voter + ": " + GameWork.Localization.LocalizationDatabase.GetLocalizedString("MutatorVotingEnded"));

                return;
            }

            // Choices outside 1..VotingOptions.Count, such as 0, or 3 with two options, are
            // dropped without a reply.
            if (choice < 1 || choice > VotingOptions.Count)
            {
                return;
            }

            // We are 0-indexed
            choice -= 1;

            // Adds the voter to the chosen option and removes them from every other. Switching
            // from vote 1 to vote 2 moves the name, and repeating a vote changes nothing.
            for (int i = 0; i < VotingOptions.Count; i++)
            {
                if (i == choice)
                {
                    if (!VotingOptions[i].Voters.Contains(voter))
                    {
                        VotingOptions[i].Voters.Add(voter);
                    }

                    continue;
                }

                if (VotingOptions[i].Voters.Contains(voter))
                {
                    VotingOptions[i].Voters.Remove(voter);
                }
            }

            RefreshVotingTallies();
        }

        void RefreshVotingTallies()
        {
            for (int i = 0; i < VotingOptions.Count; i++)
            {
                if (VotingOptions[i].CachedVoterCount != VotingOptions[i].Voters.Count)
                {
                    VotingOptions[i].CachedVoterCount = VotingOptions[i].Voters.Count;
                }

                // Every option's tally text is rewritten on each call, not only those whose count
                // changed.
                VotingOptions[i].VoteTallyLabel.Text = GameWork.Localization.LocalizationDatabase.GetLocalizedString("Tally") + ": " + VotingOptions[i].Voters.Count;
            }
        }

        public override void Update(GameTime time)
        {
            base.Update(time);

            InversionUserInterface iui = (InversionUserInterface)Owner;
            // Converts elapsed milliseconds to seconds, so 16.7 ms gives 0.0167.
            float deltaTime = (float)(time.ElapsedGameTime.TotalMilliseconds / 1000.0);
            // Countdown until mutation
		
			Countdown -= deltaTime;
            // The HasComputedWinningOption check makes the winner pick and the hand-off run only
            // once, although Countdown keeps falling.
            if (Countdown <= 0.0f && !HasComputedWinningOption())
            {
                // Get a winning option
                ComputeWinningOption();

                // Send off to the arena
                iui.BeginBettingConditional(1000000.0f);
            }
        }

        public override void Animate(GameTime time)
        {
            // Chat countdown and animation for the voting
            {
                // Adding 0.9 before truncating makes whole seconds tick early: 4.2 gives 5 and
                // 4.05 gives 4. Truncation toward zero keeps values down to -0.9 at 0.
                int newIntervalCountdown = (int)(Countdown + 0.9f);
                // Second counting, varying countdown based on time
                if (LastChatWholeSecondsCountdown > 0 && newIntervalCountdown < LastChatWholeSecondsCountdown)
                {
                    // Chat hears only the five-second warning and the end of the vote.
                    if (newIntervalCountdown == 0)
                    {
                        GameWork.TwitchChatClient.TheTwitchClient.SendChatMessage(GameWork.Localization.LocalizationDatabase.GetLocalizedString("MutatorVotingEnded"));
                    }
                    else if (newIntervalCountdown == 5)
                    {
                        GameWork.TwitchChatClient.TheTwitchClient.SendChatMessage(GameWork.Localization.LocalizationDatabase.GetLocalizedString("VotingCountdown").Replace("<X>", newIntervalCountdown.ToString()));
                    }

                    // Clamping at 0 makes the LastChatWholeSecondsCountdown > 0 test fail from
                    // then on, so the end message is sent once.
                    LastChatWholeSecondsCountdown = Math.Max(newIntervalCountdown, 0);
                }

                CountdownLabel.TextBuilder.Clear();
                // Adding 0.99 shows a ceiling-like value: 4.01 shows 5, 4.0 shows 4, and anything
                // below -0.99 still shows 0.
                CountdownLabel.TextBuilder.Append(Math.Max((int)(Countdown + 0.99f), 0));

                // Starting half a second after the end, alpha drops by 5 per Animate call; the
                // else branch stops at 0 so the byte cannot wrap.
                if (Countdown < -0.5)
                {
                    if (CountdownLabel.UnselectedColor.A > 5)
                    {
                        CountdownLabel.UnselectedColor.A -= 5;
                    }
                    else
                    {
                        CountdownLabel.UnselectedColor.A = 0;
                    }
                }
                else if (Countdown < 5.5f && Countdown >= -0.25f)
                {
                    // sin² of (Countdown + 0.5)π peaks at each whole second (Countdown 3 gives
                    // weight 1) and is 0 at each half second, so the label swells by 1.3× and
                    // turns red once per second.
                    float weight = (float)Math.Sin((Countdown + 0.5f) * Math.PI);
                    weight = weight * weight;
                    // The base height is the screen's UnselectedTextHeight, not the label's.
                    CountdownLabel.UnselectedTextHeight = MiscMath.Lerp(UnselectedTextHeight, UnselectedTextHeight * 1.3f, weight);
                    CountdownLabel.UnselectedColor = Color.Lerp(Color.White, Color.Red, weight);
                }
            }
            

            // Vote-sizing animation
            {
                // Animate the vote weights
                int largestVote = 3;
                // largestVote starts at 3, so sizes are relative to at least three votes: one vote
                // out of a top of 1 gives weight 1/3, squared 0.11, and size about 0.061.
                for (int i = 0; i < VotingOptions.Count; i++)
                {
                    int size = VotingOptions[i].Voters.Count;
                    if (size > largestVote)
                    {
                        largestVote = size;
                    }
                }

                bool bWinneredOutOptions = HasComputedWinningOption();
                
                if (bWinneredOutOptions)
                {
                    for (int i = 0; i < VotingOptions.Count; i++)
                    {
                        Vector2 pos = VotingOptions[i].Mutator.Button.GetPosition();
                        // When WinningVoteIndex is -1, this test holds for every option, so all of
                        // them dim and later slide off.
                        if (i != WinningVoteIndex)
                        {
                            Color uc = VotingOptions[i].Mutator.Button.GetUnselectedColor();
                            // Losers are capped at half opacity (128) but never raised.
                            uc.A = Math.Min(uc.A, (byte)128);
                            VotingOptions[i].Mutator.Button.SetUnselectedColor(uc);
                            
                            if (Countdown < -1.5f)
                            {
                                // Once Countdown passes -1.5, losers head one screen width away
                                // from the centre: x 0.8 goes to 1.5 and x 0.2 goes to -0.5.
                                VotingOptions[i].DesiredPosition = new Vector2(Math.Sign(pos.X - 0.5f) * 1.0f + 0.5f, pos.Y);
                            }
                        }
                        else
                        {
                            // The winner waits until the next option's button is more than 1 unit
                            // from the screen centre, then moves to x 0.5; with two options, that
                            // next option is the loser.
                            int otherIdx = (i + 1) % VotingOptions.Count;
                            Vector2 otherPos = VotingOptions[otherIdx].Mutator.Button.GetPosition();
                            if ((otherPos - new Vector2(0.5f, 0.5f)).LengthSquared() > 1f)
                            {
                                VotingOptions[i].DesiredPosition = new Vector2(0.5f, pos.Y);
                            }
                        }

                        // Every option's voting prompt fades by 10 alpha per call once a winner is
                        // fixed.
                        if (VotingOptions[i].VotingPrompt.UnselectedColor.A > 10)
                        {
                            VotingOptions[i].VotingPrompt.UnselectedColor.A -= 10;
                        }
                        else
                        {
                            VotingOptions[i].VotingPrompt.UnselectedColor.A = 0;
                        }
                    }
                }

                float maxSizeDesc = 0.15f;
				float minSizeDesc = 0.05f;

                for (int i = 0; i < VotingOptions.Count; i++)
                {
                    float weight;
                    if (bWinneredOutOptions && (i == WinningVoteIndex))
                    {
                        // 1.1 squares to 1.21, above the 1.0 that the top-voted option can reach,
                        // so the winner grows past every vote-driven size.
                        weight = 1.1f;
                    }
                    else
                    {
                        weight = (float)VotingOptions[i].Voters.Count / (float)largestVote;
                    }
                    // Squaring stresses leads: half the top votes gives only a quarter of the size
                    // range.
                    weight = weight * weight;

                    VotingOptions[i].DesiredSize = MiscMath.Lerp(minSizeDesc, maxSizeDesc, weight);
                    // A fixed step of about 1/60 s is used instead of the frame time, so spring
                    // speed follows the rate of Animate calls.
                    VotingOptions[i].Animate(0.0167f);
                }
            }

            base.Animate(time);
        }

        bool HasComputedWinningOption()
        {
            // Both -1 (no votes) and any real index count as computed; only -2 does not.
            return WinningVoteIndex >= -1;
        }

        void ComputeWinningOption()
        {
            // Ties are broken uniformly at random, and an empty list, meaning no option has a
            // vote, gives -1.
            DynamicArray<int> tieOptions = GetTiedOptions();

            if (tieOptions.Count > 0)
            {
                WinningVoteIndex = tieOptions[MiscMath.NonDeterministicRand(tieOptions.Count)];
            }
            else
            {
                WinningVoteIndex = -1;
            }
        }

        /// <summary>
        /// Determines if any of our voting options are actually tied
        /// </summary>
        bool DoesTieExist()
        {
            // More than one option sharing the top count (at least one vote) is a tie.
            return GetTiedOptions().Count > 1;
        }

        DynamicArray<int> GetTiedOptions()
        {
            // Starting the maximum at 1 drops options with no votes: counts [2,2] give [0,1],
            // [3,1] give [0], and [0,0] give an empty list.
            int maxNumVotes = 1;
            DynamicArray<int> maxEntries = new DynamicArray<int>();

            for (int i = 0; i < VotingOptions.Count; i++)
            {
                int voteCount = VotingOptions[i].Voters.Count;
                if (voteCount > maxNumVotes)
                {
                    maxEntries.Count = 0;
                    maxEntries.Add(i);
                    maxNumVotes = voteCount;
                }
                else if (voteCount == maxNumVotes)
                {
                    maxEntries.Add(i);
                }
            }

            return maxEntries;
        }

        MutatorButtonInfo GetWinningMutator()
        {
            // Returns null both before a winner is computed (-2) and when nobody voted (-1).
            if (WinningVoteIndex < 0)
            {
                return null;
            }

            return VotingOptions[WinningVoteIndex].Mutator;
        }

        /// <summary>
        /// Hides the base StaticInit and registers ApplyMutatorAndStartGame as a UI callback.
        /// </summary>
        static new public void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", ApplyMutatorAndStartGame);
        }
        
		/// <summary>
		/// Runs when the start button fires. It computes a winner if the countdown has not, so an
		/// early start still uses the current votes.
		/// </summary>
		static void ApplyMutatorAndStartGame(UIScreen screen, Microsoft.Xna.Framework.PlayerIndex player)
        {
            UIMutatorVotingScreen menu = (UIMutatorVotingScreen)screen;
            if (!menu.HasComputedWinningOption())
            {
                menu.ComputeWinningOption();
            }

            MutatorButtonInfo mutator = menu.GetWinningMutator();
            if (mutator != null)
            {
                // The winner is marked enabled before ApplyMutator writes it into the current
                // launch parameters.
                mutator.bEnabled = true;
                menu.ApplyMutator(mutator, InversionUserInterface.GetGameLaunchParameters(), menu.GameTypeDefaultLaunchParams);
            }

			// The match starts even when no mutator won.
			UIMutatorsScreen.StartGameWithMutators(screen, player);
		}
    }
}
