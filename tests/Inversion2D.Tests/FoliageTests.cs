using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class FoliageTests
    {
        [Fact]
        public void FoliageRustledBeforeItsModelHasLoadedKeepsUpdating()
        {
            var tw = new TestWorld();
            // The model has not streamed in, so the foliage has no visual yet.
            var foliage = new FoliageInstance(tw.Arena, "Models/Bush01", "Tex/Bush01", Matrix.Identity);
            foliage.EntityBegin(tw.World);
            Assert.Null(foliage.Visual);

            // A fighter running through it.
            foliage.Rustle(new Vector2(1, 0), 1.0f);
            for (int frame = 0; frame < 10; ++frame)
                foliage.EntityUpdate(tw.World, 1.0f / 60.0f);
            Assert.Null(foliage.Visual);
        }
    }
}
