using System;
using System.IO;
using BradaNo;
using GameWork;
using GameWork.Graphics;
using GameWork.Localization;
using static GameWork.PlaybackSystem;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.UI;
using Inversion2D.GameLaunching;
using Inversion2D.ThreadMessages;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
	public abstract class GameType
	{
		public readonly GameLaunchParameters LaunchParams;
		
		public GameRules Rules;
		
		public float		InitialSpawnDelay = 0.75f;    //Minimum time into the round before any fighter may spawn.
		public float		AutoRespawnTime = 0.25f;
		public float		MinRespawnWait = 0.2f;
		public float		PlayerIdleTime = 10.0f;			//With infinite lives, human players idle for longer than this are not auto-respawned.

		//If we've called EndRound then bRoundEnded will be true. If we've queued
		//the next round to begin, then bNextRoundQueued will be true. The set of
		//((!bRoundEnded && !bNextRoundQueued) || bRoundEnded || bNextRoundQueued
		//is the complete state of the game:
		//	A) The "normal" state is !bRoundEnded && !bNextRoundQueued
		//	B) Immediately after calling EndRound, we're in the state of bRoundEnded == true, while bNextRoundQueued == false.
		//  C) When the match still isn't over, QueueNextRound is called and so bNextRoundQueued == true.
		//  D) After we've played our inter-round 1.2 seconds, we call BeginRound (and go back to state A).
		// Note: If the match is actually over (a team has won), then we transitions from state B directly into a new match (A).
		protected bool		bNextRoundQueued = false;
		protected bool		bRoundEnded = false;
		protected bool		bMatchEnded = false;


		protected float		RoundStartTextDuration = 3.5f;    //Time to displays round start text after game starts.
		
		// These are set according to the game type when it's created or reset.
		public EArenaCompletedAction  ArenaCompletedAction;
		public CharacterSelectionDatabase CharacterDB;
		//Must be initialized explicitly.
		public bool		bRestrictTeamSpawnPoints = false;
		
		public bool bDoInitialTimeBubble = true;
		private float InitialTimeBubbleStartTime = 1.0f;
		private float InitialTimeBubbleDuration = 2.0f;
		protected double CurrentTime = 0.0;
		protected double RealTimeSinceRoundStart = 0.0;
		protected double RealTimeUnpausedSinceRoundStart = 0.0;

		public readonly Scene HUDScene;   //We have a separate scene for HUD elements OF THIS GAME TYPE, such as the round-start text.
		
		protected ScreenTextControlProxy RoundStartText;

		private bool bHasDoneInitialTimeBubble = false;
		
		public bool bAttacksAllowed { get; protected set; }  //Either displaying round start text, or actual GameWork in replay system is displaying HUD message as well.

		protected float RoundBeginDelay = 0.0f;
		private float InitialTimeBubbleSpeed = 0.5f;

		private CommentaryManager TheCommentaryMgr;

		private bool bPaused = false;


		public Color[] PlayerColors = { Color.Blue, Color.Red, Color.Green, Color.Orange };
		public string[] TeamNames = {"@Color_Blue" , "@Color_Red" , "@Color_Green" , "@Color_Orange" };
		public bool bForceGlows = false;

		protected float ReplayQueuedTimer = 0.0f;

		protected DynamicArray<Fighter> Winners;
		protected DynamicArray<int> WinningPlayerIndices = new DynamicArray<int>(2);

		public int FriendlyTeam = -1;

		protected abstract GameRules CreateRules();

		public EGameType GameMode
		{
			get { return LaunchParams.GameType; }
		}

		public GameType(GameLaunchParameters launchParams)
		{
            LaunchParams = launchParams;

			Rules = CreateRules();
			
			HUDScene = new Scene("HUDScene");
			HUDScene.SortIndex = 50; // Higher than the In-game HUD scene

			CameraControlProxy HUDCam = new CameraControlProxy(null, "HUDCam", 199, 0,0, false, RenderCamera.ERenderPass.Regular, 1);
			HUDCam.Data.UseHUDCoordinates(Vector2.Zero,Vector2.One);
			HUDScene.AddCamera(HUDCam);
			AllocateText();
		}

		private void AllocateText()
		{
			RoundStartText = new ScreenTextControlProxy(HUDScene);
			RoundStartText.bVisible = false;
			RoundStartText.bUIcoordinates = true;
			RoundStartText.Color = new Color(255,255,255,0);
			RoundStartText.Size = new Vector2(-1,0.1f);
			RoundStartText.Location = new Vector2(.5f, .5f);
			RoundStartText.Justification = EImageAlignment.BottomCenter;
		}

		public void SetCommentaryManager( CommentaryManager commentaryMan )
		{
			// The manager may be assigned only once; passing null still counts as unset.
			Logger.Assert(null==TheCommentaryMgr, "Tried to assign commentary manager more than once!");
			TheCommentaryMgr = commentaryMan;
			if (commentaryMan != null) {
				TheCommentaryMgr.OnSceneCreate(HUDScene);
			}
		}

		public bool IsPaused()
		{
			return bPaused;
		}

		public void SetPaused( bool paused )
		{
			bPaused = paused;
		}

		public bool IsRoundActive()
		{
			return !bRoundEnded && !bMatchEnded;
		}

		public virtual void OnPlayerAdded(GameWorld world, PlayerIndex playerIndex)
		{
			
		}
		
		public virtual void Update(GameWorld world, UserInterface UI, double currentTime, float deltaTime)
		{
			CurrentTime = currentTime;
			
			// Replay timer
			if (ReplayQueuedTimer > 0.0f && !bNextRoundQueued)
			{
				ReplayQueuedTimer	-= deltaTime;
				if (ReplayQueuedTimer <= 0.0f)
				{
					BeginReplay(world);
					ReplayQueuedTimer = 0.0f;
				}
			}
			
			
			/*
			 * If the game is over we don't need to do any special updates -- stay in
			 * this state until the server moves us along.
			 * 
			 * Note: This if cannot be combined with the old logic since the server 
			 * can force transitions from all the states, not just the end state.
			 */
			if (bMatchEnded) { return; }

			// Attacks are allowed whenever the round is over, a replay is playing back, or the
			// round-start text has finished; they are only blocked while live round-start text is
			// shown.
			this.bAttacksAllowed = !this.IsRoundActive() || world.TheReplaySystem.IsPlayingBack() || !RoundStartText.bVisible;

			if (bNextRoundQueued)
			{
				// RoundBeginDelay is set to 1.2 by QueueNextRound; once it reaches zero the round
				// begins and this same update carries on as an active round.
				RoundBeginDelay -= deltaTime;

				if (RoundBeginDelay <= 0.0f)
				{
					BeginRound(world,UI);

					// The round has been reset to active state so continue the update
					// below as normal...
				}
			}
			
			// Nothing below runs while a round is over; this also keeps auto-respawn from firing
			// between rounds.
			if (bRoundEnded)
			{
				if (!bNextRoundQueued)
				{
					// Display wins
					EnableReplayControllerForWinners(world);
				}
				return;
			}
			else
			{
				// The time bubble fires once per round, on the first update at or after
				// InitialTimeBubbleStartTime, and never in the Simple game type.
				if (bDoInitialTimeBubble && !bHasDoneInitialTimeBubble && LaunchParams.GameType != EGameType.OldCampaign)
				{
					if (currentTime >= InitialTimeBubbleStartTime)
					{
						world.GameSpeedMgr.AddTimeBubble(InitialTimeBubbleSpeed, InitialTimeBubbleDuration, float.MaxValue, float.MaxValue, Vector3.Zero);
						bHasDoneInitialTimeBubble = true;
					}
				}

				Rules.UpdateGameLogic(world, currentTime);

				if ( Rules.AreRoundCompletionConditionsMet(world, currentTime))
				{
					// This local hides the Winners field; GetWinners also stores the result in the
					// field.
					DynamicArray<Fighter> Winners = GetWinners(world);
					EndRound(GetWinnerDescription(world), Winners, world, UI, currentTime);
					//Wait to notify of match-end until the full end-of-round HUD gets displayed. ****

					if (PlaybackSystem.ThePlaybackSystem.IsActive() || world.TheReplaySystem.InitialMode == EReplayMode.Replay) 
					{
						EndMatch(GetWinnerDescription(world), Winners, world, UI, currentTime);
						//Hack: For replays, we can actually skip displaying the winner independently of round winner, so we have to emit to match-won event here.
					}
					
				}
				// The !bMatchEnded check stops a second EndMatch when the replay branch above has
				// already ended the match this frame.
				if( Rules.AreMatchCompletionConditionsMet(world, currentTime) && !bMatchEnded )
				{
					EndMatch(GetWinnerDescription(world), GetWinners(world), world, UI, currentTime);
				}
				
			}
			
			AutoRespawnPlayers(world,currentTime);
		}
		
		public virtual void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
		{
			UpdateHUD_Base(world, bVisible, currentSimTime, currentRealTime, deltaTime);
		}

		protected void UpdateHUD_Base(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
		{
			Rules.UpdateHUD(world, bVisible, currentSimTime, currentRealTime, deltaTime);
			
			RealTimeSinceRoundStart += deltaTime;
			if (!bPaused) 
			{
				RealTimeUnpausedSinceRoundStart += deltaTime;
			}

			if (RoundStartText.bVisible)
			{
				// Uses unpaused real time so the text does not expire or animate while the game is
				// paused.
				double timeDisplay = RealTimeUnpausedSinceRoundStart;
				if (timeDisplay > RoundStartTextDuration)
				{
					RoundStartText.bVisible = false;
				}
				else
				{
					if (bPaused) 
					{  // Press start won't have any artifacts from messing with transparency slide timer
						// While paused the text stays hidden by alpha but keeps bVisible, so it
						// resumes at the same point when unpaused.
						RoundStartText.Color.A = 0;
					}
					else
					{
						double greatestTextScale = 0.5;
						double pulseTime = 0.2;
						double alphaFactor = 1.0;
						Vector2 displaySize = new Vector2(-1, 0.1f);
						if (timeDisplay < greatestTextScale)
						{
							// Fade-in over the first 0.5 seconds, e.g. at 0.25s alpha is half of
							// its maximum.
							alphaFactor = timeDisplay / greatestTextScale;
						}
						else if (RoundStartTextDuration - timeDisplay < pulseTime)
						{
							// revolutions runs from 0 to 1 over the last pulseTime seconds, so
							// alpha fades out while the text swells. Example: with 3.5s duration
							// and 0.2s pulse, at 3.4s revolutions is 0.5, alpha is 0.5 and the
							// scale factor is 1 + 0.75*sin(0.6*PI), about 1.71.
							double revolutions = 1 - (RoundStartTextDuration - timeDisplay) / pulseTime; // 0-1
							alphaFactor = 1.0 - revolutions;
							// Math.Max clamps the negative part of the sine to zero, so past
							// revolutions of about 0.83 the text stops growing and returns to its
							// base height.
							double scaleModifier = 0.75 * Math.Max(Math.Sin(revolutions * 1.2 * Math.PI), 0);
							displaySize.Y *= (float)(1 + scaleModifier);
						}
						// Alpha tops out at 200, not 255, so the round-start text is never fully
						// opaque; the clamp also guards the byte cast against out-of-range
						// factors.
						RoundStartText.Color.A = (byte)(MiscMath.Clamp((int)(alphaFactor * 200), 0, 200));
						RoundStartText.Size = displaySize;
					}
				}
			}
			if (world.TheCommentaryMgr != null)
			{
				world.TheCommentaryMgr.UpdateHUD(world, HUDScene, bVisible, currentSimTime, currentRealTime, deltaTime);
			}
			
			HUDScene.UpdateAnimatingSprites(deltaTime);
			HUDScene.SpriteBatcher.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.Regular;

		}
		
		private void AutoRespawnPlayers(GameWorld world, double currentTime)
		{
			if (PlaybackSystem.ThePlaybackSystem.IsActive() || world.TheReplaySystem.IsPlayingBack())
			{
				return;
			}
			
			// An AutoRespawnTime of exactly zero turns automatic respawning off.
			if (0.0f == AutoRespawnTime)
			{
				return;
			}
			
			if (currentTime < InitialSpawnDelay)
			{
				return;
			}
			
			
			// No LifeCountCondition in the rules means lives are unlimited.
			LifeCountCondition lifeCondition = Rules.FindCondition<LifeCountCondition>();
			
			for (int i=0; i < world.Players.Count; i++)
			{
				Player player = world.Players[i];
				if (player != null && player.bEnabled)
				{
					Fighter fighter = player.Fighter;
					// Skipping fighters with a spawn already queued avoids enqueueing duplicate
					// spawns every frame.
					if (fighter != null && !fighter.IsAlive() && !fighter.Controller.IsSpawnQueued())
					{
						if (currentTime - fighter.LastAliveTime > AutoRespawnTime)
						{
							PlayerFighterController playerController = fighter.Controller as PlayerFighterController;
							// Only human players with unlimited lives are held back when idle; AI
							// fighters and modes with life counts always respawn.
							if (lifeCondition == null && playerController != null && !player.IsAI())
							{
								// This means there are infinite lives.  Spawn based on PlayerIdleTime.
								if (currentTime - playerController.LastInputTime <= PlayerIdleTime) {
									fighter.Controller.EnqueueSpawn(null);
								}
							}
							else
							{
								fighter.Controller.EnqueueSpawn(null);
							}
						}
					}
				}
			}
		}
		
		/**
		 * Requests that the "fighter" be allowed to spawn at this time.
		 * This is an absolute, material condition that would have to be
		 * overridden for a game to be able to spawn before the game was started
		 * (minimum player count, etc).
		 */
		public virtual bool RequestSpawn(Fighter fighter, GameWorld world)
		{
			// The respawn wait is only enforced once world time has passed MinRespawnWait itself,
			// so fighters with LastAliveTime near zero can spawn at round start.
			if (0.0f != MinRespawnWait)
			{
				if (world.CurrentTime > MinRespawnWait)
				{
					if (world.CurrentTime - fighter.LastAliveTime < MinRespawnWait)
					{
						return false;
					}
				}
			}
			
			if (world.CurrentTime < InitialSpawnDelay)
			{
				return false;
			}
			
			return true;
		}

		public bool RequestSpawn(Fighter fighter, SpawnPoint sp, GameWorld world)
		{
			return RequestSpawn(fighter, sp, world, ESpawnPointSupportedType.All);
		}

		/**
		 * Requests that the "fighter" be allowed to spawn at the specified spawn point.
		 * This is an absolute, material condition that can be overridden for a 
		 * game mode to be more selective in it's spawning.  
		 */
		public virtual bool RequestSpawn(Fighter fighter, SpawnPoint sp, GameWorld world, ESpawnPointSupportedType supportedTypes)
		{
			if ( !RequestSpawn(fighter, world) )
			{
				return false;
			}
			
			if (bRestrictTeamSpawnPoints && sp != null && !sp.SupportsTeam(fighter.GetTeam())) 
			{
				return false;
			}

			// AI fighters ignore the caller's supportedTypes and are limited to AI spawn points.
			if (fighter.Controller is AIFighterController)
			{
				// AI fighters may only use spawn points that support AI fighters
				supportedTypes = ESpawnPointSupportedType.AIFighter;
			}

			if (sp != null) 
			{
				// A null spawn point passes the flag test; only the team and timing checks apply
				// to it.
				if ((sp.SupportedTypeFlags & supportedTypes) == 0) 
				{
					return false;
				}
			}

			return true;
		}

		public void QueueNextRound( GameWorld world )
		{
			// Stops any running replay before the next round starts so BeginRound can record a
			// fresh one.
			SetupReplaySystemForRecordingNextRound(world);


			bNextRoundQueued = true;
			RoundBeginDelay = 1.2f;
			ReplayQueuedTimer = 0.0f;
			OnNextRoundQueued(world);
		}

		private static void SetupReplaySystemForRecordingNextRound(GameWorld world)
		{
			ReplaySystem replaySystem = world.TheReplaySystem;
			replaySystem.StopReplay();
		}

		public virtual void OnNextRoundQueued(GameWorld world)
		{
			world.TheArena.DesiredColorSaturation = 1.0f; //Un-grayscale the game when the next round starts.
		}

		/**
		 * Called when the match is seen as beginning
		 */
		public virtual void BeginMatch(GameWorld world, UserInterface UI)
		{
			GameAnalytics.BeginNewMatch();
			
			// Reset round and match state.
			bRoundEnded = false;
			bMatchEnded = false;

			// Disable the replay controller unless a replay is playing back
			if (!world.TheReplaySystem.IsPlayingBack())
			{
				// A mask of zero means no player holds the replay controls.
				GameUtils.SetReplayControllerEnable(null, 0);
			}
		}
		
		
		/*
		 * Invoked on the server side -- no UI business allowed!
		 */
		protected virtual void EndMatch(WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, UserInterface UI, double currentTime)
		{
			// Sends its message to the Simulation thread, unlike DisplayRoundCompleteScreen, which
			// targets the UI.
			bMatchEnded = true;

			Color winningTeamColor = GetWinningTeamColor(winners, world);
			ArenaCompletedMessage message = new ArenaCompletedMessage(world.TheArena.Name, this.GameMode, winnerDescription, GetWinningPlayerIndices(winners), winningTeamColor, null, EThreadID.Simulation, EThreadID.Simulation);
			ThreadMessageManager.GetManager().SendMessage(message);

		}

		private static Color GetWinningTeamColor(DynamicArray<Fighter> winners, GameWorld world)
		{
			Color winningColor = Color.White;
			// With no winners the color stays white.
			if (winners.Count > 0)
			{
				// Team games use only blue for team 0 and red for any other team, not the
				// fighter's own color.
				bool isTeamBased = world.TheGameType is TeamDeathmatchGameType;
				Fighter winningFighter = winners[0];
				if (isTeamBased)
				{
					winningColor = winningFighter.GetTeam() == 0 ? Color.Blue : Color.Red;
				}
				else
				{
					winningColor = winningFighter.Color;
				}

			}
			return winningColor;
		}

		/**
		 * Invoked on the server side -- no UI business here!
		 */
		public virtual void BeginRound(GameWorld world, UserInterface UI)
		{
			GameAnalytics.BeginNewRound();
			
			// Reset internal tracking
			bRoundEnded = false;
			bNextRoundQueued = false;

			RoundBeginDelay = 0.0f;
			ReplayQueuedTimer = 0.0f;
			
			CurrentTime = 0.0;
			RealTimeSinceRoundStart = 0.0;
			RealTimeUnpausedSinceRoundStart = 0.0;
			bHasDoneInitialTimeBubble = false;
			// Clearing the cache makes GetWinners ask the rules again for the new round.
			Winners = null;
			WinningPlayerIndices.Count = 0;

			// Recording restarts and writes the setup events before the frame event below, so
			// creation comes before any time advance in the replay.
			if (world.TheReplaySystem.InitialMode == EReplayMode.Record)
			{
				world.TheReplaySystem.BeginWriting();
				world.TheReplaySystem.ResetWriting();

				// Initial write out to ensure sync
				WriteBeginRoundReplayEvents(world);
			}

			// Write out the initial frame of round -- do immediately so vital events like creation occur before time is advanced
			world.TheReplaySystem.WriteFrameEvent(0.0d);

			// Reset TSM
			world.GameSpeedMgr.MasterTimeSpeed = 1.0f;
			// Time speed is reset before Start so a leftover time bubble does not carry into the
			// new round.
			world.Start();

			// Clear our the spawn states and objects on the fighter
			Rules.BeginRound(world);

			// Begin the round for each player
			for (int i=0; i < world.Players.Count; i++)
			{
				Player player = world.Players[i];
				if (player != null)
				{
					player.BeginRound(world);
				}
			}

			// Simple game type shows no round-start text, so attacks are not blocked in that mode.
			if (LaunchParams.GameType != EGameType.OldCampaign)
			{
				RoundStartText.bVisible = true;
				RoundStartText.Color.A = 0;
				RoundStartText.Text = LaunchParams.GetGameTypeName();
				bAttacksAllowed = false;
			}
			
			ThreadMessageManager.GetManager().SendMessage(new GenericMessage("RoundStarted", null, EThreadID.Simulation, EThreadID.UI, false));

		}
		
		protected virtual void EndRound(WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, UserInterface UI, double currentTime)
		{
			DynamicArray<Player> players = world.Players;
			// WinCount is set to 1, not incremented, since it counts this round only before being
			// propagated to match totals.
			for (int i = 0; i < winners.Count; ++i)
			{
				Fighter winner = winners[i];
				PlayerFighterController playerController = winner.Controller as PlayerFighterController;
				if (playerController != null)
				{
					playerController.Owner.Stats.FighterStats.CurrentRound.WinCount = 1;
				}
			}
			for (int i = 0; i < players.Count; ++i)
			{
				Player playerInfo = players[i];
				if (playerInfo == null) { continue; }
				if (playerInfo.Stats != null)
				{
					playerInfo.Stats.FighterStats.PropagateRoundToMatch();
				}
			}
			// Stats are propagated to match totals before Rules.EndRound and before bRoundEnded is
			// set.
			Rules.EndRound(winnerDescription, winners, world, currentTime);
			
			world.End();
			
			// Begin end-of-round GameWork
			bRoundEnded = true;
			
			GameUtils.SetUIInputEnable(true);
			
			// Allow for replay controls
			EnableReplayControllerForWinners(world);

			world.TheArena.DesiredColorSaturation = 0.4f; //Tone down colors when HUD is displayed (round end message/match end message, pause menu/win/loss menu)
			
			DateTime time = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);



			// Trim off extra replay recording events for more rounds.
			world.TheReplaySystem.VerifyReplayBuffer();

			world.TheReplaySystem.ConditionallySaveReplayAsync(Path.GetFileNameWithoutExtension(world.TheArena.Name) + " " + StringHelpers.FormatDateForFilename(time) + ".rpl");
			//In replays, this allows us to quickly rewind to just after the end of the match
			world.TheReplaySystem.BeginReading();
			// Campaign games never auto-start the replay; other games start it five seconds after
			// round end.
			if (!LaunchParams.bCampaign)
			{
				ReplayQueuedTimer = 5.0f;
			}
		}

		private void EnableReplayControllerForWinners(GameWorld world)
		{
			DynamicArray<Fighter> winners = GetWinners(world);

			uint winningPlayerMask = 0;
			for (int i = 0; i < winners.Count; ++i)
			{
				PlayerFighterController controller = winners[i].Controller as PlayerFighterController;
				if (controller != null)
				{
					int winnerId = controller.Owner.PlayerID;
					// The mask holds one bit per player ID, e.g. players 0 and 2 give 0b101; IDs
					// must stay below 32 to fit the uint.
					winningPlayerMask |= (uint)(1 << winnerId);
				}
			}

			GameUtils.SetReplayControllerEnable(world.TheReplaySystem, winningPlayerMask);
		}

		private void WriteBeginRoundReplayEvents(GameWorld world)
		{
			WriteCharacterSelectionsToReplaySystem(world);
			world.TheReplaySystem.WriteMatchParameters(LaunchParams);

			// Write fighter creation events BEFORE advancing time to ensure they get created BEFORE other frame events, such as PC_Player's controller being created

			for (int i = 0; i < world.Players.Count; ++i)
			{
				Player player = world.Players[i];
				if (player != null && player.Fighter != null)
				{
					world.TheReplaySystem.WriteFighterCreationEvent(player, player.Fighter);
				}
			}
		}

		private void WriteCharacterSelectionsToReplaySystem(GameWorld world)
		{
			// Always writes four slots; unchosen characters leave a null entry so the slot
			// positions still line up with player indices.
			string[] assetPaths = new string[4];
			for (int i = 0; i < 4; ++i)
			{
				CharacterDefinition character = CharacterDB.GetChosenCharacter(i);
				if (character != null)
				{
					assetPaths[i] = character.AssetPath;
				}
			}
			world.TheReplaySystem.WriteCharacterSelectionEvent(assetPaths);
		}

		protected virtual void BeginReplay(GameWorld world)
		{
			world.TheReplaySystem.BeginReplay();
		}
		
		protected void DisplayRoundCompleteScreen(GameWorld world)
		{
			WinnerDescription winnerDescription = GetWinnerDescription(world);
			DynamicArray<Fighter> winners = GetWinners(world);
			Color winningColor = GetWinningTeamColor(winners, world);
			RoundCompletedMessage message = new RoundCompletedMessage(GameMode, winnerDescription, GetWinningPlayerIndices(winners), winningColor, null, EThreadID.Simulation, EThreadID.UI);
			ThreadMessageManager.GetManager().SendMessage(message);
		}

		public virtual EGameStatus GetGameStatus()
		{
			if (!IsRoundActive())
			{
				return EGameStatus.Intermission;
			}
			return EGameStatus.Fighting;
		}

		public virtual DynamicArray<Fighter> GetWinners(GameWorld world)
		{
			// The winners are recomputed every call while the round is active and frozen once it
			// ends, so end-of-round screens agree with EndRound.
			if ((Winners == null) || (IsRoundActive()))
			{
				Winners = Rules.GetWinners(world);
				VerifyWinners();
			}
			return Winners;
		}

		protected virtual void VerifyWinners()
		{
			if (Winners == null)
			{
				return;
			}
			for (int i = 0; i < Winners.Count; ++i)
			{
				PlayerFighterController winningFighter = Winners[i].Controller as PlayerFighterController;
				if (winningFighter != null)
				{
					Logger.Assert(winningFighter.Owner.bEnabled, "Non-enabled player won the game");
				}
			}
		}

		public virtual WinnerDescription GetWinnerDescription(GameWorld world)
		{
			DynamicArray<Fighter> winners = GetWinners(world);
			WinnerDescription description = new WinnerDescription();
			for (int i = 0; i < winners.Count; ++i)
			{
				// The team index indexes TeamNames directly, so teams must be in 0..3.
				string teamName = LocalizationDatabase.GetLocalizedString(TeamNames[winners[i].GetTeam()]);
				if (description.Text == null)
				{
					description.Text = teamName;
				}
				else
				{
					// Names are joined as "A and B and C"; bMultipleNames tells the UI more than
					// one winner was listed.
					description.Text = string.Format("{0} {1} {2}", description.Text, LocalizationDatabase.GetLocalizedString("and"), teamName);
					description.bMultipleNames = true;
				}
			}
			return description;
		}

		public DynamicArray<int> GetWinningPlayerIndices(DynamicArray<Fighter> winners)
		{
			// Reuses one shared array, so the returned list is overwritten by the next call.
			WinningPlayerIndices.Count = 0;
			for (int i = 0; i < winners.Count; ++i)
			{
				Fighter winningFighter = winners[i];
				PlayerFighterController playerController = winningFighter.Controller as PlayerFighterController;
				if (playerController != null && playerController.Owner != null)
				{
					WinningPlayerIndices.Add(playerController.Owner.PlayerID);
				}
			}
			return WinningPlayerIndices;
		}

		public virtual SpawnPoint FindNextSpawnPoint(GameWorld world, Fighter fighter, bool bAvoidSecondary)
		{
			Arena arena = world.TheArena;
			
			if (arena.SpawnPoints.Count > 0)
			{
				// The base class always picks the first spawn point; subclasses provide real
				// selection.
				return arena.SpawnPoints[0];
			}
			
			return null;
		}
		
		/** 
		 * Called on initial spawn (or potentially re-spawn if character will
		 * have the same position for each round) 
		 */
		public virtual SpawnPoint GetNextStartingSpawnPoint(GameWorld world, Fighter fighter, bool bAvoidSecondary)
		{
			Arena arena = world.TheArena;
			
			if (arena.SpawnPoints.Count > 0)
			{
				return arena.SpawnPoints[0];
			}
			
			return null;
		}
		
		public SpawnPoint GetRandomSpawnPoint(GameWorld world, Fighter fighter, bool bAvoidSecondary)		
		{
			return FindNextSpawnPoint(world, fighter, bAvoidSecondary);
		}
		
		/**
		 * Invoked on the server side when a fighter spawns.  No UI business allowed.
		 */
		public void OnSpawn(GameWorld world, Fighter fighter)
		{
			OnSpawn_Impl(world, fighter);
		}
		
		protected virtual void OnSpawn_Impl(GameWorld world, Fighter fighter)
		{
			OnSpawn_Base(world, fighter);
		}
		
		protected void OnSpawn_Base(GameWorld world, Fighter fighter)
		{
			if (IsRoundActive())
			{
				Rules.OnSpawn(world, fighter);
			}
		}

		public class KillEventArgs : EventArgs
		{
			public GameWorld World;
			public DamageEvent DmgEvent;
			public Fighter Victim;
		}

		public struct WinnerDescription
		{
			public string Text;
			public bool bMultipleNames;
			public bool bCustomMessage;
		}

		public event EventHandler<KillEventArgs> OnKillEvent;
		/*
		 * Invoked on the server side when a fighter is killed.  No UI business
		 * allowed.
		 */
		public void OnKill(GameWorld world, ref DamageEvent dmgEvent, Fighter victim)
		{
			// The rules see the kill before subscribers, and subscribers receive a copy of the
			// damage event taken after the rules may have changed it.
			OnKill_Impl(world, victim, ref dmgEvent);
			if (OnKillEvent != null)
			{
				KillEventArgs killArgs = new KillEventArgs
				 {
					 World = world,
					 DmgEvent = dmgEvent,
					 Victim = victim
				 };
				OnKillEvent(this, killArgs);
			}
		}
		protected virtual void OnKill_Impl(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
		{
			OnKill_Base(world, victim, ref dmgEvent);
		}
		
		protected void OnKill_Base(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
		{
			if (IsRoundActive())
			{
				Rules.OnKill(world, victim, ref dmgEvent);
			}
		}
		
		public void AddTeamScore(GameWorld world, int team, int score)
		{
			AddTeamScore_Impl(world, team, score);
		}
		
		public void AddTeamScore(Fighter fighter, int score)
		{
			AddTeamScore_Impl(fighter, score);
		}

		protected virtual void AddTeamScore_Impl(GameWorld world, int team, int score)
		{
			if (IsRoundActive())
			{
				Rules.AddTeamScore(world, team, score);
			}
		}
		
		protected virtual void AddTeamScore_Impl(Fighter fighter, int score)
		{
			if (IsRoundActive())
			{
				Rules.AddTeamScore(fighter, score);
			}
		}
		
		public void BroadcastAIEvent(GameWorld world, AIBrain.EEvent eventType, ScriptableObject obj)
		{
			// A null object gives a broadcast location at the origin.
			Vector3 loc = obj == null ? Vector3.Zero : obj.GetTransform().Translation;
			BroadcastAIEvent(world, eventType, obj, new Vector2(loc.X, loc.Y));
		}
		
		public void BroadcastAIEvent(GameWorld world, AIBrain.EEvent eventType, ScriptableObject obj, Vector2 location)
		{
			AIBrain.EventData evt;
			evt.EventType = eventType;
			evt.Object = obj;
			evt.Payload = null;
			evt.Location = location;
			evt.Time = world.CurrentTime;
			
			BroadcastAIEvent(world, ref evt);
		}
		
		public virtual void BroadcastAIEvent(GameWorld world, ref AIBrain.EventData evt)
		{
			if (!world.TheGameType.IsRoundActive())
			{
				return;
			}

			// If a replay is playing back, do not broadcast AI events.
			if (world.TheReplaySystem != null && world.TheReplaySystem.IsPlayingBack())
			{
				return;
			}


			// The time is restamped here so callers passing their own EventData still get the
			// current world time.
			evt.Time = world.CurrentTime;
			
			DynamicArray<Player> players = world.Players;
			for (int i=0; i < players.Count; ++i)
			{
				Player player = players[i];
				if (player != null && player.Controller != null && player.IsAI())
				{
					player.Controller.Brain.EnqueueEvent(world, ref evt);
				}
			}
		}

		public virtual void Destroy(GameWorld world)
		{
			Rules.Destroy();
			if( TheCommentaryMgr != null )
			{
				TheCommentaryMgr.OnSceneDestroy( HUDScene );
			}
			HUDScene.ScheduleDestruction(true);
			if( RoundStartText != null )
			{
				RoundStartText.Destroy();
			}
		}
	}
}
