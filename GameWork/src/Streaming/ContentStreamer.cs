/*
 * Turns requests for named content of a given type into loaded objects, and hands them back to the
 * simulation and render threads. A caller's LoadContent registers the item as Loading in
 * ContentItems, under a hash of its lowercased absolute path, and puts a request on LoadQueue. A
 * worker thread, or StepStreaming when there is no worker, drains that queue through
 * FulfillCurrentStreamingRequests. Requests whose loader is still prestreaming are parked in
 * PrestreamQueue, and finished loads are recorded in StreamingThreadContentItems and posted to two
 * notify queues. Content becomes visible to GetContent only after
 * ProcessSimulationThreadFulfillments applies those notifications, and
 * ProcessRenderThreadFulfillments updates the render thread's resource managers. Loading contexts
 * are pushed, popped and unloaded through the same queue, so they stay in order with loads; each
 * context owns a loader and tags the items first loaded under it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;

using GameWork.Graphics;
using GameWork.Threading;
using GameWork.Audio;
using GameWork.Performance;
using GameWork.Threading.Messages;
using GameWork.Serialization;
using GameWork.Types;

using System.IO;
using System.Diagnostics;
using EasyPak;

namespace GameWork.Streaming
{
    /// <summary>
    /// All state is static, so there is one streamer per process and Init must run before any other
    /// call. The two item tables are split by thread: callers read ContentItems under LoadMutex,
    /// and StreamingThreadContentItems is touched from the code that processes requests.
    /// </summary>
    public class ContentStreamer
    {
        /// <summary>
        /// One record per context name, kept in AllLoadingContexts from its first push until its
        /// content is unloaded; the same instance is what LoadingContextStack holds.
        /// </summary>
        private class LoadingContextInfo
        {
            public string Name;
            public IContentLoader Loader;
            /// <summary>
            /// Set when the context is created, when it is popped, and whenever an item first loads
            /// under it; GetLeastRecentlyUsedContext ignores contexts touched within the last ten
            /// seconds.
            /// </summary>
            public DateTime LastTouchTime;
        }

        // Loading context management
        static DynamicArray<LoadingContextInfo> LoadingContextStack = new DynamicArray<LoadingContextInfo>();
        /// <summary>
        /// Both collections are changed only from ProcessRequest and the context helpers it calls,
        /// so they belong to whichever thread processes requests. A name pushed twice appears twice
        /// on the stack, pointing at one shared record.
        /// </summary>
        static Dictionary<string, LoadingContextInfo> AllLoadingContexts = new Dictionary<string, LoadingContextInfo>();

        // Globals
        static Mutex LoadMutex = new Mutex();
        /// <summary>
        /// Guards FileTimestamps alone, separate from LoadMutex, so GetLoadTime does not contend
        /// with queue and item-table work.
        /// </summary>
        static Mutex TimestampMutex = new Mutex();
        /// <summary>
        /// Keyed by lowercased absolute path; each value is the time its load started, not when it
        /// finished.
        /// </summary>
        static HashTableForStructs<DateTime> FileTimestamps = new HashTableForStructs<DateTime>(1000);

        /// <summary>
        /// Copied from the default loader in Init. When true, GetFilepath leaves out the game data
        /// path, and the texture and archive branches add their base directories themselves where
        /// they need a real file path.
        /// </summary>
        static bool bRelativePathing = false;
        /// <summary>
        /// When true, request processing and archive sub-asset loads are written to the console.
        /// </summary>
        static bool bLogStreaming = false;

        /// <summary>
        /// Gets the HashTable containing all items of the requested type.
        /// Must be thread safe!
        /// (GetMap, GetContent, GetHashTable, GetHandle)
        /// </summary>
        private static HashTableForStructs<StreamedContentItem>[] ContentItems;

        /// <summary>
        /// Gets the HashTable containing all items of the requested type for locking only on the read/loading thread.
        /// Does not need to be thread-safe.
        /// </summary>
        private static HashTableForStructs<StreamedContentItem>[] StreamingThreadContentItems;

        // Queues
        private const int PrestreamQueueCapacity = 3;

        // Load flags
        public const uint LoadFlag_Unload = 0x80000000u;
        /// <summary>
        /// Set on a request when it is parked in PrestreamQueue; ProcessRequest uses its absence to
        /// log only the first pass of a request.
        /// </summary>
        private const uint LoadFlag_PrestreamIssued = 1u;
        /// <summary>
        /// Separates a pop from a push among Context requests. ProcessRequest tests LoadFlag_Unload
        /// first, so a request carrying both is treated as an unload.
        /// </summary>
        private const uint LoadFlag_PopContext = 2u;

        /// <summary>
        /// Capacity 512, written by LoadContent and UnloadContent and read by the processing side.
        /// Every Enqueue happens while LoadMutex is held, so writers from different threads do not
        /// enqueue at the same time.
        /// </summary>
        static GameWork.Threading.SingleReaderSingleWriterValueQueue<ContentRequest> LoadQueue;
        /// <summary>
        /// Holds requests whose loader reported they are still prestreaming, retried from the head
        /// in order and kept at or below PrestreamQueueCapacity entries by the start logic.
        /// </summary>
        static DynamicArray<ContentRequest> PrestreamQueue;
        /// <summary>
        /// Every successful load is posted here. ContentItems is updated only when
        /// ProcessSimulationThreadFulfillments drains it, so GetContent returns null for an item
        /// until then.
        /// </summary>
        static GameWork.Threading.SingleReaderSingleWriterValueQueue<ContentFulfillment> SimulationThreadNotifyQueue;
        /// <summary>
        /// Receives loads of Effect, Texture and Model content, plus unload notices that carry null
        /// content.
        /// </summary>
        static GameWork.Threading.SingleReaderSingleWriterValueQueue<ContentFulfillment> RenderThreadNotifyQueue;

        static GraphicsDevice Device;
        static Thread StreamingThread;
        /// <summary>
        /// Each Set lets the worker run one full drain. Sets made while it is busy collapse into
        /// one signal, which is harmless because a drain runs until both queues are empty.
        /// </summary>
        static AutoResetEvent WorkerTrigger;

        // Loader Management
        static IContentLoaderCreator LoaderCreator;
        /// <summary>
        /// Used whenever no loading context is on the stack.
        /// </summary>
        static IContentLoader DefaultLoader;

        // Cache of decompressed prestream files from patch archives, as required when no multi-threaded disk access is available.
        static PrestreamCache ArchivePrestreamCache;

        /// <summary>
        /// Returns the load time of the requested content item
        /// </summary>
        public static DateTime GetLoadTime(EContentType type, string name)
        {
            // Reads the load start time recorded by ProcessLoadedContent, keyed by the same
            // absolute path.
            TimestampMutex.WaitOne();
            DateTime timestamp = FileTimestamps.Find(GetAbsolutePath(type, name));
            TimestampMutex.ReleaseMutex();
            return timestamp;
        }

        /// <summary>
        /// InitCommon may start the worker before the loader fields are assigned, but the worker
        /// blocks on WorkerTrigger until the first request, so these fields are in place before any
        /// request is processed as long as no request is made before Init returns.
        /// </summary>
        public static void Init(GraphicsDevice device, IContentLoaderCreator loaderCreator, bool bAllowMultithreading)
        {
            InitCommon(bAllowMultithreading);
            Device = device;
            LoaderCreator = loaderCreator;
            DefaultLoader = loaderCreator.CreateLoader("Default");
            // The default loader's pathing mode applies to all paths, including those used by
            // context loaders.
            bRelativePathing = (DefaultLoader.UsesRelativePathing());
        }

        /// <summary>
        /// Common streaming initialization
        /// </summary>
        private static void InitCommon(bool bAllowMultithreading)
        {
            // One table per content type, indexed by casting the enum, so every type value below
            // NumContentTypes has its own slot.
            ContentItems = new HashTableForStructs<StreamedContentItem>[(int)EContentType.NumContentTypes];
            for (int i = 0; i < (int)EContentType.NumContentTypes; ++i)
            {
                ContentItems[i] = new HashTableForStructs<StreamedContentItem>(16);
            }

            // Same shape as ContentItems, for the processing side.
            StreamingThreadContentItems = new HashTableForStructs<StreamedContentItem>[(int)EContentType.NumContentTypes];
            for (int i = 0; i < (int)EContentType.NumContentTypes; ++i)
            {
                StreamingThreadContentItems[i] = new HashTableForStructs<StreamedContentItem>(16);
            }

            // Created up front only when a disk read thread exists; the archive branch of
            // LoadContentFromLoader also creates it on demand.
            if (null != DiskReadThread.GetActiveThread())
            {
                InitArchivePrestreamCache();
            }

            // Init shared data
            LoadQueue = new SingleReaderSingleWriterValueQueue<ContentRequest>(512);
            // The initial capacity matches the cap that FulfillCurrentStreamingRequests enforces
            // on parked requests.
            PrestreamQueue = new DynamicArray<ContentRequest>(PrestreamQueueCapacity);
            SimulationThreadNotifyQueue = new SingleReaderSingleWriterValueQueue<ContentFulfillment>(1024);
            RenderThreadNotifyQueue = new SingleReaderSingleWriterValueQueue<ContentFulfillment>(1024);

            // Must exist before the first GetAbsolutePath call, which every load, lookup and
            // unload makes.
            AbsolutePathMaps = new System.Collections.Generic.Dictionary<string, string>[(int)EContentType.NumContentTypes];
            for (int i = 0; i < AbsolutePathMaps.Length; ++i)
                AbsolutePathMaps[i] = new System.Collections.Generic.Dictionary<string, string>();

            WorkerTrigger = new AutoResetEvent(false);
            // Without multithreading StreamingThread stays null, and StepStreaming processes
            // requests inline on the calling thread.
            if (bAllowMultithreading)
                BeginMultithreading();

            // Registers this thread ID as a message sender, so the worker can post its idle
            // message to the simulation thread.
            ThreadMessageManager.GetManager().RegisterSender((int)EThreadID.ContentStreaming);
        }

        /// <summary>
        /// Lazy creator for the archive prestream cache
        /// </summary>
        private static void InitArchivePrestreamCache()
        {
            ArchivePrestreamCache = new PrestreamCache(FileHelpers.GetGamePath());
        }

        /// <summary>
        /// Fires off a separate thread for the content loading logic
        /// </summary>
        public static void BeginMultithreading()
        {
            // The worker runs FulfillStreamingRequests, which loops without end, at the lowest
            // priority so it yields to game threads.
            StreamingThread = new Thread(FulfillStreamingRequests);
            StreamingThread.Priority = ThreadPriority.Lowest;
            StreamingThread.Start();
        }

        /// <summary>
        /// Shuts down the Streaming Thread for streaming shutdown
        /// </summary>
        public static void ShutDown()
        {
            // Only the worker thread is stopped; queued requests, loaders and loaded items are
            // left as they are.
            if (StreamingThread != null)
                StreamingThread.Abort();
        }

        /// <summary>
        /// Returns whether or not there are any items left to be loaded.
        /// </summary>
        /// <returns></returns>
        public static bool IsLoading()
        {
            // Undelivered notifications count as loading, so this stays true until both
            // fulfillment queues are drained; parked prestream requests are not checked here.
            return (LoadQueue.HasItems || RenderThreadNotifyQueue.HasItems || SimulationThreadNotifyQueue.HasItems);
        }

        /// <summary>
        /// Blocks until there are no items left to be loaded.
        /// </summary>
        public static void WaitUntilIdle()
        {
            // Each StepStreaming either sleeps briefly and drains this thread's own notify queue
            // (worker mode) or processes a small batch inline, so the loop ends once no request is
            // queued or parked. Fulfillments for other threads may still be pending afterwards.
            while (LoadQueue.HasItems || PrestreamQueue.Count > 0)
            {
                StepStreaming();
            }
        }

        /// <summary>
        /// Forces streaming to complete.
        /// Bit of a hack right now that makes streaming single threaded in debug mode. Oh well!
        /// Also note that this does not process streaming fulfillments for other threads.
        /// </summary>
        public static void FlushAllThreads()
        {
            // The thread ID is relabelled to Render and then Simulation so the calling thread
            // drains both notify queues, and afterwards the original ID is restored.
            int nPrevThreadID = ThreadHelpers.GetThreadID();

            WaitUntilIdle();

            ThreadHelpers.SetThreadID((int)EThreadID.Render);
            ProcessRenderThreadFulfillments();

            ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
            ProcessSimulationThreadFulfillments();

            ThreadHelpers.SetThreadID(nPrevThreadID);
        }

        /// <summary>
        /// Contexts go through LoadContent like content, so the push is queued in order with loads:
        /// every load queued after it uses this context's loader until the matching pop is
        /// processed.
        /// </summary>
        public static void PushLoadingContext(String context)
        {
            LoadContent(context, EContentType.Context, 0);
        }

        /// <summary>
        /// Queued like a push, so it takes effect only after every load queued before it has been
        /// processed.
        /// </summary>
        public static void PopLoadingContext(String context)
        {
            LoadContent(context, EContentType.Context, LoadFlag_PopContext);
        }

        /// <summary>
        /// Updates the LRU time for a loading context, to protect it from being cleaned up in response to memory pressure.
        /// </summary>
        public static void KeepContextAlive(String context)
        {
            // Pushing and at once popping leaves the stack as it was, while the pop refreshes
            // LastTouchTime; it also creates the context and its loader if the context did not
            // exist.
            PushLoadingContext(context);
            PopLoadingContext(context);
        }

        /// <summary>
        /// Runs on the processing thread. The first push of a name creates its loader through
        /// LoaderCreator; later pushes reuse the stored record.
        /// </summary>
        private static void PushLoadingContext_Internal(string context)
        {
            LoadingContextInfo contextInfo;
            if (!AllLoadingContexts.TryGetValue(context, out contextInfo))
            {
                contextInfo = new LoadingContextInfo();
                contextInfo.Name = context;
                contextInfo.LastTouchTime = DateTime.Now;
                contextInfo.Loader = LoaderCreator.CreateLoader(context);

                AllLoadingContexts.Add(context, contextInfo);
            }
            LoadingContextStack.Add(contextInfo);
        }

        /// <summary>
        /// Pops are strictly last-in first-out: a name that does not match the top entry is logged
        /// and the stack is left unchanged.
        /// </summary>
        private static void PopLoadingContext_Internal(String context)
        {
            if (LoadingContextStack.Count == 0)
            {
                Logger.LogFailure("Tried to pop loading context '" + context + "' when the stack was empty");
                return;
            }
            if (LoadingContextStack.Last().Name != context)
            {
                Logger.LogFailure("Tried to pop loading context '" + context + "' but found '" + LoadingContextStack.Last().Name + "'. Pop aborted.");
                return;
            }

            LoadingContextInfo contextInfo = LoadingContextStack.PopLast();
            contextInfo.LastTouchTime = DateTime.Now;
        }

        public static void UnloadContentForContext(String context)
        {
            UnloadContent(context, EContentType.Context);
        }

        /// <summary>
        /// An empty name makes the processing side choose the least recently used eligible context
        /// when it handles the request.
        /// </summary>
        public static void UnloadContentForLeastRecentlyUsedContext()
        {
            UnloadContent("", EContentType.Context);
        }

        /// <summary>
        /// Called from ProcessRequest for context unload requests. A blank name selects the least
        /// recently used context, and nothing happens when none is eligible.
        /// </summary>
        private static void UnloadContentForContext_Internal(string context)
        {
            LoadingContextInfo contextInfo;
            if (string.IsNullOrWhiteSpace(context))
            {
                contextInfo = GetLeastRecentlyUsedContext();

                if(contextInfo != null)
                    context = contextInfo.Name;
                else
                    return;
            }
            else if (!AllLoadingContexts.TryGetValue(context, out contextInfo))
            {
                Logger.LogFailure("Tried to unload content for context '" + context + "', but loader was not found");
                return;
            }

            Logger.Log("Unloading content for context: " + context);

            IContentLoader loader = contextInfo.Loader;

            // Unload all cached content tied to this context
            LoadMutex.WaitOne();
            // Matches are collected first and removed in a second pass, so the tables are not
            // changed while they are being enumerated.
            DynamicArray<StreamedContentItem> contentsToDrop = new DynamicArray<StreamedContentItem>();
            foreach (var map in StreamingThreadContentItems)
            {
                foreach (StreamedContentItem item in map)
                {
                    // LoadingContext is set in ProcessLoadedContent to the context on top of the
                    // stack when the item first loaded.
                    if (item.LoadingContext == context)
                    {
                        contentsToDrop.Add(item);
                    }
                }
            }

            ContentFulfillment fulfillment = new ContentFulfillment();
            for (int iContent = contentsToDrop.Count - 1; iContent >= 0; --iContent)
            {
                StreamedContentItem item = contentsToDrop[iContent];
                var type = item.Type;
                var name = item.Name;

                var absolutePath = ContentStreamer.GetAbsolutePath(type, name);
                // This is the same hash LoadContent returns, so the public entry callers hold is
                // the one removed.
                uint absolutePathHash = (uint)absolutePath.GetHashCode();

                if (type != EContentType.Invalid)
                {
                    ContentItems[(int)type].Remove(absolutePathHash);
                }

                absolutePath = ContentStreamer.GetAbsolutePath(type, name);
                if (StreamingThreadContentItems[(int)type].HasKey(absolutePath))
                {
                    StreamingThreadContentItems[(int)type].Remove(absolutePath);
                }

                // A fulfillment with null content tells the render thread to clear its copy;
                // ProcessRenderThreadFulfillments sets the named Effect or Texture entry to null.
                if (ContentStreamer.IsHandledByRenderThread(type))
                {
                    fulfillment.Identifier.Name = item.Name;
                    fulfillment.Identifier.Type = type;
                    fulfillment.Identifier.ID = absolutePathHash;
                    fulfillment.Identifier.LoadFlags = 0u;
                    fulfillment.ContentItem = null;
                    RenderThreadNotifyQueue.Enqueue(ref fulfillment);
                }
            }
            LoadMutex.ReleaseMutex(); 

            // The loader is disposed only after its items are dropped and LoadMutex is released.
            // Removing the record means the next push of this name creates a fresh loader.
            loader.Dispose();
            AllLoadingContexts.Remove(context);
        }

        /// <summary>
        /// The top of the stack is the context in effect for loads being processed now.
        /// </summary>
        private static LoadingContextInfo GetCurrentLoadingContext()
        {
            if (LoadingContextStack.Count > 0)
                return LoadingContextStack.Last();
            return null;
        }

        /// <summary>
        /// Falls back to DefaultLoader when no context is pushed.
        /// </summary>
        private static IContentLoader GetCurrentLoader()
        {
            LoadingContextInfo contextInfo = GetCurrentLoadingContext();
            if (contextInfo != null)
                return contextInfo.Loader;
            return DefaultLoader;
        }

        /// <summary>
        /// Loads the requested content from the disk or disk cache, assuming it was already predownloaded.
        /// </summary>
        public static uint LoadContent(String name, EContentType type, uint loadFlags = 0)
        {
            // Avoid loading content during the unit tests.
            if (EngineGlobalSettings.bUnitTesting)
                return 0;

            // Names containing '^' are taken as not yet localized.
            Logger.Assert( !name.Contains( "^" ), "Content name was not localized" );

            // LoadMutex is held across lookup, registration and enqueue, so two callers asking for
            // the same item cannot both queue it: the second sees the Loading entry and returns
            // early.
            LoadMutex.WaitOne();

            StreamedContentItem match = new StreamedContentItem();
            // The handle is the hash of the lowercased absolute path, so names that differ only in
            // letter case give the same handle.
            uint ID = (uint)GetAbsolutePath(type, name).GetHashCode();
            // Context requests are never registered and are queued every time.
            if (type != EContentType.Context)
            {
                match = ContentItems[(int)type].Find(ID);

                // A found entry with Type Invalid is treated as never requested.
                if (EContentType.Invalid == match.Type)
                {
                    // Not requested yet: register the item as loading
                    match.Name = name;
                    match.ContentItem = null;
                    match.Status = EContentStreamingStatus.Loading;
                    match.Type = type;
                    ContentItems[(int)type].Set(ID, ref match);
                }
                else
                {
                    // An existing entry returns its handle without queuing, whether it is Loading,
                    // Loaded, or Unloaded after a failed load; a failed item is therefore not
                    // requested again.
                    LoadMutex.ReleaseMutex();
                    Logger.Assert(match.Type == type, "Content match found, but it's the wrong type");
                    Logger.Assert(StringHelpers.AreStringsWindowsPathEqual(match.Name, name, int.MaxValue), "Two content items have the same name hash");
                    // An entry marked Loaded with null content means the tables disagree; it is
                    // logged rather than reloaded.
                    if (match.ContentItem == null && EContentStreamingStatus.Loaded == match.Status)
                    {
                        Logger.LogFailure("Content item " + match.Name + " is null");
                    }
                    return ID;
                }
            }

            // If contents weren't found, it should
            // be loaded from disk cache.
            ContentRequest request;
            request.Name = name;
            request.Type = type;
            request.ID = ID;
            request.LoadFlags = loadFlags;
            // The request is queued while LoadMutex is still held, keeping the queue's writers one
            // at a time.
            LoadQueue.Enqueue(ref request);

            LoadMutex.ReleaseMutex();
            // Signalled after the mutex is released so the woken worker does not block on
            // LoadMutex at once.
            WorkerTrigger.Set();

            if (ContentStreamer.bLogStreaming)
                Console.WriteLine("ContentStreaming requesting load for " + type + " " + match.Name);

            // Return the handle to the loaded content.
            return ID;
        }

        /// <summary>
        /// Skips contexts on the stack and contexts touched within the last ten seconds, then takes
        /// the oldest LastTouchTime. For example, with A touched 30 s ago, B 12 s ago and C 5 s
        /// ago, C is skipped and A is returned.
        /// </summary>
        private static LoadingContextInfo GetLeastRecentlyUsedContext()
        {
            DateTime currentTime = DateTime.Now;
            LoadingContextInfo lruInfo = null;
            foreach (var contextInfoPair in AllLoadingContexts)
            {
                LoadingContextInfo contextInfo = contextInfoPair.Value;
                // A result other than -1 means the record is on the stack and still in use.
                if (-1 != ArrayHelpers.FindUniqueReference<LoadingContextInfo>(LoadingContextStack, contextInfo))
                    continue;

                TimeSpan contextLifetime = currentTime - contextInfo.LastTouchTime;
                if (contextLifetime < new TimeSpan(0, 0, 10))
                    continue;

                if (lruInfo == null || contextInfo.LastTouchTime < lruInfo.LastTouchTime)
                {
                    lruInfo = contextInfo;
                }
            }
            return lruInfo;
        }


        /// <summary>
        /// Retrieve loaded in data, or attempts to load content if it's not cached 
        /// this method will block and wait for the content to stream in if bForceComplete is true, and non-blocking otherwise
        /// If unable to load non-blocking and bWaitForLoad is false, null content is returned
        ///</summary>
        public static T GetContent<T>(String name, EContentType type, bool bWaitForLoad = false) where T : class
        {
            // Hashes the name the same way LoadContent does; this method reads only and never
            // requests a load.
            uint ID = (uint)GetAbsolutePath(type, name).GetHashCode();

            LoadMutex.WaitOne();

            StreamedContentItem match = ContentItems[(int)type].Find(ID);

            LoadMutex.ReleaseMutex();

            // Null content covers an item never requested, one still loading, and one whose load
            // failed.
            if (match.ContentItem == null)
            {
                T retVal = default(T);

                // While the stream hasn't completed, we force it to continue
                // loading until it's done.
                if (bWaitForLoad)
                {
                    // Pumps streaming and re-reads until the item arrives or its load fails. An
                    // item that was never requested returns null at once, since this overload does
                    // not request a load.
                    while (retVal == null && EContentStreamingStatus.Loading == match.Status)
                    {
                        // Each pass lets queued work progress, re-reads the item, and refreshes
                        // match so a status change from MarkLoadFailed ends the loop.
                        StepStreaming();
                        retVal = GetContent<T>(name, type, false);
                        LoadMutex.WaitOne();
                        match = ContentItems[(int)type].Find(ID);
                        LoadMutex.ReleaseMutex();
                    }
                }

                return retVal;
            }

            // The stored object is cast to T, so asking for the wrong type throws
            // InvalidCastException.
            return (T)match.ContentItem;
        }

        /// <summary>
        /// Advances streaming from a thread that is waiting on it, using one of two modes depending
        /// on whether a worker thread exists.
        /// </summary>
        private static void StepStreaming()
        {
            if (StreamingThread != null)
            {
                EventTimings.MasterTimings.ContentWaitTimes.RecordStartTime();
                
                // Gives the worker time to run before this thread checks its notify queue.
                Thread.Sleep(1);

                // Only the simulation and render threads drain their own queue here; any other
                // thread only sleeps.
                EThreadID id = (EThreadID)ThreadHelpers.GetThreadID();
                if (EThreadID.Simulation == id)
                {
                    ProcessSimulationThreadFulfillments();
                }
                else if( EThreadID.Render == id )
                {
                    ProcessRenderThreadFulfillments();
                }

                EventTimings.MasterTimings.ContentWaitTimes.RecordEndTime();
            }
            else
            {
                // use the quick-and-dirty single threaded streaming
                int nPrevThreadID = ThreadHelpers.GetThreadID();

                // Processes at most two requests or about 0.016 seconds of work and does not wait
                // on prestreams; then the thread ID is relabelled around each fulfillment drain
                // and restored.
                FulfillCurrentStreamingRequests(2, 0.016, false /*don't wait*/);
                
                ThreadHelpers.SetThreadID(6);
                ProcessRenderThreadFulfillments();

                ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
                ProcessSimulationThreadFulfillments();
                ThreadHelpers.SetThreadID(nPrevThreadID);
            }
        }

        /// <summary>
        /// Blocks if async and an unfinished loading requests are stacked up after the request
        /// for the item, otherwise it is possible this returns null.
        /// Retrieve loaded in data IF it's already loaded in (.ContentItem is set)
        /// else this will return null.
        /// </summary>
        public static T GetContent<T>(uint handle, EContentType type) where T : class
        {
            // Reads only: nothing is requested or waited for, and an item not yet delivered by
            // ProcessSimulationThreadFulfillments returns null.
            LoadMutex.WaitOne();
            StreamedContentItem match = ContentItems[(int)type].Find(handle);
            LoadMutex.ReleaseMutex();

            if (match.ContentItem == null)
            {
                return null;
            }

            return (T)match.ContentItem;
        }

        /// <summary>
        /// Returns the name of the requested content using "type" and "ID".
        /// </summary>
        public static String GetContentName(uint ID, EContentType type)
        {
            // Returns the name stored with the entry for this handle.
            LoadMutex.WaitOne();
            StreamedContentItem match = ContentItems[(int)type].Find(ID);
            LoadMutex.ReleaseMutex();
            return match.Name;
        }

        /// <summary>
        /// Outside the editor only contexts may be unloaded; single items throw.
        /// </summary>
        public static void UnloadContent(String name, EContentType type)
        {
            // Debug asset loading checks during debug runtime
            if (!EngineGlobalSettings.bEditor && type != EContentType.Context)
            {
                throw new Exception("Unloading individual content item in the game. This is not supported! - " + type + " " + name);
            }
            // Contexts are never entered in ContentItems, and the least recently used one is named
            // by an empty name, which has no path.
            uint ID = type == EContentType.Context ? 0u : (uint)GetAbsolutePath(type, name).GetHashCode();
            LoadMutex.WaitOne();
            StreamedContentItem match = ContentItems[(int)type].Find(ID);
            // Removing the public entry makes GetContent return null at once, before the
            // processing side handles the unload.
            if (match.Type != EContentType.Invalid)
                ContentItems[(int)type].Remove(ID);

            // Completes the search for an unloaded item by
            // just going back to the Load function.
            ContentRequest unloadRequest;
            unloadRequest.Name = name;
            unloadRequest.Type = type;
            // This ID hashes the raw name; the unload branches of ProcessRequest use the name or
            // the absolute path instead.
            unloadRequest.ID = (uint)name.GetHashCode();
            unloadRequest.LoadFlags = LoadFlag_Unload;
            LoadQueue.Enqueue(ref unloadRequest);
            LoadMutex.ReleaseMutex();

            ContentFulfillment fulfillment = new ContentFulfillment();
            // Queued outside LoadMutex, so the render thread may clear its copy before the
            // processing side has handled the unload request.
            if (IsHandledByRenderThread(type))
            {
                fulfillment.Identifier.Name = name;
                fulfillment.Identifier.Type = type;
                fulfillment.Identifier.ID = ID;
                fulfillment.Identifier.LoadFlags = 0u;
                fulfillment.ContentItem = null;
                RenderThreadNotifyQueue.Enqueue(ref fulfillment);
            }
        }

        /// <summary>
        /// Certain types of content need to be notified to a specific thread, so that resources
        /// can be properly cleaned up for example.
        /// </summary>
        public static bool IsHandledByRenderThread(EContentType type)
        {
            // Model is included here, but ProcessRenderThreadFulfillments acts only on Effect and
            // Texture.
            if (EContentType.Effect == type || EContentType.Texture == type || EContentType.Model == type)
                return true;
            return false;
        }

        /// <summary>
        /// Fulfills max X streaming requests.
        /// </summary>
        public static void FulfillStreamingRequests()
        {
            // Labels the worker so code that checks thread IDs treats it as the content streaming
            // thread.
            ThreadHelpers.SetThreadID((int)EThreadID.ContentStreaming);

            while (true)
            {
                // Wait for a frame to be tagged as complete.
                WorkerTrigger.WaitOne();
                Console.WriteLine("Streaming thread triggered");

                // No count or time limit and waiting enabled, so the call returns only when both
                // LoadQueue and PrestreamQueue are empty or an exception ends the batch.
                FulfillCurrentStreamingRequests(int.MaxValue, float.MaxValue, true /*wait*/);

                // After each drain a message goes to the simulation thread asking for memory
                // statistics.
                var message = new GenericMessage(
                    "PrintMemoryStatistics",
                    "ContentStreamer idle",
                    EThreadID.ContentStreaming,
                    EThreadID.Simulation,
                    false);
                ThreadMessageManager.GetManager().SendMessage(message);
            }
        }

        /// <summary>
        /// Processes as many streaming requests as possible from the queue
        /// </summary>
        public static void FulfillCurrentStreamingRequests(int numToProcess, double timeLimit, bool bWait)
        {
            // Each outer pass retries parked prestreams from the head, stops taking new work while
            // the parked queue is full or holds an archive, then starts up to min(queued,
            // capacity, remaining budget) new requests. Retries and starts both count against
            // numToProcess.
            EventTimings.MasterTimings.ContentStreamingTimes.RecordStartTime();
            try
            {
                PerformanceTimer timer = new PerformanceTimer();
                timer.Start();
                string prevContentRequested = "";
                string contentRequested = "";
                int iLoop = 0;
                int iContentProcessed = 0;
                // The loop also ends early on the time limit or the count budget, leaving the rest
                // for a later call.
                while (PrestreamQueue.Count > 0 || LoadQueue.HasItems)
                {
                    iLoop++;
                    ContentRequest loadRequest;

                    // Process as many prestream queue items as possible before we open up more items
                    while (PrestreamQueue.Count > 0 && iContentProcessed < numToProcess)
                    {
                        // Only the head is retried, so parked requests finish in the order they
                        // were parked.
                        loadRequest = PrestreamQueue[0];
                        // A retry counts against the budget even when the prestream is still
                        // unfinished.
                        iContentProcessed++;

                        prevContentRequested = contentRequested;
                        contentRequested = loadRequest.Name;

                        bool bRequestDone;
                        try
                        {
                            bRequestDone = ProcessRequest(ref loadRequest);
                        }
                        catch
                        {
                            // A request that throws is dropped, so it is not tried again.
                            PrestreamQueue.Remove(0);
                            throw;
                        }
                        if (bRequestDone)
                        {
                            PrestreamQueue.Remove(0);
                        }
                        else
                        {
                            // Without waiting, an unfinished head ends retries for this pass; the
                            // capacity check below then decides whether to return.
                            if (!bWait)
                            {
                                break;
                            }
                            Thread.Sleep(1);
                        }
                        timer.Stop();
                        if (timer.Duration > timeLimit) { break; }
                        Thread.Sleep(0);
                    }
                    timer.Stop();
                    if (timer.Duration > timeLimit) { break; }

                    // Prestream work for an archive must finish before any new request is started.
                    bool bPrestreamQueueContainsArchive = false;
                    // Don't take any more items if an archive is on the prestream queue - archives need to have exclusive access to the disk.
                    for (int iPrestreamedItem = 0; iPrestreamedItem < PrestreamQueue.Count; ++iPrestreamedItem)
                    {
                        if (EContentType.Archive == PrestreamQueue[iPrestreamedItem].Type)
                        {
                            bPrestreamQueueContainsArchive = true;
                            break;
                        }
                    }
                    // When new work cannot be started, a waiting call sleeps and retries the
                    // parked requests, and a non-waiting call returns with them still parked.
                    if (PrestreamQueue.Count >= PrestreamQueueCapacity || bPrestreamQueueContainsArchive)
                    {
                        // Wait for a pre-stream request to complete
                        if (bWait)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        return;
                    }

                    // dequeue the next load item - retry
                    Thread.Sleep(0);

                    int numPrestreamed = 0;
                    int NumLoaded = LoadQueue.NumItems;
                    // For example, with numToProcess 2, five queued requests and nothing parked,
                    // maxToStart is min(min(5, 3), 2 - 0) = 2: two requests start and the budget
                    // is spent.
                    int maxToStart = Math.Min(Math.Min(NumLoaded, PrestreamQueueCapacity), numToProcess - iContentProcessed);
                    while (LoadQueue.HasItems && numPrestreamed < maxToStart)
                    {
                        // The request is peeked, processed, and only then dequeued, so the queue
                        // slot is not handed back to the writer while the request is still in use.
                        // The barrier keeps the writes made while processing ahead of the dequeue.
                        // A request that throws is dequeued too, so it is not tried again.
                        ContentRequest request = LoadQueue.PeekItem();
                        numPrestreamed++;
                        iContentProcessed++;

                        prevContentRequested = contentRequested;
                        contentRequested = request.Name;

                        bool bSuccessfulPrestreamStart;
                        try
                        {
                            bSuccessfulPrestreamStart = ProcessRequest(ref request);
                        }
                        finally
                        {
                            Thread.MemoryBarrier();
                            LoadQueue.Dequeue();
                        }

                        // Queue for processing when we've received the pre-stream
                        if (!bSuccessfulPrestreamStart)
                        {
                            // The flagged copy is parked, and later passes call ProcessRequest on
                            // it again from the head of PrestreamQueue.
                            request.LoadFlags |= LoadFlag_PrestreamIssued;
                            PrestreamQueue.Add(request);

                            // Starting stops once the cap is reached or an archive has been
                            // parked, since archives need the disk to themselves.
                            if (PrestreamQueue.Count >= PrestreamQueueCapacity || EContentType.Archive == request.Type)
                                break;
                        }

                        timer.Stop();
                        if (timer.Duration > timeLimit) { break; }
                        Thread.Sleep(0);
                    }

                    timer.Stop();
                    // Either limit ends the whole batch; remaining requests wait for the next
                    // call.
                    if (timer.Duration > timeLimit || iContentProcessed >= numToProcess)
                    {
                        break;
                    }

                    if (PrestreamQueue.Count > 0)
                    {
                        // If we couldn't open up the number of elements we needed to
                        // or there is no more to open up, and we are still streaming,
                        // we aren't done - sleep and retry.
                        if (bWait)
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                // Slow batches are logged only for small non-waiting calls. With the 0.016 limit
                // from StepStreaming, the threshold is max(0.010, 0.049) = 0.049 seconds.
                if (numToProcess < 100 && !bWait && timer.Duration > Math.Max(0.010, timeLimit + 0.033))
                {
                    Console.WriteLine("Content processing took " + timer.Duration + " seconds");
                    // Names the last two requests handled and counts the rest.
                    Console.WriteLine(contentRequested + " and " + prevContentRequested + " and " + Math.Max(0, iContentProcessed - 2) + " other items");

                }
            }
            catch (Exception e)
            {
                // Any exception that leaves the batch is written to a crash record file; the
                // failing request has already been removed from its queue, so later calls continue
                // with the next request.
                string gameRecordsPath = FileHelpers.GetGameRecordsPath();

                if (!Directory.Exists(gameRecordsPath))
                {
                    Directory.CreateDirectory(gameRecordsPath);
                }

                System.DateTime dt = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
                // The file name comes from the current local time, so each crash record gets its
                // own file.
                string filename = "CrashRecord " + StringHelpers.FormatDateForFilename(dt) + ".txt";
                filename = Path.Combine(gameRecordsPath, filename);

                // Write all of the logs into the file
                FileStream outStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
                StreamWriter writer = new StreamWriter(outStream);

                writer.WriteLine(e);

                writer.Close();
                outStream.Close();

                // With a debugger attached the exception is rethrown; otherwise it ends only this
                // batch.
                if (Debugger.IsAttached)
                    throw e;
            }
            EventTimings.MasterTimings.ContentStreamingTimes.RecordEndTime();
        }

        /// <summary>
        /// Retrieve content for the requested type, and place it in the proper hashtable
        /// </summary>
        private static bool ProcessRequest(ref ContentRequest request)
        {
            // Returns true when the request is finished (loaded, failed, already loaded, unloaded
            // or a context operation) and false only while a prestream is pending. Context
            // operations run here, on the processing thread, which is why they travel through the
            // queue.
            if (request.Type == EContentType.Context)
            {
                if ((request.LoadFlags & LoadFlag_Unload) != 0)
                {
                    UnloadContentForContext_Internal(request.Name);
                }
                else if ((request.LoadFlags & LoadFlag_PopContext) != 0)
                {
                    PopLoadingContext_Internal(request.Name);
                }
                else
                {
                    PushLoadingContext_Internal(request.Name);
                }
                return true;
            }

            // The paths are computed once per request and reused across prestream retries.
            // PendingRequest must be updated before the load, because LoadContentFromLoader reads
            // PendingRequestPath.
            string path = PendingRequestAbsolutePath;
            if (request.Name != PendingRequest.Name || request.Type != PendingRequest.Type)
            {
                PendingRequest = request;
                PendingRequestPath = GetFilepath(request.Type, request.Name);
                PendingRequestAbsolutePath = GetAbsolutePath(request.Type, request.Name);
                path = PendingRequestAbsolutePath;
            }

            // True on the first pass, before the request has been parked and flagged.
            bool bPrestreamRequested = (request.LoadFlags & LoadFlag_PrestreamIssued) == 0;
            if (bLogStreaming)
            {
                if (bPrestreamRequested)
                    Console.WriteLine("ContentStreaming processing request for " + request.Type + " " + path);
            }

            // Only the processing-side entry is removed; the loaded object itself is not disposed
            // here.
            if ((request.LoadFlags & LoadFlag_Unload) != 0)
            {
                if (StreamingThreadContentItems[(int)request.Type].HasKey(path))
                {
                    StreamingThreadContentItems[(int)request.Type].Remove(path);
                }

                return true;
            }

            // An item already loaded, for example from an archive, counts as done without
            // reloading and without a new fulfillment.
            StreamedContentItem match = StreamingThreadContentItems[(int)request.Type].Find(path);
            if (EContentStreamingStatus.Loaded == match.Status)
            {
                Logger.Assert(null != match.ContentItem, "Content item is marked as already loaded, but content item is null");
                return true;
            }

            // The start time, not the finish time, becomes the item's timestamp.
            DateTime loadStartTime = DateTime.Now;
            // The loader is chosen when the request is processed, so a context push queued before
            // this request applies to it.
            IContentLoader currentLoader = GetCurrentLoader();

            bool bFinished;
            object loadedContentItem;
            try
            {
                bFinished = LoadContent(currentLoader, ref request, out loadedContentItem);
            }
            catch (Exception e)
            {
                // The public entry is taken out of Loading before the wrapped exception, naming
                // path and type, propagates to the batch.
                MarkLoadFailed(ref request);
                Exception newException = new Exception("Could not load content '" + path + "' of type " + request.Type, e);
                throw newException;
            }

            // If this is the prestream phase, return - we will be called back later
            if (!bFinished)
            {
                // The prestream is not finished yet; the caller parks the request or keeps it at
                // the head of PrestreamQueue.
                return false;
            }

            // No fulfillment is queued for a failed load, so GetContent returns null for it.
            if (loadedContentItem == null)
            {
                // A null result without an exception is logged, marked failed and reported as
                // done, so the request is not retried.
                string message = "Could not load content item " + path;
                Logger.Log(message);
                MarkLoadFailed(ref request);
                return true;
            }

            // Reaching here means a non-null object was loaded for this request.
            ProcessLoadedContent(currentLoader, request, path, loadedContentItem, loadStartTime);
            return true;
        }

        /// <summary>
        /// Takes a failed load's public entry out of Loading, so a GetContent waiting for it
        /// returns null.
        /// </summary>
        private static void MarkLoadFailed(ref ContentRequest request)
        {
            // Runs under LoadMutex because it writes the table that callers read.
            LoadMutex.WaitOne();
            StreamedContentItem failed = ContentItems[(int)request.Type].Find(request.ID);
            // Unloaded ends the wait loop in GetContent, which continues only while the status is
            // Loading.
            failed.Status = EContentStreamingStatus.Unloaded;
            ContentItems[(int)request.Type].Set(request.ID, ref failed);
            LoadMutex.ReleaseMutex();
        }

        /// <summary>
        /// Called for direct loads and for each archive entry. It records the timestamp, stores the
        /// item on the processing side, expands archives, then notifies the other threads.
        /// </summary>
        private static void ProcessLoadedContent(IContentLoader loader, ContentRequest request, string path, object contentItem, DateTime loadBeginTime)
        {
            // Log our file timestamp
            TimestampMutex.WaitOne();
            // Keyed by the absolute path that GetLoadTime also looks up.
            FileTimestamps.Set(path, ref loadBeginTime);
            TimestampMutex.ReleaseMutex();

            // OpenAL: Populate sound buffers with the sound
            if (request.Type == EContentType.Sound)
            {
                // Sounds get their audio buffers on the processing thread before any thread is
                // notified.
                AudioSystem.AllocateSound((SoundEffect)contentItem);
            }

            uint ID = (uint)path.GetHashCode();
            StreamedContentItem existingItem = StreamingThreadContentItems[(int)request.Type].Find(ID);
            // A reload keeps the existing entry's LoadingContext, so the item stays owned by the
            // context that first loaded it.
            bool bAlreadyExists = existingItem.ContentItem != null || existingItem.Name != null;
            if(bAlreadyExists)
                Console.WriteLine("Overwriting " + existingItem.Name + " with " + path);

            StreamedContentItem item = new StreamedContentItem();
            item.ContentItem = contentItem;
            item.Name = request.Name;
            item.Type = request.Type;
            item.Status = EContentStreamingStatus.Loaded;
            item.LoadingContext = existingItem.LoadingContext;

            // New items are tagged with the current top context and refresh its LRU time. Items
            // loaded with no context pushed carry no context and are not dropped by context
            // unloading.
            if (!bAlreadyExists)
            {
                var contextInfo = GetCurrentLoadingContext();
                if (contextInfo!=null)
                {
                    // Archive entries pass the archive's loader, which is expected to be the
                    // current context's loader.
                    Logger.Assert(loader == contextInfo.Loader, "Mismatch in used loader");
                    item.LoadingContext = contextInfo.Name;

                    contextInfo.LastTouchTime = DateTime.Now;
                }
            }

            // Stored under the absolute path, the key the unload paths and ProcessRequest look up.
            StreamingThreadContentItems[(int)request.Type].Set(path, ref item);

            // if this is an archive then we need to provide the contents of the archive
            if (contentItem is PakFile)
            {
                // Archives need a CompiledContentLoader because its content manager's service
                // provider is used to build the ContentArchive.
                CompiledContentLoader compiledContentLoader = loader as CompiledContentLoader;
                if (compiledContentLoader == null)
                {
                    throw new Exception("ContentStreamer cannot load archives without a CompiledContentLoader");
                }
                // Entries are registered, and their fulfillments queued, before the archive's own
                // fulfillment below.
                ProcessArchive(loader, new ContentArchive(compiledContentLoader.Content.ServiceProvider, (PakFile)contentItem));
            }

            // Notify the callbacks (on simulation thread only.)
            ContentFulfillment fulfillment;
            // The fulfillment carries the request, whose ID keys the ContentItems update on the
            // simulation thread.
            fulfillment.Identifier = request;
            fulfillment.ContentItem = contentItem;
            SimulationThreadNotifyQueue.Enqueue(ref fulfillment);

            // Render-handled types are posted to both queues with the same object.
            if (IsHandledByRenderThread(fulfillment.Identifier.Type))
            {
                RenderThreadNotifyQueue.Enqueue(ref fulfillment);
            }
        }

        /// <summary>
        /// Wraps LoadContentFromLoader, returning completion and passing the object out.
        /// </summary>
        private static bool LoadContent(IContentLoader loader, ref ContentRequest request, out object contentItem)
        {
            bool bComplete;
            contentItem = LoadContentFromLoader(loader, ref request, out bComplete);
            return bComplete;
        }

        #region <Path and path helpers>

        /// <summary>
        /// These hold the paths of the request last seen by ProcessRequest, which persist across
        /// its prestream retries.
        /// </summary>
        private static string PendingRequestPath;
        private static string PendingRequestAbsolutePath;
        private static ContentRequest PendingRequest;

        /// <summary>
        /// Builds a path from the data root (empty under relative pathing), a per-type folder and
        /// the name. For example, Texture "Ui/button" gives "Tex/Ui/button" with relative pathing.
        /// Archive, GameAsset and Context, and any unlisted type, use no folder.
        /// </summary>
        private static string GetFilepath(EContentType type, String name)
        {
            String gamepath = bRelativePathing ? "" : FileHelpers.GetGameDataPath();

            String subpath = "";

            if (type == EContentType.Effect)
            {
                subpath = "Shader";
            }
            else if (type == EContentType.Texture)
            {
                subpath = "Tex";
            }
            else if (type == EContentType.Sound)
            {
                subpath = "Sounds";
            }
            else if (type == EContentType.Model)
            {
                subpath = "Models";
            }
            else if (type == EContentType.Song)
            {
                subpath = "Music";
            }
            else if (type == EContentType.Font)
            {
                subpath = "Font";
            }
            else if (type == EContentType.Archive)
            {
                subpath = "";
            }
            else if (type == EContentType.GameAsset)
            {
                subpath = "";
            }
            else if (type == EContentType.Context)
            {
                subpath = "";
            }

            // Separators are then normalized by FileHelpers, so names may use either slash.
            String fullpath = Path.Combine(Path.Combine(gamepath, subpath), name);
            fullpath = GameWork.FileHelpers.NormalizePathSeparators(fullpath);
            return fullpath;
        }

        private static Dictionary<string, string>[] AbsolutePathMaps = null;
        private static MultiReadSingleWriteController AbsolutePathMapsAccessController = new MultiReadSingleWriteController(false);
        /// <summary>
        /// Memoizes one absolute path per type and name. On the first request Path.GetFullPath
        /// resolves a relative result against the process's current directory, and the lowercased
        /// result is cached for every later call.
        /// </summary>
        private static string GetAbsolutePath(EContentType type, string name)
        {
            string value = null;
            AbsolutePathMapsAccessController.BeginRead();
            // Hits are served under the read lock only.
            if (AbsolutePathMaps[(int)type].TryGetValue(name, out value))
            {
                AbsolutePathMapsAccessController.FinishRead();
                return value;
            }
            AbsolutePathMapsAccessController.FinishRead();

            AbsolutePathMapsAccessController.BeginWrite(name);
            // Invariant lowercasing makes the path, and therefore every hash derived from it,
            // independent of letter case.
            value = Path.GetFullPath(GetFilepath(type, name)).ToLower(CultureInfo.InvariantCulture);
            // Another thread may have resolved the same name between the read and the write.
            AbsolutePathMaps[(int)type][name] = value;
            AbsolutePathMapsAccessController.FinishWrite(name);

            return value;
        }

        #endregion
        #region Content Loading Methods
        /// <summary>
        /// Resolves the file path, runs the loader's prestream step, then loads by type while
        /// holding the PS4 reflection mutex. Returns null with bFinished false while prestreaming,
        /// and null with bFinished true when the load produced nothing.
        /// </summary>
        private static object LoadContentFromLoader(IContentLoader loader, ref ContentRequest request, out bool bFinished)
        {
            string filepath = PendingRequestPath;
            // Normally matches PendingRequest, which ProcessRequest updates first; otherwise the
            // path is computed here.
            if (request.Name != PendingRequest.Name || request.Type != PendingRequest.Type)
            {
                filepath = GetFilepath(request.Type, request.Name);
            }
            else
            {
                filepath = PendingRequestPath;
            }

            EPrestreamResult prestreamResult = EPrestreamResult.NoPrestream;
            // Only types the loader prestreams are checked; StillPrestreaming returns early,
            // before the mutex is taken.
            if (loader.DoesPrestreaming(request.Type))
            {
                prestreamResult = loader.Prestream(filepath, request.Type);

                if (EPrestreamResult.StillPrestreaming == prestreamResult)
                {
                    bFinished = false;
                    return null;
                }
            }
            bFinished = true;

            // Held until the end of this method; each branch that throws releases it first.
            TypeHelpers.WaitPS4ReflectionMutex();
            object retVal = null;
            if (request.Type == EContentType.Effect)
            {
                Effect effect = loader.LoadEffect(Device, filepath);
                if (effect == null)
                {
                    TypeHelpers.ReleasePS4ReflectionMutex();
                    throw new Exception("Could not load effect " + filepath);
                }
                // Named with the request name, the key ProcessRenderThreadFulfillments uses for
                // the render-side entry.
                effect.Name = request.Name;
                retVal = effect;
            }
            else if (request.Type == EContentType.Texture)
            {
                //if filepath has no extension, add the default (.png)
                if (Path.GetExtension(filepath).Length < 1)
                    filepath += ".png";

                //otherwise, check to see if the asset exists at the specified path
                // if it doesn't, fall back to loading it as a TGA
                if (prestreamResult == EPrestreamResult.NoPrestream)
                {
                    // Under relative pathing the data path is added for the existence check only;
                    // the loader still receives the relative path.
                    string absTexturePath = bRelativePathing ? Path.Combine(FileHelpers.GetGameDataPath(), filepath) : filepath;

                    if (!File.Exists(absTexturePath))
                        filepath = filepath.Remove(filepath.Length - 3) + "tga";
                }

                Texture2D texture = loader.LoadTexture(Device, filepath);
                if (texture == null)
                {
                    // A null texture becomes a logged, failed load in ProcessRequest rather than
                    // an exception, unlike effects, models and fonts.
                    retVal = null;
                }
                else
                {
                    texture.Name = request.Name;
                    retVal = texture;
                }                
            }
            else if (request.Type == EContentType.Sound || (request.Type == EContentType.Song && Path.HasExtension(request.Name) && request.Name.ToLower(CultureInfo.InvariantCulture).EndsWith(".wav")))
            {
                // Sound content, and Song names ending in .wav in any letter case, load as
                // SoundEffect.
                SoundEffect sound = loader.LoadSound(filepath);
                if (sound == null)
                {
                    retVal = null;
                }
                else
                {
                    sound.Name = request.Name;
                    retVal = sound;
                }
            }
            else if (request.Type == EContentType.Model)
            {
                // A missing model throws after releasing the mutex, and ProcessRequest marks the
                // item failed.
                Model model = loader.LoadModel(filepath);
                if (model == null)
                {
                    TypeHelpers.ReleasePS4ReflectionMutex();
                    throw new Exception("Could not load model " + filepath);
                }
                retVal = model;
            }
            else if (request.Type == EContentType.Song)
            {
                // A null song becomes a failed load in ProcessRequest.
                Song song = loader.LoadSong(filepath);
                if (null != song)
                {
                    retVal = song;
                }
            }
            else if (request.Type == EContentType.Font)
            {
                BitmapFont font = loader.LoadFont(Device, filepath);
                if (font == null)
                {
                    TypeHelpers.ReleasePS4ReflectionMutex();
                    throw new Exception("Could not load font " + filepath);
                }
                retVal = font;
            }
            else if (request.Type == EContentType.Archive)
            {
                // the archives are located elsewhere than the rest of the game files
                if (bRelativePathing)
                {
                    // Under relative pathing archives are found under the compiled content path.
                    filepath = Path.Combine(FileHelpers.GetCompiledContentPath(), filepath);
                }
                else
                {
                    // Otherwise the Data folder is swapped for CompiledContent, so
                    // ".../Data/level1.pak" becomes ".../CompiledContent/level1.pak".
                    filepath = filepath.Replace("Data/", "CompiledContent/").Replace("Data\\", "CompiledContent\\");
                }

                // With a disk read thread the archive is read through the prestream cache. Until
                // the cache reports PrestreamFinished, bFinished is set back to false and the
                // request stays parked.
                if (null != DiskReadThread.GetActiveThread())
                {
                    if (null == ArchivePrestreamCache)
                    {
                        InitArchivePrestreamCache();
                    }

                    if (EPrestreamResult.PrestreamFinished != ArchivePrestreamCache.PrestreamFile(filepath))
                    {
                        bFinished = false;
                        retVal = null;
                    }
                    else
                    {
                        MemoryStream stream;
                        // The cached stream is consumed and parsed into a PakFile.
                        ArchivePrestreamCache.ConsumeStream(filepath, out stream);
                        PakFile pak = PakFile.Read(stream, filepath, false);
                        retVal = pak;
                    }
                }
                else
                {
                    // Without a disk read thread the archive is read directly, blocking this
                    // thread.
                    PakFile pak = PakFile.Read(filepath);
                    retVal = pak;
                }
            }
            else if (request.Type == EContentType.GameAsset)
            {
                // Game assets are always resolved from the game data path and loaded by
                // AssetLoader, without using the loader.
                string assetPath = Path.Combine(FileHelpers.GetGameDataPath(), request.Name);
                GameAsset asset = AssetLoader.LoadAsset<GameAsset>(assetPath);
                retVal = asset;
            }

            // Types not matched above, such as Context, fall through and return null.
            TypeHelpers.ReleasePS4ReflectionMutex();

            return retVal;
        }

        #endregion

        #region Archive handling
        /// <summary>
        /// Processes sub-resources in an archive
        /// </summary>
        private static void ProcessArchive(IContentLoader loader, ContentArchive archive)
        {
            // For each entry, the entry's path is normalized into the name a direct request would
            // use, classified, loaded through the archive's content manager with retries, and
            // registered through ProcessLoadedContent. Pak data is freed after the last entry.
            CompiledContentLoader compiledContentLoader = loader as CompiledContentLoader;
            if (compiledContentLoader == null)
            {
                throw new Exception("ContentStreamer cannot load archives without a CompiledContentLoader");
            }

            // All entries share this start time as their timestamp.
            DateTime loadTime = DateTime.Now;
            PerformanceTimer timer = new PerformanceTimer();
            timer.Start();

            foreach (KeyValuePair<string, PakEntry> pair in archive.Pak.Entries)
            {
                PakEntry entry = pair.Value;

                // rewrite the path
                {
                    // For example, "CompiledContent\Tex\Ui\button.xnb" becomes
                    // "CompiledContent/Tex/Ui/button.xnb", then "Tex/Ui/button.xnb" and
                    // "Tex/Ui/button", is classified as Texture, and ends as "Ui/button": the name
                    // a caller passes to LoadContent, so both give the same handle.
                    string path = entry.FileName.Replace("\\", "/"); //needed for Windows, because it appear to use alternating forward and backslashes

                    string puts03 = "CompiledContent";
                    if (path.StartsWith(puts03))
                    {
                        // The extra character drops the separator after the prefix.
                        path = path.Substring(puts03.Length + 1);
                    }
                    string puts02 = "Data";
                    if (path.StartsWith(puts02))
                    {
                        path = path.Substring(puts02.Length + 1);
                    }
                    // Leading slashes are removed, up to two.
                    if (path.StartsWith("//"))
                    {
                        path = path.Substring(1);
                    }
                    if (path.StartsWith("/"))
                    {
                        path = path.Substring(1);
                    }
                    if (path.StartsWith("Anim"))
                    {
                        // The "../" prefix skips the folder strip below; as a Model the name
                        // resolves to data/Models/../Anim/..., which GetFullPath turns into
                        // data/Anim/....
                        path = "../" + path;
                    }
                    if (Path.HasExtension(path))
                    {
                        // The extension is removed before classification and naming.
                        path = path.Remove(path.Length - Path.GetExtension(path).Length);
                    }

                    ContentRequest request;
                    request.Type = ClassifyArchiveEntry(path);

                    if (EContentType.Effect == request.Type)
                    {
                        // Effect names get .fx back after the extension was stripped.
                        path += ".fx";
                    }

                    if (request.Type != EContentType.Archive && request.Type != EContentType.GameAsset && !path.Contains("../"))
                    {
                        // The type folder is stripped because GetFilepath adds it back.
                        if( path.Contains("/") )
                            path = path.Substring(path.IndexOf('/') + 1);
                    }

                    request.Name = path;
                    request.LoadFlags = 0u;

                    //match the actual absolute path (with '/' converted to '\' because windows is sorta ass like that)
                    String absolutePath = GetAbsolutePath(request.Type, request.Name);

                    // Hashed the same way LoadContent hashes, so callers' handles match.
                    request.ID = (uint)absolutePath.GetHashCode();

                    if (bLogStreaming)
                    {
                        Console.WriteLine("Loading sub-asset " + absolutePath);
                    }

                    object created = null;
                    if (EContentType.Archive == request.Type)
                    {
                        // A nested archive is read from the entry's stream; ProcessLoadedContent
                        // then expands it in turn.
                        created = PakFile.Read(entry.GetStream(), entry.FileName, false);
                    }
                    else if (EContentType.GameAsset == request.Type)
                    {
                        throw new NotImplementedException("ContentStreamer: Cannot have a GameAsset inside an archive");
                    }
                    else if (EContentType.Font == request.Type)
                    {
                        throw new NotImplementedException("ContentStreamer: Cannot have a font inside an archive");
                    }
                    else
                    {
                        // The content manager is given the entry's original file name without
                        // .xnb, not the rewritten request name.
                        string unrecognizedName = entry.FileName;
                        if (unrecognizedName.EndsWith(".xnb"))
                        {
                            unrecognizedName = unrecognizedName.Substring(0, unrecognizedName.Length - ".xnb".Length);
                        }

                        // The mutex is held across all attempts for this entry.
                        TypeHelpers.WaitPS4ReflectionMutex();

                        // Retry a fixed number of times.  Occasional loading problems have been seen, but
                        // don't prevent other successful loads later on, and so present as sporadic missing textures.
                        for (int iRetry = 0; iRetry < 5; ++iRetry)
                        {
                            try
                            {
                                created = LoadContentFromArchive(archive, unrecognizedName, request.Type);
                                break;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Encountered exception when loading " + unrecognizedName + " from archive. Retrying.");
                                Console.WriteLine(e.ToString());
                            }
                        }
                        TypeHelpers.ReleasePS4ReflectionMutex();
                    }
                    // An entry that failed every attempt is not registered, so a later load of it
                    // goes to the disk.
                    if (created != null)
                        ProcessLoadedContent(loader, request, absolutePath, created, loadTime);
                    else
                        Logger.Log("Could not load content item " + absolutePath);

                    timer.Stop();

                    // Every 300ms, break to yield back to other threads
                    if (timer.Duration > 0.3f)
                    {
                        // Gives up the rest of the time slice so other threads can run during long
                        // archives.
                        Thread.Sleep(0);
                        timer.Start();
                    }

                }
            }

            // Free the pak data. We don't need it anymore now that all of the required resources have been loaded in as resources.
            archive.Pak.FreeData();
        }

        /// <summary>
        /// Maps the type to a typed Load call. Other types throw NotImplementedException, which the
        /// retry loop catches, so such entries end up unregistered.
        /// </summary>
        private static object LoadContentFromArchive(ContentArchive archive, string recognizedName, EContentType contentType)
        {
            if (EContentType.Effect == contentType)
            {
                return archive.Content.Load<Effect>(recognizedName);
            }
            else if (EContentType.Texture == contentType)
            {
                return archive.Content.Load<Texture2D>(recognizedName);
            }
            else if (EContentType.Model == contentType)
            {
                return archive.Content.Load<Model>(recognizedName);
            }
            else if (EContentType.Sound == contentType)
            {
                return archive.Content.Load<SoundEffect>(recognizedName);
            }
            throw new NotImplementedException("Content archive encountered unhandled type: " + contentType);
        }

        /// <summary>
        /// Checks prefixes in order, so "Tex" also matches names like "Textures/..." and Shader is
        /// tested first. Model or Anim names ending in "_0" are textures, so "Models/hero_0"
        /// becomes Texture. An unknown name throws, ending the archive's processing at that entry.
        /// </summary>
        static EContentType ClassifyArchiveEntry(string name)
        {
            if (name.StartsWith("Shader"))
            {
                return EContentType.Effect;
            }
            else if (name.StartsWith("Tex"))
            {
                return EContentType.Texture;
            }
            else if (name.StartsWith("Sounds"))
            {
                return EContentType.Sound;
            }
            else if (name.StartsWith("Models") || name.StartsWith("Anim") || name.StartsWith("../Anim"))
            {
                if (name.EndsWith("_0"))
                {
                    return EContentType.Texture;
                }
                return EContentType.Model;
            }
            else if (name.StartsWith("Music"))
            {
                return EContentType.Song;
            }
            else if (name.StartsWith("Font"))
            {
                return EContentType.Font;
            }
            else if (name.EndsWith(".xml"))
            {
                return EContentType.GameAsset;
            }
            else if (name.EndsWith(".pak"))
            {
                return EContentType.Archive;
            }
            else
            {
                throw new Exception("ContentStreamer cannot classify content item " + name);
            }
        }
        #endregion

        #region Fulfillment Processing
        /// <summary>
        /// [sim thread] Update our global resource HT with any requests that have been fulfilled since the last update
        /// </summary>
        public static void ProcessSimulationThreadFulfillments()
        {
            // Holds LoadMutex for the whole drain, so callers see all delivered items at once.
            LoadMutex.WaitOne();
            while (SimulationThreadNotifyQueue.HasItems)
            {
                ContentFulfillment va = SimulationThreadNotifyQueue.Dequeue();

                // Null-content notices, which are unload notices for the render thread, are
                // skipped here.
                if (va.ContentItem != null)
                {
                    int type = (int)va.Identifier.Type;

                    // Archive entries were never registered; their lookup yields an empty entry
                    // that is filled in and stored, making them visible.
                    StreamedContentItem found = ContentItems[type].Find(va.Identifier.ID);

                    found.Status = EContentStreamingStatus.Loaded;
                    found.ContentItem = va.ContentItem;
                    found.Name = va.Identifier.Name;
                    found.Type = va.Identifier.Type;

                    ContentItems[type].Set(va.Identifier.ID, ref found);
                }
            }
            LoadMutex.ReleaseMutex();
        }

        /// <summary>
        /// Runs without a lock and keys resources by name; null content clears the entry, and Model
        /// fulfillments are dequeued without action.
        /// </summary>
        public static void ProcessRenderThreadFulfillments()
        {
            while (RenderThreadNotifyQueue.HasItems)
            {
                ContentFulfillment va = RenderThreadNotifyQueue.Dequeue();

                if (va.Identifier.Type == EContentType.Effect)
                {
                    GraphicsResourceManager<Effect>.Set(va.Identifier.Name, (Effect)va.ContentItem);
                }
                else if (va.Identifier.Type == EContentType.Texture)
                {
                    GraphicsResourceManager<Texture2D>.Set(va.Identifier.Name, (Texture2D)va.ContentItem);
                }
            }
        }
        #endregion
    }
}
