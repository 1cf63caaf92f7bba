/*
 * Shows the pre-match preview for the current campaign challenge as a timed sequence of phases: a
 * book quote with a prompt, then fighter portraits, then match type and mutator details, then a
 * continue prompt. Update keeps the library books and the global launch parameters in step with
 * the current challenge. Animate draws everything the current phase has reached and advances
 * CurrentPhaseTime. The display methods and HandleInputEvent move CurrentScreenPhase forward.
 * Every draw is rebuilt each frame from the phase and its elapsed time, and a count of elements
 * shown per frame drives the impact sounds.
 */
namespace Inversion2D.UI
{
	using GameWork;
	using GameWork.Audio;
	using GameWork.Input;
	using GameWork.Threading;
	using GameWork.Threading.Messages;
	using GameWork.UI;
	using GameWork.Graphics;
	using Inversion2D.GameLaunching;
	using Inversion2D.MainLoop;
	using Microsoft.Xna.Framework;
	using System;
	using System.Linq;
	using Microsoft.Xna.Framework.Graphics;
	using StringHelpers = GameWork.StringHelpers;
	using System.Runtime.CompilerServices;
	

	/// <summary>
	/// Extends the generic level preview screen. bIsCampaign, taken from the archetype, decides
	/// whether PopScreen asks to exit the campaign, whether the match description shows, and
	/// whether mutators get text rows or a bare icon row.
	/// </summary>
	public class UICampaignLevelPreviewScreen : UILevelPreviewScreen
	{
		/// <summary>
		/// Moves only forward, through IncrementScreenProgression or the Initial branch of the
		/// Activate handler. PreGainedFocus and ResetScreenProgression put it back to Initial.
		/// </summary>
		protected UICampaignLevelPreviewScreen.EScreenProgressionPhase CurrentScreenPhase;
		/// <summary>
		/// Seconds spent in the current phase. It is reset to 0 on every advance and grows in
		/// Animate only on frames where the phase did not change.
		/// </summary>
		private float CurrentPhaseTime;
		private Vector2 PromptButtonSize = new Vector2(0.0502744f, 0.07f);
		private Vector2 ContinuePromptPosition = new Vector2(0.75f, 0.69f);
		/// <summary>
		/// Recounted from zero on every DisplayFighters call. Reaching the challenge's character
		/// count is one condition for leaving the fighters phase.
		/// </summary>
		private int NumFightersDislayed;
		private Material PortraitFrameMaterial;
		/// <summary>
		/// Indexed by the draw index used in DisplayFighters, which counts portraits and the versus
		/// slot. This gives each portrait its own color replacement parameters.
		/// </summary>
		private DynamicArray<Material> PortraitCharacterMaterials;
		/// <summary>
		/// Four "VS" labels. Slot 0 sits between the friendly and opposing rows, and higher slots
		/// sit between opposing portraits when several enemy teams face the player.
		/// </summary>
		private DynamicArray<UITextLabel> VersusLabels;
		private UITextLabel MatchTypeLabel;
		private UITextLabel MatchTypeDescriptionLabel;
		/// <summary>
		/// Grown on demand by DrawMutator. A slot stays null until a mutator at that index is first
		/// drawn in campaign mode.
		/// </summary>
		private DynamicArray<UITextLabel> MutatorDescriptions = new DynamicArray<UITextLabel>();
		protected float MutatorIconHeight = 0.075f;
		private ContinuePromptButton ContinuePrompt;
		private ContinuePromptButton InitialPrompt;
		/// <summary>
		/// Highest request count already answered with a sound. It is reset only in PreGainedFocus.
		/// </summary>
		private int NumImpactSoundsPlayed;
		/// <summary>
		/// Rebuilt from zero each Animate by counting the elements shown this frame. When it passes
		/// NumImpactSoundsPlayed, UpdateSounds plays a sound.
		/// </summary>
		private int NumImpactSoundsRequested;
		/// <summary>
		/// First character portrait drawn since focus was gained. Its sound library supplies every
		/// impact sound.
		/// </summary>
		private AssetReference<CharacterDefinition> FirstDisplayedChar = new AssetReference<CharacterDefinition>();
		private bool bIsCampaign;

		/// <summary>
		/// Loads score puck assets and builds all portrait materials up front, so drawing never
		/// allocates them.
		/// </summary>
		public UICampaignLevelPreviewScreen(UILevelPreviewScreenArchetype arch, UserInterface owner)
			: base(arch, owner)
		{
			InversionGameCode.LoadScorePuckAssets();
			this.AllocateMaterials();
			this.bIsCampaign = arch.IsCampaign;
		}

		/// <summary>
		/// Starts arena selection unless a game is running or launching. Resets the phase and the
		/// sound counters, and picks a quote for the arena now selected.
		/// </summary>
		public override void PreGainedFocus()
		{
			base.PreGainedFocus();
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			if (!owner.bGameActive && !owner.bGameLaunching)
			{
				owner.BeginSelectingArena();
			}
			this.CurrentScreenPhase = UICampaignLevelPreviewScreen.EScreenProgressionPhase.Initial;
			this.NumImpactSoundsPlayed = 0;
			this.NumImpactSoundsRequested = 0;
			this.FirstDisplayedChar.Asset = null;
			ArenaDesc currentArenaSelection = owner.GetCurrentArenaSelection();
			this.ChooseBookQuote(currentArenaSelection);
		}

		/// <summary>
		/// Creates the prompt once. It is placed 0.06 below the quote's bottom edge, found as
		/// centre plus half height: a quote centred at y 0.4 and 0.1 tall puts the prompt at 0.51.
		/// </summary>
		private void InitInitialPrompt()
		{
			if (!this.InitialPrompt.IsCreated())
			{
				this.InitialPrompt.Create(this, this.PromptButtonSize, false);
			}
			Vector2 position = this.QuoteLabel.GetPosition() + new Vector2(0f, this.QuoteLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected).Y * 0.5f + 0.06f);
			this.InitialPrompt.SetPosition(position);
		}

		/// <summary>
		/// The versus labels must exist before the progression is reset, because Animate hides them
		/// in early phases. The challenge is then posted to the simulation thread.
		/// </summary>
		public override void PostGainedFocus()
		{
			base.PostGainedFocus();
			this.AllocateVersusLabels();
			this.HideNonCampaignItems();
			base.SelectItem(this.LevelNameButton);
			this.ResetScreenProgression();
			this.SendChallengeToSimThread();
		}

		private void ResetScreenProgression()
		{
			this.CurrentScreenPhase = UICampaignLevelPreviewScreen.EScreenProgressionPhase.Initial;
			this.CurrentPhaseTime = 0f;
			this.NumFightersDislayed = 0;
			this.InitInitialPrompt();
			if (this.ContinuePrompt.IsCreated())
			{
				this.ContinuePrompt.SetVisibility(false);
			}
		}

		/// <summary>
		/// Stops at ReadyForLaunch, so extra calls in the last phase leave both the phase and its
		/// timer unchanged.
		/// </summary>
		private void IncrementScreenProgression()
		{
			if (this.CurrentScreenPhase < UICampaignLevelPreviewScreen.EScreenProgressionPhase.ReadyForLaunch)
			{
				this.CurrentScreenPhase++;
				this.CurrentPhaseTime = 0f;
			}
		}

		/// <summary>
		/// Does nothing once the campaign is complete. Otherwise it posts the current challenge to
		/// the simulation thread as "MetagameData" and then sets player teams.
		/// </summary>
		protected virtual void SendChallengeToSimThread()
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			Scene scene = owner.GetScene();
			CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
			if (!meta.IsComplete())
			{
				CampaignChallenge currentChallenge = meta.GetCurrentChallenge();
				CampaignMetadataSimData campaignSimData = new CampaignMetadataSimData();
				campaignSimData.CurrentChallenge = currentChallenge;
				GenericMessage message = new GenericMessage("MetagameData", campaignSimData, EThreadID.UI, EThreadID.Simulation, false);
				ThreadMessageManager.GetManager().SendMessage(message);
				// Four player slots, with int.MaxValue left for players absent from the challenge.
				// Each ChallengeCharacterInfo.PlayerIndex must lie in 0..3.
				int[] teams = new int[] { int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue };
				DynamicArray<ChallengeCharacterInfo> characters = currentChallenge.Characters;
				for (int i = 0; i < characters.Count; i++)
				{
					ChallengeCharacterInfo charInfo = characters[i];
					teams[charInfo.PlayerIndex] = charInfo.Team;
				}
				UIUtilityFunctions.SetPlayerTeams(teams);
			}
		}

		/// <summary>
		/// Created hidden and fully transparent. AnimatePrompts sets its alpha and
		/// DisplayLaunchPrompt makes it visible.
		/// </summary>
		private void InitContinuePrompt()
		{
			if (!this.ContinuePrompt.IsCreated())
			{
				this.ContinuePrompt.Create(this, this.PromptButtonSize, true);
			}
			this.ContinuePrompt.SetPosition(this.ContinuePromptPosition);
			this.ContinuePrompt.SetVisibility(false);
			this.ContinuePrompt.SetAlpha(0);
		}

		/// <summary>
		/// The hidden items and the LevelNameButton selection are enforced every frame, not once.
		/// Prompt and camera work runs only while this screen is active.
		/// </summary>
		public override void Update(GameTime time)
		{
			base.Update(time);
			this.HideNonCampaignItems();
			base.SelectItem(this.LevelNameButton);
			if (this.Owner.ActiveScreen == this)
			{
				this.AnimatePrompts();
				this.UpdateCameraAndArenaSelection();
				// Once the sequence has left Initial, betting is requested on every frame.
				if (this.CurrentScreenPhase > UICampaignLevelPreviewScreen.EScreenProgressionPhase.Initial)
				{
					InversionUserInterface owner = (InversionUserInterface) this.Owner;
					owner.BeginBettingConditional(1000000f);
				}
			}
		}

		/// <summary>
		/// Lays the screen out against the first double-page render target of the book, not the
		/// window.
		/// </summary>
		public override Vector2 GetPhysicalDimensions()
		{
			Vector2 resolution = LibraryScene.BookPage.DoublePageRenderTargetPool[0].GetResolution();
			return resolution;
		}

		/// <summary>
		/// Acts only while arena selection runs, this screen is active for more than 2 seconds and
		/// the library is idle. The order of checks matters: an unlocked character is shown first,
		/// then a finished campaign pushes the victory screen, then the launch parameters are
		/// synced and the book opened.
		/// </summary>
		private void UpdateCameraAndArenaSelection()
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
			if ((owner.bSelectingArena && (this == owner.ActiveScreen)) && ((this.TimeAsActiveScreen > 2.0) && owner.LibraryScene.IsIdle()))
			{
				CampaignChallenge currentChallenge;
				CharacterDefinition asset = meta.NewlyUnlockedCharacter.Asset;
				// Despite its name, this holds whether the current book is fully open, so the
				// unlock and victory branches wait for an open book.
				bool bAllBooksClosed = owner.LibraryScene.IsCurrentBookFullyOpen();
				if ((asset != null) && bAllBooksClosed)
				{
					owner.ShowUnlockedCharacter();
					return;
				}
				if (meta.IsComplete() && !this.Owner.HasWaitingPushScreen())
				{
					if (bAllBooksClosed)
					{
						this.Owner.PushScreen("CampaignCompleteVictoryScreen", null);
						return;
					}
				}
				if (!meta.IsComplete())
				{
					currentChallenge = meta.GetCurrentChallenge();
					GameLaunchParameters globalLaunchParams = InversionUserInterface.GetGameLaunchParameters();
					string levelName = globalLaunchParams.LevelName;
					// Below JoinedChannel the challenge's mutated parameters are used. Once the
					// Twitch channel is joined, the unmutated ones are used.
					GameLaunchParameters challengeParams = (owner.TwitchStatus < ETwitchConnectionStatus.JoinedChannel) ? currentChallenge.LaunchParams : currentChallenge.UnmutatedLaunchParams;
					// Reselects only on a difference. Storing a copy of the challenge parameters
					// makes later frames compare equal, so the book animation starts once per
					// change.
					if (!globalLaunchParams.IsEqual(challengeParams))
					{
						ArenaDesc desc = InversionGameCode.GetMapEntryFromFilename(challengeParams.LevelName, challengeParams.GameType);
						owner.SelectArenaAndAnimateBooks(1, ref desc, challengeParams.GameType);
						globalLaunchParams = new GameLaunchParameters();
						globalLaunchParams.CopyFrom(challengeParams);
						InversionUserInterface.SetGameLaunchParameters(globalLaunchParams);
					}
				}
				if (!owner.LibraryScene.IsCurrentBookFullyOpen())
				{
					owner.LibraryScene.OpenCurrentBook(LibraryScene.BookOpenSpeed);
				}
			}
		}

		/// <summary>
		/// Each item may be absent, so each is null-checked before it is hidden.
		/// </summary>
		private void HideNonCampaignItems()
		{
			if (this.LevelDescLabel != null)
			{
				this.LevelDescLabel.SetVisibility(false);
			}
			if (this.ChooseOptionsButton != null)
			{
				this.ChooseOptionsButton.SetVisibility(false);
			}
			if (base.AIBotCountContainer.AIBotCountButton != null)
			{
				base.AIBotCountContainer.AIBotCountButton.SetVisibility(false);
			}
		}

		/// <summary>
		/// While arena selection runs, navigation and special-action events are swallowed.
		/// PopScreen and Activate are handled here, and all other events go to the base screen.
		/// </summary>
		public override bool HandleInputEvent(InputReceiverEvent e)
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			if (owner.bSelectingArena)
			{
				if ((e.Name.Equals("SelectNext") || e.Name.Equals("NextValue")) || ((e.Name.Equals("SelectPrevious") || e.Name.Equals("PreviousValue")) || (e.Name.Equals("RightShoulder") || e.Name.Equals("LeftShoulder"))))
				{
					return true;
				}
				if (e.Name.Equals("ScreenSpecialAction"))
				{
					return true;
				}
				// A finished campaign blocks leaving. Otherwise the exit confirmation opens only
				// with the book fully open, and the event is consumed either way.
				if ((this.bIsCampaign && e.Name.Equals("PopScreen")) && (owner.ActiveScreen is UILevelPreviewScreen))
				{
					CampaignMetagame metagame = owner.GetMetagame() as CampaignMetagame;
					if ((metagame != null) && metagame.IsComplete())
					{
						return true;
					}
					if (owner.LibraryScene.IsCurrentBookFullyOpen())
					{
						owner.PushScreen("ExitCampaignConfirmScreen", null);
					}
					return true;
				}
				if (e.Name.Equals("Activate"))
				{
					CampaignMetagame metagame = owner.GetMetagame() as CampaignMetagame;
					if ((metagame != null) && metagame.IsComplete())
					{
						return true;
					}
					// ReadyForLaunch runs the PreLaunchGame hook before activating the level
					// button. From Initial, Activate advances only with a fully open book that is
					// not the main book. In the fighters and details phases Activate is consumed
					// with no effect.
					if (this.CurrentScreenPhase == UICampaignLevelPreviewScreen.EScreenProgressionPhase.ReadyForLaunch)
					{
						this.PreLaunchGame();
						this.LevelNameButton.Activate(e.Player);
					}
					else if (((this.CurrentScreenPhase == UICampaignLevelPreviewScreen.EScreenProgressionPhase.Initial) && owner.LibraryScene.IsCurrentBookFullyOpen()) && !LibraryScene.IsMainBook(owner.LibraryScene.GetCurrentBook()))
					{
						this.CurrentScreenPhase++;
						this.CurrentPhaseTime = 0f;
					}
					return true;
				}
			}
			return base.HandleInputEvent(e);
		}

		/// <summary>
		/// Empty hook run just before launch. Subclasses can override it.
		/// </summary>
		protected virtual void PreLaunchGame()
		{
		}

		/// <summary>
		/// Draws every phase reached so far. Earlier phases get a very large time so every timed
		/// step in them counts as finished and they appear complete.
		/// </summary>
		public override void Animate(GameTime time)
		{
			base.Animate(time);
			if (this == this.Owner.ActiveScreen)
			{
				// Resets the quote to alpha 200 each frame. DisplayFighters may lower it later in
				// the same frame.
				this.QuoteLabel.UnselectedColor.A = 200;
				UICampaignLevelPreviewScreen.EScreenProgressionPhase currentScreenPhase = this.CurrentScreenPhase;
				// Each display step adds to this count during the frame. UpdateSounds then
				// compares the total with the sounds already played.
				this.NumImpactSoundsRequested = 0;
				// Before fighters show, the versus, match and mutator items are hidden and the
				// mutator text is cleared, so a restarted sequence shows no stale details.
				if (this.CurrentScreenPhase < UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingFighters)
				{
					for (int i = 0; i < this.VersusLabels.Count; i++)
					{
						this.VersusLabels[i].SetVisibility(false);
					}
					if (this.MatchTypeLabel != null)
					{
						this.MatchTypeLabel.SetVisibility(false);
					}
					if (this.MatchTypeDescriptionLabel != null)
					{
						this.MatchTypeDescriptionLabel.SetVisibility(false);
					}
					for (int j = 0; j < this.MutatorDescriptions.Count; j++)
					{
						this.MutatorDescriptions[j].SetVisibility(false);
						this.MutatorDescriptions[j].UnselectedColor.A = 0;
						this.MutatorDescriptions[j].Text = "";
					}
				}
				if (this.CurrentScreenPhase >= UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingFighters)
				{
					float phaseTime = (UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingFighters == this.CurrentScreenPhase) ? this.CurrentPhaseTime : 1000000f;
					this.DisplayFighters(time, phaseTime);
				}
				if (this.CurrentScreenPhase >= UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingDetails)
				{
					float drawDetailsTime = (UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingDetails == this.CurrentScreenPhase) ? this.CurrentPhaseTime : 1000000f;
					this.DisplayMatchDetails(time, drawDetailsTime);
				}
				if (this.CurrentScreenPhase >= UICampaignLevelPreviewScreen.EScreenProgressionPhase.ReadyForLaunch)
				{
					this.DisplayLaunchPrompt();
				}
				// Time is added only if no display step advanced the phase this frame, so a new
				// phase starts at exactly 0. Whole milliseconds are used: a 16.7 ms frame adds
				// 0.016 s.
				if (currentScreenPhase == this.CurrentScreenPhase)
				{
					this.CurrentPhaseTime += ((float) time.ElapsedGameTime.Milliseconds) / 1000f;
				}
				this.UpdateSounds();
				base.ComputeButtonLocations();
			}
		}

		/// <summary>
		/// The initial prompt tracks the quote every frame. In Initial it fades in only once the
		/// selected arena matches the challenge arena: alpha = (t − 0.5) × 480 clamped to 0..240,
		/// starting at 0.5 s and full at 1.0 s (t = 0.75 gives 120).
		/// </summary>
		private void AnimatePrompts()
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			if (this.InitialPrompt.IsCreated())
			{
				Vector2 position = this.QuoteLabel.GetPosition() + new Vector2(0f, this.QuoteLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected).Y * 0.5f + 0.06f);
				this.InitialPrompt.SetPosition(position);
				if (this.CurrentScreenPhase == UICampaignLevelPreviewScreen.EScreenProgressionPhase.Initial)
				{
					byte alpha = 0;
					ArenaDesc currentArenaSelection = owner.GetCurrentArenaSelection();
					CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
					if (!meta.IsComplete() && StringHelpers.AreStringsEqualIgnoreCase(meta.GetCurrentChallenge().Arena.FriendlyName, currentArenaSelection.FriendlyName, 0x7fffffff))
					{
						alpha = (byte) MiscMath.Clamp<int>((int) ((this.CurrentPhaseTime - 0.5f) * 480f), 0, 240);
					}
					this.InitialPrompt.SetAlpha(alpha);
				}
			}
			if (this.ContinuePrompt.IsCreated())
			{
				byte alpha = 0;
				if (this.CurrentScreenPhase == UICampaignLevelPreviewScreen.EScreenProgressionPhase.ReadyForLaunch)
				{
					// Faster fade: starts at 0.1 s and reaches 240 at 0.35 s. For example, t = 0.2
					// gives 96.
					alpha = (byte) MiscMath.Clamp<int>((int) ((this.CurrentPhaseTime - 0.1f) * 960f), 0, 240);
				}
				this.ContinuePrompt.SetAlpha(alpha);
				this.ContinuePrompt.SetPosition(this.ContinuePromptPosition);
			}
		}

		/// <summary>
		/// Rebuilds the whole fighter layout each frame from drawFightersTime, spending that time
		/// in slices. It fades the quote out over 1 s, shows friendly portraits 0.25 s apart, waits
		/// 0.5 s, fades in VS, waits 0.5 s, then shows opposing portraits. A portrait appears as
		/// soon as its slice starts, and the loops stop at the slice where the time runs out.
		/// </summary>
		private void DisplayFighters(GameTime gameTime, float drawFightersTime)
		{
			if (this.PortraitCharacterMaterials != null)
			{
				InversionUserInterface owner = (InversionUserInterface) this.Owner;
				Scene scene = owner.GetScene();
				CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
				float delay = 1f;
				// Fades the quote and initial prompt out over the first second. At 0.5 s the quote
				// alpha is 100 and the prompt alpha is 120.
				float alpha = 1f - MiscMath.Clamp<float>((float) (drawFightersTime / delay), (float) 0f, (float) 1f);
				this.QuoteLabel.UnselectedColor.A = MiscMath.Clamp<byte>((byte) (alpha * 200f), 0, 200);
				this.InitialPrompt.SetAlpha(MiscMath.Clamp<byte>((byte) (alpha * 240f), 0, 240));
				drawFightersTime -= delay;
				if (drawFightersTime > 0f)
				{
					float fadeAlpha;
					// The puck's aspect ratio, about 1.58, makes the portrait size about 0.1 by
					// 0.158.
					Vector2 puckDimensions = new Vector2(2f, 1.2657807f);
					float aspect = puckDimensions.X / puckDimensions.Y;
					Vector2 size = new Vector2(0.1f) * new Vector2(1f, aspect);
					CampaignChallenge currentChallenge = meta.GetCurrentChallenge();
					DynamicArray<ChallengeCharacterInfo> characters = currentChallenge.Characters;
					bool bManyBots = CampaignMetagame.IsManyBotChallenge(ref currentChallenge);
					// The row is centred on x 0.25. Without mutators it sits 0.05 lower.
					Vector2 location = new Vector2(0.25f, 0.1f + (0.5f * size.Y));
					if (currentChallenge.Mutators == null)
					{
						location.Y += 0.05f;
					}
					int friendlyCount = 0;
					int opposingCount = 0;
					for (int i = 0; i < characters.Count; i++)
					{
						if (characters[i].Team == currentChallenge.FriendlyTeam)
						{
							friendlyCount++;
						}
						else
						{
							opposingCount++;
						}
					}
					this.NumFightersDislayed = 0;
					// Spacing adds 20% of the width to both axes, 0.12 across. Three friendlies
					// then start at 0.25 − 0.12 = 0.13, giving 0.13, 0.25 and 0.37.
					Vector2 spacing = size + new Vector2(size.X * 0.2f);
					location.X -= ((friendlyCount - 1) * 0.5f) * spacing.X;
					float friendlyDelay = 0.25f;
					float friendlyFadeTime = Math.Min(friendlyDelay, 0.2f);
					int index = 0;
					for (int j = 0; j < characters.Count; j++)
					{
						if (characters[j].Team == currentChallenge.FriendlyTeam)
						{
							AssetReference<CharacterDefinition> charDef = characters[j].CharDef;
							fadeAlpha = 1f;
							// Each portrait fades in over the first 0.2 s of its slice. With 0.1 s
							// into the slice, alpha is 0.5.
							if (drawFightersTime < friendlyFadeTime)
							{
								fadeAlpha = MiscMath.Clamp<float>((float) (drawFightersTime / friendlyFadeTime), (float) 0f, (float) 1f);
							}
							// DrawPortrait uses three consecutive layers, so layers are spaced by
							// 3 per index.
							this.DrawPortrait(scene, index, (CharacterDefinition) charDef, location, size, fadeAlpha, (uint) (index * 3));
							location.X += spacing.X;
							this.NumFightersDislayed++;
							index++;
							if (this.FirstDisplayedChar.Asset == null)
							{
								this.FirstDisplayedChar.Asset = (CharacterDefinition) charDef;
							}
							this.NumImpactSoundsRequested++;
							drawFightersTime -= friendlyDelay;
							if (drawFightersTime <= 0f)
							{
								break;
							}
						}
					}
					// A 0.5 s pause between the friendly row and the versus label.
					drawFightersTime -= 0.5f;
					if (drawFightersTime > 0f)
					{
						location.X = 0.25f;
						float versusDelay = 0.5f;
						// The VS label appears only if at least one friendly portrait was drawn.
						// It then takes a 0.5 s slice of its own.
						if (this.NumFightersDislayed > 0)
						{
							location.Y += 0.1f;
							this.VersusLabels[0].SetVisibility(true);
							this.VersusLabels[0].bAutoLocation = false;
							this.VersusLabels[0].SetPosition(location);
							float versusFadeTime = 0.15f;
							fadeAlpha = 1f;
							if (drawFightersTime < versusFadeTime)
							{
								fadeAlpha = MiscMath.Clamp<float>((float) (drawFightersTime / versusFadeTime), (float) 0f, (float) 1f);
							}
							byte versusAlpha = (byte) MiscMath.Clamp<int>((int) (fadeAlpha * 255f), 0, 0xff);
							this.VersusLabels[0].UnselectedColor.A = versusAlpha;
							this.VersusLabels[0].Animate(gameTime);
							this.NumImpactSoundsRequested++;
							// The versus slot also takes an index, so opposing portraits use the
							// next material and layer group.
							index++;
							drawFightersTime -= versusDelay;
							if (drawFightersTime <= 0f)
							{
								return;
							}
						}
						Vector2 opposingSize = size;
						Vector2 opposingSpacing = spacing;
						if (bManyBots)
						{
							// Many-bot challenges squeeze the opposing row into a 0.45 width. With
							// 0.1-wide portraits, 8 characters and 1 friendly, the spacing is 0.35
							// / 7 = 0.05. Rows step 1.2 × portrait height.
							opposingSpacing = new Vector2((0.45f - opposingSize.X) / ((float) (currentChallenge.Characters.Count - this.NumFightersDislayed)), opposingSize.Y * 1.2f);
						}
						// Set when opposing characters belong to more than one team. This is
						// checked only for challenge types that are not many-bot.
						bool hasMultiVsSpacing = false;
						if (!CampaignMetagame.IsManyBotChallenge(currentChallenge.ChallengeType))
						{
							int opposingTeamNum = -1;
							for (int k = 0; k < characters.Count; k++)
							{
								int characterTeamNum = characters[k].Team;
								if (characterTeamNum != currentChallenge.FriendlyTeam)
								{
									if ((opposingTeamNum > -1) && (characterTeamNum != opposingTeamNum))
									{
										hasMultiVsSpacing = true;
										break;
									}
									opposingTeamNum = characterTeamNum;
								}
							}
						}
						float vsSize = 0.15f;
						// With several enemy teams each opposing step widens by 15%, leaving room
						// for a VS label between portraits.
						float charSizeScale = 1f + (hasMultiVsSpacing ? vsSize : 0f);
						location.X = 0.25f - (((opposingCount - 1) * 0.5f) * (opposingSpacing.X * charSizeScale));
						location.Y += 0.115f;
						int opposingLabelIndex = 0;
						for (int l = 0; l < characters.Count; l++)
						{
							if (characters[l].Team != currentChallenge.FriendlyTeam)
							{
								// In many-bot challenges only the first opposing portrait gets a
								// 0.5 s slice; the rest get 0.2 s.
								float opposingDelay = ((bManyBots && (opposingLabelIndex > 0)) ? 0.2f : 0.5f);
								float opposingFadeTime = Math.Min(opposingDelay, 0.2f);
								AssetReference<CharacterDefinition> opposingCharDef = characters[l].CharDef;
								fadeAlpha = 1f;
								if (drawFightersTime < opposingFadeTime)
								{
									fadeAlpha = MiscMath.Clamp<float>((float) (drawFightersTime / opposingFadeTime), (float) 0f, (float) 1f);
								}
								// With several enemy teams a VS label is drawn before each
								// opposing portrait after the first. It fades twice as fast as the
								// portrait, and moving half a step before plus half after the
								// portrait keeps the full scaled step per portrait.
								if (hasMultiVsSpacing && (opposingLabelIndex > 0))
								{
									UITextLabel vsLabel = this.VersusLabels[opposingLabelIndex];
									vsLabel.SetVisibility(true);
									vsLabel.SetPosition(location);
									vsLabel.UnselectedColor.A = (byte) MiscMath.Clamp<int>((int) (fadeAlpha * 510f), 0, 0xff);
									vsLabel.Animate(gameTime);
									location.X += ((opposingSpacing.X * charSizeScale) * 0.5f);
								}
								this.DrawPortrait(scene, index, (CharacterDefinition) opposingCharDef, location, opposingSize, fadeAlpha, (uint) (index * 3));
								location.X += opposingSpacing.X * (hasMultiVsSpacing ? (charSizeScale * 0.5f) : 1f);
								this.NumImpactSoundsRequested++;
								this.NumFightersDislayed++;
								opposingLabelIndex++;
								index++;
								if (this.FirstDisplayedChar.Asset == null)
								{
									this.FirstDisplayedChar.Asset = (CharacterDefinition) opposingCharDef;
								}
								drawFightersTime -= opposingDelay;
								if (drawFightersTime <= 0f)
								{
									break;
								}
							}
						}
						// Leaves the fighters phase only after every character is drawn and more
						// than 0.5 s of time remains. When the phase is drawn as complete, the
						// large time meets this at once.
						if (((this.CurrentScreenPhase == UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingFighters) && (this.NumFightersDislayed >= characters.Count)) && (drawFightersTime > 0.5f))
						{
							this.IncrementScreenProgression();
						}
					}
				}
			}
		}

		/// <summary>
		/// Tops the list up to four labels and hides them all. Repeated focus gains therefore never
		/// add duplicates.
		/// </summary>
		private void AllocateVersusLabels()
		{
			if (this.VersusLabels == null)
			{
				this.VersusLabels = new DynamicArray<UITextLabel>(4);
			}
			for (int i = this.VersusLabels.Count; i < 4; i++)
			{
				this.VersusLabels.Add(base.AddTextLabel("Versus", "VS", null));
				this.VersusLabels.Last().bAutoLocation = false;
			}
			for (int j = 0; j < this.VersusLabels.Count; j++)
			{
				this.VersusLabels[j].SetVisibility(false);
			}
		}

		/// <summary>
		/// Plays at most one sound per frame, however many elements appeared. If the character has
		/// no sound library the counts are still synced, so no backlog builds up.
		/// </summary>
		private void UpdateSounds()
		{
			if ((this.NumImpactSoundsPlayed < this.NumImpactSoundsRequested) && (this.FirstDisplayedChar.Asset != null))
			{
				SoundLibrary library = this.FirstDisplayedChar.Asset.Sounds.Asset;
				if (library != null)
				{
					library.PlayRandomSound("spawnqueued", 1f);
				}
				this.NumImpactSoundsPlayed = this.NumImpactSoundsRequested;
			}
		}

		/// <summary>
		/// Draws three stacked sprites from a 4×5 flipbook, so a cell is 0.25 × 0.2. The frame cell
		/// 1 is at the back, the character's puck cell in the middle and frame cell 0 in front. All
		/// three share one alpha and a vertically flipped scale.
		/// </summary>
		private void DrawPortrait(Scene scene, int index, CharacterDefinition charDef, Vector2 location, Vector2 size, float alpha, uint baseLayer)
		{
			Vector2 vector = new Vector2(4f, 5f);
			Vector2 vector2 = new Vector2(1f) / vector;
			string assetGroupName = "Characters/CharacterPucks";
			CharacterScorePuckDef puck = charDef.Visuals.Asset.Puck;
			Material material = this.PortraitCharacterMaterials[index];
			// Replacement colors are written into this index's material, so it must be unique to
			// the portrait drawn with it.
			FighterVisualProperties.ApplyColorReplacements(material, ref puck.ReplacementColors);
			Color white = Color.White;
			white.A = (byte) MiscMath.Clamp<int>((int) (alpha * 255f), 0, 0xff);
			Vector2 scale = size * new Vector2(1f, -1f);
			scene.SpriteBatcher.DrawSprite(this.PortraitFrameMaterial, assetGroupName, baseLayer, RenderCamera.ERenderPass.Regular, location, scale, new Vector2(1f, 0f), white, new Vector4(vector2, 1f, 0f));
			scene.SpriteBatcher.DrawSprite(material, assetGroupName, (uint) (baseLayer + 1), RenderCamera.ERenderPass.Regular, location, scale, new Vector2(1f, 0f), white, new Vector4(vector2, (float) puck.SpriteIndex, 0f));
			scene.SpriteBatcher.DrawSprite(this.PortraitFrameMaterial, assetGroupName, (uint) (baseLayer + 2), RenderCamera.ERenderPass.Regular, location, scale, new Vector2(1f, 0f), white, new Vector4(vector2, 0f, 0f));
		}

		/// <summary>
		/// The match type and description fade in over the first 0.2 s (time × 5 × 255). Each
		/// mutator then starts 0.5 s after the previous one. The phase ends once more than 1 s
		/// remains after the last mutator slice: with two mutators, just after 2.0 s.
		/// </summary>
		private void DisplayMatchDetails(GameTime gameTime, float phaseTime)
		{
			this.NumImpactSoundsRequested++;
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
			CampaignChallenge currentChallenge = meta.GetCurrentChallenge();
			if (this.MatchTypeLabel == null)
			{
				this.MatchTypeLabel = this.AddTextLabel("MatchType", null, null);
			}
			float delayScaler = phaseTime;
			// Mutators are shown only before the Twitch channel is joined. Their presence lifts
			// the details block from y 0.55 to 0.5.
			bool hasMutators = (currentChallenge.Mutators != null) && (owner.TwitchStatus < ETwitchConnectionStatus.JoinedChannel);
			float lineSpacing = hasMutators ? 0.5f : 0.55f;
			this.MatchTypeLabel.SetVisibility(true);
			this.MatchTypeLabel.bAutoLocation = false;
			this.MatchTypeLabel.SetPosition(new Vector2(0.25f, lineSpacing));
			this.MatchTypeLabel.Text = this.GetMatchTypeName();
			float fadeProgress = phaseTime * 5f;
			byte labelAlpha = (byte) MiscMath.Clamp<int>((int) (fadeProgress * 255f), 0, 0xff);
			this.MatchTypeLabel.UnselectedColor.A = labelAlpha;
			this.MatchTypeLabel.Animate(gameTime);
			delayScaler -= 0f;
			if (delayScaler >= 0f)
			{
				// The description starts 0.55 of the match label's text height below the label's
				// centre.
				lineSpacing += this.MatchTypeLabel.UnselectedTextHeight * 0.55f;
				if (this.MatchTypeDescriptionLabel == null)
				{
					this.MatchTypeDescriptionLabel = this.AddTextLabel("MatchTypeDescription", null, null);
				}
				fadeProgress = delayScaler * 5f;
				labelAlpha = (byte) MiscMath.Clamp<int>((int) (fadeProgress * 255f), 0, 0xff);
				this.MatchTypeDescriptionLabel.UnselectedColor = new Color(150, 150, 150, 200);
				this.MatchTypeDescriptionLabel.UnselectedColor.A = labelAlpha;
				this.MatchTypeDescriptionLabel.UnselectedTextHeight = this.MatchTypeLabel.UnselectedTextHeight * 0.6f;
				this.MatchTypeDescriptionLabel.SetVisibility(this.bIsCampaign);
				this.MatchTypeDescriptionLabel.bAutoLocation = false;
				this.MatchTypeDescriptionLabel.Proxy.Justification = EImageAlignment.TopLeft;
				this.MatchTypeDescriptionLabel.SetPosition(new Vector2(0.235f, lineSpacing));
				this.MatchTypeDescriptionLabel.MultiLineMaxWidth = 0.415f;
				this.MatchTypeDescriptionLabel.Text = this.GetMatchTypeDescription();
				this.MatchTypeDescriptionLabel.Animate(gameTime);
				this.NumImpactSoundsRequested++;
			}
			if (hasMutators)
			{
				Scene scene = this.Owner.GetScene();
				CameraControlProxy cameraProxy = scene.GetCameraControlProxy(0);
				Vector2 resolution = cameraProxy.GetResolution();
				float maxIconAR = 0.63289034f;
				Vector2 spriteScale = new Vector2(this.MutatorIconHeight * maxIconAR, -this.MutatorIconHeight);
				float horizontalPadding = 0.5f;
				Vector2 location = new Vector2(0.25f, 0f);
				// In non-campaign mode the icons form a horizontal row centred on 0.25. In
				// campaign mode they stack downward, each with its text, using the offset
				// DrawMutator returns.
				if (!this.bIsCampaign)
				{
					float sizeX = spriteScale.X * (1f + horizontalPadding);
					location.X -= ((currentChallenge.Mutators.Count - 1) * 0.5f) * sizeX;
				}
				// The first icon starts 0.0125 below the match label's centre plus half an icon
				// height. It is pushed down further by the description height when the description
				// is shown.
				location.Y = (this.MatchTypeLabel.GetPosition().Y + 0.0125f) + (this.MutatorIconHeight * 0.5f);
				if (this.MatchTypeDescriptionLabel.IsVisible)
				{
					location.Y += this.MatchTypeDescriptionLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected).Y;
				}
				for (int iter = 0; iter < currentChallenge.Mutators.Count; iter++)
				{
					delayScaler -= 0.5f;
					if (delayScaler <= 0f)
					{
						break;
					}
					// Each mutator fades in over 0.5 s of its own slice.
					fadeProgress = Math.Min((float) (delayScaler * 2f), (float) 1f);
					location += this.DrawMutator(iter, location, spriteScale, horizontalPadding, fadeProgress, gameTime);
				}
			}
			delayScaler--;
			if ((this.CurrentScreenPhase == UICampaignLevelPreviewScreen.EScreenProgressionPhase.DisplayingDetails) && (delayScaler > 0f))
			{
				this.IncrementScreenProgression();
			}
		}

		/// <summary>
		/// Draws one mutator icon from a 6×7 flipbook cell on layer 16, then returns the offset to
		/// the next mutator's position. That offset is horizontal in non-campaign mode, or in
		/// campaign mode the vertical space used by the icon and its text plus 0.03.
		/// </summary>
		private Vector2 DrawMutator(int index, Vector2 location, Vector2 spriteScale, float horizontalPadding, float alpha, GameTime gameTime)
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
			CampaignChallenge currentChallenge = meta.GetCurrentChallenge();
			Mutators.MutatorInfo mutator = currentChallenge.Mutators.Data[index];
			Scene scene = this.Owner.GetScene();
			this.NumImpactSoundsRequested++;
			float startY = location.Y;
			float baseIconHeight = this.MutatorIconHeight;
			byte alphaByte = (byte) MiscMath.Clamp<int>((int) (alpha * 255f), 0, 0xff);
			location.Y += 0.5f * baseIconHeight;
			Vector2 vector = new Vector2(6f, 7f);
			Vector2 vector2 = new Vector2(1f) / vector;
			Color iconColor = new Color(255, 255, 255, (int) alphaByte);
			Material material = new Material();
			material.Effect = "SpriteBatcher.fx";
			material.Technique = "TransparentFlipbookTechnique";
			Vector4 shaderExtraData = new Vector4(vector2, (float) mutator.BaseIconIndex, 0f);
			scene.SpriteBatcher.DrawSprite(material, "UI/MutatorIcons", 0x10, RenderCamera.ERenderPass.Regular, location, spriteScale, new Vector2(1f, 0f), iconColor, shaderExtraData);
			if (!this.bIsCampaign)
			{
				return new Vector2(spriteScale.X * (1f + horizontalPadding), 0f);
			}
			// Raising Count makes room for this index. The new slot gets its label the first time
			// it is found null.
			if (this.MutatorDescriptions.Count <= index)
			{
				this.MutatorDescriptions.Count = index + 1;
			}
			if (this.MutatorDescriptions[index] == null)
			{
				this.MutatorDescriptions[index] = base.AddTextLabel("MutatorDescription " + index, null, null);
			}
			UITextLabel uITextLabel = this.MutatorDescriptions[index];
			uITextLabel.SetVisibility(true);
			uITextLabel.Text = mutator.Description;
			uITextLabel.UnselectedTextHeight = 0.03f;
			// The text lags its icon: alpha is remapped from 0.1..1 to 0..1, so an icon alpha of
			// 0.55 gives text alpha 0.5, which is byte 127.
			alpha = MiscMath.Clamp<float>((float) ((alpha - 0.1f) / 0.9f), (float) 0f, (float) 1f);
			alphaByte = (byte) MiscMath.Clamp<int>((int) (alpha * 255f), 0, 0xff);
			uITextLabel.UnselectedColor.A = alphaByte;
			uITextLabel.bAutoLocation = false;
			uITextLabel.Proxy.Justification = EImageAlignment.TopLeft;
			Vector2 position = new Vector2(0.25f, location.Y + (0.6f * (baseIconHeight)));
			uITextLabel.SetPosition(position);
			Vector2 sizeOnScreen = uITextLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected);
			float desiredWidth = 0.45f;
			// Text wider than 0.45 is shrunk in proportion. A 0.6 width multiplies TextShrink by
			// 0.75. After that the width is about 0.45, so later frames find shrink near 1 and
			// leave it alone.
			float shrink = desiredWidth / sizeOnScreen.X;
			if (shrink < 0.999f)
			{
				uITextLabel.TextShrink *= shrink;
			}
			uITextLabel.Animate(gameTime);
			float height = uITextLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected).Y;
			float bottomY = position.Y + (height * 1.1f);
			float usedHeight = bottomY - startY;
			return new Vector2(0f, usedHeight + 0.03f);
		}

		/// <summary>
		/// Always reads the mutated LaunchParams, whatever the Twitch status.
		/// </summary>
		private string GetMatchTypeName()
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
			CampaignChallenge currentChallenge = meta.GetCurrentChallenge();
			GameLaunchParameters launchParams = currentChallenge.LaunchParams;
			return launchParams.GetGameTypeName();
		}

		/// <summary>
		/// Maps each challenge type to a description text key. Any other type throws.
		/// </summary>
		private string GetMatchTypeDescription()
		{
			InversionUserInterface owner = (InversionUserInterface) this.Owner;
			CampaignMetagame meta = (CampaignMetagame) owner.GetMetagame();
			CampaignChallenge currentChallenge = meta.GetCurrentChallenge();
			switch (currentChallenge.ChallengeType)
			{
				case ECampaignChallenge.ClassicVersus:
					return "Deathmatch Description";

				case ECampaignChallenge.Survival:
					return "Last Man Standing Description";

				case ECampaignChallenge.LongLiveTheKing:
					return "Long Live the King Description";

				case ECampaignChallenge.CaptureTheFlag:
					return "Capture the Quill Description";

				case ECampaignChallenge.PreventEscape:
					return "Gatekeeper Description";

				case ECampaignChallenge.NoneShallPass:
					return "Stalwart Description";
			}
			throw new Exception("Unhandled challenge type:" + currentChallenge.ChallengeType);
		}

		/// <summary>
		/// Creates the continue prompt on first use and shows it. Its sound request counts toward
		/// the impact sounds on every ReadyForLaunch frame.
		/// </summary>
		private void DisplayLaunchPrompt()
		{
			if (!this.ContinuePrompt.IsCreated())
			{
				this.InitContinuePrompt();
			}
			this.ContinuePrompt.SetVisibility(true);
			this.NumImpactSoundsRequested++;
		}

		/// <summary>
		/// The frame material is shared by every portrait. Twenty character materials are built
		/// once, and DisplayFighters indexes into them.
		/// </summary>
		private void AllocateMaterials()
		{
			this.PortraitFrameMaterial = new Material();
			this.PortraitFrameMaterial.Effect = "SpriteBatcher.fx";
			this.PortraitFrameMaterial.Technique = "TransparentNoInterpFlipbookTechnique";
			this.PortraitFrameMaterial.SetVectorParameter("ObjectColor", new Vector4(1f));
			this.PortraitCharacterMaterials = new DynamicArray<Material>();
			for (int i = 0; i < 20; i++)
			{
				this.AddCharacterPortraitMaterial();
			}
		}

		/// <summary>
		/// The five color pairs start zeroed and ObjectColor starts white. ApplyColorReplacements
		/// in DrawPortrait fills in each character's colors.
		/// </summary>
		private void AddCharacterPortraitMaterial()
		{
			Material item = new Material();
			item.Effect = "SpriteBatcher.fx";
			item.Technique = "TransparentColorReplacementNoInterpFlipbookTechnique";
			item.SetVectorParameter("ColorToReplace1", new Vector4());
			item.SetVectorParameter("ReplacementColor1", new Vector4());
			item.SetVectorParameter("ColorToReplace2", new Vector4());
			item.SetVectorParameter("ReplacementColor2", new Vector4());
			item.SetVectorParameter("ColorToReplace3", new Vector4());
			item.SetVectorParameter("ReplacementColor3", new Vector4());
			item.SetVectorParameter("ColorToReplace4", new Vector4());
			item.SetVectorParameter("ReplacementColor4", new Vector4());
			item.SetVectorParameter("ColorToReplace5", new Vector4());
			item.SetVectorParameter("ReplacementColor5", new Vector4());
			item.SetVectorParameter("ObjectColor", new Vector4(1f));
			this.PortraitCharacterMaterials.Add(item);
		}

		/// <summary>
		/// Declaration order matters: the screen compares phases with &lt; and &gt;= and advances
		/// them with ++.
		/// </summary>
		protected enum EScreenProgressionPhase
		{
			Initial,
			DisplayingFighters,
			DisplayingDetails,
			ReadyForLaunch
		}
	}
}
