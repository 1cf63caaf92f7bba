namespace GameWork.Streaming
{
    /// <summary>
    /// Outcome of asking a loader to prestream a file.
    /// </summary>
    public enum EPrestreamResult
    {
        /// <summary>
        /// Prestreaming was not performed by the ContentLoader.
        /// </summary>
        NoPrestream,
        /// <summary>
        /// Prestreaming is still ongoing.
        /// </summary>
        StillPrestreaming,
        /// <summary>
        /// Prestreaming has finished.
        /// </summary>
        PrestreamFinished
    }
}
