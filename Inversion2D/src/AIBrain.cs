/*
 * Runs one AI-controlled fighter: each Update samples the world into a ring of snapshots, turns
 * changes between snapshots into events, and reacts to those events only after a memory delay plus
 * a focused or unfocused reaction time. Goals come in three tiers (high-level, short-term,
 * sub-goal) that are mostly re-chosen lazily. Other code sets the bChoose flags, and Update
 * resolves them top-down in one pass, each tier queuing the one below. The sub-goal drives
 * navigation, which picks edges of the current running surface's collision mesh, sometimes via
 * visible arena nav points. Attacks, jumps and inversions go through a timed action queue that
 * sends named actions to the FighterController. Kills and deaths against human enemies slide the
 * reaction and looseness values between the bounds set by SetDifficulty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using Inversion2D.Physics;

namespace Inversion2D {
	public class AIBrain {
		#region Init
		/// <summary>
		/// Order matters: the difficulty values must be in place before anything reads them, and
		/// Memory must exist before the first Update, because its Count is the ring-buffer modulus.
		/// Goal fields keep their defaults until BeginRound calls ClearState.
		/// </summary>
		public AIBrain( AICharacter aiChar, FighterController controller, EBotDifficulty difficulty ) {
			Controller	= controller;
			Character	= aiChar;

			SetDifficulty( difficulty );
			InitMemory();
			Enable();
		}

		/// <summary>
		/// Preallocates every snapshot with its own arrays, so later updates refill them by
		/// resetting Count instead of allocating. The 30 slots stay fixed for the brain's lifetime
		/// and set the wrap-around of MemoryWriteIndex and MemoryReadIndex.
		/// </summary>
		void InitMemory() {
			const int StackFrameCount	= 30;
			Memory						= new DynamicArray< WorldKnowledge >( StackFrameCount );

			for ( int i = 0; i < StackFrameCount; i++ ) {
				WorldKnowledge wk	= new WorldKnowledge();
				wk.Init();
				Memory.Add( wk );
			}
		}
		#endregion


		#region API
		public void SetCustomGoalChooser( IGoalChooser chooser ) {
			CustomGoalChooser	= chooser;
		}

		/// <summary>
		/// Each case sets a min, max and starting current value for the focused and unfocused
		/// reaction times, the timing looseness and the aiming looseness, with each current value
		/// between its min and max. Tighten/Relax and the DefendExitPoint override later move the
		/// current values within those bounds. Easy leaves bAutoAimAllowed untouched, so it keeps
		/// whatever value it already had. Any other enum value throws.
		/// </summary>
		public void SetDifficulty( EBotDifficulty difficulty ) {
			switch ( difficulty ) {
				case EBotDifficulty.Easy: {
					MinUnfocusedReactionTime		= 0.4f;
					MaxUnfocusedReactionTime		= 1.2f;
					CurrentUnfocusedReactionTime	= 0.90000004f;
					MinFocusedReactionTime			= 0.3f;
					MaxFocusedReactionTime			= 0.70000005f;
					CurrentFocusedReactionTime		= 0.35f;
					MaxTimingLooseness				= 0.4f;
					MinTimingLooseness				= 0.15f;
					CurrentTimingLooseness			= 0.25f;
					MaxAimingLooseness				= 40.0f;
					MinAimingLooseness				= 15.0f;
					CurrentAimingLooseness			= 30.0f;
				} break;

				case EBotDifficulty.Normal: {
					MinUnfocusedReactionTime		= 0.3f;
					MaxUnfocusedReactionTime		= 1.1f;
					CurrentUnfocusedReactionTime	= 0.85f;
					MinFocusedReactionTime			= 0.15f;
					MaxFocusedReactionTime			= 0.6f;
					CurrentFocusedReactionTime		= 0.25f;
					MaxTimingLooseness				= 0.3f;
					MinTimingLooseness				= 0.05f;
					CurrentTimingLooseness			= 0.1f;
					MaxAimingLooseness				= 25.0f;
					MinAimingLooseness				= 10.0f;
					CurrentAimingLooseness			= 15.0f;
					bAutoAimAllowed					= true;
				} break;

				case EBotDifficulty.Hard: {
					MinUnfocusedReactionTime		= 0.25f;
					MaxUnfocusedReactionTime		= 0.6f;
					CurrentUnfocusedReactionTime	= 0.45f;
					MinFocusedReactionTime			= 0.15f;
					MaxFocusedReactionTime			= 0.45f;
					CurrentFocusedReactionTime		= 0.25f;
					MaxTimingLooseness				= 0.2f;
					MinTimingLooseness				= 0.05f;
					CurrentTimingLooseness			= 0.1f;
					MaxAimingLooseness				= 20.0f;
					MinAimingLooseness				= 5.0f;
					CurrentAimingLooseness			= 10.0f;
					bAutoAimAllowed					= true;
				} break;

				case EBotDifficulty.Master: {
					MinUnfocusedReactionTime		= 0.25f;
					MaxUnfocusedReactionTime		= 0.4f;
					CurrentUnfocusedReactionTime	= 0.35f;
					MinFocusedReactionTime			= 0.15f;
					MaxFocusedReactionTime			= 0.2f;
					CurrentFocusedReactionTime		= 0.2f;
					MaxTimingLooseness				= 0.15f;
					MinTimingLooseness				= 0.05f;
					CurrentTimingLooseness			= 0.05f;
					MaxAimingLooseness				= 5.0f;
					MinAimingLooseness				= 1.0f;
					CurrentAimingLooseness			= 5.0f;
					bAutoAimAllowed					= true;
				} break;

				default: {
					throw new Exception( "Unhandled difficulty: " + difficulty );
				}
			}
		}

		public bool IsEnabled() {
			return bEnabled;
		}

		/// <summary>
		/// Zeroing the lateral-direction cooldown lets the next navigation pass pick a direction at
		/// once instead of waiting out a cooldown left over from before.
		/// </summary>
		public void Enable() {
			bEnabled				= true;
			NextAllowableLateralDirChangeTime	= 0;
		}

		public void Disable() {
			bEnabled				= false;
		}

		/// <summary>
		/// Clearing both event queues drops perceptions from the previous round, so the first
		/// reactions of the new round come only from fresh snapshots.
		/// </summary>
		public void BeginRound( GameWorld world ) {
			ClearState();

			FocusedEventQueue.Clear();
			UnfocusedEventQueue.Clear();
		}
		#endregion


		#region State
		/// <summary>
		/// Full reset for a new round. Goals are emptied and a high-level choice is queued, so the
		/// first active Update picks a goal before anything else. Weapon preferences stay off until
		/// OnSpawned rolls them again.
		/// </summary>
		private void ClearState() {
			ClearMemory();

			HighLevelGoal		= new HighLevelGoalData();
			ShortTermGoal		= new ShortTermGoalData();
			SubGoal				= new ShortTermGoalData();

			QueueHighLevelGoalChoice();
			bChooseShortTermGoal	= false;
			bChooseSubGoal			= false;
			bUseScissors		= false;
			bUseInk				= false;

			LastKiller			= null;
			LastDeathTime		= 0;
			LastKillTime		= 0;

			ClearNonPersistentState();
		}

		/// <summary>
		/// Resets the timers and cooldowns that only matter during one life. OnSpawned calls it on
		/// every respawn, while ClearState also calls it at round start.
		/// </summary>
		private void ClearNonPersistentState() {
			WaypointHistoryCount				= 0;
			ReversalEndTime						= 0;
			LastReactionTighteningTime			= 0;
			LastAttackTime						= 0;
			HoldJumpTimeRemaining				= 0;
			NextAllowableMeleeTime				= 0;
			NextAllowableProjectileTime			= 0;
			LastInversionTime					= 0;
			NextAllowableAirActionTime			= 0;
			NextAllowableLateralDirChangeTime	= 0;
			bDisallowInversionUntilLanded		= false;

			// Resizes NavPointVisible to the arena's nav point count (0 when the arena has none).
			// TryUsingNavPoint ignores nav points unless this count matches. The World check
			// covers a fighter that is not yet in a world.
			if ( null != NavPointVisible && null != ThisFighter.World ) {
				NavPointVisible.Count			= 0;
				DynamicArray<NavPoint> navPoints	= ThisFighter.World.TheArena.NavPoints;
				NavPointVisible.Count		= ( null != navPoints ) ? navPoints.Count : 0;
			}
		}

		/// <summary>
		/// With write equal to read and the time at 0, the next Update takes a snapshot at once but
		/// generates no events. The first write after a clear has no previous snapshot to compare
		/// against, so the diff is skipped.
		/// </summary>
		private void ClearMemory() {
			LastMemoryUpdateTime	= 0;
			MemoryWriteIndex		= 0;
			MemoryReadIndex			= 0;
		}

		/// <summary>
		/// Also re-rolls which projectile weapons this life will prefer.
		/// </summary>
		public void OnSpawned() {
			ClearNonPersistentState();
			ReevaluateWeaponUsage();
		}

		/// <summary>
		/// Each flag is set when a roll comes in below the character's favoritism value, so with
		/// favoritism 0.3 a roll of 0.2 enables the weapon and 0.4 does not. The weapon events in
		/// ProcessEventQueue call this again, so preferences also change during a life.
		/// </summary>
		void ReevaluateWeaponUsage() {
			bUseScissors	= MiscMath.DeterministicRandDouble() < Character.ScissorsFavoritism;
			bUseInk			= MiscMath.DeterministicRandDouble() < Character.InkFavoritism;
		}


		/// <summary>
		/// True only for enemies whose controller is not an AI. Adaptive difficulty reacts only to
		/// kills and deaths involving such fighters.
		/// </summary>
		public bool IsEnemyHuman( Fighter fighter ) {
			if ( !ThisFighter.Controller.IsEnemy( fighter ) ) {
				return false;
			}
			if ( fighter.Controller.IsAI() ) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// The killer can be a fighter directly or a projectile, whose owner is credited. Death by
		/// a human enemy makes the brain sharper. Memory is cleared so the first snapshot after
		/// respawn is not diffed against stale pre-death data.
		/// </summary>
		public void OnDie( GameWorld world, ScriptableObject killer ) {
			Fighter killerFighter	= killer as Fighter;
			if ( null == killerFighter ) {
				Projectile killerProj	= killer as Projectile;
				if ( null != killerProj ) {
					killerFighter	= killerProj.Owner;
				}
			}
			if ( null != killerFighter ) {
				// A self-kill does not overwrite the remembered killer, so revenge and evade goals
				// keep pointing at the last other fighter.
				if ( killerFighter != ThisFighter ) {
					LastKiller		= killerFighter;
				}

				if ( IsEnemyHuman( killerFighter ) ) {
					TightenEffectiveness( world );
				}
			}
			LastDeathTime	= world.CurrentTime;

			ClearMemory();
		}

		/// <summary>
		/// Killing a human enemy loosens this brain's reactions and aim, the opposite of dying to
		/// one.
		/// </summary>
		public void OnKill( GameWorld world, Fighter victim ) {
			if ( IsEnemyHuman( victim ) ) {
				RelaxEffectiveness( world );
			}
			LastKillTime	= world.CurrentTime;
		}

		/// <summary>
		/// Moves each current value 20% of the way toward its hardest bound. For example, Normal's
		/// focused 0.25 becomes 0.25 + (0.15 - 0.25) * 0.2 = 0.23, and unfocused 0.85 becomes 0.74.
		/// The timestamp paces the automatic tightening in EnqueueAttacks.
		/// </summary>
		void TightenEffectiveness( GameWorld world ) {
			const float	Alpha					= 0.2f;
			CurrentFocusedReactionTime			= MiscMath.Lerp( CurrentFocusedReactionTime, MinFocusedReactionTime, Alpha );
			CurrentUnfocusedReactionTime		= MiscMath.Lerp( CurrentUnfocusedReactionTime, MinUnfocusedReactionTime, Alpha );

			// Keeps the focused reaction no slower than the unfocused one after both have moved.
			CurrentFocusedReactionTime			= Math.Min( CurrentUnfocusedReactionTime, CurrentFocusedReactionTime );

			CurrentTimingLooseness				= MiscMath.Lerp( CurrentTimingLooseness, MinTimingLooseness, Alpha );

			CurrentAimingLooseness				= MiscMath.Lerp( CurrentAimingLooseness, MinAimingLooseness, Alpha );

			LastReactionTighteningTime			= world.CurrentTime;
		}

		/// <summary>
		/// Moves each current value 20% of the way toward its easiest bound. For example, Normal's
		/// focused 0.25 becomes 0.25 + (0.6 - 0.25) * 0.2 = 0.32. Unlike tightening, this does not
		/// stamp LastReactionTighteningTime.
		/// </summary>
		void RelaxEffectiveness( GameWorld world ) {
			const float	Alpha					= 0.2f;
			CurrentFocusedReactionTime			= MiscMath.Lerp( CurrentFocusedReactionTime, MaxFocusedReactionTime, Alpha );
			CurrentUnfocusedReactionTime		= MiscMath.Lerp( CurrentUnfocusedReactionTime, MaxUnfocusedReactionTime, Alpha );

			// Keeps unfocused no faster than focused, mirroring the clamp in TightenEffectiveness.
			CurrentUnfocusedReactionTime		= Math.Max( CurrentUnfocusedReactionTime, CurrentFocusedReactionTime );

			CurrentTimingLooseness				= MiscMath.Lerp( CurrentTimingLooseness, MaxTimingLooseness, Alpha );

			CurrentAimingLooseness				= MiscMath.Lerp( CurrentAimingLooseness, MaxAimingLooseness, Alpha );
		}

		/// <summary>
		/// The three goal tiers. Only SubGoal is executed directly by navigation and
		/// PerformSubGoal. The fields are public so teammates' brains and an IGoalChooser can read
		/// or set them.
		/// </summary>
		public HighLevelGoalData HighLevelGoal;
		public ShortTermGoalData ShortTermGoal;
		public ShortTermGoalData SubGoal;
		#endregion


		#region Update
		/// <summary>
		/// The per-frame order is fixed: perceive, react, correct goals, choose goals, act,
		/// navigate. During an inactive round or replay playback, the queues are flushed and
		/// nothing else runs. A dead fighter returns before perception, so queued events wait until
		/// it is alive again.
		/// </summary>
		public void Update( GameWorld world, float deltaTime ) {
			if ( !world.TheGameType.IsRoundActive() || world.TheReplaySystem.IsPlayingBack() ) {
				// flush the event queues so that the AIs have a blissfully ignorant start when they're next activated
				FocusedEventQueue.Clear();
				UnfocusedEventQueue.Clear();
				return;
			}

			if ( !ThisFighter.IsAlive() ) {
				return;
			}

			// Snapshots are taken at most once per MemoryUpdatePeriod, not every frame. At 0.05 s
			// that is about 20 per second, regardless of frame rate.
			if ( world.CurrentTime - LastMemoryUpdateTime > MemoryUpdatePeriod ) {
				UpdateMemoryAndGenerateEvents( world );
			}

			ProcessEvents( world );

			CorrectGoalsForGametype( world );

			if ( null != CustomGoalChooser ) {
				CustomGoalChooser.ChooseGoals( world, this, deltaTime );
			}

			// Resolved top-down in the same frame: a high-level choice queues a short-term choice,
			// which queues a sub-goal choice. One flag raised earlier in Update can therefore
			// rebuild all three tiers before PerformSubGoal runs.
			if ( bChooseHighLevelGoal ) {
				ChooseHighLevelGoal( world );
			}

			if ( bChooseShortTermGoal ) {
				ChooseShortTermGoal( world );
			}

			if ( bChooseSubGoal ) {
				ChooseSubGoal( world );
			}

			// While defending an exit point, the brain runs at its fastest reaction and tightest
			// timing every frame, with both projectile weapons enabled. This overrides any
			// relaxation from earlier kills.
			if ( HighLevelGoal.Goal == EHighLevelGoal.DefendExitPoint ) {
				CurrentFocusedReactionTime	= MinFocusedReactionTime;
				CurrentUnfocusedReactionTime= MinUnfocusedReactionTime;
				CurrentTimingLooseness		= MinTimingLooseness;
				bUseScissors				= bUseInk	= true;
			}

			PerformSubGoal( world );

			EnqueueAttacks( world );

			PerformActions( world, deltaTime );

			UpdateNavigation( world );

			if ( Controller.IsInputDisabled() ) {
				// Input-disabled frames stop lateral movement but set only a 0.001 s cooldown, so
				// navigation can choose a direction again as soon as input returns.
				SetLateralDir( world, 0, 0.001f );
			}
		}

		/// <summary>
		/// Checks every frame whether the current goals still match the game state. It mostly only
		/// queues re-choices, but it sometimes rewrites HighLevelGoal directly. The
		/// capture-the-flag flag checks can return early, which skips the checks after them.
		/// </summary>
		private void CorrectGoalsForGametype( GameWorld world ) {
			// A kill sub-goal whose object no longer resolves is re-chosen.
			if ( EShortTermGoal.KillTarget == SubGoal.Goal && null == SubGoal.Object.Object ) {
				QueueSubGoalChoice();
			}

			Fighter teammate	= FindTeammate( world );

			// The evade goals are dropped only when a teammate exists, is alive and
			// HasNotMoved(30) is true for it.
			bool bTeammateAlive	= null != teammate && teammate.IsAlive() && teammate.HasNotMoved( 30 );
			if ( bTeammateAlive ) {
				if ( EHighLevelGoal.EvadeEveryone == HighLevelGoal.Goal || EHighLevelGoal.EvadeIndividual == HighLevelGoal.Goal ) {
					QueueHighLevelGoalChoice();
				}
			}

			// The sub-goal's fighter takes precedence; otherwise the short-term goal's fighter is
			// used.
			Fighter subGoalTarget		= SubGoal.Object.Object as Fighter;
			if ( null == subGoalTarget) {
				subGoalTarget	= ShortTermGoal.Object.Object as Fighter;
			}
			if ( null != subGoalTarget ) {
				if ( !subGoalTarget.IsAlive() ) {
					QueueShortTermGoalChoice();
					if ( EHighLevelGoal.KillTarget == HighLevelGoal.Goal ) {
						QueueHighLevelGoalChoice();
					}
				} else if ( HighLevelGoal.Goal == EHighLevelGoal.EvadeEveryone || HighLevelGoal.Goal == EHighLevelGoal.EvadeIndividual ) {
					if ( subGoalTarget.Controller.IsAI() ) {
						FighterController controller	= subGoalTarget.Controller;
						if ( null != controller ) {
							if ( controller.Brain.HighLevelGoal.Goal == EHighLevelGoal.EvadeEveryone || controller.Brain.HighLevelGoal.Goal == EHighLevelGoal.EvadeIndividual ) {
								HighLevelGoal.Goal	= EHighLevelGoal.KillAnyone;
								HighLevelGoal.Object	= null;
								QueueShortTermGoalChoice();
							}
						}
					}
				}
			}

			ExitPortalCondition	exitPortal	= world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
			if ( null != exitPortal ) {
				// Only while defending against a fighter target that is not a plain GoToPoint. A
				// target that can no longer use the exit triggers a new high-level goal. A
				// forgotten target, or a far one with aggressiveness below 0.8, triggers a new
				// short-term goal. Far means beyond 10 heights plus 5 heights of padding, so a
				// fighter 2 tall gives up past 30 units.
				if ( EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal && ( null != subGoalTarget ) && EShortTermGoal.GoToPoint != ShortTermGoal.Goal ) {
					KnowledgeOfFighter	knowledge	= GetKnowledge( subGoalTarget, MemoryReadIndex );
					if ( !exitPortal.CanUseExitPoint( exitPortal.GetExitPoint(), subGoalTarget ) ) {
						// target is no longer a threat
						QueueHighLevelGoalChoice();
					} else if ( !knowledge.IsValid() || ( Character.Aggressiveness < AlwaysChaseAggressivenessThreshold && !IsSmallerThanChaseRange( knowledge.Center - ThisFighter.GetCenter(), ThisFighter.PhysicalSize.Y * ChaseRangeLaxity ) ) ) {
						QueueShortTermGoalChoice();
					}
				}

				// Keeps the goal in line with this fighter's own access to the exit: escape when
				// it may use the exit point, defend it otherwise.
				ExitPoint exitPoint	= exitPortal.GetExitPoint();
				if ( null != exitPoint ) {
					if ( exitPortal.CanUseExitPoint( exitPortal.GetExitPoint(), ThisFighter ) ) {
						if ( HighLevelGoal.Goal != EHighLevelGoal.EscapeArena ) {
							QueueHighLevelGoalChoice();
						}
					} else {
						if ( HighLevelGoal.Goal != EHighLevelGoal.DefendExitPoint ) {
							QueueHighLevelGoalChoice();
						}
					}
				}
			}

			// An exit point that has stopped functioning is no longer a valid high-level target.
			ExitPoint	exitPointGoal	= HighLevelGoal.Object.Object as ExitPoint;
			if ( null != exitPointGoal ) {
				if ( !exitPointGoal.IsFunctionalityEnabled() ) {
					QueueHighLevelGoalChoice();
				}
			}

			LifeCountCondition	lifeCount	= world.TheGameType.Rules.FindCondition<LifeCountCondition>();
			if ( null != lifeCount ) {
				if ( EHighLevelGoal.EvadeEveryone == HighLevelGoal.Goal || EHighLevelGoal.EvadeIndividual == HighLevelGoal.Goal ) {
					// Under a life-count rule, evasion lasts at most 15 seconds after the last
					// death before the brain turns to KillAnyone.
					if ( world.CurrentTime - LastDeathTime > 15 ) {
						HighLevelGoal.Goal	= EHighLevelGoal.KillAnyone;
						HighLevelGoal.Object	= null;
						QueueShortTermGoalChoice();
					}
				}
			}

			CaptureTheFlagGameType	ctfGame	= world.TheGameType as CaptureTheFlagGameType;
			if ( null != ctfGame ) {
				CapturableFlag	myFlag		= ctfGame.GetFlag( ThisFighter.GetTeam() );
				CapturableFlag	enemyFlag	= ctfGame.GetFlag( GetEnemyTeam() );

				CapturableFlag	attachedFlag	= ThisFighter.GetAttachedObject<CapturableFlag>();

				// A defender drops its target when the target is remembered as dead. It also drops
				// one that is far, not carrying a flag and not a GoToPoint goal, unless
				// aggressiveness is at least 0.8. The padding here uses the target's height rather
				// than this fighter's.
				if ( EHighLevelGoal.DefendFlag == HighLevelGoal.Goal && ( null != subGoalTarget ) ) {
					KnowledgeOfFighter	knowledge	= GetKnowledge( subGoalTarget, MemoryReadIndex );
					if ( !knowledge.bAlive ) {
						QueueShortTermGoalChoice();
					}
					if ( !IsSmallerThanChaseRange( knowledge.Center - ThisFighter.GetCenter(), subGoalTarget.PhysicalSize.Y * ChaseRangeLaxity ) &&
						 ( null == subGoalTarget.GetAttachedObject<CapturableFlag>() ) &&
						 Character.Aggressiveness < AlwaysChaseAggressivenessThreshold &&
						 ShortTermGoal.Goal != EShortTermGoal.GoToPoint ) {
						QueueShortTermGoalChoice();
					}
				}

				// Carrying a flag forces the CaptureFlag goal, unless the goal is already
				// CaptureFlag or ReturnFlag, and the short-term goal becomes going to this team's
				// own flag. That destination is re-set whenever the short-term goal points
				// anywhere else.
				if ( null != attachedFlag ) {
					Logger.Assert( attachedFlag != myFlag, "Fighter is carrying his own flag", false );

					if ( EHighLevelGoal.CaptureFlag != HighLevelGoal.Goal && EHighLevelGoal.ReturnFlag != HighLevelGoal.Goal ) {
						HighLevelGoal.Goal	= EHighLevelGoal.CaptureFlag;
						HighLevelGoal.Object	= null;
						QueueShortTermGoalChoice();
					}

					if ( EShortTermGoal.GoToPoint != ShortTermGoal.Goal || ShortTermGoal.Object.Object != myFlag ) {
						SetNavGoalToObject( world, myFlag, false );
						QueueSubGoalChoice();
					}
				}

				// The own flag counts as missing only while it is active and away from home. A
				// capturer not carrying the enemy flag keeps capturing. Everyone else switches to
				// ReturnFlag and returns at once, so the checks below wait a frame.
				bool	bFlagMissing	= myFlag.IsActive() && !myFlag.bHome;
				if ( bFlagMissing ) {
					if ( EHighLevelGoal.CaptureFlag == HighLevelGoal.Goal && ( null == attachedFlag ) ) {
						// ignore
					} else {
						if ( HighLevelGoal.Goal != EHighLevelGoal.ReturnFlag ) {
							HighLevelGoal.Goal	= EHighLevelGoal.ReturnFlag;
							HighLevelGoal.Object= null;
							QueueShortTermGoalChoice();
							return;
						} else {
							// Already returning but the short-term goal is not the flag: the goal
							// object is cleared and a short-term choice is queued to head for it.
							if ( ShortTermGoal.Object != myFlag ) {
								HighLevelGoal.Object= null;
								QueueShortTermGoalChoice();
								return;
							}
						}
					}
				}

				// Returning ends once the flag is home or inactive. Defending is abandoned when
				// the teammate is an enabled AI also defending, or a non-AI or disabled-AI
				// teammate for which HasNotMoved(30) holds, or when there is no teammate at all.
				if ( EHighLevelGoal.ReturnFlag == HighLevelGoal.Goal ) {
					if ( myFlag.bHome || !myFlag.IsActive() ) {
						QueueHighLevelGoalChoice();
						return;
					}
				} else if ( EHighLevelGoal.DefendFlag == HighLevelGoal.Goal ) {
					if ( null != teammate ) {
						AIBrain	teammateBrain	= GetBrain( teammate );
						if ( null != teammateBrain && teammateBrain.IsEnabled() ) {
							if ( EHighLevelGoal.DefendFlag == teammateBrain.HighLevelGoal.Goal ) {
								QueueHighLevelGoalChoice();
								return;
							}
						} else if ( teammate.HasNotMoved( 30 ) ) {
							QueueHighLevelGoalChoice();
							return;
						}
					} else {
						QueueHighLevelGoalChoice();
					}
				}
			}
		}
		#endregion


		#region High-level Navigation
		/// <summary>
		/// The navigation overrides are checked in priority order, and each one that fires returns
		/// before the general waypoint logic: falling toward damage, escape refresh, death-pit
		/// ledges, evading, holding at an exit point, holding at the flag. Visibility of one nav
		/// point is refreshed first, every frame.
		/// </summary>
		private void UpdateNavigation( GameWorld world ) {
			UpdateNavPointVisibility( world );

			Fighter	character	= ThisFighter;
			// The post-dodge inversion lock lifts once the fighter is on a surface and not at a
			// ledge.
			if ( bDisallowInversionUntilLanded && Fighter.EGroundInteractionState.Airbourne != character.GroundState && !IsAtLedge() ) {
				bDisallowInversionUntilLanded	= false;
			}

			// Only while falling (speed along gravity above 0.1) with no jump or inversion already
			// queued, and not while escaping.
			if ( EHighLevelGoal.EscapeArena != HighLevelGoal.Goal
					&& !bDisallowInversionUntilLanded
					&& HoldJumpTimeRemaining <= 0
					&& Fighter.EGroundInteractionState.Airbourne == character.GroundState
					&& Vector2.Dot( character.Velocity2D, character.GravityDirection ) > 0.1f
					&& !IsAirActionEnqueued() ) {
				Vector2	horzVelocity		= Vector2.Dot( character.Velocity2D, character.Right ) * character.Right;
				Vector2	downwardVelocity	= Vector2.Dot( character.Velocity2D, character.GravityDirection ) * character.GravityDirection;
				// The probe leads the fall: 20% of horizontal speed, 50% of downward speed, plus
				// 0.3 gravity scales along gravity. For example, 10 right and 20 down probe 2
				// right and 10 + 0.3 * GravityScale down from the center.
				Vector2	amplifiedVelocity	= horzVelocity * 0.2f + downwardVelocity * 0.5f + character.GravityDirection * character.GravityScale * 0.3f;
				// test very hard to avoid dangerous landing.
				CollisionResult	result			= TraceLine( world, character.GetCenter() + amplifiedVelocity );
				Arena.CollisionBlock	block	= result.ArenaResult.Block;
				if ( null != block && block.DoesDamage() ) {
					// Inverts after half the focused reaction time and locks further inversions
					// until landing, so the escape cannot be undone mid-air.
					EnqueueAction( world, world.CurrentTime + CurrentFocusedReactionTime * 0.5f, EAction.Invert, Vector2.Zero, null );
					QueueHighLevelGoalChoice();
					bDisallowInversionUntilLanded = true;
					return;
				}
			}

			// Within 6 heights of the exit point, the waypoint is refreshed every
			// CloseToExitingNavStateUpdatePeriod instead of every NavStateUpdatePeriod.
			if ( EHighLevelGoal.EscapeArena == HighLevelGoal.Goal ) {
				ScriptableObject	goalObj	= HighLevelGoal.Object.Object;
				if ( null != goalObj && world.CurrentTime - LastWaypointUpdateTime > CloseToExitingNavStateUpdatePeriod && IsNearGoal( HighLevelGoal.Object, 6 ) ) {
					UpdateWaypoint( world );
				}
			}

			// At a ledge in an arena with death pits, a roll above 70 picks Invert and anything
			// else picks Jump. The current direction is kept with a 1 s cooldown. This is skipped
			// when an exit point lies within 4 heights.
			if ( world.TheArena.Properties.HasDeathPits && !bDisallowInversionUntilLanded && ( 0 != NavState.LateralDir ) && IsAtLedge() ) {
				const float	DefaultLedgeThreshold		= 4;
				float		ledgeThreshold		= character.PhysicalSize.Y * DefaultLedgeThreshold;

				ExitPoint	exitPoint	= HighLevelGoal.Object.Object as ExitPoint;
				if ( null == exitPoint || ComputeDistanceSq( character, exitPoint ) > ledgeThreshold * ledgeThreshold ) {
					EAction	action	= MiscMath.DeterministicRand( 100 ) > 70 ? EAction.Invert : EAction.Jump;
					EnqueueAction( world, world.CurrentTime, action, Vector2.Zero, null );
					bDisallowInversionUntilLanded	= true;
					SetLateralDir( world, NavState.LateralDir, 1 );
					ClearWaypoint();	// there is no valid waypoint, the current lateral direction has already been computed to avoid a certain death fall
					return;
				}
			}

			// Evasion steers through PerformSubGoal rather than waypoints; only stuck detection
			// and hazard avoidance apply here.
			if ( EShortTermGoal.EvadeIndividual == SubGoal.Goal ) {
				if ( IsStuck( world ) ) {
					TryInvert( world, 0.05f );
					QueueHighLevelGoalChoice();
				}
				UpdateLateralMovement( world );
				return;
			}

			// Defending an exit point with a point sub-goal: within 4 heights of the exit and with
			// a clear line to it, the fighter stops and holds position.
			if ( EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal && EShortTermGoal.GoToPoint == SubGoal.Goal && !( SubGoal.Object.Object is Fighter ) ) {
				const float	DefenseLineOfSightRadiusFactor	= 4.0f;
				ExitPoint	exitPoint						= HighLevelGoal.Object.Object as ExitPoint;
				float		exitPointMaxDistance			= character.PhysicalSize.Y * DefenseLineOfSightRadiusFactor;
				if ( null != exitPoint && ComputeDistanceSq( character, exitPoint ) < exitPointMaxDistance * exitPointMaxDistance ) {
					if ( HasLineOfSight( world, exitPoint.GetTransform().Translation ) ) {
						SetLateralDir( world, 0, 1 );
						UpdateLateralMovement( world );
						return;
					}
				}
			}

			// Same hold behavior next to this team's flag while it is home, also within 4 heights.
			if ( EHighLevelGoal.DefendFlag == HighLevelGoal.Goal && !( SubGoal.Object.Object is Fighter ) ) {
				CaptureTheFlagGameType	ctfGame	= world.TheGameType as CaptureTheFlagGameType;
				CapturableFlag			myFlag	= ctfGame.GetFlag( character.GetTeam() );
				const float				DefenseLineOfSightRadiusFactor	= 4.0f;
				float					flagDefenseDistance				= character.PhysicalSize.Y * DefenseLineOfSightRadiusFactor;

				if ( myFlag.bHome && ComputeDistanceSq( character, myFlag ) < flagDefenseDistance * flagDefenseDistance ) {
					SetLateralDir( world, 0, 1 );
					UpdateLateralMovement( world );
					return;
				}
			}

			// Twice the bounding radius is how far the goal may drift before the navigation target
			// is refreshed. A radius of 1 gives 2 units, compared squared as 4.
			const float		StuckRadiusFactor	= 2.0f;
			float			fighterRadius		= character.CollisionMesh.WorldSpaceBoundingSphere.Radius;
			float			fighterStuckDist	= fighterRadius * StuckRadiusFactor;

			if ( Fighter.EGroundInteractionState.Running != character.GroundState ) {
				// because the arena collision may happen earlier than the scripted position of the character
				// we can have a valid navigation waypoint, but the character cannot actually use it at this time
				// so force him to re-set the navigation this frame
				NextAllowableLateralDirChangeTime	= Math.Min( NextAllowableLateralDirChangeTime, world.CurrentTime + 0.05f );
			}

			bool	bHasTarget			= false;
			Vector3	targetLocation;
			targetLocation				= new Vector3();

			// A point goal supplies the target, but an object on the sub-goal overrides it.
			// Fighters use the remembered center when known, otherwise the live one.
			if ( SubGoal.Goal == EShortTermGoal.GoToPoint ) {
				bHasTarget			= true;
				targetLocation	= SubGoal.Point;
			}

			ScriptableObject		subGoalTarget	= SubGoal.Object.Object;
			Fighter					targetFighter	= null;
			if ( null != subGoalTarget ) {
				Logger.Assert( subGoalTarget != character, "AI character is trying to navigate to itself", false );
				bHasTarget		= true;
				targetFighter	= subGoalTarget as Fighter;
				if ( null != targetFighter ) {
					KnowledgeOfFighter	knowledge	= GetKnowledge( targetFighter, MemoryReadIndex );
					if ( knowledge.IsValid() ) {
						targetLocation	= new Vector3( knowledge.Center, 0 );
					} else {
						targetLocation	= new Vector3( targetFighter.GetCenter(), 0 );
					}
				} else {
					Matrix transform	= subGoalTarget.GetTransform();
					targetLocation 		= transform.Translation + transform.Up * 0.5f;	// small offset along up to ensure valid goal point selection
				}
			}
			// A kill goal whose target has vanished skips Navigate for this frame; the goal
			// corrections re-choose it.
			if ( EShortTermGoal.KillTarget == ShortTermGoal.Goal && null == ShortTermGoal.Object.Object ) {
				return;
			}

			// The nav target is refreshed when the goal has moved beyond the stuck distance, or
			// when the stored state is older than NavStateUpdatePeriod (halved for exit points, so
			// 2 s becomes 1 s).
			if ( bHasTarget ) {
				float					goalDistanceSquared			= ( new Vector2( targetLocation.X, targetLocation.Y ) - NavState.TargetLocation ).LengthSquared();
				bool					bFarFromNavState			= goalDistanceSquared > fighterStuckDist * fighterStuckDist;
				double					accountForAccelerationFactor= NavStateUpdatePeriod;
				if ( subGoalTarget is ExitPoint ) {
					accountForAccelerationFactor		*= 0.5f;
				}
				bool					bNavStateTooOld				= world.CurrentTime - LastWaypointUpdateTime > accountForAccelerationFactor;
				if ( bFarFromNavState || bNavStateTooOld ) {
					NavState.TargetLocation		= new Vector2( targetLocation.X, targetLocation.Y );
					NavState.NavPoint			= NavState.TargetLocation;

					// A directly visible fighter target sets the next allowed direction change to
					// 0.05 s from now, replacing any earlier or later value. The stale-state case
					// below can only shorten the wait.
					if ( null != targetFighter && HasLineOfSight( world, new Vector2( targetLocation.X, targetLocation.Y ) ) ) {
						NextAllowableLateralDirChangeTime	= world.CurrentTime + 0.05;
					}

					if ( bNavStateTooOld ) {
						NextAllowableLateralDirChangeTime	= Math.Min( NextAllowableLateralDirChangeTime, world.CurrentTime + 0.05 );
					}

					UpdateWaypoint( world );
				}
			}

			Navigate( world );
		}

		/// <summary>
		/// Measures from the goal's transform origin to this fighter's center against height times
		/// the factor. For example, factor 6 and height 2 give 12 units, compared squared as 144.
		/// </summary>
		private bool IsNearGoal( ObjectNetIDReference goalObj, float normalizedSearchDistance ) {
			if ( null != goalObj.Object ) {
				Vector3	goalLoc	= goalObj.Object.GetTransform().Translation;
				Vector3	thisLoc	= new Vector3( ThisFighter.GetCenter(), 0 );
				Vector3	goalVec	= goalLoc - thisLoc;
				float	goalDist	= goalVec.LengthSquared();
				float	maxDist		= ThisFighter.PhysicalSize.Y * normalizedSearchDistance;
				if ( goalDist < maxDist * maxDist ) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the raw target when nav points are absent or the visibility array is out of
		/// sync. Otherwise it picks at random among visible nav points that lie ahead along the
		/// line to the target. The pick is also stored in NavState.NavPoint.
		/// </summary>
		private Vector2 TryUsingNavPoint( GameWorld world, Vector3 navTargetPos ) {
			DynamicArray< NavPoint >	navPoints	= world.TheArena.NavPoints;
			if ( null == navPoints || 0 == navPoints.Count || NavPointVisible.Count != navPoints.Count ) {
				return new Vector2( navTargetPos.X, navTargetPos.Y );
			}

			// TempIntArray is reused scratch space; it holds indices into navPoints, not the
			// points themselves.
			TempIntArray.Count	= 0;
			for ( int i = 0; i < navPoints.Count; i++ ) {
				if ( NavPointVisible[i] ) {
					TempIntArray.Add( i );
				}
			}

			Vector3	newPos	= new Vector3( navTargetPos.X, navTargetPos.Y, 0 );
			if ( TempIntArray.Count > 0 ) {
				const float	NavPointMaxBehindMargin	= 1.0f;
				float		behindDist	= -ThisFighter.PhysicalSize.Y * NavPointMaxBehindMargin;	// disallow selecting points that are "behind" where the fighter is currently facing

				Vector3			thisPos					= new Vector3( ThisFighter.GetCenter(), 0 );
				Vector3			thisToNav				= navTargetPos - thisPos;
				Vector3			dir						= thisToNav.Length() > 0.001f ? thisToNav / thisToNav.Length() : Vector3.Zero;
				// farNavDist becomes the largest projection onto the target direction that stays
				// short of the target distance plus one height. If no point qualifies it stays at
				// MinValue, and the second filter then removes nothing.
				float			farNavDist				= float.MinValue;
				for ( int i = 0; i < TempIntArray.Count; i++ ) {
					NavPoint	navPt		= navPoints[TempIntArray[i]];
					Vector3		thisToPoint	= navPt.Transform.Translation - thisPos;
					float		proj		= Vector3.Dot( dir, thisToPoint );
					if ( proj < thisToNav.Length() + ThisFighter.PhysicalSize.Y ) {
						farNavDist	= Math.Max( farNavDist, proj );
					}
					// Removal re-examines index i, because RemoveNoOrder may move another element
					// into that slot.
					if ( proj < behindDist ) {
						TempIntArray.RemoveNoOrder( i );
						i--;
					}
				}

				const float	NavPointInFrontMargin	= 6.0f;
				float		inFrontMargin			= ThisFighter.PhysicalSize.Y * NavPointInFrontMargin;
				for ( int i = 0; i < TempIntArray.Count; i++ ) {
					NavPoint	navPt	= navPoints[TempIntArray[i]];
					Vector3		target	= navPt.Transform.Translation - thisPos;
					float		proj	= Vector3.Dot( dir, target );
					// Keeps only points within 6 heights short of the farthest usable projection.
					// With height 2 and farNavDist 30, anything projecting below 18 is dropped.
					if ( proj < farNavDist - inFrontMargin ) {
						TempIntArray.RemoveNoOrder( i );
						i--;
					}
				}

				if ( TempIntArray.Count > 0 ) {
					int index	= TempIntArray[MiscMath.DeterministicRand( TempIntArray.Count )];
					newPos		= navPoints[index].Transform.Translation;
					NavState.NavPoint	= new Vector2( newPos.X, newPos.Y );
				}
			}

			return new Vector2( newPos.X, newPos.Y );
		}

		/// <summary>
		/// Traces to one nav point per call in round-robin order, so with 8 points each one's
		/// visibility is at most 8 updates old. A point is visible when the trace hits no arena
		/// block.
		/// </summary>
		private void UpdateNavPointVisibility( GameWorld world ) {
			DynamicArray< NavPoint >	navPoints	= world.TheArena.NavPoints;
			if ( null == navPoints || 0 == navPoints.Count ) {
				return;
			}
			NavPointVisible.Count		= navPoints.Count;

			NavPoint	navPoint		= navPoints[NavPointVisibilityUpdateIndex % navPoints.Count];
			CollisionResult	result		= TraceLine( world, new Vector2( navPoint.Transform.Translation.X, navPoint.Transform.Translation.Y ) );
			NavPointVisible[NavPointVisibilityUpdateIndex % navPoints.Count]	= null == result.ArenaResult.Block;

			NavPointVisibilityUpdateIndex++;
			NavPointVisibilityUpdateIndex	%= navPoints.Count;
		}

		/// <summary>
		/// The waypoint is rebuilt when none is set (unless evading or airborne) or when it is
		/// older than NavStateUpdatePeriod. Otherwise arrival and stuck checks run. A surface
		/// mismatch then forces another rebuild in the same frame before the direction reaches the
		/// fighter.
		/// </summary>
		private void Navigate( GameWorld world ) {
			bool	bWaypointNotSet		= null == NavState.WaypointBlock && EShortTermGoal.EvadeIndividual != ShortTermGoal.Goal && Fighter.EGroundInteractionState.Airbourne != ThisFighter.GroundState;
			if ( bWaypointNotSet || world.CurrentTime - LastWaypointUpdateTime > NavStateUpdatePeriod ) {
				UpdateWaypoint( world );
			} else if ( IsWaypointReached() ) {
				OnWaypointReached( world );
			} else if ( IsStuck( world ) ) {
				TryInvert( world, 0.05f );
				QueueHighLevelGoalChoice();
			}

			if ( Fighter.EGroundInteractionState.Running == ThisFighter.GroundState ) {
				// Running on a different surface than the waypoint's makes the edge index
				// meaningless, so the waypoint is recomputed. While airborne, UpdateWaypoint
				// clears it.
				if ( null == NavState.WaypointBlock || NavState.WaypointBlock != ThisFighter.CurrentRunningSurface ) {
					UpdateWaypoint( world );
				}
			} else if ( null != NavState.WaypointBlock ) {
				UpdateWaypoint( world );
			}

			UpdateLateralMovement( world );
		}

		/// <summary>
		/// Hazard avoidance may flip the direction before it is copied to the fighter.
		/// ActiveFrameCount counts consecutive frames with a non-zero direction, which IsStuck
		/// needs.
		/// </summary>
		private void UpdateLateralMovement( GameWorld world ) {
			AvoidHazards( world );

			ThisFighter.DesiredLateralMovement	= NavState.LateralDir;
			if ( 0 != NavState.LateralDir ) {
				NavState.ActiveFrameCount++;
			} else {
				NavState.ActiveFrameCount	= 0;
			}
		}

		private bool IsStandingOnMovingPlatform() {
			Arena.CollisionBlock	surface		= ThisFighter.CurrentRunningSurface;
			if ( null != surface ) {
				return surface.bActiveMovement;
			}
			return false;
		}
		#endregion


		#region Goals
		/// <summary>
		/// The three Queue methods only raise a flag. The choice happens at the next choose step in
		/// Update, which is still this frame when raised before that step.
		/// </summary>
		public void QueueHighLevelGoalChoice() {
			bChooseHighLevelGoal		= true;
		}

		public void QueueShortTermGoalChoice() {
			bChooseShortTermGoal		= true;
		}

		public void QueueSubGoalChoice() {
			bChooseSubGoal		= true;
		}

		/// <summary>
		/// Clears all three tiers and queues a short-term choice. Any pending sub-goal choice is
		/// cancelled, because the short-term choice queues its own. Waypoint history and reversal
		/// are reset so loop detection starts fresh for the new goal.
		/// </summary>
		private void ChooseHighLevelGoal( GameWorld world ) {
			HighLevelGoal		= new HighLevelGoalData();
			ShortTermGoal		= new ShortTermGoalData();
			SubGoal				= new ShortTermGoalData();
			bChooseHighLevelGoal	= false;
			QueueShortTermGoalChoice();
			bChooseSubGoal			= false;

			AllowLateralDirectionChange();
			WaypointHistoryCount				= 0;
			ReversalEndTime						= 0;

			CaptureTheFlagGameType	ctfGame	= world.TheGameType as CaptureTheFlagGameType;
			if ( null != ctfGame ) {
				ChooseCaptureTheFlagHighLevelGoal( world, ctfGame );
				return;
			}

			// no special handling for soccer game types at this time

			ChooseDeathmatchHighLevelGoal( world );
		}

		private void AllowLateralDirectionChange() {
			NextAllowableLateralDirChangeTime	= 0;
		}

		/// <summary>
		/// Priority order: exit portal (escape if usable, otherwise defend), then revenge on an
		/// enemy killer when a roll falls below Vindictiveness, then king-of-hill targeting, then
		/// an aggressiveness roll between evading and KillAnyone.
		/// </summary>
		private void ChooseDeathmatchHighLevelGoal( GameWorld world ) {
			ExitPortalCondition	exitPortalGame	= world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
			if ( null != exitPortalGame ) {
				ExitPoint	exitPoint	= exitPortalGame.GetExitPoint();
				if ( null != exitPoint ) {
					if ( exitPortalGame.CanUseExitPoint( exitPortalGame.GetExitPoint(), ThisFighter ) ) {
						HighLevelGoal.Goal	= EHighLevelGoal.EscapeArena;
					} else {
						HighLevelGoal.Goal	= EHighLevelGoal.DefendExitPoint;
					}
					HighLevelGoal.Object	= exitPoint;
					return;
				}
			}

			Fighter	lastKiller	= LastKiller;
			if ( null != lastKiller ) {
				if ( ThisFighter.Controller.IsEnemy( lastKiller ) && MiscMath.DeterministicRandDouble() < Character.Vindictiveness ) {
					HighLevelGoal.Goal		= EHighLevelGoal.KillTarget;
					HighLevelGoal.Object	= lastKiller;
					return;
				}
			}

			float	effectiveAggressiveness	= Character.Aggressiveness;

			LifeCountCondition	lifeCount	= world.TheGameType.Rules.FindCondition<LifeCountCondition>();
			if ( null != lifeCount ) {
				// Squaring lowers aggressiveness under a life-count rule, so 0.6 becomes 0.36 and
				// evasion grows more likely.
				effectiveAggressiveness	*= effectiveAggressiveness;
			}
			KingTimeCondition	kingOfHill	= world.TheGameType.Rules.FindCondition<KingTimeCondition>();
			// The king squares its aggressiveness again. With no king, aggressiveness becomes 1,
			// which makes evading effectively impossible. An enemy-team king becomes the kill
			// target, while a same-team king falls through to the roll.
			if ( null != kingOfHill ) {
				Fighter	king	= kingOfHill.King;
				if ( ThisFighter == king ) {
					effectiveAggressiveness	*= effectiveAggressiveness;
				} else {
					if ( null == king ) {
						effectiveAggressiveness	= 1;
					} else {
						if ( ThisFighter.GetTeam() != kingOfHill.King.GetTeam() ) {
							HighLevelGoal.Goal		= EHighLevelGoal.KillTarget;
							HighLevelGoal.Object	= kingOfHill.King;
							return;
						}
					}
				}
			}

			// A roll above aggressiveness means evasion. Half of those evasions target the last
			// killer when there is one; the rest evade everyone.
			if ( effectiveAggressiveness < MiscMath.DeterministicRandDouble() ) {
				if ( null != lastKiller && MiscMath.DeterministicRandDouble() < 0.5 ) {
					HighLevelGoal.Goal		= EHighLevelGoal.EvadeIndividual;
					HighLevelGoal.Object	= lastKiller;
					return;
				} else {
					HighLevelGoal.Goal		= EHighLevelGoal.EvadeEveryone;
					return;
				}
			}

			HighLevelGoal.Goal	= EHighLevelGoal.KillAnyone;
		}

		/// <summary>
		/// A carrier with a teammate captures, except that when its own flag is missing it captures
		/// only on a coin flip and otherwise returns the flag. Non-carriers return a missing flag.
		/// Otherwise the brain takes the opposite role of an AI teammate, or captures when a non-AI
		/// or disabled-AI teammate has not moved, and falls back to a coin flip.
		/// </summary>
		private void ChooseCaptureTheFlagHighLevelGoal( GameWorld world, CaptureTheFlagGameType ctfGame ) {
			Fighter	teammate				= FindTeammate( world );
			int		myTeam					= ThisFighter.GetTeam();
			int		enemyTeam				= GetEnemyTeam();
			CapturableFlag	myFlag			= ctfGame.GetFlag( myTeam );
			CapturableFlag	enemyFlag		= ctfGame.GetFlag( enemyTeam );
			bool	bMyFlagIsMissing		= !myFlag.bHome && myFlag.IsFullyActive();
			// A carrier without a teammate does not get the forced CaptureFlag here and goes
			// through the remaining branches.
			bool	bOnlyCapturingPlayer	= null != ThisFighter.GetAttachedObject<CapturableFlag>() && ( null != teammate );

			if ( bOnlyCapturingPlayer && ( !bMyFlagIsMissing || MiscMath.DeterministicRandDouble() > 0.5 ) ) {
				HighLevelGoal.Goal	= EHighLevelGoal.CaptureFlag;
			} else if ( bMyFlagIsMissing ) {
				HighLevelGoal.Goal		= EHighLevelGoal.ReturnFlag;
				HighLevelGoal.Object	= null;
				QueueShortTermGoalChoice();
			} else {
				HighLevelGoal.Goal	= EHighLevelGoal.KillAnyone;

				if ( null != teammate ) {
					// choose to either flank the teammate or capture the flag in order to not clump together
					AIBrain	brain	= GetBrain( teammate );
					if ( null != brain && brain.IsEnabled() ) {
						if ( brain.HighLevelGoal.Goal == EHighLevelGoal.CaptureFlag ) {
							HighLevelGoal.Goal	= EHighLevelGoal.DefendFlag;
						} else if ( brain.HighLevelGoal.Goal == EHighLevelGoal.DefendFlag ) {
							HighLevelGoal.Goal	= EHighLevelGoal.CaptureFlag;
						}
					} else if ( teammate.HasNotMoved( 30 ) ) {
						HighLevelGoal.Goal	= EHighLevelGoal.CaptureFlag;
					}

					if ( EHighLevelGoal.KillAnyone == HighLevelGoal.Goal ) {
						if ( MiscMath.DeterministicRandDouble() > 0.5 ) {
							HighLevelGoal.Goal	= EHighLevelGoal.CaptureFlag;
						} else {
							HighLevelGoal.Goal	= EHighLevelGoal.DefendFlag;
						}
					}
				} else {
					HighLevelGoal.Goal	= EHighLevelGoal.CaptureFlag;
				}
			}

			// Every capture-the-flag branch is expected to replace the KillAnyone placeholder.
			Logger.Assert( EHighLevelGoal.KillAnyone != HighLevelGoal.Goal, "Failed to set a high-level goal for capture the quill", false );
		}

		/// <summary>
		/// Only the short-term tier is cleared; a sub-goal choice is queued to follow it.
		/// </summary>
		private void ChooseShortTermGoal( GameWorld world ) {
			ShortTermGoal		= new ShortTermGoalData();
			bChooseShortTermGoal	= false;
			QueueSubGoalChoice();

			AllowLateralDirectionChange();
			WaypointHistoryCount				= 0;
			ReversalEndTime						= 0;

			CaptureTheFlagGameType	ctfGame	= world.TheGameType as CaptureTheFlagGameType;
			if ( null != ctfGame ) {
				ChooseCaptureTheFlagShortTermGoal( world, ctfGame );
				return;
			}

			// not implemented for soccer
			Logger.Assert( !( world.TheGameType is SoccerGameType ), "AI not supported in soccer game type", false );

			ChooseDeathmatchShortTermGoal( world );
		}

		/// <summary>
		/// Maps the high-level goal onto a short-term one. When no enemy is found, or the kill
		/// target is gone, the short-term goal stays freshly constructed.
		/// </summary>
		private void ChooseDeathmatchShortTermGoal( GameWorld world ) {
			ExitPortalCondition	exitPortalGame	= world.TheGameType.Rules.FindCondition<ExitPortalCondition>();

			switch ( HighLevelGoal.Goal ) {
				case EHighLevelGoal.KillAnyone: {
					FindAndKillNearbyEnemy( world, float.MaxValue );
				} break;

				// With the target dead or gone, a high-level re-choice happens on only 1% of these
				// calls. Otherwise the empty short-term goal stands until some other correction
				// fires.
				case EHighLevelGoal.KillTarget: {
					Fighter	enemy	= HighLevelGoal.Object.Object as Fighter;
					if ( null != enemy && enemy.IsAlive() ) {
						ShortTermKillEnemy( world, HighLevelGoal.Object.Object as Fighter, false );
					} else {
						// because the target enemy can die while the distance-to-enemy event is processing, and then this flow could get to his piece of code
						// without the approriate notification of the death event to have switched the high level goal
						if ( MiscMath.DeterministicRandDouble() < 0.01 ) {
							QueueHighLevelGoalChoice();
						}
					}
				} break;

				case EHighLevelGoal.EvadeEveryone: {
					ShortTermGoal.Goal	= EShortTermGoal.EvadeIndividual;
					ShortTermGoal.Object	= FindNearbyEnemy( world, float.MaxValue );
				} break;

				case EHighLevelGoal.EvadeIndividual: {
					ShortTermGoal.Goal	= EShortTermGoal.EvadeIndividual;
					ShortTermGoal.Object	= HighLevelGoal.Object;
				} break;

				case EHighLevelGoal.EscapeArena: {
					ShortTermGoal.Goal		= EShortTermGoal.GoToPoint;
					Logger.Assert( HighLevelGoal.Object.Object is ExitPoint || null == HighLevelGoal.Object.Object, "EscapeArena high-level goal is not an exit point", false );
					ShortTermGoal.Object	= HighLevelGoal.Object;
				} break;

				// Assumes the exit portal rule exists whenever DefendExitPoint was chosen.
				case EHighLevelGoal.DefendExitPoint: {
					ShortTermGoal.Goal		= EShortTermGoal.GoToPoint;
					ShortTermGoal.Object	= exitPortalGame.GetExitPoint();
				} break;

				default: {
					Logger.LogFailure( "Unsupported High-level goal for deathmatch game type: " + HighLevelGoal.Goal, false );
				} break;
			}
		}

		/// <summary>
		/// Capturers go to the enemy flag, or to their own flag when carrying the enemy's.
		/// Non-capturers return an away flag, re-choose once a returned flag is home, defend a home
		/// flag, or fall back to GetFlag.
		/// </summary>
		private void ChooseCaptureTheFlagShortTermGoal( GameWorld world, CaptureTheFlagGameType ctfGame ) {
			int				enemyTeam	= GetEnemyTeam();
			CapturableFlag	enemyFlag	= ctfGame.GetFlag( enemyTeam );
			CapturableFlag	myFlag		= ctfGame.GetFlag( ThisFighter.GetTeam() );

			if ( EHighLevelGoal.CaptureFlag == HighLevelGoal.Goal ) {
				if ( enemyFlag.IsAttachedTo( ThisFighter, false ) ) {
					SetNavGoalToObject( world, myFlag, false );
				} else {
					SetNavGoalToObject( world, enemyFlag, false );
				}
			} else {
				if ( myFlag.bHome ) {
					if ( EHighLevelGoal.ReturnFlag == HighLevelGoal.Goal ) {
						QueueHighLevelGoalChoice();
					} else {
						// the 'flag' is back home, so there's not much to do but defend it.  two-fold strategy:  clear out the competition with any nearby enemies, then just hang out and wait.
						Fighter	nearbyEnemy	= FindNearbyEnemy( world, ThisFighter.PhysicalSize.Y * DefenseChaseRadiusFactor );
						if ( null != nearbyEnemy ) {
							if ( GetKnowledge( nearbyEnemy, MemoryReadIndex ).bLineOfSight || null != nearbyEnemy.GetAttachedObject<CapturableFlag>() || Character.Aggressiveness >= AlwaysChaseAggressivenessThreshold ) {
								ShortTermGoal.Goal	= EShortTermGoal.KillTarget;
								ShortTermGoal.Object	= nearbyEnemy;
								return;
							}
						}

						ShortTermGoal.Goal	= EShortTermGoal.GoToPoint;
						ShortTermGoal.Point	= myFlag.GetTransform().Translation + myFlag.GetTransform().Up;
					}
				} else if ( EHighLevelGoal.ReturnFlag == HighLevelGoal.Goal ) {
					SetNavGoalToObject( world, myFlag, false );
				} else {
					ShortTermGoal.Goal		= EShortTermGoal.GetFlag;
				}
			}
		}

		private void FindAndKillNearbyEnemy( GameWorld world, float maxDist ) {
			Fighter	target	= FindNearbyEnemy( world, maxDist );
			if ( null != target ) {
				ShortTermKillEnemy( world, target, false );
			}
		}

		/// <summary>
		/// The sub-goal path exists but is asserted against; kill goals live on the short-term tier
		/// and become GoToPoint sub-goals in ChooseSubGoal.
		/// </summary>
		private void ShortTermKillEnemy( GameWorld world, Fighter target, bool bSubGoal ) {
			ShortTermGoalData	goal	= new ShortTermGoalData();
			goal.Goal			= EShortTermGoal.KillTarget;
			goal.Object			= target;

			Logger.Assert( !bSubGoal, "KillTarget is not a valid SubGoal", false );
			if ( bSubGoal ) {
				SubGoal				= goal;
			} else {
				ShortTermGoal		= goal;
				QueueSubGoalChoice();
			}
		}

		/// <summary>
		/// Derives the executable sub-goal from the short-term goal. A kill goal never becomes a
		/// sub-goal, which the final assert checks unless a short-term re-choice is pending.
		/// </summary>
		private void ChooseSubGoal( GameWorld world ) {
			SubGoal				= new ShortTermGoalData();
			bChooseSubGoal		= false;
			WaypointHistoryCount				= 0;
			ReversalEndTime						= 0;

			CaptureTheFlagGameType	ctfGame	= world.TheGameType as CaptureTheFlagGameType;
			Fighter					shortTermTarget		= ShortTermGoal.Object.Object as Fighter;
			ScriptableObject		scriptTarget		= ShortTermGoal.Object.Object;
			switch ( ShortTermGoal.Goal ) {
				case EShortTermGoal.KillTarget: {
					if ( null == shortTermTarget ) {
						QueueShortTermGoalChoice();
						break;
					}
					Pickup			pickup			= null;
					bool			bFlagIsCaptured	= null != ThisFighter.GetAttachedObject<CapturableFlag>();
					// Carriers ignore pickups. Otherwise a pickup closer than the target may take
					// over the sub-goal, but TryGoForPickup can refuse it, in which case the
					// target is used.
					if ( !bFlagIsCaptured ) {
						pickup	= FindClosestPickup( world );
					}
					if ( null != pickup && ComputeDistanceSq( ThisFighter, pickup ) < ComputeDistanceSq( ThisFighter, shortTermTarget ) ) {
						TryGoForPickup( world, pickup );
					}
					if ( pickup == null || SubGoal.Object.Object != pickup ) {
						SetNavGoalToObject( world, shortTermTarget, true );
					}
				} break;

				case EShortTermGoal.EvadeIndividual: {
					if ( null == scriptTarget ) {
						QueueShortTermGoalChoice();
						break;
					}
					SubGoal			= ShortTermGoal;
				} break;

				case EShortTermGoal.GoToPoint: {
					// A positive NetID with no resolved object means the goal object is gone. A
					// pure point goal has no NetID and passes through.
					if ( null == scriptTarget && ( ShortTermGoal.Object.NetID ) > 0 ) {
						QueueShortTermGoalChoice();
					} else if ( null != shortTermTarget && !shortTermTarget.IsAlive() ) {
						QueueShortTermGoalChoice();
					} else {
						SubGoal		= ShortTermGoal;
					}
				} break;

				case EShortTermGoal.GetFlag: {
					// An enemy within 5 heights takes precedence over either flag.
					Fighter	enemy	= FindNearbyEnemy( world, ThisFighter.PhysicalSize.Y * 5 );
					if ( null != enemy ) {
						SubGoal.Goal	= EShortTermGoal.GoToPoint;
						SubGoal.Object	= enemy;
					} else {
						CapturableFlag	myFlag			= ctfGame.GetFlag( ThisFighter.GetTeam() );
						if ( !myFlag.bHome ) {
							SetNavGoalToObject( world, myFlag, true );
						} else {
							int				enemyTeam		= GetEnemyTeam();
							CapturableFlag	enemyFlag		= ctfGame.GetFlag( enemyTeam );
							SetNavGoalToObject( world, enemyFlag, true );
						}
					}
				} break;

				default: {
					Logger.LogFailure( "Unhandled short-term goal: " + ShortTermGoal.Goal, false );
				} break;
			}

			Logger.Assert( EShortTermGoal.KillTarget != SubGoal.Goal || bChooseShortTermGoal, "KillTarget is not a supported SubGoal", false );
		}

		/// <summary>
		/// Runs every frame for the current sub-goal. GoToPoint needs nothing here, since
		/// UpdateNavigation already steers toward it.
		/// </summary>
		private void PerformSubGoal( GameWorld world ) {
			switch ( SubGoal.Goal ) {
				case EShortTermGoal.KillTarget: {
					if ( null != SubGoal.Object.Object ) {
						SetNavGoalToObject( world, SubGoal.Object.Object, true );
					} else {
						QueueHighLevelGoalChoice();
					}
				} break;

				case EShortTermGoal.EvadeIndividual: {
					Fighter targetFighter	= SubGoal.Object.Object as Fighter;
					if ( null == targetFighter || !targetFighter.IsAlive() ) {
						QueueSubGoalChoice();
						break;
					}
					// verticalDist is positive when the threat is above, against gravity. Within
					// 10 heights, a threat not more than one height above triggers an inversion
					// once air actions are allowed; otherwise the fighter runs horizontally away
					// from it.
					Vector2	diff			= targetFighter.GetCenter() - ThisFighter.GetCenter();
					float	distSq			= diff.LengthSquared();
					float	radius			= ThisFighter.PhysicalSize.Y * DefenseChaseRadiusFactor;
					bool	bWithinRange	= distSq < radius * radius;
					float	verticalDist	= -Vector2.Dot( diff, ThisFighter.GravityDirection );
					if ( bWithinRange && verticalDist < ThisFighter.PhysicalSize.Y && world.CurrentTime > NextAllowableAirActionTime ) {
						TryInvert( world, CurrentFocusedReactionTime );
					} else {
						if ( bWithinRange ) {
							float	horzDist	= Vector2.Dot( diff, ThisFighter.Right );
							TrySetLateralDir( world, Math.Sign( -horzDist ) );
						} else {
							KnowledgeOfFighter	knowledge	= GetKnowledge( targetFighter, MemoryReadIndex );

							// Out of range and unseen, a fighter alive for over 2 seconds
							// occasionally stops. The following call then keeps that direction
							// with no cooldown.
							if ( !knowledge.bLineOfSight && ThisFighter.TotalAliveTime > 2 && MiscMath.DeterministicRand( 100 ) < 1 ) {
								SetLateralDir( world, 0 );
							}

							TrySetLateralDir( world, NavState.LateralDir, 0 );
						}
					}
				} break;

				case EShortTermGoal.GetFlag: {
					Logger.LogFailure( "Unhandled subgoal goal: " + SubGoal.Goal, false );
				} break;

				case EShortTermGoal.GoToPoint: {
					// already underway at this point
				} break;

				default: {
					Logger.LogFailure( "Unhandled subgoal goal: " + SubGoal.Goal, false );
				} break;
			}
		}

		/// <summary>
		/// An aggressiveness of 0.8 or more chases regardless of range. The chase radius is 10
		/// heights, with 5 heights of extra padding where goals are abandoned.
		/// </summary>
		const float AlwaysChaseAggressivenessThreshold	= 0.8f;
		const float DefenseChaseRadiusFactor	= 10.0f;
		const float ChaseRangeLaxity			= 5.0f;

		/// <summary>
		/// Assumes teams 0 and 1: team 0 maps to 1 and team 1 maps to 0.
		/// </summary>
		int GetEnemyTeam() {
			return ( ThisFighter.GetTeam() + 1 ) % 2;
		}

		/// <summary>
		/// Returns null for non-AI controllers; callers use this to coordinate with AI teammates
		/// only.
		/// </summary>
		AIBrain GetBrain( Fighter fighter ) {
			FighterController	controller	= fighter.Controller;
			if ( controller.IsAI() ) {
				return controller.Brain;
			}
			return null;
		}

		/// <summary>
		/// Returns the first enabled same-team fighter in player order, so with several teammates
		/// only one is ever considered.
		/// </summary>
		Fighter FindTeammate( GameWorld world ) {
			DynamicArray< Player >	players	= world.Players;
			for ( int i = 0; i < players.Count; i++ ) {
				Player	player	= players[i];
				if ( null != player && player.bEnabled ) {
					Fighter	candidate	= player.Fighter;
					if ( null != candidate && candidate != ThisFighter && candidate.GetTeam() == ThisFighter.GetTeam() ) {
						return candidate;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Builds a GoToPoint goal on the object, with Point left at its default. Setting the
		/// short-term tier also queues a sub-goal choice so the sub-goal follows.
		/// </summary>
		private void SetNavGoalToObject( GameWorld world, ScriptableObject obj, bool bSubGoal ) {
			ShortTermGoalData	goal	= new ShortTermGoalData();
			goal.Goal			= EShortTermGoal.GoToPoint;
			goal.Object			= obj;

			if ( bSubGoal ) {
				SubGoal				= goal;
			} else {
				ShortTermGoal		= goal;
				QueueSubGoalChoice();
			}
		}

		/// <summary>
		/// Sets both tiers immediately instead of queuing choices, so defense starts on the very
		/// event that triggered it.
		/// </summary>
		private void BeginDefendingExitPoint( GameWorld world, ExitPoint exitPoint ) {
			HighLevelGoal			= new HighLevelGoalData();
			HighLevelGoal.Goal		= EHighLevelGoal.DefendExitPoint;
			HighLevelGoal.Object	= exitPoint;
			SetNavGoalToObject( world, exitPoint, false );
		}

		/// <summary>
		/// The cast throws outside capture-the-flag. Only the high-level goal changes. The
		/// flag-missing check in CorrectGoalsForGametype then queues a short-term choice when the
		/// short-term goal does not point at the flag.
		/// </summary>
		private void TryReturnFlag( GameWorld world ) {
			CaptureTheFlagGameType	ctfGame	= (CaptureTheFlagGameType) world.TheGameType;
			CapturableFlag			myFlag	= ctfGame.GetFlag( ThisFighter.GetTeam() );
			if ( null == myFlag ) {
				throw new Exception( "Could not find flag for player team " + ThisFighter.GetTeam() );
			}
			if ( myFlag.bHome ) {
				return;
			}

			HighLevelGoal			= new HighLevelGoalData();
			HighLevelGoal.Goal		= EHighLevelGoal.ReturnFlag;
			HighLevelGoal.Object	= myFlag;
			AllowLateralDirectionChange();
		}

		/// <summary>
		/// Also true for a GoToPoint with no object, so pure point goals are re-chosen whenever any
		/// pickup disappears.
		/// </summary>
		private bool IsPickupOrInvalidNavGoal( ShortTermGoalData goal ) {
			if ( EShortTermGoal.GoToPoint != goal.Goal ) {
				return false;
			}
			ScriptableObject	goalObj	= goal.Object.Object;
			if ( null == goalObj || goalObj is Pickup ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// The range is 10 heights plus padding. For height 2 and padding 10 that is 30 units,
		/// compared squared as 900.
		/// </summary>
		private bool IsSmallerThanChaseRange( Vector2 diff, float padding ) {
			float	chaseRange	= ThisFighter.PhysicalSize.Y * DefenseChaseRadiusFactor + padding;
			return diff.LengthSquared() < chaseRange * chaseRange;
		}
		#endregion


		#region Utility
		/// <summary>
		/// Uses transform origins, not collision centers.
		/// </summary>
		private float ComputeDistanceSq( ScriptableObject a, ScriptableObject b ) {
			Vector3		diff	= a.GetTransform().Translation - b.GetTransform().Translation;
			return diff.LengthSquared();
		}

		/// <summary>
		/// Enemies with remembered line of sight beat closer ones without it. Among the same
		/// visibility, the closer wins. For example, A at 100 unseen then B at 400 seen picks B,
		/// and a later C at 50 unseen does not replace B.
		/// </summary>
		private Fighter FindNearbyEnemy( GameWorld world, float maxDist ) {
			Vector2	thisLocation	= ThisFighter.GetCenter();
			// float.MaxValue means no limit; squaring it would overflow to infinity, so it is used
			// as is.
			float	maxDistSq		= maxDist < float.MaxValue ? maxDist*maxDist : maxDist;
			Fighter	closestEnemy	= null;
			float	closestDistSq	= float.MaxValue;
			bool	foundLosEnemy	= false;
			DynamicArray< Player >	players	= world.Players;
			for ( int i = 0; i < players.Count; i++ ) {
				Player	player	= players[i];
				if ( null != player && player.bEnabled ) {
					Fighter	candidate	= player.Fighter;
					if ( null != candidate && candidate.IsAlive() && ThisFighter.Controller.IsEnemy( candidate ) ) {
						Vector2	centerDiff			= candidate.GetCenter() - thisLocation;
						float	dist				= centerDiff.LengthSquared();
						if ( dist <= maxDistSq ) {
							bool	bHasLOSOnEnemy		= HasLineOfSight( candidate );
							bool	bChangeEnemy		=
								null == closestEnemy ||
								( bHasLOSOnEnemy && !foundLosEnemy ) ||
								( dist < closestDistSq && ( bHasLOSOnEnemy || !foundLosEnemy ) );
							if ( bChangeEnemy ) {
								closestEnemy			= candidate;
								closestDistSq			= dist;
								foundLosEnemy			= bHasLOSOnEnemy;
							}
						}
					}
				}
			}
			return closestEnemy;
		}

		/// <summary>
		/// Level AIs consider only pickups that allow them.
		/// </summary>
		private Pickup FindClosestPickup( GameWorld world ) {
			Pickup			closestPickup		= null;
			float			closestPickupDistSq	= float.MaxValue;
			DynamicArray< Pickup >	pickups		= world.TheArena.Pickups;
			for ( int i = 0; i < pickups.Count; i++ ) {
				Pickup	pickup	= pickups[i];
				if ( pickup.IsFullyActive() ) {
					if ( !Controller.bLevelAI || pickup.bAllowLevelAIToPickUp ) {
						float	distSq	= ComputeDistanceSq( pickup, ThisFighter );
						if ( distSq < closestPickupDistSq ) {
							closestPickup		= pickup;
							closestPickupDistSq	= distSq;
						}
					}
				}
			}
			return closestPickup;
		}

		/// <summary>
		/// Scans from a random start in a random direction and returns the first enemy found, or
		/// null when there is none.
		/// </summary>
		private Fighter ChooseEnemy( GameWorld world ) {
			int		startIndex	= MiscMath.DeterministicRand();
			int		direction	= MiscMath.DeterministicRand( 100 ) > 50 ? 1 : -1;
			DynamicArray< Fighter >	fighters	= world.CollisionWorld.Fighters;
			for ( int i = 0; i < fighters.Count; i++ ) {
				Fighter	candidate	= fighters[( i * direction + startIndex + fighters.Count ) % fighters.Count];
				if ( ThisFighter.Controller.IsEnemy( candidate ) ) {
					return candidate;
				}
			}
			return null;
		}

		/// <summary>
		/// Needs at least 15 consecutive frames of trying to move before the fighter's own
		/// HasNotMoved(15) can report it stuck.
		/// </summary>
		private bool IsStuck( GameWorld world ) {
			const int	StuckFrameCount	= 15;
			if ( NavState.ActiveFrameCount < StuckFrameCount ) {
				return false;
			}
			return ThisFighter.HasNotMoved( StuckFrameCount );
		}
		#endregion


		#region Perception and Memory
		/// <summary>
		/// Each event lands in the focused or the unfocused queue when enqueued, and that choice
		/// sets its reaction delay. Melee events are accepted but ignored.
		/// </summary>
		public enum EEvent {
			Spawn,
			Die,
			LineOfSightGained,
			LineOfSightLost,
			Melee,
			Shoot,
			PickupAdded,
			PickupRemoved,
			ExitPointOpened,
			ExitPointClosed,
			FlagTaken,
			FlagCaptured,
			FlagDropped,
			FlagReturned,
			NewKing
		}

		/// <summary>
		/// Time is overwritten with the current time when the event is enqueued. Both Object and
		/// Payload are checked when deciding focus.
		/// </summary>
		public struct EventData {
			public double						Time;
			public EEvent						EventType;
			public ObjectNetIDReference			Object;
			public object						Payload;
			public Vector2						Location;
		}

		/// <summary>
		/// DisplayOutputLatency leads ink-bomb targets. MemoryDelay is both the age that snapshots
		/// must reach before MemoryReadIndex moves to them and part of every event's reaction
		/// delay.
		/// </summary>
		const float DisplayOutputLatency		= 0.1f;
		const float MemoryDelay				= 0.15f;


		/// <summary>
		/// A default instance, returned when a fighter is not in a snapshot, is invalid and reports
		/// bAlive and bLineOfSight as false.
		/// </summary>
		struct KnowledgeOfFighter {
			public Vector2			Center;					///< The location of the fighter's bounding sphere's center
			public Vector2			GravityDir;				///< The direction of gravity for the fighter
			public Vector2			Velocity;				///< The velocity of the fighter's bounding sphere's center
			public ObjectNetIDReference	FighterObj;				///< The object associated with this fighter, used to quickly find the full-extent of the fighter's knowledge if needed
			public bool				bAlive;					///< Whether or not the fighter is currently alive
			public bool				bLineOfSight;			///< Whether the fighter has line-of-sight from the AI's fighter

			public bool IsValid() {
				return null != FighterObj.Object;
			}

		}

		/// <summary>
		/// An empty GUID marks a lookup miss.
		/// </summary>
		struct KnowledgeOfPickup {
			public Guid				PickupGuid;						///< The GUID of the pickup this contains knowledge about
			public Vector2			PickupLocation;						///< The location of the pickup

			public bool IsValid() {
				return Guid.Empty != PickupGuid;
			}
		}

		/// <summary>
		/// DynamicArray is a reference type, so copies of this struct share the same arrays.
		/// PopulateMemoryWithCurrentState still writes the struct back to store Time and
		/// bExitPointVisible.
		/// </summary>
		struct WorldKnowledge {
			public DynamicArray<KnowledgeOfFighter>	FightersInfo;			///< The knowledge about all the other fighters at the time of this snapshot
			public DynamicArray<KnowledgeOfPickup>	PickupsInfo;			///< The knowledge about all the pickups at the time of the snapshot
			public bool								bExitPointVisible;		///< Whether or not the exit point is visible within the line-of-sight limits
			public double							Time;				///< The real-time when this knowledge was regarded as true

			/// <summary>
			/// These are initial capacities only; snapshots are refilled by resetting Count.
			/// </summary>
			public void Init() {
				FightersInfo		= new DynamicArray<KnowledgeOfFighter>( 4 );
				PickupsInfo			= new DynamicArray<KnowledgeOfPickup>( 16 );
			}
		}

		/// <summary>
		/// Resolved through the controller on every access. LastKiller is stored as a net ID
		/// reference and cast back on read.
		/// </summary>
		public Fighter			ThisFighter					{ get { return Controller.Fighter; } }	///< The Fighter object associated with this AI brain
		Fighter					LastKiller					{ get { return (Fighter) _LastKiller.Object; } set { _LastKiller = value; } }	///< The fighter who most recently killed this AI, or null if not yet killed

		/// <summary>
		/// Lower reaction times and looseness values make the bot sharper. The Current values move
		/// between Min and Max as the bot adapts.
		/// </summary>
		public float			MinUnfocusedReactionTime	= 0.3f;		///< The hardest-level "unfocused" reaction time
		public float			MaxUnfocusedReactionTime	= 1.1f;		///< The easiest-level "unfocused" reaction time
		public float			CurrentUnfocusedReactionTime= 0.85f;	///< The "unfocused" reaction time
		public float			MinFocusedReactionTime		= 0.15f;	///< The hardest-level "focused" reaction time
		public float			MaxFocusedReactionTime		= 0.6f;		///< The easiest-level "focused" reaction time
		public float			CurrentFocusedReactionTime	= 0.25f;	///< The "focused" reaction time

		public float			MaxTimingLooseness			= 0.30f;	///< The easiest-level maximum timing offset
		public float			MinTimingLooseness			= 0.05f;	///< The hardest-level maximum timing offset
		public float			CurrentTimingLooseness		= 0.10f;	///< The maximum random timing offset for firing actions, in seconds

		public float			MaxAimingLooseness			= 30.0f;	///< The easiest-level maximum aiming offset
		public float			MinAimingLooseness			= 5.0f;		///< The hardest-level maximum aiming offset
		public float			CurrentAimingLooseness		= 10.0f;	///< The maximum random aiming offset for firing actions, in degrees

		/// How often the memory snapshots are taken
		double					MemoryUpdatePeriod			= 0.05f;

		/// <summary>
		/// An object's location comes from its transform origin. Without an object the location is
		/// zero, which IsInFocus treats as no location.
		/// </summary>
		public void EnqueueEvent( GameWorld world, EEvent eventType, ScriptableObject obj ) {
			Vector3	location	= ( null != obj ) ? obj.GetTransform().Translation : Vector3.Zero;
			EnqueueEvent( world, eventType, obj, new Vector2( location.X, location.Y ) );
		}

		public void EnqueueEvent( GameWorld world, EEvent eventType, ScriptableObject obj, Vector2 location ) {
			EventData	evt	= new EventData();
			evt.Time		= world.CurrentTime;
			evt.EventType	= eventType;
			evt.Object		= obj;
			evt.Location	= location;
			EnqueueEvent( world, ref evt );
		}

		/// <summary>
		/// The time is re-stamped here, whichever overload is used. ProcessEventQueue stops at the
		/// first event not yet reactable, so each queue must stay in time order.
		/// </summary>
		public void EnqueueEvent( GameWorld world, ref EventData evt ) {
			evt.Time	= world.CurrentTime;
			if ( IsInFocus( ref evt ) ) {
				if ( FocusedEventQueue.Count > 0 ) {
					Logger.Assert( FocusedEventQueue.Peek().Time <= evt.Time, "out-of-order AI events", false );
				}
				FocusedEventQueue.Enqueue( evt );
			} else {
				if ( UnfocusedEventQueue.Count > 0 ) {
					Logger.Assert( UnfocusedEventQueue.Peek().Time <= evt.Time, "out-of-order AI events", false );
				}
				UnfocusedEventQueue.Enqueue( evt );
			}
		}

		/// <summary>
		/// Focus objects are this fighter and the objects of the three goal tiers.
		/// </summary>
		private bool IsFocusObject( object obj ) {
			ScriptableObject	scriptObj	= obj as ScriptableObject;
			if ( null == scriptObj ) {
				return false;
			}
			if ( scriptObj == ThisFighter || scriptObj == HighLevelGoal.Object || scriptObj == ShortTermGoal.Object || scriptObj == SubGoal.Object ) {
				return true;
			}
			return false;
		}

		private object GetFocusObject( ref EventData evt ) {
			if ( IsFocusObject( evt.Object.Object ) ) {
				return evt.Object.Object;
			}
			if ( IsFocusObject( evt.Payload ) ) {
				return evt.Payload;
			}
			return null;
		}

		private bool IsInFocus( ref EventData evt ) {
			object	focusObj	= GetFocusObject( ref evt );
			if ( null != focusObj ) {
				return true;
			}
			// A zero location means no location, so such events are focused only through their
			// objects.
			return Vector2.Zero != evt.Location && IsInFocusDistance( evt.Location );
		}

		/// <summary>
		/// Expects a non-null object; its transform origin is tested against the focus radius.
		/// </summary>
		private bool IsInFocus( ScriptableObject obj ) {
			if ( IsFocusObject( obj ) ) {
				return true;
			}
			Vector3	location	= obj.GetTransform().Translation;
			return IsInFocusDistance( new Vector2( location.X, location.Y ) );
		}

		/// <summary>
		/// A dead fighter has nothing in focus. The radius is 4 heights from the fighter's
		/// Location: height 2 gives 8 units, compared squared as 64.
		/// </summary>
		private bool IsInFocusDistance( Vector2 loc ) {
			if ( !ThisFighter.IsAlive() ) {
				return false;
			}
			const float	FocusRadiusFactor	= 4.0f;
			Vector2		diff				= loc - ThisFighter.Location;
			float		distSq				= diff.LengthSquared();
			float		focusRadius			= ThisFighter.PhysicalSize.Y * FocusRadiusFactor;
			if ( distSq < focusRadius * focusRadius ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Ring buffer: when the write slot would reach the read slot, the oldest snapshot is
		/// dropped by advancing read. Events come from the newest snapshot against the one before
		/// it. Read then moves to the newest snapshot at least MemoryDelay old: with 0.05 s
		/// snapshots and a 0.15 s delay, read trails the newest by about three slots.
		/// </summary>
		private void UpdateMemoryAndGenerateEvents( GameWorld world ) {
			int	newMemoryIndex	= MemoryWriteIndex;
			if ( ( MemoryWriteIndex + 1 ) % Memory.Count == MemoryReadIndex ) {
				MemoryReadIndex	= ( MemoryReadIndex + 1 ) % Memory.Count;
			}

			PopulateMemoryWithCurrentState( world, MemoryWriteIndex );
			MemoryWriteIndex	= ( MemoryWriteIndex + 1 ) % Memory.Count;

			// Skipped right after ClearMemory, when the slot just written is the only one.
			if ( newMemoryIndex != MemoryReadIndex ) {
				int		previousMemoryIndex	= ( newMemoryIndex - 1 + Memory.Count ) % Memory.Count;
				GenerateEventsBasedOnMemoryDelta( world, previousMemoryIndex, newMemoryIndex );

				// advance the read index to the newest memory that is at least as old as the memory delay
				double	oldestUsableTime	= world.CurrentTime - MemoryDelay;
				while ( true ) {
					int	nextReadIndex	= ( MemoryReadIndex + 1 ) % Memory.Count;
					// Stopping before the write slot keeps read on a written snapshot, at most the
					// newest.
					if ( nextReadIndex == MemoryWriteIndex || Memory[nextReadIndex].Time > oldestUsableTime ) {
						break;
					}
					MemoryReadIndex	= nextReadIndex;
				}
			}
		}

		/// <summary>
		/// Copies the slot, resets its arrays and refills them. This fighter is excluded, and
		/// pickups are recorded only when fully active.
		/// </summary>
		private void PopulateMemoryWithCurrentState( GameWorld world, int memoryIndex ) {
			WorldKnowledge	knowledge	= Memory[memoryIndex];
			knowledge.Time				= world.CurrentTime;

			ExitPortalCondition	exitPortal	= world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
			knowledge.bExitPointVisible		= null != exitPortal && exitPortal.IsExitPortalVisible();

			knowledge.FightersInfo.Count	= 0;
			DynamicArray< Player >	players	= world.Players;
			for ( int i = 0; i < players.Count; i++ ) {
				Player	player	= players[i];
				if ( null != player && player.bEnabled ) {
					Fighter	fighter	= player.Fighter;
					if ( null != fighter && fighter != ThisFighter ) {
						KnowledgeOfFighter	fighterInfo	= new KnowledgeOfFighter();
						fighterInfo.bAlive		= fighter.IsAlive();
						fighterInfo.Center		= fighter.GetCenter();
						fighterInfo.GravityDir	= fighter.GravityDirection;
						fighterInfo.Velocity	= new Vector2( fighter.Velocity.X, fighter.Velocity.Y );
						// For grounded fighters, the velocity component pressing into the ground
						// is removed so predictions do not aim below the surface. For example,
						// velocity (3, 2) with gravity (0, 1) becomes (3, 0).
						if ( Fighter.EGroundInteractionState.Airbourne != fighter.GroundState ) {
							float	intoGround		= Math.Max( Vector2.Dot( fighterInfo.Velocity, fighter.GravityDirection ), 0 );
							fighterInfo.Velocity	= fighterInfo.Velocity - intoGround * fighter.GravityDirection;
						}
						fighterInfo.FighterObj	= fighter;
						// Line of sight is recorded only while both fighters are alive, and is a
						// live trace at snapshot time.
						fighterInfo.bLineOfSight	= ThisFighter.IsAlive() && fighterInfo.bAlive && HasLineOfSight( world, fighter.GetCenter() );
						knowledge.FightersInfo.Add( fighterInfo );
					}
				}
			}

			knowledge.PickupsInfo.Count	= 0;
			DynamicArray< Pickup >	pickups	= world.TheArena.Pickups;
			for ( int i = 0; i < pickups.Count; i++ ) {
				Pickup	pickup	= pickups[i];
				if ( pickup.IsFullyActive() ) {
					KnowledgeOfPickup	pickupInfo	= new KnowledgeOfPickup();
					pickupInfo.PickupGuid		= pickup.PickupGuid;
					Vector3	pickupLocation		= pickup.GetTransform().Translation;
					pickupInfo.PickupLocation	= new Vector2( pickupLocation.X, pickupLocation.Y );
					knowledge.PickupsInfo.Add( pickupInfo );
				}
			}

			Memory[memoryIndex]		= knowledge;
			LastMemoryUpdateTime	= knowledge.Time;
		}

		/// <summary>
		/// Compares consecutive snapshots only. A fighter new to the snapshot has invalid old
		/// knowledge, so being visible on arrival counts as gaining sight. Fighters missing from
		/// the newer snapshot raise no event.
		/// </summary>
		private void GenerateEventsBasedOnMemoryDelta( GameWorld world, int previousMemoryIndex, int newMemoryIndex ) {
			WorldKnowledge	oldMemory	= Memory[previousMemoryIndex];
			WorldKnowledge	newMemory	= Memory[newMemoryIndex];

			for ( int i = 0; i < newMemory.FightersInfo.Count; i++ ) {
				KnowledgeOfFighter	newInfo	= newMemory.FightersInfo[i];
				KnowledgeOfFighter	oldInfo	= GetKnowledge( (Fighter) newInfo.FighterObj.Object, previousMemoryIndex );
				if ( newInfo.bLineOfSight && !oldInfo.bLineOfSight ) {
					EnqueueEvent( world, EEvent.LineOfSightGained, newInfo.FighterObj.Object );
				} else if ( !newInfo.bLineOfSight && oldInfo.bLineOfSight ) {
					EnqueueEvent( world, EEvent.LineOfSightLost, newInfo.FighterObj.Object );
				}
			}

			for ( int i = 0; i < newMemory.PickupsInfo.Count; i++ ) {
				KnowledgeOfPickup	newInfo	= newMemory.PickupsInfo[i];
				Logger.Assert( newInfo.IsValid(), "Error: new memory contains an invalid pickup entry", false );
				KnowledgeOfPickup	oldInfo	= GetPickupKnowledge( newInfo.PickupGuid, previousMemoryIndex );
				if ( !oldInfo.IsValid() ) {
					Pickup	pickup	= world.TheArena.GetPickup( newInfo.PickupGuid );
					EnqueueEvent( world, EEvent.PickupAdded, pickup );
				}
			}

			for ( int i = 0; i < oldMemory.PickupsInfo.Count; i++ ) {
				KnowledgeOfPickup	oldInfo	= oldMemory.PickupsInfo[i];
				Logger.Assert( oldInfo.IsValid(), "Error: old memory contains an invalid pickup entry", false );
				if ( !GetPickupKnowledge( oldInfo.PickupGuid, newMemoryIndex ).IsValid() ) {
					// Removed pickups are enqueued with no object and no location, so they always
					// go to the unfocused queue.
					EnqueueEvent( world, EEvent.PickupRemoved, null );
				}
			}
		}

		private void ProcessEvents( GameWorld world ) {
			ProcessEventQueue( world, FocusedEventQueue, CurrentFocusedReactionTime, true );
			ProcessEventQueue( world, UnfocusedEventQueue, CurrentUnfocusedReactionTime, false );
		}

		/// <summary>
		/// An event becomes reactable MemoryDelay plus the reaction time after it was recorded.
		/// With Normal values that is 0.15 + 0.25 = 0.40 s focused and 0.15 + 0.85 = 1.0 s
		/// unfocused. The loop stops at the first event that is too new.
		/// </summary>
		private void ProcessEventQueue( GameWorld world, Queue<EventData> queue, float reactionTime, bool bFocus ) {
			double	reactableTime	= world.CurrentTime - MemoryDelay - reactionTime;
			while ( queue.Count > 0 ) {
				EventData	evt	= queue.Peek();
				if ( evt.Time > reactableTime ) {
					return;
				}
				queue.Dequeue();

				switch ( evt.EventType ) {
					case EEvent.Spawn: {
						if ( bFocus ) {
							QueueHighLevelGoalChoice();
						}
					} break;

					case EEvent.Die: {
						if ( bFocus ) {
							QueueHighLevelGoalChoice();
						}
					} break;

					// Focused sight of an enemy: the brain may throw scissors immediately when
					// allowed, has slot-0 ammo and a roll beats ScissorsFavoritism. Otherwise,
					// unless evading or capturing, it continues only on a roll above half its
					// aggressiveness.
					case EEvent.LineOfSightGained: {
						if ( bFocus ) {
							AllowLateralDirectionChange();
							Fighter	enemy	= GetFocusObject( ref evt ) as Fighter;
							if ( null == enemy || !ThisFighter.Controller.IsEnemy( enemy ) ) {
								break;
							}
							if ( world.CurrentTime > NextAllowableProjectileTime && ThisFighter.Inventory.AmmoCount[0] != 0 && MiscMath.DeterministicRandDouble() > Character.ScissorsFavoritism ) {
								TryScissorsAttack( world, enemy, 0 );
								break;
							}
							if ( EHighLevelGoal.EvadeEveryone == HighLevelGoal.Goal || EHighLevelGoal.EvadeIndividual == HighLevelGoal.Goal || EHighLevelGoal.CaptureFlag == HighLevelGoal.Goal || !( MiscMath.DeterministicRandDouble() > 0.5 * Character.Aggressiveness ) ) {
								break;
							}
							KnowledgeOfFighter	knowledge	= GetKnowledge( enemy, MemoryReadIndex );
							if ( !knowledge.IsValid() ) {
								break;
							}
							// invert towards enemies that are well above
							Vector2	diff			= knowledge.Center - ThisFighter.GetCenter();
							float	verticalDist	= -Vector2.Dot( diff, ThisFighter.GravityDirection );
							float	horzDist		= Math.Abs( Vector2.Dot( diff, ThisFighter.Right ) );
							// The brain inverts toward an enemy whose height above exceeds both 3
							// heights and half the horizontal gap. For example, height 2 and a gap
							// of 20 need more than 10 units.
							if ( verticalDist > Math.Max( 3 * ThisFighter.PhysicalSize.Y, horzDist * 0.5f ) ) {
								TryInvert( world, 0 );
							}
						} else if ( EHighLevelGoal.DefendFlag == HighLevelGoal.Goal && EShortTermGoal.GoToPoint == ShortTermGoal.Goal ) {
							Fighter	enemy	= evt.Object.Object as Fighter;
							if ( null == enemy || !ThisFighter.Controller.IsEnemy( enemy ) ) {
								break;
							}
							KnowledgeOfFighter	knowledge	= GetKnowledge( enemy, MemoryReadIndex );
							if ( knowledge.bLineOfSight && IsSmallerThanChaseRange( knowledge.Center - ThisFighter.GetCenter(), 0 ) ) {
								ShortTermGoal.Goal		= EShortTermGoal.KillTarget;
								ShortTermGoal.Object	= enemy;
								QueueSubGoalChoice();
							}
						}
					} break;

					case EEvent.LineOfSightLost: {
						AllowLateralDirectionChange();
					} break;

					// The brain ignores its own shots and half of the rest. Verticalness is the
					// upward share of the direction to the incoming projectile, 1 when it is
					// straight above. A low value and a coin flip make the brain dodge; otherwise
					// it tries to swat the projectile back with a melee.
					case EEvent.Shoot: {
						ReevaluateWeaponUsage();
						if ( evt.Object == ThisFighter || MiscMath.DeterministicRandDouble() > 0.5 ) {
							break;
						}
						Projectile	incoming	= FindIncomingProjectile( world );
						if ( null == incoming ) {
							break;
						}
						Vector3	toProjectile	= incoming.GetTransform().Translation - new Vector3( ThisFighter.GetCenter(), 0 );
						float	verticalness	= -Vector3.Dot( toProjectile, new Vector3( ThisFighter.GravityDirection, 0 ) ) / toProjectile.Length();
						if ( verticalness < 0.7f && MiscMath.DeterministicRandDouble() > 0.5 ) {
							TryDodge( world, incoming, 0 );
						} else {
							TryReflect( world, incoming, ref evt, 0 );
						}
					} break;

					case EEvent.PickupAdded: {
						ReevaluateWeaponUsage();
						if ( null != ThisFighter.GetAttachedObject<CapturableFlag>() ) {
							break;
						}
						Pickup	pickup	= evt.Object.Object as Pickup;
						if ( null == pickup ) {
							break;
						}
						AmmoPickupTemplate	ammoTemplate	= pickup.Template as AmmoPickupTemplate;
						// Only shuriken ammo pickups attract the brain, and only when a roll falls
						// below ScissorsFavoritism.
						if ( null != ammoTemplate && EAmmoType.Shuriken == ammoTemplate.AmmoType && MiscMath.DeterministicRandDouble() < Character.ScissorsFavoritism ) {
							TryGoForPickup( world, pickup );
						}
					} break;

					case EEvent.PickupRemoved: {
						ReevaluateWeaponUsage();
						// Defenders of an exit point keep their goals when pickups vanish.
						if ( EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal ) {
							break;
						}
						if ( IsPickupOrInvalidNavGoal( ShortTermGoal ) ) {
							QueueShortTermGoalChoice();
						}
						if ( IsPickupOrInvalidNavGoal( SubGoal ) ) {
							QueueSubGoalChoice();
						}
					} break;

					case EEvent.ExitPointOpened: {
						AllowLateralDirectionChange();
						ExitPortalCondition	exitPortal	= world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
						if ( null != exitPortal && !exitPortal.CanUseExitPoint( exitPortal.GetExitPoint(), ThisFighter ) ) {
							// Assumes the event's object is an ExitPoint.
							BeginDefendingExitPoint( world, (ExitPoint) evt.Object.Object );
						}
					} break;

					case EEvent.ExitPointClosed: {
						AllowLateralDirectionChange();
						RelaxEffectiveness( world );
						if ( EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal || EHighLevelGoal.EscapeArena == HighLevelGoal.Goal ) {
							QueueHighLevelGoalChoice();
						}
					} break;

					case EEvent.FlagTaken: {
						AllowLateralDirectionChange();
						// A taken flag is chased on 80% of these events; a dropped flag always is.
						if ( MiscMath.DeterministicRandDouble() > 0.2 ) {
							TryReturnFlag( world );
						}
					} break;

					case EEvent.FlagCaptured: {
						AllowLateralDirectionChange();
						QueueHighLevelGoalChoice();
					} break;

					case EEvent.FlagDropped: {
						AllowLateralDirectionChange();
						TryReturnFlag( world );
					} break;

					case EEvent.FlagReturned: {
						AllowLateralDirectionChange();
						QueueHighLevelGoalChoice();
					} break;

					// Any other fighter becoming king replaces the high-level goal directly,
					// without queuing a short-term choice.
					case EEvent.NewKing: {
						AllowLateralDirectionChange();
						if ( evt.Object.Object != ThisFighter ) {
							HighLevelGoal			= new HighLevelGoalData();
							HighLevelGoal.Goal		= EHighLevelGoal.KillTarget;
							HighLevelGoal.Object	= evt.Object.Object as Fighter;
						} else {
							QueueHighLevelGoalChoice();
						}
					} break;

					case EEvent.Melee: {
					} break;

					default: {
						Logger.LogFailure( "Unhandled AI event type: " + evt.EventType, false );
					} break;
				}
			}
		}

		/// <summary>
		/// Returns the first fully active projectile heading within an alignment of 0.85 toward
		/// this fighter and with a clear arena line to it.
		/// </summary>
		private Projectile FindIncomingProjectile( GameWorld world ) {
			Vector3	thisPos	= new Vector3( ThisFighter.GetCenter(), 0 );
			DynamicArray< Projectile >	projectiles	= world.Projectiles;
			for ( int i = 0; i < projectiles.Count; i++ ) {
				Projectile	proj	= projectiles[i];
				if ( !proj.IsFullyActive() ) {
					continue;
				}
				Vector3	projPos		= proj.GetTransform().Translation;
				Vector3	toThis		= thisPos - projPos;
				if ( 0 == toThis.LengthSquared() ) {
					continue;
				}
				toThis.Normalize();
				Vector3	projDir		= Vector3.Normalize( proj.Velocity );
				float	alignment	= Vector3.Dot( toThis, projDir );
				if ( alignment < 0.85f ) {
					continue;
				}
				CollisionResult	result	= TraceLine( world, new Vector2( projPos.X, projPos.Y ) );
				if ( null == result.ArenaResult.Block ) {
					return proj;
				}
			}
			return null;
		}

		/// <summary>
		/// Linear search; a miss returns an invalid default.
		/// </summary>
		private KnowledgeOfPickup GetPickupKnowledge( Guid pickupGuid, int memoryReadIndex ) {
			WorldKnowledge	knowledge	= Memory[memoryReadIndex];
			for ( int i = 0; i < knowledge.PickupsInfo.Count; i++ ) {
				Guid	guid	= knowledge.PickupsInfo[i].PickupGuid;
				if ( guid.Equals( pickupGuid ) ) {
					return knowledge.PickupsInfo[i];
				}
			}
			return new KnowledgeOfPickup();
		}

		/// <summary>
		/// Linear search by fighter; a miss returns an invalid default, so callers check IsValid.
		/// </summary>
		private KnowledgeOfFighter GetKnowledge( Fighter fighter, int memoryIndex ) {
			WorldKnowledge	knowledge	= Memory[memoryIndex];
			for ( int i = 0; i < knowledge.FightersInfo.Count; i++ ) {
				if ( knowledge.FightersInfo[i].FighterObj == fighter ) {
					return knowledge.FightersInfo[i];
				}
			}
			return new KnowledgeOfFighter();
		}

		/// <summary>
		/// Uses remembered, delayed visibility, unlike the overloads below, which trace the arena
		/// now.
		/// </summary>
		private bool HasLineOfSight( Fighter fighter ) {
			KnowledgeOfFighter	knowledge	= GetKnowledge( fighter, MemoryReadIndex );
			if ( !knowledge.IsValid() ) {
				return false;
			}
			return knowledge.bLineOfSight;
		}

		private bool HasLineOfSight( GameWorld world, Vector2 targetLocation ) {
			CollisionResult	result	= TraceLine( world, targetLocation );
			if ( null == result.ArenaResult.Block ) {
				return true;
			}
			return false;
		}

		private bool HasLineOfSight( GameWorld world, Vector3 targetLocation ) {
			return HasLineOfSight( world, new Vector2( targetLocation.X, targetLocation.Y ) );
		}

		/// <summary>
		/// Traces from the bounding-sphere center against arena geometry on all layers. The end is
		/// pulled back by 0.01 along the segment direction before the trace.
		/// </summary>
		private CollisionResult TraceLine( GameWorld world, Vector2 targetLocation ) {
			LineSegment	segment	= new LineSegment( ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Center, new Vector3( targetLocation, 0 ) );
			segment.End			= segment.End - segment.Direction * 0.01f;
			CollisionQueryFlags	flags	= CollisionQueryFlags.Arena | CollisionQueryFlags.AllLayers;
			CollisionResult	result	= world.CollisionWorld.TraceLine( segment, flags, 0, null );
			return result;
		}
		#endregion


		#region AI.EventsActions
		enum EAction {
			Melee,
			ThrowScissors,
			ThrowInkBomb,
			Jump,
			Invert,
		}

		/// <summary>
		/// Time is an absolute world time: PerformActions compares it directly with
		/// world.CurrentTime.
		/// </summary>
		struct Action {
			public double				Time;					///< The relative real-time when the action should be enqueued
			public Vector2				Parameter;				///< The parameter for the action performed, generally just a direction
			public ObjectNetIDReference	Object;					///< An object related to this action, generally an object to use for aiming
			public EAction				ActionType;				///< The type of this action
		}


		DynamicArray<Action>				ActionQueue				= new DynamicArray<Action>( 20 );				///< The queue of pending/future actions
		System.Collections.Generic.Queue<EventData>	FocusedEventQueue		= new System.Collections.Generic.Queue<EventData>( 20 );		///< The queue of pending/future events that are in the "focused" area
		System.Collections.Generic.Queue<EventData>	UnfocusedEventQueue		= new System.Collections.Generic.Queue<EventData>( 100 );		///< The queue of pending/future events that are NOT in the "focused" area

		float					InversionCooldownTime		= 1;		///< How long the character must wait after inverting before inverting again

		private void EnqueueAction( GameWorld world, double time, EAction actionType, Vector2 parameter, ScriptableObject obj ) {
			Action	act;
			act.Time		= time;
			act.Parameter	= parameter;
			act.Object		= obj;
			act.ActionType	= actionType;
			EnqueueAction( world, ref act );
		}

		/// <summary>
		/// The cooldowns start at enqueue time as well as at execution, so queued attacks block new
		/// ones. Only one jump or inversion can be pending at a time. An action with time 0 is
		/// logged but still queued, and runs on the next PerformActions.
		/// </summary>
		private void EnqueueAction( GameWorld world, ref Action act ) {
			if ( Controller.IsInputDisabled() ) {
				return;
			}

			if ( 0 == act.Time ) {
				Logger.LogFailure( "AI action has no time specified: " + act.ActionType, false );
			}

			if ( EAction.Invert == act.ActionType || EAction.Jump == act.ActionType ) {
				if ( IsAirActionEnqueued() ) {
					return;
				}
				DelayNextInversion( world );
			} else if ( EAction.Melee == act.ActionType ) {
				DelayNextMeleeAttack( world );
			} else if ( EAction.ThrowScissors == act.ActionType || EAction.ThrowInkBomb == act.ActionType ) {
				DelayNextProjectileAttack( world );
			}

			ActionQueue.Add( act );
		}

		/// <summary>
		/// Objects in focus get the faster focused reaction time.
		/// </summary>
		private float GetReactionTime( Fighter other ) {
			bool	bFocused	= IsInFocus( other );
			if ( !bFocused ) {
				return CurrentUnfocusedReactionTime;
			}
			return CurrentFocusedReactionTime;
		}

		/// <summary>
		/// Projectile throws wait for the cooldown and for the fighter to have lived more than 1
		/// second.
		/// </summary>
		private bool CanThrowProjectile( GameWorld world ) {
			return world.CurrentTime > NextAllowableProjectileTime && ThisFighter.CurrentLifeDuration > 1;
		}

		/// <summary>
		/// Needs remembered sight of the target. The aim is computed now and again at execution
		/// time from the target reference, with local (1, 0) as the fallback.
		/// </summary>
		private void TryScissorsAttack( GameWorld world, Fighter target, double reactionTime ) {
			if ( !CanThrowProjectile( world ) ) {
				return;
			}
			KnowledgeOfFighter	knowledge	= GetKnowledge( target, MemoryReadIndex );
			if ( !knowledge.IsValid() || !knowledge.bLineOfSight ) {
				return;
			}
			EnqueueAction( world, world.CurrentTime + reactionTime, EAction.ThrowScissors, ComputeAimDirection( target, new Vector2( 1, 0 ) ), target );
		}

		/// <summary>
		/// Leads the target by DisplayOutputLatency. It rejects targets more than 6 heights above,
		/// and any outside the 2 to 8 height band: for height 2, between 4 and 16 units.
		/// </summary>
		private void TryInkAttack( GameWorld world, Fighter target, double reactionTime ) {
			if ( !CanThrowProjectile( world ) ) {
				return;
			}
			KnowledgeOfFighter	knowledge	= GetKnowledge( target, MemoryReadIndex );
			if ( !knowledge.IsValid() || !knowledge.bLineOfSight ) {
				return;
			}

			float	fighterHeight	= ThisFighter.PhysicalSize.Y;
			Vector2	predictedCenter	= knowledge.Center + knowledge.Velocity * DisplayOutputLatency;
			Vector2	diff			= predictedCenter - ThisFighter.GetCenter();
			float	heightAbove		= -Vector2.Dot( diff, ThisFighter.GravityDirection );
			if ( heightAbove > fighterHeight * 6 ) {
				return;
			}

			float	minRange	= fighterHeight * 2;
			float	maxRange	= fighterHeight * 8;
			float	distSq		= diff.LengthSquared();
			if ( distSq > maxRange * maxRange || distSq < minRange * minRange ) {
				return;
			}
			EnqueueAction( world, world.CurrentTime + reactionTime, EAction.ThrowInkBomb, ComputeAimDirection( target, new Vector2( 1, 0 ) ), target );
		}

		/// <summary>
		/// Dodges only under a ceiling found within 100 units overhead; with no ceiling it does
		/// nothing. More than 2 heights of clearance selects Jump, and between 1.25 and 2 heights
		/// selects Invert, but either way a Jump is enqueued. Anything closer does nothing.
		/// </summary>
		private void TryDodge( GameWorld world, Projectile proj, float delay ) {
			if ( ThisFighter.IsMeleeing() ) {
				return;
			}

			Vector2			center	= ThisFighter.GetCenter();
			Vector2			above	= center - ThisFighter.GravityDirection * 100;
			CollisionResult	result	= TraceLine( world, above );
			if ( null == result.ArenaResult.Block ) {
				return;
			}

			Vector3	toCeiling		= result.ArenaResult.MeshResult.ConvexResult.BaseResult.Location - new Vector3( center, 0 );
			float	jumpClearance	= ThisFighter.PhysicalSize.Y * 2;
			float	invertClearance	= ThisFighter.PhysicalSize.Y * 1.25f;
			EAction	action			= EAction.Melee;
			float	ceilingDistSq	= toCeiling.LengthSquared();
			if ( ceilingDistSq > jumpClearance * jumpClearance ) {
				action	= EAction.Jump;
			} else if ( ceilingDistSq > invertClearance * invertClearance ) {
				action	= EAction.Invert;
			}

			if ( EAction.Jump == action || EAction.Invert == action ) {
				// The start time is jittered by up to ±CurrentTimingLooseness; the jump carries
				// the current lateral direction.
				double	time	= world.CurrentTime + delay + MiscMath.DeterministicRandDouble( -CurrentTimingLooseness, CurrentTimingLooseness );
				EnqueueAction( world, time, EAction.Jump, new Vector2( NavState.LateralDir, 0 ), null );
				AllowLateralDirectionChange();
			}
		}

		/// <summary>
		/// Targets a point 1.5 bounding radii in front of this fighter, toward the projectile.
		/// timeToIntercept is the projection of the gap onto the velocity divided by speed squared,
		/// which gives seconds until the projectile is closest to that point.
		/// </summary>
		private void TryReflect( GameWorld world, Projectile proj, ref EventData shootEvent, float delay ) {
			Vector3	projPos		= proj.GetTransform().Translation;
			if ( 0 == proj.Velocity.LengthSquared() ) {
				return;
			}

			Vector3	projDir				= Vector3.Normalize( proj.Velocity );
			Vector3	interceptOffset		= -1.5f * ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Radius * projDir;
			Vector3	interceptPoint		= new Vector3( ThisFighter.GetCenter(), 0 ) + interceptOffset;
			Vector3	projToIntercept		= interceptPoint - projPos;
			double	timeToIntercept		= Vector3.Dot( projToIntercept, proj.Velocity ) / proj.Velocity.LengthSquared();
			double	reflectTime			= world.CurrentTime + timeToIntercept;

			Vector3	localDir	= Vector3.TransformNormal( projDir, ThisFighter.GetInvTransform() );
			Vector2	aimDir;
			// The swing is horizontal when the local horizontal travel, weighted by 1.3,
			// dominates; otherwise it is vertical. It points against the projectile's travel. For
			// example, a local direction (0.6, 0.8) gives 0.78 < 0.8, so the aim is (0, -1).
			if ( Math.Abs( localDir.X * 1.3f ) > Math.Abs( localDir.Y ) ) {
				aimDir	= new Vector2( Math.Sign( -localDir.X ), 0 );
			} else {
				aimDir	= new Vector2( 0, Math.Sign( -localDir.Y ) );
			}

			double	time	= reflectTime + MiscMath.DeterministicRandDouble( -CurrentTimingLooseness, CurrentTimingLooseness );
			// The jitter can make the swing early, but never earlier than the caller's delay.
			time			= Math.Max( time, world.CurrentTime + delay );
			EnqueueAction( world, time, EAction.Melee, aimDir, null );
			AllowLateralDirectionChange();
		}

		/// <summary>
		/// Skipped while escaping or defending an exit. A probe 50 units toward the pickup must not
		/// hit a damaging block. On success the pickup becomes the sub-goal.
		/// </summary>
		private void TryGoForPickup( GameWorld world, Pickup pickup ) {
			if ( EHighLevelGoal.EscapeArena == HighLevelGoal.Goal || EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal ) {
				return;
			}

			Vector3	thisPos		= new Vector3( ThisFighter.GetCenter(), 0 );
			Vector3	toPickup	= pickup.Transform.Translation - thisPos;
			if ( toPickup.LengthSquared() > 3.0517578e-05f ) {
				toPickup.Normalize();
			}

			// don't go for pickups when the way there leads into a hazard
			Vector3			probe	= thisPos + toPickup * 50;
			CollisionResult	result	= TraceLine( world, new Vector2( probe.X, probe.Y ) );
			if ( null != result.ArenaResult.Block && result.ArenaResult.Block.DoesDamage() ) {
				return;
			}

			SetNavGoalToObject( world, pickup, true );
		}

		private void EnqueueAttacks( GameWorld world ) {
			// Keeps sharpening a bot that keeps attacking without results. For example, with a
			// last kill at 20 s, a last tightening at 25 s and an attack at 36 s, 36 - 25 > 10
			// tightens, and the new timestamp needs another attack more than 10 s later.
			if ( !( world.TheGameType is CaptureTheFlagGameType )
					&& !( world.TheGameType is SoccerGameType )
					&& EHighLevelGoal.EvadeEveryone != HighLevelGoal.Goal
					&& EHighLevelGoal.EvadeIndividual != HighLevelGoal.Goal
					&& LastAttackTime - Math.Max( LastKillTime, LastReactionTighteningTime ) > 10 ) {
				TightenEffectiveness( world );
			}

			float	meleeRange		= ThisFighter.PhysicalSize.Y * 2;
			float	meleeRangeSq	= meleeRange * meleeRange;
			// This fighter's position is extrapolated by one focused reaction time to where it
			// will be when the attack lands.
			Vector2	predictedCenter	= ThisFighter.GetCenter() + ThisFighter.Velocity2D * CurrentFocusedReactionTime;
			Matrix	invTransform	= ThisFighter.GetInvTransform();

			ExitPortalCondition		exitPortal	= world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
			KingTimeCondition		kingOfHill	= world.TheGameType.Rules.FindCondition<KingTimeCondition>();
			Fighter					king		= null != kingOfHill ? kingOfHill.King : null;
			CaptureTheFlagGameType	ctfGame		= world.TheGameType as CaptureTheFlagGameType;
			CapturableFlag			myFlag		= null != ctfGame ? ctfGame.GetFlag( ThisFighter.GetTeam() ) : null;

			DynamicArray< Player >	players	= world.Players;
			for ( int i = 0; i < players.Count; i++ ) {
				Player	player	= players[i];
				if ( null == player || !player.bEnabled ) {
					continue;
				}
				Fighter	enemy	= player.Fighter;
				if ( null == enemy || !enemy.IsAlive() || !ThisFighter.Controller.IsEnemy( enemy ) ) {
					continue;
				}
				// With a king present and this fighter not king, only fighters on the king's team
				// are targeted.
				if ( null != king && king != ThisFighter && enemy.GetTeam() != king.GetTeam() ) {
					continue;
				}

				KnowledgeOfFighter	knowledge	= GetKnowledge( enemy, MemoryReadIndex );
				if ( !knowledge.IsValid() ) {
					continue;
				}

				// Both positions are extrapolated by MemoryDelay to offset the age of the
				// remembered knowledge.
				Vector2	predictedDiff	= knowledge.Center + knowledge.Velocity * MemoryDelay - ( predictedCenter + ThisFighter.Velocity2D * MemoryDelay );
				Vector2	diff			= predictedDiff;
				Vector2	localDir		= Vector2.TransformNormal( predictedDiff, invTransform );
				if ( localDir.LengthSquared() > 0 ) {
					localDir.Normalize();
				}

				// Defenders of an exit point consider only enemies that could use it. exitPortal
				// is assumed present whenever that goal is set.
				bool	bEnemyCanEscape	= EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal && exitPortal.CanUseExitPoint( exitPortal.GetExitPoint(), enemy );
				if ( EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal && !bEnemyCanEscape ) {
					continue;
				}

				if ( world.CurrentTime >= NextAllowableMeleeTime ) {
					Vector2	currentDiff	= knowledge.Center - predictedCenter;
					// Falls back to the current gap when only the prediction is out of melee range
					// (2 heights).
					if ( diff.LengthSquared() > meleeRangeSq && currentDiff.LengthSquared() < meleeRangeSq ) {
						diff	= currentDiff;
					}
					if ( diff.LengthSquared() < meleeRangeSq ) {
						Vector2	aimDir	= localDir;
						// The swing is forced to the side the fighter is moving, and half the time
						// becomes a pure lateral swing; the vertical part is damped to 80%.
						if ( 0 != NavState.LateralDir ) {
							aimDir.X	= Math.Abs( aimDir.X ) * NavState.LateralDir;
							if ( MiscMath.DeterministicRandDouble() > 0.5 ) {
								aimDir	= new Vector2( NavState.LateralDir, 0 );
							}
						}
						aimDir.Y	= aimDir.Y * 0.8f;

						bool	bMeleeFocused		= Fighter.EGroundInteractionState.Airbourne != enemy.GroundState || IsFocusObject( enemy );
						// Grounded or focus-object enemies get the focused reaction time; others
						// get a random point between focused and unfocused. Either is then scaled
						// by a non-deterministic factor between 0.5 and 1.0. Only one melee is
						// queued per frame.
						double	meleeReactionTime	= bMeleeFocused ? CurrentFocusedReactionTime : MiscMath.Lerp( CurrentFocusedReactionTime, CurrentUnfocusedReactionTime, MiscMath.DeterministicRandDouble() );
						meleeReactionTime			*= MiscMath.Lerp( 0.5, 1.0, MiscMath.NonDeterministicRandDouble() );
						EnqueueAction( world, world.CurrentTime + meleeReactionTime, EAction.Melee, aimDir, null );
						DelayNextMeleeAttack( world );
						return;
					}
				}

				bool	bDefending	= false;
				if ( EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal ) {
					bDefending	= bEnemyCanEscape;
				} else if ( EHighLevelGoal.DefendFlag == HighLevelGoal.Goal ) {
					bDefending	= myFlag.bHome;
				}
				if ( bDefending ) {
					// While defending, an enemy in chase range, or a visible one when
					// aggressiveness is at least 0.8, becomes the kill target and the sub-goal.
					if ( IsSmallerThanChaseRange( diff, 0 ) || ( knowledge.bLineOfSight && Character.Aggressiveness >= AlwaysChaseAggressivenessThreshold ) ) {
						if ( ShortTermGoal.Object.Object != enemy && EShortTermGoal.KillTarget != ShortTermGoal.Goal ) {
							ShortTermGoal.Goal		= EShortTermGoal.KillTarget;
							ShortTermGoal.Object	= enemy;
							ShortTermGoal.Point		= Vector3.Zero;
						}
						SetNavGoalToObject( world, enemy, true );
					}
				}

				if ( world.CurrentTime >= NextAllowableProjectileTime ) {
					// Scissors use ammo slot 0 and ink uses slot 2; scissors win when both are
					// available.
					bool	bCanThrowScissors	= bUseScissors && ThisFighter.Inventory.AmmoCount[0] != 0;
					bool	bCanThrowInk		= bUseInk && ThisFighter.Inventory.AmmoCount[2] != 0;
					if ( bCanThrowScissors || bCanThrowInk ) {
						bool	bProjectileFocused		= EHighLevelGoal.DefendExitPoint == HighLevelGoal.Goal || IsInFocus( enemy );
						double	projectileReactionTime	= bProjectileFocused ? CurrentFocusedReactionTime : CurrentUnfocusedReactionTime;
						if ( bCanThrowScissors ) {
							TryScissorsAttack( world, enemy, projectileReactionTime );
						} else if ( bCanThrowInk ) {
							TryInkAttack( world, enemy, projectileReactionTime );
						}
						// The cooldown runs from 5 s down to 1 s as the larger favoritism rises
						// from 0 to 1; favoritism 0.5 gives 3 s. It applies even when the attempt
						// enqueued nothing, and the brain stops after that enemy.
						NextAllowableProjectileTime	= world.CurrentTime + MiscMath.Lerp( 5.0f, 1.0f, Math.Max( Character.ScissorsFavoritism, Character.InkFavoritism ) );
						return;
					}
				}
			}
		}

		/// <summary>
		/// Runs every action whose time has come and removes it. Actions that come due while input
		/// is disabled are discarded. The decrement re-checks the slot that RemoveNoOrder refilled.
		/// </summary>
		private void PerformActions( GameWorld world, float deltaTime ) {
			double	currentTime	= world.CurrentTime;
			for ( int i = 0; i < ActionQueue.Count; i++ ) {
				if ( ActionQueue[i].Time > currentTime ) {
					continue;
				}

				Action	act	= ActionQueue[i];
				ActionQueue.RemoveNoOrder( i );
				i--;

				if ( Controller.IsInputDisabled() ) {
					continue;
				}

				switch ( act.ActionType ) {
					case EAction.Melee: {
						LastAttackTime	= world.CurrentTime;
						Controller.PerformAction( "Aim", act.Parameter );
						Controller.PerformAction( "Slash", Vector2.Zero );
						DelayNextMeleeAttack( world );
						// After a swing, the fighter turns toward the side it swung at, with a 1 s
						// cooldown.
						if ( 0 != act.Parameter.X ) {
							SetLateralDir( world, Math.Sign( act.Parameter.X ), 1 );
						}
					} break;

					case EAction.ThrowScissors: {
						LastAttackTime	= world.CurrentTime;
						Controller.PerformAction( "Aim", ComputeAimDirection( act.Object, act.Parameter ) );
						Controller.PerformAction( "StartShooting", Vector2.Zero );
						DelayNextProjectileAttack( world );
					} break;

					case EAction.ThrowInkBomb: {
						LastAttackTime	= world.CurrentTime;
						Controller.PerformAction( "Aim", ComputeAimDirection( act.Object, act.Parameter ) );
						Controller.PerformAction( "ChargeGrenade", Vector2.Zero );
						Controller.PerformAction( "StartShooting", Vector2.Zero );
						DelayNextProjectileAttack( world );
					} break;

					// A jump is held over several frames rather than triggered once; the hold
					// below keeps sending Jump with the current lateral direction for 0.5 s.
					case EAction.Jump: {
						HoldJumpTimeRemaining	= 0.5f;
					} break;

					case EAction.Invert: {
						Controller.PerformAction( "Invert", Vector2.Zero );
						DelayNextInversion( world );
					} break;

					default: {
						Logger.LogFailure( "Unhandled action type: " + act.ActionType, false );
					} break;
				}
			}

			if ( HoldJumpTimeRemaining > 0 ) {
				Controller.PerformAction( "Jump", new Vector2( NavState.LateralDir, 0 ) );
				HoldJumpTimeRemaining	-= deltaTime;
			}
		}

		private Vector2 ComputeAimDirection( ObjectNetIDReference objRef, Vector2 defaultValue ) {
			Fighter	enemy	= objRef.Object as Fighter;
			if ( null == enemy ) {
				return defaultValue;
			}
			return ComputeAimDirection( enemy, defaultValue );
		}

		/// <summary>
		/// Leads the remembered target by the controller's projectile travel time and converts the
		/// result to this fighter's local space. It then rotates it by a random error within
		/// ±CurrentAimingLooseness degrees: Normal's 15 allows up to ±15°.
		/// </summary>
		private Vector2 ComputeAimDirection( Fighter enemy, Vector2 defaultValue ) {
			KnowledgeOfFighter	knowledge	= GetKnowledge( enemy, MemoryReadIndex );
			if ( !knowledge.IsValid() ) {
				return defaultValue;
			}

			Vector2	predictedCenter	= knowledge.Center + knowledge.Velocity * Controller.GetProjectileTravelTime( knowledge.Center, knowledge.Velocity );
			Vector2	diff			= predictedCenter - ThisFighter.GetCenter();
			Vector2	localDir		= Vector2.TransformNormal( diff, ThisFighter.GetInvTransform() );
			if ( 0 == localDir.LengthSquared() ) {
				return defaultValue;
			}
			localDir.Normalize();

			float	aimError	= (float)( CurrentAimingLooseness * ( MiscMath.DeterministicRandDouble() * 2 - 1 ) );
			aimError			= (float)( aimError * Math.PI / 180 );
			Matrix	rotation	= Matrix.CreateRotationZ( aimError );
			localDir			= Vector2.TransformNormal( localDir, rotation );
			return localDir;
		}

		/// <summary>
		/// The cooldown never shrinks, and it runs both when an air action is enqueued and when it
		/// executes.
		/// </summary>
		private void DelayNextInversion( GameWorld world ) {
			double	nextTime			= world.CurrentTime + InversionCooldownTime;
			NextAllowableAirActionTime	= Math.Max( NextAllowableAirActionTime, nextTime );
			LastInversionTime			= world.CurrentTime;
		}

		/// <summary>
		/// The melee cooldown is a random point between the focused and unfocused reaction times
		/// after now, and never shrinks.
		/// </summary>
		private void DelayNextMeleeAttack( GameWorld world ) {
			double	nextTime		= world.CurrentTime + MiscMath.Lerp( CurrentFocusedReactionTime, CurrentUnfocusedReactionTime, MiscMath.DeterministicRandDouble() );
			NextAllowableMeleeTime	= Math.Max( NextAllowableMeleeTime, nextTime );
		}

		/// <summary>
		/// The same random cooldown as melee, for projectiles.
		/// </summary>
		private void DelayNextProjectileAttack( GameWorld world ) {
			double	nextTime			= world.CurrentTime + MiscMath.Lerp( CurrentFocusedReactionTime, CurrentUnfocusedReactionTime, MiscMath.DeterministicRandDouble() );
			NextAllowableProjectileTime	= Math.Max( NextAllowableProjectileTime, nextTime );
		}
		#endregion


		#region AI.Navigation
		/// <summary>
		/// LateralDir is -1, 0 or 1 along the fighter's Right vector in the calling code.
		/// </summary>
		struct NavigationState {
			public Vector2		TargetLocation;				///< The world-space location of the goal
			public Vector2		NavPoint;					///< The intermediate arena navigation point for reaching the goal
			public Arena.CollisionBlock	WaypointBlock;			///< The collision mesh surface where the current waypoint exists
			public int			WaypointEdge;				///< The surface mesh edge where the current waypoint exists
			public float		LateralDir;					///< The direction the character should be moving
			public int			ActiveFrameCount;			///< How many frames the lateral direction has been active
		}

		/// <summary>
		/// A ring of the last 5 navigation states, indexed by WaypointHistoryCount modulo its
		/// length.
		/// </summary>
		NavigationState[]		WaypointHistory				= new NavigationState[5];	///< The state at certain periods of time in the past, used to help detect navigation loops
		int						WaypointHistoryCount				= 0;		///< How many waypoints have been saved in the history

		double					NavStateUpdatePeriod		= 2.0f;		///< How far apart the waypolints should be updated
		double					CloseToExitingNavStateUpdatePeriod = 0.10f;	///< How far apart the waypolints should be updated when the character is close to entering the exit point
		double					ReversalEndTime						= 0;		///< The time when the character should stop considering himself reversed, ala surface mesh wrapping
		double					LastWaypointUpdateTime				= 0;		///< The last real-time since we updated our waypoint
		ObjectNetIDReference		_LastKiller;				///< The fighter who most recently killed this AI, or null if not yet killed
		double					LastDeathTime;				///< The time of the most recent death
		double					LastKillTime;				///< The time of the most recent kill
		double					LastAttackTime;				///< The time of the most recent attack
		double					LastReactionTighteningTime;	///< The time of the most recent reaction tightening event

		bool					bEnabled;					///< Whether or not the brain is enabled.
		FighterController		Controller;					///< A reference to the fighter's controller
		public AICharacter		Character;					///< A copy of the AI character data used by this brain
		NavigationState			NavState;					///< The current navigation state for this character

		/// <summary>
		/// Public so an IGoalChooser or other code can request re-choices.
		/// </summary>
		public bool				bChooseShortTermGoal		= false;	///< Whether the brain should explicitly choose a short-term goal next update
		public bool				bChooseHighLevelGoal		= false;	///< Whether the brain should explicitly choose a high-level goal next update
		public bool				bChooseSubGoal				= false;	///< Whether the brain should explicitly choose a sub goal next update
		public bool				bAutoAimAllowed				= false;	///< Whether the difficulty level allows auto-aiming
		IGoalChooser			CustomGoalChooser;						///< Used to allow mutators and game types to dictate the short-term goal contextually on a per-brain basis

		/// <summary>
		/// A direction change is allowed only after the cooldown expires, or at any time while the
		/// fighter is stopped.
		/// </summary>
		private void TrySetLateralDir( GameWorld world, float lateralDir, float cooldown = 1.0f ) {
			if ( world.CurrentTime > NextAllowableLateralDirChangeTime || 0 == NavState.LateralDir ) {
				SetLateralDir( world, lateralDir, cooldown );
			}
		}

		/// <summary>
		/// Sets the direction unconditionally and restarts the cooldown (1 s unless given).
		/// </summary>
		private void SetLateralDir( GameWorld world, float lateralDir, float cooldown = 1.0f ) {
			NavState.LateralDir					= lateralDir;
			NextAllowableLateralDirChangeTime	= world.CurrentTime + cooldown;
		}

		/// <summary>
		/// Probes 2 bounding radii sideways. A stopped fighter probes a random side and, when that
		/// side is dangerous, starts moving the opposite way.
		/// </summary>
		private void AvoidHazards( GameWorld world ) {
			float	lateralDir	= NavState.LateralDir;
			if ( 0 == lateralDir ) {
				lateralDir	= MiscMath.DeterministicRand( 10 ) > 5 ? 1 : -1;
			}

			Vector2			probe	= ThisFighter.GetCenter() + ThisFighter.Right * ( lateralDir * 2 * ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Radius );
			CollisionResult	result	= TraceLine( world, probe );
			if ( null != result.ArenaResult.Block && result.ArenaResult.Block.DoesDamage() ) {
				SetLateralDir( world, -lateralDir, 1 );
			}
		}

		/// <summary>
		/// Projects the target onto the waypoint edge, clamped to the edge. The waypoint counts as
		/// reached when the fighter is within the bounding radius of the sub-goal object, or its
		/// own radius when the object has no mesh.
		/// </summary>
		private bool IsWaypointReached() {
			if ( null == NavState.WaypointBlock ) {
				return false;
			}

			Matrix		transform	= NavState.WaypointBlock.GetTransform();
			Vector3[]	points		= NavState.WaypointBlock.CollisionMesh.Points;
			Vector3		edgeStart	= Vector3.Transform( points[NavState.WaypointEdge], transform );
			Vector3		edgeEnd		= Vector3.Transform( points[( NavState.WaypointEdge + 1 ) % points.Length], transform );
			Vector3		edge		= edgeEnd - edgeStart;
			float		edgePos		= Fighter.ComputeEdgePosition( NavState.TargetLocation, new Vector2( edge.X, edge.Y ), edgeStart, edgeEnd );
			edgePos					= MiscMath.Clamp( edgePos, 0.0f, 1.0f );
			Vector3		waypoint	= Vector3.Lerp( edgeStart, edgeEnd, edgePos );
			Vector2		toWaypoint	= new Vector2( waypoint.X, waypoint.Y ) - ThisFighter.Position;
			float		distSq		= toWaypoint.LengthSquared();

			ScriptableObject	goalObj		= SubGoal.Object.Object;
			ScriptableObject	sizeObj		= ( null != goalObj && null != goalObj.CollisionMesh ) ? goalObj : ThisFighter;
			float				reachRadius	= sizeObj.CollisionMesh.WorldSpaceBoundingSphere.Radius;
			if ( distSq < reachRadius * reachRadius ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Decides how to climb toward a target above. Jump height is 2.5 radii, tripled for exit
		/// points: a radius of 1 gives 2.5 or 7.5. The target counts as steep when its height above
		/// exceeds both the radius and half the horizontal gap.
		/// </summary>
		private void OnWaypointReached( GameWorld world ) {
			float	fighterRadius	= ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Radius;
			Vector2	center			= ThisFighter.GetCenter();
			Vector2	toTarget		= NavState.TargetLocation - center;
			float	heightAbove		= Vector2.Dot( toTarget, -ThisFighter.GravityDirection );
			float	horzDist		= Math.Abs( Vector2.Dot( toTarget, ThisFighter.Right ) );
			bool	bExitPointGoal	= null != ( SubGoal.Object.Object as ExitPoint );
			float	jumpHeight		= 2.5f * fighterRadius;
			float	exitJumpHeight	= jumpHeight * 3;
			float	maxJumpHeight	= bExitPointGoal ? exitJumpHeight : jumpHeight;

			if ( heightAbove > 0 ) {
				bool	bSteep				= heightAbove > Math.Max( fighterRadius, 0.5f * horzDist );
				bool	bNavPointVisible	= HasLineOfSight( world, NavState.NavPoint );
				// Inverts when the target is too high or its nav point is hidden, and the climb is
				// steep or a 30% roll passes. Exit points with actions disabled get a jump instead
				// when inverting would lead into damage.
				if ( ( heightAbove > maxJumpHeight || !bNavPointVisible ) && ( bSteep || MiscMath.DeterministicRandDouble() > 0.7f ) ) {
					if ( world.CurrentTime - LastInversionTime > 0.1 ) {
						ExitPoint	exitPoint	= SubGoal.Object.Object as ExitPoint;
						if ( null == exitPoint ) {
							exitPoint	= ShortTermGoal.Object.Object as ExitPoint;
						}
						EAction	action	= EAction.Invert;
						if ( null != exitPoint && !exitPoint.AreActionsEnabled() && WouldAirActionLeadToDamageBlock( world ) ) {
							action	= EAction.Jump;
						}
						EnqueueAction( world, world.CurrentTime + 0.05f, action, Vector2.Zero, null );
					}
					return;
				}

				if ( bSteep && bNavPointVisible ) {
					EnqueueAction( world, world.CurrentTime, EAction.Jump, Vector2.Zero, null );
				}
				return;
			}

			// Not above and still farther than one radius away: the waypoint is recomputed unless
			// the fighter is at a ledge. Close enough ends the sub-goal, except for kill goals.
			if ( toTarget.LengthSquared() > fighterRadius * fighterRadius ) {
				if ( !IsAtLedge() ) {
					UpdateWaypoint( world );
				}
				return;
			}

			if ( EShortTermGoal.KillTarget != SubGoal.Goal ) {
				if ( EShortTermGoal.EvadeIndividual == SubGoal.Goal ) {
					SetLateralDir( world, 0, 0 );
				}
				QueueSubGoalChoice();
			}
		}

		/// <summary>
		/// Walks up to 50 edges from the current running edge in the movement direction. It stops
		/// once the next vertex is beyond 1.5 radii of the fighter (after the first edge), and
		/// reports a ledge if any edge checked is too steep down.
		/// </summary>
		private bool IsAtLedge() {
			Fighter					character	= ThisFighter;
			int						currentEdge	= character.CurrentRunningEdge;
			Arena.CollisionBlock	surface		= character.CurrentRunningSurface;
			if ( null == surface ) {
				return false;
			}

			Vector3[]	points			= surface.CollisionMesh.Points;
			Matrix		invTransform	= surface.GetInvTransform();
			bool		bMovingRight	= NavState.LateralDir >= 0;
			int			edgeStep		= bMovingRight ? -1 : 1;
			bool		bReversed		= !bMovingRight;
			Vector3		localPos		= Vector3.Transform( new Vector3( character.Location, 0 ), invTransform );
			float		searchDist		= 1.5f * character.CollisionMesh.WorldSpaceBoundingSphere.Radius;
			float		searchDistSq	= searchDist * searchDist;

			int			maxEdges		= Math.Min( points.Length, 50 );
			for ( int i = 0; i < maxEdges; i++ ) {
				int		offset		= i * edgeStep;
				int		edgeIndex	= ( currentEdge + offset + points.Length ) % points.Length;
				int		vertIndex	= ( currentEdge + offset + edgeStep + points.Length ) % points.Length;
				Vector3	toVert		= points[vertIndex] - localPos;
				if ( i > 0 && toVert.LengthSquared() > searchDistSq ) {
					break;
				}
				if ( Fighter.EEdgeRunnability.TooSteepDown == character.GetNextEdgeRunnability( surface, edgeIndex, bReversed ) ) {
					return true;
				}
			}
			return false;
		}

		private void TryInvert( GameWorld world, double delay ) {
			TryAirAction( world, EAction.Invert, delay );
		}

		/// <summary>
		/// Refused during the air cooldown, while airborne under the inversion lock, or when a
		/// trace overhead hits a damaging block.
		/// </summary>
		private void TryAirAction( GameWorld world, EAction action, double delay ) {
			Logger.Assert( EAction.Invert == action || EAction.Jump == action, "invalid air action", false );
			if ( world.CurrentTime < NextAllowableAirActionTime ) {
				return;
			}
			if ( EAction.Invert == action && bDisallowInversionUntilLanded && Fighter.EGroundInteractionState.Airbourne == ThisFighter.GroundState ) {
				return;
			}
			if ( WouldAirActionLeadToDamageBlock( world ) ) {
				return;
			}
			EnqueueAction( world, world.CurrentTime + delay, action, Vector2.Zero, null );
		}

		/// <summary>
		/// Three traces 100 units against gravity: straight up, 5 units right and 5 units left. The
		/// offset accumulates +5 then -10.
		/// </summary>
		private bool WouldAirActionLeadToDamageBlock( GameWorld world ) {
			Vector2			offset	= -ThisFighter.GravityDirection * 100;
			Vector2			target	= ThisFighter.GetCenter() + offset;
			CollisionResult	result	= TraceLine( world, target );
			if ( null != result.ArenaResult.Block && result.ArenaResult.Block.DoesDamage() ) {
				return true;
			}

			offset	+= ThisFighter.Right * 5;
			target	= ThisFighter.GetCenter() + offset;
			result	= TraceLine( world, target );
			if ( null != result.ArenaResult.Block && result.ArenaResult.Block.DoesDamage() ) {
				return true;
			}

			offset	+= ThisFighter.Right * -10;
			target	= ThisFighter.GetCenter() + offset;
			result	= TraceLine( world, target );
			if ( null != result.ArenaResult.Block && result.ArenaResult.Block.DoesDamage() ) {
				return true;
			}
			return false;
		}

		private bool IsAirActionEnqueued() {
			for ( int i = 0; i < ActionQueue.Count; i++ ) {
				EAction	actionType	= ActionQueue[i].ActionType;
				if ( EAction.Invert == actionType || EAction.Jump == actionType ) {
					return true;
				}
			}
			return false;
		}

		private void ClearWaypoint() {
			NavState.WaypointBlock	= null;
			NavState.WaypointEdge	= 0;
		}

		/// <summary>
		/// On a surface the waypoint is rebuilt and stamped. In the air the waypoint is dropped and
		/// the fighter steers straight at the target once the cooldown allows; the stamp is not
		/// updated then.
		/// </summary>
		private void UpdateWaypoint( GameWorld world ) {
			if ( Fighter.EGroundInteractionState.Running == ThisFighter.GroundState ) {
				ComputeWaypoint( world );
				LastWaypointUpdateTime	= world.CurrentTime;
				return;
			}

			if ( null != NavState.WaypointBlock ) {
				ClearWaypoint();
			}
			if ( world.CurrentTime > NextAllowableLateralDirChangeTime ) {
				ComputeAirbourneLateralDir( world );
			}
		}

		/// <summary>
		/// Aims horizontally at the target unless it is within one radius, in which case it stops.
		/// Either way there is no cooldown.
		/// </summary>
		private void ComputeAirbourneLateralDir( GameWorld world ) {
			Vector3	center		= ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Center;
			Vector2	toTarget	= NavState.TargetLocation - new Vector2( center.X, center.Y );
			float	horzDist	= Vector2.Dot( toTarget, ThisFighter.Right );
			if ( Math.Abs( horzDist ) > ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Radius ) {
				SetLateralDir( world, Math.Sign( horzDist ), 0 );
			} else {
				SetLateralDir( world, 0, 0 );
			}
		}

		/// <summary>
		/// Targets the surface edge closest to the nav-adjusted target and takes the shorter way
		/// around the surface, reversed while ReversalEndTime is in the future.
		/// </summary>
		private void ComputeWaypoint( GameWorld world ) {
			NavState.WaypointBlock	= ThisFighter.CurrentRunningSurface;
			int		currentEdge		= ThisFighter.CurrentRunningEdge;
			float	fighterRadius	= ThisFighter.CollisionMesh.WorldSpaceBoundingSphere.Radius;
			Vector3	bestEdgeTargetPoint;
			int		targetEdge		= ScanForBestNavigationTargetEdgeOnSurface( ThisFighter, NavState.WaypointBlock, currentEdge, fighterRadius, out bestEdgeTargetPoint );
			if ( -1 == targetEdge ) {
				Logger.LogFailure( "Could not find usable navigation point for fighter " + ThisFighter.CharacterDef.Asset.Name + " on block " + NavState.WaypointBlock.GetGuid(), false );
				return;
			}

			bool	bGoRight;
			FindShortestTraversalDistance( NavState.WaypointBlock, ThisFighter.Location, currentEdge, targetEdge, out bGoRight );

			bool	bReversed	= ReversalEndTime > world.CurrentTime;
			if ( bReversed ) {
				bGoRight	= !bGoRight;
			}

			bool	bUseNavPoints	= EHighLevelGoal.CaptureFlag == HighLevelGoal.Goal || EHighLevelGoal.ReturnFlag == HighLevelGoal.Goal || EHighLevelGoal.EscapeArena == HighLevelGoal.Goal;
			// When nav points are not in use and the sub-goal point is hidden, a 30% roll takes
			// the long way round. This needs the fighter not on a moving platform, the best edge
			// point hidden, and the short-term goal object hidden or absent.
			if ( null == world.TheArena.NavPoints || 0 == world.TheArena.NavPoints.Count || !bUseNavPoints ) {
				CollisionResult	result	= TraceLine( world, new Vector2( SubGoal.Point.X, SubGoal.Point.Y ) );
				if ( null != result.ArenaResult.Block ) {
					// occasionally take the long way around when the goal can't be seen
					double	roll	= MiscMath.DeterministicRandDouble();
					if ( roll > 0.7 && !IsStandingOnMovingPlatform() && !HasLineOfSight( world, new Vector2( bestEdgeTargetPoint.X, bestEdgeTargetPoint.Y ) ) ) {
						ScriptableObject	goalObj	= ShortTermGoal.Object.Object;
						if ( null == goalObj || !HasLineOfSight( world, GetObjectCenter( goalObj ) ) ) {
							bGoRight	= !bGoRight;
						}
					}
				}
			}

			NavState.WaypointEdge	= targetEdge;
			UpdateWaypointHistory();
			TrySetLateralDir( world, bGoRight ? 1 : -1, 1 );
		}

		private void UpdateWaypointHistory() {
			WaypointHistory[WaypointHistoryCount % WaypointHistory.Length]	= NavState;
			WaypointHistoryCount++;
		}

		private Vector2 GetObjectCenter( ScriptableObject obj ) {
			Vector3			center;
			CollisionMesh	mesh	= obj.CollisionMesh;
			if ( null != mesh ) {
				center	= mesh.WorldSpaceBoundingSphere.Center;
			} else {
				center	= obj.GetTransform().Translation;
			}
			return new Vector2( center.X, center.Y );
		}

		/// <summary>
		/// Walks the history newest first and answers no as soon as a stored target is more than
		/// one height from the current one. repeatCount grows when an entry repeats the one before
		/// it, starting from the queried edge. For example, two newest entries equal to the query
		/// give counts 1 then 2, and the second returns true.
		/// </summary>
		private bool IsInTightLoop( Arena.CollisionBlock surface, int edgeIndex ) {
			float					minDist		= ThisFighter.PhysicalSize.Y;
			float					minDistSq	= minDist * minDist;
			int						prevEdge	= edgeIndex;
			Arena.CollisionBlock	prevBlock	= surface;
			int						repeatCount	= 0;

			int	historyCount	= Math.Min( WaypointHistoryCount, WaypointHistory.Length );
			for ( int i = 0; i < historyCount; i++ ) {
				int		index	= ( WaypointHistoryCount - ( i + 1 ) + WaypointHistory.Length ) % WaypointHistory.Length;
				Vector2	diff	= WaypointHistory[index].TargetLocation - NavState.TargetLocation;
				if ( diff.LengthSquared() > minDistSq ) {
					return false;
				}

				int						historyEdge		= WaypointHistory[index].WaypointEdge;
				Arena.CollisionBlock	historyBlock	= WaypointHistory[index].WaypointBlock;
				if ( historyBlock == prevBlock && historyEdge == prevEdge ) {
					repeatCount++;
				}
				if ( surface == historyBlock && edgeIndex == historyEdge && 1 != repeatCount ) {
					return true;
				}
				prevEdge	= historyEdge;
				prevBlock	= historyBlock;
			}
			return false;
		}

		/// <summary>
		/// Works in surface-local space and returns the edge whose closest point is nearest the
		/// target. For large meshes it samples every points.Length / 50 vertices: 120 points give a
		/// step of 2, each segment runs from the previous sample's end vertex and is labelled with
		/// the index before its end.
		/// </summary>
		private int ScanForBestNavigationTargetEdgeOnSurface( Fighter fighter, Arena.CollisionBlock surface, int currentEdge, float fighterRadius, out Vector3 bestEdgeTargetPoint ) {
			Vector3[]	points			= surface.CollisionMesh.Points;
			Vector2		navTarget		= TryUsingNavPoint( fighter.World, new Vector3( NavState.TargetLocation, 0 ) );
			Matrix		invTransform	= surface.GetInvTransform();
			Vector2		localTarget		= Vector2.Transform( navTarget, invTransform );

			int			bestEdge		= currentEdge;
			float		bestDistSq		= float.MaxValue;
			bestEdgeTargetPoint			= new Vector3( localTarget, 0 );

			Vector3		prevPoint		= points[0];
			int			step			= Math.Max( points.Length / 50, 1 );
			for ( int i = 0; i < points.Length; i += step ) {
				int		nextIndex		= ( i + 1 ) % points.Length;
				Vector3	nextPoint		= points[nextIndex];
				Vector3	edge			= nextPoint - prevPoint;
				float	edgePos			= Fighter.ComputeEdgePosition( localTarget, new Vector2( edge.X, edge.Y ), prevPoint, nextPoint );
				edgePos					= MiscMath.Clamp( edgePos, 0.0f, 1.0f );
				Vector3	closestPoint	= Vector3.Lerp( prevPoint, nextPoint, edgePos );
				Vector2	diff			= localTarget - new Vector2( closestPoint.X, closestPoint.Y );
				float	distSq			= diff.LengthSquared();
				if ( distSq < bestDistSq ) {
					bestEdge			= ( nextIndex - 1 + points.Length ) % points.Length;
					bestDistSq			= distSq;
					bestEdgeTargetPoint	= closestPoint;
				}
				prevPoint	= nextPoint;
			}

			// The best point is converted back to world space for the visibility test in
			// ComputeWaypoint.
			bestEdgeTargetPoint	= Vector3.Transform( bestEdgeTargetPoint, surface.GetTransform() );
			return bestEdge;
		}

		/// <summary>
		/// Compares the walk toward higher vertex indices with the walk toward lower ones. The
		/// shorter higher-index walk sets bGoRight false.
		/// </summary>
		private float FindShortestTraversalDistance( Arena.CollisionBlock surface, Vector2 startingLocation, int startingEdge, int targetEdge, out bool bGoRight ) {
			Vector3[]	points			= surface.CollisionMesh.Points;
			Matrix		invTransform	= surface.GetInvTransform();
			Vector2		localStart		= Vector2.Transform( startingLocation, invTransform );
			Vector2		localTarget		= Vector2.Transform( NavState.TargetLocation, invTransform );

			float		forwardDist		= ComputeSurfaceTravelDistance( points, localStart, localTarget, startingEdge + 1, targetEdge, 1 );
			float		backwardDist	= ComputeSurfaceTravelDistance( points, localStart, localTarget, startingEdge, targetEdge, -1 );
			if ( forwardDist < backwardDist ) {
				bGoRight	= false;
				return forwardDist;
			}
			bGoRight	= true;
			return backwardDist;
		}

		/// <summary>
		/// Sums path length from the start through successive vertices until the target edge. There
		/// it stops at the target's closest point if that lies ahead along the edge, and otherwise
		/// keeps wrapping. The walk is capped at min(vertex count, 100) steps. Higher-index walks
		/// label an edge by its end vertex minus one; lower-index walks use the vertex itself.
		/// </summary>
		private static float ComputeSurfaceTravelDistance( Vector3[] blockVerts, Vector2 startingLocation, Vector2 targetLocation, int startingVert, int targetEdge, int incrementDir ) {
			int		edgeOffset		= incrementDir > 0 ? -1 : 0;
			float	totalDist		= 0;
			Vector3	prevVert		= blockVerts[( startingVert - incrementDir + blockVerts.Length ) % blockVerts.Length];
			Vector3	prevLocation	= new Vector3( startingLocation, 0 );
			int		maxSteps		= Math.Min( blockVerts.Length, 100 );

			for ( int offset = 0; Math.Abs( offset ) <= maxSteps; offset += incrementDir ) {
				int		vertIndex	= ( startingVert + offset + blockVerts.Length ) % blockVerts.Length;
				Vector3	vert		= blockVerts[vertIndex];
				Vector3	edge		= vert - prevVert;
				bool	bTargetEdge	= ( vertIndex + edgeOffset + blockVerts.Length ) % blockVerts.Length == targetEdge;
				if ( bTargetEdge ) {
					float	edgePos		= Fighter.ComputeEdgePosition( targetLocation, new Vector2( edge.X, edge.Y ), prevVert, vert );
					edgePos				= MiscMath.Clamp( edgePos, 0.0f, 1.0f );
					Vector3	targetPoint	= Vector3.Lerp( prevVert, vert, edgePos );
					if ( Vector3.Dot( targetPoint - prevLocation, edge ) >= 0 ) {
						vert	= targetPoint;
					} else {
						bTargetEdge	= false;
					}
				}

				totalDist		+= ( vert - prevLocation ).Length();
				prevVert		= vert;
				prevLocation	= vert;
				if ( bTargetEdge ) {
					break;
				}
			}
			return totalDist;
		}
		#endregion


		#region AI.CombatNavigation
		/// <summary>
		/// While above zero, PerformActions keeps holding Jump and counts this down by the frame
		/// time.
		/// </summary>
		float					HoldJumpTimeRemaining				= 0;		///< How long to continue using the directional jump action

		double					NextAllowableMeleeTime				= 0;		///< The earliest time the AI can consider firing a melee attack
		double					NextAllowableProjectileTime			= 0;		///< The earliest time the AI can consider firing a projectile attack


		double					LastInversionTime					= 0;		///< The last real-time this character inverted
		double					NextAllowableAirActionTime			= 0;		///< The earliest time the AI can consider inverting or jumping
		double					NextAllowableLateralDirChangeTime	= 0;		///< The earliest time the AI is allowed to change its leternal direction
		bool					bDisallowInversionUntilLanded		= false;	///< Whether or not the AI is prohibited from inverting until it lands

		bool					bUseScissors		= false;	///< Whether the AI should prefer to use scissors
		bool					bUseInk				= false;	///< Whether the AI should prefer to use ink bombs

		/// <summary>
		/// Created in InitMemory; the read index trails the write index by about MemoryDelay.
		/// </summary>
		DynamicArray<WorldKnowledge>		Memory						= null;			///< The accumulated knowledge about the world, kind of a sliding window
		double					LastMemoryUpdateTime			= 0;
		int						MemoryWriteIndex				= 0;			///< The index to write new knowledge into in the memory
		int						MemoryReadIndex					= 0;			///< The index to read to compare against for the most recent known knowledge

		DynamicArray<int>		TempIntArray				= new DynamicArray<int>( 16 );		///< A temporary int array used to avoid unnecessary reallocation
		/// <summary>
		/// Wraps modulo the current nav point count, so a changed count restarts the sweep at a
		/// valid index.
		/// </summary>
		int						NavPointVisibilityUpdateIndex	= 0;		///< When updating whether nav points are visible one at a time, this is the index of the last nav point updated
		DynamicArray<bool>		NavPointVisible					= new DynamicArray<bool>();				///< Whether the nav point at that index is visible from the fighter's current location
		#endregion
	}

}
