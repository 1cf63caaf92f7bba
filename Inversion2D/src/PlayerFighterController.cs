/*
 * Turns a human player's input events into fighter actions, camera events and analytics records,
 * and drives the floating player label above the fighter. HandleEvent marks input activity,
 * gathers separate directional button presses into one direction, and rotates Move, Jump and Aim
 * parameters out of camera space before passing them to the base class. ProcessInputEventQueue
 * then sends that gathered direction as one Move event. PerformAction handles shooting,
 * lateral-locked movement, queued jumps and mouse aim, and mouse aim and auto-aim use the camera
 * projection and collision world to pick an aim direction. Update runs the jump queue, input
 * recording and label each frame, and InitCamera must supply a camera before any movement or aim
 * event arrives.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Input;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Geometry;
using Inversion2D;
using Inversion2D.Camera;
using Inversion2D.Physics;
using RenderControlProxy = GameWork.Graphics.RenderControlProxy;

namespace Inversion2D
{
	/// <summary>
	/// Overriden FighterController for human players.
	/// </summary>
    public class PlayerFighterController : FighterController
    {
        /// <summary>
        /// Sets Owner and World before InitPlayerFighterController, which precomputes auto-aim
        /// cosines and resets the aim-device timestamps.
        /// </summary>
        public PlayerFighterController(Player owner, GameWorld world, PlayerFighterControllerSettings settings) : base (settings)
        {
            Owner = owner;
            World = world;
            InitPlayerFighterController();
        }
        /// <summary>
        /// Same as the other constructor, but passes an input archetype on to the base class.
        /// </summary>
        public PlayerFighterController(Player owner, GameWorld world, PlayerFighterControllerSettings settings, InputStateMachineArchetype inputArchetype) : base(settings, inputArchetype)
        {
            Owner = owner;
            World = world;
            InitPlayerFighterController();
        }

        /// <summary>
        /// The player indicator is a separate screen proxy, so it is destroyed here after the base
        /// teardown.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            if (PlayerIndicator != null) PlayerIndicator.Destroy();
        }

        /// <summary>
        /// Every fighter change rebuilds the indicator, because its scene and colour come from the
        /// new fighter.
        /// </summary>
        public override void SetFighter(Fighter fighter)
        {
            base.SetFighter(fighter);
            
            // Change player indicator based on fighter
            InitPlayerIndicator();
        }

        public override void BeginRound(GameWorld world)
        {
            // Base behavior.
            base.BeginRound(world);

            // Reset last input time
            LastInputTime = 0;

            // With both timestamps at the lowest value, the tie test in MouseAim (gamepad time >=
            // mouse time) returns early. The mouse does not steer aim until a MouseAim event with
            // real motion stamps a newer time.
            LastGamepadAimTime = -float.MaxValue;
            LastMouseAimTime = -float.MaxValue;
        }

        /// <summary>
        /// With no game type there is no round state to check, so activation is allowed. Otherwise
        /// the owner must be enabled and the round must be running and not paused.
        /// </summary>
        public override bool ShouldAutoActivate()
        {
            if (World.TheGameType == null)
            {
                return true;
            }

            return (Owner.bEnabled && World.TheGameType.IsRoundActive() && !World.TheGameType.IsPaused());         
        }

        public override bool IsAI()
        {
            return IsAI(false);
        }

        /// <summary>
        /// Reports AI when a Brain exists and is enabled. Passing true skips the assertion that the
        /// owning Player agrees with this result.
        /// </summary>
        public bool IsAI(bool bReentrant)
        {
            bool bAI = (null != Brain && Brain.IsEnabled());
            Logger.Assert(bReentrant || bAI == this.Owner.IsAI(true), "Inconsistent AI status between Player and PlayerFighterController", false);
            return bAI;
        }

        /// <summary>
        /// Only checks: enabling the controller while the owning Player is disabled raises a
        /// non-fatal assertion.
        /// </summary>
        public override void OnEnabledChanged()
        {
            if (IsEnabled())
            {
                Logger.Assert(Owner.bEnabled, 
                    "PlayerFighterController being enabled without the owning Player being enabled", false);
            }
        }

        /// <summary>
        /// Spawn effects play only when there is a spawn point to play them at.
        /// </summary>
        public override void OnSpawnQueued(SpawnPoint sp)
        {
            base.OnSpawnQueued(sp);
            if (null != sp)
            {
                PlaySpawnEffects(sp);
            }
        }

        /// <summary>
        /// Shows the indicator again after every spawn. The Brain gets spawn, death and kill
        /// notices only while IsAI holds.
        /// </summary>
        public override void OnSpawned(SpawnPoint sp)
        {
            base.OnSpawned(sp);
            
            DisplayPlayerIndicator();

            if (IsAI())
            {
                Brain.OnSpawned();
            }
        }

        public override void OnDie(GameWorld world, ScriptableObject killer)
        {
            base.OnDie(world, killer);
            if (IsAI())
            {
                Brain.OnDie(world, killer);
            }
        }

        public override void OnKill(GameWorld world, Fighter victim)
        {
            base.OnKill(world, victim);
            
            if (IsAI())
            {
                Brain.OnKill(world, victim);
            }
        }

        /// <summary>
        /// Visibility follows the global HUD setting. Resetting the countdown and the catch-up flag
        /// makes the label glide back over the fighter, capped in speed, and then stay for
        /// PlayerIndicatorLifeSpan seconds.
        /// </summary>
        public void DisplayPlayerIndicator()
        {
            if (null != PlayerIndicator)
            {
                PlayerIndicator.bVisible = GameWork.EngineGlobalSettings.GraphicsSettings.bShowHUD;
                PlayerIndicatorRemainingTime = PlayerIndicatorLifeSpan;
                bPlayerIndicatorCaughtUp = false;
            }
        }

        public override void OnButtonsChanged(PlayerInputState buttons)
        {
            base.OnButtonsChanged(buttons);
        }

        /// <summary>
        /// Runs after the base queue processing, so all directional button events of this frame are
        /// already summed. The sum is sent as one Move only when keyboard input is allowed. The sum
        /// and its flag are cleared every frame either way.
        /// </summary>
        public override void ProcessInputEventQueue()
        {
            base.ProcessInputEventQueue();

            if (bAllowKeyboardInput && bUsedMultiButtonMovement)
            {
                FinishMultiButtonMovementInput();
            }

            MultiButtonMovementInputDirection = Vector2.Zero;
            bUsedMultiButtonMovement = false;
        }

        /// <summary>
        /// Resets and reroutes events before handing them to the base class and the camera style.
        /// Event names are compared as strings, so names here must match the names the input system
        /// sends.
        /// </summary>
        public override bool HandleEvent(InputReceiverEvent e)
        {
            // Any event except StopChargingGrenade counts as player activity, and MouseAim counts
            // only when it carries motion. This updates LastInputTime and clears the idle counter.
            if (!e.Name.Equals("StopChargingGrenade"))
            {
                if (!e.Name.Equals("MouseAim") || e.Parameters.LengthSquared() > 0)
                {
                    LastInputTime = CurrentSimulationTime;
                    NonInputSecondCounter = 0;
                }
            }

            // Gamepad aim is timestamped so MouseAim can tell which device aimed last, then
            // renamed so it follows the ordinary Aim path below.
            if (e.Name.Equals("GamepadAim"))
            {
                LastGamepadAimTime = World.CurrentTime;
                e.Name = "Aim";
            }
            else if (e.Name.Equals("MoveUp"))
            {
                // The button strength in X scales the camera's up axis, giving a world direction.
                // That direction is first sent again through this method as a low-priority aim
                // event, and then renamed so the block below adds it to this frame's movement sum.
                Vector3 dir = e.Parameters.X * Camera.Data.ViewMatrix.Up;
                e.Parameters = new Vector2(dir.X, dir.Y);
                e.Name = "AimUp_LowPrio";
                HandleEvent(e);
                e.Name = "MultiButtonMove";
            }
            else if (e.Name.Equals("MoveDown"))
            {
                Vector3 dir = e.Parameters.X * Camera.Data.ViewMatrix.Down;
                e.Parameters = new Vector2(dir.X, dir.Y);
                e.Name = "AimDown_LowPrio";
                HandleEvent(e);
                e.Name = "MultiButtonMove";
            }
            else if (e.Name.Equals("MoveRight"))
            {
                Vector3 dir = e.Parameters.X * Camera.Data.ViewMatrix.Right;
                e.Parameters = new Vector2(dir.X, dir.Y);
                e.Name = "AimRight_LowPrio";
                HandleEvent(e);
                e.Name = "MultiButtonMove";
            }
            else if (e.Name.Equals("MoveLeft"))
            {
                Vector3 dir = e.Parameters.X * Camera.Data.ViewMatrix.Left;
                e.Parameters = new Vector2(dir.X, dir.Y);
                e.Name = "AimLeft_LowPrio";
                HandleEvent(e);
                e.Name = "MultiButtonMove";
            }

            // Directional buttons are summed, not dispatched. For example, MoveUp and MoveRight at
            // full strength with an unrotated camera add (0,1) and (1,0), giving (1,1), which
            // ProcessInputEventQueue later sends as one Move.
            if (e.Name.Equals("MultiButtonMove"))
            {
                MultiButtonMovementInputDirection += e.Parameters;
                bUsedMultiButtonMovement = true;
                return true;
            }

            // Only mouse motion with squared length above 0.0001 counts as mouse aiming. Tiny
            // jitter does not take aim away from the gamepad.
            if (e.Name.Equals("MouseAim") &&
                e.Parameters.LengthSquared() > 0.0001f)
            {
                LastMouseAimTime = World.CurrentTime;
            }

            if ("Move" == e.Name || "Jump" == e.Name || "Aim" == e.Name)
            {
                // Movement is recorded before the camera rotation, so analytics and lateral
                // locking see the input as it was in screen space.
                RecordMovementInput(ref e);
                // Multiplying by the transposed view matrix undoes the camera rotation (this
                // assumes no scaling), which turns screen-relative input into world directions.
                e.Parameters = Vector2.TransformNormal(e.Parameters, Matrix.Transpose(Camera.Data.GetViewMatrix()));

                if ("Aim" == e.Name)
                {
                    // Aim goes one step further into the fighter's local frame, so it stays
                    // relative to the fighter's orientation.
                    e.Parameters = Vector2.TransformNormal(e.Parameters, Fighter.CollisionMesh.InvTransformMatrix);
                }
            }

            bool bProcessed = base.HandleEvent(e);

            // Every event name, handled or not, is also queued to the camera style so camera
            // responses can react to it.
            if (null != CameraStyle)
            {
                CameraStyle.QueueEvent(e.Name, Camera, this);
            }

            return bProcessed;
        }

        /// <summary>
        /// On the ground any pending queued jump is cleared first, so a landing jump fired from
        /// Update does not fire a second time.
        /// </summary>
        protected override void Jump(Vector2 parameters)
        {
            // Unqueue a pending jump if we're grounded
            if ((Fighter.EGroundInteractionState.Airbourne != Fighter.GroundState))
            {
                UnqueueJump();
            }

            base.Jump(parameters);
        }

        /// <summary>
        /// Only Move and Jump are recorded. Aim passes through unchanged, and the frame is flagged
        /// as having input so UpdateInputRecording does not log a zero.
        /// </summary>
        private void RecordMovementInput(ref InputReceiverEvent e)
        {
            if ("Move" == e.Name || "Jump" == e.Name)
            {
                ConditionallyRecordMovementInputValue(e.Parameters);
                bInputEventThisFrame = true;
            }
        }

        /// <summary>
        /// Sends a Move even when the sum is zero, as long as the last recorded movement was not
        /// zero. Releasing every direction button therefore still produces one stopping Move.
        /// </summary>
        private void FinishMultiButtonMovementInput()
        {
            // If this is a new direction, record it.
            if (MultiButtonMovementInputDirection != Vector2.Zero || LastMovementInput != Vector2.Zero)
            {
                InputReceiverEvent e = new InputReceiverEvent();
                e.Name = "Move";
                e.Parameters = MultiButtonMovementInputDirection;
                e.Player = (PlayerIndex)Owner.PlayerID;

                HandleEvent(e);
            }

            ConditionallyRecordMovementInputValue(MultiButtonMovementInputDirection);
            bInputEventThisFrame = true;
        }

        /// <summary>
        /// Logs an analytics event only when the input moved more than 0.05 from the last logged
        /// value. For example, going from (0,0) to (0.04,0.03) is a change of exactly 0.05, so the
        /// squared test 0.0025 &gt; 0.0025 fails and nothing is logged.
        /// </summary>
        private void ConditionallyRecordMovementInputValue(Vector2 input)
        {
            // Do not record it had hardly changed since the last record
            Vector2 diff = input - LastMovementInput;
            if (diff.LengthSquared() > (0.05f * 0.05f))
            {
                var info = StringHelpers.BorrowStringBuilder();
                StringHelpers.AppendVector(info, "Input", input, 3);
                Inversion2D.AnalyticsSystem.RecordFighterEvent(Inversion2D.AnalyticsSystem.EFighterEvent.FE_InputChange, this.Fighter, StringHelpers.BorrowStringBuilder("Input:Move"), 0, info);

                LastMovementInput = input;
            }
            // Input shorter than 1/64 is treated as released. The lateral lock is cleared, so a
            // locked Move then produces no movement.
            if (input.LengthSquared() < 1.0f/(64.0f*64.0f))
            {
                InitialMovementInput = Vector2.Zero; // No.
                InitialLateralMovementDir = 0.0f;
            }
            else if(bLockLateralDirection)
            {
                // A new lateral direction is chosen only when the input has moved more than 0.3
                // from the input that set the current direction.
                const float InversionDifferenceThreshold2 = 0.3f*0.3f;
                const float MinCos = 0.0f;

                // Check here if we're travelling in a very different direction, if so, do something different.
                if ((input - InitialMovementInput).LengthSquared() > InversionDifferenceThreshold2)
                {
                    // >90 degree change is embodied by the dot product of the initial and current input, indicating a sharp change in directional input
                    if (Vector2.Dot(InitialMovementInput, input) < MinCos)
                    {
                        InitialLateralMovementDir = -InitialLateralMovementDir;
                    }
                    else
                    {
                        // This is a vector transform by the transpose, and is essentially the inverse transform (as long as there's no scaling!)
                        Vector2 localInput = Vector2.TransformNormal(input, Matrix.Transpose(Camera.Data.GetViewMatrix()));

                        // Set to the sign of the dot product with the fighter's right (moves left or right)
                        InitialLateralMovementDir = Math.Sign(Vector2.Dot(localInput, Fighter.Right));
                    }
                    // This becomes the reference input for later comparisons, so small drift after
                    // a big change does not recompute the direction.
                    InitialMovementInput = input;
                }
            }
        }

        /// <summary>
        /// Cases that break fall through to the base action. QueueJump returns at once, and
        /// MouseAim returns what MouseAim gives.
        /// </summary>
        public override bool PerformAction(string name, Vector2 parameters)
        {
            switch (name)
            {
                case "StartShooting":
                {
                        // Auto-aim adjusts the aim before the base class starts shooting. AI
                        // fighters use it only when their Brain allows it.
                        if (PlayerFighterSettings.bAutoAim &&
                            Fighter.IsAlive() &&
                            (!IsAI() || Brain.bAutoAimAllowed))
                        {
                            // Auto aim before shooting
                            AutoAim();
                        }
                        break;
                    }
                case "Move":
                    {
                        if (bLockLateralDirection)
                        {
                            // While locked, the stick's direction is thrown away and only its
                            // length is kept, along the fighter's right axis in the stored lateral
                            // direction. For example, (0.6,0.8) with a stored -1 becomes -Right at
                            // full speed. A stored 0 gives no movement.
                            parameters = (InitialLateralMovementDir * parameters.Length()) * Fighter.Right;
                        }
                        break;
                    }
                case "QueueJump":
                    {
                        // A jump is queued only while airborne and after the jump acceleration
                        // window has passed, so a press shortly before landing fires on touchdown.
                        // The action is always treated as handled and never reaches the base
                        // class.
                        if ((Fighter.EGroundInteractionState.Airbourne == Fighter.GroundState) && (Fighter.TimeSinceGrounded > Settings.JumpAccelerationTime))
                        {
                            JumpQueuedTimer = PlayerFighterSettings.JumpQueueDuration;
                            JumpQueuedParameters = parameters;
                        }
                        return true;
                    }
                case "MouseAim":
                    {                        
                        return MouseAim(parameters);
                    }
                default:
                    break;
            }

            return base.PerformAction(name, parameters);
        }

        /// <summary>
        /// MouseScreenPosition is a cursor offset from the screen centre, in pixels. It is updated
        /// before the device check, so the cursor keeps tracking even while the gamepad owns aim.
        /// </summary>
        protected bool MouseAim(Vector2 mouseDelta)
        {
            Vector2 WindowDims = GraphicsHelpers.GetWindowDimensions();
            CameraControlProxy camera = World.Scene.GetCameraControlProxy(0);
            // A camera resolution of zero on an axis means the window size is used for that axis.
            Vector2 viewDimensions = new Vector2(
                (camera.ResolutionX != 0) ? camera.ResolutionX : WindowDims.X,
                (camera.ResolutionY != 0) ? camera.ResolutionY : WindowDims.Y);

            MouseScreenPosition += mouseDelta;
            // Clamping to half the view on each axis keeps the cursor inside the visible area,
            // centred on zero.
            MouseScreenPosition = Vector2.Clamp(MouseScreenPosition, -0.5f*viewDimensions, 0.5f*viewDimensions);

            if (LastGamepadAimTime >= LastMouseAimTime)
            {
                // Gamepad has aimed most recently, use that, and exit 
                return true;
            }

            // Test if we should ignore the mouse
            InversionInputConfig input = (InversionInputConfig)EngineGlobalSettings.InputSettings;
            if (input.MouseAiming != EYesNo.Yes)
            {
                return true;
            }
            Vector2 mouseCursorPosition = MouseScreenPosition; 
            // Divides by half the view size to get the -1..1 range of projected coordinates. For
            // example, (320,-180) in a 1280x720 view becomes (0.5,-0.5), then (0.5,0.5) after the
            // Y flip below, because screen Y points down and projected Y points up.
            mouseCursorPosition /= 0.5f * viewDimensions;

            // Flip Y coordinate
            mouseCursorPosition.Y = -mouseCursorPosition.Y;

            // Compute screen position
            float mouseSensitivity = ((InversionInputConfig)EngineGlobalSettings.InputSettings).MouseSensitivity;
            mouseCursorPosition *= mouseSensitivity;

            Matrix projectionMatrix = camera.Data.ComputeProjectionMatrix(viewDimensions);
            Matrix viewProjectionMatrix = camera.Data.ViewMatrix*projectionMatrix;
            Matrix invViewProjectionMatrix = Matrix.Invert(viewProjectionMatrix);

            DynamicArray<float> layerDistances = World.Scene.GetLayerDistances();
            // The fighter layer's depth is used for the projection so the muzzle lands where the
            // fighter is actually drawn.
            float zDist = layerDistances[(int)World.TheArena.Properties.FighterLayer];

            Vector2 muzzleLocation = GetMuzzleLocation();
            // Projects the muzzle to screen space, and the divide by W completes the perspective
            // projection. The aim then becomes the screen-space vector from muzzle to cursor.
            Vector4 retVal = Vector4.Transform(new Vector4(muzzleLocation, zDist, 1), viewProjectionMatrix);
            retVal /= retVal.W;

            Vector2 screenDiffVector = mouseCursorPosition - new Vector2(retVal.X, retVal.Y);
            // TransformNormal ignores translation, so the inverse view-projection maps the screen
            // offset back to a world direction and not a world point.
            Vector2 worldDiffVector = Vector2.TransformNormal(screenDiffVector, invViewProjectionMatrix);

            Vector2 localDiffVector = Vector2.TransformNormal(worldDiffVector, Fighter.GetInvTransform());
            var lenSqr = localDiffVector.LengthSquared();
            // Very short vectors are left unscaled to avoid dividing by almost zero when the
            // cursor sits on the muzzle.
            if (lenSqr > 0.00001f)
            {
                localDiffVector /= (float)Math.Sqrt(lenSqr);
            }

            Aim(localDiffVector);

            // Scale the HUD cursor by the projection's aspect
            MouseHUDCursorPosition = mouseCursorPosition;
            // The HUD cursor reuses the same projected coordinates, with one axis scaled by the
            // other axis's projection scale term. Which axis depends on comparing M11 and M22.
            if (projectionMatrix.M11 < projectionMatrix.M22)
            {
                MouseHUDCursorPosition.Y *= projectionMatrix.M11;
            }
            else
            {
                MouseHUDCursorPosition.X *= projectionMatrix.M22;
            }

            return true;
        }

        /// <summary>
        /// Starts from the current aim, or when there is none, from a horizontal direction taken
        /// from melee handedness, using 1 when handedness is zero. The direction is converted to
        /// world space before searching for targets.
        /// </summary>
        protected bool AutoAim()
        {
            Vector2 aimDir = AimDir;
            if (Vector2.Zero == aimDir)
            {
                aimDir = new Vector2(Fighter.MeleeAttackHandedness != 0 ? Fighter.MeleeAttackHandedness : 1, 0);
            }

            // With this fixed at false, the diagonal cosine threshold is always the one used.
            bool bHorizontal = false;

            float directionCosineThreshold = bHorizontal ? PlayerFighterSettings.AutoAimHorizontalCosineThreshold : PlayerFighterSettings.AutoAimDiagonalCosineThreshold;
            Vector2 worldAimDir = Vector2.Normalize(Vector2.TransformNormal(aimDir, Fighter.Transform));

            return SetAimAngle(GetAutoAimDir(worldAimDir, directionCosineThreshold));
        }

        /// <summary>
        /// Takes a world-space aim direction and, when a projectile weapon is equipped, tries to
        /// point it at an enemy. Without one, baseAimDir is returned as given, with no conversion
        /// to the fighter's local frame.
        /// </summary>
        protected Vector2 GetAutoAimDir(Vector2 baseAimDir, float cosineThreshold)
        {
            
            //if we have a ProjectileWeapon equipped
            ProjectileWeapon weap = Fighter.Inventory.EquippedShootingWeapon as ProjectileWeapon;
            if(weap == null)
            {
                return baseAimDir;
            }

            // Targets farther than 15 fighter heights are ignored. Distances are compared squared
            // to avoid a square root per fighter.
            float maxAutoAimDistance = Fighter.PhysicalSize.Y * 15.0f;
            float maxAutoAimDistance2 = maxAutoAimDistance * maxAutoAimDistance;
            
            //find the fighter closest to the crosshair that is alive and standing on the ground
            Vector2 closestAimDir = baseAimDir;
            // The best cosine starts at the threshold, so only fighters within the threshold angle
            // of the current aim qualify. For example, a 30 degree threshold gives about 0.866.
            float closestAimCosine = cosineThreshold; //the normalized dot product of the avatar player's localDiffVector and the AA player's localDiffVector from the player
            Fighter autoAimTargetFighter = null;
            CollisionSet collSet = Fighter.World.CollisionWorld;

            DynamicArray<Fighter> fighters = Fighter.World.CollisionWorld.Fighters;
            for (int fighterIndex = 0; fighterIndex < fighters.Count; ++fighterIndex)
            {
                Fighter aaPlayerFighter = fighters[fighterIndex];
                if (!IsEnemy(aaPlayerFighter))
                {
                    continue;
                }

                Vector2 AAShootPos = GetMuzzleLocation();
                Vector2 AAFighterPos = aaPlayerFighter.GetCenter();
                
                LineSegment AASegment = new LineSegment(new Vector3(AAShootPos, 0), new Vector3(AAFighterPos, 0));

                Vector3 fighterDiff = AASegment.Diff;
                float fighterDiffLenSqr = fighterDiff.LengthSquared();

                //we don't want to AA if the target is too far away
                if (fighterDiffLenSqr > maxAutoAimDistance2)
                {
                    continue;
                }

                float fighterDiffLen = (float)Math.Sqrt(fighterDiffLenSqr);
                Vector2 fighterDir = new Vector2(fighterDiff.X, fighterDiff.Y);
                fighterDir /= fighterDiffLen;

                float cosine = Vector2.Dot(fighterDir, baseAimDir);

                //make sure the fighter is within our threshold of where we're currently aiming and that he is closer than the fighter we've already found
                if (cosine < closestAimCosine)
                {
                    continue;
                }
                
                //do a line trace to the target to make sure we can even hit him without worrying about walls
                CollisionResult checkFighterResult = collSet.TraceLine(AASegment, CollisionQueryFlags.All, 0, Fighter);
                if(checkFighterResult.ArenaResult.Block == null)
                {
                    closestAimCosine = cosine;
                    autoAimTargetFighter = aaPlayerFighter;
                }
            }

            if (autoAimTargetFighter != null)
            {
                Fighter fighter = autoAimTargetFighter;
                Vector2 fighterVelocity = fighter.Velocity2D;
                Vector2 AAShootPos = GetMuzzleLocation();
                Vector2 AAFighterPos = fighter.GetCenter();

                LineSegment AASegment = new LineSegment(new Vector3(AAShootPos, 0), new Vector3(AAFighterPos, 0));

                Vector3 fighterDiff = AASegment.Diff;
                float fighterDiffLenSqr = fighterDiff.LengthSquared();

                float fighterDiffLen = (float)Math.Sqrt(fighterDiffLenSqr);
                Vector2 fighterDir = new Vector2(fighterDiff.X, fighterDiff.Y);
                fighterDir /= fighterDiffLen;

                //only apply gravity to velocity if the target is flying
                if ((fighter.GroundState != Fighter.EGroundInteractionState.Airbourne))
                {
                    Vector2 gravDir = new Vector2(fighter.Transform.Up.X, fighter.Transform.Up.Y);
                    fighterVelocity -= gravDir * Vector2.Dot(fighterVelocity, gravDir);
                }

                closestAimDir = fighterDir;
                bool bAutoAimSuccessful = false;
                // The target's predicted position is its centre plus velocity times the projectile
                // travel time. The travel time itself is computed from the unflattened velocity.
                float projectileTravelTime = GetProjectileTravelTime(fighter.GetCenter(), fighter.Velocity2D, fighterDir, fighterDiffLen);
                Vector2 targetPosition = AAFighterPos + fighterVelocity * projectileTravelTime;

                CollisionResult initialTraceResult = collSet.TraceLine(AASegment, CollisionQueryFlags.All, 0, Fighter);
                if (initialTraceResult.ArenaResult.Block == null)
                {
                    CollisionMesh projectileMesh = weap.ProjWeapTemplate.Projectile.CollisionMesh;
                    const CollisionQueryFlags queryFlags = CollisionQueryFlags.All;
                    Vector2 outerBoundBestPosition = fighter.GetCenter();
                    Vector2 innerBoundBestPosition = targetPosition;
                    // Searches between the predicted point (inner bound) and a fallback point
                    // (outer bound), starting at the prediction. Each pass tests the midpoint of
                    // the two bounds.
                    Vector2 testPosition = innerBoundBestPosition;

                    const int iterations = 5;
                    for(int i = 0; i < iterations; ++i)
                    {
                        bool bGoodShot = false;

                        // Checks that the target could get from its centre to the test point
                        // without hitting the arena. If it hits, the hit location becomes the
                        // outer bound.
                        LineSegment traceSegment = new LineSegment(new Vector3(AAFighterPos, 0), new Vector3(testPosition, 1e-5f));
                        CollisionResult traceResult = collSet.TraceLine(traceSegment, CollisionQueryFlags.All, 0, Fighter);
                        if (traceResult.ArenaResult.Block == null)
                        {
                            // move the mesh to the shoot location
                            Matrix newMatrix = Matrix.CreateTranslation(new Vector3(AAShootPos, 0));
                            // The projectile's collision mesh is moved to the muzzle and swept
                            // toward the test point, so the check accounts for the projectile's
                            // size and not just a thin line.
                            projectileMesh.SetTransform(ref newMatrix);

                            // create query (testPosition-firePosition)
                            MeshCollisionQuery query = new MeshCollisionQuery(projectileMesh, new Vector3(testPosition - AAShootPos, 0), 1, queryFlags, null);
                            // execute collision
                            CollisionResult result = collSet.GetCollision(query,true);
                            if (result.ArenaResult.Block == null)
                            {
                                //default to the last position that worked (if it failed on the first iteration we just won't auto aim)
                                bGoodShot = true;
                            }
                            else
                            {
                                outerBoundBestPosition = testPosition;
                            }
                            result.Cleanup();
                        }
                        else
                        {
                            Vector3 hitDir = traceResult.ArenaResult.MeshResult.ConvexResult.BaseResult.Location;
                            outerBoundBestPosition = new Vector2(hitDir.X, hitDir.Y);
                        }
                        traceResult.Cleanup();

                        if (bGoodShot)
                        {
                            bAutoAimSuccessful = true;
                            closestAimDir = testPosition - AAShootPos;

                            // If the first, unrefined prediction is already clear, it is used as
                            // is. Later clear shots become the new inner bound and the search
                            // continues.
                            if (i == 0)
                            {
                                //The predicted position already works, no need to refine
                                break;
                            }
                            innerBoundBestPosition = testPosition;
                        }
                        testPosition = (innerBoundBestPosition + outerBoundBestPosition) / 2;
                    }
                    Matrix returnMatrix = Matrix.Identity;
                    // The shared projectile mesh is set back to identity so the sweep's
                    // translation does not stay on it.
                    projectileMesh.SetTransform(ref returnMatrix);
                }

                //update the aim vector for movement

                //we hit our target to shoot at him
                if (bAutoAimSuccessful)
                {
                    closestAimDir = Vector2.Normalize(closestAimDir);
                }
                //we either missed the shot or didn't find a player so aim straight
                else
                {
                    // If no clear shot was found, the original aim is kept even though a target
                    // was picked.
                    closestAimDir = baseAimDir;
                }
            }
            
            Matrix invWorldToLocal;
            Fighter.GetInvTransform(out invWorldToLocal);

            // The chosen world direction is returned in the fighter's local frame, as the aim
            // setter expects.
            Vector2 retVal = Vector2.TransformNormal(closestAimDir, invWorldToLocal);
            retVal.Normalize();

            return retVal;
        }

        /// <summary>
        /// State changes are forwarded to the camera style under the state's name, so camera
        /// responses can be keyed to fighter states.
        /// </summary>
        public override void GoToState(string stateName)
        {
            base.GoToState(stateName);
            if (null != CameraStyle)
            {
                CameraStyle.QueueEvent(stateName, Camera, this);
            }
        }

        protected void InitPlayerFighterController()
        {
            // Converts the threshold angles from degrees to cosines once, so auto-aim compares dot
            // products directly. For example, 30 degrees gives about 0.866. The results are
            // written into the settings object.
            PlayerFighterSettings.AutoAimDiagonalCosineThreshold = (float)Math.Cos(Math.PI / 180.0 * PlayerFighterSettings.AutoAimDiagonalThreshold);
            PlayerFighterSettings.AutoAimHorizontalCosineThreshold = (float)Math.Cos(Math.PI / 180.0 * PlayerFighterSettings.AutoAimHorizontalThreshold);

            LastGamepadAimTime = -float.MaxValue;
            LastMouseAimTime = -float.MaxValue;
        }

        /// <summary>
        /// Without a fighter the existing indicator is only hidden. With one, it is replaced by a
        /// new, hidden text proxy in the fighter's scene on layer 255.
        /// </summary>
        private void InitPlayerIndicator()
        {
            if (null == Fighter)
            {
                if (null != PlayerIndicator)
                {
                    PlayerIndicator.bVisible = false;
                }
                return;
            }

            if (null != PlayerIndicator)
            {
                PlayerIndicator.Destroy();
            }
            PlayerIndicator = new ScreenTextControlProxy(Fighter.Scene);
            PlayerIndicator.bUIcoordinates = false;
            PlayerIndicator.Color = Fighter.CharacterDef.Asset.Visuals.Asset.Color;
            PlayerIndicator.bVisible = false;
            PlayerIndicator.RenderFlags.Layer = 255u;
            PlayerIndicator.TextBuilder = new System.Text.StringBuilder();
        }

        /// <summary>
        /// Must be called before Move, Jump or directional events arrive, because HandleEvent and
        /// the lateral lock read Camera.Data without a null check.
        /// </summary>
        public void InitCamera(CameraControlProxy camera, CameraStyle cameraStyle)
        {
            Camera = camera;
            CameraStyle = cameraStyle;
        }

		public override void Update(GameWorld world, float deltaTime)
		{
			// Inherited behavior.
			base.Update(world, deltaTime);

            // Input events handled after this update are stamped with this time as LastInputTime.
            CurrentSimulationTime = world.CurrentTime;

            // Update the UI
            UpdatePlayerIndicator(deltaTime);

            if (!Fighter.IsAlive() ||
                (!Owner.bEnabled && !IsAI()))
            {
                return;
            }

            // Update queued jump
            if (0 < JumpQueuedTimer)
			{
                JumpQueuedTimer -= deltaTime;

                if (0 >= JumpQueuedTimer)
                {
                    UnqueueJump();
                }
                else if (Fighter.EGroundInteractionState.Airbourne != Fighter.GroundState)
                {
                    Jump(JumpQueuedParameters);
                }
			}

            UpdateInputRecording();

            // Update handedness
            if (Math.Abs(Fighter.FacingDir) > 0.01f)
            {
                Fighter.MeleeAttackHandedness = Fighter.FacingDir;
            }
		}

        /// <summary>
        /// Clears both timer and parameters. Update only fires a queued jump while the timer is
        /// positive.
        /// </summary>
        private void UnqueueJump()
        {
            JumpQueuedTimer = 0f;
            JumpQueuedParameters = Vector2.Zero;
        }

        private void UpdatePlayerIndicator(float deltaTime)
        {
            if (null == PlayerIndicator)
            {
                return;
            }

            // Only hides when the HUD is off. Showing again waits for DisplayPlayerIndicator.
            if (!EngineGlobalSettings.GraphicsSettings.bShowHUD)
            {
                PlayerIndicator.bVisible = false;
            }

            // Size is set with Y, with vertical direction being forced to world up.
            PlayerIndicator.Size = new Vector2(-1, Fighter.PhysicalSize.Y * 0.75f);
            PlayerIndicator.Color = Fighter.Color;

            // Title is 'C' for AI and 'P' for human players
            PlayerIndicator.TextBuilder.Clear();
            if (IsAI())
            {
                PlayerIndicator.TextBuilder.Append("C");
            }
            else
            {
                PlayerIndicator.TextBuilder.Append("P");
            }
            // The label number is the zero-based PlayerID plus one, so player 0 shows as "P1", or
            // "C1" under AI control.
            StringHelpers.AppendInt(PlayerIndicator.TextBuilder, Owner.PlayerID + 1);

            // The desired world space location is directly above the fighter location.
            Vector2 IdealLocation = Fighter.Location - Fighter.GravityDirection * (Fighter.PhysicalSize.Y * 2.5f);

            // Distance at which the indicator counts as caught up with its target.
            Vector2 JumpDifference = IdealLocation - PlayerIndicator.Location;
            const float MaxJumpDistFactor = 1.0f;

            // We don't want to lerp to our new target, we want to catch up (remember that previous targets might be far away)
            Vector2 LerpedLocation = Vector2.Lerp(PlayerIndicator.Location, IdealLocation, MiscMath.Clamp(deltaTime*10.0f, 0.0f, 1.0f));
            Vector2 Delta = LerpedLocation - PlayerIndicator.Location;
            // Until the label first comes within one fighter height of its target, its step is
            // capped at 50 units per second, so it glides from a distant old spot. After that it
            // follows with the plain easing.
            if (!bPlayerIndicatorCaughtUp)
            {
                if (JumpDifference.LengthSquared() < (MaxJumpDistFactor * Fighter.PhysicalSize.Y * Fighter.PhysicalSize.Y))
                {
                    bPlayerIndicatorCaughtUp = true;
                }

                float DeltaLength = Delta.Length();
                float MaxSpeed = 50.0f;
                if (DeltaLength > (deltaTime * MaxSpeed))
                {
                    Delta *= (deltaTime * MaxSpeed) / DeltaLength;
                }
            }
            PlayerIndicator.Location += Delta;
            
            // Rotate the letter towards the fighter's orientation, taking the shortest way round.
            float DesiredAngle = (float)-Math.Atan2(Fighter.Right.Y, Fighter.Right.X);
            // Takes the shorter way round. For example, going from -3.0 to 3.0 differs by more
            // than pi, so the current angle becomes about 3.28 and eases down to 3.0 instead of
            // turning almost a full circle.
            if (Math.Abs(DesiredAngle - PlayerIndicator.Angle) > Math.PI)
            {
                if (PlayerIndicator.Angle < 0)
                {
                    PlayerIndicator.Angle += 2 * MathHelper.Pi;
                }
                else
                {
                    DesiredAngle += 2 * MathHelper.Pi;
                }
            }
            PlayerIndicator.Angle = MiscMath.Lerp(PlayerIndicator.Angle, DesiredAngle, MiscMath.Clamp(deltaTime * 10.0f, 0.0f, 1.0f));

            // Don't need a timer if it's already off, and we can turn itself off once it's done.
            if (PlayerIndicator.bVisible)
            {
                PlayerIndicatorRemainingTime -= deltaTime;
                if (PlayerIndicatorRemainingTime <= 0.0f || !Fighter.IsAlive())
                {
                    PlayerIndicator.bVisible = false;
                    PlayerIndicatorRemainingTime = 0.0f;
                }
            }
        }

        /// <summary>
        /// Only the InvertBegin event is handled, and only when a camera style exists. Reversing
        /// the stored lateral direction there makes a held locked input go the opposite way along
        /// the fighter's right axis.
        /// </summary>
        public override void Notify(string eventName)
        {
            if (null != CameraStyle && "InvertBegin" == eventName)
            {
                CameraStyle.QueueEvent(eventName, Camera, this);
                InitialLateralMovementDir = -InitialLateralMovementDir;
            }
        }

        /// <summary>
        /// For Flip, adds four responses: on InvertBegin the flip behaviour turns on and the
        /// rotation-following behaviour turns off, and on InvertEnd both switch back. Nothing is
        /// added if the style has no rotation-following behaviour.
        /// </summary>
        protected void SetFlipCameraBehavior(EInversionCameraType behavior)
        {
            if (null == CameraStyle)
            {
                return;
            }

            if (EInversionCameraType.Flip == behavior)
            {
                CameraBehavior camBehavior = CameraStyle.FindBehavior(typeof(CameraBehaviorFollowFighterRotation));
                if (null == camBehavior)
                {
                    return;
                }

                // During inversion, flip camera
                CameraResponse flipResponse = new CameraResponse();
                flipResponse.bActivate = true;
                flipResponse.Behavior = new CameraBehaviorInvertFlip();
                flipResponse.Event = "InvertBegin";
                CameraStyle.Responses.Add(flipResponse);

                // When done inverting, restore back to normal behavior
                CameraResponse restoreResponse = new CameraResponse();
                restoreResponse.bActivate = false;
                restoreResponse.Behavior = flipResponse.Behavior;
                restoreResponse.Event = "InvertEnd";
                CameraStyle.Responses.Add(restoreResponse);

                // During inversion, turn off camera really and immediate rotate alignment
                CameraResponse offResponse = new CameraResponse();
                offResponse.bActivate = false;
                offResponse.Behavior = camBehavior;
                offResponse.Event = "InvertBegin";
                CameraStyle.Responses.Add(offResponse);

                // When done inverting, restore back to normal
                CameraResponse onResponse = new CameraResponse();
                onResponse.bActivate = true;
                onResponse.Behavior = camBehavior;
                onResponse.Event = "InvertEnd";
                CameraStyle.Responses.Add(onResponse);
            }
            else
            {
                // Walks backwards so removing by index does not skip the next entry. Every
                // response whose event starts with "Invert" is removed, including ones not added
                // here.
                for (int ii = CameraStyle.Responses.Count - 1; ii >= 0; --ii)
                {
                    if (CameraStyle.Responses[ii].Event.StartsWith("Invert"))
                    {
                        CameraStyle.Responses.Remove(ii);
                    }
                }
            }
        }

        /// <summary>
        /// A frame with no Move or Jump records a zero input, and StopDancePolice runs. The flag is
        /// then cleared for the next frame.
        /// </summary>
        private void UpdateInputRecording()
        {
            if (!bInputEventThisFrame)
            {
                ConditionallyRecordMovementInputValue(Vector2.Zero);
                StopDancePolice();
            } 

            bInputEventThisFrame = false;
        }

        public PlayerFighterControllerSettings PlayerFighterSettings
        {
            // Casts the base Settings, which the constructors receive as
            // PlayerFighterControllerSettings.
            get { return (PlayerFighterControllerSettings)Settings; }
        }

        public EInversionCameraType InversionCameraType
        {
            get { return _InversionCameraType; }
            // Setting the same value does nothing, so the Flip responses are not added twice.
            set
            {
                if (value == _InversionCameraType)
                {
                    return;
                }

                _InversionCameraType = value;
                SetFlipCameraBehavior(value);
            }
        }

        /// <summary>
		/// Camera used to determine aim and inputs.
		/// </summary>
		public CameraControlProxy Camera;
        /// <summary>
        /// Receives every event name, state name and InvertBegin notice that this controller
        /// queues.
        /// </summary>
        public CameraStyle CameraStyle;
        /// <summary>
        /// Starts at Rotate, so no Invert responses exist until the type is set to Flip.
        /// </summary>
        private EInversionCameraType _InversionCameraType = EInversionCameraType.Rotate;

        /// <summary>
        /// This is used for not putting a player to sleep during the course of even one player just doodling around.
        /// </summary>
        private bool bInputEventThisFrame = false;

        /// <summary>
        /// Last movement input that was recorded.
        /// </summary>
        private Vector2 LastMovementInput = Vector2.Zero;

        public enum EInversionCameraType
        {
            Rotate, // Keep camera rotated during slow rotation, jump campera straight and cut during inversion
            Flip, // Use flip camera style during fast rotation
            Count
        };

        /// <summary>
        /// For avoiding lateral movement-changing not when it wasn't input, this enables the indicated
        /// input states without changing those inputs.  This isn't the most elegant since it makes a layer.
        /// </summary>
        public bool bLockLateralDirection = false;
        /// <summary>
        /// Reference input that set the current lateral direction. It is zero after a release.
        /// </summary>
        private Vector2 InitialMovementInput = Vector2.Zero;
        /// <summary>
        /// Sign along the fighter's right axis for locked movement: -1, 0 or 1.
        /// </summary>
        private float InitialLateralMovementDir;

        /// <summary>
        /// For determining whether to toss the player into an AI state for lack of operation
        /// </summary>
        private double CurrentSimulationTime = 0;
        /// <summary>
        /// Simulation time of the last event counted as player activity. BeginRound resets it to 0.
        /// </summary>
        public double LastInputTime;
        /// <summary>
        /// Seconds the indicator stays visible after DisplayPlayerIndicator.
        /// </summary>
        private float PlayerIndicatorLifeSpan = 1.5f;

        /// <summary>
        /// Player the controller belongs to.
        /// </summary>
        public readonly Player Owner;

        /// <summary>
        /// Indicates which player this is. Updates with health.
        /// </summary>
        private ScreenTextControlProxy PlayerIndicator;
        /// <summary>
        /// Caps the indicator's speed until it first comes within one fighter height of its target.
        /// </summary>
        private bool bPlayerIndicatorCaughtUp = false;
        private float PlayerIndicatorRemainingTime = 0.0f;

        /// <summary>
        /// Queued jump control.
        /// </summary>
        private float JumpQueuedTimer;
        /// <summary>
        /// Parameters for the queued jump, passed to Jump on landing.
        /// </summary>
        private Vector2 JumpQueuedParameters;

        /// <summary>
        /// Multi-button presses, accumulated during a frame.
        /// </summary>
        public const float MouseAimingMaxScreenRadius = 0.1f;
        /// <summary>
        /// Sum of this frame's directional button presses. It is cleared at the end of each
        /// ProcessInputEventQueue.
        /// </summary>
        private Vector2 MultiButtonMovementInputDirection;
        private Vector2 MultiButtonAimInputDirection;
        private bool bUsedMultiButtonMovement = false;
        /// <summary>
        /// Cursor offset from the screen centre in pixels, clamped to half the view size.
        /// </summary>
        public Vector2 MouseScreenPosition;
        /// <summary>
        /// Cursor position for the HUD, in projected coordinates with one axis scaled by the
        /// projection.
        /// </summary>
        public Vector2 MouseHUDCursorPosition;

        /// <summary>
        /// World times of the last real mouse aim and the last gamepad aim. When equal, the gamepad
        /// wins.
        /// </summary>
        public double LastMouseAimTime;
        public double LastGamepadAimTime;
    }
}
