namespace GameWork.Streaming
{
    /// <summary>
    /// The item that is loaded
    /// </summary>
    internal struct ContentFulfillment
    {
        /// <summary>
        /// Links a loaded item back to the request it answers.
        /// </summary>
        public ContentRequest Identifier;
        // Requested item
        public object ContentItem;
    }
}
