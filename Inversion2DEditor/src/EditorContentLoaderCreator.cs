using System;
using GameWork.Streaming;

namespace Inversion2DEditor
{
    /// <summary>
    /// Class for creating different loaders for different thread. Also it allows changes of root directory.
    /// </summary>
    public class EditorContentLoaderCreator : IContentLoaderCreator
    {
        // members
        IServiceProvider ServiceProvider;
        string RootDirectory;

        /// <summary>
        /// Constructor to initialize content loader creator parameters.
        /// </summary>
        /// <param name="serviceProvider">Service provider.</param>
        /// <param name="rootDirectory">Root directory.</param>
        public EditorContentLoaderCreator(IServiceProvider serviceProvider, string rootDirectory)
        {
            ServiceProvider = serviceProvider;
            RootDirectory = rootDirectory;
        }

        #region IContentLoaderCreator implementation

        /// <summary>
        /// Creates content loader given a debug name.
        /// </summary>
        /// <param name="name">String to be used as debug name.</param>
        /// <returns>New content loader.</returns>
        public IContentLoader CreateLoader(string name)
        {
            // Each loader gets its own content manager, so loaders made for different threads
            // share none.
            PrestreamingContentManager innerContentManager = new PrestreamingContentManager(ServiceProvider, RootDirectory);
            // Wraps runtime loading in a loader that compiles content dynamically, so assets can
            // be compiled while editing.
            DynamicCompiledContentLoader loader = new DynamicCompiledContentLoader(new RuntimeContentLoader(), innerContentManager, true);

            return loader;
        }

        #endregion
    }
}
