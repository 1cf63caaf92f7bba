using System;
using System.Threading;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Threading;
using GameWork.Types;

namespace GameWork.Graphics
{
    /// <summary>
    /// Game-thread side of a render object. Creation and destruction are queued per owning thread,
    /// and the render thread applies them to the Scene.
    /// </summary>
    [NonDuplicatable()]
    public abstract class RenderControlProxy : ThreadedControlProxy
    {
        /// <summary>
        /// Adding per-thread sets to the list takes the write lock. Appending entries to a set
        /// also takes the write lock, because the render thread empties the sets under the read
        /// lock and a finalizer may append to another thread's slot.
        /// </summary>
        private static MultiReadSingleWriteController ArrayAccessController = new MultiReadSingleWriteController(false);
        protected class ProxyAddDeleteSet
        {
            public DynamicArray<Entry> ProxiesToAdd = new DynamicArray<Entry>();
            public DynamicArray<Entry> ProxiesToDelete = new DynamicArray<Entry>();

            public struct Entry
            {
                public RenderControlProxy Proxy;
                public Scene Scene;

                public Entry(RenderControlProxy proxy, Scene scene)
                {
                    Proxy = proxy;
                    Scene = scene;
                }
            }
        }

        /// <summary>
        /// The list is indexed by OwningThreadID; each entry holds that thread's pending additions
        /// and deletions.
        /// </summary>
        private static DynamicArray<ProxyAddDeleteSet> AddDeleteSets = new DynamicArray<ProxyAddDeleteSet>();

        // Don't save
        protected static int UniqueNumber;

        public bool bVisible = true;
        public bool bUIcoordinates;
        public Matrix Transform = Matrix.Identity;
        public RenderFlags RenderFlags;

        // Don't save
        protected Scene Scene; // hmmm this is very important and yet I also want to change a proxy's scene sometimes, like perhaps with the editor it should be a different scene entirely?  Probably makes the most sense to add it to one, then if it is remove it first, then add to new scene.
        public string Name;
        
        public abstract ThreadedRenderObject CreateRenderObject();

        // Should NOT save, only used by render thread
        private ThreadedRenderObject ControlledObject;
        private bool bDestroyed;

        public RenderControlProxy(Scene scene)
        {
            Scene = scene;
            // Interlocked keeps the generated default names unique when proxies are created on
            // several threads at once.
            Name = Interlocked.Increment(ref UniqueNumber).ToString();
            RenderFlags.InitDefaults();

            // In unit tests, we should not create the render thread object (rendering is handled on a different thread)
            if(!EngineGlobalSettings.bUnitTesting)
            {
                CreateRenderThreadObject();
            }
        }
        public RenderControlProxy(Scene scene, string debugName)
        {
            Scene = scene;
            Name = debugName;
            RenderFlags.InitDefaults();

            // In unit tests, we should not create the render thread object (rendering is handled on a different thread)
            if(!EngineGlobalSettings.bUnitTesting)
            {
                CreateRenderThreadObject();
            }
        }
        public Scene GetScene()
        {
            return Scene;
        }
        public virtual void SetScene(Scene scene)
        {
            if (scene == Scene)
            {
                return;
            }
            // The old registration is queued for deletion first. bDestroyed is then cleared so the
            // proxy can be registered again with the new scene.
            Destroy();
            bDestroyed = false;
            Scene = scene;

            // In unit tests, we should not create the render thread object (rendering is handled on a different thread)
            if (Scene != null && !EngineGlobalSettings.bUnitTesting)
            {
                CreateRenderThreadObject();
            }
        }
        protected void CreateRenderThreadObject()
        {
            // Thread ids outside 0..100 are rejected so one bad id cannot grow AddDeleteSets
            // without bound.
            if (OwningThreadID < 0 || OwningThreadID > 100)
            {
                throw new Exception("Invalid OwningThreadID: " + OwningThreadID);
            }
            // The count is checked again inside the write lock, since another thread may have
            // grown the list between the first check and taking the lock.
            if (AddDeleteSets.Count < OwningThreadID + 1)
            {
                ArrayAccessController.BeginWrite(this);
                while (AddDeleteSets.Count < OwningThreadID + 1)
                {
                    AddDeleteSets.Add(new ProxyAddDeleteSet());
                }
                ArrayAccessController.FinishWrite(this);
            }
                            
            ArrayAccessController.BeginWrite(this);
            // The Scene is captured in the entry at queue time, so a later SetScene does not
            // change where this addition goes.
            AddDeleteSets[OwningThreadID].ProxiesToAdd.Add(new ProxyAddDeleteSet.Entry(this, Scene));
            ArrayAccessController.FinishWrite(this);
        }
        /// <summary>
        /// Proxies that were never destroyed explicitly still queue their removal when they are
        /// finalized.
        /// </summary>
        ~RenderControlProxy()
        {
            if (!bDestroyed)
            {
                Destroy();
            }
        }

        public virtual void Destroy()
        {
            // In unit tests, all our operations are single-theaded, so it's very easy to do. Don't defer anything.
            if(!EngineGlobalSettings.bUnitTesting && Scene != null)
            {
                ArrayAccessController.BeginWrite(this);
                // This assumes CreateRenderThreadObject has already made the slot for
                // OwningThreadID.
                AddDeleteSets[OwningThreadID].ProxiesToDelete.Add(new ProxyAddDeleteSet.Entry(this, Scene));
                ArrayAccessController.FinishWrite(this);
            }
            bDestroyed = true;
        }

        /// <summary>
        /// Copies game-thread state into the render object. The render object is remembered in
        /// ControlledObject, which is touched only by the render thread.
        /// </summary>
        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);
            ThreadedRenderObject ro = (ThreadedRenderObject)o;
            ro.bVisible = bVisible;
            ro.bUIcoordinates = bUIcoordinates;
            ro.RenderFlags = RenderFlags;
            ro.Transform = Transform;
            ro.Name = Name;

            ControlledObject = ro;
        }
        public bool IsDestroyed()
        {
            return bDestroyed;
        }

        /// <summary>
        /// An existing dest Material is reused and overwritten rather than replaced, so the render
        /// side avoids allocating each frame. A null src clears dest.
        /// </summary>
        public static void PropagateMaterial(Material src, ref Material dest)
        {
            if (null == src)
            {
                dest = null;
                return;
            }
            if (null == dest)
            {
                dest = new Material();
            }
            dest.CopyFrom(src);
        }

        public static void ProcessAddition(ControlProxyManager Mgr)
        {
            Scene manager = (Scene)Mgr;
            ArrayAccessController.BeginRead();
            // Additions from every thread are applied in thread-index order, and each set is then
            // emptied, keeping its storage for reuse.
            for (int threadNum = 0; threadNum < AddDeleteSets.Count; threadNum++)
            {
                ProxyAddDeleteSet threadSet = AddDeleteSets[threadNum];
                for (int nextProxy = 0; nextProxy < threadSet.ProxiesToAdd.Count; nextProxy++)
                {
                    ProxyAddDeleteSet.Entry entry = threadSet.ProxiesToAdd[nextProxy];
                    Logger.Assert(null != entry.Scene, entry.Proxy.Name, false);
                    entry.Scene.AddProxy(entry.Proxy);
                }
                threadSet.ProxiesToAdd.Count = 0;
            }
            ArrayAccessController.FinishRead();
        }
        public static void ProcessDeletion(ControlProxyManager Mgr)
        {
            Scene manager = (Scene)Mgr;
            ArrayAccessController.BeginRead();

            for (int threadNum = 0; threadNum < AddDeleteSets.Count; threadNum++)
            {
                ProxyAddDeleteSet threadSet = AddDeleteSets[threadNum];
                for (int nextProxy = 0; nextProxy < threadSet.ProxiesToDelete.Count; nextProxy++)
                {
                    ProxyAddDeleteSet.Entry entry = threadSet.ProxiesToDelete[nextProxy];
                    // Entries are removed from the scene recorded when Destroy ran, which may
                    // differ from the current Scene.
                    entry.Scene.RemoveProxy(entry.Proxy);
                }
                threadSet.ProxiesToDelete.Count = 0;
            }
            ArrayAccessController.FinishRead();
        }
    }
}
