/*
 * Runs a horde-wave mode in which the friendly team tries to stop AI horde members from escaping
 * through exit points. Each update keeps a target number of escaper exit points open, randomly
 * opening inactive ones and closing the longest-open ones. It closes all of them during wave
 * warm-up, outside an active round and at each new wave. Killing a horde member closes the nearest
 * open point, and a portal exit can close the point used. It also animates a HUD row of icons for
 * the escapes still allowed, and after the round runs a timed summary of escapees before the
 * round-complete screen.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using GameWork.NetWork;
using GameWork.UI;
using Inversion2D.GameLaunching;

namespace Inversion2D
{
	public class PreventEscapeGameType : HordeWavesGameType
	{
		public PreventEscapeGameType( GameLaunchParameters launchParams, float minSpawningInterval, int activeExitPointCount, bool closeUsedExitPoints )
			: base( launchParams, minSpawningInterval )
		{
			// The sprite and material arrays are sized numExitPoints + 1 = 3;
			// AddEscapeRemainingSprite picks a material by the current sprite count.
			const int numExitPoints = 2;
			this.DesiredActiveExitPointCount = activeExitPointCount;
			this.bCloseUsedExitPoints = closeUsedExitPoints;
			
			this.ExitPointMinDuration = 5.0f;
			this.ExitPointMaxDuration = 10.0f;
            
            // Removes the base rules' conditions so the escape condition is the only
            // round-completion rule.
            this.Rules.RoundCompletionConditions.Count = 0;
            this.Rules.RoundCompletionConditions.Add(new PreventEscapeFinishedCondition(this, launchParams.GameOptions.MaxEnemyVictories));

			this.RoundEndEscapedText = new ScreenTextControlProxy( HUDScene );
			this.RoundEndEscapedText.bVisible = false;

			this.bDrawScoringIconsAfterRound = false;

            this.EscapesRemainingSprites = new DynamicArray<EscapeRemainingSprite>(numExitPoints + 1);
			this.SpriteRemainingMaterials = new DynamicArray<Material>( numExitPoints + 1 );
			// Count is still zero here, so the loop runs to the capacity given above, making one
			// material per slot.
			for( int i = 0; i < this.SpriteRemainingMaterials.Capacity; ++i )
			{
				Material material = new Material();
				material.Effect = "SpriteBatcher.fx";
				material.Technique = "TransparentFlipbookTechnique";
				this.SpriteRemainingMaterials.Add( material );
			}
		}

		public override void Destroy( GameWorld world )
		{
			base.Destroy( world );

			if( this.RoundEndEscapedText != null )
			{
				this.RoundEndEscapedText.Destroy();
			}

            // Each remaining-escape sprite is cleared along with the base teardown and the summary
            // text.
            for( int i = 0; i < this.EscapesRemainingSprites.Count; ++i )
            {
                this.EscapesRemainingSprites[i].Sprite.Clear();
            }
		}

		public override void SetCharacters( NetworkClient client, GameWorld world, DynamicArray<AICharacter> chars )
		{
			base.SetCharacters( client, world, chars );

			// Each horde member gets its own goal chooser, so each keeps an independent timer.
			for( int i = 0; i < this.HordeMembers.Count; i++ )
			{
				FighterController controller = this.HordeMembers[i];
				controller.Brain.SetCustomGoalChooser( new PreventEscapeAIGoalChooser() );
			}

			// GetScorePortraitCharacterMaterial matches these materials to horde members by index,
			// so there must be at least one per member; existing ones are reused.
			while (this.HordeMembers.Count > this.EscaperScorePortraitMaterials.Count)
			{
				// Create another one.
				this.EscaperScorePortraitMaterials.Add(ScoreHUDGraphics.CreateScorePortraitMaterial());
			}
		}

		public override void BeginRound( GameWorld world, UserInterface UI )
		{
			base.BeginRound( world, UI );

			Logger.Assert( 0 == world.TheArena.AIFighters.Count, "Surviving AI fighters when beginning a new prevent escape round", false );

			this.LastOpenedExitPoint = null;
			this.LastClosedExitPoint = null;
			this.LastExitPointClosureTime = 0;
			// Random open duration between ExitPointMinDuration and ExitPointMaxDuration; with 5
			// and 10, a random value of 0.5 gives 7.5.
			this.ExitPointDuration = MiscMath.Lerp( this.ExitPointMinDuration, this.ExitPointMaxDuration, (float)MiscMath.DeterministicRandDouble() );

			this.NumEscapeesDrawnForRoundEnd = 0;
			this.MovingWinnersToCenterTime = 0.0f;

			// Goal choosers are replaced again so their timers restart each round, and inventories
			// are emptied.
			for( int i = 0; i < this.HordeMembers.Count; i++ )
			{
				FighterController controller = this.HordeMembers[i];
				controller.Brain.SetCustomGoalChooser( new PreventEscapeAIGoalChooser() );
				controller.Fighter.Inventory.Empty( world );
			}

			// FindHordeSpawnPoint only searches this cached list, which is rebuilt here each
			// round.
			this.CacheEscaperSpawnPoints( world );
		}

		protected override void EndRound( WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, UserInterface UI, double currentTime )
		{
			base.EndRound( winnerDescription, winners, world, UI, currentTime );

			this.NumEscapeesDrawnForRoundEnd = 0;
			this.MovingWinnersToCenterTime = 0.0f;

			// No escape point stays open into the summary.
			this.CloseAllExitPoints( world );
		}

		public override void Update( GameWorld world, UserInterface UI, double currentTime, float deltaTime )
		{
			base.Update( world, UI, currentTime, deltaTime );

			ExitPortalConditionBase exiterCondition = world.TheGameType.Rules.FindCondition< ExitPortalConditionBase >();
			exiterCondition.RemoveExiters( 1, world ); // Don't let any previous level exiters stick around.

			this.UpdateEscapePoints( world );
			this.UpdateEscapesRemainingSprites( deltaTime );
		}

		protected override void BeginWave( GameWorld world, int waveIndex )
		{
			base.BeginWave( world, waveIndex );
			this.CloseAllExitPoints( world );

			// Escape history is reset at each new wave unless the round is already finished, so
			// the MaxEscapers limit counts per wave; when met, the history is kept so the round
			// can end on it.
			PreventEscapeFinishedCondition condition = this.Rules.FindCondition<PreventEscapeFinishedCondition>();
			bool bFinished = condition.IsMet( world, this.CurrentTime );
			if( !bFinished )
			{
				condition.EscapeHistory.Count = 0;
			}
		}

		protected virtual void UpdateEscapePoints( GameWorld world )
		{
			// The difference below is how many escape points to open (positive) or close
			// (negative); desired 2 with 1 active gives +1.
			int numActiveLocal = this.GetActiveEscapePointCount( world );
			int numNeededLocal = this.DesiredActiveExitPointCount;
			if( this.bRoundEnded )
			{
				numNeededLocal = 0;
			}

			// During wave warm-up or outside an active round, every open escape point is closed
			// and none opens.
			if( this.WaveWarmupTimeRemaining > 0.0f || !this.IsRoundActive() )
			{
				this.CloseAllExitPoints( world );
				return;
			}

			int numPointsToChange = numNeededLocal - numActiveLocal;
			// Once ExitPointDuration has passed since the last closure, the change is forced to at
			// most -1. With desired 2 and active 2, the change goes from 0 to -1 and the oldest
			// point closes. CloseExitPoint then restarts the timer, so the next frame opens a
			// replacement.
			if( numActiveLocal == 0 )
			{
				this.LastExitPointClosureTime = this.CurrentTime; //make sure we always have a few seconds cooldown after going from 0 to 1 active points
			}
			else if( (this.CurrentTime - this.LastExitPointClosureTime) > this.ExitPointDuration )
			{
				numPointsToChange = Math.Min( numPointsToChange, -1 ); //if an existing point has been open for a while, don't spawn a new point until the old one has closed
			}

			// Each opening re-rolls ExitPointDuration, which sets the delay before the next forced
			// closure.
			while( numPointsToChange > 0 )
			{
				ExitPoint ep = this.FindEscaperExitPoint( world );
				ep.PlayerColor = new Color( 222, 0, 0 );
				ep.EnableFunctionality( world );
				this.LastOpenedExitPoint = ep;
				this.ExitPointDuration = MiscMath.Lerp( this.ExitPointMinDuration, this.ExitPointMaxDuration, (float)MiscMath.DeterministicRandDouble() );
				numPointsToChange--;
			}

			while( numPointsToChange < 0 )
			{
				// The point with the longest enabled time is closed first.
				ExitPoint ep = this.FindOldestActiveEscapePoint( world );
				if( ep != null ) //can occur when row exit points are being destroyed remotely
				{
					this.CloseExitPoint( ep, world, false );
				}
				numPointsToChange++;
			}
		}

		/// <summary>
		/// Closes only enabled escaper points, each through CloseExitPoint so the closure time and
		/// last closed point are updated.
		/// </summary>
		private void CloseAllExitPoints( GameWorld world )
		{
			DynamicArray<ExitPoint> points = world.TheArena.ExitPoints;
			for( int i = 0; i < points.Count; ++i )
			{
				ExitPoint ep = points[i];
				if( (ep.Purpose & EExitPointPurpose.Escapers) != 0 && ep.IsFunctionalityEnabled() )
				{
					this.CloseExitPoint( ep, world, false );
				}
			}
		}

		/// <summary>
		/// Every closure passes through here. This restarts the duration timer read by
		/// UpdateEscapePoints and lets FindEscaperExitPoint avoid the point just closed. Only a
		/// portal exit passes bSuccess as true.
		/// </summary>
		private void CloseExitPoint( ExitPoint ep, GameWorld world, bool bSuccess )
		{
			ep.DisableFunctionality( world, bSuccess );
			this.LastExitPointClosureTime = this.CurrentTime;
			this.LastClosedExitPoint = ep;
		}

		/// <summary>
		/// Squared-distance search over open escaper points by 2D location; does nothing when none
		/// is open.
		/// </summary>
		private void CloseNearestExitPoint( GameWorld world, Vector2 location )
		{
			float nearestDistanceSqr = float.MaxValue;

			ExitPoint nearestExitPoint = null;

			DynamicArray<ExitPoint> points = world.TheArena.ExitPoints;
			for( int i = 0; i < points.Count; ++i )
			{
				ExitPoint point = points[i];
				if( (point.Purpose & EExitPointPurpose.Escapers) != 0 && point.IsFunctionalityEnabled() )
				{
					float distanceSqr = ( point.Location - location ).LengthSquared();
					if( distanceSqr < nearestDistanceSqr )
					{
						nearestDistanceSqr = distanceSqr;
						nearestExitPoint = point;
					}
				}
			}
			if( nearestExitPoint != null )
			{
				this.CloseExitPoint( nearestExitPoint, world, false );
			}
		}

		private int GetActiveEscapePointCount( GameWorld world )
		{
			int activeEscapePoints = 0;
			DynamicArray<ExitPoint> points = world.TheArena.ExitPoints;
			for( int i = 0; i < points.Count; ++i )
			{
				ExitPoint point = points[i];
				if( (point.Purpose & EExitPointPurpose.Escapers) != 0 && point.IsFunctionalityEnabled() )
				{
					++activeEscapePoints;
				}
			}
			return activeEscapePoints;
		}

		/// <summary>
		/// Despite its name, this counts only escaper points whose functionality is disabled,
		/// meaning those that can still be opened.
		/// </summary>
		public static int CountEscaperExitPoints( GameWorld world )
		{
			int numInactiveEscapePoints = 0;
			DynamicArray<ExitPoint> points = world.TheArena.ExitPoints;
			for( int i = 0; i < points.Count; ++i )
			{
				ExitPoint point = points[i];
				if( (point.Purpose & EExitPointPurpose.Escapers) != 0 && !point.IsFunctionalityEnabled() )
				{
					++numInactiveEscapePoints;
				}
			}
			return numInactiveEscapePoints;
		}
		
		/// <summary>
		/// Picks a random index k among inactive escaper points and walks the list twice. The first
		/// pass returns the k-th or a later inactive point that is neither the last opened nor the
		/// last closed one. The second pass (i &gt;= Count) allows those two again. Example:
		/// inactive A, B, C, k = 2 and C just closed: the first pass skips C and the second pass
		/// returns A.
		/// </summary>
		private ExitPoint FindEscaperExitPoint( GameWorld world )
		{
			int numInactiveEscapePoints = PreventEscapeGameType.CountEscaperExitPoints(world);

			int desiredInactivePointIndex = MiscMath.DeterministicRand( numInactiveEscapePoints );
			int foundInactivePoints = 0;

			DynamicArray<ExitPoint> points = world.TheArena.ExitPoints;
			for( int i = 0; i < points.Count * 2; ++i ) //runs twice so that if finds one of correct type at end, then restarts for new one
			{
				ExitPoint point = points[ i % points.Count ];
				if( (point.Purpose & EExitPointPurpose.Escapers) != 0 && !point.IsFunctionalityEnabled() )
				{
					if( foundInactivePoints >= desiredInactivePointIndex )
					{
						if( point != this.LastOpenedExitPoint && point != this.LastClosedExitPoint || i >= points.Count )
						{
							return point;
						}
					}
					foundInactivePoints++;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Points with an enabled time of 0 or less are never picked, so the result can be null.
		/// </summary>
		private ExitPoint FindOldestActiveEscapePoint(GameWorld world)
		{
			float maxEnabledTime = 0;
			ExitPoint oldPoint = null;
			DynamicArray<ExitPoint> points = world.TheArena.ExitPoints;
			for( int i = 0; i < points.Count; ++i )
			{
				ExitPoint point = points[i];
				if( (point.Purpose & EExitPointPurpose.Escapers) != 0 && point.IsFunctionalityEnabled() )
				{
					float enabledTime = point.GetEnabledTime();
					if( enabledTime > maxEnabledTime )
					{
						oldPoint = point;
						maxEnabledTime = enabledTime;
					}
				}
			}
			return oldPoint;
		}

		public override bool RequestSpawn(Fighter fighter, Inversion2D.SpawnPoint sp, GameWorld world, ESpawnPointSupportedType supportedTypes)
		{
			// Horde members may only use EscaperGroup0 spawn types, whatever types were requested;
			// other fighters keep theirs.
			bool isHordeMember = this.IsHordeMember( fighter );
			ESpawnPointSupportedType usedTypes = isHordeMember? ESpawnPointSupportedType.EscaperGroup0 : supportedTypes;
			return base.RequestSpawn(fighter, sp, world, usedTypes);
		}

		private void CacheEscaperSpawnPoints( GameWorld world )
		{
			this.EscaperSpawnPoints_Group0.Count = 0;
			DynamicArray<SpawnPoint> points = world.TheArena.SpawnPoints;
			for( int i = 0; i < points.Count; ++i )
			{
				SpawnPoint point = points[i];
				if( (point.SupportedTypeFlags & ESpawnPointSupportedType.EscaperGroup0) != 0 )
				{
					this.EscaperSpawnPoints_Group0.Add( point );
				}					
			}
		}

		/// <summary>
		/// Starts at a random offset and wraps around the cached list, returning the first point
		/// that accepts the fighter; 4 points and a random value of 10 try indices 2, 3, 0, 1.
		/// </summary>
		protected override SpawnPoint FindHordeSpawnPoint( GameWorld world, Fighter fighter )
		{
			int startIndex = MiscMath.DeterministicRand();
			for( int i = 0; i < this.EscaperSpawnPoints_Group0.Count; i++ )
			{
				int index = ( startIndex + i ) % this.EscaperSpawnPoints_Group0.Count;
				SpawnPoint spawnPoint = this.EscaperSpawnPoints_Group0[index];

				if( spawnPoint.CanSpawn( world, fighter, true ) )
				{
					return spawnPoint;
				}
			}
			// Null is returned when no cached point accepts the fighter; the assert fires only
			// when the list is empty.
			Logger.Assert( this.EscaperSpawnPoints_Group0.Count > 0, "No escaper spawn points exist", false );

			return null;
		}

		protected override void OnKill_Impl( GameWorld world, Fighter victim, ref DamageEvent dmgEvent )
		{
			base.OnKill_Impl( world, victim, ref dmgEvent );

			// A horde member killed by a fighter of another team closes the open escape point
			// nearest its death; kills with no owning fighter or by a teammate close nothing.
			if( this.IsHordeMember( victim ) )
			{
				Fighter owner = Fighter.GetOwningFighter( dmgEvent.Source );
				if( owner != null && owner.GetTeam() != victim.GetTeam() )
				{
					this.CloseNearestExitPoint( world, victim.GetCenter() );
				}
			}
		}

		public override void OnPortalExit( GameWorld world, ExitPoint exitPoint, Fighter fighter )
		{
			// Reached from PreventEscapeFinishedCondition.ExitThroughPortal on every exit; the
			// used point closes with success set.
			if( this.bCloseUsedExitPoints )
			{
				this.CloseExitPoint( exitPoint, world, true );
			}
		}
		
		protected override void UpdateRoundSummary(Scene scene, GameWorld world, float deltaTime, bool bVisible)
		{
			// Before the move-home phase, this method advances SummaryPhaseTime itself and runs
			// the timeline below. After 1.0 the heading fades in over 0.5, and after 1.5 more the
			// first escapee portrait appears, with each further one 0.5 later. The winner check
			// runs 1.0 after the last portrait, for example at 4.5 with 2 escapees.
			float scoringIconsTime = this.SummaryPhaseTime;
			bool bCenteringFinished = false;
			byte winnerPortraitOpacity = 255;
			// The menu has been shown once the portraits move back home, even when the base
			// summary below ends that move in this frame.
			bool bMovingBackHome = this.SummaryPhase >= ESummaryPhase.MovingWinnerScorePortraitsBackHome;
			if( bMovingBackHome )
			{
				// Override our time since we do a lot of other stuff after the centering.
				base.UpdateRoundSummary( scene, world, deltaTime, bVisible );

				// Past the move-home phase, winner portraits are drawn fully transparent.
				if( this.SummaryPhase > ESummaryPhase.MovingWinnerScorePortraitsBackHome )
				{
					if( ESummaryPhase.MovingWinnerScorePortraitsBackHome == this.SummaryPhase )
					{
						winnerPortraitOpacity = (byte)(255 * MiscMath.Clamp(1.0f - 2.0f * this.SummaryPhaseTime, 0.0f, 1.0f));
					}
					else
					{
						winnerPortraitOpacity = 0;
					}
				}
				
				scoringIconsTime = 1000; //always draw winning stage scoring icons under this stage to get the HUD bar behind them
			}
			else
			{
				this.SummaryPhaseTime += deltaTime;
			}

			if( ESummaryPhase.DisplayingMenu == this.SummaryPhase )
			{
				// Skip the centering too, since we don't have any winners by the time the round ends.
				base.UpdateRoundSummary( scene, world, deltaTime, bVisible );
				return;
			}
			
			// Winner portraits fade with opacity 255 * (1 - 2t): 127 at t = 0.25 and 0 from t =
			// 0.5 on. They only move during the CenteringWinnnerScorePortraits phase.
			if( this.MovingWinnersToCenterTime > 0.0f )
			{
				if( ESummaryPhase.CenteringWinnnerScorePortraits == this.SummaryPhase )
				{
					float centeringProgress = MiscMath.Clamp( this.MovingWinnersToCenterTime, 0.0f, 1.0f );
					float winnerPortraitMoveProgress = this.MoveScorePortraitsToCenter( world, centeringProgress, 0.0f, bVisible );

					if( 1.0f <= winnerPortraitMoveProgress )
					{
						bCenteringFinished = true;
					}
				}

				winnerPortraitOpacity = (byte)(255 * MiscMath.Clamp(1.0f - 2.0f * this.MovingWinnersToCenterTime, 0.0f, 1.0f));

				this.MovingWinnersToCenterTime += deltaTime; //this value should eventually go past 1.0 so winning portrait has time to fade away
			}
			
			float time = scoringIconsTime;

			time -= 1.0f;
			if( time < 0 )
			{
				return;
			}

			this.RoundEndEscapedText.SetPosition( new Vector2( 0.5f, 0.2f ) );
			this.RoundEndEscapedText.Justification = EImageAlignment.TopLeft;
			this.RoundEndEscapedText.Text = "Escapees";
			this.RoundEndEscapedText.Size = new Vector2(-1, 0.1f);
			this.RoundEndEscapedText.bVisible = true;
			this.RoundEndEscapedText.bUIcoordinates = true;
			this.RoundEndEscapedText.Color = Color.White;
			// Alpha ramps to full over the first 0.5 of this step and is scaled by the winner
			// portrait opacity, so the heading fades with the portraits.
			this.RoundEndEscapedText.Color.A = (byte)(MiscMath.Clamp((int)(Math.Min( 2.0f * time, 1.0f ) * winnerPortraitOpacity), 0, 255));

			time -= 1.5f;
			if( time < 0 )
			{
				return;
			}

			PreventEscapeFinishedCondition condition = this.Rules.FindCondition<PreventEscapeFinishedCondition>();
			DynamicArray<Fighter> escapees = condition.EscapeHistory;

			Vector2 itemSize = ScoreHUDGraphics.GetDefaultScorePortraitSize();
			Vector2 itemSpacingSize = itemSize * 0.2f;

			Vector2 totalItemSize = itemSize + itemSpacingSize;
			float totalWorldDesiredWidth = 0.8f;
			// A portrait width of 0.1 gives 0.12 with spacing, and 0.8 / 0.12 = 6.67, so 6 fit per
			// row.
			int portraitCountPerRow = (int)( totalWorldDesiredWidth / totalItemSize.X );

			int portraitCountPerColumn = 2;

			int portraitsPerPage = Math.Min(escapees.Count, portraitCountPerRow);
			// At most two lines of portraitsPerPage are shown; firstDrawIndex below drops the
			// oldest escapees beyond that.
			int finalPortraitIndex = portraitCountPerColumn * portraitsPerPage;

			int numDrawn = 0;
			int index = 0;
			// One portrait is revealed per 0.5 of remaining time, the first as soon as this step
			// begins. Breaking out leaves time negative, so the winner check below is not reached
			// yet.
			while( index < escapees.Count )
			{
				numDrawn++;
				time -= 0.5f;
				if( time < 0 )
				{
					break;
				}
				index++;
			}

			Vector2 drawOffset = new Vector2( 0.0f, 0.175f );
			int itemIndex = 0;
			int firstDrawIndex = Math.Max(0, numDrawn - finalPortraitIndex);
			for( int i = firstDrawIndex; i < numDrawn; i++ )
			{
				int currentPortraitColumnIndex = itemIndex / portraitsPerPage;
				int currentPortraitRowIndex = itemIndex % portraitsPerPage;

				int currentRowItemCount = currentPortraitColumnIndex == 0 ? Math.Min(portraitsPerPage, numDrawn) : (numDrawn - portraitsPerPage * currentPortraitColumnIndex);

				Fighter fighter = escapees[i];
				CharacterScorePuckDef puck = fighter.CharacterDef.Asset.Visuals.Asset.Puck;
				Material material = this.GetScorePortraitCharacterMaterial( fighter );
				FighterVisualProperties.ApplyColorReplacements( material, ref puck.ReplacementColors );

				// Centers each line on X: 3 items start at -1 width, landing at -1, 0 and +1
				// widths. Each later line is offset by one item height, then drawOffset shifts
				// them all.
				Vector2 topLeftCenter = new Vector2( (currentRowItemCount - 1) * -0.5f, 0.0f );
				topLeftCenter.X *= itemSize.X;
				topLeftCenter.Y = -itemSize.Y * currentPortraitColumnIndex;
				topLeftCenter += drawOffset;

				Vector2 portraitPosition = topLeftCenter;
				portraitPosition.X += itemSize.X * currentPortraitRowIndex;
				Color opacity = new Color(255, 255, 255, (int)winnerPortraitOpacity);
				DrawScorePortrait( portraitPosition, itemSize, opacity, puck.SpriteIndex, 6, ScoreHUDGraphics.ScorePortraitFrameMaterial, material, ScoreHUDGraphics.ScorePortraitFrameMaterial );

				itemIndex++;
			}

			// The progress sound plays on each frame where the revealed count grows.
			if( numDrawn > this.NumEscapeesDrawnForRoundEnd )
			{
				this.NumEscapeesDrawnForRoundEnd = numDrawn;
				this.bPlayProgressSound = true;
			}

			if( this.bPlayProgressSound )
			{
				this.PlaySummaryProgressSound( world );
				this.bPlayProgressSound = false;
			}


			time -= 1.0f;
			if( time < 0 )
			{
				return;
			}

			// On a friendly win, the centering timer starts at a tiny positive value so the fade
			// and move block above runs from the next frame; otherwise centering counts as
			// finished at once.
			if( this.GetWinningTeam( world ) == this.FriendlyTeam )
			{
				this.MovingWinnersToCenterTime = Math.Max( this.MovingWinnersToCenterTime, 0.0001f );
			}
			else
			{
				bCenteringFinished = true;
			}
			
			// Switching to DisplayingMenu makes later frames take the early return above.
			if( bCenteringFinished && !bMovingBackHome )
			{
				this.DisplayRoundCompleteScreen( world );
				this.SummaryPhase = ESummaryPhase.DisplayingMenu;
				this.SummaryPhaseTime = 0.0f;
			}
		}

		protected override float MoveScorePortraitsToCenter( GameWorld world, float centeringProgress, float scoringIconsTime, bool bVisible )
		{
			return base.MoveScorePortraitsToCenter( world, centeringProgress, scoringIconsTime, bVisible );
		}

		protected override int GetNumberOfFightersToCenterInRoundCompleteScreen(GameWorld world)
		{
			return base.GetNumberOfFightersToCenterInRoundCompleteScreen(world);
		}

		protected override bool ShouldFighterBeCenteredInRoundCompleteScreen( GameWorld world, Fighter fighter )
		{
			return base.ShouldFighterBeCenteredInRoundCompleteScreen( world, fighter );
		}

		protected override Material GetScorePortraitCharacterMaterial(Fighter fighter)
		{
			// Player fighters use the base material; any other fighter's material is found by its
			// controller's index in HordeMembers.
			if (fighter.Controller is PlayerFighterController)
			{
				return base.GetScorePortraitCharacterMaterial(fighter);
			}

			FighterController escaper = fighter.Controller;
			int escaperIndex = -1;
			for (int i = 0; i < this.HordeMembers.Count; ++i)
			{
				if (escaper == this.HordeMembers[i])
				{
					escaperIndex = i;
					break;
				}
			}
			
			return this.EscaperScorePortraitMaterials[escaperIndex];
		}

        void UpdateEscapesRemainingSprites(float deltaTime)
        {
            // Caps the step at 0.05 so a long frame cannot overshoot the velocity and size
            // animation.
            deltaTime = Math.Min(deltaTime, 0.05f);

            PreventEscapeFinishedCondition condition = this.Rules.FindCondition<PreventEscapeFinishedCondition>();
            // Escapes still allowed before the condition's limit is passed.
            int escapeIconMaxCount = condition.MaxEscapers - condition.EscapeHistory.Count;

            if (this.CurrentWaveIndex >= 0 && this.WaveWarmupTimeRemaining < 2.5f && this.EscapesRemainingSprites.Count <= escapeIconMaxCount) //can occur that num exits is remotely updated before this local system - if so, wait until this catches up
            {
                // Sprites are added one at a time, each after the previous one has been drawn
                // longer than EscapeRemainingIconAppearInterval, until there are
                // escapeIconMaxCount + 1. With MaxEscapers 2 and no escapes, that is 3 icons, the
                // number of escapes that would end the round.
                if (this.EscapesRemainingSprites.Count == 0 || this.EscapesRemainingSprites.Last().DrawTime > this.EscapeRemainingIconAppearInterval)
                {
                    this.AddEscapeRemainingSprite();
                }
            }

            if (this.EscapesRemainingSprites.Count > escapeIconMaxCount + 1) //last one is used for dying animation, other sprites should go to death simultaneously with this one
            {
                // DieTime above 0 puts the last sprite in the shrinking branch below; it is
                // removed once DieTime reaches 1.0.
                if (this.EscapesRemainingSprites.Data[this.EscapesRemainingSprites.Count - 1].DieTime <= 0.0f)
                {
                    this.EscapesRemainingSprites.Data[this.EscapesRemainingSprites.Count - 1].DieTime = 0.001f; //don't let die happen if not needed, but start timer regardless
                }
            }
            
            // Times are scaled by the appear interval: with 0.4, a DrawTime of 0.2 gives a ratio
            // of 0.5.
            float timeFactor = 1.0f / this.EscapeRemainingIconAppearInterval;
            
            CameraControlProxy camera = this.HUDScene.GetCameraControlProxy( 0 );
            float aspectRatio = GraphicsHelpers.GetAspectRatio( camera );
            Vector2 spriteSize = new Vector2( this.EscapesRemainingSpriteHeight * aspectRatio, this.EscapesRemainingSpriteHeight );
            float posY = this.GetEscapesRemainingSpritesY();
            for (int spriteIndex = 0; spriteIndex < this.EscapesRemainingSprites.Count; ++spriteIndex)
            {
                Sprite2DAnimating sprite = this.EscapesRemainingSprites[spriteIndex].Sprite;
                float drawTime = this.EscapesRemainingSprites[spriteIndex].DrawTime;
                float dieTime = this.EscapesRemainingSprites[spriteIndex].DieTime;
                Vector2 velocity = this.EscapesRemainingSprites[spriteIndex].Velocity;
                Vector2 prevLocation = sprite.Location;
                // The target X depends on how many sprites are not dying, so the row recenters
                // while one dies.
                Vector2 location = new Vector2( this.GetEscapesRemainingSpriteX( spriteIndex, spriteSize ), posY );

                // The ideal velocity covers the gap at 3 times its size per unit time; the real
                // velocity eases toward it by a ratio that grows with DrawTime until it is capped
                // at 1.
                Vector2 idealVelocity = (location - prevLocation) * 3.0f;
                const float VelocityLerpBaseRate = 20.0f; //use a non-linear curve so initial acceleration from appearing out of nowhere dampens quickly but then stays at a desired speed
                float lerpRatio = Math.Min( deltaTime * VelocityLerpBaseRate * timeFactor * Math.Min(drawTime, 1.0f), 1.0f ); //min already handled in other formulation, but folding it into lerp ratio here for faster convergence (helpful since scrolling through menus can be fast and repeated)
                velocity = Vector2.Lerp( velocity, idealVelocity, lerpRatio );
                this.EscapesRemainingSprites.Data[spriteIndex].Velocity = velocity;
                Vector2 newLocation = prevLocation + velocity * deltaTime;
                
                sprite.Location = newLocation;

                float sizeRatio;
                // Dying, with r = DieTime / 0.4: below 0.3 the size swells from 1 to about 1.2.
                // From 0.3 it drops back to 1 and shrinks linearly to 0 at r = 0.95, a DieTime of
                // 0.38.
                if (spriteIndex == this.EscapesRemainingSprites.Count - 1 && dieTime > 0)
                {
                    // The last sprite is fading away.
                    sizeRatio = dieTime * timeFactor;
                    if (sizeRatio < 0.3f)
                    {
                        sizeRatio = 1.0f + sizeRatio * 0.666f;
                    }
                    else
                    {
                        sizeRatio = Math.Max(1.0f - ((sizeRatio - 0.3f) / 0.65f), 0.0f);
                    }

                    dieTime += deltaTime;
                    this.EscapesRemainingSprites.Data[spriteIndex].DieTime = dieTime;
                }
                else
                {
                    // Appearing, with r = DrawTime / 0.4: the size grows from 0 to 1.4 at r = 1,
                    // then follows 1.4 * (2 - r) down to a floor of 1, reached near r = 1.29.
                    sizeRatio = drawTime * timeFactor;
                    if (sizeRatio < 1.0f)
                    {
                        sizeRatio = this.EscapesRemainingOvergrowth * sizeRatio;
                    }
                    else
                    {
                        sizeRatio = Math.Max(this.EscapesRemainingOvergrowth * (2.0f - sizeRatio), 1.0f);
                    }
                }
                sprite.Size = spriteSize * sizeRatio;
                this.EscapesRemainingSprites.Data[spriteIndex].DrawTime = drawTime + deltaTime;
            }
            
            // Only the last sprite is removed per frame; if too many remain, the next frame marks
            // the new last one.
            if (this.EscapesRemainingSprites.Count > 0 && this.EscapesRemainingSprites.Last().DieTime >= 1.0f)
            {
                this.EscapesRemainingSprites.Remove(this.EscapesRemainingSprites.Count - 1);
            }
        }

		/// <summary>
		/// Places a sprite around the HUD's horizontal center, counting only sprites whose DieTime
		/// is exactly 0. With 3 such sprites, indices 0, 1 and 2 sit at -0.5, 0.5 and 1.5 times
		/// spriteSize.X * 0.35 from the center.
		/// </summary>
		float GetEscapesRemainingSpriteX(int index, Vector2 spriteSize)
        {
            int aliveCount = 0;
            for (int spriteIndex = 0; spriteIndex < this.EscapesRemainingSprites.Count; ++spriteIndex)
            {
                if (0.0f == this.EscapesRemainingSprites[spriteIndex].DieTime) ++aliveCount;
            }
            // At least 1, so a row of only dying sprites is still placed as a single sprite.
            aliveCount = Math.Max(aliveCount, 1);

            const float SpriteCenterMarginRatio = 0.35f; //approximation - not a perfect centering algorithm
            float spritesCenterX = 0.5f;
            float normalizedCoordsSpriteX = spritesCenterX + spriteSize.X * SpriteCenterMarginRatio * (0.5f + index - (aliveCount - 1) * 0.5f);
            float posX = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords( new Vector2( normalizedCoordsSpriteX, 0.0f ), this.HUDScene.GetCameraControlProxy( 0 ) ).X;
            return posX;
        }

        float GetEscapesRemainingSpritesY()
        {
            // Offset from the border region's Y by half the largest icon height (height times
            // overgrowth), then converted from normalized HUD to absolute coordinates.
            float normalizedCoordsSpriteY = DeathmatchGameType.GetBorderRegion().Y + this.EscapesRemainingSpriteHeight * this.EscapesRemainingOvergrowth * 0.5f;
            float posY = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords( new Vector2( 0, normalizedCoordsSpriteY ), this.HUDScene.GetCameraControlProxy( 0 ) ).Y;
            return posY;
        }

        void AddEscapeRemainingSprite()
        {
			PreventEscapeFinishedCondition condition = this.Rules.FindCondition<PreventEscapeFinishedCondition>();
			// The material is chosen by the current sprite count. The new sprite starts at its
			// slot with DrawTime, DieTime and Velocity all zero.
			Material material = this.SpriteRemainingMaterials[this.EscapesRemainingSprites.Count];

            CameraControlProxy camera = this.HUDScene.GetCameraControlProxy( 0 );
            float aspectRatio = GraphicsHelpers.GetAspectRatio(camera);
            Vector2 spriteSize = new Vector2( this.EscapesRemainingSpriteHeight * aspectRatio, this.EscapesRemainingSpriteHeight );
            Vector2 location = new Vector2( this.GetEscapesRemainingSpriteX( this.EscapesRemainingSprites.Count, spriteSize ), this.GetEscapesRemainingSpritesY() );
            EscapeRemainingSprite newSprite = new EscapeRemainingSprite();
            newSprite.Sprite = this.HUDScene.SpawnAnimatingSprite(
                location, new Vector2(),new Vector2( 1.0f, 0.0f ),
                RenderCamera.ERenderPass.Regular, 16, 
                material, "FX/DefaultDeathIcon", new Color( 255, 255, 255, 200 ), 0.0f, true, 1, 1 );
            this.EscapesRemainingSprites.Add( newSprite );

        }

		/// <summary>
		/// DrawTime drives the appear animation and the easing of velocity; a DieTime above 0 marks
		/// the icon as dying.
		/// </summary>
		private struct EscapeRemainingSprite
        {
            public Sprite2DAnimating Sprite;
            public float DrawTime;
            public float DieTime;
            public Vector2 Velocity;
        }

        private DynamicArray<EscapeRemainingSprite> EscapesRemainingSprites;


		private int DesiredActiveExitPointCount;
		private bool bCloseUsedExitPoints;
		/// <summary>
		/// CurrentTime of the latest closure, or of the latest frame with no open points;
		/// UpdateEscapePoints measures ExitPointDuration from it.
		/// </summary>
		private double LastExitPointClosureTime;
		/// <summary>
		/// Avoided on the first pass of FindEscaperExitPoint, as is LastClosedExitPoint.
		/// </summary>
		private ExitPoint LastOpenedExitPoint;
		private ExitPoint LastClosedExitPoint;
        private float EscapeRemainingIconAppearInterval = 0.4f;
        /// <summary>
        /// Time after the last closure before an open point is forced closed; re-rolled on each
        /// opening.
        /// </summary>
        private float ExitPointDuration;
		private float ExitPointMinDuration;
		private float ExitPointMaxDuration;
        private float EscapesRemainingSpriteHeight = 0.1f;
        private float EscapesRemainingOvergrowth = 1.4f; //faded sizes larger than HUDBarHeight should look okay
        private DynamicArray<Material> SpriteRemainingMaterials;


		/// <summary>
		/// Rebuilt by CacheEscaperSpawnPoints at each round start.
		/// </summary>
		private DynamicArray<SpawnPoint> EscaperSpawnPoints_Group0 = new DynamicArray<SpawnPoint>( 16 );

		private DynamicArray<Material> EscaperScorePortraitMaterials = new DynamicArray<Material>( 16 ); // Length should be the same as HordeMembers.

		private ScreenTextControlProxy RoundEndEscapedText;
		/// <summary>
		/// Highest portrait count revealed so far in this summary; growth triggers the progress
		/// sound.
		/// </summary>
		private int NumEscapeesDrawnForRoundEnd;
		/// <summary>
		/// Zero means centering has not started; set positive on a friendly win, then grows each
		/// frame past 1 so portraits can fade out.
		/// </summary>
		private float MovingWinnersToCenterTime;
	}
}
