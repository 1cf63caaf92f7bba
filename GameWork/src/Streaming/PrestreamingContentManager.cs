/*
 * Serves content loads from a prestream cache rooted at the content directory, and falls back to
 * the normal ContentManager disk open. Prestream hands a file path to the cache, and OpenStream
 * later asks the cache to consume a stream for the requested asset name.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework.Content;

namespace GameWork.Streaming
{
    /// <summary>
    /// Content manager that serves assets from the prestream cache when they are available there.
    /// </summary>
    public class PrestreamingContentManager : ContentManager
    {
        private PrestreamCache StreamCache;

        public PrestreamingContentManager(IServiceProvider serviceProvider, string rootDirectory) : base(serviceProvider, rootDirectory)
        {
            // Relative roots are resolved against the game path, so the cache gets an absolute
            // directory.
            string fullRootPath = Path.IsPathRooted(rootDirectory) ? rootDirectory : Path.Combine(FileHelpers.GetGamePath(), rootDirectory);
            StreamCache = new PrestreamCache(fullRootPath);
        }

        public bool DoesPrestreaming() { return null != DiskReadThread.GetActiveThread(); }
        public EPrestreamResult Prestream(string filepath) { return StreamCache.PrestreamFile(filepath); }

        protected override Stream OpenStream(string assetName)
        {
            MemoryStream prestreamStream;
            // A true result with a null stream means the prestream failed. It is logged, and the
            // base open is used instead.
            if (StreamCache.ConsumeStream(assetName, out prestreamStream))
            {
                if (null != prestreamStream)
                    return prestreamStream;
                else
                    Logger.Log("Could not prestream file " + assetName);
            }
            if (!StreamCache.IsEmpty())
            {
                Logger.Log("Missed item " + assetName + " in stream cache. Possibly a mismatch in the file path");
            }
            return base.OpenStream(assetName);
        }
    }
}
