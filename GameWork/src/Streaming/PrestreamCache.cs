/*
 * Tracks files requested ahead of use from the active DiskReadThread and hands their streams to
 * callers on demand. PrestreamFile is polled with a path. The first call normalizes it, builds a
 * full path under RootPath and queues a disk request, and later calls collect the finished stream
 * into the entry. ConsumeStream and ConsumeNextStream remove entries as they return them, so each
 * prestream is handed out once.
 */
namespace GameWork.Streaming
{
    public class PrestreamCache
    {
        public readonly string RootPath;
        public PrestreamCache( string rootPath )
        {
            RootPath = rootPath;
        }

        public EPrestreamResult PrestreamFile(string filepath)
        {
            DiskReadThread activeDiskThread = DiskReadThread.GetActiveThread();
            // Without an active disk thread nothing is requested or cached.
            if (activeDiskThread == null)
                return EPrestreamResult.NoPrestream;

            string processedFilepath;
            // Reuses the normalized form from the previous call when the same path string repeats,
            // skipping CollapsePathBackouts.
            if (filepath == CachedInputFilepath)
            {
                processedFilepath = CachedPrestreamPath;
            }
            else
            {
                processedFilepath = FileHelpers.CollapsePathBackouts(filepath);
            }

            //cache off the prestream calc for subsequent prestreamfile calls on the same individual path
            CachedInputFilepath = filepath;
            CachedPrestreamPath = processedFilepath;

            int iExisting;
            // Linear, case-insensitive match on the normalized path.
            for (iExisting = 0; iExisting < Cache.Count; iExisting++)
            {               
                if (StringHelpers.AreStringsEqualIgnoreCase(processedFilepath, Cache[iExisting].Filepath))
                {
                    if (Cache[iExisting].bProcesssed)
                        return EPrestreamResult.PrestreamFinished;

                    //see if it was processed; if so, hand it off.
                    DiskReadThread.Fulfillment fulfillment = activeDiskThread.ConsumeFulfillment(Cache[iExisting].FullFilepath);
                    if (fulfillment.bProcessed == true )
                    {
                        // A finished request with no stream is logged but still marked processed,
                        // so the entry reports finished and later hands out a null stream.
                        if (fulfillment.Stream == null)
                        {
                            Logger.Log("Could not find file " + processedFilepath + " to prestream");
                        }

                        Cache.Data[iExisting].Stream = fulfillment.Stream;
                        Cache.Data[iExisting].bProcesssed = true;
                        return EPrestreamResult.PrestreamFinished;
                    }
                    else
                    {
                        //it hasnt been processed yet.  skip it.
                        return EPrestreamResult.StillPrestreaming;
                    }
                }
            }

            // Rooted paths are used as given and relative ones are resolved under RootPath; this
            // full form is also the key the disk thread is polled with.
            string FullFilepath = System.IO.Path.IsPathRooted(processedFilepath) == true ? processedFilepath : System.IO.Path.Combine(RootPath, processedFilepath);
            activeDiskThread.RequestFile(FullFilepath, null);
            
            CacheEntry newEntry = new CacheEntry()
            {
                Filepath = processedFilepath,
                FilepathNoExtension = FileHelpers.RemoveExtension(processedFilepath),
                FullFilepath = FullFilepath
            };

            Cache.Add(newEntry);
            return EPrestreamResult.StillPrestreaming;
        }



        /// <summary>
        /// Matches either the full normalized path or its form without extension; an entry still in
        /// flight is removed anyway and yields true with a null stream.
        /// </summary>
        public bool ConsumeStream(string filepath, out System.IO.MemoryStream stream)
        {
            string processedFilepath;
            if (filepath == CachedInputFilepath)
            {
                processedFilepath = CachedPrestreamPath;
            }
            else
            {
                processedFilepath = FileHelpers.CollapsePathBackouts(filepath);
            }
            
            for (int i = 0; i < Cache.Count; i++)
            {
                if (StringHelpers.AreStringsEqualIgnoreCase(processedFilepath, Cache[i].Filepath) ||
                    StringHelpers.AreStringsEqualIgnoreCase(processedFilepath, Cache[i].FilepathNoExtension))
                {
                    stream = Cache[i].Stream;
                    Cache.RemoveNoOrder(i);
                    return true;
                }
            }

            stream = null;
            return false;
        }

        /// <summary>
        /// Polls each entry through PrestreamFile, which also collects its stream if ready, then
        /// removes and returns the first that has finished; both outputs are null when none has.
        /// Each poll also overwrites the cached path pair with that entry's path.
        /// </summary>
        public void ConsumeNextStream(out System.IO.MemoryStream stream, out string filepath)
        {
            for (int i = 0; i < Cache.Count; i++)
            {
                if (EPrestreamResult.PrestreamFinished == this.PrestreamFile(Cache[i].Filepath))
                {
                    stream = Cache[i].Stream;
                    filepath = Cache[i].Filepath;
                    Cache.RemoveNoOrder(i);
                    return;
                }
            }


            stream = null;
            filepath = null;
        }

        public bool IsEmpty()
        {
            return 0 == Cache.Count;
        }

        /// <summary>
        /// bProcesssed turns true once the disk thread's fulfillment has been taken, whether or not
        /// a stream came back.
        /// </summary>
        struct CacheEntry
        {
            public string Filepath;
            public string FilepathNoExtension;
            public string FullFilepath;
            public System.IO.MemoryStream Stream;
            public bool bProcesssed;
        }

        string CachedInputFilepath;
        string CachedPrestreamPath;

        /// <summary>
        /// Holds one entry per requested normalized path until that entry is consumed.
        /// </summary>
        DynamicArray<CacheEntry> Cache = new DynamicArray<CacheEntry>(100);

        public void PrintContents()
        {
            Logger.Log("PrestreamCache contents:");
            foreach (CacheEntry Entry in Cache)
            {
                Logger.Log("\t" + Entry.Filepath);
            }
        }
    }

   

    
}
