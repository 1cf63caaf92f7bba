/*
 * Collects debug and tuning switches behind one lazily created instance. UI callbacks and named
 * GenericMessage values flip flags or push new camera, speed and melee settings into the current
 * GameWorld's players, fighters and camera behaviors. Camera changes go to the first player style
 * with enabled behaviors, and SetCameraBehaviors replays the stored zoom and acceleration after
 * rebuilding styles. A separate debug scene holds frame-time counters, memory readouts and a
 * captured frame-timing view: RecreateSystemStatRenderers builds them, TickNonSim feeds them each
 * frame, and TickSim runs arena debug drawers and infinite ammo. SetWorld must be called before
 * any method that reaches into World without a null check.
 */
using System.Text;
using GameWork;
using GameWork.UI;
using GameWork.Graphics;
using GameWork.Callbacks;
using GameWork.Threading;
using GameWork.Threading.Messages;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Performance;
using GameWork.Collision;
using Inversion2D.Camera;
using System;

namespace Inversion2D
{
    /// <summary>
    /// Most state lives in instance fields read by the toggles and the two tick methods; cached
    /// camera values outlive rebuilt player camera styles so SetCameraBehaviors can push them back
    /// in.
    /// </summary>
    public class CheatManager
    {
        /// <summary>
        /// Set only by SetWorld and null until then; the callbacks, setters and
        /// FindActiveCameraStyle dereference it directly, while TickSim checks it first.
        /// </summary>
        private GameWorld World;
        /// <summary>
        /// Created once by RecreateSystemStatRenderers and kept across later calls; it hosts every
        /// stat renderer and the captured timing view.
        /// </summary>
        private Scene DebugScene;
        private FPSRenderer FPSDrawer;
        private FPSRenderer TotalCPUTimeDrawer;
        private FPSRenderer RenderThreadTmeDrawer;
        private FPSRenderer GameThreadTimeDrawer;
        /// <summary>
        /// The four memory text renderers stay null until RecreateSystemStatRenderers runs, which
        /// is why their update and visibility helpers accept null.
        /// </summary>
        private ScreenTextControlProxy SysMemoryMaxRenderer;
        private ScreenTextControlProxy SysMemoryUsedRenderer;
        private ScreenTextControlProxy GpuMemoryMaxRenderer;
        private ScreenTextControlProxy GpuMemoryUsedRenderer;
        /// <summary>
        /// Kept within [0.00001, 100] by SetGameSpeed.
        /// </summary>
        private float GameSpeed = 1.0f;
        private float CameraFollowPercentage = 0.1f; // 10% 
        private float CameraAccelerationFactor = 1.0f;
        /// <summary>
        /// Exponent for the 1.1 multiplier in SetCameraZoomLevel; the default of 2 gives 1.1^2 =
        /// 1.21.
        /// </summary>
        private float CameraZoomLevel = 2.0f;

        private bool bInfiniteAmmo = false;
        private bool bSkipCampaign = false;
        private bool bShowFrameTimings = false;
        private bool bShowMajorTimings = false;
        /// <summary>
        /// Refilled from EventTimings.MasterTimings on every TickNonSim while frame timings are
        /// shown.
        /// </summary>
        private EventTimings CapturedFrameTimings = new EventTimings();

        /// <summary>
        /// Normal_Camera is 0 and the follow entries run 1 to 4 in order, which SetCameraBehaviors
        /// relies on when it subtracts Camera_Follow_Player_One to get a player index.
        /// </summary>
        public enum EDebugCameraType
        {
            Normal_Camera = 0,
            Camera_Follow_Player_One,
            Camera_Follow_Player_Two,
            Camera_Follow_Player_Three,
            Camera_Follow_Player_Four,
        }
        /// <summary>
        /// Changed only through SetDebugCameraType, which rebuilds every player's camera behaviors
        /// when the value differs.
        /// </summary>
        private EDebugCameraType DebugCameraType = EDebugCameraType.Normal_Camera;

        public bool bShowCollision = false;
        public bool bAllowMeleeAnimations = true;

        /// <summary>
        /// Whenever SetMeleeSwingDuration changes this, each player fighter recomputes its melee
        /// weapon timing.
        /// </summary>
        public float MeleeSwingDuration = 0.1f;
        public bool bMeleeTrails = true;
        /// <summary>
        /// Byte counts written from outside; TickNonSim shows them as whole megabytes.
        /// </summary>
        public ulong SysMemoryMax = 0;
        public ulong SysMemoryUsed = 0;
        public ulong GpuMemoryMax = 0;
        public ulong GpuMemoryUsed = 0;
        private static CheatManager TheManager = null;

        /// <summary>
        /// Creates the single instance on the first call; later calls return that same object.
        /// </summary>
        public static CheatManager GetManager()
        {
            if(TheManager == null)
            {
                TheManager = new CheatManager();
            }

            return TheManager;
        }

        /// <summary>
        /// Private, so the only instance comes from GetManager.
        /// </summary>
        private CheatManager()
        {
            // hook up debug commands to script
            CallbackManager.GetManager().RegisterUICallback("UI", ToggleInfiniteAmmo);
            CallbackManager.GetManager().RegisterUICallback("UI", ShowCollisionBlockIndices);
            CallbackManager.GetManager().RegisterUICallback("UI", ToggleFlipCamera);
            CallbackManager.GetManager().RegisterUICallback("UI", ToggleMajorTimingsVisualization);
            CallbackManager.GetManager().RegisterUICallback("UI", ToggleFrameTimingVisualization);
            CallbackManager.GetManager().RegisterUICallback("UI", ToggleCampaignSkip);

            // Starting at true means a first SetInstantMeleeCollision(true) returns early without
            // touching fighters; bInstantMeleePose keeps its default of false.
            bInstantMeleeCollision = true;
        }
        public void ToggleInfiniteAmmo(UIScreen screen, PlayerIndex player)
        {
            bInfiniteAmmo = !bInfiniteAmmo;
        }

        /// <summary>
        /// Toggles vertex index labels on each arena block that has a debug drawer; blocks without
        /// one are skipped.
        /// </summary>
        public void ShowCollisionBlockIndices(UIScreen screen, PlayerIndex player)
        {
            foreach(Arena.CollisionBlock block in World.TheArena.Blocks)
            {
                if (block.DebugDrawer != null)
                {
                    block.DebugDrawer.ToggleVertexIndexVisualsVisibility(block);
                }
            }
        }

        /// <summary>
        /// Only the first fighter whose controller is a PlayerFighterController is changed; the
        /// method returns right after it.
        /// </summary>
        public void ToggleFlipCamera(UIScreen screen, PlayerIndex player)
        {
            var fighters = World.CollisionWorld.Fighters;
            for(int i = 0; i < fighters.Count; i++)
            {
                Fighter fighter = fighters[i];
                if (TypeHelpers.IsA(fighter.Controller, typeof(PlayerFighterController)))
                {
                    PlayerFighterController playerController = (PlayerFighterController)fighter.Controller;
                    int cameraMode = (int)playerController.InversionCameraType;
                    // Cycles between the first two camera type values: 0 becomes 1 and 1 becomes
                    // 0; a larger value also lands in that range, e.g. 2 becomes 1.
                    cameraMode = ((cameraMode + 1) % 2);
                    playerController.InversionCameraType = (PlayerFighterController.EInversionCameraType)cameraMode;
                    return;
                }
            }
        }

        public void ToggleCampaignSkip(UIScreen screen, PlayerIndex player)
        {
            bSkipCampaign = !bSkipCampaign;
        }

        public bool ShouldSkipToLastCampaignChallenge()
        {
            return bSkipCampaign;
        }

        /// <summary>
        /// Both timing toggles drive the same counters and memory readouts, which stay visible
        /// while either flag is on.
        /// </summary>
        public void ToggleMajorTimingsVisualization(UIScreen screen, PlayerIndex player)
        {
            bShowMajorTimings = !bShowMajorTimings;
            UpdateTimingsVisibilities();
            UpdateMemoryCounterVisibilities();
        }

        public void ToggleFrameTimingVisualization(UIScreen screen, PlayerIndex player)
        {
            bShowFrameTimings = !bShowFrameTimings;
            UpdateTimingsVisibilities();
            UpdateMemoryCounterVisibilities();
        }

        private void UpdateTimingsVisibilities()
        {
            if(bShowFrameTimings || bShowMajorTimings)
            {
                ShowFrameTimeCounters(true);
            }
            else
            {
                ShowFrameTimeCounters(false);
            }

            // Only the captured view needs an explicit hide here; TickNonSim shows it again every
            // frame while bShowFrameTimings is set.
            if(!bShowFrameTimings)
            {
                CapturedFrameTimings.Hide();
            }
        }

        private void UpdateMemoryCounterVisibilities()
        {
            bool bShow = bShowFrameTimings || bShowMajorTimings;

            SetRenderableVisibility(SysMemoryMaxRenderer, bShow);
            SetRenderableVisibility(SysMemoryUsedRenderer, bShow);
            SetRenderableVisibility(GpuMemoryMaxRenderer, bShow);
            SetRenderableVisibility(GpuMemoryUsedRenderer, bShow);
        }

        /// <summary>
        /// Null renderers, which exist before RecreateSystemStatRenderers has run, are skipped.
        /// </summary>
        private void SetRenderableVisibility(RenderControlProxy renderable, bool bVisible)
        {
            if(renderable != null)
            {
                renderable.bVisible = bVisible;
            }
        }

        /// <summary>
        /// Dereferences all four drawers, so RecreateSystemStatRenderers must have run before
        /// either timing toggle is used.
        /// </summary>
        private void ShowFrameTimeCounters(bool bShow)
        {
            FPSDrawer.Show(bShow);
            TotalCPUTimeDrawer.Show(bShow);
            RenderThreadTmeDrawer.Show(bShow);
            GameThreadTimeDrawer.Show(bShow);
        }

        public EDebugCameraType GetDebugCameraType()
        {
            return DebugCameraType;
        }

        /// <summary>
        /// An equal type returns early; a different one is stored and every player's camera
        /// behaviors are rebuilt through SetCameraBehaviors.
        /// </summary>
        public void SetDebugCameraType(EDebugCameraType camType)
        {
            if(camType == DebugCameraType)
            {
                // nothing to do
                return;
            }

            DebugCameraType = camType;

            SetCameraBehaviors();
        }

        public float GetCameraAccelerationFactor()
        {
            return CameraAccelerationFactor;
        }

        /// <summary>
        /// The factor is stored before the lookups, so it is kept even when no active style or
        /// follow behavior exists yet; SetCameraBehaviors applies it later.
        /// </summary>
        public void SetCameraAccelerationFactor(float accelFactor)
        {
            if(accelFactor == CameraAccelerationFactor)
            {
                // nothing to do
                return;
            }

            CameraAccelerationFactor = accelFactor;

            // find new behavior and set new params
            CameraStyle camStyle = FindActiveCameraStyle();
            if(camStyle == null)
            {
                return;
            }

            CameraBehaviorFollowFighterTranslation camBehavior =
                camStyle.FindBehavior<CameraBehaviorFollowFighterTranslation>();
            if(camBehavior == null)
            {
                return;
            }

            // we define accelMin and accelMax times in terms of a factor of 1
            float accelMinTime = 0.25f / accelFactor;
            float accelMaxTime = 0.5f / accelFactor;

            camBehavior.CameraAccelMinHalfLife = accelMinTime;
            camBehavior.CameraAccelMaxHalfLife = accelMaxTime;
        }

        public float GetCameraZoomLevel()
        {
            return CameraZoomLevel;
        }

        /// <summary>
        /// Same store-first pattern: the level is kept for later replay even when no style, zoom
        /// behavior or scene camera is found.
        /// </summary>
        public void SetCameraZoomLevel(float zoomLevel)
        {
            if(CameraZoomLevel == zoomLevel)
            {
                //nothing to do
                return;
            }

            CameraZoomLevel = zoomLevel;

            // find new behavior and set new params
            CameraStyle camStyle = FindActiveCameraStyle();
            if(camStyle == null)
            {
                return;
            }

            CameraBehaviorIdleZoom zoomBehavior =
                camStyle.FindBehavior<CameraBehaviorIdleZoom>();
            if(zoomBehavior == null)
            {
                return;
            }

            if(World.Scene.GetNumCameraControlProxies() == 0)
            {
                return;
            }

            CameraControlProxy camera = World.Scene.GetCameraControlProxy(0);

            // in the range [0,5], adjust the zoom levels
            float zoomFactor = (float)Math.Pow(1.1f, zoomLevel);
            CameraIdleZoomParameters zoomParams = World.TheArena.Properties.CameraZoomSettings;
            zoomParams.StillCameraZoom = zoomParams.StillCameraZoom * zoomFactor;
            zoomParams.MovingCameraZoom = zoomParams.MovingCameraZoom * zoomFactor;
            // The scaled values are aspect-corrected against scene camera 0's resolution; e.g. a
            // still zoom of 1.0 at level 2 becomes 1.21 before that correction.
            SetCameraZoomingParameters(zoomBehavior, camera, zoomParams);
        }

        public float GetGameSpeed()
        {
            return GameSpeed;
        }

        public void SetGameSpeed(float speed)
        {
            // E.g. 0 becomes 0.00001 and 500 becomes 100, so the speed never reaches zero or goes
            // negative.
            GameSpeed = MiscMath.Clamp<float>(speed, 0.00001f, 100.0f);
        }

        /// <summary>
        /// Returns the camera style of the lowest-index non-null player whose style has any enabled
        /// behavior, or null when none has; every camera setter here targets only that style.
        /// </summary>
        private CameraStyle FindActiveCameraStyle()
        {
            // find new behavior and set new params
           for(int i = 0; i < World.Players.Count; i++)
            {
                Player player = World.Players[i];
                if(player == null)
                {
                    continue;
                }

                CameraStyle camStyle = player.CamStyle;
                if(camStyle.HasEnabledBehaviors())
                {
                    return camStyle;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes straight into the follow behavior; the CameraFollowPercentage field changes only
        /// when GetCameraTrackingPercentage reads the behavior back.
        /// </summary>
        public void SetCameraTrackingPercentage(float percentage)
        {
            CameraStyle camStyle = FindActiveCameraStyle();
            if(camStyle == null)
            {
                return;
            }

            CameraBehaviorFollowFighterTranslation camBehavior =
                camStyle.FindBehavior<CameraBehaviorFollowFighterTranslation>();
            if(camBehavior == null)
            {
                return;
            }

            camBehavior.FollowPercentage = percentage;
        }

        /// <summary>
        /// Reads the live follow behavior when one exists and caches its value; otherwise returns
        /// the last cached value, 0.1 before any read.
        /// </summary>
        public float GetCameraTrackingPercentage()
        {
            CameraStyle camStyle = FindActiveCameraStyle();
            if(camStyle != null)
            {
                CameraBehaviorFollowFighterTranslation camBehavior =
                    camStyle.FindBehavior<CameraBehaviorFollowFighterTranslation>();

                if(camBehavior != null)
                {
                    CameraFollowPercentage = camBehavior.FollowPercentage;
                }
            }

            return CameraFollowPercentage;
        }

        /// <summary>
        /// The active style is looked up before the rebuild; only the player whose style matches it
        /// gets enabled behaviors, and players without a fighter are skipped.
        /// </summary>
        public void SetCameraBehaviors()
        {
            // find new behavior and set new params
            CameraStyle activeCamStyle = FindActiveCameraStyle();
            if(activeCamStyle == null)
            {
                return;
            }

            for(int i = 0; i < World.Players.Count; i++)
            {
                Player player = World.Players[i];
                if(player == null || player.Fighter == null)
                {
                    continue;
                }

                CameraStyle camStyle = player.CamStyle;
                bool bOn = (camStyle == activeCamStyle);
                SetCameraBehaviors(player, bOn);
            }

            // since this may have changed the zoom
            float tempZoomLvl = CameraZoomLevel;
            CameraZoomLevel = -1.0f;
            SetCameraZoomLevel(tempZoomLvl);

            float tempAccel = CameraAccelerationFactor;
            CameraAccelerationFactor = -1.0f;
            SetCameraAccelerationFactor(tempAccel);
        }

        /// <summary>
        /// bInitCam is captured before any behavior setup, so a player with no camera yet gets
        /// InitCameraZooming instead of a parameter update.
        /// </summary>
        public void SetCameraBehaviors(Player player, bool bEnableBehaviors)
        {
            bool bInitCam = (null == player.Cam);

            // set camera to default
            if (DebugCameraType == EDebugCameraType.Normal_Camera)
            {
                player.SetDefaultLocalMPCameraBehaviors(bEnableBehaviors);
            }

            // camera to follow a player fighter
            if (DebugCameraType >= EDebugCameraType.Camera_Follow_Player_One &&
                DebugCameraType <= EDebugCameraType.Camera_Follow_Player_Four)
            {
                // E.g. Camera_Follow_Player_Three (3) minus Camera_Follow_Player_One (1) gives
                // index 2; an index past the player list, or a missing player or fighter, skips
                // the follow setup.
                int playerIndex = (int)DebugCameraType - (int)(EDebugCameraType.Camera_Follow_Player_One);
                Player followPlayer = playerIndex < World.Players.Count ? World.Players[playerIndex] : null;
                if (followPlayer != null)
                {
                    Fighter followFighter = followPlayer.Fighter;
                    if (followFighter != null)
                    {
                        player.SetFollowFighterCameraBehaviors(followFighter, CameraFollowPercentage, bEnableBehaviors);
                    }
                }
            }

            // Falls back to the default behaviors when the player still has no camera style, e.g.
            // when the followed player was missing.
            if (null == player.CamStyle)
            {
                player.SetDefaultLocalMPCameraBehaviors(bEnableBehaviors);
            }

            ApplyZoomParameters(player, bInitCam);
        }

        /// <summary>
        /// Reads the style through player.Controller rather than player.CamStyle; a style without
        /// an idle zoom behavior is left unchanged.
        /// </summary>
        public void ApplyZoomParameters(Player player, bool bFirstSetup)
        {
            CameraStyle playerCamStyle = player.Controller.CameraStyle;
            if (playerCamStyle != null)
            {
                CameraBehaviorIdleZoom zoomBehavior = playerCamStyle.FindBehavior<CameraBehaviorIdleZoom>();
                if (zoomBehavior != null)
                {
                    if (bFirstSetup)
                    {
                        InitCameraZooming(zoomBehavior, player.Cam);
                    }
                    else
                    {
                        SetCameraZoomingParameters(zoomBehavior, player.Cam, World.TheArena.Properties.CameraZoomSettings);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the arena's zoom settings, sets the camera to the still zoom at the current
        /// window size, then resets the behavior so it starts from that state.
        /// </summary>
        public void InitCameraZooming(CameraBehaviorIdleZoom zoomBehavior, CameraControlProxy camera)
        {
            CameraIdleZoomParameters zoomParams = World.TheArena.Properties.CameraZoomSettings;
            SetCameraZoomingParameters(zoomBehavior, camera, zoomParams);
            camera.Data.SetZoom(zoomParams.StillCameraZoom, GraphicsHelpers.GetWindowDimensions());

            zoomBehavior.Reset();
        }

        /// <summary>
        /// Assigns the parameters, then rewrites both zoom values in place for the camera's aspect
        /// ratio; a camera reporting zero or negative resolution falls back to the window size.
        /// </summary>
        public void SetCameraZoomingParameters (CameraBehaviorIdleZoom zoomBehavior, 
            CameraControlProxy camera, CameraIdleZoomParameters zoomParams)
        {
            zoomBehavior.Parameters = zoomParams;

            int resX = (camera.ResolutionX > 0 ? camera.ResolutionX : GraphicsHelpers.WindowWidth);
            int resY = (camera.ResolutionY > 0 ? camera.ResolutionY : GraphicsHelpers.WindowHeight);

            zoomBehavior.Parameters.MovingCameraZoom = FixCameraZoomForAspectRatio(zoomBehavior.Parameters.MovingCameraZoom,
                (float)resX / (float)resY);

            zoomBehavior.Parameters.StillCameraZoom = FixCameraZoomForAspectRatio(zoomBehavior.Parameters.StillCameraZoom,
                (float)resX / (float)resY);
        }

        /// <summary>
        /// Only aspects narrower than native change the zoom, scaled by aspect over native: 4:3
        /// gives 1.3333 / 1.7766666 ≈ 0.75, so a zoom of 2.0 becomes about 1.50; 16:9 or wider
        /// returns the input unchanged.
        /// </summary>
        public static float FixCameraZoomForAspectRatio(float orthoZoom, float aspectX)
        {
            float nativeAspectRatio = 1.7766666f;

            if(aspectX < nativeAspectRatio)
            {
                // need to zoom in more because we lose horizontal space on narrow monitors
                float zoomFactorX = (aspectX / nativeAspectRatio);
                orthoZoom *= zoomFactorX;
            }

            return orthoZoom;
        }

        /// <summary>
        /// Moves scene camera 0 directly and, when the active style has a set-transform behavior,
        /// also sets the translation of that behavior's view matrix.
        /// </summary>
        public void SetCameraLocation (Vector3 camLoc)
        {
            if (World.Scene.GetNumCameraControlProxies() > 0)
            {
                CameraControlProxy camera = World.Scene.GetCameraControlProxy(0);
                camera.Data.SetTranslation(camLoc);
            }

            // find new behavior and set new params
            CameraStyle camStyle = FindActiveCameraStyle();
            if(camStyle == null)
            {
                return;
            }

            CameraBehaviorSetTransform camSetBehavior = (CameraBehaviorSetTransform)camStyle.FindBehavior(typeof(CameraBehaviorSetTransform));
            if(camSetBehavior != null)
            {
                camSetBehavior.ViewMatrix.Translation = camLoc;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: the scene and its camera are made once, while the eight stat
        /// renderers are destroyed and rebuilt on every call, taking visibility from the two timing
        /// flags.
        /// </summary>
        public void RecreateSystemStatRenderers()
        {
            if(ThreadHelpers.GetThreadID() != 1)
            {
                // graphics objects need to be created on the game thread
                return;
            }

            if(DebugScene == null)
            {
                // we don't want to delete the screen here because things are shared
                DebugScene = new Scene("CheatManager DebugScene");
                DebugScene.SpriteBatcher.bUIcoordinates = true;
                DebugScene.SortIndex = GraphicsConstants.DEBUG_SCENE_INDEX;

                var camProxy = new CameraControlProxy(GraphicsResourceManager<Texture2D>.Device, "CheatManager DebugScene Camera",
                GraphicsConstants.DEBUG_SCENE_INDEX - 67, 0, 0, false, RenderCamera.ERenderPass.PostProcess);
                camProxy.Data.UseUICoordinates(Vector2.Zero, Vector2.One);

                DebugScene.AddCamera(camProxy);
            }

            // Positions use the UI coordinates set on the camera above; the safe-zone border
            // shifts the right column left, e.g. a border of 0.05 puts the counters at x 0.85, in
            // rows 0.05 apart starting at y 0.1.
            float safeBorder = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
            float topX = 0.9f - safeBorder;

            RecreateFPSRenderer(ref FPSDrawer, FPSRenderer.EDisplayMode.FPS,
                new Vector2(topX, 0.1f), Color.Black);
            RecreateFPSRenderer(ref TotalCPUTimeDrawer, FPSRenderer.EDisplayMode.Milliseconds,
                new Vector2(topX, 0.15f), Color.White);
            RecreateFPSRenderer(ref RenderThreadTmeDrawer, FPSRenderer.EDisplayMode.Milliseconds,
                new Vector2(topX, 0.2f), Color.Red);
            RecreateFPSRenderer(ref GameThreadTimeDrawer, FPSRenderer.EDisplayMode.Milliseconds,
                new Vector2(topX, 0.25f), Color.Green);

            // Max values sit at x 0.98 and used values at x 0.9, both right-aligned, so each row
            // reads as used, " /", then max; system memory is on the y 0.8 row and GPU memory on
            // the row below.
            RecreateNumberRenderer(ref SysMemoryMaxRenderer, new Vector2(0.98f - safeBorder, 0.8f),
                EImageAlignment.TopRight, Color.LightGray); 
            RecreateNumberRenderer(ref SysMemoryUsedRenderer, new Vector2(0.9f - safeBorder, 0.8f),
                EImageAlignment.TopRight, Color.LightGray);

            RecreateNumberRenderer(ref GpuMemoryMaxRenderer, new Vector2(0.98f - safeBorder, 0.875f), 
                EImageAlignment.TopRight, Color.DeepSkyBlue);
            RecreateNumberRenderer(ref GpuMemoryUsedRenderer, new Vector2(0.9f - safeBorder, 0.875f), 
                EImageAlignment.TopRight, Color.DeepSkyBlue);
        }

        /// <summary>
        /// Destroys any previous renderer before replacing it through the ref parameter, so the
        /// field is never left holding a destroyed object.
        /// </summary>
        private void RecreateFPSRenderer(ref FPSRenderer visual, FPSRenderer.EDisplayMode displayMode, Vector2 location, Color color)
        {
            if(visual != null)
            {
                visual.Destroy();
                visual = null;
            }

            visual = new FPSRenderer(DebugScene, displayMode, location, color);
            visual.FPSCounterVisual.Size = new Vector2(-1.0f, 0.05f);
            visual.Show(bShowFrameTimings || bShowMajorTimings);
        }

        private void RecreateNumberRenderer(ref ScreenTextControlProxy renderer, Vector2 location, EImageAlignment alignment, Color color)
        {
            if(renderer != null)
            {
                renderer.Destroy();
                renderer = null;
            }

            // Text starts as an empty StringBuilder that UpdateMemoryStatRenderer clears and
            // refills every TickNonSim.
            renderer = new ScreenTextControlProxy(DebugScene);
            renderer.bUIcoordinates = true;
            renderer.TextBuilder = new StringBuilder();
            renderer.Justification = alignment;
            renderer.Location = location;
            renderer.Size = new Vector2(-1.0f, 0.05f);
            renderer.Color = color;
            renderer.bVisible = bShowFrameTimings || bShowMajorTimings;
        }

        /// <summary>
        /// Runs the arena block debug drawers every sim tick and, while infinite ammo is on,
        /// reapplies it to each living player fighter every tick.
        /// </summary>
        public void TickSim(GameWorld world, float deltaTime)
        {
            if (World != null && World.TheArena != null)
            {
                for(int i = 0; i < World.TheArena.Blocks.Count; i++)
                {
                    Arena.CollisionBlock block = World.TheArena.Blocks[i];
                    if (block.DebugDrawer != null)
                    {
                        block.DebugDrawer.Tick(block, deltaTime);
                    }
                }
            }

            if (bInfiniteAmmo &&
                World != null && World.Players != null)
            {
                for (int i = 0; i < World.Players.Count; i++)
                {
                    Player player = World.Players[i];
                    if (player != null)
                    {
                        Fighter fighter = player.Fighter;
                        if(fighter != null && fighter.IsAlive())
                        {
                            fighter.Inventory.SetInfiniteAmmo();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only thread ID 1 feeds the counters; on any other thread this returns at once.
        /// </summary>
        public void TickNonSim(GameWorld world, float deltaTime)
        {
            if(ThreadHelpers.GetThreadID() != 1)
            {
                return;
            }

            if (FPSDrawer != null)
            {
                FPSDrawer.AddFrame(deltaTime);
            }

            if(TotalCPUTimeDrawer != null)
            {
                // Total CPU time is the main loop's computation time plus the renderer's last
                // computation time, cast to float.
                TotalCPUTimeDrawer.AddFrame((float)(GameWork.GameLoop.GameLoop.MainLoopComputationTime + GameRenderer.GetRenderer().LastComputationTime));
            }

            if(RenderThreadTmeDrawer != null)
            {
                RenderThreadTmeDrawer.AddFrame((float)GameRenderer.GetRenderer().LastComputationTime);
            }

            if(GameThreadTimeDrawer != null)
            {
                GameThreadTimeDrawer.AddFrame((float)GameWork.GameLoop.GameLoop.GameThreadComputationTime);
            }

            UpdateMemoryStatRenderer(SysMemoryMaxRenderer, SysMemoryMax, false);
            UpdateMemoryStatRenderer(SysMemoryUsedRenderer, SysMemoryUsed, true);
            UpdateMemoryStatRenderer(GpuMemoryMaxRenderer, GpuMemoryMax, false);
            UpdateMemoryStatRenderer(GpuMemoryUsedRenderer, GpuMemoryUsed, true);

            // Picks a 30-interval window ending up to three intervals after the slowest recent
            // frame, capped at the current time and floored to a multiple of 0.01666; e.g. slowest
            // at 10.0 with current time 12 gives 10.04998, floored to 603 × 0.01666 = 10.04598, so
            // the window runs from 9.54618 to 10.04598.
            if (bShowFrameTimings)
            {
                CapturedFrameTimings.CopyFrom(EventTimings.MasterTimings);
                double slowestTime = FindSlowestFrame();
                double endTime = Math.Min(slowestTime + (3 * 0.01666),
                    PerformanceTimer.GetCurrentTime());
                double snappedEndTime = Math.Floor(endTime / 0.01666) * 0.01666; // round to an interval break on the 60 fps screen

                double startTime = snappedEndTime - (30 * 0.01666); // still snapped to an interval break

                CapturedFrameTimings.Show(DebugScene, startTime, snappedEndTime);
            }

            // The debug scene camera is disabled while both timing flags are off.
            if (DebugScene != null && DebugScene.GetNumCameraControlProxies() > 0)
            {
                CameraControlProxy debugSceneCamera = DebugScene.GetCameraControlProxy(0);
                debugSceneCamera.bEnabled = bShowFrameTimings || bShowMajorTimings;
            }
        }

        /// <summary>
        /// Rewrites the text each call with whole megabytes, e.g. 3,221,225,472 bytes gives 3072;
        /// used values get a trailing " /" so they read before the max value beside them.
        /// </summary>
        private void UpdateMemoryStatRenderer(ScreenTextControlProxy renderer, ulong memoryAmount, bool bDrawSlash)
        {
            if(renderer == null)
            {
                return;
            }

            renderer.TextBuilder.Clear();
            int memAmountMB = (int)(memoryAmount / (1024 * 1024));
            StringHelpers.AppendInt(renderer.TextBuilder, memAmountMB);

            if(bDrawSlash) // memory used
            {
                renderer.TextBuilder.Append(" /");
            }
        }

        /// <summary>
        /// Walks FPSDrawer's 30-entry frame history from newest to oldest, summing durations; when
        /// a frame beats the slowest seen so far, the running total up to and including it is kept,
        /// so subtracting it from the latest end time gives the slowest frame's start.
        /// </summary>
        private double FindSlowestFrame()
        {
            double slowestTime = 0.0f;
            float slowestTotalTime = 0.0f;

            float totalTime = 0.0f;
            // E.g. NextFrame 0 gives 29, the slot written last; adding 30 keeps the modulus
            // non-negative.
            int lookBackIndex = (FPSDrawer.NextFrame - 1 + 30) % 30;
            for(int i = 0; i < 30; i++)
            {
                int frameIndex = (lookBackIndex - i + 30) % 30;
                float frameTime = FPSDrawer.FrameTimeHistory[frameIndex];

                // E.g. newest-first times 0.016, 0.05, 0.02 give totals 0.016, 0.066, 0.086; the
                // 0.05 frame wins, so 0.066 is subtracted.
                totalTime += frameTime;
                if(frameTime > slowestTotalTime)
                {
                    slowestTime = totalTime;
                    slowestTotalTime = frameTime;
                }
            }

            // Convert back to an absolute time towards the most recent aggregation
            return CapturedFrameTimings.GetMostRecentEndTime() - slowestTime;
        }

        /// <summary>
        /// Returns true when the name matches a handled command and false otherwise; each payload
        /// is unboxed to the exact type its command expects, so a payload of another boxed type
        /// throws InvalidCastException.
        /// </summary>
        public bool HandleMessage(GenericMessage msg)
        {
            if (msg.MessageName.Equals("SetCameraTrackingPercentage"))
            {
                // percentage that the camera follows the player
                float perc = (float)msg.Payload;

                SetCameraTrackingPercentage(perc);
                return true;
            }

            if(msg.MessageName.Equals("SetCameraAcceleration"))
            {
                // 1x - 4x acceleration as a function of how fast the player is moving
                float accel = (float)msg.Payload;

                SetCameraAccelerationFactor(accel);
                return true;
            }

            if(msg.MessageName.Equals("SetCameraZoomLevel"))
            {
                // The level is an exponent for SetCameraZoomLevel's 1.1 multiplier, not a direct
                // zoom value.
                float zoomLevel = (float)msg.Payload;

                SetCameraZoomLevel(zoomLevel);
                return true;
            }

            if (msg.MessageName.Equals("SetGameSpeed"))
            {
                float speedLvl = (float)msg.Payload;

                SetGameSpeed(speedLvl);
                return true;
            }

            // Flags such as this are written directly; the commands below that touch fighters go
            // through setters that ignore unchanged values.
            if (msg.MessageName.Equals("SetMeleeAnimationMode"))
            {
                bAllowMeleeAnimations = (bool)msg.Payload;
                return true;
            }

            if (msg.MessageName.Equals("SetInstantMeleeCollision"))
            {
                this.SetInstantMeleeCollision((bool)msg.Payload);
                return true;
            }

            if (msg.MessageName.Equals("SetInstantMeleePose"))
            {
                this.SetInstantMeleePose((bool)msg.Payload);
                return true;
            }

            if (msg.MessageName.Equals("SetMeleeSwingDuration"))
            {
                this.SetMeleeSwingDuration((float)msg.Payload);
                return true;
            }

            if(msg.MessageName.Equals("EnableMeleeTrails"))
            {
                bMeleeTrails = (bool)msg.Payload;
                return true;
            }

            if(msg.MessageName.Equals("ShowCollision"))
            {
                bShowCollision = (bool)msg.Payload;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An unchanged value returns early; a change makes every player fighter recompute its
        /// melee weapon timing.
        /// </summary>
        public void SetInstantMeleeCollision(bool bInstant)
        {
            if (bInstant == bInstantMeleeCollision)
            {
                return;
            }

            bInstantMeleeCollision = bInstant;

            DynamicArray<Player> players = World.Players;
            for(int i = 0; i < players.Count; i++)
            {
                if(players[i] != null && players[i].Fighter != null)
                {
                    Fighter fighter = players[i].Fighter;
                    fighter.UpdateMeleeWeaponsTiming();
                }
            }
        }

        /// <summary>
        /// Only stores the flag; unlike SetInstantMeleeCollision, fighters are not updated here.
        /// </summary>
        public void SetInstantMeleePose(bool bInstant)
        {
            if(bInstant == bInstantMeleePose)
            {
                return;
            }

            this.bInstantMeleePose = bInstant;
        }

        /// <summary>
        /// Exact float comparison, so any different value, however small the change, triggers the
        /// fighter update below.
        /// </summary>
        public void SetMeleeSwingDuration(float duration)
        {
            if(duration == MeleeSwingDuration)
            {
                return;
            }

            MeleeSwingDuration = duration;

            DynamicArray<Player> players = World.Players;
            for(int i = 0; i < players.Count; i++)
            {
                if(players[i] != null && players[i].Fighter != null)
                {
                    Fighter fighter = players[i].Fighter;
                    fighter.UpdateMeleeWeaponsTiming();
                }
            }

        }

        public GameWorld GetWorld()
        {
            return World;
        }

        /// <summary>
        /// Replaces the world used by every later call; no other state is reset.
        /// </summary>
        public void SetWorld(GameWorld world)
        {
            World = world;
        }

        /// <summary>
        /// Read publicly, written only by the constructor and SetInstantMeleeCollision.
        /// </summary>
        public bool bInstantMeleeCollision
        {
            get;
            private set;
        }

        public bool bInstantMeleePose
        {
            get;
            private set;
        }
    }
}
