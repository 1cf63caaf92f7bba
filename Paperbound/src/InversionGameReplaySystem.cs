using System;
using System.Text;
using GameWork;
using Inversion2D.GameLaunching;
using GameWork.GameLoop;
using Inversion2D.MainLoop;
using Inversion2D.Physics;
using System.Collections.Generic;
using GameWork.Types;
namespace Inversion2D

{
    /// <summary>
    /// Replays recorded events onto the live world, keeping a map from recorded net IDs (key) to
    /// live object net IDs (value). Each frame, every recorded ID that an event touches is noted as
    /// living; at the end of the frame any mapped object not noted is vanished, removed or switched
    /// off.
    /// </summary>
    public class InversionGameReplaySystem : ReplaySystem
    {
        /// <summary>
        /// Holds recorded net IDs, never live ones. It is cleared at the start of each frame and
        /// filled by NoteReplayObject, with no duplicates.
        /// </summary>
        private DynamicArray<int> LivingNetIDs = new DynamicArray<int>(4); // List of net IDs that exist in the current frame of the replay

        public InversionGameReplaySystem(EReplayMode replayMode)
            : base(replayMode)
        {
        }

        /// <summary>
        /// The game speed is matched to ReplaySpeed before the base update runs, so events applied
        /// during this frame see the current playback rate, including negative rates when
        /// rewinding.
        /// </summary>
        public override void Update(  GameCode code, float deltaTime, bool bSimulate, bool bAllowStateEvents )
        {
            InversionGameCode ourCode = (InversionGameCode)code;

            if (ourCode.Simulation != null)
            {
                ourCode.Simulation.GameSpeedMgr.MasterTimeSpeed = ReplaySpeed;
            }

            //We used to spawn the pickups from prebirth, but we weren't always spawning the same pickup,
            //or the pickup was getting activated at the wrong time, causing desynch issues.
            //By just showing them all deactivated at the start of the match we avoid all those issues.
            if (ReplayVersion < 6)
            {
                // Replays older than version 6 spawned pickups from prebirth. Any pickup whose
                // activation time is still ahead of the playback time is deactivated here on every
                // update, not only once.
                RemovePrebirthPickups();
            }

            base.Update(code, deltaTime, bSimulate, bAllowStateEvents);
        }

        public override void BeginNewFrame()
        {
            // Only the count is reset, so the array's storage is reused from frame to frame.
            LivingNetIDs.Count = 0;
        }

        /// <summary>
        /// Runs after a frame's events have been applied. Any mapping whose recorded ID was not
        /// noted this frame is treated as gone from the recording.
        /// </summary>
        public override void SynchronizeActiveObjects()
        {
            // The loop walks backwards because RemoveProjectileFromWorld and UnmapNetID can take
            // entries out of NetIDMap during the loop.
            for (int i = NetIDMap.Count - 1; i >= 0; i--)
            {
                KeyValuePair<short, short> mapping = NetIDMap[i];
                // This is a linear scan of the living IDs, so each frame costs mappings times
                // living IDs.
                bool bAlive = FindLivingNetID(mapping, LivingNetIDs);

                GameStateObject obj = GameStateObject.GetObject(mapping.Value);

                //See if we need to kill off a fighter that died in the replay
                Fighter fighter = obj as Fighter;
                // Fighters are vanished but not unmapped, so the same recorded ID can drive the
                // fighter again when it respawns.
                if (!bAlive && fighter != null)
                {
                    //This functions like KillFighter, but leaves the fighter in a state where they can respawn at a later time
                    fighter.Vanish(World);
                }

                //See if we need to ren... I mean, deactivate a projectile
                Projectile proj = obj as Projectile;
                if (!bAlive && proj != null)
                {
                    // This also unmaps the entry, so a projectile is only removed once.
                    RemoveProjectileFromWorld(proj, mapping.Key);
                }

                //Same thing for melee weapons, in this case all we're doing is ensuring that the weapon has
                //cleaned up its attached entity associated with the owner's hand
                MeleeWeapon meleeWeapon = obj as MeleeWeapon;
                // The IsFullyActive check keeps the cleanup from running again on weapons that are
                // already inactive or pending deactivation.
                if (!bAlive && meleeWeapon != null && meleeWeapon.IsFullyActive())
                {
                    RemoveMeleeWeaponFromWorld(meleeWeapon);
                }

                // Culling pickups by liveness only applies to version 6 and later. Older replays
                // are handled by RemovePrebirthPickups in Update.
                if (ReplayVersion >= 6)
                {
                    Pickup pickup = obj as Pickup;
                    if (!bAlive && pickup != null && pickup.IsFullyActive())
                    {
                        //Pickup that is expected to not exist is still active. Just kill it.
                        pickup.Deactivate(World);
                        UnmapNetID(mapping.Key, mapping.Value);
                    }
                }

                //See if this ExitPoint needs to have its functionality turned off
                ExitPoint exit = obj as ExitPoint;
                // Exits are switched in both directions, so rewinding or seeking brings their
                // enabled state back in line with whether the recording still mentions them.
                if (exit != null)
                {
                    bool bFunctionalityEnabled = exit.IsFunctionalityEnabled();

                    if (!bAlive && bFunctionalityEnabled)
                    {
                        // Passing false matches a close that is not a success, unlike the close
                        // event, which passes the recorded success flag.
                        exit.DisableFunctionality(World, false);
                    }
                    else if (bAlive && !bFunctionalityEnabled)
                    {
                        exit.EnableFunctionality(World);
                    }
                }
            }
        }

        private void RemovePrebirthPickups()
        {
            // Update can run before a world or arena exists, so there is nothing to do then.
            if( World == null || World.TheArena == null ) { return; }
            DynamicArray<Pickup> Pickups = World.TheArena.Pickups;
            // The loop walks backwards in case DeactivatePickup removes the entry from the Pickups
            // array.
            for( int i = Pickups.Count - 1; i >= 0; i-- )
            {
                Pickup pickup = Pickups[i];
                // Only pickups whose activation lies after the current playback time are affected,
                // and the pending check stops a second deactivation being queued.
                if (pickup.ActivationTime > CurrentPlaybackTime && !pickup.IsPendingDeactivation())
                {
                    World.TheArena.DeactivatePickup(pickup, World);
                }
            }
        }

        private bool IsFullyActive(ScriptableObject obj)
        {
            return (obj.IsActive() && !obj.IsPendingDeactivation());
        }

        private static void RemoveMeleeWeaponFromWorld(MeleeWeapon weap)
        {
            Fighter owner = weap.Owner;
            // A live owner ends the attack through its own path. A dead owner cannot, so the
            // weapon finishes the attack and detaches itself from the hand.
            if (owner.IsAlive())
            {
                //This seems like a bit much to do every frame, but it's pretty cheap
                owner.StopMeleeAttack();
            }
            else
            {
                weap.FinishAttack();
                weap.Detach();
            }
        }

        /// <summary>
        /// Compares the recorded (key) side of the mapping with the recorded IDs noted this frame.
        /// </summary>
        static private bool FindLivingNetID(KeyValuePair<short, short> mapping, DynamicArray<int> IDs )
        {
            for (int i = 0; i < IDs.Count; i++)
            {
                if (mapping.Key == IDs[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks the object up and also marks its recorded ID as living. It is noted even when the
        /// lookup returns null.
        /// </summary>
        private T GetAndNoteReplayObject <T>(short netID) where T: GameStateObject
        {
            T obj = GetPlaybackObject<T>(netID);
            NoteReplayObject(netID);
            return obj;
        }

        private void NoteReplayObject(short netID)
        {
            ArrayHelpers.AddUniqueInteger(LivingNetIDs, netID);
        }

        protected override void OnEndOfStream(GameCode code)
        {
            InversionGameCode ourCode = (InversionGameCode)code;

            // Only a replay that was started in full-sim mode quits the game at the end of the
            // stream. Other modes stay on the last frame.
            if (EReplayMode.Replay == InitialMode)
            {
                ourCode.QueueExitGame();
            }
        }

        protected override void ApplyCharacterSelectionEvent(GameCode code, CharacterSelectionEvent ev)
        {
            InversionGameCode ourCode = (InversionGameCode)code;
            // Always four slots, one per player, in player order.
            string[] charDefNames = 
            {
                GetCopyOfUniqueString(ev.PlayerOneCharDef),
                GetCopyOfUniqueString(ev.PlayerTwoCharDef),
                GetCopyOfUniqueString(ev.PlayerThreeCharDef),
                GetCopyOfUniqueString(ev.PlayerFourCharDef)
            };
            ourCode.SetCharacterSelections(charDefNames);
        }

        protected override void ApplyMatchParameters(GameCode code, GameLaunchParameters parms)
        {
            InversionGameCode ourCode = (InversionGameCode)code;
            ourCode.LaunchLobby(parms);
            // Teams are reset to the game type's defaults after the lobby is launched, so they
            // come from the replayed parameters.
            ourCode.SetDefaultTeamsForGameType();
        }

        protected override void ApplyFighterCreationEvent(GameCode code, FighterCreationEvent ev)
        {
            // -1 is accepted as a valid player ID. The false argument is passed through to the
            // logger as given.
            Logger.Assert(-1 <= ev.PlayerID, "Invalid player ID in fighter creation replay event", false);
            InversionGameCode ourCode = (InversionGameCode)code;
            Inversion2DGameSimulation sim = ourCode.Simulation;
            StringBuilder charDefName = GetUniqueString(ev.CharDef);
            string strCharDef = charDefName.ToString();
            // The pooled builder is returned only after ToString has made a copy, so strCharDef
            // stays valid.
            StringHelpers.ReturnStringBuilder(charDefName);
            Fighter fighter = sim.PlaybackPlayerFighterCreation(ourCode, this, ev.PlayerID, ev.FighterNetID, strCharDef, ev.Team );
            // An existing mapping is kept, so a creation event seen again while seeking does not
            // remap the recorded ID.
            if (!HasPlaybackNetID(ev.FighterNetID))
            {
                MapNetID(ev.FighterNetID, fighter.NetID);
            }
            NoteReplayObject(ev.FighterNetID);
        }

        protected override void ApplyFighterDestructionEvent(GameCode code, FighterDestructionEvent ev)
        {
            Fighter fighter = GetPlaybackObject<Fighter>(ev.FighterNetID);
            // A recorded ID that no longer maps to a fighter has nothing to unmap.
            if (fighter == null) { return; }
            UnmapNetID(ev.FighterNetID, fighter.NetID);
        }

        protected override void ApplyFrameEvent(GameCode code, FrameEvent ev)
        {
            //Do nothing for the frame event. We just needed the trailing timestamp
        }

        protected override void ApplyKeepAliveEvent(GameCode code, KeepAliveEvent ev)
        {
            NoteReplayObject(ev.NetID);
        }

        protected override void ApplyFighterMotionEvent(GameCode code, FighterMotionEvent ev)
        {
            // The ID is noted before the null and alive checks, so a dead fighter that still sends
            // motion events is not vanished by SynchronizeActiveObjects.
            Fighter fighter = GetAndNoteReplayObject<Fighter>(ev.NetID);

            if (fighter == null)
            {
                Logger.LogFailure("ApplyFighterMotionEvent: Fighter with NetID " + ev.NetID + " not mapped in replay system");
                return;
            }

            if (!fighter.IsAlive())
            {
                //Fighter motion events may be sent after we detect a fighter is dead but before the actual death event shows up
                //logically the we should expect the death event to arrive right afterwards
                return;
            }

            EFighterMotionEvent eventType = (EFighterMotionEvent)ev.EventType;
            if (EFighterMotionEvent.Invert == eventType)
            {
                fighter.InvertGravity(fighter.World.CollisionWorld);
            }
            else if( EFighterMotionEvent.JumpRunning == eventType || EFighterMotionEvent.JumpSliding == eventType || EFighterMotionEvent.JumpAirbourne == eventType )
            {
                // The single float parameter is the floor angle for an air jump and the wall angle
                // for the other jumps. The unused angle stays 0.
                float wallAngle = 0f;
                float floorAngle = 0f;
                if (EFighterMotionEvent.JumpAirbourne == eventType)
                {
                    floorAngle = ev.FloatParameter;
                }
                else
                {
                    wallAngle = ev.FloatParameter;
                }
                fighter.Jump(wallAngle,floorAngle,fighter.Controller.Settings.JumpAccelerationTime);
            }
            else
            {
                Logger.LogFailure("Unrecognized fighter event type");
            }
        }

        protected override void ApplyFighterState(GameCode code, FighterState state)
        {
            // Same lookup, then a hard respawn when needed. States can arrive for a dead fighter
            // while seeking, and spawning at the recorded position is preferred to dropping them.
            Fighter fighter = GetAndNoteReplayObject<Fighter>(state.NetID);
            if (fighter == null)
            {
                Logger.LogFailure("ApplyFighterState: Fighter with NetID " + state.NetID + " not mapped in replay system");
                return;
            }

            float angle = UncompressAngle(state.Angle);
            if (!fighter.IsAlive())
            {
                //I think we want to allow this to go off. The replay system may get states out of order when we are rewinding/fastforwarding, particularly with death. So its better to just let the fighter respawn
                fighter.Spawn(state.Position, angle, null, World);
            }

            //Check if this state implies that the fighter has become airborne 
            //e.g. it walked off of a ledge and is now falling
            if (Fighter.EGroundInteractionState.Airbourne != fighter.GroundState)
            {
                ObjectCollisionInfo ground = fighter.GetGroundPlane();
                // Distance from the recorded position to the plane the fighter stands on. For
                // example, a plane y = 0 and a position at (3, 0.8) give 0.8, which is more than
                // 0.5, so the fighter goes airborne.
                float dist = Math.Abs( ground.Plane.DotCoordinate(new Microsoft.Xna.Framework.Vector3(state.Position, 0f)));
                if (dist > 0.5f)
                {
                    fighter.SetAirbourne();
                }
            }

            fighter.Location = state.Position;
            fighter.Right = new Microsoft.Xna.Framework.Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            // Gravity is Right turned 90 degrees clockwise. Right = (1, 0) gives gravity (0, -1).
            fighter.GravityDirection = new Microsoft.Xna.Framework.Vector2(fighter.Right.Y, -fighter.Right.X);
            fighter.Velocity2D = UncompressVectorFromAngle(state.VelocityAngle) * UncompressSpeed(state.Speed);
            // The timestep of one sixtieth of a second is fixed, so the orientation sync does not
            // depend on the real frame delta.
            fighter.SynchOrientationToGravity( 1.0f / 60.0f ); //Since we explicitly set the orientation there shouldn't be any interpolation

            float lateralMovement = UncompressNormalizedFloat(state.DesiredLateralMovement);
            fighter.DesiredLateralMovement = lateralMovement;
            // Both the fighter and its controller get the same input, so the controller's
            // per-frame handling does not overwrite the replayed movement.
            fighter.Controller.PersistentDesiredLateralMovement = lateralMovement;
            fighter.Controller.HandlePersistentMovementInput();

            // The ground state is read after the work above, since the plane test and the input
            // handling may already have changed it.
            Fighter.EGroundInteractionState currGroundState = fighter.GroundState;
            if (Fighter.EGroundInteractionState.Airbourne == (Fighter.EGroundInteractionState)state.GroundState && currGroundState != Fighter.EGroundInteractionState.Airbourne)
            {
                fighter.SetAirbourne();
            }

            
        }

        /// <summary>
        /// Returns the live projectile for a recorded ID, creating and mapping one when needed. If
        /// the type or owner does not match, the old projectile is removed and null is returned.
        /// The caller then skips this event, and the next event for the ID creates a fresh
        /// projectile.
        /// </summary>
        private Projectile GetProjectile(short projectileNetID, short ownerNetID, EProjectileType projType )
        {
            Projectile projectile;
            bool bNeedsRecreation;
            if (HasPlaybackNetID(projectileNetID))
            {
                projectile = GetAndNoteReplayObject<Projectile>(projectileNetID);
                bNeedsRecreation = ClassifyProjectile(projectile) != projType;
                if (!bNeedsRecreation)
                {
                    // A null owner is only acceptable when the recorded owner ID is 0 or negative.
                    if (projectile.Owner == null && ownerNetID > 0)
                    {
                        bNeedsRecreation = true;
                    }
                    else if( projectile.Owner != null && GetPlaybackNetID(ownerNetID) != projectile.Owner.NetID )
                    {
                        bNeedsRecreation = true;
                    }
                }

                if (bNeedsRecreation)
                {
                    RemoveProjectileFromWorld(projectile, projectileNetID);
                    return null;
                }
                else
                {
                    return projectile;
                }
            }
            else
            {
                projectile = null;
            }

            Fighter owner;
            MeleeWeapon weap;
            ProjectileWeapon gun;
            SoccerGameType soccer;
            Projectile ball;
            SoccerBall.SoccerBallData data;

            if (EProjectileType.NormalShuriken == projType || EProjectileType.Grenade == projType || EProjectileType.ShortSword == projType)
            {
                owner = GetPlaybackObject<Fighter>(ownerNetID);
                if (owner == null)
                {
                    Logger.LogFailure("GetProjectile: Fighter with NetID " + ownerNetID + " not mapped in replay system");
                    return null;
                }

                //Add any weapons that we need to the owner's inventory. Since the synchronization comes in stages it's possible 
                //that we haven't given this fighter their default weapons yet
                if (EProjectileType.ShortSword == projType)
                {
                    // Weapons may be replayed before the fighter's default loadout is given, so
                    // the melee weapons are created here on demand.
                    if (0 == owner.Inventory.MeleeWeapons.Count)
                    {
                        owner.InitMeleeWeapons();
                    }

                    weap = owner.Inventory.GetLastUsedMeleeWeapon();
                    if (null == owner.Inventory.EquippedMeleeWeapon)
                    {
                        owner.Inventory.EquipMeleeWeapon(owner, weap);
                    }

                    // The thrown sword is the projectile, so no separate spawn is needed.
                    projectile = weap.Throw(World);
                }
                else
                {
                    if (EProjectileType.NormalShuriken == projType)
                    {
                        gun = owner.Inventory.GetShootingWeapon("Shuriken") as ProjectileWeapon;
                    }
                    else
                    {
                        // The grenade comes from whatever grenade slot is equipped at the time of
                        // the replay.
                        gun = owner.Inventory.Grenades[owner.Inventory.EquippedGrenadeIndex];
                    }
                    projectile = gun.SpawnProjectile(owner, World);
                }
            }
            else if (EProjectileType.Explosion == projType)
            {
                // Returns null without mapping, so callers skip explosion states.
                return null; //explosions spawn a second event to update the projectiles I believe
            }
            else if (EProjectileType.SoccerBall == projType )
            {
                soccer = (SoccerGameType)World.TheGameType;
                ball = soccer.GetTheBall();
                if (!ball.IsAlive())
                {
                    ball.SetAlive(World, true);
                }
                SoccerBall.EnsureSoccerBallDataExists(ball);
                data = (ball.AdditionalData as SoccerBall.SoccerBallData);
                data.Reset();
                // The ball is reused, not spawned, and is never mapped, so the recorded ID stays
                // unmapped and each later event for it comes back through this branch.
                return ball;  //Explicitly bailing because we don't want to call MapNetID() to map the spawned soccer ball since the soccer ball is actually a second entity that already existed
            }
            else
            {
                // Any other type stops playback with an exception instead of being skipped.
                throw new NotImplementedException("Unhandled projectile type: " + projType);
            }

            TrailComponent trail = projectile.GetComponent<TrailComponent>();
            if (trail != null)
            {
                // A reused live object may still carry a trail from its previous life. Clearing it
                // stops a streak from the old position to the replayed one.
                trail.ClearGeometry();//We don't want any trails that happen to exist at the same ID, so clear the buffer
            }
            MapNetID(projectileNetID, projectile.NetID);
            NoteReplayObject(projectileNetID);
            return projectile;
        }

        private void ApplyStateToProjectile(Projectile proj, Microsoft.Xna.Framework.Color color, Microsoft.Xna.Framework.Vector2 position, ushort orientationAngle, ushort velocityAngle, ushort velocityScale)
        {
            proj.Color = color;

            float angle = UncompressAngle(orientationAngle);
            // Rotation is applied before translation, so the projectile turns about its own origin
            // and is then placed at the position.
            Microsoft.Xna.Framework.Matrix mtx = Microsoft.Xna.Framework.Matrix.CreateRotationZ(angle) * Microsoft.Xna.Framework.Matrix.CreateTranslation(new Microsoft.Xna.Framework.Vector3(position, 0f));
            proj.SetTransform(mtx);

            Microsoft.Xna.Framework.Vector2 dir = UncompressVectorFromAngle(velocityAngle);
            float speed = UncompressSpeed(velocityScale);
            proj.Velocity = new Microsoft.Xna.Framework.Vector3(dir * speed, 0f);
        }

        protected override void ApplyProjectileState(GameCode gameCode, ProjectileState state)
        {
            Projectile proj = GetProjectile(state.NetID, state.OwnerNetID, (EProjectileType)(state.ProjectileType));
            if (proj == null) { return; }

            ApplyStateToProjectile(proj, state.Color, state.Position, state.OrientationAngle, state.VelocityAngle, state.Speed);
        }

        protected override void ApplyProjectileEvent(GameCode code, ProjectileEvent ev)
        {
            Projectile proj = GetProjectile(ev.NetID, ev.OwnerNetID, (EProjectileType)(ev.ProjectileType));
            if (proj == null) { return; }

            ApplyStateToProjectile(proj, ev.Color, ev.Position, ev.OrientationAngle, ev.VelocityAngle, ev.Speed);

            GameStateObject other = null;
            if (ev.BlockGuid != Guid.Empty)
            {
                // A block matched by GUID comes first. The net ID is only used when no block
                // matches.
                other = World.TheArena.FindBlockByGuid(ev.BlockGuid);
            }
            
            if( null == other && ev.OtherNetID > 0 )
            {
                other = GetPlaybackObject<ScriptableObject>(ev.OtherNetID);
            }

            EProjectileEvent evType = (EProjectileEvent)ev.EventType;
            if (evType == EProjectileEvent.Collision)
            {
                // The collision plane is passed by ref straight out of the event.
                proj.ForceHandleCollision(World, other, ref ev.CollisionPlane);
            }
            else if (EProjectileEvent.Explode == evType)
            {
                if (!proj.IsAlive())
                {
                    // The projectile may already have died in the live world before the recorded
                    // explosion arrives, so it is brought back to play the explosion.
                    proj.Activate(World); //Projectile isn't alive that he/she passed away before this point, but we still need the explosion event
                }
                proj.ForceExplode(World, other);
            }
            else if (EProjectileEvent.Die == evType)
            {
                RemoveProjectileFromWorld(proj, ev.NetID);
            }
        }

        /// <summary>
        /// Kills the projectile only if it is still alive, but always drops the mapping, so the
        /// same recorded ID can later map to a new projectile.
        /// </summary>
        private void RemoveProjectileFromWorld(Projectile proj, short originalNetID)
        {
            if (proj.IsAlive())
            {
                proj.ForceDie(World);
            }

            UnmapNetID(originalNetID, proj.NetID);
        }

        protected override void ApplyMeleeWeaponState(GameCode code, MeleeWeaponState state)
        {
            Fighter owner = GetPlaybackObject<Fighter>(state.OwnerNetID);
            if (owner == null)
            {
                Logger.LogFailure("ApplyMeleeWeaponState: Fighter with NetID " + state.OwnerNetID + " not mapped in replay system");
                return;
            }

            // The first state for a weapon maps it to the equipped weapon, or to the first melee
            // weapon if none is equipped. This assumes the owner has at least one.
            if (!HasPlaybackNetID(state.NetID))
            {
                MeleeWeapon weap = owner.Inventory.EquippedMeleeWeapon;
                weap = (weap != null) ? weap : owner.Inventory.MeleeWeapons[0];
                MapNetID(state.NetID, weap.NetID);
            }

            GetAndNoteReplayObject<MeleeWeapon>(state.NetID);
            // The owner is noted too, so a fighter seen only through its weapon is not vanished.
            NoteReplayObject(state.OwnerNetID);
        }

        protected override void ApplyMeleeAttackEvent(GameCode code, MeleeAttackEvent ev)
        {
            InversionGameCode ourCode = (InversionGameCode)code;
            Inversion2DGameSimulation sim = ourCode.Simulation;

            Fighter owner = GetPlaybackObject<Fighter>(ev.WeaponOwnerNetID);
            if (owner == null)
            {
                Logger.LogFailure("ApplyMeleeAttackEvent: Fighter with NetID " + ev.WeaponOwnerNetID + " not mapped in replay system");
                return;
            }

            owner.MeleeAttackVector = UncompressVectorFromAngle(ev.AttackAngle);
            // Stopping first restarts an attack already in progress from the recorded angle.
            owner.StopMeleeAttack();
            owner.BeginMeleeAttack();

            if (!HasPlaybackNetID(ev.WeaponNetID))
            {
                // This relies on BeginMeleeAttack having left a melee weapon equipped.
                MapNetID(ev.WeaponNetID, owner.Inventory.EquippedMeleeWeapon.NetID);
            }
            GetAndNoteReplayObject<MeleeWeapon>(ev.WeaponNetID);
            NoteReplayObject(ev.WeaponOwnerNetID);
        }

        protected override void ApplyProjectileAttackEvent(GameCode code, ProjectileAttackEvent ev)
        {
            InversionGameCode ourCode = (InversionGameCode)code;
            Inversion2DGameSimulation sim = ourCode.Simulation;

            Fighter owner = GetPlaybackObject<Fighter>(ev.WeaponOwnerNetID);
            if (owner == null)
            {
                Logger.LogFailure("ApplyProjectileAttackEvent: Fighter with NetID " + ev.WeaponOwnerNetID + " not mapped in replay system");
                return;
            }

            // Any projectile still mapped to this recorded ID is removed first, because the shot
            // below creates a new one that takes over the ID.
            Projectile oldProj = GetPlaybackObject<Projectile>(ev.ProjectileNetID);
            if (oldProj != null)
            {
                RemoveProjectileFromWorld(oldProj, ev.ProjectileNetID);
            }

            // The aim override makes the weapon fire at the recorded angle. It is switched off
            // right after so the fighter's normal aiming comes back.
            owner.bUseAimOverride = true;
            owner.AimOverrideAngle = UncompressAngle(ev.AttackAngle);

            Projectile proj = null;
            if (ev.ProjectileType == (byte)EProjectileType.NormalShuriken)
            {
                proj = owner.Inventory.EquippedShootingWeapon.Shoot(owner, owner.World) as Projectile;
            }
            else if (ev.ProjectileType == (byte)EProjectileType.Grenade)
            {
                proj = owner.ThrowGrenade(owner.World);
            }
            else if (ev.ProjectileType == (byte)EProjectileType.ShortSword)
            {
                proj = owner.ThrowMeleeWeapon(owner.World);
            }

            owner.bUseAimOverride = false;
            owner.AimOverrideAngle = 0f;

            // proj stays null for any other projectile type, and for a Shoot result that is not a
            // Projectile, and then nothing is mapped.
            if (proj != null)
            {
                MapNetID(ev.ProjectileNetID, proj.NetID);
            }
        }

        protected override void ApplyBlockSpawnEvent(GameCode code, BlockSpawnEvent ev)
        {
            Arena.CollisionBlock block = World.TheArena.FindBlockByGuid(ev.BlockGuid);
            if ( block == null )
            {
                Logger.LogFailure("Replay system could not find block with guid " + ev.BlockGuid);
                return;
            }

            //Version two of replays is the version where we start storing the initial transform
            if ( ReplayVersion >= 2 )
            {
                block.SetTransform(ev.Transform);
            }

            if (!HasPlaybackNetID(ev.NetID))
            {
                MapNetID(ev.NetID, block.NetID);
            }

            NoteReplayObject(ev.NetID);
        }

        protected override void ApplyBlockMotionState(GameCode code, BlockMotionState state)
        {
            Arena.CollisionBlock block = GetAndNoteReplayObject<Arena.CollisionBlock>(state.NetID);
            if (block == null)
            {
                Logger.LogFailure("Replay system could not find block with NetID " + state.NetID);
                return;
            }

            float angle = UncompressAngle(state.Angle);

            //initial transform stores scale, since it doesn't change for blocks
            Microsoft.Xna.Framework.Vector3 scale;
            // Scale is taken from the lengths of the initial transform's axes. For example, a
            // Right axis of (2, 0, 0) gives an x scale of 2. The motion state only carries
            // position and angle.
            Microsoft.Xna.Framework.Vector3 axis = block.InitialTransform.Right;
            scale = new Microsoft.Xna.Framework.Vector3(axis.Length(), block.InitialTransform.Up.Length(), block.InitialTransform.Backward.Length());

            // The order is scale, then rotate, then translate.
            Microsoft.Xna.Framework.Matrix mtx = Microsoft.Xna.Framework.Matrix.CreateScale(scale) * Microsoft.Xna.Framework.Matrix.CreateRotationZ(angle) * Microsoft.Xna.Framework.Matrix.CreateTranslation(new Microsoft.Xna.Framework.Vector3(state.Position, 0f));
            block.SetTransform(mtx);
        }

        protected override void ApplyDeathEvent(GameCode code, DeathEvent ev)
        {
            Inversion2DGameSimulation sim = ((InversionGameCode)code).Simulation;

            Fighter fighter = GetPlaybackObject<Fighter>(ev.VictimNetID);
            ScriptableObject killer = GetPlaybackObject<ScriptableObject>(ev.KillerOwnerNetID);

            if (fighter == null)
            {
                Logger.LogFailure("ApplyDeathEvent: Fighter with NetID " + ev.VictimNetID + " not mapped in replay system");
                return;
            }

            // The fighter may already be dead from a replayed state or an earlier event, so a
            // second death is ignored.
            if (!fighter.IsAlive())
            {
                //Redundant death event
                return;
            }

            string causeStr = GetCopyOfUniqueString(ev.Cause);
            string damageNameStr = GetCopyOfUniqueString(ev.DamageName);

            Logger.Assert( StringHelpers.AreStringsEqualIgnoreCase(causeStr,damageNameStr,int.MaxValue), "Damage name and cause mismatch");

            // The damage event does zero damage and only supplies the source, origin and name for
            // the death reaction.
            DamageEvent null_event = new DamageEvent();
            null_event.Source = killer;
            null_event.AttackID = 0;
            null_event.DamageScale = 0f;
            null_event.Origin = new Microsoft.Xna.Framework.Vector3( ev.DamageOrigin, 0f);
            null_event.DamageDesc.DamageAmount = 0f;
            null_event.DamageDesc.Filter = EDamageRecipient.All;
            null_event.DamageDesc.Name = damageNameStr;

            fighter.TakeDamage(ref null_event, sim.TheWorld);
            // The killer's live ID is passed, not the recorded one.
            fighter.ForceDie(fighter.World,ref null_event, GetPlaybackNetID(ev.KillerOwnerNetID));
        }

        protected override void ApplySpawnQueueEvent(GameCode code, SpawnQueueEvent ev)
        {
            InversionGameCode ourCode = (InversionGameCode)code;
            Fighter fighter = GetPlaybackObject<Fighter>(ev.FighterNetID);

            if (fighter == null)
            {
                Logger.LogFailure("ApplySpawnQueueEvent: Fighter with NetID " + ev.FighterNetID + " not mapped in replay system");
                return;
            }

            // A fighter that is alive when the spawn is queued is vanished first, so the respawn
            // starts from the vanished state.
            if (fighter.IsAlive())
            {
                //NOTE, this call seems a bit redundant, because pretty much all of these events are immediately followed by a spawn event which also vanishes, but 
                //it's a pretty low-cost call in circumstances like that since it's guaranteed that the fighter was spawned when we get the spawn event...
                fighter.Vanish(World);// we now need to be out of the dead state
            }

            SpawnPoint spawnPoint = ourCode.Simulation.TheWorld.TheArena.GetSpawnPoint(ev.SpawnPoint);
            float angle = UncompressAngle(ev.Angle);
            if (spawnPoint != null)
            {
                // The recorded location and angle are written over the shared spawn point. Its
                // teams and type flags are kept.
                spawnPoint.Set(ev.Location, angle, spawnPoint.Teams, spawnPoint.SupportedTypeFlags);
                fighter.Controller.EnqueueSpawn(spawnPoint, true);
            }
        }

        protected override void ApplyFighterSpawnEvent(GameCode code, FighterSpawnEvent ev)
        {
            InversionGameCode ourCode = (InversionGameCode)code;
            GameWorld world = ourCode.Simulation.TheWorld;
            Fighter fighter = GetAndNoteReplayObject<Fighter>(ev.FighterNetID);

            if (fighter == null)
            {
                Logger.LogFailure("ApplyFighterSpawnEvent: Fighter with NetID " + ev.FighterNetID + " not mapped in replay system");
                return;
            }

            // The fighter is vanished before spawning so an already-alive fighter is not spawned
            // twice.
            if (fighter.IsAlive())
            {
                fighter.Vanish(World); //note, this seems like a redundant step, but 1) this code would break if we changed the vanish, so it's a good idea anyways, 2) the time this function will need to do anything is already when the fighter is in a lot of danger of breaking game logic
            }

            SpawnPoint spawnPoint = world.TheArena.GetSpawnPoint(ev.SpawnPoint);
            float rotation = UncompressAngle(ev.Angle);
            fighter.Spawn(ev.Location, rotation, spawnPoint, world);

            fighter.Controller.OnSpawned(spawnPoint);
        }

        private ExitPoint FindExitPoint(Guid guid)
        {
            ExitPoint exit = World.TheArena.GetExitPoint(guid);
            return exit;
        }

        protected override void ApplyExitTearOpenEvent(GameCode code, ExitTearOpenEvent ev)
        {
            ExitPoint exit = FindExitPoint(ev.ExitPointGuid);
            if (exit == null)
            {
                return;
            }

            bool bFunctionalityEnabled = exit.IsFunctionalityEnabled();

            exit.PlayerColor = ev.Color;

            // On forward or paused playback an open event enables the exit. In reverse it undoes
            // the open. The close event mirrors this.
            if (ReplaySpeed >= 0f && !bFunctionalityEnabled)
            {
                exit.EnableFunctionality(World);
                // Maps the recorded ID to the exit if needed and marks it as living, so
                // SynchronizeActiveObjects does not switch it straight off again.
                KeepObjectAlive(ev.NetID, exit.NetID);
            }
            else if (ReplaySpeed >= 0f)
            {
                KeepObjectAlive(ev.NetID, exit.NetID);
            }
            else if (ReplaySpeed < 0f)
            {
                if (bFunctionalityEnabled)
                {
                    exit.DisableFunctionality(World, false);
                }
            }
        }

        protected override void ApplyExitTearCloseEvent(GameCode code, ExitTearCloseEvent ev)
        {
            ExitPoint exit = FindExitPoint(ev.ExitPointGuid);
            if (exit == null)
            {
                return;
            }

            bool bFunctionalityEnabled = exit.IsFunctionalityEnabled();

            if (ReplaySpeed >= 0f)
            {
                if (bFunctionalityEnabled)
                {
                    // A recorded Success value other than zero is passed on as the close result.
                    exit.DisableFunctionality(World, 0 != ev.Success);
                }
            }
            else if (ReplaySpeed < 0f && !bFunctionalityEnabled)
            {
                exit.EnableFunctionality(World);
                KeepObjectAlive(ev.NetID, exit.NetID);
            }
        }

        protected override void ApplyNewKingEvent(GameCode code, NewKingEvent ev)
        {
            if (World == null || World.TheGameType == null) { return; }

            KingTimeCondition kingCondition = World.TheGameType.Rules.FindCondition<KingTimeCondition>();
            if (kingCondition == null)
            {
                Logger.LogFailure("Applying NewKingEvent when there is no KingTimeCondition");
                return;
            }

            // A king ID of 0 means there is no king. ID 0 is still noted as living.
            Fighter king = ev.KingNetID != 0 ? GetPlaybackObject<Fighter>(ev.KingNetID) : null;
            kingCondition.SetKing(king, World);
            NoteReplayObject(ev.KingNetID);
        }

        protected override void ApplyFlagCreationEvent(GameCode code, FlagCreationEvent ev)
        {
            if (World == null || World.TheGameType == null) { return; }

            // This is a direct cast, so a game type of the wrong class throws InvalidCastException
            // here. The null check below only catches null.
            CaptureTheFlagGameType ctfGT = (CaptureTheFlagGameType)World.TheGameType;
            if (ctfGT == null)
            {
                throw new Exception("Encountered FlagCreationEvent in non-CTF game type: " + World.TheGameType);
            }

            ctfGT.HandleFlagCreationPlaybackEvent(World, ev);

            NoteReplayObject(ev.NetID);
        }

        protected override void ApplyFlagState(GameCode code, FlagState state)
        {
            if (World == null || World.TheGameType == null) { return; }

            CaptureTheFlagGameType ctfGT = (CaptureTheFlagGameType)World.TheGameType;
            if (ctfGT == null)
            {
                throw new Exception("Encountered FlagCreationEvent in non-CTF game type: " + World.TheGameType);
            }

            CapturableFlag flag = GetPlaybackObject<CapturableFlag>(state.FlagNetID);
            ScriptableObject carrier = null;
            if (state.CarrierNetID > 0)
            {
                carrier = GetPlaybackObject<ScriptableObject>(state.CarrierNetID);
            }

            float rotation = UncompressAngle(state.Angle);
            Microsoft.Xna.Framework.Matrix mtx = Microsoft.Xna.Framework.Matrix.CreateRotationZ(rotation) * Microsoft.Xna.Framework.Matrix.CreateTranslation(state.Position.X, state.Position.Y, 0f);
            if (state.bLeftHanded)
            {
                // Flipping Up turns this into a reflection for left-handed flags.
                mtx.Up *= -1;//This is simpler than implementing mirror/reflection matrices, but this seems to also work
            }
            
            flag.SetTransform(mtx);
            // The flag is detached on every state, so a carrier that is also replayed must
            // reattach it.
            flag.Detach();

            // Three cases. A flag that should be active is activated, or has its pending
            // deactivation cancelled. A flag that should be inactive is deactivated only if it is
            // not already on its way out.
            if (state.bActive)
            {
                if (!flag.IsActive())
                {
                    flag.Activate(World);
                }
                else if (flag.IsPendingDeactivation())
                {
                    flag.CancelDeactivation(World);
                }
            }
            else if( flag.IsActive() && !flag.IsPendingDeactivation() )
            {
                flag.Deactivate(World);
            }
        }

        protected override void ApplyFlagEvent(GameCode code, FlagEvent ev)
        {
            if (World == null || World.TheGameType == null) { return; }

            CaptureTheFlagGameType ctfGT = (CaptureTheFlagGameType)World.TheGameType;
            if (ctfGT == null)
            {
                throw new Exception("Encountered flag event in non-CTF game type: " + World.TheGameType);
            }

            CapturableFlag flag = ev.FlagNetID > 0 ? GetPlaybackObject<CapturableFlag>(ev.FlagNetID) : null;
            Fighter capturer = ev.CapturerNetID > 0 ? GetPlaybackObject<Fighter>(ev.CapturerNetID) : null;
            ctfGT.HandleFlagEvent(World, flag, capturer, ev);
        }

        protected override void ApplyPickupEvent(GameCode code, PickupEvent ev)
        {
            if (World == null || World.TheGameType == null) { return; }

            DeathmatchGameType dmgt = World.TheGameType as DeathmatchGameType;
            if (dmgt == null)
            {
                //This replay might not even be specifically for deathmatch mode, so just move on. There might be
                //other game types that use pickups...
                return;
            }

            EPickupEventType pickupType = (EPickupEventType)ev.EventType;
            if (pickupType == EPickupEventType.SpawnPickup)
            {
                // Spawns and effects are skipped in reverse. In reverse, a pickup that should
                // exist comes back through UpdateTransform instead.
                if (ReplaySpeed >= 0.0f)
                {
                    SpawnPickup(ev,dmgt);
                }
            }
            else if (pickupType == EPickupEventType.SpawnGlow)
            {
                if (ReplaySpeed >= 0.0f)
                {
                    dmgt.PickupSpawnSys.SpawnPickupEffects(World, ev.Transform);
                }
            }
            else if (pickupType == EPickupEventType.KeepAlive)
            {
                bool bNetIDMapExists = HasPlaybackNetID(ev.NetID);
                Pickup pickup = bNetIDMapExists ? GetPlaybackObject<Pickup>(ev.NetID) : null;

                // A mapped pickup that is no longer fully active counts as lost and is spawned
                // again below with the recorded transform.
                if (pickup != null && pickup.IsFullyActive())
                {
                    NoteReplayObject(ev.NetID);
                    pickup.SetTransform(ev.Transform);
                }
                else
                {
                    if (bNetIDMapExists)
                    {
                        // This is reached only when the mapping exists but the pickup is null or
                        // inactive. A null pickup here is dereferenced.
                        UnmapNetID(ev.NetID, pickup.NetID);
                    }

                    //The pickup diappeared still, even though it's expected to be alive (because the replay system is now sending updates for it again)
                    //So unfortunately, we have to spawn it again.
                    SpawnPickup(ev, dmgt);
                }
            }
            else if (pickupType == EPickupEventType.Deactivate)
            {
                if (ReplaySpeed >= 0.0f)
                {
                    if (HasPlaybackNetID(ev.NetID))
                    {
                        Pickup pickup = GetPlaybackObject<Pickup>(ev.NetID);
                        // This relies on the mapping pointing to a pickup. A null lookup is
                        // dereferenced.
                        if (pickup.IsFullyActive())
                        {
                            //It would be just silly to deactivate something that doesn't exist or was pending deactivation...
                            pickup.Deactivate(World);
                        }
                        UnmapNetID(ev.NetID, pickup.NetID);
                    }
                    else
                    {
                        Logger.LogFailure("Could not find matching pickup to deactivate for NetID " + ev.NetID);
                    }
                }
            }
            else
            {
                Logger.LogFailure("Unhandled pickup event type: " + ev.EventType);
            }
        }

        private void SpawnPickup(PickupEvent ev, DeathmatchGameType dmgt)
        {
            // Any older pickup for this ID is unmapped and deactivated first, so the new spawn
            // does not leave a stale pickup behind.
            if (HasPlaybackNetID(ev.NetID))
            {
                //We need to remove the old pickup before it disappears below when we actually set the new pickup (currently playback doesn't clean these up)
                Pickup oldPickup = GetPlaybackObject<Pickup>(ev.NetID);
                Logger.Assert(null != oldPickup, "Object mapped to net ID is not a pickup");

                if (oldPickup != null)
                {
                    UnmapNetID(ev.NetID, oldPickup.NetID);
                    if (oldPickup.IsFullyActive())
                    {
                        oldPickup.Deactivate(World);
                    }
                }
            }

            Pickup pu = dmgt.PickupSpawnSys.SpawnPickupWithoutEffects(World, ev.PickupType, ev.Transform);
            MapNetID(ev.NetID, pu.NetID);
            NoteReplayObject(ev.NetID);
        }

        /// <summary>
        /// In some cases we apply state data for events that technically have already passed certain 
        /// thresholds for the current state of the system. For example, an exit locked event will 
        /// still appear as long as it's player color is on. We have to treat these differently because
        /// if the object is active that implies that we can link the new object to the earlier object 
        /// and maintain the net id mapping, but if the object is not active then we receive that the NetID
        /// is mapped but the net object does not exist, which makes it difficult to recreate a new object 
        /// and map it to the net id in a logical fashion (e.g. what about that old net id mapped to the 
        /// object which we're now setting the transform on... ?)
        /// </summary>
        private void KeepObjectAlive(short originalNetID, short remappedNetID)
        {
            // An existing mapping is kept, and the ID is always noted, so the object survives this
            // frame's sync.
            if (!HasPlaybackNetID(originalNetID))
            {
                MapNetID(originalNetID, remappedNetID);
            }
            NoteReplayObject(originalNetID);
        }
    }
}
