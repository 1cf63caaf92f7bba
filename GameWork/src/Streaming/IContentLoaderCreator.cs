namespace GameWork.Streaming
{
    /// <summary>
    /// A content loader creator interface to generate content loaders for the content manager.
    /// </summary>
    public interface IContentLoaderCreator
    {
        /// <summary>
        /// Creates a loader keyed by name.
        /// </summary>
        IContentLoader CreateLoader(string name);
    }
}
