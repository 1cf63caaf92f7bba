namespace GameWork.Threading
{
    /// <summary>
    /// Game Thread ID for message identification
    /// </summary>
    public enum EThreadID
    {
        /// <summary>
        /// Used to tag messages by thread. NumGameWorkThreads must stay last.
        /// </summary>
        Unknown,
        Simulation,
        Render,
        UI,
        Input,
        Network,
        PassDataToRenderThread,
		ContentStreaming,
		Twitch,

        NumGameWorkThreads
    }
}
