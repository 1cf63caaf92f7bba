/*
 * Represents one participant: its network owner, its local input, one fighter at a time, that
 * fighter's camera and its stats. The player is created for a client and gamer.
 * CreateAndAssignFighter then builds a fighter and registers its controller as an input receiver,
 * and BeginRound hides and respawns that fighter. Update adds to the round's enabled time and
 * drives the camera style. InputReceivers is the master list and is mirrored into User whenever
 * User is set, so receivers move with the owning gamer. Camera setup needs a fighter to exist
 * first, and Destroy must run before finalization.
 */
using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Collision;
using GameWork.Input;

using Inversion2D.Physics;

using Inversion2D.Camera;
using Microsoft.Xna.Framework.Graphics;
using GameWork.NetWork;

namespace Inversion2D
{
    public class Player
    {
        /// <summary>
        /// Half-lives for camera acceleration in the local multiplayer follow.
        /// SetFollowFighterCameraBehaviors reuses the max value as its own minimum.
        /// </summary>
        public const float DefaultCamAccelMinHalfLife = 0.25f;
        public const float DefaultCamAccelMaxHalfLife = 0.5f;

        public string Name;
        private NetworkGamer   Gamer;    // Network Gamer for this player
        /// <summary>
        /// Derived from Gamer and only changed through the OwningGamer setter, so it stays
        /// consistent with the gamer's locality.
        /// </summary>
        private LocalUser          User;    // Local input for remote players is null
        private NetworkClient      Client;  // The client computer that controls this player, may be null if remote
        /// <summary>
        /// Compared against the keyboard player index in CreateAndAssignFighter.
        /// </summary>
        public readonly short      PlayerID;
        public AssetReference<CharacterDefinition>    CharacterDef;
        public AICharacter         AIChar;
        public readonly PlayerStats Stats;
        public bool                bEnabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Reset to zero in BeginRound. It grows in Update only while enabled, or while a replay is
        /// playing back.
        /// </summary>
        public float EnabledTimeThisRound
        {
            get;
            private set;
        }

        //scoring
        private bool                   bDestroyed = false;
        public Fighter                 Fighter = null;

        // For rendering
        public GameWork.Graphics.CameraControlProxy Cam;
        /// <summary>
        /// Copied into the camera only when CreateCamera runs, so a later change does not reach an
        /// existing camera.
        /// </summary>
        public float                    CameraDepthRange = 15;
        public CameraStyle              CamStyle;

        public NetworkGamer OwningGamer
        {
            get
            {
                return Gamer;
            }
            set
            {
                // Assigning the same non-null gamer does nothing. Assigning null when already null
                // still passes through, which detaches receivers and clears User.
                if (value == Gamer && value != null)
                {
                    return;
                }

                // Stop sending remote events to the old gamer's input receivers

                if (null != User)
                {
                    // Receivers are detached from the old local user before User is replaced, so
                    // that user stops feeding them input.
                    foreach (InputReceiver receiver in InputReceivers)
                    {
                        User.RemoveInputReceiver(receiver);
                    }
                }

                {
                    // The else-if branch below is always true when reached, because this test has
                    // already excluded null and remote gamers.
                    if (value == null || !value.IsLocal) 
                    {
                        // A null or remote gamer clears User, so no local input reaches this
                        // player.
                        User = null;
                    }
                    else if (value.IsLocal)
                    {
                        LocalNetworkGamer local = (LocalNetworkGamer)value;
                        User = LocalUser.GetUser(local.SignedInGamer);
                    }

                    // Send remote events to the new owning gamer's input receivers
                    if (null != User)
                    {
                        // The same receiver list is attached to the new local user, so receivers
                        // keep working across an ownership change.
                        foreach (InputReceiver receiver in InputReceivers)
                        {
                            User.AddInputReceiver(receiver);
                        }
                    }

                    Gamer = value;
                }
            }
        }

        public LocalUser OwningUser
        {
            get
            {
                return User;
            }
        }

        public NetworkClient OwningClient
        {
            get
            {
                return Client;
            }
            set
            {
                // Fighter is dereferenced before Client is stored, so setting a different client
                // needs a fighter to exist.
                if (value == Client)
                {
                    return;
                }
                Fighter.SetOwningClient(value);
                Client = value;
            }
        }

        /// <summary>
        /// Static and shared by every Player. It counts fighters created, not players. After the
        /// first fighter it is 1, and CreateCamera then passes 1*3+2 = 5.
        /// </summary>
        private static int NumPlayersCreated = 0;  // To handle adding camera.

        /// <summary>
        /// The list owned by this player. The same receivers are also registered with User while
        /// User is non-null.
        /// </summary>
        public DynamicArray<InputReceiver> InputReceivers = new DynamicArray<InputReceiver>();

        /// <summary>
        /// Client is assigned directly because the OwningClient setter would dereference the
        /// still-null Fighter. OwningGamer goes through its setter so User is resolved.
        /// InputReceivers is already initialized but empty, so no receivers are attached yet.
        /// </summary>
        public Player( NetworkClient owner, NetworkGamer gamer, short playerID, CharacterDefinition charDef )
        {
            Client = owner;
            OwningGamer = gamer;
            PlayerID = playerID;
            CharacterDef = new AssetReference<CharacterDefinition>(charDef);
            Stats = new PlayerStats();
            Enable();
        }

        /// <summary>
        /// Returns -1 when no fighter is assigned.
        /// </summary>
        public int GetTeam()
        {
            if ( null != Fighter )
                return Fighter.GetTeam();
            else
                return -1;
        }

        public void Enable()
        {
            bEnabled = true;
        }

        public void Disable()
        {
            bEnabled = false;
        }

        /// <summary>
        /// True only when an AI character exists and is enabled. Unless bReentrant is set or there
        /// is no fighter, the assert checks this against the controller's own AI flag.
        /// </summary>
        public bool IsAI(bool bReentrant = false)   // reentrant= true means we don't care if the character is already destroyed
        {
            bool bResult = AIChar != null && AIChar.IsEnabled();
            Logger.Assert(bReentrant || Fighter == null || bResult == Controller.IsAI(true), "mismatch in AI status");
            return bResult;
        }

        public bool IsEnabledHuman()
        {
            return bEnabled && !IsAI(false);
        }

        /// <summary>
        /// A disabled player returns early, unless a replay is playing back so recorded inputs can
        /// still be applied.
        /// </summary>
        public void Update(GameWorld world, double currentTime, float deltaTime)
        {
			//Only update the enabled time this round if they are enabled for this round
			if (!bEnabled )
			{
				// Special exception to enabling: we want to play back inputs for players that have been disabled in this round since the recording was made
				if(world.TheReplaySystem == null || !world.TheReplaySystem.IsPlayingBack())
				{
					return;
				}
			}
			EnabledTimeThisRound += deltaTime;
            if ( null != Fighter && null != CamStyle)
            {
                // The camera style updates only when both a fighter and a style exist.
                CamStyle.Update( deltaTime, Cam, Fighter.Controller );
            }
        }

        public void CreateAndAssignFighter(GameWorld world, int team, InputStateMachineArchetype customControls)
        {
            Logger.Assert(bEnabled || (world.TheReplaySystem != null && world.TheReplaySystem.IsPlayingBack()), "Player creating fighter without being enabled");
            // The AI character is passed only when IsAI reports true, so an assigned but disabled
            // AIChar yields a human-controlled fighter.
            Fighter fighter = Player.CreateAFighter(world, this, CharacterDef.Asset, IsAI(false) ? AIChar : null, team, customControls);
            // Incremented before any camera is made, so a later CreateCamera sees this fighter in
            // the count.
            NumPlayersCreated++;

            // By default only the player with PlayerID 3 gets keyboard input. With
            // -keyboardPlayerOne on the command line it is PlayerID 0 instead. Every other player
            // has keyboard input turned off.
            int playerOneToUseKeyboard = 3;
            if (EngineGlobalSettings.HasCommandLineArg("-keyboardPlayerOne"))
            {
                playerOneToUseKeyboard = 0;
            }
            fighter.Controller.bAllowKeyboardInput = (PlayerID == playerOneToUseKeyboard);

            // The controller is registered as an input receiver only in live play. It is skipped
            // when the playback system is active or the replay mode is Replay. While a replay
            // plays back it is registered but disabled.
            if (!PlaybackSystem.ThePlaybackSystem.IsActive() && world.TheReplaySystem.InitialMode != GameLaunching.EReplayMode.Replay)
            {
                AddInputReceiver(fighter.Controller);
                if (world.TheReplaySystem.IsPlayingBack())
                {
                    //disable the controller so we don't draw the input indicators
                    fighter.Controller.Disable();
                }
            }

            // Stats is linked to the new fighter's stats before Fighter is set.
            Stats.FighterStats = fighter.Stats;
            Fighter = fighter;
        }

        /// <summary>
        /// Builds the controller, using custom controls when given. It attaches an AI brain only
        /// when aiChar is non-null, then creates and configures the fighter. It writes a replay
        /// creation event and records analytics with the text "CharacterDef:" followed by the asset
        /// path.
        /// </summary>
        public static Fighter CreateAFighter(GameWorld world, Player player, CharacterDefinition charDef, AICharacter aiChar, int team, InputStateMachineArchetype customControls)
        {
            PlayerFighterControllerSettings controllerSettings = (PlayerFighterControllerSettings)charDef.ControllerSettings.Asset;
            FighterVisualProperties visProps = (FighterVisualProperties)charDef.Visuals;
            PlayerFighterController cTRL;
            if (customControls != null)
            {
                cTRL = new PlayerFighterController(player, world, controllerSettings, customControls);
            }
            else
            {
                cTRL = new PlayerFighterController(player, world, controllerSettings);
            }
            // Lateral direction locking is turned off when the playback system reports an old
            // recording for this threshold.
            if ( PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.102f) )
            {
                cTRL.bLockLateralDirection = false;
            }
            if ( aiChar != null)
            {
                cTRL.Brain = new AIBrain( aiChar, cTRL, world.AIBotDifficulty );
            }

            // The fighter gets network id 0 when the player has no client.
            Fighter fighter = new Fighter((player.Client != null) ? player.Client.NetID : (short)0, world.Scene, charDef, cTRL );
            fighter.SetTeam(team);
            fighter.SetRenderLayer(world.TheArena.Properties.FighterLayer);
            fighter.ApplyVisuals(visProps);
            fighter.SetupDustModifier(world);
            world.TheReplaySystem.WriteFighterCreationEvent(player, fighter);
            var analyticsString = StringHelpers.BorrowStringBuilder("CharacterDef");
            analyticsString.Append(":");
            analyticsString.Append(charDef.AssetPath);
            AnalyticsSystem.RecordMetrics(StringHelpers.BorrowStringBuilder("Player:CreateFighter"), player.PlayerID, fighter.NetID, analyticsString);
            return fighter;
        }

        /// <summary>
        /// Order matters here. The round time is reset and the AI brain is notified first. Round
        /// stats are then cleared and a living fighter vanishes. Only enabled players go on to
        /// spawn.
        /// </summary>
        public void BeginRound(GameWorld world)
        {
            EnabledTimeThisRound = 0;

            // Runs before the null-fighter check, so a player with no fighter yet is skipped here.
            if ( IsAI() && null != Controller )
            {
                Controller.Brain.BeginRound( world );
            }

            if ( null == Fighter)
            {
                return;
            }

            Fighter.Stats.CurrentRound.Clear();

            // The fighter is hidden even for disabled players, who return just below, so a
            // disabled player's fighter stays out of the round.
            if ( Fighter.IsAlive() )
            {
                Fighter.Vanish(world);
            }
            if ( !bEnabled )
            {
                return;
            }
            Controller.EnableSpawning();

            Fighter.BeginRound(world);

            // A spawn is queued only in live play. It is not queued when either the playback
            // system or a replay playback is active.
            if ( !PlaybackSystem.ThePlaybackSystem.IsActive() && !world.TheReplaySystem.IsPlayingBack() )
            {
                Fighter.Controller.EnqueueSpawn(null);
            }
        }

        /// <summary>
        /// Defaults are a 0 by 0 size, no render-to-texture, all render passes and one MSAA sample.
        /// </summary>
        public void CreateCamera(GameWork.Graphics.Scene scene, PlayerFighterController controller)
        {
            CreateCamera(scene, controller, 0, 0, false, GameWork.Graphics.RenderCamera.ERenderPass.All, 1);
        }

        public void CreateCamera(GameWork.Graphics.Scene scene, PlayerFighterController controller, int width, int height, bool bRenderToTexture, GameWork.Graphics.RenderCamera.ERenderPass renderPasses, int msaaSampleCount)
        {
            // Each player owns at most one camera. DestroyFighter does not clear Cam.
            Logger.Assert(null == Cam, "Tried to create player camera, but camera already exists");

            // The third argument comes from the shared fighter count, so it depends on how many
            // fighters exist when this call runs.
            Cam = new GameWork.Graphics.CameraControlProxy( scene.CurrentDevice,
                                                            scene.Name,
                                                            (NumPlayersCreated * 3) + 2,
                                                            width,
                                                            height,
                                                            bRenderToTexture,
                                                            renderPasses,
                                                            msaaSampleCount);
            Cam.Data.DepthRange = CameraDepthRange;
            Cam.Data.bOrthoProjection = false;
            // Reapplies the current zoom with the given size. Through the default overload that
            // size is 0 by 0.
            Cam.Data.SetZoom(Cam.Data.GetZoom(), new Vector2((float)width, (float)height));

            scene.AddCamera(Cam);

            // Controller is null without a fighter, so a fighter must be assigned before a camera
            // is created.
            Controller.InitCamera(Cam, null);

            Controller.InitMaterials();
        }

        /// <summary>
        /// Activates follow translation, follow rotation, idle zoom and shake with their default
        /// settings. It then switches to orthographic projection, overriding the perspective
        /// setting made in CreateCamera. Cheat zoom parameters are applied last.
        /// </summary>
        public void SetDefaultSoloCameraBehaviors()
        {
            CamStyle = new CameraStyle();

            // translation
            CameraBehaviorFollowFighterTranslation translationFollow = new CameraBehaviorFollowFighterTranslation();
            CamStyle.ActivateBehavior(translationFollow, Cam, Fighter.Controller);
            
            // rotation
            CameraBehaviorFollowFighterRotation rotateFollow = new CameraBehaviorFollowFighterRotation();
            CamStyle.ActivateBehavior(rotateFollow, Cam, Fighter.Controller);

            // zoom
            CameraBehaviorIdleZoom idleZoom = new CameraBehaviorIdleZoom();
            CamStyle.ActivateBehavior(idleZoom, Cam, Fighter.Controller);

            // screenshake
            CameraBehaviorShake screenshake = new CameraBehaviorShake();
            CamStyle.ActivateBehavior(screenshake, Cam, Fighter.Controller);

            Cam.Data.bOrthoProjection = true;

            ((PlayerFighterController)Fighter.Controller).InitCamera( Cam, CamStyle );

            CheatManager.GetManager().ApplyZoomParameters( this, true );
        }

        /// <summary>
        /// Each behavior is activated first and then has its enabled flag set, so it is always part
        /// of the style but may start switched off. The translation follow uses FighterToFollow of
        /// -1 and takes 10% per step toward its target.
        /// </summary>
        public void SetDefaultLocalMPCameraBehaviors(bool bEnableBehaviors)
        {
            CamStyle = new CameraStyle();

            // set transform behavior
            CameraBehaviorSetTransform setTransform = new CameraBehaviorSetTransform();
            setTransform.bAdjustTranslation = false;
            CamStyle.ActivateBehavior( setTransform, Cam, Fighter.Controller );
            setTransform.bEnabled = bEnableBehaviors;

            // translation
            CameraBehaviorFollowFighterTranslation translationFollow = new CameraBehaviorFollowFighterTranslation();
            translationFollow.FighterToFollow = -1;
            translationFollow.FollowPercentage = 0.1f;
            translationFollow.MaxDistance = 40.0f;
            translationFollow.SnapThreshold = 0.01f;
            translationFollow.CameraAccelMinHalfLife = DefaultCamAccelMinHalfLife;
            translationFollow.CameraAccelMaxHalfLife = DefaultCamAccelMaxHalfLife;
            translationFollow.MaxSpeed = 1.0f;
            CamStyle.ActivateBehavior( translationFollow, Cam, Fighter.Controller );
            translationFollow.bEnabled = bEnableBehaviors;

            AddCommonMPCameraBehaviors(bEnableBehaviors);

            ((PlayerFighterController)Fighter.Controller).InitCamera(Cam, CamStyle);
        }

        /// <summary>
        /// Same layout as the local multiplayer camera, but it follows targetFighter's NetID with
        /// the caller's follow percentage.
        /// </summary>
        public void SetFollowFighterCameraBehaviors(Fighter targetFighter, float followPercentage, bool bEnableBehaviors)
        {
            CamStyle = new CameraStyle();

            // set transform behavior
            CameraBehaviorSetTransform setTransform = new CameraBehaviorSetTransform();
            setTransform.bAdjustTranslation = false;
            CamStyle.ActivateBehavior(setTransform, Cam, Fighter.Controller);
            setTransform.bEnabled = bEnableBehaviors;

            // translation
            CameraBehaviorFollowFighterTranslation translationFollow = new CameraBehaviorFollowFighterTranslation();
            translationFollow.FighterToFollow = targetFighter.NetID;
            translationFollow.FollowPercentage = followPercentage;
            translationFollow.MaxDistance = 40.0f;
            translationFollow.SnapThreshold = 0.01f;
            // Here the half-lives are 0.5 to 1.0, against 0.25 to 0.5 for the local multiplayer
            // camera, so acceleration is slower.
            translationFollow.CameraAccelMinHalfLife = DefaultCamAccelMaxHalfLife;
            translationFollow.CameraAccelMaxHalfLife = 1.0f;
            translationFollow.MaxSpeed = 1.0f;
            CamStyle.ActivateBehavior(translationFollow, Cam, Fighter.Controller);
            translationFollow.bEnabled = bEnableBehaviors;

            AddCommonMPCameraBehaviors(bEnableBehaviors);

            ((PlayerFighterController)Fighter.Controller).InitCamera(Cam, CamStyle);
        }

        /// <summary>
        /// Shared by both multiplayer setups, and needs CamStyle, Cam and Fighter set beforehand.
        /// Zoom and shake follow bEnableBehaviors, while rotation is activated but switched off.
        /// </summary>
        private void AddCommonMPCameraBehaviors(bool bEnableBehaviors)
        {
            // rotation
            CameraBehaviorFollowFighterRotation rotateFollow = new CameraBehaviorFollowFighterRotation();
            rotateFollow.MaxAngularSpeedFactor = 3.5f;
            rotateFollow.MaxAngularAccelerationFactor = 5.0f;
            CamStyle.ActivateBehavior(rotateFollow, Cam, Fighter.Controller);
            rotateFollow.bEnabled = false;  // should pretty much never be enabled

            // zoom
            CameraBehaviorIdleZoom idleZoom = new CameraBehaviorIdleZoom();
            CamStyle.ActivateBehavior(idleZoom, Cam, Fighter.Controller);
            idleZoom.bEnabled = bEnableBehaviors;

            // screenshake
            CameraBehaviorShake screenshake = new CameraBehaviorShake();
            CamStyle.ActivateBehavior(screenshake, Cam, Fighter.Controller);
            screenshake.bEnabled = bEnableBehaviors;
        }

        /// <summary>
        /// The controller is removed from the receivers before the fighter is destroyed, so no
        /// input reaches a destroyed controller. Stats.FighterStats keeps its link.
        /// </summary>
        public void DestroyFighter(GameWorld world)
        {
            if (Fighter != null)
            {
                RemoveInputReceiver(Fighter.Controller);
                Fighter.Destroy(world);
                Fighter = null;
            }
        }

        /// <summary>
        /// Flags any Player that was garbage-collected without Destroy having been called.
        /// </summary>
        ~Player()
        {
            Logger.Assert(bDestroyed, "Player was not destroyed before finalization");
        }

        /// <summary>
        /// Destroys a fighter that is not already destroyed and detaches receivers from User. It
        /// leaves the InputReceivers list and the Fighter reference in place. A second call trips
        /// the assert.
        /// </summary>
        public void Destroy(GameWorld world)
        {
            Logger.Assert(!bDestroyed, "Player was doubly destroyed");

            if ( null != Fighter && !Fighter.IsDestroyed() )
            {
                Fighter.Destroy(world);
            }

            if ( null != User )
            {
                foreach (InputReceiver receiver in InputReceivers)
                {
                    User.RemoveInputReceiver(receiver);
                }
            }

            bDestroyed = true;
        }

        /// <summary>
        /// No duplicate check is made, so adding the same receiver twice stores it twice.
        /// </summary>
        public void AddInputReceiver(InputReceiver receiver)
        {
            var receiverType = receiver.GetType();
            InputReceivers.Add(receiver);

            if (null != User)
            {
                User.AddInputReceiver(receiver);
            }
        }

        /// <summary>
        /// Finds the first entry equal by reference and removes only that one. ClassInstanceIndex
        /// is reset only when the receiver was found. The User removal is attempted whether or not
        /// it was in the list.
        /// </summary>
        public void RemoveInputReceiver(InputReceiver receiver)
        {
            var receiverType = receiver.GetType();
            bool foundReceiver = false;
            int receiverIndex = -1;
            for(int r = 0; r < InputReceivers.Count; ++r)
            {
                InputReceiver indexedReceiver = InputReceivers[r];
                if (indexedReceiver == receiver)
                {
                    foundReceiver = true;
                    receiverIndex = r;
                    break;
                }
            }
            if (foundReceiver)
            {
                receiver.ClassInstanceIndex = -1; 
                InputReceivers.Remove(receiverIndex);
            }

            if (null != User)
            {
                User.RemoveInputReceiver(receiver);
            }
        }

        /// <summary>
        /// Drains each receiver's queued input events in list order.
        /// </summary>
        public void ProcessInput(float deltaTime)
        {
            for (int r = 0; r < InputReceivers.Count; ++r)
            {
                InputReceivers[r].ProcessInputEventQueue();
            }
        }

        /// <summary>
        /// Null without a fighter. The cast holds because CreateAFighter always builds a
        /// PlayerFighterController.
        /// </summary>
        public PlayerFighterController Controller
        {
            get
            {
                if ( null == Fighter )
                    return null;
                else
                    return (PlayerFighterController)Fighter.Controller;
            }
        }
    }
}
