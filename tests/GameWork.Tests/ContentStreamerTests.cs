using System;
using System.Threading.Tasks;
using GameWork.Graphics;
using GameWork.Performance;
using GameWork.Streaming;
using GameWork.Threading;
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
        /// fails to load.
        /// </summary>
        class TestLoader : IContentLoader, IContentLoaderCreator
        {
            public IContentLoader CreateLoader(string name) { return this; }
            public bool DoesPrestreaming(EContentType type) { return false; }
            public EPrestreamResult Prestream(string filepath, EContentType type) { return EPrestreamResult.NoPrestream; }
            public Effect LoadEffect(GraphicsDevice device, string sourceFilename) { return null; }
            public Texture2D LoadTexture(GraphicsDevice device, string filename) { return filename.Contains("good") ? new Texture2D(device, 1, 1) : null; }
            public SoundEffect LoadSound(string filename) { return null; }
            public Model LoadModel(string filename) { return null; }
            public Song LoadSong(string filename) { return null; }
            public BitmapFont LoadFont(GraphicsDevice device, string filename) { return null; }
            public bool UsesRelativePathing() { return true; }
            public void Dispose() { }
        }

        static Texture2D WaitForTexture(string name)
        {
            EventTimings.Init();
            GraphicsResourceManager<Texture2D>.Initialize(null, null);
            ContentStreamer.Init(null, new TestLoader(), false);
            ContentStreamer.LoadContent("broken", EContentType.Model);
            ContentStreamer.LoadContent(name, EContentType.Texture);
            Task<Texture2D> wait = Task.Run(() =>
            {
                ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
                return ContentStreamer.GetContent<Texture2D>(name, EContentType.Texture, true);
            });
            Assert.True(wait.Wait(TimeSpan.FromSeconds(20)), "GetContent did not return");
            return wait.Result;
        }

        [Fact]
        public void WaitingForATextureThatFailsToLoadReturnsNull()
        {
            Assert.Null(WaitForTexture("missing"));
        }

        [Fact]
        public void AModelThatThrowsDoesNotStallTheLoadsAfterIt()
        {
            Assert.NotNull(WaitForTexture("good"));
        }
    }
}
