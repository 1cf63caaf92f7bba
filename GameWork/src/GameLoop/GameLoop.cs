/*
 * Runs one engine frame per MainLoop call by splitting the work into tasks, each run inline or on
 * a thread-pool thread according to a bit mask indexed by EAsyncTask. Each frame schedules the
 * input, network and render-handoff tasks and waits for them as the pre-simulation group. It then
 * schedules the simulation and UI tasks, which are waited on later in the same frame, or at the
 * start of the next frame when simulation is multithreaded. AutoResetEvents signal when a task
 * finishes, and a per-task counter rejects scheduling a task again before its wait has cleared it.
 * The network code throttles and prioritizes outgoing object updates, queues incoming ones for the
 * simulation to apply, and tracks clients as gamers join and leave. Construction, then Init, then
 * InitGameDependent must all happen before MainLoop, which calls into GameSpecificCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

using System.Reflection.Emit;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Steamworks;

using GameWork;
using GameWork.Sort;
using GameWork.Graphics;
using GameWork.Streaming;
using GameWork.UI;
using GameWork.Audio;
using GameWork.Performance;
using GameWork.Input;
using GameWork.NetWork;
using GameWork.Threading;


namespace GameWork.GameLoop
{
    /// <summary>
    /// Owns the frame schedule, the task masks and events, the per-frame network traffic and the
    /// bookkeeping for local and remote clients. Task state lives in instance fields shared between
    /// the main thread and the pool threads that run tasks.
    /// </summary>
    public class GameLoop
    {
        //these are here because we can't realistically make async UI and especially rendering threads optional, so we have to be sure that the preSimulation threads will have a total run-time that's less than
        //the total run-time of those threads. If we don't ensure that invariant, the rendering thread and the UI thread could take over the preSimulation thread semaphores and the 3 tasks could execute simultaneously
        //in the worst case
        const int PreSimulationAsyncTaskCount = 3;
        const int SimulationConcurrentAsyncTaskCount = 2;

        /// <summary>
        /// Counts how many UIThreadMain calls are in progress; any value other than 1 after the
        /// increment means a second call overlapped one that had not finished.
        /// </summary>
        private int UIReentrancy = 0;

        public readonly string[] CommandLineArgs;

        protected GameTime CurrentGameTime;

        protected System.Diagnostics.Stopwatch TimeSinceStart;

        protected GraphicsDevice RenderingDevice;

        protected GameRenderer Renderer;

        /// <summary>
        /// Guards the swap between PendingMultiThreadingMask and MultithreadingMask, so a mask
        /// queued from another thread is applied as a whole.
        /// </summary>
        private Mutex MultithreadingMaskMutex = new Mutex();

        protected GameCode GameSpecificCode;


        /// <summary>
        /// Bit n set means the EAsyncTask with value n runs on the thread pool or on its own
        /// thread; bit clear means it runs inline on the caller. Only UpdateMultithreadingMask
        /// changes it after construction.
        /// </summary>
        public uint MultithreadingMask { get; private set; }

        /// <summary>
        /// The values 0 to 4 double as indices into AsyncTaskWaitEvents: the first three make up
        /// the pre-simulation group and UpdateGameStateTask and UIThreadMainTask make up the
        /// simulation-concurrent group. With Count at 10, masks use bits 0 through 9.
        /// </summary>
        public enum EAsyncTask
        {
            ProcessInputTask,
            ProcessNetTrafficTask,
            PassDataToRenderThreadTask,
            UpdateGameStateTask,
            UIThreadMainTask,
            RenderTask,
            ProcessMessagesTask,

            ContentStreamingTask,

            LevelLoading,

            //this task is duplicated by a seperate single-run thread - we don't actually run it in this loop
            DiskReadTask,

            Count
        }

        /// <summary>
        /// The object argument lets a single signature serve both direct calls and thread-pool
        /// callbacks.
        /// </summary>
        private delegate void AsyncTask(object dummy);
        /// <summary>
        /// Indexed by EAsyncTask value; InitTasks fills these three arrays to Count entries.
        /// </summary>
        private DynamicArray<AsyncTask> WaitTaskDelegates;
        /// <summary>
        /// Each entry is the Invoke method of the matching WaitTaskDelegates entry, in the form
        /// ThreadPool.QueueUserWorkItem accepts.
        /// </summary>
        private DynamicArray<WaitCallback> WaitTaskCallbacks;
        /// <summary>
        /// Per-task scheduling counter: ScheduleTask raises it to 1 and the matching wait resets it
        /// to 0 through ClearAsyncTasksReentrancy.
        /// </summary>
        private DynamicArray<int> WaitTaskReentrancy;

        /// <summary>
        /// The mask that MainLoop applies at the start of its next frame; it is compared with
        /// MultithreadingMask each frame.
        /// </summary>
        private uint PendingMultiThreadingMask;

        public bool IsTaskMultithreaded(EAsyncTask task)
        {
            return DoesMaskContainTask(MultithreadingMask, task);
        }

        /// <summary>
        /// Tests bit (int)task of the mask. For example RenderTask is 5, so taskMask is 0x20, and a
        /// mask of 0x28 contains it while 0x08 does not.
        /// </summary>
        public static bool DoesMaskContainTask(uint mask, EAsyncTask task)
        {
            int taskMask = 1 << ((int)task);
            int allMask = ((int)mask) & taskMask;
            return 0 != allMask;
        }

        /// <summary>
        /// True only when the bit is clear in oldMask and set in newMask; for
        /// PassDataToRenderThreadTask (bit 2), old 0x08 and new 0x0C gives true.
        /// </summary>
        public static bool IsTaskNewlyMultithreaded(uint oldMask, uint newMask, EAsyncTask task)
        {
            return ((!DoesMaskContainTask(oldMask, task)) && (DoesMaskContainTask(newMask, task)));
        }

        public static uint AddTaskToMask(uint originalMask, EAsyncTask task)
        {
            return originalMask | ((uint)1 << (int)task);
        }

        public static uint RemoveTaskFromMask(uint originalMask, EAsyncTask task)
        {
            return originalMask & (~((uint)1 << (int)task));
        }

        /// <summary>
        /// Queues a switch to threaded mode without touching the live mask; MainLoop picks it up
        /// through UpdateMultithreadingMask. Starting from an empty pending mask, the six additions
        /// give 0x1F8, and reconciling then adds bit 2, for 0x1FC.
        /// </summary>
        public void EnableMultithreading()
        {
            uint newMultithreadingMask = PendingMultiThreadingMask;
            newMultithreadingMask = AddTaskToMask(newMultithreadingMask, EAsyncTask.ContentStreamingTask);
            newMultithreadingMask = AddTaskToMask(newMultithreadingMask, EAsyncTask.LevelLoading);
            newMultithreadingMask = AddTaskToMask(newMultithreadingMask, EAsyncTask.UIThreadMainTask);
            newMultithreadingMask = AddTaskToMask(newMultithreadingMask, EAsyncTask.ProcessMessagesTask);
            newMultithreadingMask = AddTaskToMask(newMultithreadingMask, EAsyncTask.RenderTask);
            newMultithreadingMask = AddTaskToMask(newMultithreadingMask, EAsyncTask.UpdateGameStateTask);

            // Reconciling before storing means the pending mask already pairs
            // PassDataToRenderThreadTask with UpdateGameStateTask when MainLoop applies it.
            newMultithreadingMask = ReconcileMultithreadingMask(newMultithreadingMask);
            MultithreadingMaskMutex.WaitOne();
            PendingMultiThreadingMask = newMultithreadingMask;
            MultithreadingMaskMutex.ReleaseMutex();
        }

        /// <summary>
        /// Forces the PassDataToRenderThreadTask bit to match the UpdateGameStateTask bit, turning
        /// it on or off as needed and leaving every other bit untouched.
        /// </summary>
        private static uint ReconcileMultithreadingMask(uint multiThreadingMask)
        {
            bool bRenderTaskOn = GameLoop.DoesMaskContainTask(multiThreadingMask, GameLoop.EAsyncTask.UpdateGameStateTask);
            bool bSwapDataToRenderThreadTaskOn = GameLoop.DoesMaskContainTask(multiThreadingMask, GameLoop.EAsyncTask.PassDataToRenderThreadTask);
            if (bSwapDataToRenderThreadTaskOn != bRenderTaskOn)
            {
                Console.WriteLine("Reconciling multithreading mask. Forcing \"pass data to render thread\" to  " + (bRenderTaskOn ? "be multithreaded" : "run in main thread"));

                if (bRenderTaskOn)
                {
                    multiThreadingMask = GameLoop.AddTaskToMask(multiThreadingMask, GameLoop.EAsyncTask.PassDataToRenderThreadTask);
                }
                else
                {
                    multiThreadingMask = GameLoop.RemoveTaskFromMask(multiThreadingMask, GameLoop.EAsyncTask.PassDataToRenderThreadTask);
                }
            }

            return multiThreadingMask;
        }


        /// <summary>
        /// Five events, one per task index 0 to 4. The two arrays below share these same event
        /// objects, split as indices 0 to 2 and indices 3 to 4, so a Set through this array wakes a
        /// wait on either group.
        /// </summary>
        protected AutoResetEvent[] AsyncTaskWaitEvents;
        protected AutoResetEvent[] PreSimulationAsyncTaskWaitEvents;
        protected AutoResetEvent[] SimulationConcurrentAsyncTaskWaitEvents;

        public bool bUseDeltaMousePosition;
        /// <summary>
        /// Set from TheGame.IsActive at the end of ProcessInput, so during ProcessUserInputDevices
        /// it still holds the value from the previous input pass.
        /// </summary>
        public bool bReceivedMouseInputLastFrame { get; private set; }

        public Game TheGame { get; protected set; }


        private KeyboardStateContainer KeyboardStateData = new KeyboardStateContainer();

        /// <summary>
        /// Both arrays hold four entries indexed by PlayerIndex One to Four, filled in Init.
        /// </summary>
        public LocalNetworkGamer[] LocalGamers;
        public LocalUser[] LocalUsers;


        protected NetworkSession Session;
        protected DynamicArray<NetworkClient> RemoteClients;
        protected NetworkClient TheLocalClient;
        /// <summary>
        /// Collects the gamers of one machine until that machine has been given a network ID, after
        /// which ProcessPendingClients turns it into a NetworkClient.
        /// </summary>
        protected class PendingClient
        {
            public readonly NetworkMachine Machine;
            /// <summary>
            /// -1 means no ID has been assigned yet; ProcessPendingClients promotes the client only
            /// once this differs from -1.
            /// </summary>
            public short NetID = -1;
            public bool bNetIDRequestSent = false;
            public readonly DynamicArray<NetworkGamer> Gamers = new DynamicArray<NetworkGamer>();
            public PendingClient(NetworkMachine machine, NetworkGamer gamer)
            {
                Machine = machine;
                Gamers.Add(gamer);
            }
        }
        /// <summary>
        /// Emptied at the start of any frame with no session, so pending gamers do not carry over
        /// from one session to the next.
        /// </summary>
        protected DynamicArray<PendingClient> PendingClients;


        /// <summary>
        /// Outgoing throttle state: the interval is in milliseconds of TimeSinceStart, and the
        /// last-transmission figures feed the saturation ratios in DetermineOutgoingDataPriority.
        /// </summary>
        protected int MaxDesiredOutgoingBytesPerSecond;
        protected long OutgoingPacketTimeInterval;
        protected long TimeOfLastOutgoingTransmission;
        protected int NumOutgoingBytesLastTransmission;
        protected int NumOutgoingBytesPerRemoteClientLastOutgoingTransmission;
        protected float MaxOutgoingDataPriorityLastOutgoingTransmission;

        protected int MaxDesiredIncomingBytesPerSecond;
        protected int NumIncomingBytesLastReception;
        protected long TimeOfLastIncomingPacket;

        /// <summary>
        /// Filled by ReceiveNetTraffic and drained by NetworkReconcileGameState. The frame ordering
        /// keeps these two from running at the same time.
        /// </summary>
        protected DynamicArray<ObjectUpdatesPacket> PendingObjectUpdatePackets;

        
        /// <summary>
        /// Stopwatch timestamps of the previous and current MainLoop entries; FrameTime is their
        /// difference in seconds.
        /// </summary>
        protected long LastFrameStartTime;
        protected long CurrentFrameStartTime;
        protected double FrameTime;


        /// <summary>
        /// Static so that other code can read the last measured durations without a reference to
        /// the loop.
        /// </summary>
        public static double GameThreadComputationTime;
        public static double MainLoopComputationTime;

        protected PerformanceTimer MainLoopTimer = new PerformanceTimer();
        protected PerformanceWarningTimer MainLoopWarningTimer = new PerformanceWarningTimer(0.100f);
        protected PerformanceWarningTimer SessionWarningTimer = new PerformanceWarningTimer(0.100f);
        protected PerformanceWarningTimer SimWarningTimer = new PerformanceWarningTimer(0.100f);


        private bool bExiting = false;

        /// <summary>
        /// When true, the application has crashed. We set this to true because we want to prevent normal multithreaded sync points
        /// from throwing additional exceptions so that we can report the first instead of the last exception of the error chain
        /// </summary>
        public static bool bCrashed = false;

        /// <summary>
        /// The handler type is declared below; its callers are not in this class.
        /// </summary>
        public static CrashHandler OnCrash;
        
        
        public delegate void CrashHandler(Exception e);

        /// <summary>
        /// Both masks start from the reconciled argument, so MainLoop sees no pending change until
        /// EnableMultithreading queues one.
        /// </summary>
        public GameLoop(Game game, string gameNamespace, string[] commandLineArgs, ILogger logger, uint multithreadingMask)
        {
            // In -dev mode the process exits with code 7005 when XNA Game Studio is not found,
            // before any logger or timer is set up.
            if (EngineGlobalSettings.HasCommandLineArg("-dev") && !TypeHelpers.IsXNAGameStudioInstalled())
            {
                System.Windows.Forms.MessageBox.Show("XNA Game Studio is not installed. Cannot run the game in -dev mode");
                System.Environment.Exit(7005);
            }
            
            Logger.SetLogger(logger);

            PerformanceTimer.InitTimers();
            TimeSinceStart = new System.Diagnostics.Stopwatch();
            TimeSinceStart.Start();

            TheGame = game;             

            CommandLineArgs = commandLineArgs;

            multithreadingMask = ReconcileMultithreadingMask(multithreadingMask);
            this.MultithreadingMask = multithreadingMask;
            PendingMultiThreadingMask = multithreadingMask;
            Logger.Log("Multithreading mask is " + MultithreadingMask);
            
            // InitTasks reads MultithreadingMask to decide whether to start DiskReadThread, so the
            // mask must be assigned first.
            InitTasks();
            TypeHelpers.SetGame(game, gameNamespace);

            TheLocalClient = new NetworkClient();
        }

        ~GameLoop()
        {                        
        }
        
        /// <summary>
        /// Sets up streaming, graphics resources, the wait events, the network budgets and the
        /// local users. When game is null the content, rendering and Exiting hookups are skipped.
        /// </summary>
        public void Init(Game game, IContentLoaderCreator contentLoaderCreator, string defaultFontName)
        {
            // Caps pool worker threads at five, one per task event, and completion-port threads at
            // three.
            ThreadPool.SetMaxThreads(PreSimulationAsyncTaskCount + SimulationConcurrentAsyncTaskCount, PreSimulationAsyncTaskCount);

            EventTimings.Init();

            if (game!=null)
            {
                InitContentStreamer(game, contentLoaderCreator, IsTaskMultithreaded(EAsyncTask.ContentStreamingTask));

                //effect streamer initialization
                if (!GraphicsResourceManager<Effect>.bInitialized)
                {
                    GraphicsResourceManager<Effect>.Initialize(game.GraphicsDevice, new BasicEffect(game.GraphicsDevice));
                }

                if (!GraphicsResourceManager<Texture2D>.bInitialized)
                {
                    GraphicsResourceManager<Texture2D>.Initialize(game.GraphicsDevice, null);
                }

                // The game's ContentManager goes to Fonts only when no custom loader creator was
                // supplied.
                Fonts.Init(contentLoaderCreator == null ? game.Content : null, defaultFontName);
            }

            const int AsyncTaskCount = PreSimulationAsyncTaskCount + SimulationConcurrentAsyncTaskCount;

            // When simulation runs on its own thread, MainLoop waits for the simulation group at
            // the top of the frame, before anything in that group has run.
            bool bCanWaitConcurrently = IsTaskMultithreaded(EAsyncTask.UpdateGameStateTask);

            AsyncTaskWaitEvents = new AutoResetEvent[AsyncTaskCount];            
            for (int i = 0; i < AsyncTaskWaitEvents.Length; i++)
            {
                // Events 3 and 4 start signaled in that case, so the first frame's wait passes at
                // once. In inline mode all five start unsignaled.
                Boolean bIsSignaled = bCanWaitConcurrently && (i >= PreSimulationAsyncTaskCount);
                AsyncTaskWaitEvents[i] = new AutoResetEvent(bIsSignaled);
            }

            PreSimulationAsyncTaskWaitEvents = new AutoResetEvent[PreSimulationAsyncTaskCount];
            for (int i = 0; i < PreSimulationAsyncTaskCount; i++)
            {
                PreSimulationAsyncTaskWaitEvents[i] = AsyncTaskWaitEvents[i];
            }

            //Signal if abovementioned task isn't multithreaded
            if (!IsTaskMultithreaded(EAsyncTask.PassDataToRenderThreadTask))
            {
                // In inline mode this task first runs at the end of a frame, after the
                // pre-simulation wait it belongs to, so its event is pre-set to let the first
                // frame's wait pass.
                AsyncTaskWaitEvents[(int)EAsyncTask.PassDataToRenderThreadTask].Set();
            }

            SimulationConcurrentAsyncTaskWaitEvents = new AutoResetEvent[SimulationConcurrentAsyncTaskCount];
            for (int i = 0; i < SimulationConcurrentAsyncTaskCount; i++)
            {
                // Copies events 3 and 4, for UpdateGameStateTask and UIThreadMainTask, into the
                // simulation group.
                SimulationConcurrentAsyncTaskWaitEvents[i] = AsyncTaskWaitEvents[i + PreSimulationAsyncTaskCount];
            }            

            if (game != null)
            {
                // OnExit runs one last MainLoop pass, so this subscription is what lets the tasks
                // see bExiting and wind down.
                game.Exiting += OnExit;
            }

            SignedInGamer.SignedIn += GamerSignedIn;
            SignedInGamer.SignedOut += GamerSignedOut;

            CurrentGameTime = new GameTime();
                                   
            TimeOfLastOutgoingTransmission = 0;
            TimeOfLastIncomingPacket = 0;

            // 30 ms between sends, a 10240-byte-per-second outgoing target and a
            // 51200-byte-per-second incoming target.
            OutgoingPacketTimeInterval = 30;
            MaxDesiredOutgoingBytesPerSecond = 10 * 1024;
            MaxDesiredIncomingBytesPerSecond = 50 * 1024;

            PendingObjectUpdatePackets = new DynamicArray<ObjectUpdatesPacket>(16);

            RemoteClients = new DynamicArray<NetworkClient>();
            PendingClients = new DynamicArray<PendingClient>();
            
            if (game != null)
            {
                InitRendering(game.GraphicsDevice);
            }

            RumbleManager.Init();
            AudioSystem.Init();

            UIManager.GetManager();

            // Message processing that is not threaded is instead pumped inline by
            // ProcessMessagesIfNotMultithreaded at the start and end of each task.
            if (IsTaskMultithreaded(EAsyncTask.ProcessMessagesTask))
            {
                ThreadMessageManager.GetManager().BeginProcessingMessages();
            }

            // The arrays are sized for PlayerIndex One through Four, whose integer values 0 to 3
            // are used as indices.
            LocalGamers = new LocalNetworkGamer[4];
            LocalUsers = new LocalUser[4];
            for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; i++)
            {
                int index = (int)i;
                LocalGamers[index] = LocalNetworkGamer.FindOrCreateGamer(i);
                LocalUsers[index] = new LocalUser(LocalGamers[index].SignedInGamer);
            }

            // Reads RenderingDevice, which InitRendering sets only when game was non-null, so
            // outside the editor Init needs a game.
            if (!EngineGlobalSettings.bEditor)
            {
                UIScreenArchetypesManager.GetManager().Init();
                UIItemsManager.GetManager().Init();

                Viewport vp = this.RenderingDevice.Viewport;
                Vector2 vpsize = new Vector2(vp.Width, vp.Height);

                UIManager uiManager = UIManager.GetManager();
                uiManager.SetScreenResolution(vpsize);
            }
        }

        /// <summary>
        /// With no creator supplied, a CompiledContentLoaderCreator is built from the game's
        /// content service provider and root directory. The streamer takes the graphics device from
        /// the IGraphicsDeviceService registered there.
        /// </summary>
        protected virtual void InitContentStreamer(Game game, IContentLoaderCreator contentLoaderCreator,  bool bSeparateStreamingThread)
        {
            if (contentLoaderCreator == null)
            {
                contentLoaderCreator = new CompiledContentLoaderCreator(game.Content.ServiceProvider, game.Content.RootDirectory);
            }
            IGraphicsDeviceService graphicsService = (IGraphicsDeviceService)game.Content.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            ContentStreamer.Init(graphicsService.GraphicsDevice, contentLoaderCreator, bSeparateStreamingThread);
        }
        
        /// <summary>
        /// The first call creates the renderer; later calls keep it and only hand the new device to
        /// GameRenderer.
        /// </summary>
        public void InitRendering(GraphicsDevice device)
        {
            RenderingDevice = device;
            if (Renderer == null)
            {
                Renderer = GameRenderer.CreateRenderer(RenderingDevice);
            }
            else
            {
                GameRenderer.SetDevice(device);
            }
        }
        
        public void InitGameDependent(GameCode gameSpecificCode)
        {
            GameSpecificCode = gameSpecificCode;
        }        

        public void LoadContent(ContentManager Content)
        {            
        }
       
        /// <summary>
        /// Stops message processing, content streaming and disk reads, then runs one more frame in
        /// which each task finds bExiting set, signals its event and returns, so no wait is left
        /// blocked. The logger is closed last.
        /// </summary>
        public void OnExit(Object sender, EventArgs e)
        {
            bExiting = true;

            ThreadMessageManager messageManager = ThreadMessageManager.GetManager();
            messageManager.StopProcessingMessages();           

            ContentStreamer.ShutDown();
            DiskReadThread.ShutDown();

            //the main loop checks if we're exiting
            MainLoop(CurrentGameTime);
            
            Logger.Close();
        }

        // Same counter as PerformanceTimer (Stopwatch), so FrameTime divides by its frequency.
        private static bool QueryPerformanceCounter(out long lpPerformanceCount) { lpPerformanceCount = Stopwatch.GetTimestamp(); return true; }

        /// <summary>
        /// Frame order: drive inline streaming, wait for last frame's threaded simulation, apply
        /// any queued mask change, start the pre-simulation tasks, update session, audio and logger
        /// while they run, wait for them, promote pending clients, start simulation and UI, and
        /// finish with the inline waits and render handoff.
        /// </summary>
        public void MainLoop(GameTime currentTime)
        {
            LastFrameStartTime = CurrentFrameStartTime;
            QueryPerformanceCounter(out CurrentFrameStartTime);
            // If the frequency were 10,000,000 ticks per second, a timestamp difference of 166,667
            // would give a FrameTime of about 0.0167 s. On the first call LastFrameStartTime is
            // zero, so FrameTime spans from the counter's origin.
            FrameTime = (double)(CurrentFrameStartTime - LastFrameStartTime) / (double)PerformanceTimer.GetFrequency();

            EventTimings.MasterTimings.MainLoopTimes.RecordStartTime();

            MainLoopTimer.Start();

            int elapsedMilliSec = currentTime.ElapsedGameTime.Milliseconds;
            
            float elapsedSec = elapsedMilliSec / 1000.0f;
            RumbleManager.Update(elapsedSec);

            // Without a streaming thread, the main loop drives streaming once per frame itself.
            if (!IsTaskMultithreaded(EAsyncTask.ContentStreamingTask))
            {
                ContentStreamer.FulfillCurrentStreamingRequests(2, 0.016, false);
            }

            // Waiting here, before BeginAsyncTasks, stops the previous frame's simulation from
            // overlapping this frame's network receive and input work.
            if (IsTaskMultithreaded(EAsyncTask.UpdateGameStateTask))
            {
                MainLoopWarningTimer.Start("SimulationConcurrentAsynchTasks", 0.020f);
                //has to be the first wait, should only be non-blocking the first time we run the loop and will start the simulation thread, loading data and whatnot
                //in the background
                WaitSimulationConcurrentAsyncTasks();
                MainLoopWarningTimer.Stop();
            }
            
            CurrentGameTime = currentTime;

            if (Session == null)
            {
                PendingClients.Count = 0;
            }

            GameSpecificCode.UpdateSettings();

            // The mask changes only here, between frames, when no task from the previous frame is
            // still running.
            if (MultithreadingMask != PendingMultiThreadingMask)
            {
                UpdateMultithreadingMask();
            }

            // When tasks run inline, they finish inside this call and the waits below only consume
            // their signals.
            BeginAsyncTasks();
                       
            if (Session!=null)
            {
                Session.Update();
            }

            AudioSystem.Update((float)(CurrentGameTime.ElapsedGameTime.TotalMilliseconds / 1000.0));
            Logger.Update();

            MainLoopWarningTimer.Start("PreSimulationAsynchTasks", 0.020f);
            // Also resets the scheduling counters of tasks 0 to 2 so they can be scheduled again
            // next frame.
            WaitPreSimulationAsyncTasks();
            MainLoopWarningTimer.Stop();

            // Done after the network task has finished, since the network task and GamerJoined
            // feed PendingClients.
            ProcessPendingClients();

            // Simulation is started after the pre-simulation wait so that it sees this frame's
            // input and received packets.
            BeginSimulationThread();
            BeginUIThread();

            //really has to be here so that it doesn't overlap with simulation logic running in the other thread and into queued request stream callbacks for next simulation cycle
            if (!IsTaskMultithreaded(EAsyncTask.UpdateGameStateTask))
            {
                MainLoopWarningTimer.Start("SimulationConcurrentAsynchTasks", 0.020f);
                // Inline simulation has already run inside BeginSimulationThread; this consumes
                // events 3 and 4 and clears their counters, or waits for the UI task if only that
                // is threaded.
                WaitSimulationConcurrentAsyncTasks();
                MainLoopWarningTimer.Stop();
            }
            
            if (!IsTaskMultithreaded(EAsyncTask.PassDataToRenderThreadTask))
            {
                // Running here, at the end of the frame, sets event 2 in time for the next frame's
                // pre-simulation wait.
                BeginPassDataToRenderThread();
            }

            MainLoopTimer.Stop();
            MainLoopComputationTime = MainLoopTimer.Duration;
            
            EventTimings.MasterTimings.MainLoopTimes.RecordEndTime();
        }

        /// <summary>
        /// Swaps in the pending mask under the mutex, then starts whatever a newly set bit needs.
        /// Bits that turn off get no teardown here.
        /// </summary>
        private void UpdateMultithreadingMask()
        {
            Console.WriteLine("Changing multithreading mask to " + String.Format("0x{0:x}", PendingMultiThreadingMask));
            MultithreadingMaskMutex.WaitOne();
            uint oldMask = MultithreadingMask;
            uint newMask = PendingMultiThreadingMask;
            MultithreadingMask = newMask;
            MultithreadingMaskMutex.ReleaseMutex();

            if (IsTaskNewlyMultithreaded(oldMask, newMask, EAsyncTask.PassDataToRenderThreadTask))
            {
                // In inline mode the previous frame's run left event 2 set and its counter at 1.
                // Consuming both now stops the next pre-simulation wait from passing before the
                // pooled run ends, and stops ScheduleTask from throwing.
                AsyncTaskWaitEvents[(int)EAsyncTask.PassDataToRenderThreadTask].WaitOne();
                ClearAsyncTasksReentrancy((int)EAsyncTask.PassDataToRenderThreadTask, 1);
            }
            if (IsTaskNewlyMultithreaded(oldMask, newMask, EAsyncTask.ProcessMessagesTask))
            {
                ThreadMessageManager.GetManager().BeginProcessingMessages();
            }
            if (IsTaskNewlyMultithreaded(oldMask, newMask, EAsyncTask.ContentStreamingTask))
            {
                ContentStreamer.BeginMultithreading();
            }

            // Disk reading is started here only on its first switch to threaded; the loop itself
            // never schedules DiskReadTask.
            if (IsTaskNewlyMultithreaded(oldMask, newMask, EAsyncTask.DiskReadTask))
            {
                DiskReadThread.Init();
            }
        }


        private WaitCallback GetWaitTaskCallback(int task)
        {
            WaitCallback callback = WaitTaskCallbacks[task];
            return callback;
        }

        private WaitCallback GetWaitTaskCallback(EAsyncTask task)
        {
            return GetWaitTaskCallback((int)task);
        }

        private AsyncTask GetWaitTaskDelegate(int task)
        {
            AsyncTask waitTaskDel = WaitTaskDelegates[task];
            return waitTaskDel;
        }

        private AsyncTask GetWaitTaskDelegate(EAsyncTask task)
        {
            return GetWaitTaskDelegate((int)task);
        }

        /// <summary>
        /// Runs the task on a pool thread when its bit is set, otherwise inline on the caller.
        /// Either way, the counter must be at 0 beforehand, so a task scheduled twice without a
        /// wait in between throws.
        /// </summary>
        private void ScheduleTask(EAsyncTask task, object data)
        {
            // The increment is atomic, so two threads racing to schedule the same task cannot both
            // read 1.
            int postValue = Interlocked.Increment(ref WaitTaskReentrancy.Data[(int)task]);

            if (1 != postValue)
            {
                throw new Exception("Multithreaded task " + task + " is reentrant" );
            }

            if (IsTaskMultithreaded(task))
            {
                ThreadPool.QueueUserWorkItem(GetWaitTaskCallback(task), data);                
            }
            else
            {
                AsyncTask del = GetWaitTaskDelegate(task);
                del(data);
            }
        }

        /// <summary>
        /// Sizes the three arrays to EAsyncTask.Count and fills them for the five tasks that have
        /// wait events, binding each callback to its delegate's Invoke.
        /// </summary>
        private void InitTasks()
        {
            WaitTaskDelegates = new DynamicArray<AsyncTask>((int)EAsyncTask.Count);
            WaitTaskDelegates.Count = ((int)EAsyncTask.Count);
            WaitTaskCallbacks = new DynamicArray<WaitCallback>((int)EAsyncTask.Count);
            WaitTaskCallbacks.Count = ((int)EAsyncTask.Count);
            WaitTaskReentrancy = new DynamicArray<int>((int)EAsyncTask.Count);
            WaitTaskReentrancy.Count = ((int)EAsyncTask.Count);

            WaitTaskDelegates[(int)EAsyncTask.UpdateGameStateTask] = UpdateGameState;
            WaitTaskCallbacks[(int)EAsyncTask.UpdateGameStateTask] = WaitTaskDelegates[(int)EAsyncTask.UpdateGameStateTask].Invoke;

            WaitTaskDelegates[(int)EAsyncTask.UIThreadMainTask] = UIThreadMain;
            WaitTaskCallbacks[(int)EAsyncTask.UIThreadMainTask] = WaitTaskDelegates[(int)EAsyncTask.UIThreadMainTask].Invoke;

            WaitTaskDelegates[(int)EAsyncTask.ProcessInputTask] = ProcessInput;
            WaitTaskCallbacks[(int)EAsyncTask.ProcessInputTask] = WaitTaskDelegates[(int)EAsyncTask.ProcessInputTask].Invoke;

            WaitTaskDelegates[(int)EAsyncTask.ProcessNetTrafficTask] = ProcessNetTraffic;
            WaitTaskCallbacks[(int)EAsyncTask.ProcessNetTrafficTask] = WaitTaskDelegates[(int)EAsyncTask.ProcessNetTrafficTask].Invoke;

            WaitTaskDelegates[(int)EAsyncTask.PassDataToRenderThreadTask] = PassDataToRenderThread;
            WaitTaskCallbacks[(int)EAsyncTask.PassDataToRenderThreadTask] = WaitTaskDelegates[(int)EAsyncTask.PassDataToRenderThreadTask].Invoke;
            
            // Reads MultithreadingMask, so it depends on the constructor having assigned it first.
            if (IsTaskMultithreaded(EAsyncTask.DiskReadTask))
            {
                DiskReadThread.Init();
            }
        }

        /// <summary>
        /// Task order: render handoff when threaded, then network, then game-specific tasks, then
        /// input.
        /// </summary>
        private void BeginAsyncTasks()
        {
            if (IsTaskMultithreaded(EAsyncTask.PassDataToRenderThreadTask))
            {
                BeginPassDataToRenderThread();
            }
            BeginNetTrafficProcessing();

            // The game code's own tasks are collected in WaitPreSimulationAsynchTasks, called from
            // WaitPreSimulationAsyncTasks.
            GameSpecificCode.BeginAsynchTasks(CurrentGameTime);

            BeginProcessingInput();
        }

        private void BeginSimulationThread()
        {                    
            ScheduleTask(EAsyncTask.UpdateGameStateTask, null);
        }

        private void BeginUIThread()
        {
            ScheduleTask(EAsyncTask.UIThreadMainTask, null);
        }

        /// <summary>
        /// Returns at once after a crash, so that blocking sync points do not raise more exceptions
        /// on top of the first one.
        /// </summary>
        private void WaitPreSimulationAsyncTasks()
        {
            if (bCrashed)
            {
                return;
            }

            ThreadHelpers.WaitAll(PreSimulationAsyncTaskWaitEvents);
            GameSpecificCode.WaitPreSimulationAsynchTasks();

            // Resets the counters for task indices 0, 1 and 2.
            ClearAsyncTasksReentrancy((int)EAsyncTask.ProcessInputTask, PreSimulationAsyncTaskCount);
        }

        /// <summary>
        /// Resets each counter from 1 to 0. A counter at 0 is left alone; for example, inline
        /// render handoff has not yet run on the first frame. A value above 1 remains after
        /// ScheduleTask threw on a second scheduling and is reported here.
        /// </summary>
        private void ClearAsyncTasksReentrancy(int start, int count)
        {
            for (int i = start; i < (start + count); i++)
            {
                int lastValue = Interlocked.CompareExchange(ref WaitTaskReentrancy.Data[i], 0, 1);
                if (lastValue > 1)
                {
                    throw new Exception("Async wait task " + (GameLoop.EAsyncTask)i + " was reentrant " + lastValue + " times");
                }
            }
        }

        /// <summary>
        /// Unlike the pre-simulation wait, the game-specific wait runs before the events are waited
        /// on. The counters cleared are those of indices 3 and 4.
        /// </summary>
        private void WaitSimulationConcurrentAsyncTasks()
        {
            if (bCrashed)
            {
                return;
            }
            GameSpecificCode.WaitSimulationConcurrentAsynchTasks();
            ThreadHelpers.WaitAll(SimulationConcurrentAsyncTaskWaitEvents);

            ClearAsyncTasksReentrancy((int)EAsyncTask.UpdateGameStateTask, SimulationConcurrentAsyncTaskCount);
        }

        private void BeginProcessingInput()
        {
            // The keyboard is sampled on the calling thread, and the snapshot is handed to the
            // task as its argument.
            KeyboardStateData.KeyState = Keyboard.GetState();

            ScheduleTask(EAsyncTask.ProcessInputTask, KeyboardStateData);
        }

        /// <summary>
        /// Every return path sets event 0; without that, WaitPreSimulationAsyncTasks would block
        /// for good.
        /// </summary>
        protected virtual void ProcessInput(object keyState)
        {
            ThreadHelpers.SetThreadID((int)EThreadID.Input);
            ProcessMessagesIfNotMultithreaded();

            if (bExiting)
            {
                AsyncTaskWaitEvents[(int)EAsyncTask.ProcessInputTask].Set();
                return;                
            }

            ProcessUserInputDevices((KeyboardStateContainer)keyState);

            // Each signed-in user first takes its input and is then handed to the game code, in
            // player order One to Four.
            for (int i = 0; i < 4; i++)
            {
                if (LocalUser.GetUser((PlayerIndex)i) != null)
                {
                    LocalUser.GetUser((PlayerIndex)i).ReceiveInput();
                    GameSpecificCode.ProcessInput(CurrentGameTime, LocalUser.GetUser((PlayerIndex)i));
                }
            }

            // In delta mode the cursor is moved back to the window centre after each pass, and the
            // offset in ProcessUserInputDevices measures from that centre.
            if (bUseDeltaMousePosition && TheGame.IsActive)
            {
                Mouse.SetPosition(TheGame.Window.ClientBounds.Width / 2, TheGame.Window.ClientBounds.Height / 2);
            }

            // Written after ProcessUserInputDevices has read it, so the next pass learns whether
            // the window was active on this pass.
            bReceivedMouseInputLastFrame = TheGame.IsActive;

            Thread.FreeNamedDataSlot("GameWork.ThreadID");
            
            ProcessMessagesIfNotMultithreaded();
            AsyncTaskWaitEvents[(int)EAsyncTask.ProcessInputTask].Set();
        }

        private void ProcessMessagesIfNotMultithreaded()
        {
            if (!IsTaskMultithreaded(EAsyncTask.ProcessMessagesTask))
            {
                ThreadMessageManager.GetManager().ProcessMessages(/*bIsMessageProcessingThread=*/true);
            }
        }

        private void ProcessUserInputDevices(KeyboardStateContainer keyState)
        {            
            // In delta mode the offset is minus half the client size; for example, a 1280 by 720
            // window gives (-640, -360).
            Vector2 mousePosition = (bUseDeltaMousePosition ? new Vector2(-TheGame.Window.ClientBounds.Width / 2, -TheGame.Window.ClientBounds.Height / 2) : new Vector2(0, 0));

            for (int i=0; i < 4; i++)
            {
                LocalUser user = LocalUser.GetUser((PlayerIndex)i);
                if (user != null)
                {
                    // The last argument is true only when the window is active now and was active
                    // on the previous pass, so the first frame after focus returns does not pass
                    // mouse data.
                    user.InputState.Update(CurrentGameTime, keyState, TheGame.IsActive, user.GetInputSpoofer(), mousePosition, TheGame.IsActive && bReceivedMouseInputLastFrame);
                }
            }
        }

        /// <summary>
        /// Ends any current session and drops the local client before asking player one's user for
        /// its gamer.
        /// </summary>
        public NetworkSession CreateSession(SessionCreationParameters sessParams)
        {
            EndSession();

            LocalUser user = LocalUser.GetUser(PlayerIndex.One);
            if (user!=null)
            {
                user.GetGamer();
            }
                      
            return Session;
        }

        /// <summary>
        /// Disposes the session and marks the local client invalid before releasing it, so holders
        /// of the old client can see that it is no longer in use.
        /// </summary>
        public void EndSession()
        {
            if (Session != null)
            {
                Session.Dispose();
                Session = null;
            }
            if (TheLocalClient != null)
            {
                TheLocalClient.bIsValid = false;
                TheLocalClient = null;
            }
        }



        private void BeginNetTrafficProcessing()
        {
            ScheduleTask(EAsyncTask.ProcessNetTrafficTask, null);
        }

        /// <summary>
        /// Sends before it receives. Every path ends by setting event 1, including the early return
        /// while exiting.
        /// </summary>
        private void ProcessNetTraffic(object state)
        {
            ThreadHelpers.SetThreadID((int)EThreadID.Network); 
            ProcessMessagesIfNotMultithreaded();

            if (bExiting)
            {
                AsyncTaskWaitEvents[(int)EAsyncTask.ProcessNetTrafficTask].Set();
                return;
            }

            SendNetTraffic();
            ReceiveNetTraffic();

            ProcessMessagesIfNotMultithreaded();
            AsyncTaskWaitEvents[(int)EAsyncTask.ProcessNetTrafficTask].Set();            
        }

        private void SendNetTraffic()
        {
            //client handshake traffic
            for (int i = 0; i < PendingClients.Count; i++)
            {
                PendingClient client = PendingClients[i];
                if (!client.bNetIDRequestSent)
                {
                    NetworkGamer gamer = client.Gamers[0];
                    bool bIsLocal = gamer.IsLocal;
                }
            }

            // throttle outgoing traffic to minimise average and peak data usage
            long deltaTime = TimeSinceStart.ElapsedMilliseconds - TimeOfLastOutgoingTransmission;
            // TimeOfLastOutgoingTransmission moves only when data was actually sent, so a frame
            // with nothing to send does not delay the next attempt.
            if (deltaTime < OutgoingPacketTimeInterval)
            {
                return;
            }

            // With no entries in RemoteClients, nothing is sent.
            if (RemoteClients.Count < 1)
            {
                return;
            }

            int MaxDesiredOutgoingBytesPerInterval;
            int MaxDesiredOutgoingBytesPerReceivingClient;
            int numRemoteClients;
            float MaxPriorityThisInterval;
            // Works out this interval's byte budgets and the priority value for the interval.
            DetermineOutgoingDataPriority(out MaxDesiredOutgoingBytesPerInterval, out MaxDesiredOutgoingBytesPerReceivingClient, out numRemoteClients, out MaxPriorityThisInterval);

            // Collects the objects whose owning client matches TheLocalClient.NetID, together with
            // each one's highest field priority, and sorts them with ObjectPriorityComparer.
            DynamicArray<ObjectPrioritySortInfo> PrioritySortedObjects = GetPrioritySortedLocallyOwnedGameObjects();
            ObjectUpdatesPacket outgoingUpdatesPacket = CreateOutgoingObjectUpdatePacketsForLocalClients(PrioritySortedObjects, MaxDesiredOutgoingBytesPerInterval, MaxDesiredOutgoingBytesPerReceivingClient, numRemoteClients);
            // This call also rewrites the last-transmission byte counts that the next
            // DetermineOutgoingDataPriority reads.
            bool bDidSendData = SendObjectUpdatePackets(outgoingUpdatesPacket, numRemoteClients);
            
            if (bDidSendData)
            {
                MaxOutgoingDataPriorityLastOutgoingTransmission = MaxPriorityThisInterval;
                TimeOfLastOutgoingTransmission = TimeSinceStart.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Works out the interval byte budget, the smallest per-client budget over non-local
        /// clients, the count of those clients and a priority value scaled by how full the last
        /// send was.
        /// </summary>
        private void DetermineOutgoingDataPriority(out int MaxDesiredOutgoingBytesPerInterval, out int MaxDesiredOutgoingBytesPerReceivingClient, out int numRemoteClients, out float MaxPriorityThisInterval)
        {
            // With the defaults this is 10240 * 30 / 1000 = 307.
            MaxDesiredOutgoingBytesPerInterval = (int)(MaxDesiredOutgoingBytesPerSecond * OutgoingPacketTimeInterval / 1000);

            // For example, 614 bytes sent last time against a budget of 307 gives a ratio of 2.0.
            float saturationRatio = (float)NumOutgoingBytesLastTransmission / (float)(MaxDesiredOutgoingBytesPerInterval);
            float mostSaturatedClientRatio = 0;
            
            // Starts at 65536 so that the first non-local client's budget sets the minimum.
            MaxDesiredOutgoingBytesPerReceivingClient = 65536;
            numRemoteClients = 0;
            for (int i = 0; i < RemoteClients.Count; i++)
            {
                NetworkClient receivingClient = RemoteClients[i];
                // Local clients add nothing to the count or the budgets.
                if (receivingClient.IsLocal)
                {
                    continue;
                }

                numRemoteClients++;

                int receivingClientDesiredBytesPerInterval = (int)(receivingClient.MaxDesiredIncomingBytesPerSecond * receivingClient.InterPacketTimeInterval);

                // Divides by the total entry count of RemoteClients, local entries included, not
                // by numRemoteClients.
                int desiredBytesPerReceivingClient = receivingClientDesiredBytesPerInterval / RemoteClients.Count;

                MaxDesiredOutgoingBytesPerReceivingClient = Math.Min(MaxDesiredOutgoingBytesPerReceivingClient, desiredBytesPerReceivingClient);

                // Overwritten on each pass, so after the loop it holds the ratio for the last
                // non-local client in RemoteClients.
                mostSaturatedClientRatio = (float)NumOutgoingBytesPerRemoteClientLastOutgoingTransmission / (float)(desiredBytesPerReceivingClient);
            }

            float priorityRatio = Math.Min(saturationRatio, mostSaturatedClientRatio);
            // Scales the previous transmission's priority by the smaller of the two ratios.
            MaxPriorityThisInterval = priorityRatio * MaxOutgoingDataPriorityLastOutgoingTransmission;
        }

        private DynamicArray<ObjectPrioritySortInfo> GetPrioritySortedLocallyOwnedGameObjects()
        {
            DynamicArray<ObjectPrioritySortInfo> PrioritySortedObjects = new DynamicArray<ObjectPrioritySortInfo>(100);

            foreach (GameStateObjectEntry objEntry in GameStateObject.ObjectsHash)
            {
                if (objEntry.OwningClient == TheLocalClient.NetID)
                {
                    ObjectPrioritySortInfo objectSortInfo = new ObjectPrioritySortInfo();
                    objectSortInfo.ObjectEntry = objEntry;
                    objectSortInfo.Priority = objEntry.GetHighestFieldPriority(CurrentGameTime);

                    PrioritySortedObjects.Add(objectSortInfo);
                }
            }

            // Only the first Count entries are sorted; the backing array may be longer.
            Sort<ObjectPrioritySortInfo>.QuickSort(PrioritySortedObjects.Data, new ObjectPriorityComparer(), PrioritySortedObjects.Count);

            return PrioritySortedObjects;
        }

        /// <summary>
        /// Builds one packet for all remote clients by adding objects in sorted priority order
        /// until a budget is reached. An object that crosses a limit is still included, and objects
        /// after it are not examined this time.
        /// </summary>
        private ObjectUpdatesPacket CreateOutgoingObjectUpdatePacketsForLocalClients(DynamicArray<ObjectPrioritySortInfo> PrioritySortedObjects, int MaxDesiredOutgoingBytesPerInterval, int MaxDesiredOutgoingBytesPerReceivingClient, int numRemoteClients)
        {
            // Stamps the packet with the local client's ID and the game time in ticks.
            ObjectUpdatesPacket outgoingUpdatesPacket = new ObjectUpdatesPacket(TheLocalClient.NetID, CurrentGameTime.TotalGameTime.Ticks);
            DynamicArray<FieldNetData> updatedFieldsForTransmission = new DynamicArray<FieldNetData>();
            for (int i = 0; i < PrioritySortedObjects.Count; i++)
            {
                ObjectPrioritySortInfo sortInfo = PrioritySortedObjects[i];
                GameStateObject obj = sortInfo.ObjectEntry.CurrentObject;

                // Objects with no changed fields are skipped and their transmitted state is left
                // as it was.
                ObjectStateUpdate objUpdate = obj.GenerateNetFieldsUpdateForNetworkTransmission(CurrentGameTime);

                if (objUpdate.UpdatedFields == null || objUpdate.UpdatedFields.Length <= 0)
                {
                    continue;
                }

                GameStateObjectEntry objEntry = sortInfo.ObjectEntry;

                // The object's accumulated state and network timestamp are updated before the size
                // check, so an object that trips the limit still counts as sent.
                objEntry.UpdateAccumulatedTransmittedState(objUpdate);

                objEntry.TimeOfLastNetworkUpdate = TimeSinceStart.ElapsedMilliseconds;

                // The list is reused between objects and reset before each one.
                updatedFieldsForTransmission.Count = 0;
                updatedFieldsForTransmission.Add(objUpdate.UpdatedFields);

                bool breakOut = false;

                if (outgoingUpdatesPacket.SendingClient == objEntry.OwningClient)
                {
                    outgoingUpdatesPacket.SerializeObjectUpdate(new SingleObjectUpdatePacketData(obj.GetClassID(), obj.NetID, updatedFieldsForTransmission));
                    int numBytesSoFarInOutgoingPacket = outgoingUpdatesPacket.Length;
                    // The packet goes to every remote client, so its length times the client count
                    // is checked against the interval budget. With a budget of 307 and three
                    // clients, adding stops once the length reaches 103, since 103 times 3 is 309.
                    if (numBytesSoFarInOutgoingPacket >= MaxDesiredOutgoingBytesPerReceivingClient ||
                        numBytesSoFarInOutgoingPacket * numRemoteClients >= MaxDesiredOutgoingBytesPerInterval)
                    {
                        breakOut = true;
                        break;
                    }
                }

                if (breakOut)
                {
                    break;
                }
            }
            return outgoingUpdatesPacket;
        }


        /// <summary>
        /// Both byte counters reset on every call, so a call that sends nothing leaves them at zero
        /// for the next saturation ratios.
        /// </summary>
        private bool SendObjectUpdatePackets(ObjectUpdatesPacket outgoingUpdatesPacket, int numRemoteClients)
        {
            bool bDidSendPacket = false;
            NumOutgoingBytesPerRemoteClientLastOutgoingTransmission = 0;
            NumOutgoingBytesLastTransmission = 0;
            if (outgoingUpdatesPacket.HasData())
            {
                // Sends through the local client's first gamer, so nothing goes out until the
                // local client has at least one gamer.
                if (TheLocalClient.Gamers.Count > 0)
                {
                    NumOutgoingBytesPerRemoteClientLastOutgoingTransmission += outgoingUpdatesPacket.Length;
                    // For example, a 120-byte packet to three remote clients records 120 per
                    // client and 360 in total.
                    NumOutgoingBytesLastTransmission += NumOutgoingBytesPerRemoteClientLastOutgoingTransmission * numRemoteClients;
                    outgoingUpdatesPacket.ProcessTransmission((LocalNetworkGamer)TheLocalClient.Gamers[0], RemoteClients);
                    bDidSendPacket = true;
                }
            }

            return bDidSendPacket;
        }

        /// <summary>
        /// Drains all data waiting for the local client's first gamer, counting bytes from every
        /// sender but parsing only packets with data from non-local senders.
        /// </summary>
        private void ReceiveNetTraffic()
        {
            int totalBytesResult = 0;

            // receive incoming packets
            if (TheLocalClient != null && TheLocalClient.Gamers.Count>0)
            {
                LocalNetworkGamer localGamer = (LocalNetworkGamer)TheLocalClient.Gamers[0];

                NetworkPacketReader reader = new NetworkPacketReader();
                while (localGamer.IsDataAvailable)
                {
                    NetworkGamer sender;
                    int bytesTransfered = localGamer.ReceiveData(reader.reader, out sender);
                    totalBytesResult += bytesTransfered;
                    // Packets from local senders are read and counted, then dropped.
                    if (bytesTransfered > 0 && !sender.IsLocal)
                    {
                        TimeOfLastIncomingPacket = TimeSinceStart.ElapsedMilliseconds;

                        PacketHeader outHeader = new PacketHeader();
                        // The header is read from the reader first; the packet body read below
                        // continues from the same reader.
                        outHeader = (PacketHeader)reader.Serialize(outHeader, false);
                        switch (outHeader.PacketType)
                        {
                            // Object update packets are parsed now and held until the simulation
                            // applies them. Other packet types are read and dropped.
                            case EPacketType.ObjectUpdates:
                                ObjectUpdatesPacket ObjUpdatePkt = new ObjectUpdatesPacket(outHeader, reader);
                                ObjUpdatePkt.Serialize();
                                PendingObjectUpdatePackets.Add(ObjUpdatePkt);
                                break;
                        }
                    }
                }
            }
            NumIncomingBytesLastReception = totalBytesResult;
        }

        /// <summary>
        /// Runs on the simulation task. The frame order keeps it from overlapping
        /// ReceiveNetTraffic, which fills the same list.
        /// </summary>
        private void NetworkReconcileGameState()
        {
            //not sure that the processing of events is the best way to assert that nobody is locking the event queue while we read from it
            //though it's probably ok in this instance

            ProcessMessagesIfNotMultithreaded();

            for (int i = 0; i < PendingObjectUpdatePackets.Count; i++)
            {
                ObjectUpdatesPacket objUpdatePkt = PendingObjectUpdatePackets[i];
                for (int j = 0; j < objUpdatePkt.PacketData.ObjectUpdates.Count; j++)
                {
                    SingleObjectUpdatePacketData updateData = objUpdatePkt.PacketData.ObjectUpdates[j];
                    // Updates for network IDs that have no live object are skipped.
                    GameStateObjectEntry objEntry = GameStateObject.ObjectsHash.Find((uint)updateData.NetID);

                    if (objEntry == null || objEntry.CurrentObject == null)
                    {
                        continue;
                    }

                    // An update is applied only when the sender owns the object and the class ID
                    // still matches, so a reused network ID of another class is not overwritten.
                    if (objUpdatePkt.SendingClient == objEntry.OwningClient)
                    {
                        if (objEntry.CurrentObject.GetClassID() == updateData.ClassID)
                        {
                            objEntry.CurrentObject.UpdateFields(updateData.FieldUpdates);
                        }
                    }
                }
            }
            // The packets are dropped after one pass whether or not their updates were applied.
            PendingObjectUpdatePackets.Count = 0;

            ProcessMessagesIfNotMultithreaded();
        }

        private void BeginPassDataToRenderThread()
        {
            ScheduleTask(EAsyncTask.PassDataToRenderThreadTask, null);
        }

        /// <summary>
        /// Hands work to the render side in order: renderer messages, render target creation and
        /// deletion, streaming fulfillments, then the scene update. Event 2 is set last.
        /// </summary>
        private void PassDataToRenderThread(object state)
        {            
            ThreadHelpers.SetThreadID((int)EThreadID.PassDataToRenderThread);

            EventTimings.MasterTimings.PassDataToRenderThreadTimes.RecordStartTime();
            
            GameRenderer renderer = GameRenderer.GetRenderer();
            renderer.ProcessThreadMessages();
            
            RenderTargetControlProxy.ProcessRenderTargetCreationAndDeletion(renderer.RenderingDevice);

            ContentStreamer.ProcessRenderThreadFulfillments();

            ProcessMessagesIfNotMultithreaded();
            
            Scene.UpdateRenderThread(RenderingDevice);

            EventTimings.MasterTimings.PassDataToRenderThreadTimes.RecordEndTime();

            AsyncTaskWaitEvents[(int)EAsyncTask.PassDataToRenderThreadTask].Set();
        }

        /// <summary>
        /// Sign-in updates and simulation-side streaming fulfillments run before the exit check, so
        /// they also happen on the final frame. Event 3 is set on both paths.
        /// </summary>
        private void UpdateGameState(object dummy)
        {
            ThreadHelpers.SetThreadID((int)EThreadID.Simulation);

            GamerSignInService.Update();

            ContentStreamer.ProcessSimulationThreadFulfillments();

            ProcessMessagesIfNotMultithreaded();

            if (bExiting)
            {
                AsyncTaskWaitEvents[(int)EAsyncTask.UpdateGameStateTask].Set();
                return;
            }

            EventTimings.MasterTimings.GameStateTimes.RecordStartTime();

            // The measured time, which covers network reconciliation and SimulateGame, is
            // published in GameThreadComputationTime.
            PerformanceTimer loopTimer = new PerformanceTimer();
            loopTimer.Start();

            SimWarningTimer.Start("NetworkReconcileGameState", 0.010f);
            // Remote updates are applied before the game simulates, so this frame's simulation
            // starts from them.
            NetworkReconcileGameState();
            SimWarningTimer.Stop();

            SimWarningTimer.Start("SimulateGame", 0.100f);
            EventTimings.MasterTimings.SimulateTimes.RecordStartTime();
            bool bExitGame = GameSpecificCode.SimulateGame(CurrentGameTime);
            EventTimings.MasterTimings.SimulateTimes.RecordEndTime();
            SimWarningTimer.Stop();

            loopTimer.Stop();
            GameThreadComputationTime = loopTimer.Duration;

            EventTimings.MasterTimings.GameStateTimes.RecordEndTime();

            // The event is set before the final message pass and before any Exit call, so a
            // waiting main thread can continue while those finish.
            AsyncTaskWaitEvents[(int)EAsyncTask.UpdateGameStateTask].Set();
            ProcessMessagesIfNotMultithreaded();

            // When SimulateGame returns false, TheGame.Exit is called.
            if (!bExitGame)
            {
                TheGame.Exit();
            }
        }

        /// <summary>
        /// Called from outside MainLoop. In inline render mode the thread ID is set on each call,
        /// then the renderer draws the current game time.
        /// </summary>
        public virtual void Render()
        {
            if (!IsTaskMultithreaded(EAsyncTask.RenderTask))
            {
                //if the render task is multithreaded, we either set it in its own thread when it's created or we leave it undefined
                //cause the multithreading mask was initialized on init before creating the thread itself
                ThreadHelpers.SetThreadID((int)EThreadID.Render);
            }
            Renderer.Render(CurrentGameTime);
            ProcessMessagesIfNotMultithreaded();
        }

        /// <summary>
        /// Has a reentrancy counter of its own on top of ScheduleTask's. It updates the screen size
        /// when the window dimensions change, then updates every user interface. Event 4 is set on
        /// both paths.
        /// </summary>
        public virtual void UIThreadMain(object dummy)
        {
            int num = Interlocked.Increment(ref UIReentrancy);

            if (1 != num)
            {
                throw new Exception("UIThreadMain is reentrant");
            }

            ThreadHelpers.SetThreadID((int)EThreadID.UI);          
            ProcessMessagesIfNotMultithreaded();

            if (bExiting)
            {
                AsyncTaskWaitEvents[(int)EAsyncTask.UIThreadMainTask].Set();
                return;
            }

            EventTimings.MasterTimings.UITimes.RecordStartTime();

            UIManager uiManager = UIManager.GetManager();

            uiManager.ProcessThreadMessages();
            // Read each frame so that a window resize reaches the UI manager before the interfaces
            // update.
            Vector2 newScreenRes = GraphicsHelpers.GetWindowDimensions();

            bool bResolutionChanged = newScreenRes != uiManager.GetScreenResolution();
            if (bResolutionChanged)
            {
                uiManager.SetScreenResolution(newScreenRes);
            }

            DynamicArray<UserInterface> userInterfaces = uiManager.UserInterfaces;
            for (int i = 0; i < userInterfaces.Count; i++)
            {
                UserInterface ui = userInterfaces[i];
                ui.Update(CurrentGameTime);
            }

            EventTimings.MasterTimings.UITimes.RecordEndTime();

            ProcessMessagesIfNotMultithreaded();
            
            // Decremented before the event is set, so the next frame's scheduling finds the
            // counter at zero.
            Interlocked.Decrement(ref UIReentrancy);

            AsyncTaskWaitEvents[(int)EAsyncTask.UIThreadMainTask].Set();
        }


        /// <summary>
        /// Groups gamers by machine: a gamer whose machine already has a pending entry joins that
        /// entry, otherwise a new one is made.
        /// </summary>
        public void AddPendingGamer(NetworkMachine machine, NetworkGamer gamer)
        {
            for (int i = 0; i < PendingClients.Count; i++)
            {
                PendingClient cl = PendingClients[i];
                if (machine == cl.Machine)
                {
                    cl.Gamers.Add(gamer);
                    return;
                }
            }

            //fall through - couldn't find a pending client
            PendingClient client = new PendingClient(machine, gamer);
            PendingClients.Add(client);
        }

        /// <summary>
        /// Promotes each pending client whose NetID has been assigned, adding its gamers and
        /// notifying game code per gamer. Clients whose first gamer is local become TheLocalClient,
        /// others join RemoteClients.
        /// </summary>
        private void ProcessPendingClients()
        {
            for (int i = 0; i < PendingClients.Count; i++)
            {
                PendingClient pendingClient = PendingClients[i];

                if (-1 != pendingClient.NetID)
                {
                    NetworkClient newClient = new NetworkClient(pendingClient.Machine, pendingClient.NetID);
                    for (int j = 0; j < pendingClient.Gamers.Count; j++)
                    {
                        NetworkGamer gamer = pendingClient.Gamers[j];
                        newClient.AddGamer(gamer);
                        GameSpecificCode.GamerJoined(newClient, gamer);
                    }

                    // The first gamer decides where the whole client goes.
                    if (pendingClient.Gamers[0].IsLocal)
                    {
                        TheLocalClient = newClient;
                    }
                    else
                    {
                        RemoteClients.Add(newClient);
                    }

                    // RemoveNoOrder does not keep order, so i is stepped back and index i is
                    // examined again.
                    PendingClients.RemoveNoOrder(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Returns null when the machine already has a client in RemoteClients; otherwise makes a
        /// client and adds it.
        /// </summary>
        protected NetworkClient CreateRemoteClient(NetworkMachine machine)
        {
            for (int i = 0; i < RemoteClients.Count; i++)
            {
                if (machine == RemoteClients[i].GetMachine())
                {
                    return null;
                }
            }

            NetworkClient result = new NetworkClient(machine);
            RemoteClients.Add(result);
            return result;
        }
        

        /// <summary>
        /// On the host, a local gamer joins TheLocalClient and a remote gamer joins the client of
        /// its machine, made on demand. On any other peer the gamer waits in PendingClients until
        /// ProcessPendingClients promotes it.
        /// </summary>
        protected void GamerJoined(object sender, GamerJoinedEventArgs args)
        {
            NetworkGamer gamer = args.Gamer;
            NetworkMachine machine = gamer.Machine;

            NetworkClient OwningClient = null;

            if (TheLocalClient != null && TheLocalClient.IsHost)
            {
                if (gamer.IsLocal)
                {
                    // The local client takes the machine of the first local gamer to join and
                    // keeps it.
                    if (TheLocalClient.GetMachine() == null)
                    {
                        TheLocalClient.SetMachine(machine);
                    }

                    TheLocalClient.AddGamer(gamer);
                    GameSpecificCode.GamerJoined(TheLocalClient, gamer);
                    return;
                }
                else
                {
                    for (int i = 0; i < RemoteClients.Count; i++)
                    {
                        NetworkClient client = RemoteClients[i];
                        if (machine == client.GetMachine())
                        {
                            OwningClient = client;
                            break;
                        }
                    }

                    // CreateRemoteClient runs only after the search found no client for this
                    // machine, so it returns a new client here.
                    if (OwningClient == null)
                    {
                        OwningClient = CreateRemoteClient(machine);
                    }

                    OwningClient.AddGamer(gamer);
                    GameSpecificCode.GamerJoined(OwningClient, gamer);
                    return;
                }
            }
            else
            {
                AddPendingGamer(machine, gamer);
            }
        }

        /// <summary>
        /// A local gamer leaves TheLocalClient. A remote gamer leaves the client of its machine,
        /// and that client is dropped from RemoteClients once it has no gamers left. Game code is
        /// told before the removal.
        /// </summary>
        protected void GamerLeft(object sender, GamerLeftEventArgs args)
        {
            NetworkGamer gamer = args.Gamer;
            NetworkMachine machine = gamer.Machine;
            NetworkClient OwningClient = null;
            int owningClientIndex = -1;

            if (gamer.IsLocal)
            {
                GameSpecificCode.GamerLeft(TheLocalClient, gamer);
                TheLocalClient.RemoveGamer(gamer);
            }
            else
            {
                for (int i = 0; i < RemoteClients.Count; i++)
                {
                    NetworkClient client = RemoteClients[i];
                    if (machine == client.GetMachine())
                    {
                        OwningClient = client;
                        owningClientIndex = i;
                        break;
                    }
                }

                if (OwningClient != null)
                {
                    GameSpecificCode.GamerLeft(OwningClient, args.Gamer);
                    OwningClient.RemoveGamer(args.Gamer);
                    if (OwningClient.Gamers.Count < 1)
                    {
                        RemoteClients.Remove(owningClientIndex);
                    }
                }
            }
        }

        /// <summary>
        /// The user is activated before game code is notified, so the game can look it up.
        /// </summary>
        protected void GamerSignedIn(object sender, SignedInEventArgs args)
        {
            Logger.Log(args.Gamer.PlayerIndex + " signed in");

            LocalUser.ActivateUser(args.Gamer);

            GameSpecificCode.GamerSignedIn(args.Gamer.PlayerIndex);
        }

        protected void GamerSignedOut(object sender, SignedOutEventArgs args)
        {
            Logger.Log(args.Gamer.PlayerIndex + " signed out");

            GamerSignedOut(args.Gamer.PlayerIndex);
        }

        /// <summary>
        /// Game code is notified while the user is still active; deactivation follows.
        /// </summary>
        protected void GamerSignedOut(PlayerIndex gamerIndex)
        {
            GameSpecificCode.GamerSignedOut(gamerIndex);

            LocalUser.DeactivateUser(gamerIndex);
        }

        public NetworkClient GetLocalClient()
        {
            return TheLocalClient;
        }
    }
}
