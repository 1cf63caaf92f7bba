/*
 * Defines capture-the-flag rules, where a match ends on a team score limit or a time limit, and a
 * two-team deathmatch game type that reuses deathmatch rules and draws one score HUD per team.
 * CreateRules builds the rules once, and the other methods query them with FindCondition to choose
 * between team score HUDs (TeamScoreCondition) and per-player portraits (LifeCountCondition).
 * UpdateHUD runs each frame, refreshing score text and then drawing either the round summary or
 * the in-progress portraits. AllocateScoreText borrows one StringBuilder per team, and Destroy
 * returns them.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Graphics;
using GameWork.Localization;

namespace Inversion2D
{

	/// <summary>
	/// Both conditions use Or, so whichever limit is reached first ends the match.
	/// </summary>
	class CTFGameRules : GameRules
	{
		public CTFGameRules()
		{
			AddCondition(new TeamScoreCondition(GameGlobalSettings.GameOptions.ScoreLimit, ELogicOperator.Or, false));
			AddCondition(new TimeLimitCondition(GameGlobalSettings.GameOptions.TimeLimit, ELogicOperator.Or));
		}
	}

	public class TeamDeathmatchGameType : DeathmatchGameType
	{
		public TeamDeathmatchGameType(Inversion2D.GameLaunching.GameLaunchParameters launchParams) : base(launchParams) { }

		/// <summary>
		/// RoundRules starts as the outer rules but is redirected to an exit portal's nested rules
		/// when one exists; the outer DeathmatchRules object is always the value returned.
		/// </summary>
		protected override GameRules CreateRules()
		{
			DeathmatchGameRules DeathmatchRules = new DeathmatchGameRules();
			GameRules RoundRules = DeathmatchRules;

			// Indexing [0] requires at least one round completion condition; the as cast yields
			// null for any other condition type, and the outer rules are then kept.
			ExitPortalCondition ExitPortal = DeathmatchRules.RoundCompletionConditions[0] as ExitPortalCondition;
			if (null != ExitPortal)
			{
				RoundRules = ExitPortal.Rules;
			}

			if (EScoringMode.Points == GameGlobalSettings.GameOptions.ScoringMode)
			{
				// Setting Count to 0 drops the inherited conditions, so in Points mode only the
				// team score or time limit added next can end the round.
				RoundRules.RoundCompletionConditions.Count = 0;
				RoundRules.AddCondition(new TeamScoreCondition(GameGlobalSettings.GameOptions.ScoreLimit, ELogicOperator.Or, true));
				RoundRules.AddCondition(new TimeLimitCondition(GameGlobalSettings.GameOptions.TimeLimit, ELogicOperator.Or));
			}

			return DeathmatchRules;
		}

		/// <summary>
		/// Both arrays are indexed by team number, 0 or 1; TeamScoreHUDs grows lazily in
		/// UpdateTeamScoreText, while TeamScoreText is filled by AllocateScoreText.
		/// </summary>
		DynamicArray<ScoreHUDGraphics> TeamScoreHUDs = new DynamicArray<ScoreHUDGraphics>(2);
		DynamicArray<StringBuilder> TeamScoreText = new DynamicArray<StringBuilder>(2);

		#region GetWinners

		public override DynamicArray<Fighter> GetWinners(GameWorld world)
		{
			return base.GetWinners(world);
		}

		/// <summary>
		/// Overridden with an empty body, so no winner verification runs for this type.
		/// </summary>
		protected override void VerifyWinners()
		{
		}

		/// <summary>
		/// Names at most two teams, because the loop stops at the first winner whose team differs
		/// from the first winner's. For example, winners on teams 1, 1, 0 give "&lt;team 1&gt; and
		/// &lt;team 0&gt;" with bMultipleNames set. No winners gives a default description.
		/// </summary>
		public override GameType.WinnerDescription GetWinnerDescription(GameWorld world)
		{
			DynamicArray<Fighter> Winners = GetWinners(world);

			if(Winners.Count == 0) return new GameType.WinnerDescription();

			GameType.WinnerDescription Description = new GameType.WinnerDescription();
			int FirstTeam = Winners[0].GetTeam();
			Description.Text = LocalizationDatabase.GetLocalizedString(TeamNames[FirstTeam]);

			for (int i = 1; i < Winners.Count; ++i)
			{
				int ThisTeam = Winners[i].GetTeam();

				if (ThisTeam != FirstTeam)
				{
					Description.Text = string.Format("{0} {1} {2}", Description.Text, LocalizationDatabase.GetLocalizedString("and"), LocalizationDatabase.GetLocalizedString(TeamNames[ThisTeam]));
					Description.bMultipleNames = true;
					break;
				}
			}

			return Description;
		}

		#endregion GetWinners

		public override void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
		{
			UpdateHUD_Base(world, bVisible, currentSimTime, currentRealTime, deltaTime);

			HighlightTopPlayers(world, currentSimTime, currentRealTime);

			DynamicArray<Player> players = world.Players;

			UpdateIndividualScoreText(players, bVisible);

			UpdateTeamScoreText(players, bVisible);

			// After the round ends, the summary takes over portrait drawing, so in-progress
			// portraits are only drawn during play and only when visible.
			if (bRoundEnded)
			{
				UpdateRoundSummary(HUDScene, world, deltaTime, bVisible);
			}
			else if(bVisible)
			{
				DrawScorePortraitsForInProgressGame(players);
			}
		}

		/// <summary>
		/// With no TeamScoreCondition, the rules are taken to be life-count based, so every team
		/// HUD is hidden and nothing else runs.
		/// </summary>
		void UpdateTeamScoreText(DynamicArray<Player> players, bool bVisible)
		{
			TeamScoreCondition TeamScore = Rules.FindCondition<TeamScoreCondition>();
			LifeCountCondition LifeCount = Rules.FindCondition<LifeCountCondition>();
			Logger.Assert(TeamScore != null || null != LifeCount, "Team Versus must have either TeamScoreCondition or LifeCountCondition");
			Logger.Assert((null == TeamScore)^(null == LifeCount), "Team Versus cannot have both TeamScoreCondition and LifeCountCondition");
			// If LifeCountCondition is true, then it doesn't make sense to have TDM Team Versus score HUDs for each player
			if (null == TeamScore)
			{
				for (int i = 0; i < TeamScoreHUDs.Count; ++i)
				{
					ScoreHUDGraphics ScoreHUD = TeamScoreHUDs[i];
					ScoreHUD.Hide();
				}
				return;
			}

			int NumTeams = 2;

			for (int i = 0; i < NumTeams; ++i)
			{
				int Score = TeamScore.GetTeamScore(i);
				int Team = i;

				// Grows the array to cover index i; a slot whose Score is still null is then given
				// new graphics bound to HUDScene.
				TeamScoreHUDs.Count = Math.Max(TeamScoreHUDs.Count, i + 1);
				if (null == TeamScoreHUDs[i].Score)
				{
					TeamScoreHUDs[i] = new ScoreHUDGraphics(HUDScene);
				}
				TeamScoreHUDs[i].Show();

				// TeamScore is non-null at this point, so Puck is always a freshly constructed
				// CharacterScorePuckDef.
				CharacterScorePuckDef Puck = (null == TeamScore) ? players[i].Fighter.CharacterDef.Asset.Visuals.Asset.Puck : new CharacterScorePuckDef();
				// When the puck has no sprite, team 0 text is blue and team 1 text is red.
				Color TargetTextColor = (0 != Puck.SpriteIndex) ? Puck.TextColor : (Team == 0 ? Color.Blue : Color.Red);// For Team Versus, score text is colored according to currently winning character
				TeamScoreHUDs[i].Score.Color = TargetTextColor;

				// Passing the backing Data element by ref lets UpdateScoreText change the stored
				// HUD rather than a copy.
				UpdateScoreText(ref TeamScoreHUDs.Data[i], TeamScoreText[i], Score, bVisible);
			}
		}
		
		/// <summary>
		/// In life-count mode the base draws per-player portraits; otherwise individual score text
		/// is hidden and the team HUDs are drawn with zero icon progress at a default pin.
		/// </summary>
		protected override void DrawScorePortraitsForInProgressGame(DynamicArray<Player> players)
		{
			LifeCountCondition LifeCount = Rules.FindCondition<LifeCountCondition>();
			if (null != LifeCount)
			{
				base.DrawScorePortraitsForInProgressGame(players);
			}
			else
			{
				for (int iPlayer = 0; iPlayer < IndividualScoreHUDs.Count; ++iPlayer)
				{
					ScreenTextControlProxy Score = IndividualScoreHUDs[iPlayer].Score;
					if (null != Score)
					{
						Score.bVisible = false;
					}
				}

				float scoringIconsProgress = 0.0f;
				DrawTeamScoreHUDs(players, new Vector2(), scoringIconsProgress);
			}
		}

		/// <summary>
		/// A team with no entry in TeamKillRecords has its score hidden, guarded by a bounds check
		/// because TeamScoreHUDs may not have grown yet. Other teams take default portrait slot i +
		/// 2, so team 0 uses slot 2 and team 1 uses slot 3.
		/// </summary>
		void DrawTeamScoreHUDs(DynamicArray<Player> players, Vector2 pinCoordinate, float iconsProgress)
		{
			int NumTeams = 2;
			for (int i = 0; i < NumTeams; ++i)
			{
				if (i >= TeamKillRecords.Count)
				{
					if (i < TeamScoreHUDs.Count && null != TeamScoreHUDs[i].Score)
					{
						TeamScoreHUDs[i].Score.bVisible = false;
					}
				}
				else
				{
					ScoreHUDGraphics ScoreHUD = TeamScoreHUDs[i];

					Vector2 ScorePortraitSize;
					Vector2 ScorePortraitLoc;
					// The base. prefix bypasses this class's override, which returns a fixed
					// placeholder location and a zero size outside life-count mode.
					base.GetDefaultScorePortraitLocationAndSize(i + 2, out ScorePortraitLoc, out ScorePortraitSize);
					Vector2 ScoreTextBoundary = GetInProgressScoreTextBoundaries();

					bool PushScoreInwards = !AnyTeamHasThreeOrMorePlayers(players);

					DrawScoreHUD(ref ScoreHUD, null, TeamKillRecords[i], ScorePortraitLoc, ScorePortraitSize, ScoreTextBoundary, pinCoordinate, 6, PushScoreInwards, iconsProgress);

					// The local copy was passed by ref to DrawScoreHUD and may have changed, so it
					// is stored back.
					TeamScoreHUDs[i] = ScoreHUD;
				}
			}
		}

		/// <summary>
		/// Null players and teams other than 0 or 1 are ignored. For example, three against two
		/// returns true, so score text is not pushed inwards.
		/// </summary>
		bool AnyTeamHasThreeOrMorePlayers(DynamicArray<Player> players)
		{
			int NumPlayersTeam0 = 0;
			int NumPlayersTeam1 = 0;
			for (int iPlayer = 0; iPlayer < players.Count; ++iPlayer)
			{
				Player player = players[iPlayer];
				if (null != player)
				{
					int Team = player.GetTeam();
					if (0 == Team)
					{
						++NumPlayersTeam0;
					}
					else if (1 == Team)
					{
						++NumPlayersTeam1;
					}
				}
			}

			return (NumPlayersTeam0 > 2 || NumPlayersTeam1 > 2);
		}

		/// <summary>
		/// Returns the smallest lerp alpha among all drawn portraits, or 1 when hidden or when no
		/// portrait is drawn. Winners are drawn twice as large in a row near the top, and losers at
		/// normal size in a row near the bottom.
		/// </summary>
		protected override float MoveScorePortraitsToCenter(GameWorld world, float centeringProgress, float scoringIconsTime, bool bVisible)	// Centers portraits when game is complete (meta pause)
		{
			if (false == bVisible)
			{
				return 1.0f;
			}

			LifeCountCondition LifeCount = Rules.FindCondition<LifeCountCondition>();
			if (null == LifeCount)
			{
				DrawTeamScoreHUDs(world.Players, new Vector2(), 0.0f);
			}

			CameraControlProxy VisualCamera = world.Scene.GetCameraControlProxy(0);
			float AspectRatio = GraphicsHelpers.GetAspectRatio(VisualCamera);

			float Interpolation = 1.0f;

			float interpolation = ComputeIconCenteringInterpolation(centeringProgress);

			DynamicArray<Player> players = world.Players;
			int WinningTeam = GetWinningTeam(world);
			DynamicArray<Fighter> Winners = GetWinners(world);

			int iLoser = 0;
			int NumWinners = Winners.Count;
			// Starting at minus the winner count and adding one per fielded fighter yields
			// fighters minus winners; for example, four fighters and two winners give 2. The
			// assert checks that every winner is counted among those fighters.
			int NumLosers = -NumWinners;
			for (int iPlayer = 0; iPlayer < players.Count; ++iPlayer)
			{
				Player player = players[iPlayer];
				if (null != player && player.Fighter != null)
				{
					++NumLosers;
				}
			}

			Logger.Assert(NumLosers >= 0, "Error in loserCount math generating negative loserCount");

			for (int i = 0; i < players.Count; ++i)
			{
				Player player = players[i];
				if (null != player && player.Fighter != null)
				{
					ScoreHUDGraphics ScoreHUD = IndividualScoreHUDs[i];
					Fighter F = player.Fighter;
					CharacterDefinition Character = F.CharacterDef.Asset;

					Vector2 ScaleOriginal = ScoreHUDGraphics.GetDefaultScorePortraitSize();
					Vector2 BorderRegion = DeathmatchGameType.GetBorderRegion();
					Vector2 ScorePortraitCoordOriginal = GetDefaultScorePortraitLocation(i, BorderRegion, ScaleOriginal);
					ScorePortraitCoordOriginal = GraphicsHelpers.HUDAbsoluteCoordsToNormalizedCoords(ScorePortraitCoordOriginal, VisualCamera);
					ScaleOriginal *= 0.5f;

					Vector2 ScaleTarget;
					Vector2 ScorePortraitCoordStart;
					Vector2 ScorePortraitCoordTarget;
					int NumPortraits;
					int Index;
					uint DefaultPortraitStartingIndex;
					Vector2 PinCoordinate = new Vector2(-1.0f, 2.0f);

					// A result of -1 means F is not a winner.
					int FighterIndex = GameWork.Types.ArrayHelpers.FindUniqueReference<Fighter>(Winners, F);
					if (-1 != FighterIndex)
					{
						ScaleTarget = 2.0f * ScaleOriginal;
						if (1 == Winners.Count)
						{
							ScorePortraitCoordStart = new Vector2(0.5f, -0.3f);
						}
						else
						{
							// A single winner drops in from above. Several winners enter from
							// off-screen, alternating left (-0.3) and right (1.3) by even or odd
							// index.
							ScorePortraitCoordStart = new Vector2((FighterIndex % 2 == 0) ? -0.3f : 1.3f, 0.7f);
						}
						ScorePortraitCoordTarget.Y = 0.165f; // Winners at 1/4 alongside Y-axis

						NumPortraits = Winners.Count;
						Index = FighterIndex;
						DefaultPortraitStartingIndex = 10;// Won portrait start index
					}
					else
					{
						ScaleTarget = ScaleOriginal;
						if (1 == NumLosers)
						{
							ScorePortraitCoordStart = new Vector2(0.5f, 1.3f);
						}
						else
						{
							ScorePortraitCoordStart = new Vector2(((iLoser % 2) == 0) ? 0.25f : 0.75f, 1.3f);
						}
						ScorePortraitCoordTarget.Y = 0.705f; // Losers at 3/4 alongside Y-axis

						NumPortraits = NumLosers;
						Index = iLoser;
						DefaultPortraitStartingIndex = 6;// Lost portrait start index
						++iLoser;
					}

					// In life-count mode, portraits slide from their in-game positions instead of
					// entering from off-screen.
					if (null != LifeCount)
					{
						ScorePortraitCoordStart = ScorePortraitCoordOriginal;
					}

					const float CentralBorderWidth = 0.025f;
					// Centers the row on 0.5 with 0.025 gaps. For example, with width 0.1 and
					// three portraits: span 0.35, offset 0.125, and X values 0.375, 0.5 and 0.625.
					float ScorePortraitSpaceWide = ScaleTarget.X * NumPortraits + CentralBorderWidth * Math.Max(NumPortraits - 1, 0);
					float ScorePortraitSpaceOffset = (ScorePortraitSpaceWide - ScaleTarget.X) * 0.5f;
					ScorePortraitCoordTarget.X = 0.5f - ScorePortraitSpaceOffset + (ScaleTarget.X + CentralBorderWidth) * Index;

					// Doubling undoes the earlier halving. At interpolation 0 the size equals the
					// default, and at 1 winners reach twice the default while losers return to it.
					Vector2 ScaleCur = 2.0f * Vector2.Lerp(ScaleOriginal, ScaleTarget, interpolation);
					Vector2 ScorePortraitCoordCur = Vector2.Lerp(ScorePortraitCoordStart, ScorePortraitCoordTarget, interpolation);

					// A portrait targeted exactly at 0.5 keeps the initial pin.
					if (ScorePortraitCoordTarget.X > 0.5f)
					{
						PinCoordinate = Vector2.Lerp(PinCoordinate, new Vector2(0.5f, 2.0f), interpolation);
					}
					else if (ScorePortraitCoordTarget.X < 0.5f)
					{
						PinCoordinate = Vector2.Lerp(PinCoordinate, new Vector2(-1.0f, 0.5f), interpolation);
					}

					ScorePortraitCoordCur = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords(ScorePortraitCoordCur, VisualCamera);
					// Left-of-center portraits use ratio X 1 and others use 0; a lone portrait
					// blends toward 0.5.
					Vector2 PinCoordinateRatio = new Vector2(ScorePortraitCoordTarget.X < 0.5f ? 1 : 0, 1);
					if (1 == NumPortraits)
					{
						Vector2 PinCoordinateRatioTarget = new Vector2(0.5f, 1);
						PinCoordinateRatio = Vector2.Lerp(PinCoordinateRatio, PinCoordinateRatioTarget, interpolation);
					}

					bool PushScoreInwards = !AnyTeamHasThreeOrMorePlayers(players);
					float lerpAlpha = DrawScoreHUD(ref ScoreHUD, Character, F.Stats.CurrentRound.KillRecords, ScorePortraitCoordCur, ScaleCur, PinCoordinate, PinCoordinateRatio, DefaultPortraitStartingIndex, PushScoreInwards, scoringIconsTime);
					Interpolation = Math.Min(Interpolation, lerpAlpha);

					IndividualScoreHUDs[i] = ScoreHUD;
				}
			}

			return Interpolation;
		}

		/// <summary>
		/// Outside life-count mode this returns location (100, 100) and a zero size.
		/// </summary>
		protected override void GetDefaultScorePortraitLocationAndSize(int playerIndex, out Vector2 scorePortraitLocation, out Vector2 scorePortraitSize)
		{
			LifeCountCondition LifeCount = Rules.FindCondition<LifeCountCondition>();
			if (null != LifeCount)
			{
				base.GetDefaultScorePortraitLocationAndSize(playerIndex, out scorePortraitLocation, out scorePortraitSize);
			}
			else
			{
				scorePortraitLocation = new Vector2(100, 100);
				scorePortraitSize = new Vector2();
			}
		}

		protected override Vector2 GetScorePortraitTextNormalizedOffset(int spriteIndex)
		{
			if (spriteIndex > 0)// TDM TV players have confusing left-aligned score text (do to unique portrait resolution with two per side)
			{
				return new Vector2(0.6f, 0.6f);
			}
			else
			{
				return new Vector2(0.1f, 0.0f);
			}
		}

		/// <summary>
		/// Must run before UpdateTeamScoreText, which indexes TeamScoreText by team.
		/// </summary>
		protected override void AllocateScoreText()
		{
			base.AllocateScoreText();

			int NumTeams = 2;
			for (int i = 0; i < NumTeams; ++i)
			{
				TeamScoreText.Add(StringHelpers.BorrowStringBuilder());
			}
		}

		/// <summary>
		/// Resetting Count to 0 after destroying leaves no stale HUDs. Each StringBuilder returned
		/// here is one borrowed in AllocateScoreText.
		/// </summary>
		public override void Destroy(GameWorld world)
		{
			base.Destroy(world);

			for (int i = 0; i < TeamScoreHUDs.Count; ++i)
			{
				TeamScoreHUDs[i].Destroy();
			}
			TeamScoreHUDs.Count = 0;

			int NumTeams = 2;
			for (int i = 0; i < NumTeams; ++i)
			{
				StringHelpers.ReturnStringBuilder(TeamScoreText[i]);
			}
		}
	}
}
