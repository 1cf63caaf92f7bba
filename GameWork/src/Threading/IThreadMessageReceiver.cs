namespace GameWork.Threading
{
    /// <summary>
    /// A thread message receiving object - can receive and genereate thread-safe messages
    /// </summary>
    public interface IThreadMessageReceiver
    {
        /// <summary>
        /// The ID identifies the receiver. The receiving queue is set from outside.
        /// </summary>
        int GetReceiverID();
        string GetReceiverName();
        void SetReceivingQueue(ThreadMessageQueue Q);
    }
}
