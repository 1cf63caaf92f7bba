using System.Threading;

namespace GameWork.Threading
{
    /// <summary>
    /// A threaded control proxy provides a presentation of a threaded control object to other objects
    /// </summary>
    public abstract class ThreadedControlProxy
    {
        /// <summary>
        /// The last assigned ID
        /// </summary>
        private static int LastAssignedID = -1;

        /// <summary>
        /// A mutex confirming thread safety of the creation process
        /// </summary>
        protected static Mutex CreationMutex = new Mutex();

        /// <summary>
        /// The ID of this threaded control proxy
        /// </summary>
        public readonly int ID;
        /// <summary>
        /// The thread that ran the constructor, recorded once and never changed afterwards.
        /// </summary>
        public readonly int OwningThreadID;

        /// <summary>
        /// Constructs a new proxy
        /// </summary>
        public ThreadedControlProxy()
        {
            CreationMutex.WaitOne();
            // Read, increment and store happen under the mutex so concurrent constructors never
            // share an ID; starting from -1, the first proxy gets 0, the next 1.
            ID = LastAssignedID = LastAssignedID + 1;
            OwningThreadID = ThreadHelpers.GetThreadID();
            // Released on the same thread that acquired it, as a Mutex requires.
            CreationMutex.ReleaseMutex();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ThreadedControlProxy()
        {
        }

        /// <summary>
        /// Propagates a threaded control object to this proxy
        /// </summary>
        /// <param name="o">The object to propagate</param>
        public virtual void Propagate(IThreadedControlObject o)
        {
        }
    }
}
