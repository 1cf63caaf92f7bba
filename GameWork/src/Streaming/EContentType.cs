namespace GameWork.Streaming
{
    /// <summary>
    /// This enum allows our asset system to know what type of object we will be streaming
    /// </summary>
    public enum EContentType
    {
        Invalid,
        Effect,         // XNA-type
        Texture,        //  XNA-type
        Sound,          // XNA-type
        Model,          // XNA-type
        Song,           // XNA-type
        Font,           // Bitmap font

        /// <summary>
        /// Archive is used loosely and may hold a list of file paths.
        /// </summary>
        Archive,        // Not actually *quite* true... could have an Archive of file paths, but...
        GameAsset,      // Actual game asset types (constructed and loaded from disk directly)
        /// <summary>
        /// Context items defer initialization.
        /// </summary>
        Context,        // Context types (defer initialization)
        /// <summary>
        /// NumContentTypes must stay last for sizing.
        /// </summary>
        NumContentTypes
    }
}
