/*
 * Render targets are described by value parameters on the game thread, and each proxy is
 * registered in a static list guarded by one mutex. Creation and deletion requests are queued as
 * parameter copies under a second mutex. ProcessRenderTargetCreationAndDeletion later drains both
 * queues, handing each copy to RenderTargetObject with the graphics device. Constructors register
 * the proxy and then queue its creation. Destroy queues deletion and then unregisters, and the
 * finalizer calls Destroy when that was skipped.
 */
using System;
using System.Linq;
using System.Threading;
using GameWork;
using GameWork.Types;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Runtime.CompilerServices;

namespace GameWork.Graphics
{
    /// <summary>
    /// Copied by value into the queues, so each queued request keeps the values the proxy had when
    /// it was queued.
    /// </summary>
    public struct RenderTargetCreationParameters
    {
        public int ResolutionX;
        public int ResolutionY;
        public SurfaceFormat Format;
        /// <summary>
        /// The name-only constructor leaves this at 0, while the sized constructor defaults it to
        /// 1; IsEqualTo compares it.
        /// </summary>
        public int SampleCount;
        public string Name;
        /// <summary>
        /// Because IsEqualTo also compares this ID, two separately constructed proxies with the
        /// same name and size still differ.
        /// </summary>
        public int RenderTargetID;
        /// <summary>
        /// True only from the name-only constructor, whose zero resolution follows the window.
        /// </summary>
        public bool bRenderToBackBuffer;

        /// <summary>
        /// Ignores bRenderToBackBuffer; Name must be non-null or this throws.
        /// </summary>
        public bool IsEqualTo ( RenderTargetCreationParameters b )
        {
            return ResolutionX == b.ResolutionX &&
                ResolutionY == b.ResolutionY &&
                Format == b.Format &&
                Name.Equals ( b.Name ) &&
                RenderTargetID == b.RenderTargetID &&
                SampleCount == b.SampleCount;
        }
    }

    /// <summary>
    /// Game-thread handle to a render target; actual creation and deletion are queued for
    /// ProcessRenderTargetCreationAndDeletion on the device thread.
    /// </summary>
    public class RenderTargetControlProxy
    {
        /// <summary>
        /// Shared by all proxies and only changed through Interlocked.Increment.
        /// </summary>
        private static int NextRenderTargetID = 0;
        private static DynamicArray<RenderTargetControlProxy> RenderTargets = new DynamicArray<RenderTargetControlProxy>();
        private static Mutex MasterListMutex = new Mutex();

        /// <summary>
        /// Guards both request queues and is separate from MasterListMutex, so queuing never waits
        /// on a registry scan.
        /// </summary>
        private static Mutex CreationDeletionMutex = new Mutex();
        private static DynamicArray<RenderTargetCreationParameters> RenderTargetsToCreate = new DynamicArray<RenderTargetCreationParameters> ( 16 );
        private static DynamicArray<RenderTargetCreationParameters> RenderTargetsToDelete = new DynamicArray<RenderTargetCreationParameters> ( 16 );

        /// <summary>
        /// Set only inside the constructors; the queues and lookups read copies of it.
        /// </summary>
        public readonly RenderTargetCreationParameters Parameters;

        private bool bDestroyed = false;

        public Vector2 GetResolution ()
        {
            // Zero width means size follows the window (or 1x1 in the editor), as set by the
            // name-only constructor.
            if ( Parameters.ResolutionX != 0 )
                return new Vector2 ( Parameters.ResolutionX, Parameters.ResolutionY );

            return EngineGlobalSettings.bEditor ? new Vector2 ( 1, 1 ) : GraphicsHelpers.GetWindowDimensions ();
        }

        public RenderTargetControlProxy ( String name )
        {
            Parameters.Name = name;
            Parameters.ResolutionX = 0;
            Parameters.ResolutionY = 0;
            Parameters.Format = SurfaceFormat.Color;
            // IDs start at 1 and are unique across threads.
            Parameters.RenderTargetID = Interlocked.Increment ( ref NextRenderTargetID );
            Parameters.bRenderToBackBuffer = true;

            // Registering before queuing creation lets GetRenderTarget find the proxy as soon as
            // the constructor returns.
            AddToMasterList ();

            TriggerRenderTargetCreation ();
        }

        public RenderTargetControlProxy ( String name, int resolutionX, int resolutionY, SurfaceFormat format, int msaaSampleCount=1 )
        {
            Parameters.Name = name;
            Parameters.ResolutionX = resolutionX;
            Parameters.ResolutionY = resolutionY;
            Parameters.Format = format;
            Parameters.SampleCount = msaaSampleCount;
            Parameters.RenderTargetID = Interlocked.Increment ( ref NextRenderTargetID );
            Parameters.bRenderToBackBuffer = false;

            AddToMasterList ();

            TriggerRenderTargetCreation ();
        }

        public void Destroy ()
        {
            // The deletion request is queued before the proxy leaves the registry; the device-side
            // object goes only at the next processing call.
            TriggerRenderTargetDestruction ();

            MasterListMutex.WaitOne ();
            ArrayHelpers.RemoveUniqueReference ( RenderTargets, this );
            MasterListMutex.ReleaseMutex ();

            // Set last, so the finalizer's check sees a proxy as destroyed only after both steps
            // have run.
            bDestroyed = true;
        }

        /// <summary>
        /// Finalizer safety net: logs, then queues deletion from the finalizer thread.
        /// </summary>
        ~RenderTargetControlProxy ()
        {
            if ( bDestroyed == false )
            {
                // Runs on the finalizer thread, so the deletion it queues is still handled by the
                // next processing call.
                Logger.LogFailure ( "RenderTarget " + Parameters.Name + " was not destroyed" );
                Destroy ();
            }
        }

        private void AddToMasterList ()
        {
            MasterListMutex.WaitOne ();
            RenderTargets.Add ( this );
            MasterListMutex.ReleaseMutex ();
        }

        public static RenderTargetControlProxy GetRenderTarget ( String name )
        {
            // Lookup takes the first case-insensitive name match, so duplicate names shadow later
            // targets.
            Logger.Assert ( ThreadHelpers.GetThreadID () != (int)EThreadID.Render, "Should not be accessing RenderTargetControlProxies from rendering thread" );

            // The lock is held for the whole scan, so proxies being added or removed wait until it
            // ends.
            MasterListMutex.WaitOne ();

            RenderTargetControlProxy rtProxy = null;
            for ( int i = 0; i < RenderTargets.Count; ++i )
            {
                if ( StringHelpers.AreStringsEqualIgnoreCase ( name, RenderTargets [ i ].Parameters.Name ) )
                {
                    rtProxy = RenderTargets [ i ];
                    break;
                }
            }
            MasterListMutex.ReleaseMutex ();

            // Null when no registered name matches.
            return rtProxy;
        }

        private void TriggerRenderTargetCreation ()
        {
            CreationDeletionMutex.WaitOne ();
            // A copy of Parameters is queued, so the proxy itself is not touched during
            // processing.
            RenderTargetsToCreate.Add ( Parameters );
            CreationDeletionMutex.ReleaseMutex ();
        }

        private void TriggerRenderTargetDestruction ()
        {
            CreationDeletionMutex.WaitOne ();
            RenderTargetsToDelete.Add ( Parameters );
            CreationDeletionMutex.ReleaseMutex ();
        }

        /// <summary>
        /// Creates before deleting, so a target created and destroyed in the same batch is created
        /// then destroyed.
        /// </summary>
        public static void ProcessRenderTargetCreationAndDeletion ( GraphicsDevice device )
        {
            CreationDeletionMutex.WaitOne ();

            // Creation needs the device, but deletion is looked up from the parameters alone.
            for ( int i = 0; i < RenderTargetsToCreate.Count; ++i )
                RenderTargetObject.CreateRenderTarget ( device, RenderTargetsToCreate [ i ] );
            // Resetting Count empties the queue in place, ready for the next batch.
            RenderTargetsToCreate.Count = 0;

            for ( int i = 0; i < RenderTargetsToDelete.Count; ++i )
                RenderTargetObject.DestroyRenderTarget ( RenderTargetsToDelete [ i ] );
            RenderTargetsToDelete.Count = 0;

            // The lock covers every device call above, so constructors and Destroy on other
            // threads block until processing finishes.
            CreationDeletionMutex.ReleaseMutex ();
        }
    }
}
