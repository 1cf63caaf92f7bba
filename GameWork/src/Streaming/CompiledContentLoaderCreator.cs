/*
 * Factory that builds a content loader reading compiled content through a fresh
 * PrestreamingContentManager.
 */
using System;

using EasyPak;

namespace GameWork.Streaming
{
    // Used for CONTENT build
    public class CompiledContentLoaderCreator : IContentLoaderCreator
    {
        private IServiceProvider ServiceProvider;
        private string RootDirectory;

        public CompiledContentLoaderCreator(IServiceProvider serviceProvider, string rootDirectory)
        {
            ServiceProvider = serviceProvider;
            RootDirectory = rootDirectory;
        }

        public IContentLoader CreateLoader(string name)
        {
            // Each call gets its own manager over the stored service provider and root directory,
            // so loaders share no manager.
            PrestreamingContentManager contentManager = new PrestreamingContentManager(ServiceProvider, RootDirectory);
            return new CompiledContentLoader(contentManager);
        }
    }
}
