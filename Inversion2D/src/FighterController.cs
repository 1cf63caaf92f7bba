/*
 * Drives one fighter from named input events. HandleEvent hands movement, aiming, jumping,
 * attacks, grenades and weapon cycling to PerformAction, which turns them into requests on the
 * fighter, and AI fighters have their brain updated in UpdateInput. Update runs each frame: it
 * keeps the state machine in step with life or death, counts down the input-disable,
 * attack-cooldown, spawn-queue and spawn-effect timers, advances controller animations and
 * footsteps, and re-arms the per-frame aim flags. Spawning goes through EnqueueSpawn, which picks
 * and checks a spawn point and then either spawns at once or waits out SpawnDelay, after which
 * OnSpawned clears per-life state. Spawn visuals are page-tear and glow sprites built from
 * materials made in InitMaterials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public class FighterController : GameWork.Input.InputReceiver
    {
        /// <summary>
        /// Asset reference behind Settings; the Settings setter creates it on first assignment and
        /// afterwards stores new assets inside it.
        /// </summary>
        public GameWork.AssetReference<FighterControllerSettings> _Settings;
        public Fighter Fighter { protected set; get; }
        /// <summary>
        /// These three hold the cosines of the angle settings, computed in InitWithSettings: a
        /// setting of 60 degrees becomes 0.5 and 90 degrees becomes about 0.
        /// </summary>
        public float HillclimbDPThreshold;
        public float GroundedDPThreshold;
        public float InversionDPThreshold;
        public GameWorld World;
        public bool bAllowRunningFasterThanMax;
        /// <summary>
        /// Animations currently running; ProcessAnimations advances each one through the
        /// AnimationFunctions entry named by its 1-based AnimIndex.
        /// </summary>
        protected GameWork.DynamicArray<FighterAnimation> ActiveAnimations = new GameWork.DynamicArray<FighterAnimation>(2);
        protected GameWork.DynamicArray<AnimationFunc> AnimationFunctions = new GameWork.DynamicArray<AnimationFunc>(5);
        public bool bLevelAI;
        /// <summary>
        /// Aim direction in the fighter's local frame. AdjustAim_WorldSpace accumulates into it
        /// within a frame, and a Move event zeroes it.
        /// </summary>
        public Vector2 AimDir;
        private bool bDestroyed = false;
        private bool bCanSpawn = true;

        /// <summary>
        /// Seconds left with input ignored. It counts down only while the fighter is alive and may
        /// drop below zero, which reads as enabled.
        /// </summary>
        private float InputDisabledTime;

        /// <summary>
        /// RunDistance value at which the last distance-based footstep played.
        /// </summary>
        private float LastFootStepDistance;
        
        /// <summary>
        /// Counts down in Update while the fighter is alive. CanAttack needs it at or below zero,
        /// and UpdateAttackTiming raises it to TimeBetweenAttacks.
        /// </summary>
        public float AttackCooldownTimer;

        // persistent variables
        public Vector2 PersistentMovementInput;
        /// <summary>
        /// When non-zero, this wins over PersistentMovementInput and is re-sent each frame as a
        /// Move event along Fighter.Right.
        /// </summary>
        public float PersistentDesiredLateralMovement;

        /// <summary>
        /// Returns false to end the animation early. The animation is passed by reference so the
        /// function can update its fields in place.
        /// </summary>
        protected delegate bool AnimationFunc(ref FighterAnimation anim, float deltaTime);

        /// <summary>
        /// Ground state saved at the end of each alive Update; DoMoveAction compares it with the
        /// current state to release dance prevention.
        /// </summary>
        private Fighter.EGroundInteractionState LastGroundState;
        private Vector2 LastInputDir;
        private Vector2 LastMoveGravityDir;
        private float LastLateralMovement;
        /// <summary>
        /// Input direction and gravity direction captured when dance prevention starts, plus
        /// whether it is active. While it is active, the fighter gets zero lateral movement.
        /// </summary>
        private Vector2 DancingInputDir;
        private Vector2 DancingDown;
        private bool bPreventingDancing;

        /// <summary>
        /// Spawn point waiting for the countdown. A SpawnCountDownTimer of exactly zero means
        /// nothing is queued, and a negative value means the countdown ran out but the spawn has
        /// not yet succeeded.
        /// </summary>
        private SpawnPoint EnqueuedSpawnPoint;
        private float SpawnCountDownTimer;

        public AIBrain Brain;

        public FighterControllerSettings Settings
        {
            get { return (FighterControllerSettings)_Settings; }
            set 
            { 
                // Reuses the existing reference object when there is one, storing the new asset in
                // it instead of replacing the reference.
                if (_Settings == null)
                    _Settings = new GameWork.AssetReference<FighterControllerSettings>(value);
                else
                    _Settings.Asset = value;
            }
        }

        /// <summary>
        /// Whole seconds and the leftover fraction of alive, non-AI time during an active round.
        /// Update moves each full second from the counter to the total, and in this class only
        /// BeginRound zeroes them.
        /// </summary>
        public float WholeSecondsWithNoInput;
        public float NonInputSecondCounter;

        protected FighterController(FighterControllerSettings settings)
        {
            InitWithSettings(settings);
        }

        protected FighterController(FighterControllerSettings settings, GameWork.Input.InputStateMachineArchetype inputArchetype)
            : base(inputArchetype)
        {
            InitWithSettings(settings);
        }


        public FighterController(FighterControllerSettings settings, Fighter fighter)
        {
            InitWithSettings(settings);

            // Jump settings are derived from the fighter's gravity scale before the fighter is
            // stored.
            Settings.ComputeJumpSettings(fighter.GravityScale);

            Fighter = fighter;
        }

        public virtual void Destroy()
        {
            // Clearing Fighter lets SpawnGlowAnim notice the fighter is gone and stop driving its
            // sprite.
            Fighter = null;
            bDestroyed = true;
        }

        ~FighterController()
        {
        }

        protected void InitWithSettings(FighterControllerSettings settings)
        {
            Settings = settings;

            float degToRad = (float)Math.PI / 180.0f;

            // Settings hold degrees, and each threshold is the cosine of its angle. For example, 0
            // gives 1 and 60 gives 0.5, so larger angles give smaller thresholds.
            float hillclimbAngleRadians = degToRad * (float)settings.HillclimbAngleThreshold;
            float groundedAngleRadians = degToRad * (float)settings.GroundedAngleThreshold;
            float maxInversionAngleRadians = degToRad * (float)settings.MaxInversionAngle;

            HillclimbDPThreshold = (float)Math.Cos(hillclimbAngleRadians);
            GroundedDPThreshold = (float)Math.Cos(groundedAngleRadians);
            InversionDPThreshold = (float)Math.Cos(maxInversionAngleRadians);

            // Materials and sprite delegates are built only when they do not exist yet, so
            // re-initialising with new settings keeps the existing ones.
            if (SpawnTearMaterial == null)
            {
                InitMaterials();
            }
        }

        public virtual void SetFighter(Fighter fighter)
        {
            Fighter = fighter;
        }

        public virtual void BeginRound( GameWorld world )
        {
			WholeSecondsWithNoInput = 0.0f;
		    NonInputSecondCounter = 0.0f;
		}

        public void DisableInputForDuration(float duration)
        {
            // Taking the larger value means a shorter request never cuts an active disable short;
            // a timer left below zero is simply replaced by the new duration.
            InputDisabledTime = Math.Max(duration, InputDisabledTime);
        }

        public bool IsInputDisabled()
        {
            return InputDisabledTime > 0.0f;
        }

        public void EnableSpawning()
        {
            bCanSpawn = true;
        }

        public void DisableSpawning()
        {
            bCanSpawn = false;
        }

        public virtual bool IsAI()
        {
            return bLevelAI;
        }

        public virtual bool IsEnemy(Fighter other)
        {
            return (other.GetTeam() != Fighter.GetTeam());
        }

        public virtual void UpdateInput(GameWorld world, float deltaTime)
        {
            // Persistent movement is re-sent only for a living fighter. The brain, which must be
            // set whenever IsAI is true, runs whether or not the fighter is alive.
            if (Fighter.IsAlive())
            {
                HandlePersistentMovementInput();
            }

            if (IsAI())
            {
                Brain.Update(world, deltaTime);
            }
        }


        public virtual void Update(GameWorld world, float deltaTime)
        {
            string stateName = GetCurrentStateName();
            bool bInDeadState = stateName.Equals("DeadState");

            bool bIsAlive = Fighter.IsAlive();
            // a dead fighter that is not in the dead state has to go there
            if (!bIsAlive && !bInDeadState)
            {
                GoToState("DeadState");
            }
            else if (bIsAlive) // if we are alive, we should not be in dead state
            {
                // A fighter that is alive again leaves DeadState through AirbourneState.
                if (bInDeadState)
                {
                    GoToState("AirbourneState");
                }
            }

            if (world.TheGameType != null)
            {
                if (world.TheGameType.IsRoundActive())
                {
                    if (bIsAlive)
                    {
                        if (!IsAI())
                        {
                            // Example: a counter of 0.9 plus a deltaTime of 0.25 gives 1.15, so
                            // one second moves to WholeSecondsWithNoInput and 0.15 remains. The
                            // loop also handles a deltaTime above one second.
                            NonInputSecondCounter += deltaTime;

                            while (NonInputSecondCounter >= 1.0f)
                            {
                                NonInputSecondCounter -= 1.0f;
                                WholeSecondsWithNoInput += 1.0f;
                            }
                        }
                    }
                }
            }

            if (Fighter.IsAlive())
            {
                ProcessAnimations(deltaTime);
                ProcessSounds(deltaTime);

                // These timers count down only while the fighter is alive. That is why OnDie and
                // ResetTemporaryVariables clear them instead of letting them run out during death.
                InputDisabledTime -= deltaTime;
                AttackCooldownTimer -= deltaTime;

                LastGroundState = Fighter.GroundState;
            }

            // If TrySpawnFighter fails, the timer stays negative, so the spawn is retried every
            // frame until OnSpawned or CancelQueuedSpawn zeroes it.
            if (0.0f != SpawnCountDownTimer)
            {
                SpawnCountDownTimer -= deltaTime;

                if (SpawnCountDownTimer <= 0.0f)
                {
                    TrySpawnFighter(EnqueuedSpawnPoint);
                }
            }

            // While the spawn effect runs, the post-process tear material gets the arena's current
            // saturation matrix each frame, including the frame on which the timer reaches zero.
            if (SpawnEffectsFinishedTimer > 0.0f)
            {
                SpawnEffectsFinishedTimer -= deltaTime;

                if (SpawnEffectsFinishedTimer <= 0.0f)
                {
                    SpawnEffectsFinishedTimer = 0.0f;
                }

                SpawnTearPostProcessMaterial.bUseColorTransform = true;
                SpawnTearPostProcessMaterial.ColorTransform = world.TheArena.ComputeColorSaturationMatrix();
            }

            // Re-arms both aim priorities so the first aim input of the next frame starts from a
            // zero AimDir.
            for (int i = 0; i < bFirstAimInputThisFrame.Length; ++i)
            {
                bFirstAimInputThisFrame[i] = true;
            }
        }

        public void HandlePersistentMovementInput()
        {
            if (0.0f != PersistentDesiredLateralMovement)
            {
                GameWork.Input.InputReceiverEvent e = new GameWork.Input.InputReceiverEvent();
                e.Name = "Move";
                e.Parameters = Fighter.Right * (float)PersistentDesiredLateralMovement;

                // Divides by MovementScale because DoMoveAction multiplies by it again. A lateral
                // value of 1 with a scale of 2 sends Right times 0.5, which DoMoveAction scales
                // back to 1.
                if (0.0f != Settings.MovementScale)
                {
                    e.Parameters /= Settings.MovementScale;
                }

                // Going through HandleEvent means persistent movement is also blocked while input
                // is disabled.
                HandleEvent(e);
            }
            else if (PersistentMovementInput != Vector2.Zero)
            {
                GameWork.Input.InputReceiverEvent e = new GameWork.Input.InputReceiverEvent();
                e.Name = "Move";
                e.Parameters = PersistentMovementInput;

                HandleEvent(e);
            }
        }

        /// <summary>
        /// One flag per aim priority: index 0 is low and index 1 is normal. True means no aim input
        /// at that priority has arrived this frame.
        /// </summary>
        private bool[] bFirstAimInputThisFrame = new bool[2];

        public override bool HandleEvent(GameWork.Input.InputReceiverEvent e)
        {
            // While input is disabled, every event, Crash included, is swallowed and reported as
            // handled.
            if (InputDisabledTime > 0.0f)
            {
                return true;
            }

            string name = e.Name;

            if (name != null)
            {
                if (name == "Crash")
                {
                    Crash();
                    return true;
                }
            }

            return PerformAction(e.Name, e.Parameters);
        }

        /// <summary>
        /// Returns true for every recognised name, including those that do nothing, and false for
        /// unknown or null names so callers can tell the event was not consumed.
        /// </summary>
        public virtual bool PerformAction(string name, Vector2 parameters)
        {
            switch (name)
            {
                case "Move":
                    {
                        if (Fighter.IsAlive())
                        {
                            DoMoveAction(parameters);

                            // Moving re-aims along the new lateral direction and clears AimDir.
                            ChooseAttackDirectionBasedOnLateralMovement();
                        }
                    }
                    return true;
                case "AimUp":
                        return AdjustAim_WorldSpace(new Vector2(0.0f, 1.0f), 1);
                case "AimDown":
                        return AdjustAim_WorldSpace(new Vector2(0.0f, -1.0f), 1);
                case "AimRight":
                        return AdjustAim_WorldSpace(new Vector2(1.0f, 0.0f), 1);
                case "AimLeft":
                        return AdjustAim_WorldSpace(new Vector2(-1.0f, 0.0f), 1);
                case "AimUp_LowPrio":
                        return AdjustAim_WorldSpace(new Vector2(0.0f, 1.0f), /*low prio*/0);
                case "AimDown_LowPrio":
                        return AdjustAim_WorldSpace(new Vector2(0.0f, -1.0f), 0);
                case "AimRight_LowPrio":
                        return AdjustAim_WorldSpace(new Vector2(1.0f, 0.0f), 0);
                case "AimLeft_LowPrio":
                        return AdjustAim_WorldSpace(new Vector2(-1.0f, 0.0f), 0);
                case "Aim":
                        return Aim(parameters);
                case "StopAiming":
                    // not all fighters respond to this event
                    return true;
                case "Jump":
                    {
                        if (Fighter.IsAlive())
                        {
                            Jump(parameters);
                        }
                    }
                    return true;
                case "Invert":
                    {
                        if (Settings.bInvertAllowed)
                        {
                            if (Fighter.IsAlive())
                            {
                                Fighter.StopMeleeAttack();
                                Fighter.bInvertRequest = true;
                            }
                        }
                    }
                    return true;
                case "StartShooting":
                    {
                        if (CanAttack() && !Fighter.IsMeleeing())
                        {
                            // While the fighter is charging, a StartShooting press throws the
                            // grenade instead of firing.
                            if (Fighter.IsChargingWeapon())
                            {
                                if (CanThrowGrenade())
                                {
                                    Fighter.TryThrowGrenade(World);
                                }
                            }
                            else
                            {
                                Fighter.StartShooting(World);
                            }
                        }
                    }
                    return true;
                case "FinishShooting":
                    {
                        if (Fighter.IsAlive())
                        {
                            Fighter.FinishShooting(World);
                        }
                    }
                    return true;
                case "ChargeGrenade":
                    {
                        if (CanThrowGrenade())
                        {
                            Fighter.TryChargeGrenade(World);
                        }
                    }
                    return true;
                case "StopChargingGrenade":
                    {
                        Fighter.StopChargingGrenade();
                    }
                    return true;
                case "ThrowGrenade":
                    {
                        if (CanThrowGrenade())
                        {
                            Fighter.TryThrowGrenade(World);
                        }
                    }
                    return true;
                case "Slash":
                    {
                        // Melee needs an equipped melee weapon, and any shooting in progress is
                        // cancelled before the attack starts.
                        if (CanAttack() && Fighter.CanMelee() && Fighter.Inventory.EquippedMeleeWeapon != null)
                        {
                            Fighter.CancelShooting(World);

                            Fighter.BeginMeleeAttack();
                        }
                    }
                    return true;
                case "Block":
                    return true;
                case "Unblock":
                    return true;
                case "Grab":
                    return true;
                case "NextWeapon":
                    {
                        // Weapon cycling runs whether or not the fighter is alive, and it records
                        // the newly equipped index.
                        Fighter.Inventory.CycleToNextShootingWeapon();
                        AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EAnalyticEventType.FighterAction, Fighter, GameWork.StringHelpers.BorrowStringBuilder("Equip:Shoot"), Fighter.Inventory.EquippedShootingWeaponIndex, null);
                    }
                    return true;
                case "PrevWeapon":
                    {
                        Fighter.Inventory.CycleToPreviousShootingWeapon();
                        AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EAnalyticEventType.FighterAction, Fighter, GameWork.StringHelpers.BorrowStringBuilder("Equip:Shoot"), Fighter.Inventory.EquippedShootingWeaponIndex, null);
                    }
                    return true;
                case "SpecialMove":
                    return true;
                case "Spawn":
                    {
                        // A null point makes ChooseSpawnPoint fall back through the respawn, arena
                        // and game-type choices.
                        EnqueueSpawn(null);
                    }
                    return true;
            }

            return false;
        }

        private void DoMoveAction(Vector2 parameters)
        {
            float movementScale = Settings.MovementScale;
            // Replaying an old recording ignores MovementScale.
            if ( GameWork.PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording( 0.102f ) )
            {
                movementScale = 1.0f;
            }

            // Only the component of the input along Fighter.Right counts. After scaling and
            // clamping, it is either below LateralMovementThreshold, which locks movement to zero,
            // or snapped to -1 or +1.
            float dp = Vector2.Dot(parameters, Fighter.Right);
            float desiredLateralMovement = GameWork.MiscMath.Clamp(movementScale * dp, -1.0f, 1.0f);
            bool bLocked = false;

            if (Math.Abs(desiredLateralMovement) < Settings.LateralMovementThreshold)
            {
                bLocked = true;
            }
            else
            {
                // only want -1 or 1
                desiredLateralMovement = Math.Sign(desiredLateralMovement);
            }

            // be smart and don't let the player be dumb and dance left right
            float maxDiff = 0.1f;
            float maxDiffSqr = maxDiff * maxDiff;
            Vector2 normInput = Vector2.Normalize(parameters);
            float dpGravityDir = Vector2.Dot(LastMoveGravityDir, Fighter.GravityDirection);

            Vector2 diff = normInput - LastInputDir;
            // Dance prevention starts when the normalized input stays within 0.1 of last frame's
            // input but the resulting lateral sign flips while gravity has not flipped. For
            // example, the input is (1,0) on both frames and the last lateral value was +1, but
            // Fighter.Right has turned so dp is now -1; the fighter is held still instead of
            // reversing.
            if (diff.LengthSquared() < maxDiffSqr && desiredLateralMovement * LastLateralMovement < 0.0f && dpGravityDir > 0.0f)
            {
                DancingInputDir = normInput;
                DancingDown = Fighter.GravityDirection;
                bPreventingDancing = true;
            }
            else if (bPreventingDancing)
            {
                Vector2 diff2 = normInput - DancingInputDir;
                // Prevention ends once the input moves more than 0.1 away from the captured
                // direction, gravity points against the captured down, or the ground state has
                // changed since the last Update.
                if (diff2.LengthSquared() > maxDiffSqr || Vector2.Dot(DancingDown, Fighter.GravityDirection) < 0.0f || LastGroundState != Fighter.GroundState)
                {
                    StopDancePolice();
                }
            }

            if (bPreventingDancing || bLocked)
            {
                Fighter.DesiredLateralMovement = 0.0f;
            }
            else
            {
                Fighter.DesiredLateralMovement = desiredLateralMovement;
            }

            LastInputDir = normInput;
            // Stores the movement actually applied. While prevention holds this is zero, so the
            // start test cannot fire again until movement resumes.
            LastLateralMovement = Fighter.DesiredLateralMovement;
            LastMoveGravityDir = Fighter.GravityDirection;
        }

        public void StopDancePolice()
        {
            Fighter.DesiredLateralMovement = 0.0f;
            bPreventingDancing = false;
            DancingInputDir = Vector2.Zero;
            DancingDown = Vector2.Zero;
        }

        private bool CanThrowGrenade()
        {
            return CanAttack() && !Fighter.IsMeleeing() && Fighter.Inventory.HasGrenades();
        }

        public void UpdateAttackTiming()
        {
            AttackCooldownTimer = Math.Max(AttackCooldownTimer, Settings.TimeBetweenAttacks);
        }

        public bool CanAttack()
        {
            // Replay playback and carrying the soccer ball allow attacks before the game-type
            // switch, cooldown and life checks are ever reached.
            if ( World.TheReplaySystem.IsPlayingBack() )
            {
                return true;
            }

            if (Fighter.IsCarryingSoccerBall())
            {
                return true;
            }

            if (!World.TheGameType.bAttacksAllowed)
            {
                return false;
            }

            return (AttackCooldownTimer <= 0.0f && Fighter.IsAlive());
        }

        protected bool AdjustAim_WorldSpace(Vector2 parameters, int priority)
        {
            // Turns the world-space direction into the fighter's frame; TransformNormal ignores
            // translation.
            parameters = Vector2.TransformNormal(parameters, Fighter.GetInvTransform());

            // The first input at a priority this frame clears AimDir and consumes that priority
            // and every lower one, so later inputs add up: AimUp then AimRight gives the local
            // equivalent of (1,1). A low-priority input that arrives before a normal one is
            // discarded when the normal one resets AimDir, while one that arrives after it is
            // added.
            if (bFirstAimInputThisFrame[priority])
            {
                AimDir = Vector2.Zero;

                for (int i = 0; i <= priority; ++i)
                {
                    bFirstAimInputThisFrame[i] = false;
                }
            }

            return Aim(AimDir + parameters);
        }

        protected bool Aim(Vector2 parameters)
        {
            // A dead fighter ignores aim but still reports the event as handled.
            if (!Fighter.IsAlive())
            {
                return true;
            }

            AimDir = parameters;

            return SetAimAngle(AimDir);
        }

        protected bool SetAimAngle(Vector2 aimDir)
        {
            // Maps the direction to a byte angle. Atan2 gives -π..π, negative values shift up by
            // 2π, the top is clamped just under 2π, and the result is scaled by 255/(2π). Example:
            // (0,1) gives π/2, which scales to 63.75 and rounds to 64; (-1,0) gives 127.5, which
            // rounds to 128; a zero vector gives 0. The clamp keeps the result at most 255, so the
            // byte cast holds.
            float theta = (float)Math.Atan2(aimDir.Y, aimDir.X);
            float pi = (float)Math.PI;

            if (theta < 0.0f)
            {
                theta = theta + 2.0f * pi;
            }

            theta = Math.Min(Math.Max(0.0f, theta), 2.0f * pi - 0.01f);

            int thetaInt = (int)Math.Round(theta * (255.0 / (2.0 * pi)));

            Fighter.AimAngle = (byte)thetaInt;

            return true;
        }

        public void EnqueueSpawn(SpawnPoint sp, bool bForce = false)
        {
            // With bForce, every check is skipped, ChooseSpawnPoint included, so sp is used
            // exactly as given.
            if ( !bForce )
            {
                if (!bCanSpawn)
                {
                    return;
                }

                if (World.TheGameType != null && !World.TheGameType.RequestSpawn(Fighter, World))
                {
                    return;
                }

                // An already queued point that is still usable only restarts a countdown sitting
                // at zero, and the queue is kept. An unusable one is dropped and a fresh point is
                // chosen.
                if (EnqueuedSpawnPoint != null)
                {
                    if (!EnqueuedSpawnPoint.CanSpawn(World, Fighter, true))
                    {
                        GameWork.Logger.LogFailure("Enqueued spawn pointer for fighter will not work");
                        EnqueuedSpawnPoint = null;
                    }
                    else
                    {
                        if (SpawnCountDownTimer == 0.0f)
                        {
                            SpawnCountDownTimer = Settings.SpawnDelay;
                        }

                        return;
                    }
                }

                sp = ChooseSpawnPoint(sp);

                if (!sp.CanSpawn(World, Fighter, true))
                {
                    return;
                }
            }

            OnSpawnQueued(sp);

            // With no delay, the fighter spawns immediately and nothing is queued.
            if ( 0.0f == Settings.SpawnDelay )
            {
                TrySpawnFighter( sp );
                return;
            }

            EnqueuedSpawnPoint = sp;
            SpawnCountDownTimer = Settings.SpawnDelay;
        }

        public bool IsSpawnQueued()
        {
            return 0.0f != SpawnCountDownTimer;
        }

        public SpawnPoint GetQueuedSpawnPoint()
        {
            return EnqueuedSpawnPoint;
        }

        private void TrySpawnFighter( SpawnPoint sp )
        {
            // World.RequestSpawn can refuse; in that case the queue is left untouched.
            if (World.RequestSpawn(Fighter, sp))
            {
                Fighter.Spawn(sp, World);
                OnSpawned(sp);
            }
        }

        public void ForceSpawn( Vector2 location, float angle )
        {
            if (Fighter.IsAlive())
            {
                // kill the fighter without playing effects or incrementing score
                DamageEvent deathEvent = new DamageEvent();
                deathEvent.Source = Fighter;
                deathEvent.AttackID = Fighter.World.GetNextAttackID();
                deathEvent.DamageDesc.Name = "ForceSpawn";
                deathEvent.DamageScale = 1.0f;
                deathEvent.Origin = Fighter.CollisionMesh.WorldSpaceBoundingSphere.Center;
                Fighter.ForceDie(World, ref deathEvent, (short)Fighter.GetOwningClient());
            }

            // Spawning here skips World.RequestSpawn and the queue, and OnSpawned(null) clears any
            // queued spawn.
            Fighter.Spawn(location, angle, null, World);
            OnSpawned(null);
        }

        private SpawnPoint ChooseSpawnPoint( SpawnPoint sp )
        {
            // Fallback order: the given point, then the fighter's respawn point, then the arena's
            // initial point, and only then the game type.
            sp = sp ?? Fighter.RespawnPoint;
            sp = sp ?? World.TheArena.InitialSpawnPoint;

            if (sp == null)
            {
                // Distance to players is minimized only when fewer than two fighters exist and the
                // fighter has not been killed in rapid succession.
                bool bMinimizePlayerDistance = World.CollisionWorld.Fighters.Count < 2 && !Fighter.HasBeenKilledInRapidSuccession();

                // The first life of a round uses a starting spawn point; later lives get a random
                // one.
                if (Fighter.Stats.CurrentRound.DeathCount == 0)
                {
                    sp = World.TheGameType.GetNextStartingSpawnPoint(World, Fighter, true);
                }
                else
                {
                    sp = World.TheGameType.GetRandomSpawnPoint(World, Fighter, bMinimizePlayerDistance);
                }
            }

            return sp;
        }

        /// <summary>
        /// Clears per-life controller state, with LastGroundState starting as Airbourne.
        /// </summary>
        private void ResetTemporaryVariables()
        {
            AimDir = Vector2.Zero;
            AttackCooldownTimer = 0.0f;
            LastGroundState = Fighter.EGroundInteractionState.Airbourne;
            LastInputDir = Vector2.Zero;
            LastMoveGravityDir = Vector2.Zero;
            LastLateralMovement = 0.0f;
            DancingInputDir = Vector2.Zero;
            DancingDown = Vector2.Zero;
            bPreventingDancing = false;
            PersistentMovementInput = Vector2.Zero;
            PersistentDesiredLateralMovement = 0.0f;
            Fighter.AimAngle = 0;
        }

        /// <summary>
        /// Builds a text payload with the spawn point's id, location and character asset path for
        /// analytics, and writes the queue event to the replay.
        /// </summary>
        public virtual void OnSpawnQueued(SpawnPoint sp)
        {
            StringBuilder sb = GameWork.StringHelpers.BorrowStringBuilder("SpawnPoint:");
            sb.Append(sp != null ? sp.GetGuidString() : "00000000-0000-0000-0000-000000000000");
            if (sp != null)
            {
                GameWork.StringHelpers.AppendVector(sb, "SpawnpointLocation", sp.Location, 2);
            }
            if(Fighter != null)
            {
            sb.Append(",CharacterDef:");
            sb.Append(Fighter.CharacterDef.GetAssetPath());
            }
            World.TheReplaySystem.WriteSpawnQueueEvent(Fighter, sp);

            AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EAnalyticEventType.FighterAction, Fighter, GameWork.StringHelpers.BorrowStringBuilder("EnqueueSpawn"), 0, sb);
        }

        public virtual void CancelQueuedSpawn()
        {
            EnqueuedSpawnPoint = null;
            SpawnCountDownTimer = 0.0f;
        }

        public virtual void OnSpawned(SpawnPoint sp)
        {
            ResetTemporaryVariables();
            SpawnCountDownTimer = 0.0f;
            EnqueuedSpawnPoint = null;
            Fighter.World.TheGameType.BroadcastAIEvent(Fighter.World, AIBrain.EEvent.Spawn, Fighter, Fighter.Location);
        }

        public virtual void OnDie(GameWorld world, ScriptableObject killer)
        {
            // Input-disable time does not count down while the fighter is dead, so it is cleared
            // here so the next life starts with input enabled.
            InputDisabledTime = 0.0f;
            ResetTemporaryVariables();
            Fighter.World.TheGameType.BroadcastAIEvent(Fighter.World, AIBrain.EEvent.Die, Fighter, Fighter.Location);
        }

        public virtual void OnKill(GameWorld world, Fighter victim)
        {

        }

        private void ChooseAttackDirectionBasedOnLateralMovement()
        {
            // Angles use the same byte scale SetAimAngle produces: 0 is direction (1,0) and 128 is
            // (-1,0). Zero lateral movement leaves AimAngle as it was.
            AimDir = Vector2.Zero;

            // aim in the direction of lateral movement
            if (Fighter.DesiredLateralMovement > 0.0f)
            {
                Fighter.AimAngle = 0;
            }
            else if (Fighter.DesiredLateralMovement < 0.0f)
            {
                Fighter.AimAngle = 128;
            }
        }

        protected virtual void Jump(Vector2 parameters)
        {
            // Unlike in DoMoveAction, the jump's lateral value is the raw dot product, neither
            // thresholded nor clamped.
            Fighter.DesiredLateralMovement = Vector2.Dot(parameters, Fighter.Right);

            StringBuilder sb = GameWork.StringHelpers.BorrowStringBuilder("DesiredLateralMovement:");
            GameWork.StringHelpers.AppendFloat(sb, Fighter.DesiredLateralMovement, 2);

            float jumpImpulse = Settings.JumpImpulse;
            float jumpAcceleration = Settings.JumpAcceleration;

            // In the air the impulse is zeroed so only the acceleration applies. On the ground,
            // Running is logged as a running jump and any other grounded state as a slide jump.
            if (Fighter.GroundState == Fighter.EGroundInteractionState.Airbourne)
            {
                AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EAnalyticEventType.FighterJump, Fighter, GameWork.StringHelpers.BorrowStringBuilder("Jump:Air"), jumpAcceleration);
                World.TheReplaySystem.WriteFighterMotionEvent(Fighter, ReplaySystem.EFighterMotionEvent.JumpAirbourne, jumpAcceleration);
                jumpImpulse = 0.0f;
            }
            else
            {
                if (Fighter.GroundState == Fighter.EGroundInteractionState.Running)
                {
                    AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EAnalyticEventType.FighterJump, Fighter, GameWork.StringHelpers.BorrowStringBuilder("Jump:Ground"), jumpImpulse);

                    World.TheReplaySystem.WriteFighterMotionEvent(Fighter, ReplaySystem.EFighterMotionEvent.JumpRunning, jumpImpulse);
                }
                else
                {
                    AnalyticsSystem.RecordFighterEvent(AnalyticsSystem.EAnalyticEventType.FighterJump, Fighter, GameWork.StringHelpers.BorrowStringBuilder("Jump:Slide"), jumpImpulse);

                    World.TheReplaySystem.WriteFighterMotionEvent(Fighter, ReplaySystem.EFighterMotionEvent.JumpSliding, jumpImpulse);
                }
            }

            Fighter.Jump(jumpImpulse, jumpAcceleration, Settings.JumpAccelerationTime);
        }

        protected void ProcessAnimations(float deltaTime)
        {
            for (int i = 0; i < ActiveAnimations.Count; ++i)
            {
                // AnimIndex is 1-based because AddAnimation reserves 0 for failure.
                int animFuncIndex = ActiveAnimations.Data[i].AnimIndex - 1;
                bool bContinuedActive = AnimationFunctions[animFuncIndex](ref ActiveAnimations.Data[i], deltaTime);

                // Returning false marks the animation finished; otherwise it advances. A duration
                // of 0.5 gives AnimSpeed 2, so a deltaTime of 0.1 adds 0.2 and the animation ends
                // after five such frames.
                if (!bContinuedActive)
                {
                    ActiveAnimations.Data[i].Progress = 1.0f;
                    continue;
                }

                ActiveAnimations.Data[i].Progress = Math.Min(ActiveAnimations.Data[i].Progress + deltaTime * ActiveAnimations.Data[i].AnimSpeed, 1.0f);
            }

            // Walking backwards lets Remove(i) run without skipping entries. Each finished
            // animation gets one more call, with a tiny deltaTime at Progress 1, before it is
            // removed.
            for (int i = ActiveAnimations.Count - 1; i >= 0; --i)
            {
                if (ActiveAnimations.Data[i].Progress >= 1.0f)
                {
                    int animFuncIndex = ActiveAnimations.Data[i].AnimIndex - 1;
                    AnimationFunctions[animFuncIndex](ref ActiveAnimations.Data[i], 0.0001f);
                    ActiveAnimations.Remove(i);
                }
            }
        }

        protected void ProcessSounds(float deltaTime)
        {
            // If the stickman animator has a run base-layer animation, distance-based footsteps
            // are skipped and LastFootStepDistance is left unchanged.
            StickmanFighterAnimator animator = Fighter.Animator as StickmanFighterAnimator;
            if ( null != animator )
            {
                if ( animator.HasBaseLayerAnimation( StickmanFighterAnimator.EBaseLayerAnim.Run ) )
                {
                    return;
                }
            }

            bool bIsRunning = (Fighter.GroundState == Fighter.EGroundInteractionState.Running);
            if (bIsRunning && (Settings.FootstepSoundInterval > 0.0f))
            {
                float distDiff = Fighter.RunDistance - LastFootStepDistance;
                if (distDiff >= Settings.FootstepSoundInterval)
                {
                    // Advancing by exactly one interval keeps the leftover distance. With an
                    // interval of 1, last at 1 and RunDistance at 2.5, a step plays and last
                    // becomes 2; at most one footstep plays per frame.
                    LastFootStepDistance += Settings.FootstepSoundInterval;

                    PlaySound("footstep");
                }
            }
            else
            {
                // Any frame spent not running restarts the footstep distance from zero.
                LastFootStepDistance = 0.0f;
            }
        }

        /// <summary>
        /// Returns false when the character has no sound reference or its library asset is not
        /// loaded, and otherwise whatever PlayRandomSound returns. The StringBuilder overload below
        /// behaves the same way.
        /// </summary>
        public bool PlaySound(string cueName)
        {
            if (Fighter.CharacterDef.Asset.Sounds == null)
            {
                return false;
            }

            GameWork.Audio.SoundLibrary library = Fighter.CharacterDef.Asset.Sounds.Asset;

            if (library == null)
            {
                return false;
            }

            return library.PlayRandomSound(cueName);
        }

        public bool PlaySound(StringBuilder cueName)
        {
            if (Fighter.CharacterDef.Asset.Sounds == null)
            {
                return false;
            }

            GameWork.Audio.SoundLibrary library = Fighter.CharacterDef.Asset.Sounds.Asset;

            if (library == null)
            {
                return false;
            }

            return library.PlayRandomSound(cueName);
        }

        public virtual void Notify(string eventName)
        {
            // OVERRIDE ME!
        }

        protected Vector2 GetMuzzleLocation()
        {
            return Fighter.GetAimingCenter();
        }

        public float GetProjectileTravelTime(Vector2 targetLoc, Vector2 targetVelocity)
        {
            Vector2 targetDir = (targetLoc - GetMuzzleLocation());
            float dist = targetDir.Length();

            // Tiny distances leave the direction unnormalized to avoid dividing by nearly zero.
            if (dist > 0.00048828125f)
            {
                targetDir = targetDir / dist;
            }
            return GetProjectileTravelTime(targetLoc, targetVelocity, targetDir, dist);
        }

        protected float GetProjectileTravelTime(Vector2 targetLoc, Vector2 targetVelocity, Vector2 targetDir, float targetDist)
        {
            ShootingWeapon weapon = Fighter.Inventory.EquippedShootingWeapon;
            // Only projectile weapons have a travel time; any other weapon, or none, gives 0.
            if (weapon != null && GameWork.TypeHelpers.IsA(weapon, typeof(ProjectileWeapon)))
            {
                float speed = ((ProjectileWeaponTemplate)weapon.Template).ProjectileSpeed;
                // Closing speed is the projectile speed minus the target's velocity along the
                // muzzle-to-target direction. Speed 100, a target moving away at 20 and a distance
                // of 400 give 400/80 = 5 seconds. The small floor stops a target that outruns the
                // projectile from causing a division by zero or by a negative speed.
                float dp = -Vector2.Dot(targetVelocity, targetDir);
                float totalSpeed = speed + dp;
                float travelTime = targetDist / Math.Max(totalSpeed, 0.00048828125f);

                return travelTime;
            }

            return 0.0f;
        }

		public void Crash()
		{
			// Calling ToString on a null reference throws NullReferenceException, so a Crash event
			// ends in that exception.
			object crash = null;
			crash.ToString();
		}

        public string GetCurrentStateName()
        {
            return StateMachine.GetCurrentStateName();
        }

        /// <summary>
        /// Returns a 1-based index for PlayAnimation, leaving 0 to mean failure.
        /// </summary>
        protected int AddAnimation(AnimationFunc func)
        {
            int output = AnimationFunctions.Count;
            AnimationFunctions.Add(func);
            return (output + 1); // 0 is failure
        }

        public void PlayAnimation(int animIndex, Boolean bLooping, float duration, Vector3 vectorParameter)
        {
            FighterAnimation anim = new FighterAnimation();
            anim.AnimIndex = animIndex;
            anim.bLooping = bLooping;
            // A duration of 0 gives infinite speed, so the animation finishes on its first update
            // with a positive deltaTime.
            anim.AnimSpeed = 1.0f / duration;
            anim.Progress = 0.0f;
            anim.Vector0 = vectorParameter;
            ActiveAnimations.Add(anim);
        }

        private static GameWork.Graphics.Sprite2DAnimating.AnimationValueFunc DoorOpenCloseAnimDelegate = DoorOpenCloseSpriteAnim;
        private static float DoorOpenCloseSpriteAnim(GameWork.Graphics.Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
        {
            float f = sprite.AnimationProgress;
            // Triangle pulse scaled to 3: progress 0 gives 0, 0.25 gives 1.5, 0.5 gives the peak
            // of 3, and 1 gives 0 again.
            float result = (1 - System.Math.Abs(1 - 2 * f));
            result *= 3.0f;

            SetOvelayParameters(sprite, scene);
            return result;
        }

        static void SetOvelayParameters(GameWork.Graphics.Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
        {
            // Only PaperDistortion.fx sprites copy WorldToOverlay and OverlayOpacity, taken from
            // camera 0's post-processes that have the matrix. When several have it, the last one
            // wins.
            if (sprite.Material.Effect.Equals("PaperDistortion.fx") && scene.GetNumCameraControlProxies() > 0)
            {
                GameWork.Graphics.CameraControlProxy camera = scene.GetCameraControlProxy(0);
                for (int i = 0; i < camera.PostProcesses.Count; ++i)
                {
                    GameWork.Graphics.PostProcessControlProxy process = camera.PostProcesses[i];
                    Matrix? processWorldToOverlayMatrix = process.Material.GetMatrixParameter("WorldToOverlay");
                    if (processWorldToOverlayMatrix != null)
                    {
                        sprite.Material.SetMatrixParameter("WorldToOverlay", processWorldToOverlayMatrix.Value);
                        sprite.Material.SetFloatParameter("OverlayOpacity", process.Material.GetFloatParameter("OverlayOpacity").Value);
                    }
                }
            }
        }

        float SpawnGlowAnim(GameWork.Graphics.Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
        {
            GameWork.Graphics.Material m = sprite.Material;
            // Once the controller's Fighter is gone, the glow colour is set to a zero vector, the
            // sprite detaches this function, and 1.01 is returned, past the 0 to 1 progress range.
            if (null == Fighter)
            {
                m.SetVectorParameter("ObjectColor", new Vector4());
                sprite.AnimationComputationFunc = null;
                return 1.01f;
            }
            else
            {
                m.SetVectorParameter("ObjectColor", Fighter.Color.ToVector4());
            }
            // Progress runs 10% fast, reaching 1 at about 0.91 of the sprite's progress.
            // FadeRadius is 1 - 4(p - 0.5)^2, clamped: 0 at p 0 and p 1, 1 at p 0.5, and 0.75 at p
            // 0.25.
            float progress = GameWork.MiscMath.Clamp(sprite.AnimationProgress * 1.1f, 0.0f, 1.0f);
            float fade = progress - 0.5f;
            fade *= fade;
            fade = GameWork.MiscMath.Clamp(1.0f - (4.0f * fade), 0.0f, 1.0f);
            m.SetFloatParameter("FadeRadius", fade);

            // The random offset set in PlaySpawnEffects shifts where along the diagonal the
            // occlusion and noise patterns start. At progress 1 the rotation is 7.5/(2π), about
            // 1.19 radians.
            float time = SpawnEffectsRandomVal + progress;
            float randomTransScale = 0.5f;
            Vector2 randomTranslate = new Vector2(0.707f, 0.707f) * time * randomTransScale;
            float randomFreq = 7.5f;
            float rotation = (float)(progress * randomFreq / (2.0 * System.Math.PI));
            Matrix randomTransform = Matrix.CreateRotationZ(rotation) * Matrix.CreateTranslation(new Vector3(randomTranslate, 0.0f));
            m.SetMatrixParameter("OcclusionTransform", randomTransform);

            Vector2 randomNoiseTranslate = new Vector2(-0.707f, 0.707f) * time * 0.2f;
            m.SetMatrixParameter("GlowNoiseTransform", Matrix.CreateTranslation(new Vector3(randomNoiseTranslate, 0.0f)));

            // Returns the raw sprite progress, not the sped-up value used above.
            return sprite.AnimationProgress;
        }

        private void FinishSpawnSprite(GameWork.Graphics.Sprite2DAnimating self, float deltaTime, GameWork.Graphics.Scene scene)
        {
            // Runs as OnFinished for each tear sprite and removes it from the arena's page-tear
            // list it joined in PlaySpawnEffects.
            if (World != null && World.TheArena != null ) 
            {
                World.TheArena.RemovePageTearSprite(self);
            }
        }

        /// <summary>
        /// Delegates are held in fields so one instance per controller goes to every sprite; the
        /// materials are shared by every spawn effect this controller plays.
        /// </summary>
        GameWork.Graphics.Sprite2DAnimating.SpriteFunc FinishSpawnSpriteDelegate;
        GameWork.Graphics.Sprite2DAnimating.AnimationValueFunc SpawnGlowAnimDelegate;
        GameWork.Graphics.Material SpawnTearMaterial;
        GameWork.Graphics.Material SpawnTearColorMaterial;
        GameWork.Graphics.Material SpawnTearPostProcessMaterial;
        GameWork.Graphics.Material SpawnGlowMaterial;

        public void InitMaterials()
        {
            SpawnTearMaterial = new GameWork.Graphics.Material();
            SpawnTearMaterial.Effect = "SpriteBatcher.fx";
            SpawnTearMaterial.Technique = "TransparentFlipbookTechnique";

            SpawnTearColorMaterial = new GameWork.Graphics.Material();
            SpawnTearColorMaterial.Effect = "PageTear.fx";
            SpawnTearColorMaterial.Technique = "PlayerColorFlipbookTechnique";

            SpawnTearPostProcessMaterial = new GameWork.Graphics.Material();
            SpawnTearPostProcessMaterial.Effect = "PaperDistortion.fx";
            SpawnTearPostProcessMaterial.Technique = "ReversedMaskFlipbookTechnique";
            SpawnTearPostProcessMaterial.SetTextureParameter("OverlayTexture", "PaperOverlay");
            SpawnTearPostProcessMaterial.SetTextureParameter("MaskTexture", "FX/PaperTear01");
            SpawnTearPostProcessMaterial.SetTextureParameter("WarpTexture", "FX/PaperCrinkle");

            SpawnTearPostProcessMaterial.SetFloatParameter("BumpStrength", 0.5f);
            SpawnTearPostProcessMaterial.SetFloatParameter("WarpScale", (1.0f / 256.0f));

            SpawnGlowMaterial = new GameWork.Graphics.Material();
            SpawnGlowMaterial.Effect = "TearGlow.fx";
            SpawnGlowMaterial.Technique = "OcclusionGlowSpriteTechnique";
            SpawnGlowMaterial.SetTextureParameter("OpacityTexture", "FX/CloudTiling01");
            SpawnGlowMaterial.SetTextureParameter("OcclusionTexture", "FX/RandomText");
            SpawnGlowMaterial.SetVectorParameter("ObjectColor", Color.White.ToVector4());
            SpawnGlowMaterial.SetFloatParameter("OcclusionRadius", 0.3f);
            SpawnGlowMaterial.SetFloatParameter("FadeRadius", 1.0f);
            SpawnGlowMaterial.SetVectorParameter("InnerBoxSize", new Vector4());
            SpawnGlowMaterial.SetFloatParameter("Openness", 0.0f);
            SpawnGlowMaterial.SetFloatParameter("CloudNoiseScale", 1.0f);
            SpawnGlowMaterial.SetFloatParameter("RayLengthChangeFrequency", 1.0f);
            SpawnGlowMaterial.SetMatrixParameter("OcclusionTransform", Matrix.Identity);
            SpawnGlowMaterial.SetMatrixParameter("GlowNoiseTransform", Matrix.Identity);

            FinishSpawnSpriteDelegate = FinishSpawnSprite;
            SpawnGlowAnimDelegate = SpawnGlowAnim;
        }

        protected void PlaySpawnEffects(SpawnPoint sp)
        {
            if (sp == null)
            {
                return;
            }

            // Right is taken from the spawn transform, reduced to 2D and normalized.
            Vector2 right = Vector2.Normalize(new Vector2(sp.Transform.Right.X, sp.Transform.Right.Y));
            PlaySpawnEffects(sp.Location, right);
        }

        protected void PlaySpawnEffects(Vector2 location, Vector2 right)
        {
            PlaySound("spawnqueued");
            // This 1.5-second timer is also the lifetime of each sprite spawned below, and Update
            // counts it down.
            SpawnEffectsFinishedTimer = 1.5f;
            SpawnEffectsRandomVal = (float)GameWork.MiscMath.NonDeterministicRandDouble(0.0, 10.0f);

            // Tear sprites go on the layer one below FighterLayer, and the glow goes one layer
            // further down.
            uint layerMask = World.TheArena.Properties.FighterLayer - 1;

            // Up is right turned 90 degrees counterclockwise. The tear is centred half a fighter
            // height above the location and is three fighter heights square.
            Vector2 up = new Vector2(-right.Y, right.X);
            Vector2 tearLocation = location + up * Fighter.PhysicalSize.Y * 0.5f;
            Vector2 tearSize = new Vector2(Fighter.PhysicalSize.Y * 3.0f);

            GameWork.Graphics.Sprite2DAnimating spawnTear = Fighter.Scene.SpawnAnimatingSprite(tearLocation, tearSize, right, GameWork.Graphics.RenderCamera.ERenderPass.Regular, layerMask, SpawnTearMaterial,
                "FX/PaperTear01", Color.White, SpawnEffectsFinishedTimer, false, 2, 3);
            GameWork.Logger.Assert(spawnTear != Fighter.FlipbookSprite, "Recycled fighter flipbook sprite!");
            spawnTear.AnimationComputationFunc = DoorOpenCloseAnimDelegate;
            World.TheArena.AddPageTearSprite(spawnTear);
            spawnTear.OnFinished = FinishSpawnSpriteDelegate;

            GameWork.Graphics.Sprite2DAnimating spawnTearColor = Fighter.Scene.SpawnAnimatingSprite(tearLocation, tearSize, right, GameWork.Graphics.RenderCamera.ERenderPass.Regular, layerMask, SpawnTearColorMaterial,
                "FX/PaperTear01_Outline", Color.White, SpawnEffectsFinishedTimer, false, 2, 3);
            // PlayerColor is set on the shared colour material, so it holds the colour of the most
            // recent spawn.
            SpawnTearColorMaterial.SetVectorParameter("PlayerColor", Fighter.CharacterDef.Asset.Visuals.Asset.Color.ToVector4());
            spawnTearColor.AnimationComputationFunc = DoorOpenCloseAnimDelegate;
            World.TheArena.AddPageTearSprite(spawnTearColor);
            spawnTearColor.OnFinished = FinishSpawnSpriteDelegate;

            GameWork.Graphics.CameraControlProxy cameraProxy = Fighter.Scene.GetCameraControlProxy(0);
            // The post-process tear is made only when camera 0 has post-processes, and
            // SceneTexture is bound once on first use. This sprite is not added to the arena's
            // page-tear list.
            if (cameraProxy.PostProcesses.Count > 0)
            {
                if (string.IsNullOrEmpty(SpawnTearPostProcessMaterial.GetTextureParameter("SceneTexture")))
                {
                    SpawnTearPostProcessMaterial.SetTextureParameter("SceneTexture", cameraProxy.Name + ".Postprocess");
                }
                GameWork.Graphics.Sprite2DAnimating spawnTearPostProcess = Fighter.Scene.SpawnAnimatingSprite(tearLocation, tearSize, right, 
                    GameWork.Graphics.RenderCamera.ERenderPass.PostProcess, layerMask, SpawnTearPostProcessMaterial,
                    null, Color.White, SpawnEffectsFinishedTimer, false, 2, 3);
                spawnTearPostProcess.AnimationComputationFunc = DoorOpenCloseAnimDelegate;
            }

            // The glow is three times the size of the tear and is driven by SpawnGlowAnim.
            GameWork.Graphics.Sprite2DAnimating spawnGlow = Fighter.Scene.SpawnAnimatingSprite(tearLocation, tearSize * 3.0f, right, GameWork.Graphics.RenderCamera.ERenderPass.Regular, 
                layerMask - 1, SpawnGlowMaterial, null, Color.White, SpawnEffectsFinishedTimer, false, 1, 1);
            GameWork.Logger.Assert(spawnGlow != Fighter.FlipbookSprite, "Recycled fighter flipbook sprite!");
            spawnGlow.AnimationComputationFunc = SpawnGlowAnimDelegate;
        }

        /// <summary>
        /// Time left on the spawn visual effect, counted down in Update. While it is positive, the
        /// post-process material's colour transform is refreshed each frame.
        /// </summary>
        private float SpawnEffectsFinishedTimer = 0.0f;
        private float SpawnEffectsRandomVal = 0.0f;
    }
}
