namespace GameWork.Threading
{
    /// <summary>
    /// A thread message sending object - can send messages to anyone (and can receive replies)
    /// </summary>
    public interface IThreadMessageSender
    {
        /// <summary>
        /// The ID lets replies find their way back.
        /// </summary>
        int GetSenderID();
        string GetSenderName();
    }
}
