/*
 * Draws every frame through one process-wide renderer, whose static reference is guarded by a
 * read/write controller and which owns the device and a RenderSettings object that is rewritten as
 * scenes and cameras are visited. Render clears the back buffer, sorts scenes and hands each to
 * RenderScene. RenderScene first lets enabled renderables Process. Then, for each enabled camera,
 * it fills view data, re-sorts the objects and walks the render passes, interleaving sprite
 * batches with render objects by layer. RenderRenderObject draws one object, either once per
 * effect pass or directly. The renderer registers as both thread-message sender and receiver on
 * the Render thread ID but handles no messages.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using GameWork.Threading;

namespace GameWork.Graphics
{
    // THis is the Master GameRenderer
    public class GameRenderer : IThreadMessageSender, IThreadMessageReceiver
    {
        GraphicsDevice RenderingDevice_;
        public GraphicsDevice RenderingDevice { 
            get {return RenderingDevice_;}
            private set { RenderingDevice_ = value; }
        }

        /// <summary>
        /// Guards GlobalInstance: GetRenderer holds a read lock only while copying the reference,
        /// and CreateRenderer and DestroyRenderer hold the write lock while replacing it.
        /// </summary>
        static private MultiReadSingleWriteController SingletonAccessController = new MultiReadSingleWriteController(true);

        // static reference to the actual singleton
        static private GameRenderer GlobalInstance = null;

        /// <summary>
        /// Shared mutable state handed to cameras, batchers and objects. RenderScene sets Renderer,
        /// Scene, Camera, viewport and matrices on it and clears Scene and Camera when done.
        /// SetDevice replaces the whole object, so any values set on the old one are lost.
        /// </summary>
        public RenderSettings Settings;

        /// <summary>
        /// Used by the parameterless ClearBackBuffer at the start of every Render; left unset it is
        /// default(Color), all components zero.
        /// </summary>
        public Color ClearColor;

        /// <summary>
        /// Assigned only by SetReceivingQueue; ProcessThreadMessages dereferences it, so it must be
        /// set before that call.
        /// </summary>
        ThreadMessageQueue ThreadedMessageQueue;
        ThreadMessage.MsgProc ProcessMessageDelegate;

        const int ComputationTimeHistoryDepth = 30;
        /// <summary>
        /// Newest timing sits at index 0, and each Render shifts the rest up one slot, dropping
        /// index 29.
        /// </summary>
        double[] ComputationTimes = new double[ComputationTimeHistoryDepth]; 
        public double LastComputationTime   { get; private set; }

        /// <summary>
        /// Returns null before the first CreateRenderer and after DestroyRenderer, so callers must
        /// check.
        /// </summary>
        public static GameRenderer GetRenderer()
        {
            SingletonAccessController.BeginRead();
            GameRenderer ret = GlobalInstance;
            SingletonAccessController.FinishRead();

            return ret;
        }

        // 
        // singleton access functions and members
        //
        public static GameRenderer CreateRenderer(GraphicsDevice device)
        {
            // The constructor runs inside the write lock, and a second call simply replaces
            // GlobalInstance with a new object.
            SingletonAccessController.BeginWrite(device);
            {
                GameRenderer GR = new GameRenderer(device);
                GlobalInstance = GR;

                SingletonAccessController.FinishWrite(device);
                return GR;
            }
        }
        /// <summary>
        /// Only drops the static reference; the device, Settings and message registrations of the
        /// old object are left as they are.
        /// </summary>
        public static void DestroyRenderer()
        {
            SingletonAccessController.BeginWrite(GlobalInstance);
            GameRenderer tempPtr = GlobalInstance;
            GlobalInstance = null;
            SingletonAccessController.FinishWrite(tempPtr);
        }
        /// <summary>
        /// Creates the renderer on first call. Later calls swap the device and rebuild Settings
        /// around the new device.
        /// </summary>
        public static void SetDevice(GraphicsDevice device)
        {
            // With an existing instance, the device and Settings are swapped in place without the
            // write lock and without re-running SetRasterizerState.
            GameRenderer renderer = GetRenderer();
            if (renderer == null)
            {
                CreateRenderer(device);
                return;
            }

            renderer.RenderingDevice = device;
            renderer.Settings = new RenderSettings(device);
        }

        // 
        // instance methods and member initialization
        //
        GameRenderer(GraphicsDevice device)
        {
            RenderingDevice = device;
            // Must precede SetRasterizerState below, which reads the device through
            // Settings.Device.
            Settings = new RenderSettings(device);

            // Cached once so ProcessThreadMessages hands the message loop the same delegate on
            // every call.
            ProcessMessageDelegate = this.ProcessMessage;
            ThreadMessageManager TMManager = ThreadMessageManager.GetManager();
            TMManager.RegisterSender(GetSenderID());
            TMManager.RegisterReceiver(this);

            SetRasterizerState();
        }

        void SetRasterizerState()
        {
            // Leaves the device alone when it already has a no-cull state. Any other state,
            // including null, is replaced by CullNone.
            if (Settings.Device.RasterizerState != null && Settings.Device.RasterizerState.CullMode == CullMode.None)
                return;

            Settings.Device.RasterizerState = RasterizerState.CullNone;
        }

        // clear the scene
        public void ClearBackBuffer()
        {
            ClearBackBuffer(ClearColor);
        }

        // clear with specific color
        public void ClearBackBuffer(Color color)
        {
            const ClearOptions options = ClearOptions.DepthBuffer | ClearOptions.Target;
            // Clears color and depth (to 1.0) only; the stencil value 0 has no effect because
            // ClearOptions omits Stencil.
            RenderingDevice.Clear(options, color, 1.0f, 0);
        }

        // clear render target and scene
        public void Render(GameTime currentTime)
        {
            GameWork.Performance.PerformanceTimer internalProcessingTimer = new Performance.PerformanceTimer();
            internalProcessingTimer.Start();

            // the RENDER thread owns the GameRenderer object.. we reset this every frame....um..how useful is it then?
            Settings.Renderer = this;
            Settings.CurrentTime = currentTime;

            SetRasterizerState(); // PORT.. every frame shouldn't this be enough?

            int totalNumRendered = 0;
            ClearBackBuffer();

            // Scenes are drawn in the order SortScenes leaves them, and GetNextScene returning
            // null ends the loop.
            Scene.SortScenes();
            Scene scene = Scene.GetNextScene();
            int numScenes = 0;
            while (scene != null)
            {
                totalNumRendered += RenderScene(scene, currentTime);
                scene = Scene.GetNextScene();
                ++numScenes;
            }

            internalProcessingTimer.Stop();

            LastComputationTime = internalProcessingTimer.Duration;

            // Copies index 28 into 29 down to 0 into 1, leaving slot 0 free for this frame; after
            // three frames, slots 0, 1 and 2 hold newest to oldest and the rest stay zero.
            for (int ComputationTimeIdx = ComputationTimeHistoryDepth - 1; ComputationTimeIdx > 0; --ComputationTimeIdx)
            {
                // shift most recent times until ComputationTime_ is NOT set
                ComputationTimes[ComputationTimeIdx] = ComputationTimes[ComputationTimeIdx - 1];
            }

            // this doesn't include the swapping of buffers....
            ComputationTimes[0] = LastComputationTime;
        }

        /// <summary>
        /// The returned count adds up every successful RenderRenderObject over all cameras and
        /// passes, so an object drawn in two passes counts twice.
        /// </summary>
        public int RenderScene(Scene scene, GameTime currentTime)
        {
            // process every renderable in the scene
            // then render it
            GameWork.Performance.PerformanceWarningTimer TotalRenderingTimeMeasure = new GameWork.Performance.PerformanceWarningTimer("RenderScene", 0.016f); // I'd like to track and at least try to empty this scope system and see if it fixes my stalling..
            TotalRenderingTimeMeasure.Start();

            Settings.Renderer = this;
            Settings.Scene = scene;
            Settings.GlobalColorTransform = Matrix.Identity;

            int totalRenderObjects = 0;
            int renderableRenderObjects = 0;

            int renderIndex;
            // Process runs once per enabled object per scene, before any camera, whether or not
            // any camera will draw it.
            for (renderIndex = 0; renderIndex < scene.SortedRenderObjects.Count; ++renderIndex)
            {
                IRenderable icurrentRenderObject = scene.SortedRenderObjects[renderIndex];
                ++totalRenderObjects;
                if (icurrentRenderObject.IsEnabled())
                {
                    icurrentRenderObject.Process(currentTime);
                }
            }

            GameWork.Performance.PerformanceWarningTimer CameraRenderingTimeMeasure = new GameWork.Performance.PerformanceWarningTimer("RenderCameras", 0.015f);
            CameraRenderingTimeMeasure.Start();

            int totalCameras = 0;
            RenderCamera currentCam = scene.GetNextCamera();
            while (currentCam != null)
            {
                if (currentCam.bEnabled)
                {
                    PushMarker(currentCam.Name, Color.White);

                    currentCam.BeginRendering(Settings);
                    
                    // View data is set before the objects are re-sorted for this camera; the
                    // re-sorted list must hold a SpriteBatcher2D at index 0, or the cast below
                    // throws.
                    ComputeRenderSettingsViewData(currentCam);                    
                    scene.SortRenderObjects(currentCam);

                    SpriteBatcher2D SBatcher = (SpriteBatcher2D)scene.SortedRenderObjects[0];
                    SBatcher.BeginFrame(Settings);

                    // Relies on the pass values being single bits, as in 1, 2, 4, 8: the loop
                    // visits each value below PostProcess. A zero Collision value would never
                    // advance.
                    for (RenderCamera.ERenderPass pass = RenderCamera.ERenderPass.Collision;
                        pass < RenderCamera.ERenderPass.PostProcess;
                        pass = (RenderCamera.ERenderPass)((int)pass * 2)) // walks up by powers-of-two (ie 1, 2, 4, 8, etc)
                    {
                        // Unsupported passes get no marker, no BeginPass and no batch rendering.
                        if ((currentCam.SupportedRenderPasses & pass) != 0)
                        {
                            PushMarker(GetPassName(pass), GetPassMarkerColor(pass));

                            currentCam.BeginPass(pass, Settings);
                            SBatcher.BeginPass(Settings);

                            int numRenderedInCurrentFrame = 0;
                            // Index 0 is skipped because it is the batcher itself, which is drawn
                            // through RenderNextBatch instead.
                            int nextRenderableIdx = 1;// start at 1.. the sprite batcher is always first
                            uint nextBatchLayer = SBatcher.GetNextBatchLayer();
                            for (; nextRenderableIdx < scene.SortedRenderObjects.Count; ++nextRenderableIdx)
                            {
                                RenderObject currentRenderObject = scene.SortedRenderObjects[nextRenderableIdx];
                                uint currentRenderLayer = currentRenderObject.RenderFlags.Layer;
                                // A batch whose layer is less than or equal to the object's layer
                                // is drawn first. So with the next batch on 46 and the object on
                                // 46, the batch goes down before the object.
                                while (nextBatchLayer <= currentRenderLayer)
                                {
                                    // render batches until the next one in the queue is on the layer that we're about to render
                                    // this is to make sure that SpriteBatchers render when appropriate
                                    //..., 44, 45,[BATCH:46],[BATCH:46],47, [BATCH:47] [BATCH:47],48, ...
                                    SBatcher.RenderNextBatch(Settings);
                                    nextBatchLayer = SBatcher.GetNextBatchLayer();
                                }

                                if (RenderRenderObject(currentRenderObject, currentTime, currentCam))
                                {
                                    ++numRenderedInCurrentFrame;
                                    ++renderableRenderObjects;
                                }
                            }

                            // render any remaining batches with higher number layers than any of the scene objects
                            while (SBatcher.GetNextBatchLayer() <= 255u)
                            {
                                // Ends only when GetNextBatchLayer reports a layer above 255, so
                                // the batcher must return such a value once its batches run out.
                                SBatcher.RenderNextBatch(Settings);
                            }

                            currentCam.EndPass(pass, Settings);

                            PopMarker();
                        }
                    }

                    // PostProcess always runs for an enabled camera, whatever its
                    // SupportedRenderPasses holds, because the loop above stops just below it.
                    currentCam.BeginPass(RenderCamera.ERenderPass.PostProcess, Settings);
                    currentCam.RenderPostProcesses(Settings, scene);

                    // render all batchers again for the post-process effects
                    if ((SBatcher.RenderFlags.SupportedRenderPasses & RenderCamera.ERenderPass.PostProcess) != 0)
                    {
                        // Batches are replayed here only when the batcher's own flags include
                        // PostProcess.
                        SBatcher.BeginPass(Settings);
                        while (SBatcher.GetNextBatchLayer() <= 255u)
                        {
                            SBatcher.RenderNextBatch(Settings);
                        }
                    }

                    currentCam.EndPass(RenderCamera.ERenderPass.PostProcess, Settings);

                    currentCam.EndRendering(Settings);
                    // Cleared so code after this camera does not read a camera that has finished
                    // rendering; ComputeRenderSettingsViewData sets it again for the next one.
                    Settings.Camera = null;

                    PopMarker();
                }

                currentCam = scene.GetNextCamera();
                ++totalCameras;
            }

            Settings.Scene = null;

            CameraRenderingTimeMeasure.Stop();
            TotalRenderingTimeMeasure.Stop();

            return renderableRenderObjects;
        }
        
        bool RenderRenderObject(IRenderable renderObj, GameTime currentTime, RenderCamera camera)
        {
            // Returns false, with no marker pushed, unless the object is enabled, visible and
            // accepted by the camera.
            if (renderObj.IsEnabled() && renderObj.IsVisible() && camera.ShouldRender(renderObj))
            {
                PushMarker(renderObj.GetName(), Color.DarkRed);

                if (renderObj.UsesEffect())
                {
                    Effect effect = renderObj.GetEffect();
                    if (effect == null)
                    {
                        effect = GraphicsResourceManager<Effect>.Get(""); // empty filename means use default / undefined
                    }

                    // The camera may swap the technique after parameters are set, and Render runs
                    // once per pass of the resulting technique, so a two-pass technique draws the
                    // object twice.
                    renderObj.SetEffectParameters(effect, Settings);
                    camera.OverrideTechnique(effect);

                    foreach (EffectPass p in effect.CurrentTechnique.Passes)
                    {
                        p.Apply();
                        renderObj.Render(Settings);
                    }

                    renderObj.PostRenderCleanup(effect, Settings);
                }
                else
                {
                    renderObj.Render(Settings);
                    renderObj.PostRenderCleanup(null, Settings);

                    // Restores the cull state after each non-effect object, so one that changed
                    // the rasterizer state cannot affect the next object.
                    SetRasterizerState();
                }

                PopMarker();

                return true;
            }

            return false;
        }

        void ComputeRenderSettingsViewData(RenderCamera camera)
        {
            Settings.Camera = camera;

            // update viewport
            if (EngineGlobalSettings.bEditor)
            {
                // The editor takes the device's current viewport. Otherwise the size comes from
                // the camera's main render target, and a zero width or height falls back to the
                // window size; for example, 0x0 with a 1280x720 window gives 1280x720.
                Settings.Viewport = Settings.Device.Viewport;
            }
            else
            {
                Vector2 WindowSize = GraphicsHelpers.GetWindowDimensions();
                Settings.Viewport = new Viewport(0, 0, camera.MainRenderTarget.Parameters.ResolutionX, camera.MainRenderTarget.Parameters.ResolutionY);
                if (Settings.Viewport.Width == 0)
                    Settings.Viewport.Width = (int)WindowSize.X;
                if (Settings.Viewport.Height == 0)
                    Settings.Viewport.Height = (int)WindowSize.Y;
            }

            WindowViewport SplitScreenPlayerViewport = camera.Data.GetViewport();
            // Scales by the split-screen fractions, with X and Y offsets computed from the full
            // size before Width and Height shrink. For example, width 1280, TopLeft.X 0.5 and
            // Size.X 0.5 give X += 640 and Width 640.
            Settings.Viewport.X += (int)(Settings.Viewport.Width * SplitScreenPlayerViewport.TopLeft.X);
            Settings.Viewport.Y += (int)(Settings.Viewport.Height * SplitScreenPlayerViewport.TopLeft.Y);
            Settings.Viewport.Width = (int)(Settings.Viewport.Width * SplitScreenPlayerViewport.Size.X);
            Settings.Viewport.Height = (int)(Settings.Viewport.Height * SplitScreenPlayerViewport.Size.Y);

            // The projection is rebuilt from the player's sub-viewport size, and culling planes
            // are computed only after it.
            camera.Data.UpdateProjectionMatrix(new Vector2(Settings.Viewport.Width, Settings.Viewport.Height));
            camera.Data.ComputeCullingPlanes();

            Settings.GameViewMatrix = camera.Data.GetViewMatrix();
            Settings.GameProjectionMatrix = camera.Data.GetProjectionMatrix();
            Settings.GameViewProjectionMatrix = camera.Data.GetViewProjectionMatrix();

            // Inverses are taken from the matrices copied just above, so they match this camera.
            Settings.GameInvViewMatrix = Matrix.Invert(Settings.GameViewMatrix);
            Settings.GameInvViewProjectionMatrix = Matrix.Invert(Settings.GameViewProjectionMatrix);
        }

        //
        // IThreadMessageSender / IThreadMessageReceiver Interface
        //
        // Process any thread messages
        public bool ProcessThreadMessages()
        {
            // Throws on a null queue if SetReceivingQueue has not run yet.
            return ThreadMessage.ProcessMessages(ThreadedMessageQueue.Q, ProcessMessageDelegate);
        }

        // this has no messages it handles, but the filtering machinery matches up senders and receivers...
        public bool ProcessMessage(ThreadMessage msg)
        {
            // Returns false for every message.
            return false;
        }
        /// <summary>
        /// Called by the constructor to register as sender, so sender and receiver share the Render
        /// thread ID.
        /// </summary>
        public int GetSenderID() { return (int)EThreadID.Render; }
        public string GetSenderName() { return "GameRenderer"; }
        public int GetReceiverID() { return (int)EThreadID.Render; }
        public string GetReceiverName() { return "GameRenderer"; }
        public void SetReceivingQueue(ThreadMessageQueue Q)
        {
            ThreadedMessageQueue = Q;
        }

        /// <summary>
        /// Accepts exactly the four single pass values; a combined flag or any other value throws.
        /// RenderScene passes it single passes only.
        /// </summary>
        public string GetPassName(RenderCamera.ERenderPass pass)
        {
            if (pass == RenderCamera.ERenderPass.Collision) return "Collision";
            if (pass == RenderCamera.ERenderPass.Simulation) return "Simulation";
            if (pass == RenderCamera.ERenderPass.Regular) return "Regular";
            if (pass == RenderCamera.ERenderPass.PostProcess) return "PostProcess";
            throw new Exception("Unhandled render pass: " + pass);
        }

        /// <summary>
        /// Same four cases as GetPassName, with the same throw for anything else.
        /// </summary>
        public Color GetPassMarkerColor(RenderCamera.ERenderPass pass)
        {
            if (pass == RenderCamera.ERenderPass.Collision) return Color.Yellow;
            if (pass == RenderCamera.ERenderPass.Simulation) return Color.LightBlue;
            if (pass == RenderCamera.ERenderPass.Regular) return Color.LightGreen;
            if (pass == RenderCamera.ERenderPass.PostProcess) return Color.Purple;
            throw new Exception("Unhandled render pass: " + pass);
        }

        public void PushMarker(string name, Color color)
        {
            // Every push in this class is matched by PopMarker on the same path; an exception in
            // between leaves the marker open.
            Pix.BeginEvent(color, name);
        }
        public void PopMarker()
        {
            Pix.EndEvent();
        }
    }
}
