namespace GameWork.Threading
{
    /// <summary>
    /// Threaded control objects can receive events coming from a separate thread
    /// </summary>
    public interface IThreadedControlObject
    {
        /// <summary>
        /// GetID identifies the object. Destroy tears it down.
        /// </summary>
        int GetID();
        void Destroy();
    }
}
