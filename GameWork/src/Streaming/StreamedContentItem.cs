using System;

namespace GameWork.Streaming
{
    /// <summary>
    /// Single streamed item in the content authority
    /// </summary>
    internal struct StreamedContentItem
    {
        /// <summary>
        /// Name identifies the item uniquely. LoadingContext carries a drive path or prefix.
        /// </summary>
        public string Name;
        // Unique name of the item
        public object ContentItem;
        // Live content item
        public EContentStreamingStatus Status;  // NoSerialize
        // Status of the content
        public EContentType Type;
        // The type of content stored here
        public string LoadingContext;         // Additional added context for loading (such as whether accessing a file requires a drive path, whether a prefix)
    }
}
