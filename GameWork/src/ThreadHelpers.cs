/*
 * Gives each engine thread a small integer ID, stored in a named thread-local data slot, and waits
 * on sets of handles with a warning for any wait that runs long.
 */
using System;
using System.Threading;

namespace GameWork
{
namespace Threading
{
    /// <summary>
    /// Helper code for using threads
    /// </summary>
    public static class ThreadHelpers
    {
        /// <summary>
        /// A reference wrapper, so the thread slot holds the shared list entry whose ID equals its
        /// index.
        /// </summary>
        class ThreadIDEntry
        {
            public int ID;

            public ThreadIDEntry( int id )
            {
                ID = id;
            }
        };

        #region Member Variables
        static DynamicArray<ThreadIDEntry>   ThreadIDs = new DynamicArray<ThreadIDEntry>();
        /// <summary>
        /// Names are built once and reused. Each keeps the total from the first call that created
        /// it, e.g. "waitEvent 0 of 3" even when a later call passes 5 handles.
        /// </summary>
        static DynamicArray<string>          WaitAssertionNames = new DynamicArray<string>( 20 );
        #endregion

        #region Thread Methods
        /// <summary>
        /// Waits on the handles one at a time in array order. Each wait is timed against 0.1 s and
        /// warned about if it runs longer.
        /// </summary>
        public static void WaitAll( WaitHandle[] waitEvents )
        {
            while( WaitAssertionNames.Count < waitEvents.Length )
            {
                WaitAssertionNames.Add( "waitEvent " + WaitAssertionNames.Count + " of " + waitEvents.Length );
            }

            for( int waitEventIndex = 0; waitEventIndex < waitEvents.Length; ++waitEventIndex )
            {
                Performance.PerformanceWarningTimer Timer = new Performance.PerformanceWarningTimer( WaitAssertionNames[ waitEventIndex ], 0.1f );

                waitEvents[ waitEventIndex ].WaitOne();

                Timer.Stop();
            }
        }
        /// <summary>
        /// Also raises the calling thread to Highest priority. The list grows to ID+1 entries,
        /// filling every gap; it is locked, since engine threads make their first calls at once.
        /// </summary>
        public static void SetThreadID( int ID )
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;     // so all the background threads don't compete with frame rate

            ThreadIDEntry entry;
            lock( ThreadIDs )
            {
            if( ID >= ThreadIDs.Count )
            {
                int firstUninitializedIndex = ThreadIDs.Count;

                // Growing Count to ID + 1 and filling every new slot means IDs may be set out of
                // order, e.g. ID 3 first creates entries 0 through 3.
                ThreadIDs.Count = ID + 1;
                for( int i = firstUninitializedIndex; i < ThreadIDs.Count; ++i )
                {
                    ThreadIDs[ i ] = new ThreadIDEntry( i );
                }
            }
            entry = ThreadIDs[ ID ];
            }

            // The slot is shared by name across threads, and each thread stores its own entry in
            // it.
            LocalDataStoreSlot NamedSlot = Thread.GetNamedDataSlot( "ThreadID" );
            if( NamedSlot == null )
            {
                NamedSlot = Thread.AllocateNamedDataSlot( "ThreadID" );
            }
            Thread.SetData( NamedSlot, entry );
        }
        /// <summary>
        /// Reads the entry stored by SetThreadID. During unit testing, a thread that never set one
        /// gets -1 instead of an assertion.
        /// </summary>
        public static int GetThreadID()
        {
            LocalDataStoreSlot NamedSlot = Thread.GetNamedDataSlot( "ThreadID" );
            Logger.Assert( null != NamedSlot, "Every thread must assign a ThreadID to local storage using GameWork.Threading.ThreadHelpers.SetThreadID()", false );

            object ID = Thread.GetData( NamedSlot );
            if( ID == null && EngineGlobalSettings.bUnitTesting )
            {
                return -1;
            }
            Logger.Assert( null != ID, "ThreadID slot data missing", false );
            Logger.Assert( ID.GetType() == typeof( ThreadIDEntry ), "ThreadID slot data is incorrect type", false );

            return ( (ThreadIDEntry) ID ).ID;
        }
        #endregion
    }
}
}
