using System.Threading;

namespace GameWork.Threading
{
    // one person can write or many people can read
    class MultiReadSingleWriteController
    {
        public MultiReadSingleWriteController(bool in_bSleepWhenWaitingOnWrite)
        {
            bSleepWhenWaitingOnWrite = in_bSleepWhenWaitingOnWrite;
        }


        //assumptions: multiple readers, and 1 thread that writes.
        volatile int ReaderCount;
        volatile int WriterCount;
        bool bSleepWhenWaitingOnWrite = false;

        /// <summary>
        /// Readers first announce themselves and then check for a writer. If a writer is active
        /// they withdraw and spin until it leaves, so a waiting writer is never blocked by a reader
        /// that is itself waiting.
        /// </summary>
        public void BeginRead()
        {
            Interlocked.Increment(ref ReaderCount);
            Thread.MemoryBarrier();

            while(WriterCount > 0)
            {
                Interlocked.Decrement(ref ReaderCount);
                while (WriterCount > 0)
                {
                    if (bSleepWhenWaitingOnWrite)
                    {
                        // Sleep(0) only yields the rest of the time slice; without the flag the
                        // reader spins hot.
                        Thread.Sleep(0);
                    }
                }
                Interlocked.Increment(ref ReaderCount);
                Thread.MemoryBarrier();
            }
            Thread.MemoryBarrier();
        }

        public void FinishRead()
        {
            Thread.MemoryBarrier();
            Interlocked.Decrement(ref ReaderCount);            
        }

        object Writer = null;
        /// <summary>
        /// Writers first take ownership of Writer with CompareExchange, so only one thread gets
        /// past this loop until FinishWrite clears it.
        /// </summary>
        public void BeginWrite(object writer)
        {
            //first, lock out other writers.  you can get rid of all the other writers if you like, and lock out the readers
            while (Interlocked.CompareExchange(ref Writer, writer, null) != null)
            {
                //nothing to do.
            }

            Interlocked.Increment(ref WriterCount);    //no other writers allowed
            Thread.MemoryBarrier();

            //note:  this forces single writer on this object, and that's what we want.
            while (ReaderCount > 0 || WriterCount > 1)
            {
                unchecked
                {
                    Interlocked.Decrement(ref WriterCount);
                }
                while (ReaderCount > 0 || WriterCount > 1)
                {                    
                }
                Interlocked.Increment(ref WriterCount);    //no other writers allowed
                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// The same writer object passed to BeginWrite must be passed here, or the ownership
        /// exchange leaves Writer set and later writers spin for ever.
        /// </summary>
        public void FinishWrite(object writer)
        {
            Thread.MemoryBarrier();

            Logger.Assert(writer == Writer, "reentrancy in MultiReadSingleWriteController.BeginRead");

            object lastWriter = Interlocked.CompareExchange(ref Writer, null, writer);
            Logger.Assert(lastWriter == writer, "Hmm. reentrancy in MultiReadSingleWriteController.BeginRead");

            unchecked
            {
                Interlocked.Decrement(ref WriterCount);
            }
        }

    }
}
