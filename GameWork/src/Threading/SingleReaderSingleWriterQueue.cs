/*
 * Two fixed-capacity ring buffers, one for reference types and one for value types, pass items
 * from one producer thread to one consumer thread without locks. Only the writer advances
 * WriteIndex and only the reader advances ReadIndex, each after a memory barrier so slot contents
 * are visible before the index moves. One array slot is always left empty, so equal indices mean
 * empty and WriteIndex one step behind ReadIndex means full. Enqueue on a full queue drops the
 * item silently, and Dequeue on an empty queue returns null or default.
 */
using System.Threading;

namespace GameWork.Threading
{
    /** This queue is completely lockfree when there are only one thread reading and one thread writing. Other threads cannot use these functions.
      * The point here is to perform no interlocks. Instead we strictly forbid inappropriate thread access to the single reader part, and single writer part.
      */

    public class SingleReaderSingleWriterObjectQueue<T> where T : class
    {
        public SingleReaderSingleWriterObjectQueue(int fixedCapacity)
        {
            // Example: a capacity of 4 gives 5 slots; indices run from 0 to 4 and wrap through the
            // modulo.
            ArraySize = fixedCapacity + 1;// we burn a slot to ensure we cannot write onto read ptr
            QueueArray = new T[ArraySize];
        }

        /*! Nullify queue items, and reset indices.
         * Nobody should be involved in this queue during this function. Use as raw reset.
         */

        public void Empty()
        {
            // Clears every slot so the array keeps no references to old items.
            for (int i = 0; i < QueueArray.Length; i++)
            {
                QueueArray.SetValue(null, i);
            }
            ReadIndex = WriteIndex = 0;
        }

        /*! Get the lowest priority item on the queue without removing it. This should be used by the thread reading from the queue.
         */

        public T PeekItem()
        {
            // No emptiness check is made. Dequeue, Empty and the constructor leave vacated slots
            // null, so on an empty queue this returns null.
            return QueueArray[ReadIndex];
        }

        /*! Remove and return the lowest priority item on the queue. This function must be used by the same thread that consumes items.
         */
        public T Dequeue()
        {
            if(NumItems == 0)
            {
                return null;
            }

            var item = QueueArray[ReadIndex];
            // Clearing the slot drops the queue's reference to the item, so the item is no longer
            // held by the queue.
            QueueArray.SetValue(null, ReadIndex);
            Thread.MemoryBarrier(); // reader must have stopped reading from ReadIndex location before we increment it
            ReadIndex = (ReadIndex + 1) % ArraySize;

            return item;
        }

        /*! This function can be called concurrently with the reader and writer.
         */

        public int NumItems
        {
            get
            {
                // Each index is read once into a local, so the result comes from one snapshot even
                // while the other thread moves them. Example with ArraySize 5: write 1 and read 3
                // gives 5 - 3 + 1 = 3 items; write 3 and read 1 gives 2.
                var writeIndex = WriteIndex;
                var readIndex = ReadIndex;
                if (writeIndex < readIndex)
                {
                    return ArraySize - readIndex + writeIndex;
                }
                else
                {
                    return writeIndex - readIndex;
                }
            }
        }

        /*! This function is inherently thread safe */

        public bool HasItems
        {
            get
            {
                return ReadIndex != WriteIndex;
            }
        }

        /// <summary>
        /// For the writer thread only. When IsFull is true the item is discarded with no signal, so
        /// a caller that must not lose items has to check IsFull first.
        /// </summary>
        public void Enqueue(T item)
        {
            if (!IsFull)
            {
                QueueArray[WriteIndex] = item;
                Thread.MemoryBarrier(); // guarantee the write is finished before calling the reader, which is on a different thread.
                WriteIndex = (WriteIndex + 1) % ArraySize;
            }
        }

        public bool IsFull
        {
            get
            {
                // Full when advancing WriteIndex would land on ReadIndex. Example with ArraySize
                // 5: read 0 and write 4 gives (4 + 1) % 5 = 0, so the queue is full with 4 items.
                return ((WriteIndex + 1) % ArraySize == ReadIndex);
            }
        }

        /// <summary>
        /// One less than the array length because of the slot that is always left empty.
        /// </summary>
        public int Capacity
        {
            get { return ArraySize - 1; }
        }

        private volatile T[] QueueArray;
        private int ArraySize;
        /// <summary>
        /// The indices are volatile so each thread sees the other's latest value. Each index is
        /// written by only one side.
        /// </summary>
        private volatile int ReadIndex;
        private volatile int WriteIndex;
    }

    /////////////////////////////////////////////////// value type queue

    public class SingleReaderSingleWriterValueQueue<T> where T : struct
    {
        /// <summary>
        /// Same layout and thread rules as the object queue, with items passed by ref to Enqueue
        /// and copied into their slot.
        /// </summary>
        public SingleReaderSingleWriterValueQueue(int fixedCapacity)
        {
            ArraySize = fixedCapacity + 1;// we burn a slot to ensure we cannot write onto read ptr
            QueueArray = new T[ArraySize];
        }

        /*! Reset indices.
         * Nobody should be involved in this queue during this function. Use as raw reset.
         */

        public void Empty()
        {
            // Unlike the object queue, this only resets the indices and leaves old values in the
            // array.
            ReadIndex = WriteIndex = 0;
        }

        /*! Get the lowest priority item on the queue without removing it. This should be used by the thread reading from the queue.
         */

        public T PeekItem()
        {
            return QueueArray[ReadIndex];
        }

        /*! Remove and return the lowest priority item on the queue. This function must be used by the same thread that consumes items.
         */

        public T Dequeue()
        {
            if (NumItems == 0)
            {
                // default(T) looks the same as a stored default value, so use HasItems or NumItems
                // to tell an empty queue apart.
                return default(T);
            }

            T item = QueueArray[ReadIndex];
            QueueArray[ReadIndex] = default(T);
            Thread.MemoryBarrier(); // reader must have stopped reading from ReadIndex location before we increment it
            ReadIndex = (ReadIndex + 1) % ArraySize;

            return item;
        }

        /*! This function can be called concurrently with the reader and writer.
         */

        public int NumItems
        {
            get
            {
                var writeIndex = WriteIndex;
                var readIndex = ReadIndex;
                if (writeIndex < readIndex)
                {
                    return ArraySize - readIndex + writeIndex;
                }
                else
                {
                    return writeIndex - readIndex;
                }
            }
        }

        /*! This function is inherently thread safe */

        public bool HasItems
        {
            get
            {
                return ReadIndex != WriteIndex;
            }
        }

        public void Enqueue(ref T item)
        {
            if (!IsFull)
            {
                // The struct is copied into the slot, so later changes to the caller's variable do
                // not reach the queue.
                QueueArray[WriteIndex] = item;
                Thread.MemoryBarrier(); // guarantee the write is finished before calling the reader, which is on a different thread.
                WriteIndex = (WriteIndex + 1) % ArraySize;
            }
        }

        public bool IsFull
        {
            get
            {
                return ((WriteIndex + 1) % ArraySize == ReadIndex);
            }
        }

        public int Capacity
        {
            get { return ArraySize - 1; }
        }

        private volatile T[] QueueArray;
        private int ArraySize;
        private volatile int ReadIndex;
        private volatile int WriteIndex;
    }
} // namespace
