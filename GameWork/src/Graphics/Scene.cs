using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using GameWork.Performance;
using GameWork.Sort;
using GameWork.Threading;
using GameWork.Types;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// scene with a list of render objects and cameras to iterate over to render
    /// this is mostly a list of render objects that have been registered with this manager when initialized on the main thread
    /// </summary>
    public class Scene : ControlProxyManager
    {
        #region singleton accessor

        /// <summary>
        /// mutex for list flipping
        /// </summary>
        static System.Threading.Mutex InstancesMutex = new System.Threading.Mutex();

        /// <summary>
        /// list of all scenes
        /// </summary>
        private static DynamicArray<Scene> AllScenes = new DynamicArray<Scene>();

        /// <summary>
        /// list of scenes queued for destruction
        /// </summary>
        private static DynamicArray<Scene> ScenesToDestroy = new DynamicArray<Scene>();

        /// <summary>
        /// index used when iterating over all scenes - negative when no iteration is in progress
        /// </summary>
        private static int CurrentSceneIndex = -1;

        /// <summary>
        /// whether this instance has been destroyed
        /// </summary>
        public bool bDestroyed 
        {
            // Set only by Destroy, which is the only writer.
            get;
            private set;
        }

        /// <summary>
        /// the scene name
        /// </summary>
        public readonly string Name;
        #endregion

        #region sprite recycler
        /// <summary>
        /// constructor parameter so we can write a custom recyler scene to support custom recycling types
        /// </summary>
        public static Type SpritePoolElementType = typeof(Sprite2DAnimating);

        /// <summary>
        /// the pool
        /// </summary>
        private DynamicArray<Sprite2DAnimating> AnimatingSpritePool;

        /// <summary>
        /// if a user registers a sprite to be a part of this list, it will not get recycled
        /// </summary>
        public DynamicArray<Sprite2DAnimating> NoRecycleSprites = new DynamicArray<Sprite2DAnimating>(); 
        #endregion

        #region layer stuff
        /// <summary>
        /// batches the sprites of this scene
        /// </summary>
        public SpriteBatcher2DControlProxy SpriteBatcher;

        /// <summary>
        /// this is the distance for each layer on this scene - only to be written to on the game thread
        /// </summary>
        private DynamicArray<float> QueuedLayerDistances = new DynamicArray<float>(256);

        /// <summary>
        /// this is the distance for each layer on this scene - from RenderPrepare (this is the read only thread copy)
        /// </summary>
        public DynamicArray<float> RenderThreadLayerDistances = new DynamicArray<float>(256);

        /// <summary>
        /// this is the color transform for each layer - queued on game
        /// </summary>
        private DynamicArray<Matrix> QueuedLayerColorTransforms = new DynamicArray<Matrix>(256);

        /// <summary>
        /// this is the color transform for each layer - render thread
        /// </summary>
        private DynamicArray<Matrix> RenderThreadLayerColorTransforms = new DynamicArray<Matrix>(256);
        #endregion

        #region cameras
        /// <summary>
        /// used to get the next camera
        /// </summary>
        int CurrentCameraIndex = 0;

        /// <summary>
        /// mutex for Render and Game threads to access the arrays of camera proxies
        /// </summary>
        protected System.Threading.Mutex CameraProxiesMutex = new System.Threading.Mutex();

        /// <summary>
        /// this list is updated by the game thread
        /// </summary>
        protected DynamicArray<CameraControlProxy> CameraProxies = new DynamicArray<CameraControlProxy>();

        /// <summary>
        /// This really is 1:1 with a camera proxy list, and is updated at propagation time
        /// </summary>
        protected DynamicArray<RenderCamera> RenderCameras = new DynamicArray<RenderCamera>();

        /// <summary>
        /// proxies to be deleted - game tosses onto this & render thread goes through and deletes them from list
        /// </summary>
        protected DynamicArray<int> CamerasToDelete = new DynamicArray<int>();

        /// <summary>
        /// camera proxy sorter
        /// </summary>
        public readonly CamProxyComparer CamProxyComp = new CamProxyComparer();

        /// <summary>
        /// camera sorter
        /// </summary>
        public readonly RenderCamComparer CamComp = new RenderCamComparer();

        /// <summary>
        /// binary search camera proxy comparer
        /// </summary>
        public readonly CamProxyNumberComparer CamProxyNumComp = new CamProxyNumberComparer();

        /// <summary>
        /// binary search render camera comparer
        /// </summary>
        public readonly RenderCamNumberComparer CamNumComp = new RenderCamNumberComparer();

        #endregion

        #region render
        /// <summary>
        /// sorted objects
        /// </summary>
        public DynamicArray<RenderObject> SortedRenderObjects = new DynamicArray<RenderObject>(1024);

        /// <summary>
        /// global color transform to apply to the players
        /// </summary>
        public Matrix QueuedGlobalColorTransform = Matrix.Identity;


        /// <summary>
        /// global color transform to apply to the players
        /// </summary>
        public Matrix RenderThreadGlobalColorTransform = Matrix.Identity;

        /// <summary>
        /// the graphics device in use while updating the render thread
        /// </summary>
        public GraphicsDevice CurrentDevice
        {
            get;
            protected set;
        }
        #endregion

        #region reset helpers
        /// <summary>
        /// Filled on device loss with one entry per camera proxy and read back on restore by the
        /// same index.
        /// </summary>
        public DynamicArray<bool> CamerasEnabledBeforeReset = new DynamicArray<bool>(10);
        #endregion

        #region constructors

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="name"></param>
        public Scene(string name)
        {
            // Both constructors pass through Init, which registers the scene in AllScenes.
            Name = name;

            // With no passes given, the sprite batcher supports the default render passes.
            Init(RenderCamera.ERenderPass.Default);
        }

        /// <summary>
        /// constructor
        /// </summary>
        public Scene(string name, RenderCamera.ERenderPass supportedPasses)
        {
            Name = name;

            Init(supportedPasses);
        }

        /// <summary>
        /// sorting helper
        /// </summary>
        protected class SceneSorter : TypeComparer<Scene, Scene>
        {
            /// <summary>
            /// used to make comparisons easier
            /// </summary>
            IntComparer Comparer;


            /// <summary>
            /// comparator
            /// </summary>
            /// <param name="a"></param>
            /// <param name="b"></param>
            /// <returns></returns>
            public int Compare(Scene a, Scene b)
            {
                // Scenes are ordered by ascending SortIndex.
                return Comparer.Compare(a.SortIndex, b.SortIndex);
            }
        }

        /// <summary>
        /// The Scene sorter - set this yourself!!
        /// </summary>
        protected static SceneSorter TheSceneSorter = new SceneSorter();

        /// <summary>
        /// sorting helper
        /// </summary>
        protected class RenderObjectSorter : TypeComparer<RenderObject, RenderObject>
        {
            /// <summary>
            /// used to make comparisons easier
            /// </summary>
            ULongComparer Comparer;


            /// <summary>
            /// comparator
            /// </summary>
            /// <param name="a"></param>
            /// <param name="b"></param>
            /// <returns></returns>
            public int Compare(RenderObject a, RenderObject b)
            {
                // Render objects are ordered by ascending RenderFlags.SortKey.
                return Comparer.Compare(a.RenderFlags.SortKey, b.RenderFlags.SortKey);
            }
        }

        /// <summary>
        /// The Lit Object Sorter - set this yourself!!
        /// </summary>
        protected static RenderObjectSorter TheObjectSorter = new RenderObjectSorter();

        /// <summary>
        /// scene to sort it
        /// </summary>
        public int SortIndex = 0;
        
        /// <summary>
        /// handles basic initialization for multiple constructors
        /// </summary>
        private void Init(RenderCamera.ERenderPass supportedPasses)
        {
            // Additions and deletions are processed with the RenderControlProxy handlers.
            ProcessAddition = RenderControlProxy.ProcessAddition;
            ProcessDeletion = RenderControlProxy.ProcessDeletion;

            // Registered under the instances mutex, since the render thread walks AllScenes while
            // holding the same mutex.
            InstancesMutex.WaitOne();
            AllScenes.Add(this);
            InstancesMutex.ReleaseMutex();

            SpriteBatcher = new SpriteBatcher2DControlProxy(this);
            SpriteBatcher.RenderFlags.SupportedRenderPasses = supportedPasses;

            // All four layer tables are sized to 256 entries, so layer indices from 0 to 255 are
            // valid.
            QueuedLayerDistances.Count = 256;
            RenderThreadLayerDistances.Count = 256;
            QueuedLayerColorTransforms.Count = 256;
            RenderThreadLayerColorTransforms.Count = 256;

            // Only the queued colour transforms start as identity; the render copies receive them
            // on the first UpdateTargetThread.
            for (int i = 0; i < QueuedLayerColorTransforms.Count; ++i)
            {
                QueuedLayerColorTransforms[i] = Matrix.Identity;
            }
            
            // Fills the sprite pool with 200 instances of SpritePoolElementType, so that type must
            // be a Sprite2DAnimating with a parameterless constructor.
            InitSpritePool();
        }

        /// <summary>
        /// destructor - should always set 'bDestroyed' = true afterwards- you can't call Destruct() on a garbage collected instance
        /// </summary>
        ~Scene()
        {
            // The finalizer runs Destroy only for scenes the render thread has not already
            // destroyed.
            if (!bDestroyed)
            {
                // Runs on the finalizer thread, so it waits on InstancesMutex like any other
                // caller.
                Destroy();
            }
        }

        /// <summary>
        /// destructor
        /// </summary>
        private void Destroy()
        {
            // The scene is taken out of AllScenes first so that later render updates skip it.
            InstancesMutex.WaitOne();
            RemoveScene(this);
            InstancesMutex.ReleaseMutex();

            //destroy the render objects
            for (int i = 0; i < RenderCameras.Count; ++i)
            {
                // The render cameras are destroyed here but stay in the list.
                RenderCameras[i].Destroy();
            }

            // Setting the flag stops the finalizer from destroying the scene a second time.
            bDestroyed = true;
        }
        #endregion

        /// <summary>
        /// schedules destruction; bDestroyCameras will kill all cameras, which in turn, destroys any RenderObject's in the scene
        /// NOTE: after calling this, and it having not been destroyed yet, any render objects or cameras created could cause the scene to change its state
        /// </summary>
        /// <param name="bDestroyCameras"></param>
        public void ScheduleDestruction(bool bDestroyCameras)
        {
            // Held for the whole scheduling so the render thread cannot run the deferred destroy
            // list partway through.
            InstancesMutex.WaitOne();

            // A scene in the list twice would have Destroy run twice in the same update.
            Logger.Assert(-1 == ScenesToDestroy.FindUniqueReference(this), "Scene scheduled for destruction more than once");

            //kill all the cameras; which will kill all the render objects
            if (bDestroyCameras)
            {
                // The loop always takes index 0, because RemoveCamera shrinks CameraProxies on
                // every pass until none are left.
                while (GetNumCameraControlProxies() > 0)
                {
                    CameraControlProxy camera = GetCameraControlProxy(0);
                    // Removed before Destroy, so a camera that already has a render camera is
                    // queued in CamerasToDelete.
                    RemoveCamera(camera);
                    camera.Destroy();
                }
            }
            else
            {
                // Without bDestroyCameras the caller must already have removed every camera.
                Logger.Assert(0 == CameraProxies.Count, "Scene scheduled for destruction while one or more cameras are still live");
            }

            // Destruction is deferred to UpdateRenderThread, which runs Destroy on the render
            // thread.
            ScenesToDestroy.Add(this);
            
            InstancesMutex.ReleaseMutex();
        }

        /// <summary>
        /// removal function - does not do validation
        /// </summary>
        /// <param name="scene"></param>
        private static void RemoveScene(Scene scene)
        {
            // Removes only the first match; a scene that is not in the list is ignored.
            for (int i = 0; i < AllScenes.Count; ++i)
            {
                if (scene == AllScenes[i])
                {
                    // Remove(i) is assumed to keep order, so the SortIndex order of AllScenes is
                    // preserved.
                    AllScenes.Remove(i);
                    return;
                }
            }
        }

        /// <summary>
        /// creates an enumerator, basically
        /// </summary>
        /// <returns></returns>
        public static Scene GetNextScene()
        {
            // Iteration holds InstancesMutex from the first call until the call that returns null,
            // so callers must iterate to the end or the mutex stays held.
            Scene scene = null;

            // A negative index means a new pass starts here, and that is where the mutex is taken.
            if (CurrentSceneIndex < 0)
            {
                InstancesMutex.WaitOne();
                CurrentSceneIndex = 0;
            }

            // A scene count of zero returns null straight away, which releases the mutex again.
            if (CurrentSceneIndex < AllScenes.Count)
            {
                scene = AllScenes[CurrentSceneIndex];
                ++CurrentSceneIndex;
            }
            
            if (null == scene)
            {
                // Resets the index so the next call starts a new pass.
                CurrentSceneIndex = -1;
                InstancesMutex.ReleaseMutex();
            }

            return scene;
        }

        /// <summary>
        /// resort the scenes
        /// </summary>
        public static void SortScenes()
        {
            // Does not take InstancesMutex, so it must not run alongside scene iteration.
            Sort<Scene>.QuickSort(AllScenes, TheSceneSorter);
        }

        #region public camera functions
        /// <summary>
        /// adds a camera state proxy
        /// </summary>
        /// <param name="camera"></param>
        public void AddCamera(CameraControlProxy camera)
        {
            // Kept sorted by CamProxyComp; duplicates are not added.
            CameraProxiesMutex.WaitOne();
            // The sorted order is the order in which PropagateCameras creates render cameras.
            CameraProxies.AddUniqueItemInOrder(camera, CamProxyComp);
            CameraProxiesMutex.ReleaseMutex();
        }

        /// <summary>
        /// removes a camera state proxy
        /// </summary>
        /// <param name="camera"></param>
        public void RemoveCamera(CameraControlProxy camera)
        {
            CameraProxiesMutex.WaitOne();
            // Removes the proxy right away on the game thread; the render camera is removed later.
            CameraProxies.RemoveUniqueReference(camera);

            // Only proxies whose render camera was already created are queued, since
            // ProcessCameraDeletion throws on unknown IDs.
            if (camera.bRenderCameraCreated)
            {
                // Deleted by camera number at the next PropagateCameras on the render thread.
                CamerasToDelete.Add(camera.CameraNumber);
            }

            CameraProxiesMutex.ReleaseMutex();
        }
        #endregion
        #region static render thread functions
        /// <summary>
        /// renders all scenes on the render thread
        /// </summary>
        public static void UpdateRenderThread(GraphicsDevice device)
        {
            // Must run before propagation so that ScreenTextControlProxy.Propagate sees the swap
            // for this frame.
            ScreenTextControlProxy.BeginDefaultFontSwap();

            // Held across propagation and deferred destruction so the scene list cannot change
            // meanwhile.
            InstancesMutex.WaitOne();

            // Every scene propagates before any scheduled destruction runs, so a scene scheduled
            // this frame still propagates once.
            for (int i = 0; i < AllScenes.Count; ++i)
            {
                Scene scene = AllScenes[i];

                scene.UpdateTargetThread(device);
            }

            //check for deferred Destruct calls
            for (int i = 0; i < ScenesToDestroy.Count; ++i)
            {
                // Destroy also takes InstancesMutex; Mutex is re-entrant for the owning thread, so
                // this does not deadlock.
                ScenesToDestroy[i].Destroy();
            }
            // Emptied only after every deferred destroy has run.
            ScenesToDestroy.Count = 0;

            InstancesMutex.ReleaseMutex();

            // Ends the swap after all scenes are done, so every text proxy saw it in the same
            // frame.
            ScreenTextControlProxy.EndDefaultFontSwap();
        }

        /// <summary>
        /// updates proxies in the scene to the render thread (each scene controls a list of proxies)
        /// </summary>
        /// <param name="customObject"></param>
        public override void UpdateTargetThread(object customObject)
        {
            // CreateControlledObject and CreateRenderCamera read CurrentDevice, so it is only
            // valid during this call.
            CurrentDevice = (GraphicsDevice)customObject;
            // Proxy propagation runs first and creates render objects on this device.
            base.UpdateTargetThread(CurrentDevice);

            // Cameras are propagated after the objects, and deleted render cameras are then
            // destroyed.
            PropagateCameras();

            //copy transforms
            RenderThreadLayerDistances.Copy(QueuedLayerDistances);
            // The render thread reads these copies, so game thread writes made after this point
            // take effect next frame.
            RenderThreadLayerColorTransforms.Copy(QueuedLayerColorTransforms);
            RenderThreadGlobalColorTransform = QueuedGlobalColorTransform;
            // Cleared so that no later code outside propagation uses a stale device.
            CurrentDevice = null;
        }

        /// <summary>
        /// creates an actual instance of the render object
        /// </summary>
        /// <returns></returns>
        protected override IThreadedControlObject CreateControlledObject(ThreadedControlProxy proxy)
        {
            RenderControlProxy originalRenderProxy = (RenderControlProxy)proxy;
            ThreadedRenderObject threadedObject = originalRenderProxy.CreateRenderObject();
            // Initialized with the device of the current update; it is null outside
            // UpdateTargetThread.
            threadedObject.Initialize(CurrentDevice);
            return threadedObject;
        }

        /// <summary>
        /// copies camera proxies to their corresponding render cameras
        /// </summary>
        protected void PropagateCameras()
        {
            CameraProxiesMutex.WaitOne();
            for (int i = 0; i < CameraProxies.Count; ++i)
            {
                CameraControlProxy proxy = CameraProxies[i];

                // Linear search by ID; a proxy without a render camera gets one created during
                // this propagation.
                RenderCamera camera = GetRenderCamera(proxy.ID);

                if (null == camera)
                {
                    camera = CreateRenderCamera(proxy);
                }

                // The proxy state is copied on every frame, including the frame the camera is
                // created.
                proxy.Propagate(camera);
            }

            // Deletion runs after creation, so a camera added and removed in one frame is created
            // and then destroyed.
            ProcessCameraDeletion();
            CameraProxiesMutex.ReleaseMutex();
        }

        /// <summary>
        /// destroy cameras no longer in use
        /// </summary>
        protected void ProcessCameraDeletion()
        {
            for (int i = 0; i < CamerasToDelete.Count; ++i)
            {
                int camID = CamerasToDelete[i];
                // A binary search by camera number, which relies on RenderCameras staying sorted
                // through AddUniqueItemInOrder.
                int index = RenderCameras.FindUniqueItem(camID, CamNumComp);

                // A missing ID is treated as a fatal error rather than ignored.
                if (index < 0)
                    throw new Exception("Could not delete camera with ID " + camID + " because it did not exist");

                RenderCameras[index].Destroy();
                RenderCameras.Remove(index);
            }

            // Cleared only after every queued deletion has succeeded.
            CamerasToDelete.Count = 0;
        }
        #endregion

        #region render thread management

        /// <summary>
        /// get a camera to update an index from a proxy
        /// </summary>
        /// <param name="camProxyID"></param>
        /// <returns></returns>
        protected RenderCamera GetRenderCamera(int camProxyID)
        {
            for (int i = 0; i < RenderCameras.Count; ++i)
            {
                RenderCamera camera = RenderCameras[i];

                if (camera.GetID() == camProxyID)
                {
                    return camera;
                }
            }

            return null;
        }

        /// <summary>
        /// creates a new render camera
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns></returns>
        protected RenderCamera CreateRenderCamera(CameraControlProxy proxy)
        {
            RenderCamera camera = proxy.CreateCamera(CurrentDevice);
            // Inserted in sorted order so that the binary search in ProcessCameraDeletion stays
            // valid.
            RenderCameras.AddUniqueItemInOrder(camera, CamComp);
            return camera;
        }
        #endregion

        #region public interface

        /// <summary>
        /// gets the current camera to march through cameras (in the order Render Cameras were processed at Propagation() time).
        /// All visible cameras would be sorted by SortKey to enforce draw depth order.
        /// </summary>
        /// <returns>null if Scene is finished iterating over cameras. you should query GetNumCameras or use foreach if you can</returns>
        public RenderCamera GetNextCamera()
        {
            RenderCamera returnValue = null;

            // Once the end is passed, the call returns null and resets the index, so the next call
            // starts again at the first camera.
            if (CurrentCameraIndex < RenderCameras.Count)
            {
                returnValue = RenderCameras[CurrentCameraIndex];
                ++CurrentCameraIndex;
            }

            if (null == returnValue)
            {
                CurrentCameraIndex = 0;
            }

            return returnValue;
        }

        /// <summary>
        /// direct access to the camera container
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public RenderCamera GetCamera(int index)
        {
            return RenderCameras[index];
        }

        /// <summary>
        /// how many render cameras there are to iterate over
        /// </summary>
        /// <returns></returns>
        public int GetNumCameras()
        {
            return RenderCameras.Count;
        }

        /// <summary>
        /// gets a game thread camera
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public CameraControlProxy GetCameraControlProxy(int index)
        {
            return CameraProxies[index];
        }

        /// <summary>
        /// gets the camera proxy count
        /// </summary>
        /// <returns></returns>
        public int GetNumCameraControlProxies()
        {
            return CameraProxies.Count;
        }
        #endregion

        #region sorting functions
        /// <summary>
        /// sort all render objects - filter out non-visible objects
        /// </summary>
        public void SortRenderObjects(RenderCamera camera)
        {
            // Logs a warning when sorting takes longer than the 0.005 threshold.
            PerformanceWarningTimer timer = new PerformanceWarningTimer("SortRenderObjects", 0.005f);
            timer.Start();

            // Count is reset rather than the array reallocated, so its capacity is reused every
            // call.
            SortedRenderObjects.Count = 0;

            // Only objects visible to this camera are sorted; the list holds the result for the
            // last camera passed.
            foreach (RenderObject renderObject in this)
            {
                if (renderObject.IsVisible(camera))
                {
                    SortedRenderObjects.Add(renderObject);
                }
            }

            Sort<RenderObject>.QuickSort(SortedRenderObjects, TheObjectSorter);

            timer.Stop();
        }
        #endregion

        #region sprite recycbing
        /// <summary>
        /// initializes the sprite pool
        /// </summary>
        private void InitSpritePool()
        {
            // 200 instances are created up front; the pool only grows after that.
            AnimatingSpritePool = new DynamicArray<Sprite2DAnimating>(200);

            for (int i = 0; i < 200; ++i)
            {
                AnimatingSpritePool.Add((Sprite2DAnimating)Activator.CreateInstance(SpritePoolElementType));
            }
        }

        /// <summary>
        /// add an animating sprite that was created with a lifespan of 0.0f
        /// </summary>
        /// <param name="sprite"></param>
        public void AddAnimatingSprite(Sprite2DAnimating sprite)
        {
            // A sprite added here counts as active at once and becomes recyclable once it stops.
            sprite.bActive = true;
            AnimatingSpritePool.Add(sprite);
        }

        /// <summary>
        /// use this to spawn an animating sprite - sprites are stored in a pool and recycled.
        /// returns - NULL if no sprite is available (scene pool size is full)
        /// </summary>
        public Sprite2DAnimating SpawnAnimatingSprite()
        {
            Sprite2DAnimating sprite = null;

            for (int i = 0; i < AnimatingSpritePool.Count; ++i)
            {
                Sprite2DAnimating p = AnimatingSpritePool[i];

                // The first inactive sprite is reused; the pool is only grown when every sprite is
                // active.
                if (!p.bActive)
                {
                    sprite = p;
                    Logger.Assert(-1 == NoRecycleSprites.FindUniqueReference(sprite), "Recycled a no-recycle sprite");
                    break;
                }
            }


            // Never returns null: a full pool grows by one new instance.
            if (null == sprite)
            {
                sprite = (Sprite2DAnimating)Activator.CreateInstance(SpritePoolElementType);
                AnimatingSpritePool.Add(sprite);
            }

            //reset params
            sprite.Init(new Vector2(), new Vector2(1, 1), new Vector2(1, 0), Color.White, RenderCamera.ERenderPass.Default, 16, null, null, 0.0f, false, 1, 1);

            //reset callback
            sprite.bActive = true;
            // Visibility is turned back on, since StopAllAnimatingSprites may have left it off.
            sprite.bVisible = true;

            return sprite;
        }

        /// <summary>
        /// use this to spawn an animating sprite - sprites are stored in a pool and recycled.
        /// returns - NULL if no sprite is available (scene pool size is full)
        /// </summary>
        public Sprite2DAnimating SpawnAnimatingSprite(Vector2 location, Vector2 size, Vector2 xAxis, RenderCamera.ERenderPass renderPasses, uint layer, Material material, string texture, Color color, float animDuration, bool bLoop, int tilesX = 1, int tilesY = 1)
        {
            Sprite2DAnimating sprite = SpawnAnimatingSprite();
            sprite.Init(location, size, xAxis, color, renderPasses, layer, material, texture, animDuration, bLoop, tilesX, tilesY);
            return sprite;
        }

        /// <summary>
        /// spawns from a template struct - uses the default render passes
        /// </summary>
        /// <param name="location"></param>
        /// <param name="angle"></param>
        /// <param name="layer"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public Sprite2DAnimating SpawnAnimatingSprite(Vector2 location, float angle, uint layer, ref SimpleSpriteAnimationTemplate template)
        {
            // The angle is in radians; an angle of 0 gives xAxis (1, 0).
            Vector2 xAxis = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));

            Sprite2DAnimating sprite = SpawnAnimatingSprite(location, xAxis, layer, ref template);

            // NoPasses in the template falls back to the default passes.
            if (RenderCamera.ERenderPass.None != template.RenderPasses)
                sprite.RenderPasses = template.RenderPasses;
            else
                sprite.RenderPasses = RenderCamera.ERenderPass.Default;

            return sprite;
        }

        /// <summary>
        /// spawns from a template struct - uses the default render passes
        /// </summary>
        /// <param name="location"></param>
        /// <param name="xAxis"></param>
        /// <param name="layer"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public Sprite2DAnimating SpawnAnimatingSprite(Vector2 location, Vector2 xAxis, uint layer, ref SimpleSpriteAnimationTemplate template)
        {
            Sprite2DAnimating sprite = SpawnAnimatingSprite(location, template.Size, xAxis, template.RenderPasses, layer, template.Material, template.Texture, template.Color, template.AnimationDuration, template.bLooping);

            return sprite;
        }

        /// <summary>
        /// stops this object: making it active is *your* job
        /// </summary>
        /// <param name="spriteToStop"></param>
        public void StopAnimatingSprite(Sprite2DAnimating spriteToStop)
        {
            for (int i = 0; i < AnimatingSpritePool.Count; ++i)
            {
                Sprite2DAnimating sprite = AnimatingSpritePool[i];

                // Matches by reference or by SpriteGuid; only the first match is stopped.
                if (spriteToStop == sprite || sprite.SpriteGuid.Equals(spriteToStop.SpriteGuid))
                {
                    StopSprite(sprite);
                    return;
                }
            }
        }

        /// <summary>
        /// actually deletes the object - do not use unless you know what you are doing
        /// </summary>
        /// <param name="spriteToRemove"></param>
        public void RemoveAnimatingSprite(Sprite2DAnimating spriteToRemove)
        {
            for (int i = 0; i < AnimatingSpritePool.Count; ++i)
            {
                Sprite2DAnimating sprite = AnimatingSpritePool[i];

                if (spriteToRemove == sprite || sprite.SpriteGuid.Equals(spriteToRemove.SpriteGuid))
                {
                    // The removal does not keep order, so pool indices held elsewhere become
                    // invalid.
                    AnimatingSpritePool.RemoveNoOrder(i);
                    return;
                }
            }
        }

        /// <summary>
        /// debugging
        /// </summary>
        /// <param name="spriteToRemove"></param>
        /// <returns>whether or not the sprite is in the pool</returns>
        public bool IsInAnimatingSpritePool(Sprite2DAnimating spriteToRemove)
        {
            for (int i = 0; i < AnimatingSpritePool.Count; ++i)
            {
                Sprite2DAnimating sprite = AnimatingSpritePool[i];

                if (spriteToRemove == sprite || sprite.SpriteGuid.Equals(spriteToRemove.SpriteGuid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// goes through all animating sprites and deactivates them.. sets visible to false as well (so if you were going to spawn one again, you better instantiate visibility!
        /// </summary>
        public void StopAllAnimatingSprites()
        {
            for (int i = 0; i < AnimatingSpritePool.Count; ++i)
            {
                Sprite2DAnimating sprite = AnimatingSpritePool[i];

                // No-recycle sprites are skipped; StopSprite asserts against them.
                if (sprite.bActive && -1 == NoRecycleSprites.FindUniqueReference(sprite))
                {
                    StopSprite(sprite);
                }
            }
        }

        /// <summary>
        /// moves all animating sprites that are bActive at deltaTime. sprite will be deactivated automatically
        /// </summary>
        public void UpdateAnimatingSprites(float deltaTime)
        {
            //animating sprites
            //sprites are never removed from this array at runtime!
            for (int i = 0; i < AnimatingSpritePool.Count; ++i)
            {
                Sprite2DAnimating sprite = AnimatingSpritePool[i];

                if (sprite.bActive)
                {
                    // The update may clear bActive itself, which triggers StopSprite below.
                    sprite.Update(this, deltaTime);

                    // StopSprite fires OnFinished only while bActive is still true, so a sprite
                    // that deactivated itself gets no OnFinished call here.
                    if (!sprite.bActive)
                    {
                        StopSprite(sprite);
                    }
                }
            }

            // Batcher flags are refreshed after all sprites have been updated.
            SpriteBatcher.SetRenderFlags();
        }

        /// <summary>
        /// calls the sprite's on finished event first
        /// </summary>
        /// <param name="sprite"></param>
        private void StopSprite(Sprite2DAnimating sprite)
        {
            Logger.Assert(-1 == NoRecycleSprites.FindUniqueReference(sprite), "deactivating NoRecycleSprite");

            // OnFinished is called before Clear, so the callback still sees the sprite's state.
            if (sprite.bActive && null != sprite.OnFinished)
            {
                sprite.OnFinished(sprite, 0.0f, this);
            }

            sprite.Clear();
        }
        #endregion

        #region layer access funcs
        /// <summary>
        /// returns the queued (read/write) or render thread (read only) layer distances
        /// </summary>
        /// <returns></returns>
        public DynamicArray<float> GetLayerDistances()
        {
            // Thread ID 2 is treated as the render thread, which gets the read-only copy; every
            // other thread gets the queued table.
            if (ThreadHelpers.GetThreadID() == 2)
            {
                return RenderThreadLayerDistances;
            }

            return QueuedLayerDistances;
        }

        /// <summary>
        /// returns the queued (read/write) or render thread (read only) layer color transforms
        /// </summary>
        /// <returns></returns>
        public DynamicArray<Matrix> GetLayerColorTransforms()
        {
            // Same thread test as GetLayerDistances.
            if (ThreadHelpers.GetThreadID() == 2)
            {
                return RenderThreadLayerColorTransforms;
            }

            return QueuedLayerColorTransforms;
        }
        #endregion

        #region device reset stuff
        /// <summary>
        /// all scenes be reset because all cameras are being invalidated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void OnDeviceLost(object sender, EventArgs args)
        {
            // Iterates without InstancesMutex.
            foreach (Scene scene in AllScenes)
            {
                scene.OnGraphicsDeviceLost(sender, args);
            }
        }

        /// <summary>
        /// all scenes be reset because all cameras are being invalidated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void OnDeviceRestored(object sender, EventArgs args)
        {
            foreach (Scene scene in AllScenes)
            {
                scene.OnGraphicsDeviceRestored(sender, args);
            }
        }

        /// <summary>
        /// all scenes be reset because all cameras are being invalidated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnGraphicsDeviceLost(object sender, EventArgs args)
        {
            // The enabled state is saved per camera proxy index.
            CamerasEnabledBeforeReset.Count = 0;

            for (int i = 0; i < CameraProxies.Count; ++i)
            {
                CamerasEnabledBeforeReset.Add(CameraProxies[i].bEnabled);
                CameraProxies[i].bEnabled = false;
            }

            for (int i = 0; i < RenderCameras.Count; ++i)
            {
                RenderCameras[i].bEnabled = false;
            }

            foreach (RenderObject renderObject in this)
            {
                renderObject.OnGraphicsDeviceLost(sender, args);
            }
        }

        /// <summary>
        /// called on Main and Render thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnGraphicsDeviceRestored(object sender, EventArgs args)
        {
            // Only proxy flags are restored; the render cameras pick them up at the next
            // propagation.
            for (int i = 0; i < CameraProxies.Count && i < CamerasEnabledBeforeReset.Count; ++i)
            {
                CameraProxies[i].bEnabled = CamerasEnabledBeforeReset[i];
            }

            foreach (RenderObject renderObject in this)
            {
                renderObject.OnGraphicsDeviceRestored(sender, args);
            }
        }
        #endregion

    }
}
