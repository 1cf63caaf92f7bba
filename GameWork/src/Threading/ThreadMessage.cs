/*
 * Defines the base message passed between threads, tagged with a type, source and destination, and
 * drains a queue of them through a caller-supplied handler. ProcessMessages dequeues until the
 * queue is empty, times each handler call and logs messages the handler rejects. It makes another
 * pass after any pass that handled something, stopping after a pass that handled none.
 */
using GameWork.Performance;

namespace GameWork.Threading
{
	/// <summary>
	/// Base class for messages being sent between threads via <see cref="SingleReaderSingleWriterObjectQueue{T}"/>.
	/// </summary>
    public class ThreadMessage
    {
        public delegate bool MsgProc(ThreadMessage msg);

        public int Source;
        public readonly int Destination;
        public readonly int MessageType;
        public bool bOptionalProcessing;

        /// <summary>
        /// Argument order is message type, then source, then destination.
        /// </summary>
        public ThreadMessage( int messageType, int source, int destination )
        {
            MessageType = messageType;
            Source = source;
            Destination = destination;
        }

        public virtual string GetName()
        {
            return GetType().Name;
        }

        public static bool ProcessMessages( SingleReaderSingleWriterObjectQueue<ThreadMessage> Q, MsgProc ProcessMessage)
        {
            bool bQueueWasNonEmpty = false;
            bool bProcessMoreMessages = false;

            int messageCounter = 0;
            PerformanceWarningTimer perfTimer = new PerformanceWarningTimer(0.1f);

            do
            {
                bProcessMoreMessages = false;
                while (Q.HasItems)
                {
                    var message = Q.Dequeue();
                    perfTimer.Start("ProcessMessage - " + message.GetType(), 0.1f);
                    bool bProcessed = ProcessMessage(message);
                    perfTimer.Stop();
                    // A false return from the handler means the message was not handled; optional
                    // messages are only logged, others are reported as failures.
                    if (bProcessed)
                    {
                        bProcessMoreMessages = true;
                    }
                    else if (message.bOptionalProcessing)
                    {
                        // Don't assert for optional messages, if we're going to drop them on the floor.
                        Logger.Log("Optional message not processed:\n" + message.GetName());
                    }
                    else
                    {
                        Logger.LogFailure("Message was not handled:\n" + message.GetName(), false);
                    }
                    ++messageCounter;
                }
                // If the previous call put something in the Q, we should consume it now.
                bQueueWasNonEmpty |= bProcessMoreMessages;
            } while (bProcessMoreMessages);

            // True only when at least one message was handled, so a queue holding only unhandled
            // messages gives false.
            return bQueueWasNonEmpty;
        }

    }
}
