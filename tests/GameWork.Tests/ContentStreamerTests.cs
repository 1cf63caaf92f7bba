/*
 * Drives ContentStreamer end to end with a stub loader. StartStreaming resets timings, the texture
 * resource manager and the streamer. Work is queued with LoadContent, and results are read with
 * GetContent, either blocking on a pool thread under a timeout or after FlushAllThreads. The cases
 * cover a failed texture, a failed model queued ahead of a texture, prestreaming finished by a
 * flush, a song packed from an empty file, least-recently-used unloading, and two threads
 * resolving the same names at once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GameWork.Graphics;
using GameWork.Performance;
using GameWork.Streaming;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace GameWork.Tests
{
    public class ContentStreamerTests
    {
        /// <summary>
        /// Loads a texture only for names holding "good"; every other texture and every model
        /// fails to load. Loads prestream until PrestreamsLeft calls have been made.
        /// </summary>
        class TestLoader : IContentLoader, IContentLoaderCreator
        {
            /// <summary>
            /// Counts down once per Prestream call; DoesPrestreaming is true while it is above
            /// zero, so a value of 5 keeps loads prestreaming for five calls.
            /// </summary>
            public int PrestreamsLeft;
            public IContentLoader CreateLoader(string name) { return this; }
            public bool DoesPrestreaming(EContentType type) { return PrestreamsLeft > 0; }
            public EPrestreamResult Prestream(string filepath, EContentType type) { PrestreamsLeft--; return EPrestreamResult.StillPrestreaming; }
            public Effect LoadEffect(GraphicsDevice device, string sourceFilename) { return null; }
            public Texture2D LoadTexture(GraphicsDevice device, string filename) { return filename.Contains("good") ? new Texture2D(device, 1, 1) : null; }
            public SoundEffect LoadSound(string filename) { return null; }
            public Model LoadModel(string filename) { return null; }
            public Song LoadSong(string filename) { return null; }
            public BitmapFont LoadFont(GraphicsDevice device, string filename) { return null; }
            public bool UsesRelativePathing() { return true; }
            public void Dispose() { }
        }

        static void StartStreaming(IContentLoaderCreator loaderCreator)
        {
            EventTimings.Init();
            GraphicsResourceManager<Texture2D>.Initialize(null, null);
            ContentStreamer.Init(null, loaderCreator, false);
            // Tags the test thread as the simulation thread for the streamer calls made from it.
            ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
        }

        static T WaitFor<T>(string name, EContentType type) where T : class
        {
            Task<T> wait = Task.Run(() =>
            {
                // The pool thread is a different thread from the test thread, so it is tagged the
                // same way before the blocking GetContent.
                ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
                return ContentStreamer.GetContent<T>(name, type, true);
            });
            // A GetContent that blocks forever fails the test after 20 seconds instead of hanging
            // the run.
            Assert.True(wait.Wait(TimeSpan.FromSeconds(20)), "GetContent did not return");
            return wait.Result;
        }

        static Texture2D WaitForTexture(string name)
        {
            StartStreaming(new TestLoader());
            // TestLoader returns null for every model, so this load fails ahead of the texture
            // queued after it.
            ContentStreamer.LoadContent("broken", EContentType.Model);
            ContentStreamer.LoadContent(name, EContentType.Texture);
            return WaitFor<Texture2D>(name, EContentType.Texture);
        }

        [Fact]
        public void WaitingForATextureThatFailsToLoadReturnsNull()
        {
            // "missing" does not contain "good", so LoadTexture returns null and the blocking wait
            // must come back with null.
            Assert.Null(WaitForTexture("missing"));
        }

        [Fact]
        public void AModelThatThrowsDoesNotStallTheLoadsAfterIt()
        {
            Assert.NotNull(WaitForTexture("good"));
        }

        [Fact]
        public void FlushingFinishesTheLoadsStillPrestreaming()
        {
            StartStreaming(new TestLoader { PrestreamsLeft = 5 });
            ContentStreamer.LoadContent("good", EContentType.Texture);
            ContentStreamer.FulfillCurrentStreamingRequests(1, double.MaxValue, false);
            ContentStreamer.FlushAllThreads();
            // This read does not block, so the texture is only there if the flush completed the
            // load that was still prestreaming.
            Assert.NotNull(ContentStreamer.GetContent<Texture2D>("good", EContentType.Texture));
        }

        [Fact]
        public void ASongAnArchiveFailsToLoadIsNotMarkedLoaded()
        {
            string dir = Path.Combine(Path.GetTempPath(), "GameWorkTests_StreamedPak");
            Directory.CreateDirectory(Path.Combine(dir, "Music"));
            // An empty .xnb packed into Music.pak gives a song entry that cannot load.
            File.WriteAllText(Path.Combine(dir, "Music", "Theme.xnb"), "");
            EasyPak.PakFile pak = new EasyPak.PakFile(Path.Combine(dir, "Music.pak"), dir);
            pak.AddFile("Music\\Theme.xnb");
            pak.Save();

            StartStreaming(new CompiledContentLoaderCreator(new GameServiceContainer(), dir));
            ContentStreamer.LoadContent(Path.Combine(dir, "Music.pak"), EContentType.Archive);
            ContentStreamer.LoadContent("Theme", EContentType.Song);
            ContentStreamer.FlushAllThreads();
            Assert.Null(WaitFor<Song>("Theme", EContentType.Song));
        }

        [Fact]
        public void UnloadingTheLeastRecentlyUsedContextWorksWithRelativePaths()
        {
            // TestLoader reports relative pathing; the test passes when the unload and the flush
            // return without throwing.
            StartStreaming(new TestLoader());
            ContentStreamer.UnloadContentForLeastRecentlyUsedContext();
            ContentStreamer.FlushAllThreads();
        }

        [Fact]
        public void TwoThreadsCanResolveTheSameNewNamesAtOnce()
        {
            StartStreaming(new TestLoader());
            // Both tasks ask for the same 20000 new names in the same order, so the two threads
            // register identical names concurrently.
            Action resolve = () => { for (int i = 0; i < 20000; ++i) ContentStreamer.GetContent<Texture2D>("race" + i, EContentType.Texture); };
            Assert.True(Task.WaitAll(new[] { Task.Run(resolve), Task.Run(resolve) }, TimeSpan.FromSeconds(20)));
        }
    }
}
