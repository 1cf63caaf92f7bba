/*
 * Runs capture the flag on top of team deathmatch, with one flag per team kept in Flags and
 * indexed by the team value. Flags are created on the first round, then moved back to a spawn
 * point at the start of each round and each replay. Each Update respawns any flag that has been
 * inactive for FlagRespawnDelay, updates the active flags and records every flag's state for
 * replay. The take, drop, return and capture handlers play a sound, notify AI and write a replay
 * event; during playback the replay handlers rebuild flags and re-run those events instead of
 * spawning them live. The HUD pass gives carriers a stronger glow and shows a timed hint when a
 * carrier reaches home while their own flag is away.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Audio;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.UI;
using Inversion2D.GameLaunching;

namespace Inversion2D
{
	// ==========================================================================
	//		CaptureTheFlag
	//			Two teams steal flags from the opposing team and return
	//			them to their base. First to achieve set flag capture
	//			number wins.
	//
	public class CaptureTheFlagGameType : TeamDeathmatchGameType
	{
		// ==========================================================================
		//		FlagInfo
		//			Specialized data structure to hold all relevant bits for the flag
		//
		public struct FlagInfo
		{
			/// <summary>
			/// The flag object, which is reused for the whole match and activated or deactivated
			/// rather than recreated.
			/// </summary>
			public CapturableFlag Flag;
			/// <summary>
			/// Home point that the flag respawns at; AssignSpawnPoint chooses it again on every
			/// reset.
			/// </summary>
			public SpawnPoint SpawnPoint;
			/// <summary>
			/// Ink pot drawn at the home point; it is cleared and rebuilt whenever a new spawn
			/// point is assigned.
			/// </summary>
			public GameSprite HomeSprite;
			/// <summary>
			/// Last time the flag was seen active; respawn timing counts from this value, and
			/// ResetFlags sets it back to zero.
			/// </summary>
			public double LastActiveTime;
			/// <summary>
			/// Index where AssignSpawnPoint starts scanning the arena's spawn points, so repeated
			/// resets can move the flag to a different point.
			/// </summary>
			public int RandomSpawnPointOffset;
		}
		/// <summary>
		/// Sound library that the flag take, drop, return, capture and spawn events play from.
		/// </summary>
		private AssetReference<SoundLibrary> CTFSounds;

		public CaptureTheFlagGameType( GameLaunchParameters launchParams ) : base( launchParams )
		{
			CTFSounds = new AssetReference<SoundLibrary>( AssetLoader.LoadAsset<SoundLibrary>( "Presets/GameTypes/CaptureTheFlagSounds.xml" ) );

			// These values override defaults inherited from the team deathmatch base class.
			bRestrictTeamSpawnPoints = true;
			DefaultGlowAlpha = 0.3f;
			bForceGlows = true;
			AutoRespawnTime = 1.5f;

            // CTF-specific so that players won't spawn and can only stay dead for a short time.
            MinRespawnWait = 1.5f;
			// Prevent regular winner sound since CTF plays capture sound
			VictoryStingSoundName = null;

			// Start flags spawning without delay
			InitialSpawnDelay = 0.0f;
		}

		/// <summary>
		/// Supplies the CTF rule set in place of the base rules.
		/// </summary>
		protected override GameRules CreateRules()
		{
			return new CTFGameRules();
		}

		/// <summary>
		/// The hint text is created lazily in UpdateDirections, so it may still be null here.
		/// </summary>
		public override void Destroy( GameWorld world )
		{
			base.Destroy( world );
			if( ReturnYourFlagText != null )
			{
				ReturnYourFlagText.Destroy();
			}
		}

		protected override void BeginReplay( GameWorld world )
		{
			// ResetFlags drops flags from all fighters and moves them home before the base class
			// starts the replay.
			ResetFlags( world );
			for( int FlagIndex = 0; FlagIndex < Flags.Count; ++FlagIndex )
			{
				CapturableFlag Flag = Flags[ FlagIndex ].Flag;
				if( Flag.IsActive() && !Flag.IsPendingDeactivation() )
				{
					Flag.Deactivate( world );
				}
			}

			base.BeginReplay( world );
		}

		/// <summary>
		/// The team value is used directly as the index into Flags, so this only works after
		/// CreateFlags has run.
		/// </summary>
		public CapturableFlag GetFlag( int team )
		{
			return Flags[ team ].Flag;
		}


		public void OnFlagTaken( GameWorld world, EFighterTeam team, Fighter thief )
		{
			CTFSounds.Asset.PlayRandomSound( "FlagTaken" );

			// Ground flags have layer -1.  They need to be above that.  Thief should also
			// be above them, so using the same value for him should be fine.
			Flags[ (int)team ].Flag.SetLayer( 254 );

			// FlagInfo is a struct, so this is a copy; it is only read here.
			FlagInfo info = Flags[ (int)team ];
			world.TheGameType.BroadcastAIEvent( world, AIBrain.EEvent.FlagTaken, info.Flag );

			// The thief is recorded so that playback can pass it back into this method through
			// HandleFlagEvent.
			world.TheReplaySystem.WriteFlagEvent( ReplaySystem.EFlagEventType.Take, null, team, thief );
		}

		public void OnFlagDropped( GameWorld world, EFighterTeam team )
		{
			CTFSounds.Asset.PlayRandomSound( "FlagDropped" );

			FlagInfo info = Flags[ (int)team ];
			world.TheGameType.BroadcastAIEvent( world, AIBrain.EEvent.FlagDropped, info.Flag );

			world.TheReplaySystem.WriteFlagEvent( ReplaySystem.EFlagEventType.Drop, null, team );
		}

		public void OnFlagReturned( GameWorld world, EFighterTeam team )
		{
			CTFSounds.Asset.PlayRandomSound( "FlagReturned" );
			// Hides the "return your flag" hint at once, because its condition no longer holds.
			ReturnYourFlagRemainingVisibleTime = 0.0f;

			FlagInfo info = Flags[ (int)team ];
			world.TheGameType.BroadcastAIEvent( world, AIBrain.EEvent.FlagReturned, info.Flag );

			world.TheReplaySystem.WriteFlagEvent( ReplaySystem.EFlagEventType.Return, null, team );
		}

		public void OnFlagCaptured( GameWorld world, EFighterTeam team, Fighter capturer )
		{
			CTFSounds.Asset.PlayRandomSound( "FlagCaptured" );

			DynamicArray<Player> players = world.Players;
			// Every fighter on the capturing team, not only the capturer, gets a glow flare that
			// starts at the current time; empty player slots are skipped.
			for( int i = 0; i < players.Count; ++i )
			{
				Player player = players[i];
				if( player != null )
				{
					Fighter fighter = players[ i ].Fighter;
					if( null != fighter && fighter.GetTeam() == (int)team )
					{
						SetGlowFlare( fighter, world.CurrentTime, 0.35, 2.0 );
					}
				}
			}

			FlagInfo info = Flags[ (int)team ];
			world.TheGameType.BroadcastAIEvent( world, AIBrain.EEvent.FlagCaptured, info.Flag );

			world.TheReplaySystem.WriteFlagEvent( ReplaySystem.EFlagEventType.Capture, null, team, capturer );
		}

		public override void BeginRound( GameWorld world, UserInterface UI )
		{
			// Flags are created only once, on the first round; later rounds reuse them and only
			// reset them.
			if( Flags.Count == 0 )
			{
				CreateFlags( world );
			}
			ResetFlags( world );

			// The creation events are written after the reset, so they carry each flag's newly
			// assigned spawn point.
			base.BeginRound( world, UI );

			// Write initial flag creation events to replay
			world.TheReplaySystem.WriteFlagCreationEvent( (int)EFighterTeam.Blue, Flags[ (int)EFighterTeam.Blue ] );
			world.TheReplaySystem.WriteFlagCreationEvent( (int)EFighterTeam.Red, Flags[ (int)EFighterTeam.Red ] );
		}
		/// <summary>
		/// Rebuilds a recorded flag during playback, creating it when the slot is missing or empty,
		/// and links the recorded NetID to the live flag.
		/// </summary>
		public void HandleFlagCreationPlaybackEvent( GameWorld world, ReplaySystem.FlagCreationEvent ev )
		{
			FlagInfo info;
			if( ev.FlagIndex >= Flags.Count || Flags[ ev.FlagIndex ].Flag == null )
			{
				// CreateFlag also assigns a spawn point, but the spawn point and transform are
				// overwritten just below with the recorded values.
				info = CreateFlag( world, ev.Team );
			}
			else
			{
				info = Flags[ ev.FlagIndex ];
			}

			info.Flag.SetTransform( ev.Transform );
			info.SpawnPoint = world.TheArena.GetSpawnPoint( ev.SpawnPointGUID );

			// Grows Count so the assignment on the next line lands inside the array; for example,
			// index 1 with Count 0 gives Count 2.
			Flags.Count = Math.Max( Flags.Count, ev.FlagIndex + 1 );
			// FlagInfo is a struct, so the changed copy has to be stored back for the changes to
			// persist.
			Flags[ ev.FlagIndex ] = info;

			// Map Net IDs
			if( world.TheReplaySystem.HasPlaybackNetID( ev.NetID ) )
			{
				// If the NetID is already mapped, it must refer to this same flag; otherwise later
				// flag events would resolve to the wrong object.
				Logger.Assert( world.TheReplaySystem.GetPlaybackObject<CapturableFlag>( ev.NetID ) == info.Flag, "Mismatch in flag NetID" );
			}
			else
			{
				world.TheReplaySystem.MapNetID( ev.NetID, info.Flag.NetID );
			}
		}

		/// <summary>
		/// Replays one recorded flag event through the same handlers used live, and then applies
		/// the recorded transform.
		/// </summary>
		public void HandleFlagEvent( GameWorld world, CapturableFlag flag, Fighter capturer, ReplaySystem.FlagEvent ev )
		{
			if( ev.EventType == ReplaySystem.EFlagEventType.Spawn )
			{
				// Spawn events read the team from the flag, so flag must be non-null for this
				// event type; the other types use ev.Team.
				DoFlagSpawn( world, (int)flag.Team );
			}
			else if( ReplaySystem.EFlagEventType.Take == ev.EventType )
			{
				OnFlagTaken( world, ev.Team, capturer );
			}
			else if( ReplaySystem.EFlagEventType.Drop == ev.EventType )
			{
				OnFlagDropped( world, ev.Team );
			}
			else if( ReplaySystem.EFlagEventType.Capture == ev.EventType )
			{
				OnFlagCaptured( world, ev.Team, capturer );
			}
			else if( ReplaySystem.EFlagEventType.Return == ev.EventType )
			{
				OnFlagReturned( world, ev.Team );
			}
			else
			{
				// An event type with no handler stops playback rather than letting it fall out of
				// sync.
				throw new NotImplementedException( "Unhandled flag event type in replay stream: " + ev.EventType );
			}

			// Applied after the handler, so the recorded position wins over anything the handler
			// set, such as DoFlagSpawn moving the flag home.
			if( flag != null )
			{
				flag.SetTransform( ev.Transform );
			}
		}

		private void CreateFlags( GameWorld world )
		{
			// Blue's entry is added first and Red's second, so the indexes must match each team's
			// integer value for Flags[(int)team] to work.
			Flags.Add( CreateFlag( world, EFighterTeam.Blue ) );
			Flags.Add( CreateFlag( world, EFighterTeam.Red ) );
		}

		private FlagInfo CreateFlag( GameWorld world, EFighterTeam team )
		{
			// Starts as an ordinary object; its position and activation are set later by
			// DoFlagSpawn or by playback.
			CapturableFlag newFlag = new CapturableFlag( team, world, 0 );

			FlagInfo info = new FlagInfo();
			info.Flag = newFlag;
			info.LastActiveTime = 0.0;
			AssignSpawnPoint( world, ref info );

			return info;
		}
		private static void AssignSpawnPoint( GameWorld world, ref FlagInfo info )
		{
			// Fallback used only when no flag-capable point for this team is found in the loop
			// below; in that case the home sprite is left unchanged.
			info.SpawnPoint = world.TheGameType.GetRandomSpawnPoint( world, null, true );

			// Go through spawn points until we find one that can be a Flag.
			DynamicArray<SpawnPoint> spawnPoints = world.TheArena.SpawnPoints;
			for( int i = 0; i < spawnPoints.Count; ++i )
			{
				// Wraps the scan around the list. With 5 points and offset 3, it checks indexes 3,
				// 4, 0, 1, 2. An empty list skips the loop, so the modulo never runs.
				int index = ( i + info.RandomSpawnPointOffset ) % spawnPoints.Count;
				SpawnPoint curSP = spawnPoints[ index ];

				if( ( curSP.SupportedTypeFlags & ESpawnPointSupportedType.Flag ) != 0 )
				{
					if( curSP.SupportsTeam( (int)info.Flag.Team ) )
					{
						info.SpawnPoint = curSP;
						CreateFlagHomeSprite( world, curSP, ref info );

						// 80% chance that we should use the next spawn point next time
						if( MiscMath.DeterministicRandDouble() > 0.2 )
						{
							info.RandomSpawnPointOffset = index + 1;
						}

						return;
					}
				}
			}
		}

		private static void CreateFlagHomeSprite( GameWorld world, SpawnPoint sp, ref FlagInfo info )
		{
			// Removes any previous pot, so moving the flag home point does not leave a stale
			// sprite behind.
			if( info.HomeSprite != null )
			{
				info.HomeSprite.Clear();
				info.HomeSprite = null;
			}

			Vector2 DirectionVector = new Vector2( (float)Math.Cos( sp.Angle ), (float)Math.Sin( sp.Angle ) );

			string PotContentPath = null;
			// Team 0 gets the blue pot and team 1 the red one; a point that supports both teams
			// logs a failure but still gets the blue pot.
			if( sp.SupportsTeam( 0 ) )
			{
				if( sp.SupportsTeam( 1 ) )
				{
					Logger.LogFailure( "Flag spawnpoint supports both teams. Choose one or the other." );
				}
				PotContentPath = "Props/InkPot_Blue";
			}
			else if( sp.SupportsTeam( 1 ) )
			{
				PotContentPath = "Props/InkPot_Red";
			}
			if( PotContentPath == null )
			{
				Logger.LogFailure( "Flag spawnpoint does not have team assigned" );
				// With no team, the point gets no sprite, and HomeSprite stays null.
				return;
			}
			// The pot is spawned at twice unit size, facing the spawn point's angle, on layer 255.
			info.HomeSprite = (GameSprite)world.TheArena.GetScene().SpawnAnimatingSprite( sp.Location, new Vector2( 2.0f ), DirectionVector, RenderCamera.ERenderPass.Regular, 255, null, PotContentPath, Color.White, 0.0f, false );
		}

		private void MoveFlagToSpawnPosition( int team )
		{
			SpawnPoint sp = Flags[ team ].SpawnPoint;
			// Rotates about Z by the spawn angle, then translates to the spawn location plus 0.5
			// along the rotated up axis, so the flag sits slightly off the point.
			Matrix RotateMat = Matrix.CreateRotationZ( sp.Angle );
			Matrix TranslateMat = Matrix.CreateTranslation( new Vector3( sp.Location, 0.0f ) + RotateMat.Up * 0.5f );
			Flags[ team ].Flag.SetTransform( RotateMat * TranslateMat );

			// Draw the flag just below its home sprite
			CapturableFlag flag = Flags[ team ].Flag;
			// The pot is on layer 255, so the flag gets layer 254.
			flag.SetLayer( Flags[ team ].HomeSprite.Layer - 1u );
		}

		
		private void ResetFlags( GameWorld world )
		{
			DynamicArray<Fighter> Fighters = world.CollisionWorld.Fighters;
			for( int Index = 0; Index < Fighters.Count; ++Index )
			{
				// Strips flags from every fighter before the flags are deactivated and moved home.
				CapturableFlag.DropFlags( Fighters[ Index ], true );
			}

			for( int TeamIndex = 0; TeamIndex < Flags.Count; ++TeamIndex )
			{
				// Flags already pending deactivation are left alone instead of being deactivated a
				// second time.
				if( Flags[ TeamIndex ].Flag.IsActive() && !Flags[ TeamIndex ].Flag.IsPendingDeactivation() )
				{
					Flags[ TeamIndex ].Flag.Deactivate( world );
				}
				// Flags.Data is written through so the stored struct changes; with zero here, the
				// flag becomes eligible to respawn once currentTime reaches FlagRespawnDelay.
				Flags.Data[ TeamIndex ].LastActiveTime = 0.0;

				// The spawn point is picked again, so the home point, and with it the pot, can
				// change from round to round.
				AssignSpawnPoint( world, ref Flags.Data[ TeamIndex ] );
			}
		}

		
		public override void Update( GameWorld world, UserInterface UI, double currentTime, float deltaTime )
		{
			base.Update( world, UI, currentTime, deltaTime );

			// Runs before the flag updates, so a flag spawned this frame is also updated and
			// recorded in this frame.
			CheckFlagSpawning( world, currentTime, deltaTime );

			for( int FlagIndex = 0; FlagIndex < Flags.Count; ++FlagIndex )
			{
				CapturableFlag Flag = Flags[ FlagIndex ].Flag;
				if( Flag.IsActive() )
				{
					Flag.Update( world, deltaTime );
				}

				// State is recorded for every flag, including inactive ones, on every frame.
				world.TheReplaySystem.WriteFlagState( Flag );
			}
		}

		private void CheckFlagSpawning( GameWorld world, double currentTime, float deltaTime )
		{
			// After the round ends, flags stop respawning.
			if( bRoundEnded )
			{
				return;
			}

			CheckForFlagRespawn( EFighterTeam.Blue, world, currentTime, deltaTime );
			CheckForFlagRespawn( EFighterTeam.Red, world, currentTime, deltaTime );
		}

		private void CheckForFlagRespawn( EFighterTeam team, GameWorld world, double currentTime, float deltaTime )
		{
			int TeamIndex = (int)team;
			CapturableFlag Flag = Flags[ TeamIndex ].Flag;

			if( Flag.IsActive() && !Flag.IsPendingDeactivation() )
			{
				// While the flag is active this timestamp keeps moving forward, so the respawn
				// delay counts from the moment it stops being active.
				Flags.Data[ TeamIndex ].LastActiveTime = currentTime;
			}
			else if( currentTime - Flags[ TeamIndex ].LastActiveTime >= FlagRespawnDelay )
			{
				TrySpawnFlag( world, TeamIndex );
			}
		}

		private void TrySpawnFlag( GameWorld world, int teamIndex )
		{
			// During playback, spawns come only from recorded Spawn events, which prevents a live
			// spawn from doubling a replayed one.
			if( world.TheReplaySystem.IsPlayingBack() )
			{
				// Will be taken care of by playback
				return;
			}

			DoFlagSpawn( world, teamIndex );
		}

		private void DoFlagSpawn( GameWorld world, int teamIndex )
		{
			CapturableFlag Flag = Flags[ teamIndex ].Flag;
			// Because the timer has already expired, CheckForFlagRespawn keeps calling this every
			// frame until the deactivation finishes.
			if( Flag.IsPendingDeactivation() )
			{
				// Don't spawn if it hasn't fully deactivated yet.
				return;
			}

			MoveFlagToSpawnPosition( teamIndex );
			// bHome is set before activation, and UpdateDirections relies on it to tell whether
			// the flag is at home.
			Flag.bHome = true;
			Flag.Activate( world );

			CTFSounds.Asset.PlayRandomSound( "FlagSpawned" );

			// Spawns are recorded here and not in TrySpawnFlag, so playback, which calls this
			// method directly, records them as well.
			world.TheReplaySystem.WriteFlagEvent( ReplaySystem.EFlagEventType.Spawn, Flag, (EFighterTeam)teamIndex );
		}

		protected override void OnKill_Impl( GameWorld world, Fighter victim, ref DamageEvent dmgEvent )
		{
			base.OnKill_Impl( world, victim, ref dmgEvent );

			CapturableFlag attachedFlag = victim.GetAttachedObject<CapturableFlag>();
			if( attachedFlag != null )
			{
				// CTF Standard: Dying drops the flag
				OnFlagDropped( world, attachedFlag.Team );

				Fighter killer = Fighter.GetOwningFighter( dmgEvent.Source );
				if( killer != null )
				{
					// Step 1 moves to step 2 only when the killed carrier was on the other team.
					if( killer.FlagBearerAchievementStep == 1 && killer.GetTeam() != victim.GetTeam() )
					{
						killer.FlagBearerAchievementStep = 2;
					}
				}
			}

            // Go Home!  CTF Standard for kill regions (unannounced)
			Arena.CollisionBlock BlockSource = dmgEvent.Source as Arena.CollisionBlock;
			if( null != BlockSource )
			{
				if( BlockSource.DamagePerSecond.DamageAmount > 0.0f || BlockSource.InitialDamage.DamageAmount > 0.0f )
				{
					// This has to run before DropFlags below, because once the flag is dropped it
					// is no longer attached and could not be found here.
					ReturnAttachedFlag( world, victim );
				}
			}

			// Drops whatever flag is still attached; if ReturnAttachedFlag already detached it,
			// nothing remains here.
			CapturableFlag.DropFlags( victim, false );
		}

		public void ReturnAttachedFlag( GameWorld world, Fighter victim )
		{
			ScriptableObject.Attachment? Attachment = victim.GetAttachment<CapturableFlag>();
			if( Attachment.HasValue )
			{
				// Deactivating before detaching lets CheckForFlagRespawn bring the flag home after
				// FlagRespawnDelay.
				Attachment.Value.Attached.Deactivate( world );
				Attachment.Value.Attached.Detach();
			}
		}

		/// <summary>
		/// Returns the smallest squared distance from sp to anything this game type wants spawns
		/// kept away from, so a smaller value means a worse point.
		/// </summary>
		protected override float GetMinDistanceFromUndesirableSpawnNeighborsSquared( GameWorld world, Fighter fighter, SpawnPoint sp, int ignoreTeamMask )
		{
			float minDist = base.GetMinDistanceFromUndesirableSpawnNeighborsSquared( world, fighter, sp, ignoreTeamMask );

			// Don't spawn directly on the fighter (happens when a fighter death region repawns him)
			float ThisFighterDistanceSquared = ( sp.Location - fighter.Location ).LengthSquared();
			minDist = Math.Min( minDist, ThisFighterDistanceSquared );

			// Don't spawn in a spot that is going to kill another fighter turning on the spot.
			// Spot must not overlap with respawn point of another fighter or not-home flag.
			for( int FlagIndex = 0; FlagIndex < Flags.Count; ++FlagIndex )
			{
				CapturableFlag Flag = Flags[ FlagIndex ].Flag;
				SpawnPoint FlagSpawnPoint = Flags[ FlagIndex ].SpawnPoint;

				// If the flag is moved away from its spawn point, it will trigger the death region there.
				Vector3 DistanceFromSpawn = Flag.Transform.Translation - FlagSpawnPoint.Transform.Translation;
				// The check is skipped for a flag sitting within 1 unit (a squared distance of 1)
				// of its own spawn point, or for one that is inactive.
				if( Flag.IsActive() && DistanceFromSpawn.LengthSquared() > 1.0f )
				{
					Vector3 DistFromThis = Flag.Transform.Translation - sp.Transform.Translation;
					float DistSquaredFromSpawn = DistFromThis.LengthSquared();
					minDist = Math.Min( minDist, DistSquaredFromSpawn );
				}

				// Other fighters respawning may be opening up death regions if this fighter dies there.
				Vector2 DistFromFighter = FlagSpawnPoint.Location - fighter.Location;
				float DistSquaredFromFighter = DistFromFighter.LengthSquared();
				float ClearDist = world.TheArena.Properties.MinDesiredSpawnDistance;
				// Compared in squared units. For example, a MinDesiredSpawnDistance of 4 includes
				// any flag spawn within 16 squared units of the fighter.
				if( DistSquaredFromFighter <= ClearDist * ClearDist )
				{
					Vector2 DistFromThis = FlagSpawnPoint.Location - sp.Location;
					float DistSquaredFromSpawn = DistFromThis.LengthSquared();
					minDist = Math.Min( minDist, DistSquaredFromSpawn );
				}
			}

			return minDist;
		}

		/// <summary>
		/// Empty override, so the base top-player highlighting does nothing in this game type.
		/// </summary>
		public override void HighlightTopPlayers( GameWorld world, double currentSimTime, double currentRealTime )
		{
		}

		public override void UpdateHUD( GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime )
		{
			base.UpdateHUD( world, bVisible, currentSimTime, currentRealTime, deltaTime );

			// Super glow for fighters carrying flags
			DynamicArray<Fighter> Fighters = world.CollisionWorld.Fighters;
			for( int Index = 0; Index < Fighters.Count; ++Index )
			{
				Fighter TheFighter = Fighters[ Index ];
				if( TheFighter.GetAttachment<CapturableFlag>().HasValue )
				{
					// Fade in/out from baseline [glow] to high water mark [glow+superglow]
					double GlowAndSuperGlow = 2.0f * GetFlareMagnitude( TheFighter, currentRealTime );

					// Brightest baseline when moving
					float MinMoveRatio = 0.05f;
					float MaxMoveRatio = 0.1f;
					// The ratio grows with speed: standing gives 0.05, half run speed gives 0.075,
					// and run speed or faster gives 0.1.
					float MoveRatio = MiscMath.Lerp( MinMoveRatio, MaxMoveRatio, MiscMath.Clamp( TheFighter.Velocity.Length() / TheFighter.Controller.Settings.RunSpeed, 0.0f, 1.0f ) );

					// Glow gets brighter here
					SetGlowBaseline( TheFighter, GlowAndSuperGlow, MoveRatio );
				}
				else
				{
					// Make sure the fighter itself isn't overriding the settings in some questionable,
					// hand-tweaked way that would violate the rules of CTF.
					RemoveGlowBaseline( TheFighter );
				}
			}

			// Different highlights
			HighlightFighters( world, currentSimTime );

			// Victory/Feat of Strength
			UpdateGlowFlares( currentSimTime );

			UpdateDirections( world, bVisible, deltaTime );
		}




		// "Return your flag first" Section

		private GameWork.Graphics.ScreenTextControlProxy ReturnYourFlagText;
		private float ReturnYourFlagRemainingVisibleTime;
		/// <summary>
		/// Seconds the hint stays visible after it is last triggered.
		/// </summary>
		private float ReturnYourFlagVisibleDuration = 1.5f;
		/// <summary>
		/// One entry per team, indexed by the team value, with room for two entries from the start.
		/// </summary>
		private GameWork.DynamicArray<FlagInfo> Flags = new GameWork.DynamicArray<FlagInfo>( 2 );

		// How long a flag needs to be dormant before it automatically respawns
		public double FlagRespawnDelay = 0.25;

		/// <summary>
		/// Shows the hint while a carrier is touching their own flag's home and that flag is away,
		/// and fades the hint out once that stops.
		/// </summary>
		private void UpdateDirections( GameWorld world, bool bVisible, float deltaTime )
		{
			if( ReturnYourFlagText == null )
			{
				// Created on the first HUD update, then released in Destroy.
				ReturnYourFlagText = new GameWork.Graphics.ScreenTextControlProxy( world.Scene );

			}
			if( ReturnYourFlagText.Text == null )
			{
				ReturnYourFlagText.Text = "Your quill must be returned home first";
			}

			if( ReturnYourFlagRemainingVisibleTime > 0.0f )
			{
				ReturnYourFlagRemainingVisibleTime = Math.Max( ReturnYourFlagRemainingVisibleTime - deltaTime, 0.0f );
			}

			for( int Index = 0; Index < Flags.Count; ++Index )
			{
				// Only flags carried by a fighter can trigger the hint.
				Fighter FlagHolder = Flags[ Index ].Flag.AttachedTo as Fighter;
				if( FlagHolder != null )
				{
					int HolderTeam = FlagHolder.GetTeam();
					// The holder's team value indexes the holder's own flag.
					CapturableFlag OwnTeamFlag = Flags[ HolderTeam ].Flag;
					if( !OwnTeamFlag.bHome && OwnTeamFlag.IsFullyActive() )
					{
						// Could make this check more imprecise (use one spawn + one height check for example)
						// but I think it is best to use collision mesh overlap here.
						BoundingSphere ThisFighterBounds = FlagHolder.CollisionMesh.WorldSpaceBoundingSphere;

						SpawnPoint FlagSpawnPoint = Flags[ HolderTeam ].SpawnPoint;
						// The test sphere uses the carrier's radius and is raised by that radius
						// along the spawn point's up axis, so it sits on the home point rather
						// than being centred in it.
						Vector3 SpawnScreenOffset = FlagSpawnPoint.Transform.Up * ThisFighterBounds.Radius;
						BoundingSphere OwnFlagSpawnBounds = new BoundingSphere( FlagSpawnPoint.Transform.Translation + SpawnScreenOffset, ThisFighterBounds.Radius );

						if( OwnFlagSpawnBounds.Intersects( ThisFighterBounds ) )
						{
							// Each frame of overlap restarts the full duration, and one hit is
							// enough, so the loop stops here.
							ReturnYourFlagRemainingVisibleTime = ReturnYourFlagVisibleDuration;
							break;
						}
					}
				}
			}
			ReturnYourFlagText.RenderFlags.Layer = 255;
			ReturnYourFlagText.bUIcoordinates = true;

			ReturnYourFlagText.Size = new Vector2( -1.0f, 0.05f );
			// The text is centred horizontally, and its vertical position is the safe-zone border
			// plus 0.6 times its 0.05 height, which is 0.03.
			ReturnYourFlagText.Location = new Vector2( 0.5f, EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder() + 0.6f * ReturnYourFlagText.Size.Y );
			ReturnYourFlagText.Justification = GameWork.Graphics.EImageAlignment.Center;

			// Holds at 0.75 opacity, then fades over the last half second; for example, 0.25
			// seconds left gives 0.75 × 0.5 = 0.375.
			float Alpha = 0.75f * Math.Min( ReturnYourFlagRemainingVisibleTime * 2.0f, 1.0f );
			ReturnYourFlagText.Color = new Color( 1.0f, 1.0f, 1.0f, Alpha );

			ReturnYourFlagText.bVisible = bVisible && ReturnYourFlagRemainingVisibleTime > 0.0f;
		}
	}
}
