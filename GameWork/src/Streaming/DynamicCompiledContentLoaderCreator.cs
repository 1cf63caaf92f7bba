/*
 * Factory that pairs a raw content loader with a fresh PrestreamingContentManager inside a
 * DynamicCompiledContentLoader.
 */
using System;

using EasyPak;

namespace GameWork.Streaming
{
    // used for DYNAMIC_CONTENT
    public class DynamicCompiledContentLoaderCreator : IContentLoaderCreator
    {
        private IServiceProvider ServiceProvider;
        private string RootDirectory;

        public DynamicCompiledContentLoaderCreator(IServiceProvider serviceProvider, string rootDirectory)
        {
            ServiceProvider = serviceProvider;
            RootDirectory = rootDirectory;
        }

        public IContentLoader CreateLoader(string name)
        {
            // A new manager is built per call from the stored service provider and root directory,
            // so created loaders never share one.
            PrestreamingContentManager contentManager = new PrestreamingContentManager(ServiceProvider, RootDirectory);
            return new DynamicCompiledContentLoader(new SimpleRawContentLoader(), contentManager, true);
        }
    }
}
